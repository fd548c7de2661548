/*
 * Lowercase string keys that loadDisplaySettings looks up in its display dictionary. Dictionary
 * lookups are case-sensitive unless the dictionary was built with another comparer, so incoming
 * keys must match these spellings exactly.
 */
using System.Management;

namespace FaceCooperation
{
    /// <summary>
    /// Key names of the display flags that loadDisplaySettings reads.
    /// </summary>
    public class OnshiConfigKeys
    {
        // 保険組合せ同意の認証必要情報（引数）

        public const string DiseasesDisplayFlg = "diseasesdispflg";

        public const string HealthDisplayFlg = "healthdispflg";

        public const string PharmDisplayFlg = "pharmdispflg";

        public const string DiagnosisDisplayFlg = "diagnosisdispflg";

        /// <summary>
        /// The constant is named for surgery, but the key text is "operationdispflg".
        /// </summary>
        public const string SurgeryDisplayFlg = "operationdispflg";

        public const string PrescriptionPublishDisplayFlag = "issuanceformdispflg";

        public const string PrescriptionHandlingDisplayFlag = "receptiondispflg";

        public const string CISUsageFlg = "cisusageflg";

        public const string SPUsageFlg = "spusageflg";

        public const string PasscodeSetFlg = "passcodesetflg";
    }
}
