/*
 * Defines an abstract smart-card engine with a few concrete helpers: a static lookup that finds a
 * usable reader through the WinSCard API, an instance helper that waits for a card to leave a
 * reader, two static parsers that turn JSON into string-to-bool maps, and many abstract card
 * operations for subclasses to implement. Each WinSCard routine here opens its own user-scope
 * context and releases it, along with any API-allocated buffers, in a finally block, so no handle
 * is shared between calls. Most operations take a readerName string, the same form of name that
 * GetReaderName returns.
 */
using Communications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FaceCooperation {
    /// <summary>
    /// Subclasses supply every abstract operation; the concrete members read no instance fields, so
    /// they behave the same for any subclass.
    /// </summary>
    public abstract class OnshiAuthEngine {
        /// <summary>
        /// Returns the first acceptable reader name from the system's reader list, or throws
        /// ApplicationException when no acceptable reader is found after all attempts.
        /// </summary>
        public static string GetReaderName() {
            // Five attempts in total; the 200 ms pause runs only before the second to fifth
            // attempts, so the first attempt starts immediately.
            for (int retry = 0; retry < 5; retry++) {
                if (retry >= 1) {
                    Thread.Sleep(200);
                }

                IntPtr hContext = IntPtr.Zero, pcszReaders = IntPtr.Zero;
                try {
                    uint nReturn = SmartCardApi.SCardEstablishContext(
                        SmartCardApi.SCARD_SCOPE_USER,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out hContext);

                    if (nReturn != SmartCardApi.SCARD_S_SUCCESS) {
                        Communications.Log.error(
                            string.Format("(SCardEstablishContext) ErrorCode: 0x{0:x8}", nReturn), ComLib.AUTHKIND.PC);
                        // This throw leaves the retry loop at once: the finally below still
                        // releases whatever was acquired, but no later attempt is made.
                        throw new System.ApplicationException("Smartcard not available");
                    }
                    uint dwReaderNum = SmartCardApi.SCARD_AUTOALLOCATE;
                    // dwReaderNum set to SCARD_AUTOALLOCATE is the auto-allocate request: the API
                    // allocates the multi-string buffer itself, and it must be returned with
                    // SCardFreeMemory in the finally block below.
                    nReturn = SmartCardApi.SCardListReaders(hContext, null, out pcszReaders, ref dwReaderNum);
                    // A listing failure is only logged; control passes through the finally and on
                    // to the next attempt.
                    if (nReturn != SmartCardApi.SCARD_S_SUCCESS) {
                        Communications.Log.error(
                            string.Format("(SCardListReaders) ErrorCode: 0x{0:x8}", nReturn), ComLib.AUTHKIND.PC);
                    } else {
                        // リーダー名順で解析してsmardtcardメディアでか名前のリーダー名を返す //
                        IntPtr pBuf = pcszReaders;//ポインタをコピー
                        List<string> readerNames = new List<string>();
                        while (true) {
                            // The buffer is a multi-string of UTF-16 names, each null-terminated,
                            // with an empty string marking the end.
                            string szReader = Marshal.PtrToStringUni(pBuf);
                            if (string.IsNullOrEmpty(szReader))
                                break;
                            readerNames.Add(szReader);
                            // Advances past the name and its terminator at two bytes per
                            // character; for example, a 20-character name moves the pointer 42
                            // bytes.
                            pBuf = new IntPtr(pBuf.ToInt64() + (szReader.Length + 1) * 2);
                        }

                        string readerName = "";
                        // An exact match on this fixed name wins outright and is returned before
                        // any device-id check runs.
                        if (readerNames.Contains("MATSUMURA EXC-9000CR 0")) {
                            int index = readerNames.IndexOf("MATSUMURA EXC-9000CR 0");
                            readerName = readerNames[index];
                            Log.diag("Detected NFC card reader:" + readerName);

                            return readerName;
                        }

                        // Fallback: each reader whose name contains Config.sonyDevice is checked
                        // by its device instance id, and the first match is returned.
                        for (int i = 0; i != readerNames.Count; i++) {
                            if (readerNames[i].Contains(Config.sonyDevice)) {
                                // Also an auto-allocate request; each call replaces it with the
                                // length, so every reader gets its own, and each device id buffer
                                // is freed in the inner finally before the next reader is tried.
                                uint requiredLength = SmartCardApi.SCARD_AUTOALLOCATE;
                                IntPtr pDeviceInstanceId = IntPtr.Zero;
                                try {
                                    nReturn = SmartCardApi.SCardGetReaderDeviceInstanceId(
                                        hContext,
                                        readerNames[i],
                                        out pDeviceInstanceId,
                                        ref requiredLength);

                                    if (nReturn != SmartCardApi.SCARD_S_SUCCESS) {
                                        Communications.Log.error(
                                            string.Format("(SCardGetReaderDeviceInstanceId) ErrorCode: 0x{0:x8}", nReturn), ComLib.AUTHKIND.PC);
                                        // The inner finally runs before the loop continues, and
                                        // the outer finally runs on every return, so no buffer is
                                        // left allocated on either path.
                                        continue;
                                    }
                                    string deviceInstanseId = Marshal.PtrToStringUni(pDeviceInstanceId);
                                    // A substring match, so any instance id that contains this
                                    // fixed vendor and product token is accepted.
                                    if (deviceInstanseId.Contains("VID_054C&PID_06C2")) {
                                        Log.diag("Detected NFC card reader:" + readerNames[i]);
                                        return readerNames[i];
                                    }
                                } finally {
                                    if (pDeviceInstanceId != IntPtr.Zero)
                                        SmartCardApi.SCardFreeMemory(hContext, pDeviceInstanceId);
                                }
                            }
                        }
                    }
                } finally {
                    // The reader list is freed before the context is released because
                    // SCardFreeMemory takes the context as its first argument.
                    if (pcszReaders != IntPtr.Zero)
                        SmartCardApi.SCardFreeMemory(hContext, pcszReaders);
                    if (hContext != IntPtr.Zero)
                        SmartCardApi.SCardReleaseContext(hContext);
                }
                // The prompt task is registered and run only after the first failed attempt; the
                // four later attempts retry silently.
                if (retry < 1) {
                    SCardHelper.TaskReg("### EXC-9000の接続確認中です ###\n\nOKをクリックして先に進みます。\n");
                    try {
                        // An exception from the prompt task is logged and swallowed, so the
                        // remaining attempts still run.
                        SCardHelper.TaskExec();
                    } catch (Exception e) {
                        Communications.Log.error("(Initialize) Exception: " + e.Message, ComLib.AUTHKIND.PC);
                    }
                }
            }
            // Reached only when all five attempts end without a returned name.
            throw new System.ApplicationException("EXC-9000 not connected");
        }

        public abstract void cancel();

        public abstract OnshiError ModeInquiry(string readerName,out uint mode);

        public abstract Task<OnshiError> Setup(string deviceId, string passWord, string readerName, string action, CancellationToken token);

        public abstract Task<OnshiError> InitializeAsync(string deviceId, string readerName, CancellationToken token);

        public abstract Task<OnshiError> FinalizeAsync(string deviceId, CancellationToken token);
        public abstract OnshiError EndCheck(string readerName);

        /// <summary>
        /// Implementations return the error together with a map of named flags;
        /// parseJsonDataKeyBool below produces maps of this shape from JSON.
        /// </summary>
        public abstract Task<Tuple<OnshiError, Dictionary<string, bool>>> GetDispControlInfoAsync(string readerName,
                CancellationToken token);

        public abstract Task<(OnshiError, string)> GetAccuracyFile(string readerName, string vendorId, CancellationToken token);

        public abstract OnshiError CheckCardEject(string readerName);
        /// <summary>
        /// Blocks until the card is taken out of the reader; with no card in, it returns at once.
        /// Context or status failures are logged and the method returns without waiting.
        /// </summary>
        public async Task RemoveCheckCard(string readerName) {
            // 0xFFFFFFFF reinterpreted as int is -1, the value WinSCard treats as an unlimited
            // wait in SCardGetStatusChange.
            int INFINITE = unchecked((int)0xFFFFFFFF);
            IntPtr hContext = IntPtr.Zero;
            try {
                uint nReturn = SmartCardApi.SCardEstablishContext(
                    SmartCardApi.SCARD_SCOPE_USER,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    out hContext);
                if (nReturn != SmartCardApi.SCARD_S_SUCCESS) {
                    Communications.Log.error(
                        string.Format("(SCardEstablishContext) ErrorCode: 0x{0:x8}", nReturn), ComLib.AUTHKIND.PC);
                    return;
                }

                // リーダーの状態を取得する
                SmartCardApi.SCARD_READERSTATE[] readerState = new SmartCardApi.SCARD_READERSTATE[1];
                readerState[0].szReader = readerName;
                // A current state of zero with a zero timeout asks for the reader's present state
                // without waiting, so dwEventState is filled in straight away.
                readerState[0].dwCurrentState = 0;
                readerState[0].cbAtr = 0;
                nReturn = SmartCardApi.SCardGetStatusChange(
                    hContext, 0, readerState, 1);
                if (nReturn != SmartCardApi.SCARD_S_SUCCESS) {
                    Communications.Log.error(
                        string.Format("(SCardGetStatusChange) ErrorCode: 0x{0:x8}", nReturn), ComLib.AUTHKIND.PC);
                    return;
                }

                // カードがリーダにセットされていたらカード抜き取り待ち
                if ((readerState[0].dwEventState & 32) == 32) {
                    // Copying the event state into the current state makes the next call block
                    // until the reader reports something different; the infinite timeout means
                    // this blocks the calling thread until that change.
                    readerState[0].dwCurrentState = readerState[0].dwEventState;
                    SmartCardApi.SCardGetStatusChange(
                        hContext, INFINITE, readerState, 1);
                }

                // カードがリーダに刺さっていたら抜き取る
                if ((readerState[0].dwEventState & 32) == 32) {
                    // If the card still shows present after the first change, up to five more
                    // waits are made with a 100 ms pause after each; the loop stops early once the
                    // card-present bit clears.
                    for (int i = 0; i < 5; i++) {
                        readerState[0].dwCurrentState = readerState[0].dwEventState;
                        SmartCardApi.SCardGetStatusChange(
                            hContext, INFINITE, readerState, 1);
                        // The pause comes after each wait, so up to five further pauses can add
                        // about half a second before the method returns.
                        await Task.Delay(100);
                        if ((readerState[0].dwEventState & 32) != 32) {
                            break;
                        }
                    }
                }
            } finally {
                if (hContext != IntPtr.Zero)
                    SmartCardApi.SCardReleaseContext(hContext);
            }
        }

        public abstract Task<Tuple<OnshiError, string>> NoPinDelegateAsync(string readerName, CancellationToken token);

        public abstract Task<Tuple<OnshiError, string>> NoPinAuthAsync(string readerName, CancellationToken token, string staffId);

        public abstract Task<OnshiError> NoPinAuthFirstLinkAsync(string readerName, CancellationToken token);

        public abstract OnshiError CheckCard(string readerName, Action<string> callback, CancellationToken token);

        public abstract OnshiError GetRemainingPinInputs(string readerName, out uint remainNumber);

        public abstract Task<Tuple<OnshiError, string>> PinAuthAsync(string readerName, string pin, CancellationToken token);

        /// <summary>
        /// Unlike the other operations, this one reports its outcome as an F5FRKJNHErrorCode
        /// together with a byte array and a uint.
        /// </summary>
        public abstract (F5FRKJNHErrorCode, byte[], uint) GetPortraitR(string readerName, byte[] pPin);

        public abstract OnshiError GetInsuredPersonName(string readerName, string insuranceId, out string name);

        public abstract OnshiError GetSpecificDiseasesCertificateInfoExists(string readerName,
            string insuranceId,
            out bool hasSpecificDisease);

        public abstract Tuple<OnshiError, string> GetPrescriptionList(string readerName, string insuranceId);

        public abstract Task<OnshiError> RecordInsuranceAsync(string readerName,
            string insuranceId,
            bool bioAuthResult,
            bool diagnosisConsentFlag,
            bool diseasesConsentFlag,
            bool healthConsentFlag,
            bool limitConsentFlag,
            bool pharmConsentFlag,
            bool surgicalInfoConsentFlag,
            PrescriptionType prescriptionType,
            List<string> selectedPrescriptions,
            bool publicExpenseInfoConsFlg,
            String verificationNumberB,
            bool inclusiveConsentFlg,
            bool consentInheritanceFlg,
            List<string> selectedReferral,
            AuthType authType,
            List<string> selectedMedicalExpenseSubsidy,
            CancellationToken token);

        public abstract OnshiError GetVersionInfo(string readerName, out uint version);

        public abstract OnshiError GetCertificateExpiry(string readerName, out string dateOfExpiry);

        public abstract OnshiError GetRefillPrescriptionInfo(string readerName, string insuranceId, out bool refillNoSupportedDispFlg);

        public abstract OnshiError GetPointTableCode(string readerName, out string pointTableCode);

        public abstract OnshiError GetPublicExpenseInfoExists(string readerName, string insuranceId, out bool publicExpenseInfo, out string medicalExpenseSubsidyList);
        public abstract OnshiError GetVerificationNumberB(string readerName, string insuranceId, out string verificationNumberB);

        public abstract Tuple<OnshiError, Dictionary<string, bool>> GetConsentRecord(string readerName, string insuranceId);

        public abstract Tuple<OnshiError, string> GetReferralList(string readerName, string insuranceId);

        public static Dictionary<string, bool> parseJsonDataKeyBool(string rawJson) {
            Dictionary<string, bool> resultDict = new Dictionary<string, bool>();
            // Null or empty input gives an empty dictionary without calling the JSON parser;
            // malformed JSON is not caught here, so the parser's exception reaches the caller.
            if (rawJson == null || rawJson == "")
                return resultDict;
            // JSONからオブジェクトを作る //
            // Dictionaryで保持させる //
            dynamic jsonObject = JsonConvert.DeserializeObject(rawJson);

            // Only the top-level properties are read; a nested object or array value turns into
            // JSON text, which matches none of the accepted values and is skipped.
            foreach (dynamic property in jsonObject) {
                string name = 
                    (property.Name.ToString()).ToLower();
                // 実際には参照を外して値を確認していく
                string value = 
                    property.Value.ToString().ToLower();
                // Both the key and the value are lowercased before comparing, so
                // {"A":true,"B":"0","C":"x"} gives a=true and b=false, while c is dropped.
                if (value == "true" || value == "1") {
                    // Add throws on a duplicate key, so two names that differ only in case, such
                    // as "Flag" and "flag", make the whole parse fail.
                    resultDict.Add(name, true);
                } else if (value == "false" || value == "0") {
                    resultDict.Add(name, false);
                }
            }
            return resultDict;
        }

        public static Dictionary<string, bool> parseJsonFileKeyBool(string path) {
            // ファイル自体が存在しなければ何もしない//
            string rawData = "";
            try {
                // On any read failure rawData stays empty, so a missing or unreadable file yields
                // an empty dictionary rather than an exception.
                rawData = File.ReadAllText(path);
            } catch(Exception e) {
                Communications.Log.error(
                    string.Format("[Exception] Settings failed to load form path: {0} - {1}", path, e), ComLib.AUTHKIND.PC);
            }
            return parseJsonDataKeyBool(rawData);
        }

        /// <summary>
        /// The SP variants take a second reader name, pairReaderName, alongside readerName;
        /// selectedAuthType and the callback are passed through to implementations as they are.
        /// </summary>
        public abstract OnshiError CheckSP(string readerName,
            string pairReaderName, uint selectedAuthType,
            Action<string> callback,
            CancellationToken token);

        public abstract OnshiError EndCheckSP(string readerName, string pairReaderName);

        public abstract OnshiError CheckSPEject(string readerName, string pairReaderName);

        public abstract OnshiError GetRemainingPinInputsSP(string readerName,
            string pairReaderName,
            out uint remainNumber);

        public abstract Task<Tuple<OnshiError, string>> PinAuthAsyncSP(string readerName,
            string pairReaderName,
            string pin,
            CancellationToken token);

        public abstract Task<Tuple<OnshiError, string>> BioAuthAsyncSP(string readerName,
            string pairReaderName,
            CancellationToken token);

        /// <summary>
        /// Unlike most operations, these two take no reader name: one returns a reader list as a
        /// string, the other reports an id and a name through out parameters.
        /// </summary>
        public abstract Tuple<OnshiError, string> GetCardReaderList();
        public abstract OnshiError DetectCardSet(out string id, out string name);

        public abstract Task<Tuple<OnshiError, string>> PasscodeVerificationAsync(string readerName, string passcode, CancellationToken token);
        /// <summary>
        /// Both cancel and stop are left wholly to subclasses; nothing in this class calls either
        /// of them.
        /// </summary>
        public abstract void stop();
    }
}
