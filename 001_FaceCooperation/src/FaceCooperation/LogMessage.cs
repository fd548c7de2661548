/*
 * Supplies the fixed text of each log line through one shared instance. Each property is a getter
 * that returns a literal, so the class holds no state and every read gives the same text. Most
 * service calls have two texts, one for success and one for failure, each taking the return code
 * in {1}. Some success texts take one or more further values in {2} and after.
 */
namespace FaceCooperation
{
    /// <summary>
    /// Log texts, one per place that logs; callers fill the {1}...{5} placeholders.
    /// </summary>
    public sealed class LogMessage
    {
        /// <summary>
        /// Created once, when the type is first used. The class declares no constructor, so C#
        /// gives it a public parameterless one; other code can therefore make more instances, and
        /// they return identical texts.
        /// </summary>
        static readonly LogMessage defaultInstance_ = new LogMessage();

        /// <summary>
        /// Every read returns the same object.
        /// </summary>
        public static LogMessage Default
        {
            get { return defaultInstance_; }
        }

        /// <summary>
        /// Placeholders start at {1}, not {0}, so with string.Format the argument at index 0 never
        /// appears. For example, string.Format(OM001, x, "Startup", "sent") gives "(Startup)
        /// Request sent".
        /// </summary>
        public string OM001 { get { return "({1}) Request {2}"; } }
        public string OM008 { get { return "(Startup) Complete, waiting for customers"; } }
        /// <summary>
        /// The return code fills {1}: string.Format(OM010, x, 0) gives "(Initialize) Successfully
        /// retcode: 0".
        /// </summary>
        public string OM010 { get { return "(Initialize) Successfully retcode: {1}"; } }
        public string OM012 { get { return "(GetDispControlInfo) Successfully retcode: {1}"; } }
        public string OM013 { get { return "(Initialize) Failed retcode: {1}"; } }
        public string OM015 { get { return "(GetDispControlInfo) Failed retcode: {1}"; } }
        public string OM016 { get { return "(Startup) Send translations"; } }
        /// <summary>
        /// The mode that was reported goes in {2}, after the code.
        /// </summary>
        public string OM017 { get { return "(ModeInquiry) Successfully retcode: {1} mode: {2}"; } }
        public string OM018 { get { return "(ModeInquiry) Failed retcode: {1}"; } }
        public string OM019 { get { return "(CheckCard) Card inserted retcode: {1}"; } }
        public string OM020 { get { return "(CheckCard) Failed retcode: {1}"; } }
        public string OM023 { get { return "(NoPinAuth) Successfully retcode: {1} insuranceId: {2}"; } }
        public string OM026 { get { return "(NoPinAuth) Failed retcode: {1}"; } }
        public string OM027 { get { return "(NoPinDelegate) Successfully retcode: {1} insuranceId: {2}"; } }
        public string OM028 { get { return "(NoPinDelegate) Failed retcode: {1}"; } }
        public string OM029 { get { return "(GetRemainingPinInputs) Successfully retcode: {1} remaining: {2}"; } }
        public string OM030 { get { return "(PinAuth) Successfully retcode: {1} insuranceId: {2}"; } }
        public string OM033 { get { return "(GetRemainingPinInputs) Failed retcode: {1}"; } }
        public string OM034 { get { return "(PinAuth) Failed retcode: {1}"; } }
        /// <summary>
        /// OM043 has no placeholder, as do OM008, OM016 and OM073, so formatting leaves these texts
        /// unchanged.
        /// </summary>
        public string OM043 { get { return "(CheckCard) Card ejected"; } }
        public string OM045 { get { return "(Finalize) Successfully retcode: {1}"; } }
        public string OM046 { get { return "(Finalize) Failed retcode: {1}"; } }
        public string OM048 { get { return "(GetPortraitR) Failed retcode: {1}"; } }
        public string OM050 { get { return "(NoPinAuthFirstLink) Failed retcode: {1}"; } }
        public string OM051 { get { return "(Setup) Failed retcode: {1}"; } }
        /// <summary>
        /// The portrait's size goes in {2}.
        /// </summary>
        public string OM052 { get { return "(GetPortraitR) Successfully retcode: {1} size: {2}"; } }
        public string OM053 { get { return "(NoPinAuthFirstLink) Successfully retcode: {1}"; } }
        public string OM054 { get { return "(GetInsuredPersonName) Successfully retcode: {1}"; } }
        public string OM055 { get { return "(GetInsuredPersonName) Failed retcode: {1}"; } }
        public string OM056 { get { return "(GetSpecificDiseasesCertificateInfoExists) Successfully retcode: {1} exists: {2}"; } }
        public string OM057 { get { return "(GetSpecificDiseasesCertificateInfoExists) Failed retcode: {1}"; } }
        public string OM058 { get { return "(RecordInsurance) Successfully retcode: {1}"; } }
        public string OM059 { get { return "(RecordInsurance) Failed retcode: {1}"; } }
        public string OM060 { get { return "(GetVersionInfo) Successfully retcode: {1} version: {2}"; } }
        public string OM061 { get { return "(GetVersionInfo) Failed retcode: {1}"; } }
        public string OM062 { get { return "(GetCertificateExpiry) Successfully retcode: {1} expiry: {2}"; } }
        public string OM063 { get { return "(GetCertificateExpiry) Failed retcode: {1}"; } }
        public string OM064 { get { return "(GetRefillPrescriptionInfo) Successfully retcode: {1} refill: {2}"; } }
        public string OM065 { get { return "(GetRefillPrescriptionInfo) Failed retcode: {1}"; } }
        public string OM066 { get { return "(GetPointTableCode) Successfully retcode: {1} code: {2}"; } }
        public string OM067 { get { return "(GetPointTableCode) Failed retcode: {1}"; } }
        public string OM068 { get { return "(GetAccuracyFile) Successfully retcode: {1}"; } }
        public string OM069 { get { return "(GetAccuracyFile) Failed retcode: {1}"; } }
        public string OM070 { get { return "(Setup) Successfully retcode: {1}"; } }
        public string OM071 { get { return "(GetPrescriptionList) Successfully retcode: {1}"; } }
        public string OM072 { get { return "(GetPrescriptionList) Failed retcode: {1}"; } }
        public string OM073 { get { return "(Startup) Send terms"; } }
        public string OM074 { get { return "(GetPublicExpenseInfoExists) Successfully retcode: {1} exists: {2}"; } }
        public string OM075 { get { return "(GetPublicExpenseInfoExists) Failed retcode: {1}"; } }
        public string OM076 { get { return "(GetVerificationNumberB) Successfully retcode: {1} number: {2}"; } }
        public string OM077 { get { return "(GetVerificationNumberB) Failed retcode: {1}"; } }
        public string OM078 { get { return "(GetConsentRecord) Successfully retcode: {1}"; } }
        public string OM079 { get { return "(GetConsentRecord) Failed retcode: {1}"; } }
        public string OM080 { get { return "(GetReferralList) Successfully retcode: {1}"; } }
        public string OM081 { get { return "(GetReferralList) Failed retcode: {1}"; } }
        /// <summary>
        /// This is the only text with five placeholders, one per consent item. With string.Format
        /// it needs six arguments, index 0 included, or the call throws FormatException.
        /// </summary>
        public string OM082 { get { return "(GetConsentRecord) inheritance: {1} health: {2} pharm: {3} diagnosis: {4} operation: {5}"; } }
        public string OM083 { get { return "(CheckSP) Successfully retcode: {1}"; } }
        public string OM084 { get { return "(CheckSP) Failed retcode: {1}"; } }
        public string OM085 { get { return "(EndCheckSP) retcode: {1}"; } }
        public string OM091 { get { return "(PinAuthSP) Successfully retcode: {1} insuranceId: {2}"; } }
        public string OM092 { get { return "(PinAuthSP) Failed retcode: {1}"; } }
        public string OM093 { get { return "(BioAuthSP) Successfully retcode: {1} insuranceId: {2}"; } }
        public string OM094 { get { return "(BioAuthSP) Failed retcode: {1}"; } }
        public string OM095 { get { return "(GetCardReaderList) Successfully retcode: {1}"; } }
        public string OM096 { get { return "(GetCardReaderList) Failed retcode: {1}"; } }
        /// <summary>
        /// The verification result goes in {2}, after the code.
        /// </summary>
        public string OM097 { get { return "(PasscodeVerification) Successfully retcode: {1} result: {2}"; } }
        public string OM098 { get { return "(PasscodeVerification) Failed retcode: {1}"; } }
        /// <summary>
        /// Three placeholders: the return code, then the id and the name.
        /// </summary>
        public string OM099 { get { return "(DetectCardSet) Successfully retcode: {1} id: {2} name: {3}"; } }
        public string OM100 { get { return "(DetectCardSet) Failed retcode: {1}"; } }
    }
}
