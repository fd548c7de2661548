/*
 * Runs one customer session at a card reader from card insertion through authentication, insurance
 * recording and eject, then starts the next, and reports each step to a tablet through messaging_.
 * start() launches ExecCheckCard, which clears the shared ProcessingState, waits on
 * apiRequest_.CheckCard and then picks face/PIN, PIN-only or manual authentication from
 * state_.mode. Tablet requests arrive through the public on* handlers, which call apiRequest_ and
 * answer with sendMessage. resetCheckCard and SpResetCheckCard close a session, wait for any
 * pending insurance record, release clientProcessingComplete and run ExecCheckCard again while the
 * tablet is connected, so sessions loop until stop() clears running_. TaskCompletionSource fields
 * on state_ are how these separate async paths wait for one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace FaceCooperation
{
    /// <summary>
    /// Builds its two timers itself but takes every other collaborator from the caller. messaging_
    /// is not set here; it is set only by updateResources and cleared by releaseResources, so every
    /// handler that sends a message depends on updateResources having been called first.
    /// </summary>
    public class ProcessingManager
    {
        Config config_;
        ProcessingState state_;
        ApiRequest apiRequest_;
        /// <summary>
        /// Target of every sendMessage call in this class. It stays unset until updateResources
        /// supplies it.
        /// </summary>
        Communications.Messaging messaging_;
        UiOrchestrator uiOrchestrator_;
        ModeUpdateTimer modeUpdateTimer_;
        TabletResponseTimeout tabletResponseTimeout_;
        TabletTracking tabletTracking_;
        /// <summary>
        /// Awaited before each card wait in ExecCheckCard and StaffCheckCard.
        /// </summary>
        Func<Task> onClearWaiting_;
        /// <summary>
        /// Called by ExecCheckCard when it finds running_ false, either before or after its card
        /// wait.
        /// </summary>
        Action onManagerComplete_;
        /// <summary>
        /// Each call yields one OCR reading of the card PIN, or an error code. loadOcrPins calls it
        /// once per attempt.
        /// </summary>
        Func<Task<(Messaging_Enums.ErrorCode,byte[])>> getOcrPin_;

        /// <summary>
        /// Number of OCR readings FaceOrPinAuth asks loadOcrPins to take for one card.
        /// </summary>
        const int ocrPinRetryLimit_ = 5;
        /// <summary>
        /// Counts how many ErrorCode1001 results from CheckCard ExecCheckCard retries silently
        /// before it reports an error. It uses a const declared after it, which C# allows. A
        /// successful card check and onErrorCleared set it back to cardRetryLimit_.
        /// </summary>
        UInt32 remainingCheckCardRetries_ = cardRetryLimit_;
        const UInt32 cardRetryLimit_ = 2;
        /// <summary>
        /// Set by start() and cleared by stop(). ExecCheckCard and the SP request handlers read it
        /// to refuse new work after a stop.
        /// </summary>
        bool running_ = false;
        /// <summary>
        /// Becomes true once a card check succeeds and false at the start of the next
        /// ExecCheckCard. stopWhenPossible reads it through isProcessing.
        /// </summary>
        bool processing_ = false;
        /// <summary>
        /// Set by loadOcrPins after repeated all-x readings. getChipPortrait then reports
        /// OCRPinReadAllFail, and FaceAuthNoPinAuth skips its call once and clears the flag.
        /// ExecCheckCard also clears it for each new card.
        /// </summary>
        bool insertMiss_ = false;


        public ProcessingManager(Config config, ProcessingState state, ApiRequest apiRequest,
                      UiOrchestrator uiOrchestrator, SystemTimer systemTimer, TabletTracking tabletTracking, Func<Task<(Messaging_Enums.ErrorCode, byte[])>> getOcrPin,
                      Action onManagerComplete, Func<Task> onClearWaiting, Action onForceTabletReset)
        {
            config_ = config;
            state_ = state;
            apiRequest_ = apiRequest;
            uiOrchestrator_ = uiOrchestrator;
            onManagerComplete_ = onManagerComplete;
            onClearWaiting_ = onClearWaiting;
            tabletTracking_ = tabletTracking;
            getOcrPin_ = getOcrPin;
            // The timer callback polls the mode only while the tablet is open for customers, so
            // CheckModeUpdate never runs while the tablet is not open for customers.
            modeUpdateTimer_ = new ModeUpdateTimer(systemTimer, ()=>{ if(tabletTracking_.openForCustomers()){ CheckModeUpdate(); } });
            // Started after each successful card check in ExecCheckCard. It is stopped by
            // onTabletAuthStarted, onSpRequest and onStaffModeRequest, and it is handed
            // onForceTabletReset to call on expiry.
            tabletResponseTimeout_ = new TabletResponseTimeout(systemTimer, onForceTabletReset);
        }

        // Factored out code that performs a reset hack method (necessary for regular Yamato Reader).
        // Returns TRUE if the method is complete
        // Returns FALSE if you need to exit the Method (there was some error during the ResetHack)
        public bool TriggerResetHack(){
            Communications.Log.diag("Resetter TRIGGERED");
            // Hack for Yamato reader, because the card reader has a bug in their driver that causes a card to not be
            // able to be read to a card even after eject.  This tends to happen when you insert a card half-way, let
            // the transaction time-out, then start a new transaction (after an eject had succeeded).  This method will "re-initialize"
            // the card reader, allowing the last card to be ejected properly.
            // Workflow: Operator inserts card partially in, with no transaction happening (special case where delegate doesn't know card is in reader).  Operator does not try inserting card again, leaves the card usually then tries with a new card.  This fails because cards can't be READ until the old card is ejected, but the reader can't be ejected because it's not actually inserted.  This special Reset Hack will grab the delegate and eat the remaining timeout cycles, which leaves the delegate in a RESET state, which will "eject" the "inserted" card anyway, thereby letting you swipe the new card with no extra interaction from the operator.  THE CUSTOMER MUST HOLD THE OLD CARD (not insert it any further) AFTER TRIGGERING THE HACK, OTHERWISE THE CARD READER WILL ASSUME THE CARD IS INSERTED SO WON'T EJECT IT.
            state_.requiresResetter = false;
            // Returns whatever ResetHack returns. The callback runs a normal (non-error)
            // resetCheckCard on the thread pool, which sends CardEject to the tablet and ends by
            // starting a fresh ExecCheckCard.
            return apiRequest_.ResetHack( async ()=>{ 
                await Task.Run( ()=>{ return resetCheckCard(isErrorReset: false);  } );
            } );
        }

        /// <summary>
        /// The signal helpers share one pattern: set the tablet state, store the code in
        /// state_.error, then send the code as a 4-byte UInt32 in BitConverter's machine byte
        /// order. Only the tablet state and the message type differ. This one uses
        /// ProcessingTimedError, which ExecCheckCard and CheckModeUpdate raise.
        /// </summary>
        private void signalTimedError(Messaging_Enums.ErrorCode error)
        {
            tabletTracking_.state = TabletState.ProcessingTimedError;
            state_.error = error;
            messaging_.sendMessage(Messaging_Enums.MessageType.TimedError, BitConverter.GetBytes((UInt32)error));
        }

        /// <summary>
        /// Used when recording insurance fails. It moves the tablet to InsuranceError rather than a
        /// processing error state.
        /// </summary>
        private void signalButtonError(Messaging_Enums.ErrorCode error)
        {
            tabletTracking_.state = TabletState.InsuranceError;
            state_.error = error;
            messaging_.sendMessage(Messaging_Enums.MessageType.ButtonError, BitConverter.GetBytes((UInt32)error));
        }

        /// <summary>
        /// The general failure path for authentication and first-link API calls.
        /// </summary>
        private void signalApiError(Messaging_Enums.ErrorCode error)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = error;
            messaging_.sendMessage(Messaging_Enums.MessageType.APIError, BitConverter.GetBytes((UInt32)error));
        }

        /// <summary>
        /// Same tablet state as signalApiError but a different message type. Callers use it when
        /// the API reports a DelayedFailure along with an error.
        /// </summary>
        private void signalDelayedError(Messaging_Enums.ErrorCode error)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = error;
            messaging_.sendMessage(Messaging_Enums.MessageType.DelayedError, BitConverter.GetBytes((UInt32)error));
        }

        /// <summary>
        /// The four DelayedErr helpers do not send an error code. They forward the name/flag packet
        /// built by getNameAndSpecificDiseasesFlagBuffer and always store ErrorCode1105, so the
        /// tablet can show the person's details with the delayed error.
        /// </summary>
        private void OnFaceAuthDelayedErr(byte[] sendBuffer)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = Messaging_Enums.ErrorCode.ErrorCode1105;
            messaging_.sendMessage(Messaging_Enums.MessageType.FaceAuthDelayedErr, sendBuffer);
        }

        /// <summary>
        /// Called by onExecPinAuth when PIN auth succeeded with a DelayedFailure flag.
        /// </summary>
        private void OnPinAuthDelayedErr(byte[] sendBuffer)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = Messaging_Enums.ErrorCode.ErrorCode1105;
            messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthDelayedErr, sendBuffer);
        }

        /// <summary>
        /// Called by SendManualBaselineInfo when ManualNoPinAuth recorded DelayedErr.
        /// </summary>
        private void OnManualAuthDelayedErr(byte[] sendBuffer)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = Messaging_Enums.ErrorCode.ErrorCode1105;
            messaging_.sendMessage(Messaging_Enums.MessageType.ManualAuthDelayedErr, sendBuffer);
        }

        /// <summary>
        /// Called by FirstRegPostNoPin when its auth result carried DelayedFailure.
        /// </summary>
        private void OnPostFirstLinkNoPinDelayedErr(byte[] sendBuffer)
        {
            tabletTracking_.state = TabletState.ProcessingError;
            state_.error = Messaging_Enums.ErrorCode.ErrorCode1105;
            messaging_.sendMessage(Messaging_Enums.MessageType.PostFirstLinkNoPinDelayedErr, sendBuffer);
        }

        /// <summary>
        /// Run by the mode timer. An inquiry error raises a timed error and leaves state_.mode
        /// unchanged. A changed mode is stored first, so the next ExecCheckCard dispatches on it.
        /// The UI label is then refreshed, and the tablet is told only if it is connected.
        /// </summary>
        public void CheckModeUpdate(){
            (Messaging_Enums.ErrorCode c,Mode m) = apiRequest_.ModeInquiry();

            if(c != Messaging_Enums.ErrorCode.NoError){
                signalTimedError(c);
                return;
            }

            if(state_.mode != m){
                //log
                Communications.Log.info(LogMessage.Default.OM017.Replace("{1}", Communications.Log.hexStr(c)).Replace("{2}", $"{m}"), category: "PC");
                state_.mode = m;
                uiOrchestrator_.UpdateModeSetLabel();
                if(tabletTracking_.tabletConnected()){
                    messaging_.sendMessage(Messaging_Enums.MessageType.SetMode,BitConverter.GetBytes((UInt32)(state_.mode)));
                }
            }
        }

        /// <summary>
        /// Builds the packet that the success and delayed-error messages carry. Layout: flags byte,
        /// then a flags2 byte only at tabletVersionInt &gt;= 2000, then the UTF-8 name length as a
        /// 4-byte UInt32, the name bytes, and any extra bytes. Example at version 2000, name "AB"
        /// and 4 extra bytes: 2+4+2+4 = 12 bytes, with the length at offset 2, the name at 6 and
        /// the extra at 8. Every API error code here is discarded; only the values are used. The
        /// second result is the subsidy text, or empty.
        /// </summary>
        public async Task<(byte[],string)> getNameAndSpecificDiseasesFlagBuffer(bool expireIn3monthsFlag, byte[] extra = null)
        {
            // The name and qualification requests are started before either is awaited, so they
            // run together.
            var nameTask = apiRequest_.GetInsuredPersonName(state_.insuranceId);
            Task<(Messaging_Enums.ErrorCode c, bool r)> qualifcationTask = apiRequest_.HasDiseaseQualification(state_.insuranceId);
            var (_, name) = await nameTask;
            var (_, has_diease_qualification) = await qualifcationTask;
            // The flag bits are distinct, so += works like OR. Qualification is 0x01 and expiry
            // within three months is 0x02; with both true and the refill and subsidy bits clear,
            // flags is 0x03.
            int flags = has_diease_qualification ? 0x01 : 0x00;
            flags += expireIn3monthsFlag ? 0x02 : 0x00;

            // The refill bit 0x04 is only queried when the prescription display is configured;
            // otherwise it stays clear.
            if(config_.displayPrescriptionProcessing){
                var (_, displayPrescProcFlg) = await apiRequest_.GetRefillPrescriptionInfo(state_.insuranceId);
                flags += displayPrescProcFlg ? 0x04 : 0x00;
            }

            // if file exists use its content, if not, make sure it's empty (already should be)
            var (_,medExpenseSubsidyFlg, medExpenseSubsidyList) = await apiRequest_.GetPublicExpenseInfoExists(state_.insuranceId);
            // Subsidy existence sets bit 0x08. Every flag is at most 0x0F, so it survives the byte
            // cast below.
            flags += medExpenseSubsidyFlg ? 0x08 : 0x00;
            if(!medExpenseSubsidyFlg) medExpenseSubsidyList = String.Empty;

            // Any consent key missing from the dictionary reads as false through
            // GetValueOrDefault.
            Dictionary<string, bool> consentInfoDictionary = (await apiRequest_.GetConsentRecord(state_.insuranceId)).consentInfoDictionary;
            bool value_inheritanceflg = Config.GetValueOrDefault(consentInfoDictionary, "inheritanceflg", defaultValue: false);
            bool value_healthconsflg = Config.GetValueOrDefault(consentInfoDictionary, "healthconsflg", defaultValue: false);
            bool value_pharmconsflg = Config.GetValueOrDefault(consentInfoDictionary, "pharmconsflg", defaultValue: false);
            bool value_diagnosisinfoconsflg = Config.GetValueOrDefault(consentInfoDictionary, "diagnosisinfoconsflg", defaultValue: false);
            bool value_operationinfoconsflg = Config.GetValueOrDefault(consentInfoDictionary, "operationinfoconsflg", defaultValue: false);
            Communications.Log.info(LogMessage.Default.OM082.Replace("{1}", $"{value_inheritanceflg}").Replace("{2}", $"{value_healthconsflg}").Replace("{3}", $"{value_pharmconsflg}").Replace("{4}", $"{value_diagnosisinfoconsflg}").Replace("{5}", $"{value_operationinfoconsflg}"), category: "PC");
            // flags2 packs the five consent values into bits 0x01 to 0x10, in the order logged
            // above. It only reaches the tablet at version 2000 or later.
            int flags2 = value_inheritanceflg ? 0x01 : 0x00;
            flags2 += value_healthconsflg ? 0x02 : 0x00;
            flags2 += value_pharmconsflg ? 0x04 : 0x00;
            flags2 += value_diagnosisinfoconsflg ? 0x08 : 0x00;
            flags2 += value_operationinfoconsflg ? 0x10 : 0x00;

            // The length prefix counts UTF-8 bytes, not characters, so a multi-byte name has a
            // larger length than its character count.
            byte[] nameBuffer = Encoding.UTF8.GetBytes(name);
            byte[] nameLength = BitConverter.GetBytes((UInt32)nameBuffer.Length);
            var extraSize = 0;
            if(extra != null){
                extraSize = extra.Length;
            }

            // A second header byte is reserved only for tablets at version 2000 or above. Older
            // tablets get the name length at offset 1.
            var packetOffset = config_.tabletVersionInt >= 2000 ? 2 : 1;
            var packet = new byte[packetOffset + nameLength.Length + nameBuffer.Length + extraSize];
            packet[0] = (byte)(flags);
            if(config_.tabletVersionInt >= 2000)
            {
                packet[1] = (byte)(flags2);
            }
            Buffer.BlockCopy(nameLength,0,packet,packetOffset,nameLength.Length);
            Buffer.BlockCopy(nameBuffer,0,packet,packetOffset + nameLength.Length,nameBuffer.Length);
            // The extra block is copied only when it is present and non-empty. Its size has
            // already been counted into the packet length.
            if(extra != null && extra.Length > 0){
                Buffer.BlockCopy(extra,0,packet,packetOffset + nameLength.Length + nameBuffer.Length,extraSize);
            }

            return (packet, medExpenseSubsidyList);
        }

        /// <summary>
        /// The API error code is discarded; the prescription text is sent to the tablet as plain
        /// UTF-8 bytes.
        /// </summary>
        public async Task<byte[]> getPrescriptionBuffer(){
            // Get prescription
            var (_, prescriptionText) = await apiRequest_.GetPrescriptionList(state_.insuranceId);
            return  Encoding.UTF8.GetBytes(prescriptionText);
        }

        /// <summary>
        /// Same pattern as getPrescriptionBuffer: the error code is ignored and the referral text
        /// is UTF-8 encoded as is.
        /// </summary>
        public async Task<byte[]> GetReferralListBuffer(){
            // Get info for referral
            var (_, referralText) = await apiRequest_.GetReferralList(state_.insuranceId);
            byte[] referralBuffer = Encoding.UTF8.GetBytes(referralText);
            return referralBuffer;
        }

        /// <summary>
        /// Used after a PIN failure that is neither a delayed failure nor a plain error. A
        /// cancelled query sends PinAuthFailure with no payload, another error raises an API error,
        /// and otherwise the remaining count goes out as a 4-byte UInt32.
        /// </summary>
        public async Task onPinAuthPinsLeft()
        {
            UInt32 count = 0;

            Messaging_Enums.ErrorCode err = Messaging_Enums.ErrorCode.NoError;
            (err, count) = await apiRequest_.GetRemainingPinInput(ejectCheckFlag: false);
            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthFailure, null);
                return;
            }

            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                signalApiError(err);
                return;
            }

            messaging_.sendMessage(Messaging_Enums.MessageType.PinsLeft,BitConverter.GetBytes(count));
        }
        
        /// <summary>
        /// Handles the PIN typed on the tablet: a UInt32 at offset 0 of receivedData. It is async
        /// void, so the caller cannot await it or see its exceptions.
        /// </summary>
        public async void onExecPinAuth(byte[] receivedData)
        {
            // Onshi would cancel the online verification in the middle of communication when entering the PIN,
            // so do it again with the eject after the number is entered.
            if (state_.requiresResetter==true)
            {
                Communications.Log.info("(PinAuthAsync) Resetter Requied Pin Clearing", category: "PC");
                Communications.Log.diag("Resetter REQUIED! - but ExecPin - clearing");
                TriggerResetHack();
            }

            string text="";
            UInt32 pin = BitConverter.ToUInt32(receivedData,0);
            // The PIN is formatted as decimal padded to four digits: 42 becomes "0042" and 1234
            // stays "1234". PadLeft never shortens, so 12345 stays "12345".
            text = pin.ToString().PadLeft(4,'0');
            
            // Blocks on the PIN request with .Result instead of awaiting it.
            var authResult = apiRequest_.PinAuthAsync(text).Result;
            if (authResult.err == Messaging_Enums.ErrorCode.Cancelled)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthFailure, null);
                return;
            }
            // On an error, the branch runs unless the flag is DelayedFailure and the tablet is
            // above version 2000. In the branch, DelayedFailure stores any returned insurance id
            // and signals a delayed error, None signals an API error, and any other flag asks for
            // the remaining PIN count. A DelayedFailure at version 2001 or later falls through to
            // the success path below and goes out through OnPinAuthDelayedErr.
            if (authResult.err != Messaging_Enums.ErrorCode.NoError)
            {
                if (authResult.errFlag != AdditionalFlag.DelayedFailure || config_.tabletVersionInt <= 2000)
                {
                    if (authResult.errFlag == AdditionalFlag.DelayedFailure)
                    {
                        if(authResult.insuranceId.Length > 0){
                            state_.setInsuranceId(authResult.insuranceId);
                        }
                        signalDelayedError(authResult.err);
                        return;
                    }
                    else if(authResult.errFlag == AdditionalFlag.None)
                    {
                        signalApiError(authResult.err);
                        return;
                    }
                    await onPinAuthPinsLeft();
                    return;
                }
            }
            else if(authResult.errFlag == AdditionalFlag.SuccessButFirstReg)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthSuccessNeedsFirstReg,null);
                return;
            }

            bool expireIn3monthsFlag = authResult.errFlag == AdditionalFlag.SuccessBut3MonthExpire;
            state_.setInsuranceId(authResult.insuranceId);
            // The insurance id must be stored before this call, because every query inside it is
            // keyed on state_.insuranceId.
            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(expireIn3monthsFlag);
            // The certificate-expired message needs version 2000. On older tablets that flag falls
            // to plain PinAuthSuccess.
            if(authResult.errFlag == AdditionalFlag.SuccessButCerExpired && config_.tabletVersionInt >= 2000)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthSuccessCertificateExpired, packet);
            }
            else if(authResult.errFlag == AdditionalFlag.DelayedFailure)
            {
                OnPinAuthDelayedErr(packet);
            }
            else
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PinAuthSuccess, packet);
            }

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList) && config_.tabletVersionInt >= 3000){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referrals
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }

            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }
        }

        /// <summary>
        /// Feeds OCR readings of the card PIN into state_ for getChipPortrait to consume.
        /// FaceOrPinAuth starts it without awaiting it. currentSession pins the session, and the
        /// loop stops when state_.ocrSession moves on. Each pass makes one getOcrPin_ call.
        /// Readings go out through sendOcrPin, and a final null means no more readings are coming.
        /// </summary>
        public async Task loadOcrPins(int maxRetries)
        {
            var currentSession = state_.ocrSession;
            UInt32 ocrAllErrCount = 0; // counter to count the number of all x error
            HashSet<string> pins = new HashSet<string>();
            for(  int i = maxRetries; i > 0 && state_.ocrSession == currentSession; --i )
            {
                Messaging_Enums.ErrorCode err = Messaging_Enums.ErrorCode.NoError;
                byte[] data = null;
                //get ocr
                (err, data) = await getOcrPin_();
                // A session that changed during the await returns without sending anything, so a
                // late reading never reaches the next card's queue.
                if (currentSession != state_.ocrSession) return;

                // A cancelled read sends the null terminator at once, so getChipPortrait stops
                // waiting.
                if (err == Messaging_Enums.ErrorCode.Cancelled)
                {
                    Communications.Log.diag("LoadOcrPins cancel");
                    state_.sendOcrPin(currentSession, null);
                    return;
                }

                // Any other error uses up this attempt and moves on to the next.
                if (err != Messaging_Enums.ErrorCode.NoError)
                {
                    Communications.Log.diag("LoadOcrPins error:" + err);
                    continue;
                }

                // res is the reading with every digit replaced by 'o', and the log lines write res
                // instead of str. For example "12x4" is logged as "ooxo", so the log shows where
                // the x's fall without the digits.
                var str = System.Text.Encoding.ASCII.GetString( data, 0, data.Length );
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"[0-9]");
                string res = re.Replace( str, "o" );

                // abrupt disconnection of camera handling
                if(config_.tabletVersionInt >= 1400 && str.Contains("xxxxxxxxxx")){
                    //LOG
                    Communications.Log.info("(OCR) OcrPins: " + res + " / Remaining Times: " + i, category: "PC");

                    ocrAllErrCount ++;
                    Communications.Log.info("(OCR) All ErrCount: " + ocrAllErrCount, category: "PC");

                    if(ocrAllErrCount > 2){
                        Task.Run( () => { config_.GetCameraDevice(); } );
                        insertMiss_ = true;
                        if(str.Contains("xxxxxxxxxxxxxx")){
                            OCREngine ocrEngine = new OCREngine();
                            ocrEngine.stop();
                            await Task.Delay(100);
                            ocrEngine.start();
                        }
                        break;
                    }

                    continue;
                }

                // Other readings with any x are retried. Only on the last attempt (i == 1) with
                // fewer than six x's is the partial reading queued. It then continues into the
                // duplicate and count checks below.
                if(str.Contains( 'x' )){
                    Communications.Log.diag("LoadOcrPins pin bad" + str );
                    // Log and Callback to GUI
                    //LOG
                    Communications.Log.info("(OCR) OcrPins: " + res + " / Remaining Times: " + i, category: "PC");
                    if( i != 1 || str.Count( (c)=>{ return c=='x'; } ) >= 6){
                        continue;
                    }
                    state_.sendOcrPin(currentSession, str);
                }
                // A reading equal to one already queued ends the loop early, so the terminator
                // follows.
                if( pins.Contains( str ) ){
                    Communications.Log.diag("LoadOcrPins repeated same pin:" + str );
                    break;
                }
                // Log and Callback to GUI
                //LOG
                Communications.Log.info("(OCR) OcrPins: " + res + " / Remaining Times: " + i, category: "PC");
                // Count is checked before Add, so at most three distinct readings are queued. With
                // three already held, a fourth distinct reading breaks the loop instead of being
                // added.
                if( pins.Count > 2 ){
                    break;
                }
                pins.Add( str );
                Communications.Log.diag("LoadOcrPins queued pin:" + str + " queue size:" + pins.Count );
                state_.sendOcrPin(currentSession, str);
                continue;
            }
            // Sent on every exit except a return. That includes the case where the loop condition
            // sees a new session, in which case the terminator carries the old session number.
            state_.sendOcrPin(currentSession, null);
        }


        /// <summary>
        /// Tries queued OCR readings one after another with GetPortraitR until one is accepted
        /// (ok). Returns the last error, the portrait and the pinB that the API returned. The error
        /// starts as OCRPinReadFailed, so running out of readings before any attempt reports that
        /// code.
        /// </summary>
        public async Task<(Messaging_Enums.ErrorCode, byte[], string)> getChipPortrait()
        {
            bool ok = false;
            Messaging_Enums.ErrorCode error = Messaging_Enums.ErrorCode.OCRPinReadFailed;
            byte[] portrait = new byte[0];
            string pinB = null;

            while ( !ok )
            {
                var ocrText = await state_.getOcrPin();
                // At the null terminator, the error becomes OCRPinReadAllFail only after the all-x
                // path in loadOcrPins. Otherwise it keeps the code from the last GetPortraitR
                // attempt, or the initial OCRPinReadFailed if there was none.
                if ( ocrText == null ) // failed to read an OCR PIN
                {
                    if (insertMiss_ == true)
                    {
                        error = Messaging_Enums.ErrorCode.OCRPinReadAllFail;
                        //LOG
                        Communications.Log.error("(OCR) No valid OCR all pins found", category: "PC");
                    }
                    else
                    {
                        //LOG
                        Communications.Log.error("(OCR) No valid OCR pins found", category: "PC");
                    }
                    break;
                }

                // A partial reading is not sent to the API. It is returned as the third value, so
                // GetPortrait stores it in state_.pinB for the later comparison.
                if ( ocrText.Contains( 'x' ) )
                {
                    error = Messaging_Enums.ErrorCode.OCRPinReadFailed;
                    return ( error, portrait, ocrText );
                }


                Communications.Log.diag( "Attempting shougou bango B pin:" + ocrText );
                byte[] pin = System.Text.Encoding.ASCII.GetBytes( ocrText ) ;
                (error,ok,portrait,pinB) = await apiRequest_.GetPortraitR( pin );
            }
            return ( error, portrait, pinB );
        }

        /// <summary>
        /// Order matters. GetPortrait consumes the OCR queue. GetAndSendFaceNoPin then runs the
        /// card auth that stores state_.insuranceId. The retry runs last because it looks up
        /// verification number B by that insurance id. If the auth failed, the retry finds no id
        /// and reports OCRError.
        /// </summary>
        public async Task TabletAuthUsingFacialRecog()
        {
            await GetAndSendPortrait();
            await GetAndSendFaceNoPin();
            if ( state_.waitVerificationNumberB ) // If it's an old tablet version or the OCR PIN read fails
            {
                await GetAndSendPortraitRetry();  // resend
            }
        }

        /// <summary>
        /// Sends the portrait only when GetPortrait stored one. The deferred-retry and error cases
        /// send nothing here.
        /// </summary>
        public async Task GetAndSendPortrait(){
            if(!await GetPortrait())return;
            SendPortrait();
        }

        /// <summary>
        /// The baseline name/flag info is sent only when the no-PIN card auth succeeded.
        /// </summary>
        public async Task GetAndSendFaceNoPin(){
            if(!await FaceAuthNoPinAuth())return;
            await SendFaceAuthBaselineInfo();
        }
        /// <summary>
        /// Sends the portrait fetched with the server's verification number in place of the OCR
        /// reading.
        /// </summary>
        public async Task GetAndSendPortraitRetry(){
            if(!await GetChipPortraitRetry())return;
            SendPortrait();
        }

        public void TabletAuthUsingPin()
        {

        }

        /// <summary>
        /// The tablet has begun its own authentication step, so the response timeout started in
        /// ExecCheckCard is stopped.
        /// </summary>
        public void onTabletAuthStarted()
        {
            tabletResponseTimeout_.stop();
        }

        public async Task onTabletAuthProceeded( byte[] receivedData )
        {
            Communications.Log.diag("TabletAuthProceeded");
            // The choice arrives as a UInt32 at offset 0. Values other than FaceAuth and PinAuth
            // are ignored.
            var userChoice = (Messaging_Enums.UserSelection)BitConverter.ToUInt32(  receivedData, 0);              
            if (userChoice == Messaging_Enums.UserSelection.FaceAuth)
            {
                await TabletAuthUsingFacialRecog();                
            }
            else if (userChoice == Messaging_Enums.UserSelection.PinAuth )
            {
                TabletAuthUsingPin();
            }
        }

        /// <summary>
        /// Marks the session as a card authentication and tells the tablet that a card is in. It
        /// always returns true, so the early-return checks in its callers never fire.
        /// </summary>
        public bool BeginAuthentication()
        {
            state_.authType = AuthType.Card;
            messaging_.sendMessage(Messaging_Enums.MessageType.CardInserted, null);
            return true;
        } 

        public async Task<bool> FaceAuthNoPinAuth(){
            // insertMiss_ is consumed here: after OCR gave up on repeated all-x reads, this card's
            // no-PIN auth is skipped once and the flag is cleared.
            if(insertMiss_ == true){
                insertMiss_ = false;
                return false;
            }

            // For this one hard-coded reader name, requiresResetter is set, so the next
            // onExecPinAuth, onFirstLinkConfirm or FirstRegPostNoPin runs TriggerResetHack first.
            if(config_.readerName == "MATSUMURA EXC-9000CR 0"){
                state_.requiresResetter=true;
            }

            var (err, errFlag, insnum) = await apiRequest_.NoPinAuthAsync("");
            
            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                //LOG
                Communications.Log.info("(NoPinAuthAsync) CardEject Canceled", category: "PC");
                // The reset is awaited, and resetCheckCard ends by awaiting ExecCheckCard. So this
                // method returns false only after the next session's card check has finished.
                await Task.Run( ()=>{ return resetCheckCard(isErrorReset: false); } );
                return false;
            }

            // Service地域から帰ってきた値をFlagとして扱う
            if (errFlag != AdditionalFlag.DelayedFailure || config_.tabletVersionInt < 2000){
                if (err != Messaging_Enums.ErrorCode.NoError)
                {
                    if (errFlag == AdditionalFlag.DelayedFailure){

                        if(insnum.Length > 0){
                            state_.setInsuranceId(insnum);
                        }

                        signalDelayedError(err);
                        return false;
                    }
                    signalApiError(err);
                    return false;
                }
            }

            Communications.Log.diag("FaceAuth - NoPin Done");
            // The tablet gets FaceCardAuthNoPinOk before the result flags below are stored in
            // state_.
            messaging_.sendMessage(Messaging_Enums.MessageType.FaceCardAuthNoPinOk, null);

            // SendFaceAuthBaselineInfo reads these flags later. CertificateExpired is only written
            // at version 2000+, so older tablets keep the false set by ExecCheckCard.
            state_.needsFirstReg = (errFlag == AdditionalFlag.SuccessButFirstReg);
            state_.isExpiring = errFlag == AdditionalFlag.SuccessBut3MonthExpire;
            state_.setInsuranceId(insnum);
            state_.DelayedErr = errFlag == AdditionalFlag.DelayedFailure;

            if(config_.tabletVersionInt >= 2000){
                state_.CertificateExpired = errFlag == AdditionalFlag.SuccessButCerExpired;
            }

            return true;
        }

        /// <summary>
        /// Manual (assisted) counterpart of FaceAuthNoPinAuth, using ExecNoPinDelegate. A cancel
        /// sends ManualAuthFailure without a card reset. A non-delayed error goes out as
        /// ManualAuthError and leaves the tablet state and state_.error untouched.
        /// </summary>
        public async Task<bool> ManualNoPinAuth(){

            if(config_.readerName == "MATSUMURA EXC-9000CR 0"){
                state_.requiresResetter=true;
            }

            var (err, errFlag, insnum) = await apiRequest_.ExecNoPinDelegate();
            
            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.ManualAuthFailure, null);
                return false;
            }

            // Service地域から帰ってきた値をFlagとして扱う
            if (errFlag != AdditionalFlag.DelayedFailure || config_.tabletVersionInt < 2000){
                if (err != Messaging_Enums.ErrorCode.NoError)
                {
                    if (errFlag == AdditionalFlag.DelayedFailure){

                        if(insnum.Length > 0){
                            state_.setInsuranceId(insnum);
                        }

                        signalDelayedError(err);
                        return false;
                    }
                    messaging_.sendMessage(Messaging_Enums.MessageType.ManualAuthError, BitConverter.GetBytes((UInt32)err));
                    return false;
                }
            }

            state_.needsFirstReg = (errFlag == AdditionalFlag.SuccessButFirstReg);
            state_.isExpiring = (errFlag == AdditionalFlag.SuccessBut3MonthExpire);
            state_.setInsuranceId(insnum);
            state_.DelayedErr = errFlag == AdditionalFlag.DelayedFailure;

            if(config_.tabletVersionInt >= 2000){
                state_.CertificateExpired = errFlag == AdditionalFlag.SuccessButCerExpired;
            }

            return true;
        }


        public async Task<bool> GetPortrait()
        {
            // Consumes the OCR queue through getChipPortrait. A cancel returns false with no
            // message and without touching pinB.
            var (err, portrait, pinB) = await getChipPortrait();

            //Cancell Event
            if(err == Messaging_Enums.ErrorCode.Cancelled){
                return false;
            }

            // pinB is stored even on failure. For a partial reading it holds the OCR text with
            // x's, which GetChipPortraitRetry compares against the server number.
            state_.pinB = pinB;
            // pinRecordFlag allows recordInsuranceHelper to pass pinB to the record call. It is
            // set only after an accepted portrait and only when the server version supports
            // verification number B.
            if (err == Messaging_Enums.ErrorCode.NoError && Config.onshiVersion >= Config.getVerificationNumberBSupportVersion)
            {
                state_.pinRecordFlag = true;
            }

            // ErrorCode1015 (on a supporting server) or an OCR read failure does not notify the
            // tablet. It sets waitVerificationNumberB so TabletAuthUsingFacialRecog runs
            // GetChipPortraitRetry. OCRPinReadAllFail is not in this list, so it goes to OCRError
            // below.
            if ((Config.onshiVersion >= Config.getVerificationNumberBSupportVersion && err == Messaging_Enums.ErrorCode.ErrorCode1015) || err == Messaging_Enums.ErrorCode.OCRPinReadFailed)
            {
                state_.waitVerificationNumberB = true;
                return false;
            }

            if ( err != Messaging_Enums.ErrorCode.NoError )
            {
                state_.error = err;
                messaging_.sendMessage(Messaging_Enums.MessageType.OCRError, BitConverter.GetBytes((UInt32)err));
                return false;
            }
            state_.portrait = portrait;

            return true;
        }
        
        /// <summary>
        /// Second attempt at the portrait, using verification number B fetched from the server by
        /// insurance id instead of the OCR reading. Every failure goes to the tablet as OCRError
        /// with a code in state_.error.
        /// </summary>
        public async Task<bool> GetChipPortraitRetry()
        {
            if (String.IsNullOrEmpty(state_.insuranceId))
            {
                state_.error = Messaging_Enums.ErrorCode.OCRPinReadFailed;
                messaging_.sendMessage(Messaging_Enums.MessageType.OCRError, BitConverter.GetBytes((UInt32)Messaging_Enums.ErrorCode.OCRPinReadFailed));
                return false;
            }

            var (err1, verificationNumberB) = await apiRequest_.GetVerificationNumberB(state_.insuranceId);

            // An empty number counts as a failure even with NoError, and is reported as
            // OCRPinReadFailed.
            if (err1 != Messaging_Enums.ErrorCode.NoError || String.IsNullOrEmpty(verificationNumberB))
            {
                if(String.IsNullOrEmpty(verificationNumberB)) {
                    err1 = Messaging_Enums.ErrorCode.OCRPinReadFailed;
                }
                state_.error = err1;
                messaging_.sendMessage(Messaging_Enums.MessageType.OCRError, BitConverter.GetBytes((UInt32)err1));
                return false;
            }

            // The comparison that follows is only logged; it never changes what is sent. It runs
            // only when both strings are exactly 14 characters.
            if (String.IsNullOrEmpty(state_.pinB))
            {
                //LOG
                Communications.Log.info("(GetVerificationNumberB) Can't compare because I don't have the OCR PIN", category: "PC");
            }
            else if (state_.pinB.Length != 14 || verificationNumberB.Length != 14)
            {
                //LOG
                Communications.Log.info("(GetVerificationNumberB) Unable to compare due to abnormal number of digits", category: "PC");
            }
            else
            {
                var pinArray = state_.pinB.ToCharArray();
                var vernumArray = verificationNumberB.ToCharArray();
                UInt32 diffCount = 0;
                string log = "";
                string okLog = "";
                string ngLog = "";
                // okLog shows the OCR character at each mismatch and ngLog shows x. Both show o
                // where the characters match. Example: OCR "12345678901234" against
                // "12345678901299" gives 2 differences, so okLog "oooooooooooo34" is logged. With
                // four or more differences, only the x-pattern is logged.
                for (int i = 0; i < 14; i++)
                {
                    if (pinArray[i] == vernumArray[i])
                    {
                        okLog += "o";
                        ngLog += "o";
                    }
                    else
                    {
                        okLog += pinArray[i].ToString();
                        ngLog += "x";
                        diffCount++;
                    }
                }

                if (diffCount < 4)
                {
                    log = okLog;
                }
                else
                {
                    log = ngLog;
                }
                //LOG
                Communications.Log.info("(GetVerificationNumberB) Differences in OCR : " + log, category: "PC");
            }

            // The server number is used whether or not the comparison ran or matched.
            var pinB = Encoding.ASCII.GetBytes(verificationNumberB);
            var (err, _, portrait, _) = await apiRequest_.GetPortraitR(pinB);

            // Every GetPortraitR error is reported as OCRPinReadFailed, not as its own code.
            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                err = Messaging_Enums.ErrorCode.OCRPinReadFailed;
                state_.error = err;
                messaging_.sendMessage(Messaging_Enums.MessageType.OCRError, BitConverter.GetBytes((UInt32)err));
                return false;
            }
            state_.portrait = portrait;

            return true;
        }

        /// <summary>
        /// Sends whatever state_.portrait holds and always returns true; its callers have just
        /// stored a portrait.
        /// </summary>
        public bool SendPortrait()
        {
            Communications.Log.diag("SendPortrait");
            messaging_.sendMessage(Messaging_Enums.MessageType.FaceCardAuthPortrait, state_.portrait );
            return true;
        }

        /// <summary>
        /// A first-registration case sends only the needs-first-reg message. Otherwise DelayedErr
        /// takes priority over CertificateExpired, and the follow-up data goes in the same fixed
        /// order as in onExecPinAuth. It always returns true.
        /// </summary>
        public async Task<bool> SendFaceAuthBaselineInfo()
        {
            if ( state_.needsFirstReg )
            {
                messaging_.sendMessage( Messaging_Enums.MessageType.FaceCardAuthSuccessNeedsFirstReg, null );
                return true;
            }

            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(state_.isExpiring);
            Communications.Log.diag("SendFaceAuthBaselineInfo");
            if(state_.DelayedErr)
            {
                OnFaceAuthDelayedErr(packet);
            }
            else if(state_.CertificateExpired)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.FaceAuthSuccessCertificateExpired, packet);
            }
            else
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.FaceCardAuthSuccess, packet );
            }

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList) && config_.tabletVersionInt >= 3000){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }
            
            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();

                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }
            
            return true;
        }

        /// <summary>
        /// Manual counterpart of SendFaceAuthBaselineInfo. It reads the same state_ flags set by
        /// ManualNoPinAuth and has the same priority and follow-up order.
        /// </summary>
        public async Task<bool> SendManualBaselineInfo()
        {
            if ( state_.needsFirstReg )
            {
                messaging_.sendMessage( Messaging_Enums.MessageType.ManualAuthSuccessNeedsFirstReg, null );
                return true;
            }

            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(state_.isExpiring);
            if(state_.DelayedErr)
            {
                OnManualAuthDelayedErr(packet);
            }
            else if(state_.CertificateExpired)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.ManualAuthSuccessCertificateExpired, packet);
            }
            else
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.ManualAuthSuccess, packet);
            }

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList) && config_.tabletVersionInt >= 3000){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }
            
            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();

                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }

            return true;
        }

        /// <summary>
        /// The OCR read is started but not awaited (the discard), so readings queue up while the
        /// tablet user chooses face or PIN. That choice later arrives at onTabletAuthProceeded.
        /// </summary>
        public void FaceOrPinAuth()
        {
            if ( !BeginAuthentication() )
            {
                return;
            }

            _ = loadOcrPins(ocrPinRetryLimit_);
        }

        /// <summary>
        /// PIN-only mode starts no OCR reading; the tablet later sends the PIN to onExecPinAuth.
        /// </summary>
        public void PinOnlyAuth()
        {
            BeginAuthentication();
        }

        /// <summary>
        /// Assisted mode runs straight through without waiting for a tablet choice: announce the
        /// card, authenticate, send the baseline info.
        /// </summary>
        public async Task ManualAuth()
        {
            if ( !BeginAuthentication() )
            {
                return;
            }

            if( ! await ManualNoPinAuth() )
            {
                return;
            }

            await SendManualBaselineInfo();   
        }
        
        /// <summary>
        /// When requiresResetter is set, the reset runs first, and a false result from
        /// TriggerResetHack aborts with false. The first-link call then blocks on .Result. Each
        /// outcome sends exactly one message to the tablet.
        /// </summary>
        public bool onFirstLinkConfirm()
        {
            // factored out DoResetHack portion of method for easier client use
            if (state_.requiresResetter)
            {
                if(!TriggerResetHack())
                {
                    return false;
                }
            }

            var (err, errflag) = apiRequest_.NoPinAuthFirstLinkAsync().Result;

            // The flag is set after the call for the hard-coded reader name, so the
            // FirstRegPostNoPin that follows a successful link runs the reset hack first.
            if(config_.readerName == "MATSUMURA EXC-9000CR 0"){
                state_.requiresResetter=true;
            }

            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.FirstLinkCancel, null);
                return false;
            }
            else if (err == Messaging_Enums.ErrorCode.FirstLinkDelay)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.FirstLinkDelay, null);
                return false;
            }
            else if (err != Messaging_Enums.ErrorCode.NoError)
            {
                signalApiError(err);
                return false;
            }

            messaging_.sendMessage(Messaging_Enums.MessageType.FirstLinkSuccess, null);
            return true;
        }
        /// <summary>
        /// Runs after the tablet confirms the first link, using state_.staffID: the empty string
        /// from ExecCheckCard unless a staff passcode set it. Error handling follows the
        /// version-2000 DelayedFailure rule in FaceAuthNoPinAuth. The packet gets an extra 4-byte
        /// UInt32 value of 1.
        /// </summary>
        public async Task<bool> FirstRegPostNoPin()
        {
            // factored out DoResetHack portion of method for easier client use
            if (state_.requiresResetter)
            {
                if(!TriggerResetHack())
                {
                    return false;
                }
            }

            var (err, errFlag, insnum) = apiRequest_.NoPinAuthAsync(state_.staffID).Result;

            // Service地域から帰ってきた値をFlagとして扱う
            if (errFlag != AdditionalFlag.DelayedFailure || config_.tabletVersionInt < 2000){
                if (err != Messaging_Enums.ErrorCode.NoError)
                {
                    if (errFlag == AdditionalFlag.DelayedFailure){

                        if(insnum.Length > 0){
                            state_.setInsuranceId(insnum);
                        }

                        signalDelayedError(err);
                        return false;
                    }

                    signalApiError(err);
                    return false;
                }
            }

            // A result that still needs first registration right after a first link is reported as
            // API error ErrorCode1010.
            if( errFlag == AdditionalFlag.SuccessButFirstReg ){
                signalApiError(Messaging_Enums.ErrorCode.ErrorCode1010);
                return false;
            }

            // The expiry flag is passed straight to the packet builder; state_.isExpiring is not
            // updated here.
            bool expireIn3monthsFlag = errFlag == AdditionalFlag.SuccessBut3MonthExpire ;

            state_.setInsuranceId(insnum);
            state_.DelayedErr = errFlag == AdditionalFlag.DelayedFailure;

            if(config_.tabletVersionInt >= 2000){
                state_.CertificateExpired = errFlag == AdditionalFlag.SuccessButCerExpired;
            }

            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(expireIn3monthsFlag, BitConverter.GetBytes((UInt32)1));
            if(state_.DelayedErr)
            {
                OnPostFirstLinkNoPinDelayedErr(packet);
            }
            else if(state_.CertificateExpired)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PostFirstLinkNoPinAuthSuccessCertificateExpired, packet);
            }
            else
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PostFirstLinkNoPinAuthResult, packet );
            }

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList) && config_.tabletVersionInt >= 3000){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }
            
            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }

            return true;
        }

        /// <summary>
        /// Awaits the post-link auth and ignores its bool result.
        /// </summary>
        public async Task onFirstLinkComplete()
        {
            await FirstRegPostNoPin();
        }

        /// <summary>
        /// Parses the tablet's record request and asks the API to record it. Payload: control
        /// UInt32 at 0, mask UInt32 at 4, prescription type byte at 8, then length-prefixed code
        /// lists. Every exit path releases recordInsuranceComplete when it exists, so
        /// resetCheckCard, which waits on it, can go on. Returns false for a missing id or a short
        /// or malformed payload, and true otherwise, including the filtered and API-error cases.
        /// </summary>
        public bool recordInsuranceHelper(byte[] receivedData, bool authCompletedCorrectly){
            // Recording valid PIN is the client's responsibility for BAC.
            if (state_.insuranceId == null || state_.insuranceId==string.Empty )
            {
                Communications.Log.diag("RecordInsurance filter 0");
                if (state_.recordInsuranceComplete!=null)
                    state_.recordInsuranceComplete.TrySetResult(true);
                return false;
            }

            // Nine bytes is the minimum, enough for the two UInt32 words and the prescription type
            // byte.
            if (receivedData == null || receivedData.Length < 9)
            {
                Communications.Log.error("(RecordInsurance) Received data is too short", category: "PC");
                if (state_.recordInsuranceComplete!=null)
                    state_.recordInsuranceComplete.TrySetResult(true);
                return false;
            }

            UInt32 control = BitConverter.ToUInt32(receivedData,0);
            UInt32 mask = BitConverter.ToUInt32(receivedData,4);

            // The control bits read are 0x01, 0x04, 0x08, 0x10 and 0x20. Bit 0x02 is not read.
            bool controlToRecord = ( control & 0x01 ) != 0;
            bool controlIsTerms = ( control & 0x04 ) != 0;
            bool controlIsEligible = ( control & 0x08 ) != 0;
            bool controlIs3gInfo = ( control & 0x10 ) != 0;
            bool controlIsStaff = ( control & 0x20 ) != 0;

            bool maskCashInFlag = ( mask & 0x01 ) != 0;
            // maskIsHealthInfo is always passed as true; mask bit 0x02 is never read.
            bool maskIsHealthInfo = true;
            bool maskIsStaffOK = ( mask & 0x04 ) != 0;
            bool maskMedicalInfoConsent = ( mask & 0x08 ) != 0;
            bool maskToConfirm = ( mask & 0x10 ) != 0;
            bool maskIsDrugInfo = ( mask & 0x20 ) != 0;
            bool maskIsTabletVersion850 = ( mask & 0x40 ) != 0;
            bool maskIsOcrInfomationCorrect = ( mask & 0x80 ) != 0;
            bool maskIsConsignedPerson = ( mask & 0x100 ) != 0;

            PrescriptionType prescriptionType = (PrescriptionType) receivedData[8];

            List<string> drugCodeList = new List<string>();
            List<string> referralCodeList = new List<string>();
            List<string> medicationPlanList = new List<string>();
            bool wellFormed = true;

            // Below version 2000 the drug codes start at offset 9 and run until a zero length
            // byte. Reaching the end without that byte is malformed. Example: 03 'A' 'B' 'C' 00
            // gives the single code "ABC".
            if (config_.tabletVersionInt < 2000){
                int loc = 9;
                while (true)
                {
                    if (loc >= receivedData.Length)
                    {
                        wellFormed = false;
                        break;
                    }
                    if (receivedData[loc] == 0)
                    {
                        break;
                    }
                    string drugCode;
                    if (!tryReadCode(receivedData, ref loc, out drugCode))
                    {
                        wellFormed = false;
                        break;
                    }
                    drugCodeList.Add(drugCode);
                }
            }
            else // tablet >= 2000;
            {
                // From version 2000 on, byte 9 holds the drug code count and the codes start at
                // offset 10. A count of zero reads none.
                if (receivedData.Length < 10)
                {
                    wellFormed = false;
                }
                else
                {
                    int amountRegs = receivedData[9];
                    int loc = 10;
                    if(amountRegs > 0){
                        for(int i = 0; i < amountRegs && wellFormed; i++){
                            string drugCode;
                            if (!tryReadCode(receivedData, ref loc, out drugCode))
                            {
                                wellFormed = false;
                                break;
                            }
                            drugCodeList.Add(drugCode);
                        }
                    }
                    // The referral section exists only when CIS display is configured. Two bytes
                    // are skipped, then a count byte, then that many codes. Example: one drug code
                    // "AB" ends at offset 13, so the referral count is read at 15 and the first
                    // referral at 16.
                    if(wellFormed && config_.displayCISUsageFlg)
                    {
                        loc += 2;
                        if (loc >= receivedData.Length)
                        {
                            wellFormed = false;
                        }
                        else
                        {
                            int referral_amount = receivedData[loc];

                            loc++;
                            for(int i = 0; i < referral_amount; i++){
                                string referralCode;
                                if (!tryReadCode(receivedData, ref loc, out referralCode))
                                {
                                    wellFormed = false;
                                    break;
                                }
                                referralCodeList.Add(referralCode);
                            }
                        }
                    }

                    if (wellFormed)
                    {
                        // One more byte is skipped after the lists. Then the medication plan
                        // section is parsed only when mask bit 0x40 is set and bytes remain. If no
                        // bytes remain it is treated as absent, not as malformed.
                        loc++;

                        if(maskIsTabletVersion850 && loc < receivedData.Length)
                        {
                            // Another byte is skipped before the plan count. Losing the data at
                            // this point counts as malformed.
                            loc++;
                            if (loc >= receivedData.Length)
                            {
                                wellFormed = false;
                            }
                            else
                            {
                                int medication_plan_amount = receivedData[loc];
                                loc++;

                                for(int i = 0; i < medication_plan_amount; i++){
                                    string medication_plan_hash;
                                    if (!tryReadCode(receivedData, ref loc, out medication_plan_hash))
                                    {
                                        wellFormed = false;
                                        break;
                                    }
                                    medicationPlanList.Add(medication_plan_hash);
                                }
                            }
                        }
                    }
                }
            }

            if (!wellFormed)
            {
                Communications.Log.error("(RecordInsurance) Received data is malformed", category: "PC");
                if (state_.recordInsuranceComplete!=null)
                    state_.recordInsuranceComplete.TrySetResult(true);
                return false;
            }

            // The OCR pinB is sent only when a portrait was accepted with a recordable PIN and
            // control bit 0x01 asks to record; otherwise an empty string goes.
            string pinB = "";
            if (state_.pinRecordFlag && controlToRecord)
            {
                pinB = state_.pinB;
            }

            AuthType authType = state_.authType;
            // Non-card auth types, such as the smartphone flows, count as staff-confirmed even
            // without control bit 0x20.
            if(!controlIsStaff)
            {
                controlIsStaff = authType != AuthType.Card;
            }

            // These filters apply only after a completed auth. Missing any of the staff, 0x10 or
            // eligibility bits skips recording but returns true. A missing terms bit still
            // records, with controlToRecord forced false. The face-auth-failure path records
            // without them.
            if(authCompletedCorrectly){
                if(!controlIsStaff || !controlIs3gInfo || !controlIsEligible){
                    Communications.Log.diag("RecordInsurance filter 1/2");
                    state_.recordInsuranceComplete.TrySetResult(true);
                    return true;
                }
                if(!controlIsTerms){
                    Communications.Log.diag("RecordInsurance filter 3");
                    controlToRecord = false; 
                }
            }
            
            // Blocks on the record call with .Result. The hashes read from the medication plan
            // section are passed as selectedMedicalExpenseSubsidy.
            var err1 = apiRequest_.RecordInsuranceAsync(state_.insuranceId
                                            , controlToRecord
                                            , maskToConfirm
                                            , maskMedicalInfoConsent
                                            , maskIsStaffOK
                                            , maskIsHealthInfo
                                            , maskCashInFlag
                                            , maskIsDrugInfo
                                            , prescriptionType
                                            , drugCodeList
                                            , maskIsTabletVersion850
                                            , pinB
                                            , maskIsOcrInfomationCorrect
                                            , maskIsConsignedPerson
                                            , referralCodeList
                                            , authType
                                            , selectedMedicalExpenseSubsidy : medicationPlanList ).Result;

            // A failed record raises a button error, but the method still releases the waiter and
            // returns true.
            if (err1 != Messaging_Enums.ErrorCode.NoError)
            {   
                signalButtonError(err1);
            }

            if (state_.recordInsuranceComplete!=null)
                state_.recordInsuranceComplete.TrySetResult(true);

            return true;
        }

        /// <summary>
        /// Reads one code as a length byte followed by that many ASCII bytes, and moves loc past
        /// it. Example: data length 6, loc 2, length byte 3 reads bytes 3 to 5 and leaves loc at 6;
        /// a length byte of 4 fails. On failure code is null and loc is unchanged.
        /// </summary>
        private static bool tryReadCode(byte[] data, ref int loc, out string code)
        {
            code = null;
            if (loc < 0 || loc >= data.Length)
                return false;
            int length = data[loc];
            if (length > data.Length - loc - 1)
                return false;
            code = Encoding.ASCII.GetString(data, loc + 1, length);
            loc += 1 + length;
            return true;
        }

        public bool onRecordInsurance( byte[] receivedData )
        {
            return recordInsuranceHelper(receivedData, true);
        }

        public bool onRecordInsuranceFaceAuthFail( byte[] receivedData )
        {
            return recordInsuranceHelper(receivedData, false);
        }
        
        /// <summary>
        /// Checks the server's terms version and, if it is newer, replaces the local terms file and
        /// sends its bytes with TermsUpdateNeeds. Every failure, and the not-newer case, sends
        /// TermsUpdateCancel with no payload.
        /// </summary>
        public async Task onTermsComfirm()
        {
            // Confirm that data update results are OK, if not, allow to proceed with usage
            var (err, get_termsVerStr) = await apiRequest_.GetAccuracyFile(Config.MNP_Info_ID);
            if( err != Messaging_Enums.ErrorCode.NoError )
            {
                //LOG
                Communications.Log.error("(GetAccuracyFile) Terms update info could not receive", category: "PC");

                messaging_.sendMessage( Messaging_Enums.MessageType.TermsUpdateCancel, null );
                return;
            }
            //LOG
            Communications.Log.info($"(GetAccuracyFile) Terms version Current: {config_.current_termsVer} / GetVer: {get_termsVerStr}", category: "PC");
            UInt32 get_termsVer = 0;
            try
            {
                // Six characters are taken after the first one. A string like "V000123.resx"
                // parses to 123. A short or non-numeric string throws, and the version becomes 0.
                get_termsVer = UInt32.Parse(get_termsVerStr.Substring(1,6)); // mask "V" and ".resx"
            }
            catch
            {
                get_termsVer = 0;
            }
            // A version of 0 is never newer than the current one, since both are unsigned, so a
            // parse failure always ends as an unneeded update.
            if( config_.current_termsVer >= get_termsVer ) // Update information "older" than current usage information
            {
                //LOG
                Communications.Log.info("(GetAccuracyFile) Terms update unnecessary", category: "PC");

                messaging_.sendMessage( Messaging_Enums.MessageType.TermsUpdateCancel, null );
                return;
            }
            //LOG
            Communications.Log.info("(GetAccuracyFile) Terms update needs", category: "PC");

            // Replace licence terms with updated information
            var (terms_err, get_terms) = await apiRequest_.GetAccuracyFile(Config.MNP_Msg_ID);
            if( terms_err != Messaging_Enums.ErrorCode.NoError )
            {
                //LOG
                Communications.Log.error("(GetAccuracyFile) Terms update msg could not receive", category: "PC");
                
                messaging_.sendMessage( Messaging_Enums.MessageType.TermsUpdateCancel, null );
                return;
            }
            // The terms file is written without a byte-order mark through UTF8Encoding(false). The
            // version file uses Encoding.UTF8.
            UTF8Encoding noBom = new UTF8Encoding(false);
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Config.termsResourcePath, false, noBom))
                    await sw.WriteAsync(get_terms);
                using (System.IO.StreamWriter sw2 = new System.IO.StreamWriter( Config.termsVerFile, false, Encoding.UTF8))
                    await sw2.WriteAsync(get_termsVer.ToString());
            }
            catch
            {
                //LOG
                Communications.Log.error("(GetAccuracyFile) terms.resx update error", category: "PC");

                messaging_.sendMessage( Messaging_Enums.MessageType.TermsUpdateCancel, null );
                return;
            }
            // The in-memory version changes only after both files are written, so a failed write
            // leaves it at the old version.
            config_.current_termsVer = get_termsVer;
	        // The saved file is read back whole and sent as raw bytes.
	        System.IO.FileStream use_fs = new System.IO.FileStream(Config.termsResourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
	        byte[] use_bytes = new byte[use_fs.Length];
	        use_fs.Read( use_bytes, 0, use_bytes.Length );
	        use_fs.Close();
            messaging_.sendMessage(Messaging_Enums.MessageType.TermsUpdateNeeds, use_bytes);
        }
        /// <summary>
        /// Switches the tablet to smartphone mode: stops the response timeout and the card check,
        /// then reports whether the configured reader appears in the reader list with both name and
        /// id matching. SpReturn carries NoError when it is found, ErrorCode1020 when it is not, or
        /// the list error itself.
        /// </summary>
        public void onSpRequest()
        {
            tabletResponseTimeout_.stop();
            apiRequest_.EndCheck();
            tabletTracking_.state = TabletState.SpRequest;

            Messaging_Enums.ErrorCode err = Messaging_Enums.ErrorCode.NoError;
            bool match = false;
            
            Dictionary<string, string> BIOReaderDict = new Dictionary<string, string>();
            (err, BIOReaderDict) = apiRequest_.GetCardReaderList();
            if (err == Messaging_Enums.ErrorCode.NoError)
            {
                foreach (KeyValuePair<string, string> reader in BIOReaderDict)
                {
                    if (reader.Key == config_.pairReaderName && reader.Value == config_.pairReaderId)
                    {
                        match = true;
                        break;
                    }
                }
                err = (match == false) ? Messaging_Enums.ErrorCode.ErrorCode1020: Messaging_Enums.ErrorCode.NoError;
            }

            messaging_.sendMessage(Messaging_Enums.MessageType.SpReturn, BitConverter.GetBytes((UInt32)err));
            // The pairing flag becomes false on a list error as well as on no match.
            Program.mainManager_.PariReader = match;
            uiOrchestrator_.updatePairReader();
        }

        // Tablet is requesting a sleep mode authentiation using BIO
        public async Task onSpBioAuthRequest()
        {
            // Ignored after stop() or while another smartphone session still holds
            // spEjectComplete. Creating the completion source here is what SpEjectReturn waits on.
            // Setting it to true sends SpEjectCheckReturn and ends the check; false makes
            // SpEjectReturn return silently.
            if(!running_ || state_.spEjectComplete != null)
                return;

            state_.authType = AuthType.Iphone;
            state_.spEjectComplete = new TaskCompletionSource<bool>();
            tabletTracking_.state = TabletState.BioAuthSelect;

            // The reader name passed to the callback is ignored; the callback only starts
            // SpEjectReturn.
            var err = await apiRequest_.CheckSP(AuthType.Iphone, readerName => CheckSpCallback());

            if(err == Messaging_Enums.ErrorCode.Cancelled){
                //LOG
                Communications.Log.error("(CheckSP) Canceled", category: "PC");
                return;
            } 

            // ErrorCode1020 and ErrorCode1021 get a communication-failure message. Other errors
            // are reported as a touch failure.
            if( err == Messaging_Enums.ErrorCode.ErrorCode1020 || err == Messaging_Enums.ErrorCode.ErrorCode1021)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpBioAuthCommFailure, BitConverter.GetBytes((UInt32)err));
                return;
            }

            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpTouchFailure, BitConverter.GetBytes((UInt32)err));
                return;
            }

            messaging_.sendMessage(Messaging_Enums.MessageType.SpTouchSuccess, null);


            err = Messaging_Enums.ErrorCode.NoError;
            AdditionalFlag errFlag = AdditionalFlag.FatalFailure;
            string insuranceId = "";

            (err, errFlag, insuranceId) = await apiRequest_.BioAuthAsyncSP();

            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                state_.spEjectComplete.TrySetResult(false);
                //LOG
                Communications.Log.error("(BioAuthAsyncSP) Canceled", category: "PC");
                messaging_.sendMessage(Messaging_Enums.MessageType.SpCancelSignal, null);
                return;
            }

            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                // An auth error becomes SpBioAuthInvalid when the flag is Failure and
                // SpBioAuthError otherwise.
                Messaging_Enums.MessageType messageType = (errFlag == AdditionalFlag.Failure) ? Messaging_Enums.MessageType.SpBioAuthInvalid: Messaging_Enums.MessageType.SpBioAuthError;
                messaging_.sendMessage(messageType, BitConverter.GetBytes((UInt32)err));
                state_.spEjectComplete.TrySetResult(true);
                return;
            }

            if (errFlag == AdditionalFlag.SuccessButFirstReg)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpBioAuthNeedFirstLink, null);
                state_.spEjectComplete.TrySetResult(true);
                return;
            }

            bool expireIn3monthsFlag = errFlag == AdditionalFlag.SuccessBut3MonthExpire;
            state_.setInsuranceId(insuranceId);

            Messaging_Enums.MessageType mType;
            // A DelayedFailure result sends the name packet under the invalid message type instead
            // of success.
            if (errFlag == AdditionalFlag.DelayedFailure)
            {
                mType = Messaging_Enums.MessageType.SpBioAuthInvalid;
            }
            else if (errFlag == AdditionalFlag.SuccessButFirstReg)
            {
                mType = Messaging_Enums.MessageType.SpBioAuthNeedFirstLink;
            }
            else
            {
                mType = Messaging_Enums.MessageType.SpBioAuthSuccess;
            }

            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(expireIn3monthsFlag);
            messaging_.sendMessage(mType, packet);

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList)){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }
            
            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }
            // Releasing with true lets SpEjectReturn send SpEjectCheckReturn and end the
            // smartphone check.
            if(state_.spEjectComplete != null)
            {
                state_.spEjectComplete.TrySetResult(true);
            }
        }

        // Tablet is requesting a sleep mode authentiation using PIN
        public async Task onSpPinAuthRequest(byte[] receivedData)
        {
            if(!running_ || state_.spEjectComplete != null)
                return;

            state_.authType = AuthType.Android;
            state_.spEjectComplete = new TaskCompletionSource<bool>();
            tabletTracking_.state = TabletState.PinAuthSelect;

            var err = await apiRequest_.CheckSP(AuthType.Android, readerName => CheckSpCallback());

            if(err == Messaging_Enums.ErrorCode.Cancelled){
                state_.spEjectComplete.TrySetResult(false);
                //LOG
                Communications.Log.error("(CheckSP) Canceled", category: "PC");
                return;
            } 

            if( err == Messaging_Enums.ErrorCode.ErrorCode1020 || err == Messaging_Enums.ErrorCode.ErrorCode1021)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpPinAuthCommFailure, BitConverter.GetBytes((UInt32)err));
                return;
            }

            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpTouchFailure, BitConverter.GetBytes((UInt32)err));
                return;
            }

            messaging_.sendMessage(Messaging_Enums.MessageType.SpTouchSuccess, null);


            err = Messaging_Enums.ErrorCode.NoError;
            AdditionalFlag errFlag = AdditionalFlag.FatalFailure;
            string insuranceId = "";
            string text="";
            UInt32 pin = BitConverter.ToUInt32(receivedData,0);
            text = pin.ToString().PadLeft(4,'0');

            (err, errFlag, insuranceId) = await apiRequest_.PinAuthAsyncSP(text);

            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                //LOG
                Communications.Log.error("(PinAuthAsyncSP) Canceled", category: "PC");
                messaging_.sendMessage(Messaging_Enums.MessageType.SpCancelSignal, null);
                return;
            }

            // A wrong PIN reports the attempts left as a UInt32: 1 when the flag is
            // FailurePinRemain1, 2 for any other flag.
            if (err == Messaging_Enums.ErrorCode.ErrorCode1022) // patient PIN unmatch
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpPinAuthWrongPIN, BitConverter.GetBytes((UInt32)(errFlag == AdditionalFlag.FailurePinRemain1 ? 1 : 2)));
                state_.spEjectComplete.TrySetResult(true);
                return;
            }

            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                Messaging_Enums.MessageType messageType = (errFlag == AdditionalFlag.Failure) ? Messaging_Enums.MessageType.SpPinAuthInvalid: Messaging_Enums.MessageType.SpPinAuthError;
                messaging_.sendMessage(messageType, BitConverter.GetBytes((UInt32)err));
                state_.spEjectComplete.TrySetResult(true);
                return;
            }

            if (errFlag == AdditionalFlag.SuccessButFirstReg)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpPinAuthNeedFirstLink, null);
                state_.spEjectComplete.TrySetResult(true);
                return;
            }

            bool expireIn3monthsFlag = errFlag == AdditionalFlag.SuccessBut3MonthExpire;
            state_.setInsuranceId(insuranceId);

            Messaging_Enums.MessageType mType;
            if (errFlag == AdditionalFlag.DelayedFailure)
            {
                mType = Messaging_Enums.MessageType.SpPinAuthInvalid;
            }
            else if (errFlag == AdditionalFlag.SuccessButFirstReg)
            {
                mType = Messaging_Enums.MessageType.SpPinAuthNeedFirstLink;
            }
            else
            {
                mType = Messaging_Enums.MessageType.SpPinAuthSuccess;
            }

            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(expireIn3monthsFlag);
            messaging_.sendMessage(mType, packet);

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList)){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }

            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }
            if(state_.spEjectComplete != null)
            {
                state_.spEjectComplete.TrySetResult(true);
            }
        }

        /// <summary>
        /// Records insurance first when the tablet sent record data, then ends the smartphone
        /// session.
        /// </summary>
        public async Task onSpFinishSignal(byte[] receivedData)
        {
            if(receivedData != null){
                recordInsuranceHelper(receivedData, true);
            }
            await SpResetCheckCard();
        }

        /// <summary>
        /// Cancels the running API call and ends the smartphone check. The short delay runs before
        /// the waiters are released with false, so SpEjectReturn sends nothing.
        /// </summary>
        public async Task onSpRetrySignal()
        {
            await apiRequest_.cancel();
            apiRequest_.EndChcekSP();
            await Task.Delay(100);

            if(state_.spEjectComplete != null)
            {
                state_.spEjectComplete.TrySetResult(false);
                state_.spEjectComplete = null; // EjectHelper will fail to reset this flag when TrySetResult(false) is called
            }
        }

        // Staff Mode Start
        public async Task onStaffModeRequest()
        {
            // Staff mode waits for a passcode. The card check is ended on the thread pool and
            // awaited.
            tabletTracking_.state = TabletState.StaffModePasscodeWait;
            tabletResponseTimeout_.stop();
            await Task.Run( ()=>{ apiRequest_.EndCheck();  } );
        }

        /// <summary>
        /// Verifies the staff passcode, stores the returned staff id, then waits for a card and
        /// runs the no-PIN auth with that id. A cancelled card wait stops silently. Any other card
        /// error waits for card removal and starts a reset that is not awaited.
        /// </summary>
        public async Task onPasscodeRequest(byte[] receivedData) {
            state_.authType = AuthType.Card;
            string text="";
            UInt32 pin = BitConverter.ToUInt32(receivedData,0);
            text = pin.ToString().PadLeft(4,'0');

            var (err,staffIdNumber, result) = await apiRequest_.PasscodeVerificationAsync(text);
            if( err != Messaging_Enums.ErrorCode.NoError )
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.PasscodeFailure, BitConverter.GetBytes((UInt32)(err)));
                return;
            }

            if( ! result ){
                messaging_.sendMessage(Messaging_Enums.MessageType.PasscodeWrongPin, null);
                return;
            }

            state_.staffID = staffIdNumber;
            messaging_.sendMessage(Messaging_Enums.MessageType.PasscodeSuccess, null);

            err = await StaffCheckCard();

            if( err == Messaging_Enums.ErrorCode.Cancelled ){
                return;
            }

            if(err != Messaging_Enums.ErrorCode.NoError )
            {
                await Task.Delay(100);
                await apiRequest_.RemoveCardCheck();
                Task.Run(  ()=>{ return resetCheckCard(isErrorReset: false);  } );
                return;
            }

            if( await StaffNoPinAuth()){
                await SendStaffNoPinAuthInfo();
            }
        }

        /// <summary>
        /// Leaves staff mode. clientProcessingComplete is released first, so the new ExecCheckCard
        /// does not wait on it. No new card check starts while the tablet is disconnected.
        /// </summary>
        public async Task onPasscodeCancel()
        {
            await apiRequest_.cancel();
            apiRequest_.EndCheck();

            if ( state_.clientProcessingComplete != null )
            {
                state_.clientProcessingComplete.TrySetResult(true);
            }
            if(!tabletTracking_.tabletConnected()){
                return;
            }
            Task.Run( async ()=>{ await ExecCheckCard();  } );
        }
        
        /// <summary>
        /// Staff card wait. ErrorCode1001 is retried, up to three CheckCard calls in all. Every
        /// result except a cancel is sent to the tablet as staffCardInserted. Success marks the
        /// session as processing and turns the reader light on.
        /// </summary>
        public async Task< Messaging_Enums.ErrorCode> StaffCheckCard()
        {
            apiRequest_.resetCancel();
            tabletTracking_.state = TabletState.StaffModeWaitingCard;

            await onClearWaiting_();

            // check card
            Messaging_Enums.ErrorCode err = await apiRequest_.CheckCard( async ()=>{
                await resetCheckCard(isErrorReset: false);
            } );
            if( err == Messaging_Enums.ErrorCode.Cancelled ){
                return err;
            }
            if(err == Messaging_Enums.ErrorCode.ErrorCode1001){
                for(int i = 0; i < 2; i++){
                    err = await apiRequest_.CheckCard( async ()=>{
                        await resetCheckCard(isErrorReset: false);
                    });
                    if(err != Messaging_Enums.ErrorCode.ErrorCode1001){
                        break;
                    }
                }
            }
            // send Result
            messaging_.sendMessage(Messaging_Enums.MessageType.staffCardInserted, BitConverter.GetBytes((UInt32)err));
            if(err != Messaging_Enums.ErrorCode.NoError)
            {
                //LOG
                Communications.Log.error( LogMessage.Default.OM020.Replace("{1}", Communications.Log.hexStr(err)), category: "PC" );
                return err;
            }
            state_.authType = AuthType.Card;
            processing_ = true;
            tabletTracking_.state = TabletState.StaffModeProcesing;
            ReaderLight.SetLight(LightCode.LightOn);

            //LOG
            Communications.Log.info( LogMessage.Default.OM019.Replace("{1}", Communications.Log.hexStr(err)), category: "PC" );
            return err;
        }

        /// <summary>
        /// No-PIN auth using state_.staffID. A cancel resets the card, and that await spans the
        /// next ExecCheckCard, as in FaceAuthNoPinAuth. A result needing first registration sets
        /// needsFirstReg and, for the hard-coded reader name, requiresResetter, then returns false
        /// after telling the tablet.
        /// </summary>
        public async Task<bool> StaffNoPinAuth()
        {
            var (err, errFlag, insurId) = await apiRequest_.NoPinAuthAsync(state_.staffID);
            
            if (err == Messaging_Enums.ErrorCode.Cancelled)
            {
                //LOG
                Communications.Log.info("(NoPinAuthAsync) CardEject Canceled", category: "PC");
                await Task.Run( ()=>{ return resetCheckCard(isErrorReset: false); } );
                return false;
            }

            if ( err != Messaging_Enums.ErrorCode.NoError)
            {
                tabletTracking_.state = TabletState.ProcessingError;
                state_.error = err;
                messaging_.sendMessage(Messaging_Enums.MessageType.staffNoPinAuthFailure, BitConverter.GetBytes((UInt32)err));
                return false;
            }

            if( errFlag == AdditionalFlag.SuccessButFirstReg ){
                state_.needsFirstReg = true;
                state_.requiresResetter = config_.readerName == "MATSUMURA EXC-9000CR 0";
                messaging_.sendMessage(Messaging_Enums.MessageType.staffNoPinAuthNeedsFirstReg, null);
                return false;
            }

            state_.isExpiring = (errFlag == AdditionalFlag.SuccessBut3MonthExpire);
            state_.setInsuranceId(insurId);

            state_.DelayedErr = errFlag == AdditionalFlag.DelayedFailure;

            // Unlike the face and manual paths, CertificateExpired is set here at any tablet
            // version.
            state_.CertificateExpired = errFlag == AdditionalFlag.SuccessButCerExpired;

            return true;
        }

        /// <summary>
        /// Staff counterpart of SendFaceAuthBaselineInfo. The delayed-error case sets the error
        /// state inline instead of through a helper. Subsidy text is sent without a version check.
        /// </summary>
        public async Task SendStaffNoPinAuthInfo()
        {
            var (packet, medExpenseSubsidyList) = await getNameAndSpecificDiseasesFlagBuffer(state_.isExpiring);
            if(state_.DelayedErr)
            {
                tabletTracking_.state = TabletState.ProcessingError;
                state_.error = Messaging_Enums.ErrorCode.ErrorCode1105;
                messaging_.sendMessage(Messaging_Enums.MessageType.staffNoPinAuthInvalid, packet);
            }
            else if(state_.CertificateExpired)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.staffNoPinAuthCertificateExpired, packet);
            }
            else
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.staffNoPinAuthSuccess, packet);
            }

            //send public expense subsidy data
            if(!String.IsNullOrEmpty(medExpenseSubsidyList)){
                messaging_.sendMessage(Messaging_Enums.MessageType.SubsidyData, Encoding.UTF8.GetBytes(medExpenseSubsidyList));
            }

            if(config_.displayCISUsageFlg){
                // Get info for referral
                var referralBuffer = await GetReferralListBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.ReferralData, referralBuffer);
            }
            
            if(config_.displayPrescriptionProcessing)
            {
                var prescriptionBuffer = await getPrescriptionBuffer();
                messaging_.sendMessage(Messaging_Enums.MessageType.PrescriptionData, prescriptionBuffer);
            }
        }

        // Staff Mode End

        // Generic Helper Functions
        public void CheckSpCallback()
        {
            SpEjectReturn();
        }

        /// <summary>
        /// async void, so the callback never waits for it. It returns at once when no smartphone
        /// session exists. Otherwise it waits until a handler or a reset sets spEjectComplete. Only
        /// true sends SpEjectCheckReturn and ends the smartphone check.
        /// </summary>
        public async void SpEjectReturn()
        {
            if (state_ == null || state_.spEjectComplete == null || state_.spEjectComplete.Task == null)
                return;

            var success = await state_.spEjectComplete.Task;
            if (success == true)
            {
                messaging_.sendMessage(Messaging_Enums.MessageType.SpEjectCheckReturn, null);
            }
            else
            {
                return;
            }
            apiRequest_.EndChcekSP();
        }

        /// <summary>
        /// Starts a new session. It first waits for the previous session's
        /// clientProcessingComplete, which is released by resetCheckCard, SpResetCheckCard,
        /// onPasscodeCancel or start, then clears all per-card state and waits for a card.
        /// </summary>
        public async Task ExecCheckCard(){
            Communications.Log.diag("ProcessingManager::ExecCheckCard");
            if (state_.clientProcessingComplete != null)
            {
                await state_.clientProcessingComplete.Task;
            }
            if(state_.requiresResetter){
                Communications.Log.diag("Resetter REQUIRED! - but CheckCard clearing");
                state_.requiresResetter=false;
            }
            apiRequest_.resetCancel();
            processing_ = false;
            insertMiss_ = false;
            // A new completion source is created before the card wait, so the next ExecCheckCard
            // waits until this session is reset.
            state_.clientProcessingComplete = new TaskCompletionSource<bool>();
            state_.recordInsuranceComplete = null;
            state_.spEjectComplete = null;
            state_.needsFirstReg = false;
            state_.isExpiring = false;
            state_.insuranceId = string.Empty;
            state_.portrait = new byte[0];
            state_.requiresResetter = false;
            state_.pinRecordFlag = false;
            state_.waitVerificationNumberB = false;
            state_.pinB = string.Empty;
            state_.clearOcrPins();
            state_.DelayedErr = false;
            state_.CertificateExpired= false;
            state_.authType = AuthType.Card;
            state_.staffID = "";
            tabletTracking_.state = TabletState.WaitingForCustomer;

            await onClearWaiting_();

            // running_ is checked both before and after the card wait, which can last a long time.
            // A stop() during the wait still reaches onManagerComplete_.
            if ( !running_ )
            {
                onManagerComplete_();
                return;
            }

            Messaging_Enums.ErrorCode err = await apiRequest_.CheckCard( async ()=>{ await resetCheckCard(isErrorReset: false); } );

            if ( !running_ )
            {
                onManagerComplete_();
                return;
            }

            if ( err == Messaging_Enums.ErrorCode.Cancelled )
            {
                return;
            }
            
            // ErrorCode1001 is retried with an error reset, which sends no CardEject. Trace with
            // the limit of 2: the first and second 1001 bring the counter to 1 and then 0, and the
            // third falls to the error path below. Each retry nests one more awaited
            // resetCheckCard and ExecCheckCard.
            if((remainingCheckCardRetries_ > 0) && (err == Messaging_Enums.ErrorCode.ErrorCode1001))
            {
                //LOG
                Communications.Log.error( LogMessage.Default.OM020.Replace("{1}", Communications.Log.hexStr(err)), category: "PC" );
                remainingCheckCardRetries_ --;
                await resetCheckCard(isErrorReset: true);
                return;
            }

            // Other errors show a timed error, wait for the card to be removed, and then start a
            // normal reset that is not awaited.
            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                //LOG
                Communications.Log.error( LogMessage.Default.OM020.Replace("{1}", Communications.Log.hexStr(err)), category: "PC" );
                signalTimedError(err);
                await Task.Delay(100);
                await apiRequest_.RemoveCardCheck();
                Task.Run(  ()=>{ return resetCheckCard(isErrorReset: false);  } );
                return;
            }

            // From here until the next ExecCheckCard, isProcessing reports true, so
            // stopWhenPossible will not stop.
            processing_ = true;
            tabletTracking_.state = TabletState.ProcessingCustomer;
            ReaderLight.SetLight(LightCode.LightOn);

            //LOG
            Communications.Log.info( LogMessage.Default.OM019.Replace("{1}", Communications.Log.hexStr(err)), category: "PC" );

            remainingCheckCardRetries_ = cardRetryLimit_;
            // The response timeout runs from card acceptance until the tablet reports the auth
            // start or switches mode.
            tabletResponseTimeout_.start();

            // Only three modes start an authentication. For any other mode the card sits until a
            // reset.
            switch ( state_.mode )
            {
            case Mode.UNASSISTED_FULL:
                FaceOrPinAuth();
                break;
            case Mode.UNASSISTED_PIN_ONLY:
                PinOnlyAuth();
                break;
            case Mode.ASSISTED:
                await ManualAuth();
                break;
            }
        }

        /// <summary>
        /// Ends the current card session and starts the next. A normal reset tells the tablet
        /// CardEject and ends the card check after a one-second wait. An error reset skips both. It
        /// then waits for a pending insurance record, releases clientProcessingComplete, and awaits
        /// the next ExecCheckCard while the tablet is connected.
        /// </summary>
        public async Task resetCheckCard(bool isErrorReset = false)
        {
            //LOG
            Communications.Log.diag("ProcessingManager::resetCheckCard");

            await apiRequest_.cancel();
            ReaderLight.SetLight(LightCode.LightOff);

            if(!isErrorReset)
            {
                //LOG
                Communications.Log.info( LogMessage.Default.OM043, category: "PC" );
                messaging_.sendMessage(Messaging_Enums.MessageType.CardEject, null);
            }

            //expected to last longer, cold wait actual processing (windows events and driver interaction)
            await Task.Delay(1000);
            if(!isErrorReset)
            {
                apiRequest_.EndCheck();
            }

            //Wait complete
            if (state_.recordInsuranceComplete != null)
            {
                // Waiting here keeps the record call of this session from overlapping the next
                // card wait. ExecCheckCard sets this source to null.
                await state_.recordInsuranceComplete.Task;
            }

            if (state_.clientProcessingComplete !=null ){
                state_.clientProcessingComplete.TrySetResult(true);
            }

            // if tablet is not connected don't allow retry
            if(!tabletTracking_.tabletConnected()){
                return;
            }

            await Task.Run(async ()=>{ await ExecCheckCard();  } );
        }

        /// <summary>
        /// Smartphone version of resetCheckCard. It has no delay and no CardEject, and it releases
        /// smartphone waiters with false so SpEjectReturn stays silent. The next ExecCheckCard is
        /// started without being awaited.
        /// </summary>
        public async Task SpResetCheckCard()
        {
            await apiRequest_.cancel();
            apiRequest_.EndChcekSP();

            if(state_.spEjectComplete != null)
            {
                state_.spEjectComplete.TrySetResult(false);
            }

            if (state_.recordInsuranceComplete != null)
            {
                await state_.recordInsuranceComplete.Task;
            }

            if (state_.clientProcessingComplete !=null ){
                state_.clientProcessingComplete.TrySetResult(true);
            }

            // if tablet is not connected don't allow retry
            if(!tabletTracking_.tabletConnected()){
                return;
            }

            Task.Run(async ()=>{ await ExecCheckCard();  } );
        }

        /// <summary>
        /// Restores the full retry budget and resets without sending CardEject.
        /// </summary>
        public void onErrorCleared()
        {
            remainingCheckCardRetries_ = cardRetryLimit_;
            Task.Run(  ()=>{ return resetCheckCard(isErrorReset: true);  } );
        }

        /// <summary>
        /// The same name-and-id match as onSpRequest, with no message and no state change. A list
        /// error returns false.
        /// </summary>
        public bool PairReaderCheck()
        {
            Messaging_Enums.ErrorCode err = Messaging_Enums.ErrorCode.NoError;
            var BIOReaderDict = new Dictionary<string, string>();
            (err, BIOReaderDict) = apiRequest_.GetCardReaderList();
            if (err != Messaging_Enums.ErrorCode.NoError)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> reader in BIOReaderDict)
            {
                if (reader.Key == config_.pairReaderName && reader.Value == config_.pairReaderId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Must be called before any handler sends. releaseResources clears the reference again.
        /// </summary>
        public void updateResources( Communications.Messaging messaging )
        {
            messaging_ = messaging;
        }

        public void releaseResources()
        {
            messaging_ = null;
        }

        /// <summary>
        /// Calling it while running does nothing. Any ExecCheckCard still waiting on the old
        /// completion source is released with false. The field is set to null so the new
        /// ExecCheckCard does not wait.
        /// </summary>
        public void start()
        {
            Communications.Log.diag("ProcessingManager - start");

            if ( running_ )
            {
                return;
            }

            running_ = true;
            tabletTracking_.state = TabletState.Idle;
            modeUpdateTimer_.start();
            if (state_.clientProcessingComplete != null)
            {
                state_.clientProcessingComplete.TrySetResult(false);
            }
            state_.clientProcessingComplete = null;
            Task.Run( () => ExecCheckCard() );
        }

        /// <summary>
        /// Does not cancel an API call in progress. The card check is ended only when its callback
        /// is set. A pending ExecCheckCard finds running_ false after its wait and calls
        /// onManagerComplete_.
        /// </summary>
        public void stop()
        {
            Communications.Log.diag("ProcessingManager - stop");
            if (!running_)
            {
                return;
            }

            running_ = false;
            if (apiRequest_.checkCardCallbackSet == true)
            {
                apiRequest_.EndCheck();
            }
            apiRequest_.EndChcekSP();
            
            modeUpdateTimer_.stop();
        }
        
        /// <summary>
        /// Does nothing while a card session is being processed. processing_ clears only at the
        /// next ExecCheckCard, so a caller wanting a stop must call again later.
        /// </summary>
        public void stopWhenPossible()
        {
            if ( !isRunning() )
            {
                return;
            }
            if ( isProcessing() )
            {
                return;
            }

            stop();
        }

        public bool isRunning()
        {
            return running_;
        }

        public bool isProcessing()
        {
            return processing_;
        }
    }
}
