/*
 * Wraps an authentication engine for a card reader and turns each engine result code into an
 * ErrorCode for the caller, logging the outcome. Most request methods follow one path: wait on
 * apiLock, call onshiAuthEngine_, turn any exception into apiAccessErrorCode, release the lock,
 * check the shared cancelToken_, then map the code through a switch. cancelToken_ is handed to
 * engine calls and read after they return. cancel() trips it, waits for the current locked call,
 * and installs a new source. Initialize reports through ApiFinalizer whether Finalize is needed,
 * and checks are started and ended in pairs: CheckCard with EndCheck, CheckSP with EndChcekSP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;
using Newtonsoft.Json;
using OnshiAuth.Api;

namespace FaceCooperation
{
    /// <summary>
    /// Each public method forwards one request to onshiAuthEngine_ for the reader named in config_.
    /// It turns the returned OnshiError, or F5FRKJNHErrorCode for GetPortraitR, into an ErrorCode,
    /// sometimes adding an AdditionalFlag and a payload. Each method has its own mapping table, so
    /// the same engine code can give different ErrorCodes depending on which method returned it.
    /// </summary>
    public class ApiRequest
    {
        /// <summary>
        /// Supplies readerName, pairReaderName, deviceId and getVerificationNumberB_Request. These
        /// are read from the Config object on every call rather than copied out in the constructor.
        /// </summary>
        private Config config_;
        /// <summary>
        /// Every request in this class goes through this engine; the constructor also hands it to
        /// the CardEjectTimer.
        /// </summary>
        private OnshiAuthEngine onshiAuthEngine_;
        /// <summary>
        /// Started only by ResetHack, and only after the probe thread there has returned within its
        /// wait.
        /// </summary>
        private CardEjectTimer cardEjectTimer_;

        /// <summary>
        /// Token passed to cancellable engine calls and checked again after they return. It is
        /// public and is replaced by cancel, resetCancel and CheckSP, so each read of the field
        /// sees whichever source is current at that moment. An engine call that already took .Token
        /// keeps the old token.
        /// </summary>
        public CancellationTokenSource cancelToken_ = new CancellationTokenSource();
        /// <summary>
        /// Created with a count of 1, so the engine calls that take it never overlap. cancel()
        /// acquires and releases it only to wait for the current holder. Every WaitAsync in this
        /// class is followed by a catch-all and then Release, so the count returns to 1 whatever
        /// the engine throws.
        /// </summary>
        public SemaphoreSlim apiLock = new SemaphoreSlim(1);
        /// <summary>
        /// Set at the start of CheckCard. It is cleared when the engine invokes the CheckCard
        /// callback, when CheckCard ends in cancellation or an error, or when EndCheck runs. A
        /// CheckCard that returns NoError leaves it true.
        /// </summary>
        public bool checkCardCallbackSet;

        /// <summary>
        /// Stops the current request and prepares for the next one, in a fixed order: trip the
        /// token, ask the engine to cancel, wait for apiLock so that any locked call has returned,
        /// then install a fresh token source.
        /// </summary>
        public async Task cancel()
        {
            try
            {
                // Cancelling first lets methods that test IsCancellationRequested after their
                // engine call see the request. If this line throws, the engine cancel below is
                // skipped, but the wait and the new source still follow.
                cancelToken_.Cancel();
                onshiAuthEngine_.cancel();
            }
            catch
            {
                Log.diag("ApiRequest::cancel failed");
            }

            // Taking the lock and releasing it at once does no work under the lock; it only blocks
            // until an in-flight locked call finishes. Unlocked calls such as Initialize,
            // GetAccuracyFile or Finalize are not waited for.
            await apiLock.WaitAsync();
            apiLock.Release();

            // A CancellationTokenSource cannot be un-cancelled, so without a new one every later
            // call would start out already cancelled. The old source is replaced, not disposed.
            cancelToken_ = new CancellationTokenSource();
        }

        public void resetCancel()
        {
            // Replaces the source without cancelling the old one. A request still holding the old
            // token is not interrupted; only requests that read the field afterwards use the new
            // one.
            cancelToken_ = new CancellationTokenSource();
        }

        /// <summary>
        /// Only stores the dependencies and builds the eject timer from the same config and engine;
        /// no engine call happens here.
        /// </summary>
        public ApiRequest(Config config, OnshiAuthEngine onshiAuthEngine)
        {
            config_ = config;
            onshiAuthEngine_ = onshiAuthEngine;
            // The timer gets the same config and engine instances, so it works on the same reader
            // as this object.
            cardEjectTimer_ = new CardEjectTimer(config, onshiAuthEngine);
        }

        public async Task<OnshiError> SetUpAsync(string deviceId, string passWord, string readerName, string action)
        {
            // Passes the action as a string and the current token; the exception handling and code
            // mapping live in SetUp.
            return await onshiAuthEngine_.Setup(deviceId, passWord, readerName, action, cancelToken_.Token);
        }

        public ErrorCode SetUp(string deviceId, string passWord, string readerName, OnshiAuthAction action)
        {
            OnshiError ret;
            try
            {
                // Runs the async setup on a thread-pool thread and blocks on Result, so the
                // caller's thread waits for the whole setup. Any failure, including an exception
                // that Result wraps in an AggregateException, is caught below. The enum is
                // converted with ToString, so the engine receives the member name.
                ret = Task.Run(() => SetUpAsync(deviceId, passWord, readerName, action.ToString())).Result;
            }
            catch (Exception)
            {
                // A thrown setup is then logged with OM051 and mapped by the same switch as an
                // engine error code.
                ret = OnshiError.apiAccessErrorCode;
            }

            // Only E_SUCCESS counts as success here; no warning code is accepted.
            if (ret == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM070.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                return (ErrorCode.NoError);
            }
            else
            {
                Log.info(LogMessage.Default.OM051.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                // Several cases return 1905 explicitly although the default also returns 1905. For
                // example, E_LOGIN_FAILED and any unlisted code both give ErrorCode1905, while
                // E_PARAM_ERROR gives 1906 and E_NETWORK_ERROR gives 1011.
                switch (ret)
                {
                    case OnshiError.E_NETWORK_ERROR:
                        return (ErrorCode.ErrorCode1011);
                    case OnshiError.E_INSTITUTIONAL_CERTIFICATE_NOT_FOUND:
                    case OnshiError.E_DIFFERENT_SUBJECT_NAME:
                        return (ErrorCode.ErrorCode1903);
                    case OnshiError.E_CARDREADER_ERROR_SCARD_W_REMOVED_CARD:
                    case OnshiError.E_LOGIN_FAILED:
                    case OnshiError.E_FILE_READ_ERROR:
                        return (ErrorCode.ErrorCode1905);
                    case OnshiError.E_PARAM_ERROR:
                        return (ErrorCode.ErrorCode1906);
                    case OnshiError.E_DISCONNECT_CARD_READER:
                        return (ErrorCode.ErrorCode1008);
                    case OnshiError.E_INSTITUTIONAL_CERTIFICATE_IS_EXPIRED:
                    case OnshiError.E_INSTITUTIONAL_CERTIFICATE_IS_REVOKED:
                        return (ErrorCode.ErrorCode1012);
                    case OnshiError.E_REGIST_TERMINAL_INFO:
                        return (ErrorCode.ErrorCode1901);
                    case OnshiError.E_ALREADY_IN_USE:
                    case OnshiError.E_IS_NOT_REGISTERED:
                    case OnshiError.E_RESERVED_0x81000025:
                        return (ErrorCode.ErrorCode1905);
                    default:
                        return (ErrorCode.ErrorCode1905);
                }
            }
        }

        /// <summary>
        /// Initializes the engine with the configured device and reader. The ApiFinalizer part is
        /// Needed only on E_SUCCESS, which tells the caller that Finalize should follow. Every
        /// failure returns NotNeeded.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, ApiFinalizer>> Initialize()
        {
            OnshiError ret;
            try
            {
                // Not wrapped in apiLock, so cancel() does not wait for it, but the current token
                // is still passed to the engine.
                ret = await onshiAuthEngine_.InitializeAsync(config_.deviceId, config_.readerName, cancelToken_.Token);
                if (ret == OnshiError.E_SUCCESS)
                {
                    Log.info(LogMessage.Default.OM010.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                }
                else
                {
                    Log.error(LogMessage.Default.OM013.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                }
            }
            catch (Exception)
            {
                // If the call throws, both log lines in the try are skipped, so no OM010 or OM013
                // entry is written and the code goes straight to the switch below.
                ret = OnshiError.apiAccessErrorCode;
            }

            if (ret == OnshiError.E_SUCCESS)
            {
                return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.NoError, ApiFinalizer.Needed);
            }

            // Unlisted codes give 1901. E_IS_NOT_REGISTERED is the only code here that yields
            // ErrorCode.NotRegistered rather than a numbered error.
            switch (ret)
            {
                case OnshiError.E_NETWORK_ERROR:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1011, ApiFinalizer.NotNeeded);
                case OnshiError.E_INSTITUTIONAL_CERTIFICATE_IS_EXPIRED:
                case OnshiError.E_INSTITUTIONAL_CERTIFICATE_IS_REVOKED:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1012, ApiFinalizer.NotNeeded);
                case OnshiError.E_INSTITUTIONAL_CERTIFICATE_NOT_FOUND:
                case OnshiError.E_INSTITUTIONAL_CERTIFICATE_VERIFY_ERROR:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1903, ApiFinalizer.NotNeeded);
                case OnshiError.E_LOGIN_FAILED:
                case OnshiError.E_FILE_READ_ERROR:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1905, ApiFinalizer.NotNeeded);
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_ALREADY_IN_USE:
                case OnshiError.E_INCORRECT_CREDENTIALS:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1906, ApiFinalizer.NotNeeded);
                case OnshiError.E_IS_NOT_REGISTERED:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.NotRegistered, ApiFinalizer.NotNeeded);
                case OnshiError.E_DISCONNECT_CARD_READER:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1008, ApiFinalizer.NotNeeded);
                // E_MISMATCH_VER and E_VER_READ give 1900 here and in GetVersionInfo, while the
                // authentication methods map E_MISMATCH_VER to 1901.
                case OnshiError.E_MISMATCH_VER:
                case OnshiError.E_VER_READ:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1900, ApiFinalizer.NotNeeded);
                default:
                    return new ValueTuple<ErrorCode, ApiFinalizer>(ErrorCode.ErrorCode1901, ApiFinalizer.NotNeeded);
            }
        }

        /// <summary>
        /// Fetches a name-to-bool dictionary for display control. There is no try and no lock, so
        /// an engine exception propagates to the caller and cancel() does not wait for this call.
        /// Every failure returns a null dictionary, so check the ErrorCode before using it.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, Dictionary<string, bool>>> GetDispControlAsync()
        {
            Tuple<OnshiError, Dictionary<string, bool>> result = await onshiAuthEngine_.GetDispControlInfoAsync(config_.readerName, cancelToken_.Token);
            OnshiError ret = result.Item1;

            if (ret == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM012.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.NoError, result.Item2);
            }
            Log.error(LogMessage.Default.OM015.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
            switch (ret)
            {
                // E_NOT_INITIALIZED is grouped with parameter errors as 1906; unlike Initialize, a
                // network error here gives 1011 and anything else gives 1901.
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                    return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1906, null);
                case OnshiError.E_NETWORK_ERROR:
                    return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1011, null);
                default:
                    return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1901, null);
            }
        }

        /// <summary>
        /// retCode starts at E_SUCCESS. If the engine throws, the method reports an error with
        /// version 0.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, uint>> GetVersionInfo()
        {
            uint version = 0;
            OnshiError retCode = OnshiError.E_SUCCESS;

            // apiLock is held only around the engine call. The catch-all on the next line
            // guarantees that the Release after it is reached.
            await apiLock.WaitAsync(); try { retCode = onshiAuthEngine_.GetVersionInfo(config_.readerName, out version); }
            catch { Log.diag("ApiRequest::GetVersionInfo failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            // The version is formatted into OM060 with string.Format, so the number appears in
            // decimal in the log.
            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM060.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", string.Format("{0}", version)), "PC");
                return new ValueTuple<ErrorCode, uint>(ErrorCode.NoError, version);
            }
            Log.error(LogMessage.Default.OM061.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            // E_IS_NOT_REGISTERED maps to NotRegistered here, as in Initialize, whereas
            // GetCertificateExpiry and the lookup methods map the same code to 1906.
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1906, 0);
                case OnshiError.E_IS_NOT_REGISTERED:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.NotRegistered, 0);
                case OnshiError.E_MISMATCH_VER:
                case OnshiError.E_VER_READ:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1900, 0);
                default:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1901, 0);
            }
        }

        /// <summary>
        /// Reads the certificate expiry for the configured reader. No cancellation check follows
        /// the call, so a cancel requested in the meantime does not change the result.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetCertificateExpiry()
        {
            string dataOfExpiry = "";
            OnshiError retCode = OnshiError.E_SUCCESS;

            // As in GetVersionInfo, an exception from the engine ends up reported as an error with
            // dataOfExpiry still "".
            await apiLock.WaitAsync();
            try { retCode = onshiAuthEngine_.GetCertificateExpiry(config_.readerName, out dataOfExpiry); }
            catch { Log.diag("ApiRequest::GetCertificateExpiry failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM062.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", dataOfExpiry), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, dataOfExpiry);
            }
            else if (retCode == OnshiError.E_EXPIRING_SOON)
            {
                Log.info(LogMessage.Default.OM062.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", dataOfExpiry), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, dataOfExpiry);
            }

            Log.error(LogMessage.Default.OM063.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            // Every failure path returns dataOfExpiry as the engine's out parameter left it,
            // rather than a fixed empty string.
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_IS_NOT_REGISTERED:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, dataOfExpiry);
                case OnshiError.E_INSTITUTIONAL_CERTIFICATE_NOT_FOUND:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1903, dataOfExpiry);
                case OnshiError.E_CARDREADER_ERROR_SCARD_W_REMOVED_CARD:
                case OnshiError.E_FILE_READ_ERROR:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1905, dataOfExpiry);
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, dataOfExpiry);
            }
        }

        /// <summary>
        /// Asks whether refill prescription information exists for insuranceId. resultOut is
        /// returned on failure too, so the bool is meaningful only together with NoError.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, bool>> GetRefillPrescriptionInfo(string insuranceId)
        {
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            bool resultOut = false;
            // If the engine throws, the method returns an error with resultOut still false.
            try { retCode = onshiAuthEngine_.GetRefillPrescriptionInfo(config_.readerName, insuranceId, out resultOut); }
            catch { Log.diag("ApiRequest::GetRefillPrescriptionInfo failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM064.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", string.Format("{0}", resultOut)), "PC");
                return new ValueTuple<ErrorCode, bool>(ErrorCode.NoError, resultOut);
            }

            Log.error(LogMessage.Default.OM065.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            // Parameter, registration and insurance-not-found errors give 1906; any other code
            // gives 1901.
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, bool>(ErrorCode.ErrorCode1906, resultOut);
                default:
                    return new ValueTuple<ErrorCode, bool>(ErrorCode.ErrorCode1901, resultOut);
            }
        }

        /// <summary>
        /// Returns the point table code. On failure the string is whatever the engine's out
        /// parameter held, or empty if the engine threw.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetPointTableCode()
        {
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            string resultOut = "";
            // If the engine throws, the method returns an error with an empty code.
            try { retCode = onshiAuthEngine_.GetPointTableCode(config_.readerName, out resultOut); }
            catch { Log.diag("ApiRequest::GetPointTableCode failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM066.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", resultOut), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, resultOut);
            }

            Log.error(LogMessage.Default.OM067.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            // Only parameter and registration errors give 1906 here; there is no
            // insurance-not-found case, so that code would give 1901.
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_IS_NOT_REGISTERED:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, resultOut);
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, resultOut);
            }
        }

        /// <summary>
        /// Returns whether public-expense information exists, plus a uuid string. Both come from
        /// out parameters and are returned unchanged on failure.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, bool, string>> GetPublicExpenseInfoExists(string insuranceId)
        {
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            bool resultOut = false;
            string uuidOut = "";
            // If the engine throws, the method returns an error with false and an empty uuid.
            try { retCode = onshiAuthEngine_.GetPublicExpenseInfoExists(config_.readerName, insuranceId, out resultOut, out uuidOut); }
            catch { Log.diag("ApiRequest::GetPublicExpenseInfoExists failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM074.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", string.Format("{0}", resultOut)), "PC");
                return new ValueTuple<ErrorCode, bool, string>(ErrorCode.NoError, resultOut, uuidOut);
            }

            Log.error(LogMessage.Default.OM075.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, bool, string>(ErrorCode.ErrorCode1906, resultOut, uuidOut);
                default:
                    return new ValueTuple<ErrorCode, bool, string>(ErrorCode.ErrorCode1901, resultOut, uuidOut);
            }
        }

        /// <summary>
        /// Fetches a value for insuranceId. Success returns the string even when it is empty, while
        /// every failure returns null, so null separates failure from an empty success.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetVerificationNumberB(string insuranceId)
        {
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            string resultOut = "";
            // If the engine throws, the method returns an error with null.
            try { retCode = onshiAuthEngine_.GetVerificationNumberB(config_.readerName, insuranceId, out resultOut); }
            catch { Log.diag("ApiRequest::GetPublicExpenseInfoExists failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();
            if (retCode == OnshiError.E_SUCCESS)
            {
                // Only Empty or Not Empty goes into OM076, so the returned value itself is not
                // written to the log.
                string emptiness;
                if (string.IsNullOrEmpty(resultOut))
                {
                    emptiness = "Empty";
                }
                else
                {
                    emptiness = "Not Empty";
                }

                Communications.Log.info(LogMessage.Default.OM076.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", emptiness), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, resultOut);
            }

            Log.error(LogMessage.Default.OM077.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, null);
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, null);
            }
        }

        /// <summary>
        /// Reads a consent dictionary for insuranceId, checking in a fixed order: cancellation,
        /// then a thrown call, then the engine code. A cancel during the call discards even a
        /// successful result, and a thrown call returns 1901 without any log entry.
        /// </summary>
        public async Task<(ErrorCode, Dictionary<string, bool> consentInfoDictionary)> GetConsentRecord(string insuranceId)
        {
            bool bad = false;
            OnshiError retCode = OnshiError.E_SUCCESS;
            Dictionary<string, bool> consentRecord = null;

            await apiLock.WaitAsync();
            try
            {
                var (result, list) = onshiAuthEngine_.GetConsentRecord(config_.readerName, insuranceId);
                retCode = result;
                consentRecord = list;
            }
            catch
            {
                bad = true;
            }
            apiLock.Release();

            // Tested before bad and retCode, so cancellation overrides both an exception and a
            // success; the dictionary is null on every path except success.
            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.Cancelled, null);
            }

            if (bad)
            {
                return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1901, null);
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM078.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.NoError, consentRecord);
            }

            // Only reached when the call did not throw; a thrown call has already returned 1901
            // without logging OM079.
            Log.error(LogMessage.Default.OM079.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1906, null);
                default:
                    return new ValueTuple<ErrorCode, Dictionary<string, bool>>(ErrorCode.ErrorCode1901, null);
            }
        }

        /// <summary>
        /// Same order as GetConsentRecord: cancellation, thrown call, engine code. The payload is a
        /// JSON string, and every non-success path returns an empty string rather than null.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetReferralList(string insuranceId)
        {
            bool bad = false;
            OnshiError retCode = OnshiError.E_SUCCESS;
            string referralListJson = "";

            await apiLock.WaitAsync();
            try
            {
                var (result, list) = onshiAuthEngine_.GetReferralList(config_.readerName, insuranceId);
                retCode = result;
                referralListJson = list;
            }
            catch
            {
                bad = true;
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.Cancelled, "");
            }

            if (bad)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM080.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, referralListJson);
            }

            Log.error(LogMessage.Default.OM081.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, "");
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }
        }

        /// <summary>
        /// Fetches a file for vendorId. It takes no apiLock, so it can overlap locked calls and
        /// cancel() does not wait for it, but it passes the token to the engine and checks it
        /// afterwards. On every outcome except cancellation, fileData is returned alongside the
        /// status.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetAccuracyFile(string vendorId)
        {
            string fileData = "";
            OnshiError ret;
            try
            {
                var (err, str) = await onshiAuthEngine_.GetAccuracyFile(config_.readerName, vendorId, cancelToken_.Token);
                ret = err;
                fileData = str;
            }
            catch (Exception e) {
                // Unlike most methods here, this one logs the full exception text, stack trace
                // included, before mapping.
                Log.error("GetAccuracyFile failed:" + e.ToString(), "PC");
                ret = OnshiError.apiAccessErrorCode;
            }
            {
                // Checked even after a successful fetch, so a cancel requested during the call
                // discards fileData and returns Cancelled with an empty string.
                if (cancelToken_.IsCancellationRequested)
                {
                    return new ValueTuple<ErrorCode, string>(ErrorCode.Cancelled, "");
                }

                ErrorCode stat;
                // Codes are classified by numeric value, tested in order: E_NETWORK_ERROR, then
                // strictly between 0x81000000 and 0x81000007, then 0xF8000000 or above, then
                // everything else. For example, 0x81000003 gives 1906 and 0xF8000001 gives 1904. A
                // value of 0x81000007 fails the strict upper bound and gives 1901 unless it is
                // E_NETWORK_ERROR.
                if (ret != OnshiError.E_SUCCESS)
                {
                    Log.error(LogMessage.Default.OM069.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                    if (ret == OnshiError.E_NETWORK_ERROR)
                    {
                        stat = ErrorCode.ErrorCode1011;
                    }
                    else if ((uint)ret > 0x81000000 && (uint)ret < 0x81000007)
                    {
                        stat = ErrorCode.ErrorCode1906;
                    }
                    else if ((uint)ret >= 0xF8000000)
                    {
                        stat = ErrorCode.ErrorCode1904;
                    }
                    else
                    {
                        stat = ErrorCode.ErrorCode1901;
                    }
                }
                else
                {
                    Log.info(LogMessage.Default.OM068.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                    stat = ErrorCode.NoError;
                }
                return new ValueTuple<ErrorCode, string>(stat, fileData);
            }
        }

        /// <summary>
        /// Synchronous, unlocked and with no try, so an engine exception reaches the caller. On
        /// failure the Mode part is the fixed UNASSISTED_FULL paired with the error, not a mode
        /// reported by the engine.
        /// </summary>
        public ValueTuple<ErrorCode, Mode> ModeInquiry()
        {
            uint mode = 0;
            OnshiError retCode = onshiAuthEngine_.ModeInquiry(config_.readerName, out mode);

            if (retCode != OnshiError.E_SUCCESS)
            {
                Log.error(LogMessage.Default.OM018.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                switch (retCode)
                {
                    case OnshiError.E_PARAM_ERROR:
                    case OnshiError.E_NOT_INITIALIZED:
                        return new ValueTuple<ErrorCode, Mode>(ErrorCode.ErrorCode1906, Mode.UNASSISTED_FULL);
                    default:
                        return new ValueTuple<ErrorCode, Mode>(ErrorCode.ErrorCode1901, Mode.UNASSISTED_FULL);
                }
            }
            // The uint is cast to Mode without a range check. C# allows enum values with no named
            // member, so a number the enum does not define passes through unchanged.
            return new ValueTuple<ErrorCode, Mode>(ErrorCode.NoError, (Mode)mode);
        }

        /// <summary>
        /// Finalizes with the configured deviceId and the current token; Finalize does the mapping.
        /// </summary>
        private async Task<OnshiError> ExecFinalizeAsync()
        {
            return await onshiAuthEngine_.FinalizeAsync(config_.deviceId, cancelToken_.Token);
        }

        /// <summary>
        /// Counts E_NOT_INITIALIZED and E_REQUEST_WAS_CANCELLED as NoError alongside E_SUCCESS, so
        /// finalizing an engine that reports it was never initialized, or a cancelled finalize,
        /// comes back as success. There is no try, so an exception propagates to the caller.
        /// </summary>
        public async Task<ErrorCode> Finalize()
        {
            OnshiError ret = await ExecFinalizeAsync();

            if (ret == OnshiError.E_SUCCESS || ret == OnshiError.E_NOT_INITIALIZED || ret == OnshiError.E_REQUEST_WAS_CANCELLED)
            {
                Log.info(LogMessage.Default.OM045.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
                return (ErrorCode.NoError);
            }

            Log.error(LogMessage.Default.OM046.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
            switch (ret)
            {
                case OnshiError.E_NETWORK_ERROR:
                    return (ErrorCode.ErrorCode1011);
                case OnshiError.E_PARAM_ERROR:
                    return (ErrorCode.ErrorCode1906);
                default:
                    return (ErrorCode.ErrorCode1901);
            }
        }

        /// <summary>
        /// Starts card detection and passes the engine a callback that receives a reader name. The
        /// flag is set before the call, and the callback clears it before running resetCallback. A
        /// NoError result leaves the flag untouched; cancellation and every error clear it.
        /// </summary>
        public async Task<ErrorCode> CheckCard(Func<Task> resetCallback)
        {
            checkCardCallbackSet = true;

            OnshiError retCode = OnshiError.E_SUCCESS;
            await apiLock.WaitAsync();
            try
            {
                // The lambda ignores the reader name it receives and always calls the
                // resetCallback captured from this call.
                retCode = onshiAuthEngine_.CheckCard(config_.readerName, async (readerName) =>
                {
                    checkCardCallbackSet = false;
                    await resetCallback();
                }, cancelToken_.Token);
            }
            catch
            {
                Log.diag("ApiRequest::CheckCard failed");
                retCode = OnshiError.apiAccessErrorCode;
            }
            apiLock.Release();

            // E_CARD_NOT_FOUND is grouped with cancellation here and returns Cancelled before the
            // switch below is reached.
            if (cancelToken_.IsCancellationRequested || retCode == OnshiError.E_REQUEST_WAS_CANCELLED || retCode == OnshiError.E_CARD_NOT_FOUND)
            {
                checkCardCallbackSet = false;
                Log.info("(CheckCard) Canceled", "PC");
                return (ErrorCode.Cancelled);
            }
            // Success returns without touching checkCardCallbackSet, so the flag stays true until
            // the engine fires the callback or EndCheck runs.
            if (retCode == OnshiError.E_SUCCESS)
            {
                return (ErrorCode.NoError);
            }

            // Reached only for errors; clearing the flag here means a failed CheckCard never
            // leaves it set.
            checkCardCallbackSet = false;

            switch (retCode)
            {
                // Each case logs its own label with the hex code before returning. Card access
                // problems give 1001; parameter, initialization and reader-not-found problems give
                // 1906; unlisted codes give 1901.
                case OnshiError.E_CARD_ACCESS_ERROR:
                    Log.info("(CheckCard) CARD_ACCESS_ERROR: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1001);
                case OnshiError.E_CARD_NOT_FOUND:
                    Log.info("(CheckCard) : CARD_NOT_FOUND: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1001);
                case OnshiError.E_CARD_NOT_SUPPORTED:
                    Log.info("(CheckCard) : CARD_NOT_SUPPORTED: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1002);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    Log.info("(CheckCard) : CERTIFICATE_EXPIRED: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1006);
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    Log.info("(CheckCard) : TOKEN_NOT_SUPPORTED: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1007);
                case OnshiError.E_MEMORY_ERROR:
                    Log.info("(CheckCard) MEMORY_ERROR: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1014);
                case OnshiError.E_PARAM_ERROR:
                    Log.info("(CheckCard) PARAM_ERROR: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1906);
                case OnshiError.E_NOT_INITIALIZED:
                    Log.info("(CheckCard) NOT_INITIALIZED: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1906);
                case OnshiError.E_RW_NOT_FOUND:
                    Log.info("(CheckCard) RW_NOT_FOUND: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1906);
                default:
                    Log.info("(CheckCard) OTHER_REASON: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return (ErrorCode.ErrorCode1901);
            }
        }

        /// <summary>
        /// Ends card detection. The flag is cleared before the engine call, so it is false even if
        /// that call throws, and the exception propagates since there is no try. Nothing is
        /// returned; the outcome appears only in the log.
        /// </summary>
        public void EndCheck()
        {
            checkCardCallbackSet = false;

            OnshiError retCode = onshiAuthEngine_.EndCheck(config_.readerName);

            switch (retCode)
            {
                // E_CARD_NOT_EJECT and E_RW_NOT_CHECKED are logged as success together with
                // E_SUCCESS; any other code is logged with Log.error.
                case OnshiError.E_SUCCESS:
                case OnshiError.E_CARD_NOT_EJECT:
                case OnshiError.E_RW_NOT_CHECKED:
                    Log.info("(EndCheck) Successfully retcode: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return;
                default:
                    Log.error("(EndCheck) Failed retcode: " + Log.hexStr<OnshiError>(retCode), "PC");
                    return;
            }
        }

        /// <summary>
        /// Resets the reader and probes it: end any check, reset through SmartCardResetEngine, wait
        /// 1 s, run a bare CheckCard on its own thread, wait 2 s. If the probe is still running,
        /// the thread is aborted, resetProcessingManager runs at once and the result is false.
        /// Otherwise the eject timer starts with the same callback and the result is true. The
        /// caller blocks for about 3 s, and apiLock is never taken.
        /// </summary>
        public bool ResetHack(Action resetProcessingManager)
        {
            EndCheck();
            SmartCardResetEngine.reset(config_.readerName);
            Thread.Sleep(1000);

            var cardThread = new Thread(() =>
            {
                // Passes no callback and CancellationToken.None. Only whether the call returns
                // within the wait matters; its result is discarded.
                onshiAuthEngine_.CheckCard(config_.readerName, null, CancellationToken.None);
            });
            cardThread.Name = "checkCardThread";
            cardThread.Start();
            Thread.Sleep(2000);
            // IsAlive separates a probe that returned within 2 s from one still inside the engine
            // call.
            if (cardThread.IsAlive)
            {
                cardThread.Abort();
                resetProcessingManager();
                return false;
            }

            cardEjectTimer_.start(resetProcessingManager);
            return true;
        }

        /// <summary>
        /// Reads the remaining PIN attempts. With ejectCheckFlag true, the OM001 and OM033 lines
        /// are skipped, and E_CARD_NOT_FOUND returns 1001 at once with an EjectCard log line. With
        /// the flag false, the same code still ends as 1001, but through the switch.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, uint>> GetRemainingPinInput(bool ejectCheckFlag = false)
        {
            uint remainNumber = 0;
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            // The OM001 line is logged after the engine call returns, so it is skipped if the call
            // throws. The method then reports an error with 0 remaining.
            try { retCode = onshiAuthEngine_.GetRemainingPinInputs(config_.readerName, out remainNumber); if (!ejectCheckFlag) Log.info(LogMessage.Default.OM001.Replace("{1}", "GetRemainingPinInputs").Replace("{2}", "readerName: " + config_.readerName), "PC"); }
            catch { Log.diag("ApiRequest::GetRemainingPinInput failed"); retCode = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            // Checked before the eject test and the result, so cancellation overrides any engine
            // code and reports 0 attempts.
            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, uint>(ErrorCode.Cancelled, 0);
            }

            // Applies only when ejectCheckFlag is set; the result is the same 1001 as the switch
            // gives, but the log line differs.
            if (ejectCheckFlag && retCode == OnshiError.E_CARD_NOT_FOUND)
            {
                Communications.Log.info("(GetRemainingPinInputs) EjectCard", "PC");
                return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1001, 0);
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Communications.Log.info(LogMessage.Default.OM029.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", string.Format("{0}", remainNumber)), "PC");
                return new ValueTuple<ErrorCode, uint>(ErrorCode.NoError, remainNumber);
            }
            if (!ejectCheckFlag) {
                Log.info(LogMessage.Default.OM033.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            }

            // Every failure reports 0 remaining attempts. For example, E_PIN_BLOCKED gives (1004,
            // 0) and E_SHARING_VIOLATION gives (1906, 0).
            switch (retCode)
            {
                case OnshiError.E_CARD_NOT_FOUND:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1001, 0);
                case OnshiError.E_CARD_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1002, 0);
                case OnshiError.E_PIN_BLOCKED:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1004, 0);
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1007, 0);
                case OnshiError.E_MEMORY_ERROR:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1014, 0);
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_RW_NOT_FOUND:
                case OnshiError.E_SHARING_VIOLATION:
                case OnshiError.E_NOT_INITIALIZED:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1906, 0);
                default:
                    return new ValueTuple<ErrorCode, uint>(ErrorCode.ErrorCode1901, 0);
            }
        }

        /// <summary>
        /// Runs the no-PIN delegate authentication and returns an ErrorCode, an AdditionalFlag and
        /// a string from the engine. Five codes return NoError, each with its own flag and the
        /// engine string. Every other path returns an empty string with AdditionalFlag.Failure.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, AdditionalFlag, string>> ExecNoPinDelegate()
        {
            Tuple<OnshiError, string> result = new Tuple<OnshiError, string>(OnshiError.E_SUCCESS, "");

            await apiLock.WaitAsync();
            try
            {
                // Awaited while apiLock is held, so cancel() waits until this call finishes or
                // gives way to the token.
                result = await onshiAuthEngine_.NoPinDelegateAsync(config_.readerName, cancelToken_.Token);
            }
            catch
            {
                Log.diag("ApiRequest::ExecNoPinDelegate failed");
                result = new Tuple<OnshiError, string>(OnshiError.apiAccessErrorCode, "");
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.Cancelled, AdditionalFlag.Failure, "");
            }

            // The log level is decided apart from the result. E_NEED_FIRSTLINK and
            // E_INSURANCE_INFO_INVALID are logged as errors with OM028, although the switch below
            // returns NoError for both.
            if (result.Item1 == OnshiError.E_SUCCESS ||
                result.Item1 == OnshiError.E_EXPIRATION_WITHIN_3_MONTHS ||
                result.Item1 == OnshiError.E_RESERVED_0x00000005)
            {
                // The ?? replaces a null string with an empty one for the log only; the switch
                // returns result.Item2 unchanged.
                Log.info(LogMessage.Default.OM027.Replace("{1}", Log.hexStr<OnshiError>(result.Item1)).Replace("{2}", result.Item2 ?? ""), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM028.Replace("{1}", Log.hexStr<OnshiError>(result.Item1)), "PC");
            }
            switch (result.Item1)
            {
                case OnshiError.E_SUCCESS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.Success, result.Item2);
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessBut3MonthExpire, result.Item2);
                case OnshiError.E_NEED_FIRSTLINK:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButFirstReg, result.Item2);
                case OnshiError.E_RESERVED_0x00000005:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButCerExpired, result.Item2);
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.DelayedFailure, result.Item2);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1006, AdditionalFlag.Failure, "");
                case OnshiError.E_CERTIFICATE_IS_REVOKED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1104, AdditionalFlag.Failure, "");
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1007, AdditionalFlag.Failure, "");
                case OnshiError.E_CHANGED_TO_ANOTHER_MODE:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1009, AdditionalFlag.Failure, "");
                case OnshiError.E_NETWORK_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1011, AdditionalFlag.Failure, "");
                case OnshiError.E_MEMORY_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1014, AdditionalFlag.Failure, "");
                case OnshiError.E_GET_INSURANCE_INFO_FAILED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1016, AdditionalFlag.Failure, "");
                case OnshiError.E_PIN_WRONG:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1903, AdditionalFlag.Failure, "");
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_RW_NOT_FOUND:
                case OnshiError.E_SHARING_VIOLATION:
                case OnshiError.E_NOT_INITIALIZED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1906, AdditionalFlag.Failure, "");
                case OnshiError.E_REQUEST_WAS_CANCELLED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.RequestWasCancelled, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000030:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1950, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000032:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1951, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000034:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1952, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000033:
                case OnshiError.E_ALREADY_IN_USE:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_LOGIN_FAILED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                case OnshiError.E_FIRSTLINK_FAILED:
                case OnshiError.E_MISMATCH_VER:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.Failure, "");
                default:
                    // Reached only for codes no case names. The two inclusive ranges are tested in
                    // order: 0x04000001 to 0x04000002 gives 1902, and 0x04000011 to 0x04000019
                    // gives 1903. For example, 0x04000015 gives 1903, while 0x04000010 falls
                    // through to 1901.
                    if ((uint)result.Item1 >= 0x04000001 && (uint)result.Item1 <= 0x04000002)
                    {
                        return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1902, AdditionalFlag.Failure, "");
                    }
                    if ((uint)result.Item1 >= 0x04000011 && (uint)result.Item1 <= 0x04000019)
                    {
                        return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1903, AdditionalFlag.Failure, "");
                    }
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.Failure, "");
            }
        }

        /// <summary>
        /// Same mapping as ExecNoPinDelegate, with staffId (empty by default) passed through to the
        /// engine and OM023 and OM026 as the log messages. It has no case for
        /// E_CHANGED_TO_ANOTHER_MODE, so that code goes to the default and gives 1901 unless its
        /// value lies in one of the two ranges.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, AdditionalFlag, string>> NoPinAuthAsync(string staffId = "")
        {
            Tuple<OnshiError, string> result = new Tuple<OnshiError, string>(OnshiError.E_SUCCESS, "");

            await apiLock.WaitAsync();
            try
            {
                result = await onshiAuthEngine_.NoPinAuthAsync(config_.readerName, cancelToken_.Token, staffId);
            }
            catch
            {
                Log.diag("ApiRequest::NoPinAuthAsync failed");
                result = new Tuple<OnshiError, string>(OnshiError.apiAccessErrorCode, "");
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.Cancelled, AdditionalFlag.Failure, "");
            }

            // As in ExecNoPinDelegate, the three codes logged as info do not match the five that
            // return NoError; the two extra NoError codes are logged through OM026.
            if (result.Item1 == OnshiError.E_SUCCESS ||
                result.Item1 == OnshiError.E_EXPIRATION_WITHIN_3_MONTHS ||
                result.Item1 == OnshiError.E_RESERVED_0x00000005)
            {
                Log.info(LogMessage.Default.OM023.Replace("{1}", Log.hexStr<OnshiError>(result.Item1)).Replace("{2}", result.Item2 ?? ""), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM026.Replace("{1}", Log.hexStr<OnshiError>(result.Item1)), "PC");
            }
            switch (result.Item1)
            {
                case OnshiError.E_SUCCESS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.Success, result.Item2);
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessBut3MonthExpire, result.Item2);
                case OnshiError.E_NEED_FIRSTLINK:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButFirstReg, result.Item2);
                case OnshiError.E_RESERVED_0x00000005:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButCerExpired, result.Item2);
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.DelayedFailure, result.Item2);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1006, AdditionalFlag.Failure, "");
                case OnshiError.E_CERTIFICATE_IS_REVOKED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1104, AdditionalFlag.Failure, "");
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1007, AdditionalFlag.Failure, "");
                case OnshiError.E_NETWORK_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1011, AdditionalFlag.Failure, "");
                case OnshiError.E_MEMORY_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1014, AdditionalFlag.Failure, "");
                case OnshiError.E_GET_INSURANCE_INFO_FAILED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1016, AdditionalFlag.Failure, "");
                case OnshiError.E_PIN_WRONG:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1903, AdditionalFlag.Failure, "");
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_RW_NOT_FOUND:
                case OnshiError.E_SHARING_VIOLATION:
                case OnshiError.E_NOT_INITIALIZED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1906, AdditionalFlag.Failure, "");
                case OnshiError.E_REQUEST_WAS_CANCELLED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.RequestWasCancelled, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000030:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1950, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000032:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1951, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000034:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1952, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000033:
                case OnshiError.E_ALREADY_IN_USE:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_LOGIN_FAILED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                case OnshiError.E_FIRSTLINK_FAILED:
                case OnshiError.E_MISMATCH_VER:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.Failure, "");
                default:
                    // The same two inclusive ranges as ExecNoPinDelegate, checked only after every
                    // named case has failed to match.
                    if ((uint)result.Item1 >= 0x04000001 && (uint)result.Item1 <= 0x04000002)
                    {
                        return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1902, AdditionalFlag.Failure, "");
                    }
                    if ((uint)result.Item1 >= 0x04000011 && (uint)result.Item1 <= 0x04000019)
                    {
                        return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1903, AdditionalFlag.Failure, "");
                    }
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.Failure, "");
            }
        }

        /// <summary>
        /// PIN authentication. Unlike the no-PIN methods, most engine failures carry
        /// AdditionalFlag.FatalFailure; among engine codes, only E_REQUEST_WAS_CANCELLED and the
        /// range 0x04000011 to 0x04000012 carry plain Failure. There is no E_PIN_WRONG case, while
        /// E_PIN_BLOCKED gives 1004.
        /// </summary>
        public async Task<(ErrorCode err, AdditionalFlag errFlag, string insuranceId)> PinAuthAsync(string pin)
        {
            Tuple<OnshiError, string> ret = new Tuple<OnshiError, string>(OnshiError.E_SUCCESS, "");

            await apiLock.WaitAsync();
            try
            {
                // Blocks on Result inside an async method while holding apiLock, so the thread
                // waits synchronously for the engine. An exception arrives wrapped in an
                // AggregateException, and that wrapper's Message is what the catch logs.
                ret = onshiAuthEngine_.PinAuthAsync(config_.readerName, pin, cancelToken_.Token).Result;
            }
            catch (Exception e)
            {
                Communications.Log.error("(PinAuthAsync) Failed Exception: " + e.Message, "PC");
                Log.diag("ApiRequest::PinAuthAsync failed");
                ret = new Tuple<OnshiError, string>(OnshiError.apiAccessErrorCode, "");
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.Failure, "");
            }

            // Only these three codes are logged at info level with the engine string;
            // E_NEED_FIRSTLINK and E_INSURANCE_INFO_INVALID are logged with OM034 but still return
            // NoError below.
            if (ret.Item1 == OnshiError.E_SUCCESS ||
                ret.Item1 == OnshiError.E_EXPIRATION_WITHIN_3_MONTHS ||
                ret.Item1 == OnshiError.E_RESERVED_0x00000005)
            {
                Log.info(LogMessage.Default.OM030.Replace("{1}", Log.hexStr<OnshiError>(ret.Item1)).Replace("{2}", ret.Item2 ?? ""), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM034.Replace("{1}", Log.hexStr<OnshiError>(ret.Item1)), "PC");
            }
            switch (ret.Item1)
            {
                case OnshiError.E_SUCCESS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.Success, ret.Item2);
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessBut3MonthExpire, ret.Item2);
                case OnshiError.E_NEED_FIRSTLINK:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButFirstReg, ret.Item2);
                case OnshiError.E_RESERVED_0x00000005:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.SuccessButCerExpired, ret.Item2);
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.NoError, AdditionalFlag.DelayedFailure, ret.Item2);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1006, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_CERTIFICATE_IS_REVOKED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1104, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1007, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_NETWORK_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1011, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_MEMORY_ERROR:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1014, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_GET_INSURANCE_INFO_FAILED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1016, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_PIN_BLOCKED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1004, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_RW_NOT_FOUND:
                case OnshiError.E_SHARING_VIOLATION:
                case OnshiError.E_NOT_INITIALIZED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1906, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_REQUEST_WAS_CANCELLED:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.RequestWasCancelled, AdditionalFlag.Failure, "");
                case OnshiError.E_RESERVED_0x81000030:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1950, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_RESERVED_0x81000032:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1951, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_RESERVED_0x81000034:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1952, AdditionalFlag.FatalFailure, "");
                case OnshiError.E_ALREADY_IN_USE:
                case OnshiError.E_IS_NOT_REGISTERED:
                case OnshiError.E_LOGIN_FAILED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                case OnshiError.E_FIRSTLINK_FAILED:
                case OnshiError.E_MISMATCH_VER:
                case OnshiError.E_RESERVED_0x81000033:
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.FatalFailure, "");
                default:
                    // Reached only for unnamed codes. 0x04000011 or 0x04000012 gives 1003 with
                    // Failure; anything else, such as 0x04000013, gives 1901 with FatalFailure.
                    // This range is narrower than the 0x04000011 to 0x04000019 range that the
                    // no-PIN methods map to 1903.
                    if ((uint)ret.Item1 >= 0x04000011 && (uint)ret.Item1 <= 0x04000012)
                    {
                        return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1003, AdditionalFlag.Failure, "");
                    }
                    return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.ErrorCode1901, AdditionalFlag.FatalFailure, "");
            }
        }

        /// <summary>
        /// Reads a portrait using the PIN bytes, with results in F5FRKJNHErrorCode rather than
        /// OnshiError. The tuple holds an ErrorCode, a bool, the portrait bytes and the PIN decoded
        /// as UTF-8. Portrait bytes come back only on success. The PIN text comes back on success
        /// and on the PinWrong cases, and is null elsewhere.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, bool, byte[], string>> GetPortraitR(byte[] pin)
        {
            byte[] portrait = null;
            uint pdwPortraitSize = 0;
            F5FRKJNHErrorCode retCode = F5FRKJNHErrorCode.NoError;

            await apiLock.WaitAsync();
            try
            {
                ValueTuple<F5FRKJNHErrorCode, byte[], uint> ret = onshiAuthEngine_.GetPortraitR(config_.readerName, pin);

                retCode = ret.Item1;
                portrait = ret.Item2;
                pdwPortraitSize = ret.Item3;
            }
            catch (Exception e)
            {
                Log.error("(GetPortraitR) Failed Exception: " + e.Message, "PC");
                Log.diag("ApiRequest::GetPortraitR failed");
                // A thrown call becomes UnknownError, which the switch below maps to
                // ErrorCode1905.
                retCode = F5FRKJNHErrorCode.UnknownError;
            }
            apiLock.Release();

            // Decoded as UTF-8 after the lock is released; a null pin makes GetString throw
            // ArgumentNullException to the caller.
            string pinText = Encoding.UTF8.GetString(pin);
            if (cancelToken_.IsCancellationRequested)
            {
                // Cancellation puts true in the bool slot, as success does, with null portrait and
                // text.
                return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.Cancelled, true, null, null);
            }
            if (retCode == F5FRKJNHErrorCode.NoError)
            {
                Log.info(LogMessage.Default.OM052.Replace("{1}", Log.hexStr<F5FRKJNHErrorCode>(retCode)).Replace("{2}", string.Format("{0}", pdwPortraitSize)), "PC");
                if (!config_.getVerificationNumberB_Request)
                {
                    pinText = Encoding.UTF8.GetString(pin);
                }
                return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.NoError, true, portrait, pinText);
            }

            Log.diag("GetPortraitR Raw Error: " + Log.hexStr<F5FRKJNHErrorCode>(retCode));
            Log.error(LogMessage.Default.OM048.Replace("{1}", Log.hexStr<F5FRKJNHErrorCode>(retCode)), "PC");
            // The bool is true only for success, cancellation, CardFormatError and
            // InformationSignatureVerificationFailed. The other three 1007 cases return false, so
            // ErrorCode1007 can come with either value.
            switch (retCode)
            {
                case F5FRKJNHErrorCode.PinBlocked:
                case F5FRKJNHErrorCode.NumberBCorrect:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1005, false, null, null);

                case F5FRKJNHErrorCode.CardFormatError:
                case F5FRKJNHErrorCode.InformationSignatureVerificationFailed:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1007, true, null, null);

                case F5FRKJNHErrorCode.CertificateKValidationFailed:
                case F5FRKJNHErrorCode.PublicKeyVerificationFailed:
                case F5FRKJNHErrorCode.AuthenticationResultVerificationFailed:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1007, false, null, null);

                case F5FRKJNHErrorCode.FailedOpenReaderWriter:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1008, false, null, null);

                case F5FRKJNHErrorCode.MemoryError:
                case F5FRKJNHErrorCode.ResourceManagerUnavailable:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1014, false, null, null);

                case F5FRKJNHErrorCode.PinWrong1:
                case F5FRKJNHErrorCode.PinWrong2:
                case F5FRKJNHErrorCode.PinWrong3:
                case F5FRKJNHErrorCode.PinWrong4:
                case F5FRKJNHErrorCode.PinWrong5:
                case F5FRKJNHErrorCode.PinWrong6:
                case F5FRKJNHErrorCode.PinWrong7:
                case F5FRKJNHErrorCode.PinWrong8:
                case F5FRKJNHErrorCode.PinWrong9:
                case F5FRKJNHErrorCode.PinWrong:
                    // All ten PinWrong variants collapse into 1015, and these are the only
                    // failures that return the decoded PIN text.
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1015, false, null, pinText);

                case F5FRKJNHErrorCode.CardlibInternalError:
                case F5FRKJNHErrorCode.SWFileNotFound:
                case F5FRKJNHErrorCode.SWFileincorrect:
                case F5FRKJNHErrorCode.SWFileKeyNotFound:
                case F5FRKJNHErrorCode.CryptographicError:
                case F5FRKJNHErrorCode.UnknownError:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1905, false, null, null);

                case F5FRKJNHErrorCode.InvalidParameter:
                case F5FRKJNHErrorCode.SharingViolation:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1906, false, null, null);

                default:
                    return new ValueTuple<ErrorCode, bool, byte[], string>(ErrorCode.ErrorCode1901, false, null, null);
            }
        }

        /// <summary>
        /// First-link registration without a PIN. Engine-side E_REQUEST_WAS_CANCELLED maps to
        /// FirstLinkDelay, whereas a cancel through the token returns Cancelled before the switch.
        /// Only E_SUCCESS and E_EXPIRATION_WITHIN_3_MONTHS give NoError.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, AdditionalFlag>> NoPinAuthFirstLinkAsync()
        {
            OnshiError ret = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            try
            {
                ret = await onshiAuthEngine_.NoPinAuthFirstLinkAsync(config_.readerName, cancelToken_.Token);
            }
            catch
            {
                Log.diag("ApiRequest::NoPinAuthFirstLinkAsync failed");
                ret = OnshiError.apiAccessErrorCode;
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.Cancelled, AdditionalFlag.Failure);
            }

            if (ret == OnshiError.E_SUCCESS || ret == OnshiError.E_EXPIRATION_WITHIN_3_MONTHS)
            {
                Log.info(LogMessage.Default.OM053.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM050.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
            }
            switch (ret)
            {
                case OnshiError.E_SUCCESS:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.NoError, AdditionalFlag.Success);
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.NoError, AdditionalFlag.SuccessBut3MonthExpire);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1006, AdditionalFlag.Failure);
                case OnshiError.E_CERTIFICATE_IS_REVOKED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1104, AdditionalFlag.Failure);
                case OnshiError.E_TOKEN_NOT_SUPPORTED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1007, AdditionalFlag.Failure);
                case OnshiError.E_RW_NOT_FOUND:
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_SHARING_VIOLATION:
                case OnshiError.E_NOT_INITIALIZED:
                // E_DIFFERENT_MODES is treated as a parameter-class error here, giving 1906 with
                // Failure.
                case OnshiError.E_DIFFERENT_MODES:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1906, AdditionalFlag.Failure);
                case OnshiError.E_REQUEST_WAS_CANCELLED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.FirstLinkDelay, AdditionalFlag.Failure);
                case OnshiError.E_FIRSTLINK_FAILED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1010, AdditionalFlag.Failure);
                case OnshiError.E_FAILED_GET_INSURANCE_INFO_TO_REGISTER_DUE_TO_INTERMEDIATE_SERVER:
                case OnshiError.E_FAILED_GET_INSURANCE_INFO_TO_REGISTER_DUE_TO_INTERMEDIATE_SERVER_NWS:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1017, AdditionalFlag.Failure);
                case OnshiError.E_MAINA_PORTAL_IS_STOPPED:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1018, AdditionalFlag.Failure);
                // These four named cases share the default and return the same 1901 as any
                // unlisted code.
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                case OnshiError.E_NEED_FIRSTLINK:
                case OnshiError.E_GET_INSURANCE_INFO_FAILED:
                case OnshiError.E_INSURANCE_INFO_INVALID:
                default:
                    return new ValueTuple<ErrorCode, AdditionalFlag>(ErrorCode.ErrorCode1901, AdditionalFlag.Failure);
            }
        }


        /// <summary>
        /// Same order as GetConsentRecord: cancellation, thrown call, engine code. Only the code is
        /// logged, never the name, and every non-success path returns an empty string.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetInsuredPersonName(string insuranceId)
        {
            bool bad = false;
            string name = "";
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            try
            {
                retCode = onshiAuthEngine_.GetInsuredPersonName(config_.readerName, insuranceId, out name);
            }
            catch
            {
                bad = true;
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.Cancelled, "");
            }

            if (bad)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM054.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, name);
            }

            Log.error(LogMessage.Default.OM055.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, "");
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }
        }

        /// <summary>
        /// Wraps the engine's specific-disease certificate lookup. Every non-success path returns
        /// false, so the bool is meaningful only together with NoError; the bool is logged with
        /// OM056 on success.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, bool>> HasDiseaseQualification(string insuranceId)
        {
            bool bad = false;
            bool specificInfo = false;
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            try
            {
                retCode = onshiAuthEngine_.GetSpecificDiseasesCertificateInfoExists(config_.readerName, insuranceId, out specificInfo);
            }
            catch
            {
                bad = true;
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, bool>(ErrorCode.Cancelled, false);
            }

            if (bad)
            {
                return new ValueTuple<ErrorCode, bool>(ErrorCode.ErrorCode1901, false);
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM056.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", string.Format("{0}", specificInfo)), "PC");
                return new ValueTuple<ErrorCode, bool>(ErrorCode.NoError, specificInfo);
            }

            Log.error(LogMessage.Default.OM057.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, bool>(ErrorCode.ErrorCode1906, false);
                default:
                    return new ValueTuple<ErrorCode, bool>(ErrorCode.ErrorCode1901, false);
            }
        }

        /// <summary>
        /// Same pattern as GetReferralList, returning the engine's prescription JSON on success and
        /// an empty string otherwise.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string>> GetPrescriptionList(string insuranceId)
        {
            bool bad = false;
            OnshiError retCode = OnshiError.E_SUCCESS;
            string prescriptionJson = "";

            await apiLock.WaitAsync();
            try
            {
                var (result, json) = onshiAuthEngine_.GetPrescriptionList(config_.readerName, insuranceId);
                retCode = result;
                prescriptionJson = json;
            }
            catch
            {
                bad = true;
            }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.Cancelled, "");
            }

            if (bad)
            {
                return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }

            if (retCode == OnshiError.E_SUCCESS)
            {
                Log.info(LogMessage.Default.OM071.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, string>(ErrorCode.NoError, prescriptionJson);
            }

            Log.error(LogMessage.Default.OM072.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            switch (retCode)
            {
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1906, "");
                default:
                    return new ValueTuple<ErrorCode, string>(ErrorCode.ErrorCode1901, "");
            }
        }

        /// <summary>
        /// Creates a fresh token source before the call, which drops any cancel requested earlier.
        /// A thrown call is reported as an error.
        /// </summary>
        public async Task<ErrorCode> CheckSP(AuthType selectedAuthType, Action<string> callback)
        {
            cancelToken_ = new CancellationTokenSource();
            OnshiError onshiError = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            try
            {
                // Passes both readerName and pairReaderName, with the AuthType cast to uint; the
                // caller's callback goes to the engine unchanged.
                onshiError = onshiAuthEngine_.CheckSP(config_.readerName, config_.pairReaderName, (uint)selectedAuthType, callback, cancelToken_.Token);
            }
            catch { onshiError = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            // Cancellation is tested before ErrorCodeConvert, so E_REQUEST_WAS_CANCELLED returns
            // Cancelled instead of the converter's default 1901.
            if (cancelToken_.IsCancellationRequested || onshiError == OnshiError.E_REQUEST_WAS_CANCELLED)
            {
                return (ErrorCode.Cancelled);
            }
            // The result goes through the shared ErrorCodeConvert table, so warning codes such as
            // E_NEED_FIRSTLINK count as NoError and are logged with OM083.
            ErrorCode ret = ErrorCodeConvert(onshiError);

            if (ret == ErrorCode.NoError)
            {
                Log.info(LogMessage.Default.OM083.Replace("{1}", Log.hexStr<OnshiError>(onshiError)), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM084.Replace("{1}", Log.hexStr<OnshiError>(onshiError)), "PC");
            }

            return ret;
        }

        /// <summary>
        /// Ends the paired-reader check. Exceptions are swallowed; in that case ret keeps its
        /// initial E_SUCCESS, and that is the code the OM085 line shows.
        /// </summary>
        public void EndChcekSP()
        {
            OnshiError ret = OnshiError.E_SUCCESS;
            try
            {
                ret = onshiAuthEngine_.EndCheckSP(config_.readerName, config_.pairReaderName);
            }
            catch { }
            Log.info(LogMessage.Default.OM085.Replace("{1}", Log.hexStr<OnshiError>(ret)), "PC");
        }

        /// <summary>
        /// Biometric authentication on the paired readers. The ErrorCode comes from
        /// ErrorCodeConvert and the flag from the switch below, each worked out separately. For
        /// example, E_RESERVED_0x03100003 gives ErrorCode1020 with CommFailure, and
        /// E_NEED_FIRSTLINK gives NoError with SuccessButFirstReg. insuranceId is returned on every
        /// path, cancellation and failures included.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, AdditionalFlag, string>> BioAuthAsyncSP()
        {
            OnshiError onshiError = OnshiError.E_SUCCESS;
            string insuranceId = "";
            await apiLock.WaitAsync();
            try
            {
                var (result, uuid) = await onshiAuthEngine_.BioAuthAsyncSP(config_.readerName, config_.pairReaderName, cancelToken_.Token);
                onshiError = result;
                insuranceId = uuid;
            }
            catch (Exception ex) { Log.error("(BioAuthAsyncSP) Exception " + ex.Message, "PC"); onshiError = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            // Both token cancellation and engine-side E_REQUEST_WAS_CANCELLED return Cancelled,
            // along with whatever insuranceId the engine returned.
            if (cancelToken_.IsCancellationRequested || onshiError == OnshiError.E_REQUEST_WAS_CANCELLED)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.Cancelled, AdditionalFlag.Failure, insuranceId);
            }
            AdditionalFlag flag = AdditionalFlag.FatalFailure;
            ErrorCode ret = ErrorCodeConvert(onshiError);
            if (ret == ErrorCode.NoError)
            {
                Log.info(LogMessage.Default.OM093.Replace("{1}", Log.hexStr<OnshiError>(onshiError)).Replace("{2}", insuranceId), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM094.Replace("{1}", Log.hexStr<OnshiError>(onshiError)), "PC");
            }
            // The flag switch reads the raw code, not ret, so codes that ErrorCodeConvert treats
            // alike can still carry different flags.
            switch (onshiError)
            {
                case OnshiError.E_SUCCESS:
                    flag = AdditionalFlag.Success;
                    break;
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    flag = AdditionalFlag.SuccessBut3MonthExpire;
                    break;
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    flag = AdditionalFlag.DelayedFailure;
                    break;
                case OnshiError.E_NEED_FIRSTLINK:
                    flag = AdditionalFlag.SuccessButFirstReg;
                    break;
                case OnshiError.E_RESERVED_0x03100001:
                case OnshiError.E_RESERVED_0x03100002:
                case OnshiError.E_RESERVED_0x03100003:
                case OnshiError.E_RESERVED_0x03100004:
                    flag = AdditionalFlag.CommFailure;
                    break;
                default:
                    flag = AdditionalFlag.Failure;
                    break;
            }
            return new ValueTuple<ErrorCode, AdditionalFlag, string>(ret, flag, insuranceId);

        }

        /// <summary>
        /// Same as BioAuthAsyncSP, with the PIN passed through and two extra flags:
        /// E_RESERVED_0x04100011 gives FailurePinRemain1 and E_RESERVED_0x04100012 gives
        /// FailurePinRemain2, and ErrorCodeConvert maps both to ErrorCode1022.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, AdditionalFlag, string>> PinAuthAsyncSP(string pin)
        {
            OnshiError onshiError = OnshiError.E_SUCCESS;
            string insuranceId = "";
            await apiLock.WaitAsync();
            try
            {
                var (result, uuid) = await onshiAuthEngine_.PinAuthAsyncSP(config_.readerName, config_.pairReaderName, pin, cancelToken_.Token);
                onshiError = result;
                insuranceId = uuid;
            }
            catch (Exception ex) { Communications.Log.error($"(PinAuthAsyncSP) Exception {ex}", "PC"); onshiError = OnshiError.apiAccessErrorCode; }
            apiLock.Release();

            if (cancelToken_.IsCancellationRequested || onshiError == OnshiError.E_REQUEST_WAS_CANCELLED)
            {
                return new ValueTuple<ErrorCode, AdditionalFlag, string>(ErrorCode.Cancelled, AdditionalFlag.Failure, insuranceId);
            }
            AdditionalFlag flag = AdditionalFlag.FatalFailure;
            ErrorCode ret = ErrorCodeConvert(onshiError);
            if (ret == ErrorCode.NoError)
            {
                Log.info(LogMessage.Default.OM091.Replace("{1}", Log.hexStr<OnshiError>(onshiError)).Replace("{2}", insuranceId), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM092.Replace("{1}", Log.hexStr<OnshiError>(onshiError)), "PC");
            }
            switch (onshiError)
            {
                case OnshiError.E_SUCCESS:
                    flag = AdditionalFlag.Success;
                    break;
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                    flag = AdditionalFlag.SuccessBut3MonthExpire;
                    break;
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    flag = AdditionalFlag.DelayedFailure;
                    break;
                case OnshiError.E_NEED_FIRSTLINK:
                    flag = AdditionalFlag.SuccessButFirstReg;
                    break;
                case OnshiError.E_RESERVED_0x03100001:
                case OnshiError.E_RESERVED_0x03100002:
                case OnshiError.E_RESERVED_0x03100003:
                case OnshiError.E_RESERVED_0x03100004:
                    flag = AdditionalFlag.CommFailure;
                    break;

                case OnshiError.E_RESERVED_0x04100011:
                    flag = AdditionalFlag.FailurePinRemain1;
                    break;

                case OnshiError.E_RESERVED_0x04100012:
                    flag = AdditionalFlag.FailurePinRemain2;
                    break;
                default:
                    flag = AdditionalFlag.Failure;
                    break;
            }
            return new ValueTuple<ErrorCode, AdditionalFlag, string>(ret, flag, insuranceId);

        }

        /// <summary>
        /// Detects the card set and returns two strings from out parameters. An exception or any
        /// non-success code returns 1901 with both strings null. No lock is taken and the token is
        /// not used.
        /// </summary>
        public ValueTuple<ErrorCode, string, string> DetectCardSet()
        {
            OnshiError retCode;
            string brmacaddresscard, brnamecard;
            try
            {
                retCode = onshiAuthEngine_.DetectCardSet(out brmacaddresscard, out brnamecard);
            }
            catch
            {
                Log.error("(DetectCardSet) Exception", "PC");
                return new ValueTuple<ErrorCode, string, string>(ErrorCode.ErrorCode1901, null, null);
            }

            if (retCode != OnshiError.E_SUCCESS)
            {
                Log.error(LogMessage.Default.OM100.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, string, string>(ErrorCode.ErrorCode1901, null, null);
            }
            // On success the two out strings fill the {2} and {3} placeholders of OM099 and are
            // returned as they are.
            Log.error(LogMessage.Default.OM099.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", brmacaddresscard).Replace("{3}", brnamecard), "PC");
            return new ValueTuple<ErrorCode, string, string>(ErrorCode.NoError, brmacaddresscard, brnamecard);
        }

        /// <summary>
        /// Lists card readers as a name-to-id dictionary. A thrown call or a failure code returns
        /// 1901 with an empty, not null, dictionary; no lock is taken.
        /// </summary>
        public ValueTuple<ErrorCode, Dictionary<string, string>> GetCardReaderList()
        {
            OnshiError retCode;
            string retJson;
            Dictionary<string, string> cardList = new Dictionary<string, string>();
            try
            {
                var (result, json) = onshiAuthEngine_.GetCardReaderList();
                retCode = result;
                retJson = json;
            }
            catch
            {
                Log.error("(GetCardReaderList) Exception", "PC");
                return new ValueTuple<ErrorCode, Dictionary<string, string>>(ErrorCode.ErrorCode1901, cardList);
            }

            if (retCode != OnshiError.E_SUCCESS)
            {
                Log.error(LogMessage.Default.OM096.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                return new ValueTuple<ErrorCode, Dictionary<string, string>>(ErrorCode.ErrorCode1901, cardList);
            }
            Log.info(LogMessage.Default.OM095.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            // Null or empty JSON gives NoError with an empty dictionary. Deserialization and the
            // table lookup run outside the try, so malformed JSON or a missing cardReaderList
            // table throws to the caller.
            if (!string.IsNullOrEmpty(retJson))
            {
                // Newtonsoft reads a JSON object into a DataSet, one table per property, so
                // cardReaderList is expected to be an array of rows with name and id columns.
                DataSet dataJson = JsonConvert.DeserializeObject<DataSet>(retJson);
                DataTable dt = dataJson.Tables["cardReaderList"];
                foreach (DataRow row in dt.Rows)
                {
                    string name = row["name"].ToString();
                    string id = row["id"].ToString();
                    // Readers whose name contains either substring are left out. Rows with the
                    // same name overwrite each other, so the last id seen wins.
                    if (!name.Contains("EXC-9000CR") && !name.Contains("Port/PaSoRi"))
                    {
                        cardList[name] = id;
                    }
                }
            }
            return new ValueTuple<ErrorCode, Dictionary<string, string>>(ErrorCode.NoError, cardList);
        }

        /// <summary>
        /// Verifies a passcode. The ErrorCode comes from ErrorCodeConvert, but the bool is true
        /// only for exactly E_SUCCESS; E_EXPIRATION_WITHIN_3_MONTHS, for example, gives NoError
        /// with false. outJson is returned on every path, and no cancellation check follows the
        /// call.
        /// </summary>
        public async Task<ValueTuple<ErrorCode, string, bool>> PasscodeVerificationAsync(string passcode)
        {
            OnshiError retCode = OnshiError.E_SUCCESS;
            await apiLock.WaitAsync();
            string outJson = "";
            bool cardVerificationFlag = false;
            {
                try
                {
                    var resultTupple = await onshiAuthEngine_.PasscodeVerificationAsync(config_.readerName, passcode, cancelToken_.Token);
                    retCode = resultTupple.Item1;
                    outJson = resultTupple.Item2;

                }
                catch (Exception e)
                {
                    Communications.Log.error("(PasscodeVerificationAsync) Exception " + e.Message, "PC");
                    retCode = OnshiError.apiAccessErrorCode;
                }

                // Released inside the inner block before mapping; the catch above swallows every
                // exception, so this line is always reached.
                apiLock.Release();

                ErrorCode ret = ErrorCodeConvert(retCode);
                if (ret == ErrorCode.NoError)
                {
                    // The engine's JSON is written into OM097 in full on success; failures log
                    // only the code.
                    Log.info(LogMessage.Default.OM097.Replace("{1}", Log.hexStr<OnshiError>(retCode)).Replace("{2}", outJson), "PC");
                    cardVerificationFlag = retCode == OnshiError.E_SUCCESS;
                }
                else
                {
                    Log.error(LogMessage.Default.OM098.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
                }

                return new ValueTuple<ErrorCode, string, bool>(ret, outJson, cardVerificationFlag);
            }
        }

        /// <summary>
        /// Awaits the engine's RemoveCheckCard for the reader, with no lock, try or token, so
        /// cancel() neither waits for it nor stops it. The log line is written only after the
        /// engine call completes, and an exception propagates to the caller.
        /// </summary>
        public async Task RemoveCardCheck()
        {
            await onshiAuthEngine_.RemoveCheckCard(config_.readerName);
            Log.info("(RemoveCheckCard) Eject Card", "PC");
        }


        /// <summary>
        /// Submits the visit record. It passes CancellationToken.None, so cancel() does not stop
        /// the submission, though cancel() still waits for it through apiLock. If the engine
        /// throws, the result is reported as an error.
        /// </summary>
        public async Task<ErrorCode> RecordInsuranceAsync(
            string insuranceId,
            bool authSuccessResult,
            bool diagnosisConsentFlag,
            bool diseasesConsentFlag,
            bool healthConsentFlag,
            bool limitConsentFlag,
            bool pharmConsentFlag,
            bool surgicalInfoConsentFlag,
            PrescriptionType prescriptionIssuanceForm,
            List<string> selectedPrescriptions,
            bool publicExpenseInfoConsFlg,
            string verificationNumberB,
            bool inclusiveConsentFlg,
            bool consentInheritanceFlg,
            List<string> selectedReferral,
            AuthType authType,
            List<string> selectedMedicalExpenseSubsidy)
        {
            OnshiError retCode = OnshiError.E_SUCCESS;

            await apiLock.WaitAsync();
            try
            {
                // All seventeen arguments follow readerName unchanged, in the order the parameters
                // are declared.
                retCode = await onshiAuthEngine_.RecordInsuranceAsync(
                    config_.readerName,
                    insuranceId,
                    authSuccessResult,
                    diagnosisConsentFlag,
                    diseasesConsentFlag,
                    healthConsentFlag,
                    limitConsentFlag,
                    pharmConsentFlag,
                    surgicalInfoConsentFlag,
                    prescriptionIssuanceForm,
                    selectedPrescriptions,
                    publicExpenseInfoConsFlg,
                    verificationNumberB,
                    inclusiveConsentFlg,
                    consentInheritanceFlg,
                    selectedReferral,
                    authType,
                    selectedMedicalExpenseSubsidy,
                    CancellationToken.None);
            }
            catch
            {
                Log.diag("ApiRequest::GetPortraitR failed");
                retCode = OnshiError.apiAccessErrorCode;
            }
            apiLock.Release();

            // Every code the converter accepts as NoError, E_NEED_FIRSTLINK and
            // E_INSURANCE_INFO_INVALID included, is logged as success with OM058.
            ErrorCode ret = ErrorCodeConvert(retCode);
            if (ret == ErrorCode.NoError)
            {
                Log.info(LogMessage.Default.OM058.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            }
            else
            {
                Log.error(LogMessage.Default.OM059.Replace("{1}", Log.hexStr<OnshiError>(retCode)), "PC");
            }

            return ret;
        }

        /// <summary>
        /// Shared table for CheckSP, BioAuthAsyncSP, PinAuthAsyncSP, PasscodeVerificationAsync and
        /// RecordInsuranceAsync. Seven codes mean NoError, including warnings such as
        /// E_EXPIRATION_WITHIN_3_MONTHS and E_NEED_FIRSTLINK, so a caller that needs the difference
        /// must look at the raw code, as the SP methods do for their flags. Anything unlisted gives
        /// 1901.
        /// </summary>
        ErrorCode ErrorCodeConvert(OnshiError onshiError)
        {
            switch (onshiError)
            {
                case OnshiError.E_SUCCESS:
                case OnshiError.E_EXPIRATION_WITHIN_3_MONTHS:
                case OnshiError.E_CARD_EJECTED:
                case OnshiError.E_RESERVED_0x00000008:
                case OnshiError.E_CARD_NOT_EJECT:
                case OnshiError.E_NEED_FIRSTLINK:
                case OnshiError.E_INSURANCE_INFO_INVALID:
                    return (ErrorCode.NoError);
                case OnshiError.E_CERTIFICATE_EXPIRED:
                    return (ErrorCode.ErrorCode1006);
                case OnshiError.E_NETWORK_ERROR:
                    return (ErrorCode.ErrorCode1011);
                case OnshiError.E_OUTPUT_ERROR:
                case OnshiError.E_RESERVED_0x82000007:
                case OnshiError.E_RESERVED_0x82000008:
                case OnshiError.E_RESERVED_0x82000009:
                    return (ErrorCode.ErrorCode1013);
                case OnshiError.E_MEMORY_ERROR:
                    return (ErrorCode.ErrorCode1014);
                case OnshiError.E_GET_INSURANCE_INFO_FAILED:
                    return (ErrorCode.ErrorCode1016);
                case OnshiError.E_RESERVED_0x04100001:
                    return (ErrorCode.ErrorCode1019);
                // These reserved codes split in pairs. For example, E_RESERVED_0x03100001 gives
                // 1021 and E_RESERVED_0x03100003 gives 1020, while BioAuthAsyncSP gives all four
                // the same CommFailure flag.
                case OnshiError.E_RESERVED_0x03100003:
                case OnshiError.E_RESERVED_0x03100004:
                    return (ErrorCode.ErrorCode1020);
                case OnshiError.E_RESERVED_0x03100001:
                case OnshiError.E_RESERVED_0x03100002:
                    return (ErrorCode.ErrorCode1021);
                case OnshiError.E_RESERVED_0x04100011:
                case OnshiError.E_RESERVED_0x04100012:
                    return (ErrorCode.ErrorCode1022);
                case OnshiError.E_RESERVED_0x8199999A:
                    return (ErrorCode.ErrorCode1023);
                case OnshiError.E_RESERVED_0x02100001:
                case OnshiError.E_RESERVED_0x81000035:
                    return ErrorCode.ErrorCode1024;
                case OnshiError.E_SETTING_VALUE_IS_NOT_CORRECT:
                case OnshiError.E_CREDENTIAL_MANAGER_CONFIG_ERROR:
                    return (ErrorCode.ErrorCode1905);
                case OnshiError.E_PARAM_ERROR:
                case OnshiError.E_NOT_INITIALIZED:
                case OnshiError.E_INSURANCE_INFO_NOT_FOUND:
                // E_RW_NOT_CHECKED is an error here, 1906, although EndCheck logs the same code as
                // success.
                case OnshiError.E_RW_NOT_CHECKED:
                case OnshiError.E_RESERVED_0x03100006:
                case OnshiError.E_RESERVED_0x81000033:
                case OnshiError.E_RESERVED_0x81000036:
                    return (ErrorCode.ErrorCode1906);
                case OnshiError.E_RESERVED_0x81000030:
                    return (ErrorCode.ErrorCode1950);
                case OnshiError.E_RESERVED_0x81000032:
                    return (ErrorCode.ErrorCode1951);
                case OnshiError.E_RESERVED_0x81000034:
                    return (ErrorCode.ErrorCode1952);
                default:
                    return (ErrorCode.ErrorCode1901);
            }
        }
    }
}
