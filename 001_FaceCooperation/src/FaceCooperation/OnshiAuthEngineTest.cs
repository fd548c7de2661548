/*
 * Simulates the card-reader authentication engine by overriding the OnshiAuthEngine operations
 * with canned results. Status codes and most out values come from the shared testingState object,
 * while the list, consent, accuracy and reader payloads are fixed text built inside each method.
 * Asynchronous methods wait with Task.Delay and synchronous ones block the calling thread with
 * Thread.Sleep, so callers see realistic latency; none of these waits is given the cancellation
 * token. InitializeAsync starts testingState, and FinalizeAsync or stop stops it. CheckCard is the
 * one call that depends on other calls: it blocks until cancel, EndCheck or other code holding
 * testingState completes its pending card-insertion signal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace FaceCooperation {
  public class OnshiAuthEngineTest: OnshiAuthEngine {
    /// <summary>
    /// Shared scenario state. Tests set the response codes and values on it before driving the
    /// engine, and CheckCard, cancel and EndCheck talk to each other through its checkCardInserted
    /// and insertCallback members. PinAuthAsync also changes it by lowering pinRetries.
    /// </summary>
    public OnshiAuthTesting testingState;

    public
    OnshiAuthEngineTest(bool openSocket) {
      // The openSocket flag is only passed on to OnshiAuthTesting; this class does nothing else
      // with it.
      testingState = new OnshiAuthTesting(openSocket);
    }

    /// <summary>
    /// Releases a CheckCard call that is blocked waiting for a card, making it return
    /// E_REQUEST_WAS_CANCELLED.
    /// </summary>
    public override void
    cancel() {
      // checkCardInserted stays null until the first CheckCard call, so cancelling before any
      // check does nothing. TrySetResult is used so a repeated cancel, or a cancel after the
      // signal was already completed, does not throw.
      if(testingState.checkCardInserted != null) {
        testingState.checkCardInserted.TrySetResult(false);
      }
    }

    /// <summary>
    /// Always reports E_SUCCESS; only the mode value comes from testingState.
    /// </summary>
    public override OnshiError 
    ModeInquiry(string readerName, out uint mode) {

      mode=testingState.mode;
      return OnshiError.E_SUCCESS;
    }

    /// <summary>
    /// Every argument is ignored; only the configured setupResponse decides the outcome.
    /// </summary>
    public override async Task<OnshiError>
    Setup(string deviceId, string passWord, string readerName, string action, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::Setup");
      await Task.Delay(1);
      return testingState.setupResponse;
    }

    public override async Task<OnshiError>
    InitializeAsync(string deviceId, string readerName, CancellationToken token) {

      // testingState is started before the delay, so it is already running when the returned task
      // completes, even if the configured initializeResponse is a failure code.
      testingState.start();
      Communications.Log.diag("OnshiAuthEngine::InitializeAsync");
      await Task.Delay(1);
      return testingState.initializeResponse;
    }

    public override async Task<OnshiError>
    FinalizeAsync(string deviceId, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::FinalizeAsync");
      await Task.Delay(1);
      // Stopping happens after the delay, so testingState keeps running until the finalize task is
      // about to complete.
      testingState.stop();
      return testingState.finalizeResponse;
    }

    public override OnshiError 
    EndCheck(string readerName) {

      Communications.Log.diag("OnshiAuthEngine::EndCheck");
      // Same release as cancel. A blocked CheckCard returns E_REQUEST_WAS_CANCELLED, and EndCheck
      // itself returns the configured endCheckResponse.
      if(testingState.checkCardInserted != null) {
        testingState.checkCardInserted.TrySetResult(false);
      }
      return testingState.endCheckResponse;
    }

    public override async Task<Tuple<OnshiError, Dictionary<string, bool>>> 
    GetDispControlInfoAsync(string readerName, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::GetDispControlInfoAsync");
      await Task.Delay(500);

      // The result always pairs E_SUCCESS with a null dictionary, so callers must cope with a null
      // dictionary even when the call succeeds.
      Dictionary<string, bool> responseData = null;
      return new Tuple<OnshiError, Dictionary<string, bool>>(OnshiError.E_SUCCESS, responseData);
    }

    public override async Task<(OnshiError, string)>
    GetAccuracyFile(string readerName, string vendorId, CancellationToken token) {

      // Fixed INI-style text with one section and two numeric keys. The vendorId argument does not
      // change it.
      string testData = "[Accuracy]\n" +
                        "accuracy=0.9\n" +
                        "mask_accuracy=0.85\n";
      await Task.Delay(1);

      // Only the status code can be configured; the accuracy text is the same for every call.
      return (testingState.getAccuracyFileResponse, testData);
    }

    /// <summary>
    /// Returns without delay. checkCardEjectResponse is also returned by CheckSPEject, so setting
    /// it affects both ejection checks.
    /// </summary>
    public override OnshiError
    CheckCardEject(string readerName) {

      Communications.Log.diag("OnshiAuthEngine::CheckCardEject");
      return testingState.checkCardEjectResponse;
    }

    /// <summary>
    /// Shares noPinResponse and insuranceId with NoPinAuthAsync, so a test cannot give the two
    /// calls different results.
    /// </summary>
    public override async Task<Tuple<OnshiError, string>>
    NoPinDelegateAsync(string readerName, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::NoPinDelegateAsync");
      await Task.Delay(2800);
      return new Tuple<OnshiError, string>(testingState.noPinResponse, testingState.insuranceId);
    }

    /// <summary>
    /// staffId is ignored. The result is the same tuple NoPinDelegateAsync returns.
    /// </summary>
    public override async Task<Tuple<OnshiError, string>>
    NoPinAuthAsync(string readerName, CancellationToken token, string staffId) {

      Communications.Log.diag("OnshiAuthEngine::NoPinAuthAsync");
      await Task.Delay(2800);
      return new Tuple<OnshiError, string>(testingState.noPinResponse, testingState.insuranceId);
    }

    /// <summary>
    /// Same 2800 ms wait as the other no-PIN calls, but the status comes from
    /// firstRegConfirmResponse, and no insurance id is returned.
    /// </summary>
    public override async Task<OnshiError>
    NoPinAuthFirstLinkAsync(string readerName, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::NoPinAuthFirstLinkAsync");
      await Task.Delay(2800);
      return testingState.firstRegConfirmResponse;
    }

    public override OnshiError 
    CheckCard(string readerName, Action<string> callback, CancellationToken token) {

      Communications.Log.diag("OnshiAuthEngine::CheckCard");
      // The callback is stored before the signal is created, so code that sees the new signal can
      // also find the callback. This class never calls the callback itself.
      testingState.insertCallback = callback;
      // A fresh signal replaces any earlier one. If two CheckCard calls overlap, cancel and
      // EndCheck release only the newest, and the older caller stays blocked.
      testingState.checkCardInserted=new TaskCompletionSource<bool>();
      // Task.Result blocks the calling thread until the signal is completed, and the cancellation
      // token is not watched. A false result, from cancel or EndCheck, gives
      // E_REQUEST_WAS_CANCELLED. A true result returns the configured cardCheckResponse.
      if(testingState.checkCardInserted.Task.Result==false) {
        return OnshiError.E_REQUEST_WAS_CANCELLED;
      }
      return testingState.cardCheckResponse;
    }

    public override OnshiError 
    GetRemainingPinInputs(string readerName, out uint remainNumber) {

      Communications.Log.diag("OnshiAuthEngine::GetRemainingPinInputs");
      System.Threading.Thread.Sleep(200);

      // pinRetries reflects the decrements made by PinAuthAsync. For example, if it starts at 3
      // and one wrong PIN is entered, this returns 2.
      remainNumber=testingState.pinRetries;
      return testingState.pinCountResponse;
    }

    public override async Task<Tuple<OnshiError, string>> 
    PinAuthAsync(string readerName, string pin, CancellationToken token) {

      OnshiError response=testingState.pinResponseGood;
      // Ordinal string comparison against correctPin. A null pin never matches a non-null
      // correctPin and gets pinResponseBad. Only a wrong PIN uses up a try.
      if(pin!=testingState.correctPin) {
        response=testingState.pinResponseBad;
        // The try is used up before the one-second delay, so a concurrent GetRemainingPinInputs
        // already sees the lower count while the PIN call is still pending.
        testingState.pinRetries--;
      }

      // The log line holds only the resulting status name, never the PIN.
      Communications.Log.diag("OnshiAuthEngine::PinAuthAsync -" + response.ToString());
      await Task.Delay(1000);
      return new Tuple<OnshiError, string>(response, testingState.insuranceId);
    }

    public override (F5FRKJNHErrorCode, byte[], uint) 
    GetPortraitR(string readerName, byte[] pPin) {

      Communications.Log.diag("OnshiAuthEngine::GetPortraitR");
      System.Threading.Thread.Sleep(1800);
      // pPin is ignored. The third tuple element is always 0, whatever the length of the
      // configured portrait bytes.
      return (testingState.portraitResponse, testingState.portrait, 0);
    }

    public override OnshiError 
    GetInsuredPersonName(string readerName, string insuranceId, out string name) {

      Communications.Log.diag("OnshiAuthEngine::GetInsuredPersonName");
      System.Threading.Thread.Sleep(500);

      // Both the name and the status are taken from testingState; insuranceId has no effect.
      name=testingState.personsName;
      return testingState.nameResponse;
    }

    public override OnshiError
    GetSpecificDiseasesCertificateInfoExists(string readerName, string insuranceId, out bool hasSpecificDisease) {

      Communications.Log.diag("OnshiAuthEngine::GetSpecificDiseasesCertificateInfoExists");
      System.Threading.Thread.Sleep(500);

      // hasSpecificDisease and its status come from separate testingState fields, so a test can
      // set a value together with a failure code.
      hasSpecificDisease=testingState.hasSpecificDisease;
      return testingState.diseaseResponse;
    }

    public override OnshiError 
    GetVersionInfo(string readerName, out uint version) {

      Communications.Log.diag("OnshiAuthEngine::GetVersionInfo");
      System.Threading.Thread.Sleep(200);

      version=testingState.version;
      return testingState.getVersionInfoResponse;
    }

    public override OnshiError 
    GetCertificateExpiry(string readerName, out string dateOfExpiry) {

      Communications.Log.diag("OnshiAuthEngine::GetCertificateExpiry");
      System.Threading.Thread.Sleep(200);

      dateOfExpiry=testingState.dateOfExpiry;
      return testingState.GetCertificateExpiryResponse;
    }

    public override OnshiError GetRefillPrescriptionInfo(string readerName, string insuranceId, out bool refillNoSupportedDispFlg) {

      Communications.Log.diag("GetRefillPrescriptionInfo");
      System.Threading.Thread.Sleep(200);

      // The flag and its status are read from testingState unchanged; insuranceId is ignored.
      refillNoSupportedDispFlg=testingState.refillNoSupportedDispFlg;
      return testingState.refillNoSupportedDispFlgResponse;
    }

    public override OnshiError GetPointTableCode(string readerName, out string pointTableCode) {

      Communications.Log.diag("GetPointTableCode");
      System.Threading.Thread.Sleep(200);

      pointTableCode=testingState.pointTableCode;
      return testingState.getPointTableCodeResponse;
    }

    public override OnshiError GetPublicExpenseInfoExists(string readerName, string insuranceId,
                                                          out bool publicExpenseInfo, out string medicalExpenseSubsidyList) {

      Communications.Log.diag("GetPublicExpenseInfoExists");
      System.Threading.Thread.Sleep(200);

      // Only this flag comes from testingState. The subsidy list below is fixed text with one
      // entry, and it is returned whatever the status code is.
      publicExpenseInfo=testingState.publicExpenseInfo;

      medicalExpenseSubsidyList="{\n" +
      "    \"medicalExpenseSubsidyList\": [\n" +
      "        {\n" +
      "            \"name\": \"XX資格者証\",\n" +
      "            \"shortenedName”\": \"XX費\",\n" +
      "            \"id\": \"xxxxxxxxxx\",\n" +
      "        }\n" +
      "    ]\n" +
      "}\n";
      return testingState.getPublicExpenseInfoExistsResponse;
    }

    public override OnshiError GetVerificationNumberB(string readerName, string insuranceId, out string verificationNumberB) {

      Communications.Log.diag("GetVerificationNumberB");
      System.Threading.Thread.Sleep(200);

      verificationNumberB=testingState.verificationNumberB;
      return testingState.getVerificationNumberBResponse;
    }

    public override Tuple<OnshiError, Dictionary<string, bool>>
    GetConsentRecord(string readerName, string insuranceId) {

      Communications.Log.diag("OnshiAuthEngine::GetConsentRecord");
      System.Threading.Thread.Sleep(500);

      // The consent flags are fixed; none are read from testingState or depend on insuranceId.
      string jsonData="{\n" +
        "    \"Info\": [\n" +
        "        {\n" +
        "            \"inheritanceFlg\": \"true\",\n" +
        "            \"healthConsFlg\": \"true\",\n" +
        "            \"pharmConsFlg\": \"false\",\n" +
        "            \"diagnosisInfoConsFlg\": \"true\",\n" +
        "            \"operationInfoConsFlg\": \"false\",\n" +
        "            \"infectionConsFlg\": \"true\",\n" +
        "        }\n" +
        "    ]\n" +
        "}\n";
      // The text is turned into the returned key-to-bool map by parseJsonDataKeyBool, which is
      // called here but not defined in this class.
      Dictionary<string, bool> passwordRule=parseJsonDataKeyBool(jsonData);
      // Always E_SUCCESS. No testingState field can make this call fail.
      return new Tuple<OnshiError, Dictionary<string, bool>>(OnshiError.E_SUCCESS, passwordRule);
    }

    public override Tuple<OnshiError, string>
    GetReferralList(string readerName, string insuranceId) {

      Communications.Log.diag("OnshiAuthEngine::GetReferralList");
      System.Threading.Thread.Sleep(500);

      // One fixed referral entry. The status is always E_SUCCESS whatever insuranceId is.
      string responseData="{\n" +
        "    \"referralList\": [\n" +
        "        {\n" +
        "            \"id\": \"xxxxxxxxxx\",\n" +
        "            \"date\": \"20220203\",\n" +
        "            \"medicalInstitutionName\": \"XX医院\",\n" +
        "            \"subject\": \"内科\",\n" +
        "        }\n" +
        "    ]\n" +
        "}\n";
      return new Tuple<OnshiError, string>(OnshiError.E_SUCCESS, responseData);
    }

    public override Tuple<OnshiError, string>
    GetPrescriptionList(string readerName, string insuranceId) {

      Communications.Log.diag("OnshiAuthEngine::GetPrescriptionList");
      System.Threading.Thread.Sleep(500);

      // Fourteen fixed entries. Eleven have expireKbn "0" and the last three have "1". Ids vary in
      // length, and names mix ASCII, full-width and half-width characters.
      string responseData="{\n" +
  "    \"prescriptionList\": [\n" +
  "        {\n" +
  "            \"id\": \"0123456789012345678901234567890123456789\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"subject\": \"0123456789科\",\n" +
  "            \"medicalInstitutionName\": \"01234567890123456789医院\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"9012345678901234567890123456789012345678\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"subject\": \"あいうえおかきくけこ\",\n" +
  "            \"medicalInstitutionName\": \"１２３４５６７８９０１２３４５６７８９０\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"8901234567890123456789012345678901234567\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"subject\": \"ｱｲｳｴｵｶｷｸｹｺさしすせそ\",\n" +
  "            \"medicalInstitutionName\": \"ｱｲｳｴｵ１２３４５６７８９０１２３４５６\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"medicalInstitutionName\": \"aa医院\",\n" +
  "            \"subject\": \"aa科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"medicalInstitutionName\": \"bb医院\",\n" +
  "            \"subject\": \"bb科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"cccccccccccccccccccccccccccccccccccc\",\n" +
  "            \"date\": \"20220828\",\n" +
  "            \"medicalInstitutionName\": \"cc医院\",\n" +
  "            \"subject\": \"cc科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"dddddddddddddddddddddddddddddddddddd\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"dd医院\",\n" +
  "            \"subject\": \"dd科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"ee医院\",\n" +
  "            \"subject\": \"ee科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"ffffffffffffffffffffffffffffffffffff\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"ff医院\",\n" +
  "            \"subject\": \"ff科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"gggggggggggggggggggggggggggggggggggg\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"gg医院\",\n" +
  "            \"subject\": \"gg科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"hhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhhh\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"hh医院\",\n" +
  "            \"subject\": \"hh科\",\n" +
  "            \"expireKbn\": \"0\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx\",\n" +
  "            \"date\": \"20220827\",\n" +
  "            \"medicalInstitutionName\": \"xx医院\",\n" +
  "            \"subject\": \"xx科\",\n" +
  "            \"expireKbn\": \"1\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"yyyyyyyyyyyyyyyyyyyyyyyyyyyyyyyyyyyy\",\n" +
  "            \"date\": \"20220826\",\n" +
  "            \"medicalInstitutionName\": \"YY医院\",\n" +
  "            \"subject\": \"YY科\",\n" +
  "            \"expireKbn\": \"1\"\n" +
  "        },\n" +
  "        {\n" +
  "            \"id\": \"zzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzz\",\n" +
  "            \"date\": \"20220826\",\n" +
  "            \"medicalInstitutionName\": \"ZZ医院\",\n" +
  "            \"subject\": \"ZZ科\",\n" +
  "            \"expireKbn\": \"1\"\n" +
  "        }\n" +
  "    ]\n" +
  "}\n";

      // Always E_SUCCESS. This call has no configurable status.
      return new Tuple<OnshiError, string>(OnshiError.E_SUCCESS, responseData);
    }

    public override OnshiError
    CheckSP(string readerName, string pairReaderName, uint selectedAuthType, Action<string> callback, CancellationToken token) {

      Communications.Log.diag("CheckSP");
      System.Threading.Thread.Sleep(200);

      // Unlike CheckCard, this neither stores nor calls the callback, does not wait for any signal
      // and ignores selectedAuthType, so it returns after the fixed sleep.
      return testingState.checkSPResponse;
    }

    public override OnshiError
    EndCheckSP(string readerName, string pairReaderName) {

      Communications.Log.diag("EndCheckSP");
      System.Threading.Thread.Sleep(200);

      return testingState.endCheckSPResponse;
    }

    public override OnshiError
    CheckSPEject(string readerName, string pairReaderName) {

      Communications.Log.diag("CheckSPEject");
      System.Threading.Thread.Sleep(200);

      // Reuses checkCardEjectResponse rather than a separate field, so this always matches
      // CheckCardEject.
      return testingState.checkCardEjectResponse;
    }

    public override OnshiError
    GetRemainingPinInputsSP(string readerName, string pairReaderName, out uint remainNumber) {

      Communications.Log.diag("GetRemainingPinInputsSP");
      System.Threading.Thread.Sleep(200);

      // remainNumberSP is never changed by PinAuthAsyncSP, so it stays at whatever a test set.
      remainNumber=testingState.remainNumberSP;
      return testingState.getRemainingPinInputsSPResponse;
    }

    public override async Task<Tuple<OnshiError, string>>
    PinAuthAsyncSP(string readerName, string pairReaderName, string pin, CancellationToken token) {

      Communications.Log.diag("PinAuthAsyncSP");
      await Task.Delay(1000);
      // The pin is not checked, and no retry count changes. The result is the configured status
      // with testingState.insuranceId.
      return new Tuple<OnshiError, string>(testingState.pinAuthAsyncSPResponse, testingState.insuranceId);
    }

    public override async Task<Tuple<OnshiError, string>>
    BioAuthAsyncSP(string readerName, string pairReaderName, CancellationToken token) {

      Communications.Log.diag("BioAuthAsyncSP");
      await Task.Delay(1000);
      return new Tuple<OnshiError, string>(testingState.bioAuthAsyncSPResponse, testingState.insuranceId);
    }

    public override Tuple<OnshiError, string>
    GetCardReaderList() {

      Communications.Log.diag("GetCardReaderList");
      System.Threading.Thread.Sleep(200);

      // Fixed list with one reader. Its id and name match the values DetectCardSet returns.
      string responseData="{\n" +
        "    \"cardReaderList\": [\n" +
        "        {\n" +
        "            \"id\": \"xxxxxxxxxxxx\",\n" +
        "            \"name\": \"card reader A\",\n" +
        "        }\n" +
        "    ]\n" +
        "}\n";

      return new Tuple<OnshiError, string>(testingState.getCardReaderListResponse, responseData);
    }

    public override OnshiError
    DetectCardSet(out string id, out string name) {

      Communications.Log.diag("DetectCardSet");
      System.Threading.Thread.Sleep(200);

      // Same id and name as the single entry in GetCardReaderList, so the detected reader can be
      // found in that list.
      id="xxxxxxxxxxxx";
      name="card reader A";

      return testingState.detectCardSetResponse;
    }

    public override async Task<Tuple<OnshiError, string>>
    PasscodeVerificationAsync(string readerName, string passcode, CancellationToken token) {

      Communications.Log.diag("PasscodeVerificationAsync");
      await Task.Delay(1000);
      // The returned id is fixed here and not taken from testingState.insuranceId, and the
      // passcode is not checked.
      string insuranceId="1111";
      return new Tuple<OnshiError, string>(testingState.passcodeVerificationAsyncResponse, insuranceId);
    }

    public override async Task<OnshiError>
    RecordInsuranceAsync(string readerName, string insuranceId, bool bioAuthResult,
                         bool diagnosisConsentFlag, bool diseasesConsentFlag, bool healthConsentFlag, bool limitConsentFlag,
                         bool pharmConsentFlag, bool surgicalInfoConsentFlag, PrescriptionType prescriptionType,
                         List<string> selectedPrescriptions,
                         bool publicExpenseInfoConsFlg, string verificationNumberB,
                         bool inclusiveConsentFlg, bool consentInheritanceFlg, List<string> selectedReferrals,
                         AuthType authType, List<string> selectedMedicalExpenseSubsidy, CancellationToken token) {
      // Joins the ids with single spaces inside brackets. For example, ["A","B"] becomes "[A B]"
      // and an empty list becomes "[]". Both lists must be non-null because Count is read
      // directly.
      string sPres="[";
      for(int i=0;i<selectedPrescriptions.Count;i++) {
        if(i!=0) {
          sPres+=" ";
        }
        sPres+=selectedPrescriptions[i];
      }
      sPres+="]";

      string sRefs="[";
      for(int i=0;i<selectedReferrals.Count;i++) {
        if(i!=0) {
          sRefs+=" ";
        }
        sRefs+=selectedReferrals[i];
      }
      sRefs+="]";

      // insuranceId and verificationNumberB must be non-null because ToString is called on them.
      // selectedMedicalExpenseSubsidy goes through ?., so a null list adds nothing after its
      // label. A non-null list is written with List's default ToString, which gives the type name,
      // not the items. None of the arguments change the returned status.
      Communications.Log.info("OnshiAuthEngine::RecordInsuranceAsync - \n" +
                              "   insuranceId:"+insuranceId.ToString()+"\n" +
                              "   bioAuthResult:"+bioAuthResult.ToString()+"\n" +
                              "   diagnosisConsentFlag:"+diagnosisConsentFlag.ToString()+"\n" +
                              "   diseasesConsentFlag:"+diseasesConsentFlag.ToString()+"\n" +
                              "   healthConsentFlag:"+healthConsentFlag.ToString()+"\n" +
                              "   limitConsentFlag:"+limitConsentFlag.ToString()+"\n" +
                              "   pharmConsentFlag:"+pharmConsentFlag.ToString()+"\n" +
                              "   surgicalInfoConsentFlag:"+surgicalInfoConsentFlag.ToString()+"\n" +
                              "   prescriptionType:"+prescriptionType.ToString()+"\n" +
                              "   selectedPrescriptions:"+sPres.ToString()+"\n" +
                              "   publicExpenseInfoConsFlg:"+publicExpenseInfoConsFlg.ToString()+"\n" +
                              "   verificationNumberB:"+verificationNumberB.ToString()+"\n" +
                              "   inclusiveConsentFlg:"+inclusiveConsentFlg.ToString()+"\n" +
                              "   consentInheritanceFlg:"+consentInheritanceFlg.ToString()+"\n" +
                              "   selectedReferral:"+sRefs.ToString()+"\n" +
                              "　AuthType: "+authType.ToString()+"\n" +
                              "   selectedMedicalExpenseSubsidy: "+selectedMedicalExpenseSubsidy?.ToString()
                              , "PC");

      // The wait comes after logging, so the log entry is written as soon as the call starts.
      await Task.Delay(500);
      return testingState.recordResponse;
    }

    /// <summary>
    /// Stops testingState right away, without the delay FinalizeAsync adds, and without returning a
    /// status.
    /// </summary>
    public override void stop() {
      testingState.stop();
    }
  }
}
