/*
 * Runs the PC side of the tablet startup handshake as a state machine whose `state` moves only
 * through `completeStep`. Tablet messages arrive through the public `on…` handlers. Each handler
 * awaits its own `TaskCompletionSource` gate, which `startNextState` opens with true when the
 * machine enters the matching waiting state, and which `resetSignals` completes with false to
 * cancel a pending handler. Send states build byte payloads from `config_` and push them through
 * `messaging_`, then call `completeStep` themselves, so consecutive send states run back to back
 * in one call. The required order is: constructor, `updateResources` to supply `messaging_`, then
 * `start`; `finishStartup` or `terminateStartup` hand control back through the constructor
 * callbacks.
 */
using Communications;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using Messaging_Enums;

namespace FaceCooperation
{
    /// <summary>
    /// Tablet States of the StartupManager
    /// </summary>
    public enum StartupState
    {
        /// <summary>
        /// Start and end state: `CompleteStartup` and `TerminatedError` both return here, as does a
        /// begin message rejected inside the reboot window. Declaration order differs from the
        /// transition order, which `completeStep` alone defines.
        /// </summary>
        Inactive = 0,
        /// <summary>
        /// Entered after a PC session id mismatch; `startNextState` then restarts messaging, asks
        /// the tablet to reinitialise and goes back to waiting for a begin message.
        /// </summary>
        ResetSessionHandshake,
        WaitingForTabletBegin,
        WaitingForTabletSessionConfirm,
        WaitingOnVersion,
        /// <summary>
        /// Only visited when `config_.tabletVersionInt` is at least 2000.
        /// </summary>
        SendPcVersion,
        SendTimeUpdate,
        WatingForTabletLog,
        WatingForSaffeLog,
        DeferToUpdateManager,
        WaitingForUpdateManagerComplete,
        WaitingForInitComplete,
        SendScreenConfiguraton,
        SendSaffeConfiguraton,
        /// <summary>
        /// Only visited when `config_.tabletVersionInt` is at least 3000, and it runs before
        /// `SendSaffeConfiguraton` despite its place in this list.
        /// </summary>
        SendSpSetting,
        SendTabletMode,
        SendTranslations,
        /// <summary>
        /// Only visited when `config_.displayTermsUpdate` is set at the time translations finish.
        /// </summary>
        SendTerms,
        WaitingOnTabletDone,
        TerminatedError,
        CompleteStartup,
    }

    /// <summary>
    /// Startup Manager
    /// </summary>
    public class StartupManager
    {
        /// <summary>
        /// Used only by `sendMode` for the synchronous mode inquiry.
        /// </summary>
        ApiRequest apiRequest_;
        /// <summary>
        /// Assigned by `updateResources` and cleared by `releaseResources`, not by the constructor;
        /// `start`, `resetSessionHandshake`, the begin handler and every send step dereference it,
        /// so it must be set before `start`.
        /// </summary>
        public Messaging messaging_;
        UiOrchestrator uiOrchestrator_;
        Config config_;
        TabletTracking tabletTracking_;
        ProcessingState processingState_;
        /// <summary>
        /// Stopped on `start` and on a session id mismatch, started by `deferToUpdateManager`, and
        /// asked for the display text while either update state is active.
        /// </summary>
        UpdateManager updateManager_;

        /// <summary>
        /// Invoked by `finishStartup` after `state` has already returned to `Inactive`.
        /// </summary>
        Action onManagerComplete_;
        /// <summary>
        /// Invoked by `terminateStartup` after `state` has already returned to `Inactive`.
        /// </summary>
        Action onFailureToComplete_;
        /// <summary>
        /// Called when a begin message arrives in any state other than `WaitingForTabletBegin`; the
        /// handler still awaits the begin gate and requires that state afterwards, so it proceeds
        /// only once the machine is back there.
        /// </summary>
        Action onResetStateMachineToStartup_;

        /// <summary>
        /// Tablet state
        /// </summary>
        private StartupState state_;

        /// <summary>
        /// Set by `start` and cleared by `stop`; most handlers drop messages while it is false.
        /// `onTabletBeginStartup` and `onTabletSetupComplete` do not check it, and `start` returns
        /// early if it is already true.
        /// </summary>
        bool running = false;

        // signaling
        TaskCompletionSource<bool> readyForUpdateManagerComplete    = new TaskCompletionSource<bool>();
        /// <summary>
        /// One gate per waiting state, this field and its neighbours. A completed Task stays
        /// completed, so once a gate opens, later messages of that kind pass it until
        /// `resetSignals` replaces it. For that reason every handler rechecks `state` after its
        /// await.
        /// </summary>
        TaskCompletionSource<bool> readyForSaffeLog                 = new TaskCompletionSource<bool>();
        TaskCompletionSource<bool> readyForTabletLog                = new TaskCompletionSource<bool>();
        TaskCompletionSource<bool> readyForTabletVersion            = new TaskCompletionSource<bool>();
        TaskCompletionSource<bool> readyForInitComplete             = new TaskCompletionSource<bool>();
        TaskCompletionSource<bool> readyForSessionConfirm           = new TaskCompletionSource<bool>();
        TaskCompletionSource<bool> readyForBegin                    = new TaskCompletionSource<bool>();

        /// <summary>
        /// Deadline in `messaging_.nowMillisec()` units before which a begin message makes the PC
        /// request a tablet reboot instead of continuing. `start` in `RebootTablet` mode sets it to
        /// now plus 6000. Example: a start at 10000 gives 16000; a begin at 12500 gives a delta of
        /// -3500 and triggers the reboot request, while a begin at 16200 gives 200 and continues.
        /// `resetSignals` does not clear it.
        /// </summary>
        double tabletRebootWindow_                                  = 0.0f;
        /// <summary>
        /// Copied from the tablet's begin message and echoed back, together with the random PC id
        /// below, in `StartupPcIsReady`; `onSessionConfirm` compares both, and `resetSignals` sets
        /// both to 0.
        /// </summary>
        int tabletSessionId_                                        = 0;
        int pcSessionId_                                            = 0;

        /// <summary>
        /// Returns Machine State Description
        /// </summary>
        public string GetDescription()
        {
            // Returns a fixed display label for most states. Both update states delegate to
            // `updateManager_`. `ResetSessionHandshake`, `SendPcVersion`, `SendTimeUpdate` and
            // `SendSpSetting` have no case and fall through to the enum name.
            switch (state_)
            {
                case StartupState.Inactive: return "未接続";
                case StartupState.WaitingForTabletBegin: return "EXC-9000起動待ち";
                case StartupState.WaitingForTabletSessionConfirm: return "EXC-9000起動待ち";
                case StartupState.WaitingOnVersion: return "EXC-9000バージョンの取得";
                case StartupState.WatingForTabletLog: return "ログ受信中";
                case StartupState.WatingForSaffeLog: return "ログ受信中";
                case StartupState.DeferToUpdateManager:
                case StartupState.WaitingForUpdateManagerComplete: return updateManager_.GetDescription();
                case StartupState.WaitingForInitComplete: return "EXC-9000初期化待ち";
                case StartupState.SendScreenConfiguraton: return "設定情報の送信";
                case StartupState.SendSaffeConfiguraton: return "顔認証エンジンの設定送信";
                case StartupState.SendTabletMode: return "モードの送信";
                case StartupState.SendTranslations: return "メッセージ情報1の送信";
                case StartupState.SendTerms: return "メッセージ情報2の送信";
                case StartupState.WaitingOnTabletDone: return "EXC-9000の初期化完了待ち";
                case StartupState.TerminatedError: return "初期化エラー";
                case StartupState.CompleteStartup: return "初期化完了";
            }
            return state_.ToString();
        }

        /// <summary>
        /// Set Machine State
        /// </summary>
        public StartupState state
        {
            get { return state_; }
            // Every transition in `completeStep` goes through this setter, so each step logs and
            // refreshes the UI; `uiOrchestrator_` must therefore be non-null before any state
            // change.
            set
            {
                state_ = value;
                Log.diag("StartupState updated:" + state_);
                uiOrchestrator_.updateUI();
            }
        }

        /// <summary>
        /// Reached from `startNextState` after a mismatch. At that point `resetSignals` has already
        /// installed fresh gates, so the `completeStep` call here moves to `WaitingForTabletBegin`
        /// and opens the new begin gate.
        /// </summary>
        public void resetSessionHandshake()
        {
            messaging_.restart();
            messaging_.sendMessage(MessageType.TabletReinitRequested);
            completeStep(StartupState.ResetSessionHandshake, true);
        }

        // Event receiver functions
        public async Task onTabletBeginStartup(int tabletSessionId)
        {
            // Handles the tablet's begin message: forces a restart if the machine isn't waiting
            // for one, waits for the begin gate, applies the reboot window, then replies with both
            // session ids and advances to waiting for the session confirmation.
            Log.diag("DEBUG onTabletBeginStartup");

            // Any other state, including the middle of a running sequence, triggers the reset
            // callback before the await below.
            if (state != StartupState.WaitingForTabletBegin)
            {
                Log.diag("Startup - forcing restart");
                onResetStateMachineToStartup_();
            }

            Log.diag("Startup - recv - TabletBeginStartup - T:" + tabletSessionId);
            // A false result means `resetSignals` cancelled this wait, for example through `stop`.
            if (!await readyForBegin.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            // The gate may have been opened by an earlier entry while the machine has since moved
            // on, so the state is checked again.
            if (state != StartupState.WaitingForTabletBegin)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }

            double now = messaging_.nowMillisec();
            Log.diag("Startup - tablet reboot window - now:" + now + " until:" + tabletRebootWindow_ + " delta:" + (now - tabletRebootWindow_));
            // A negative delta means the message arrived before the window ended. The failure path
            // sends the machine to `Inactive`, where `startNextState` does nothing, so the next
            // begin message goes through the forced-restart branch above.
            if (now - tabletRebootWindow_ < 0.0)
            {
                Log.diag("Startup - within restart window.. restarting tablet");
                messaging_.sendMessage(MessageType.TabletRebootRequested);
                completeStep(StartupState.WaitingForTabletBegin, false);
                return;
            }

            tabletTracking_.state = TabletState.Startup;

            tabletSessionId_ = tabletSessionId;

            Random rand = new Random();
            // Each begin creates a new PC id; `Random.Next` returns a non-negative int.
            pcSessionId_ = rand.Next();
            // The payload is 8 bytes: the tablet id followed by the PC id, each as 4 bytes in
            // `BitConverter` byte order. Example: T=5 and P=123 give the bytes of 5 then the bytes
            // of 123.
            Byte[] sessionIdSend = BitConverter.GetBytes(tabletSessionId_).Concat(BitConverter.GetBytes(pcSessionId_)).ToArray();
            Log.diag("Startup - send - StartupPcIsReady - T:" + tabletSessionId_ + " P:" + pcSessionId_);
            messaging_.sendMessage(MessageType.StartupPcIsReady, sessionIdSend);

            // Moves to `WaitingForTabletSessionConfirm` and opens its gate, releasing any
            // `onSessionConfirm` already waiting.
            completeStep(StartupState.WaitingForTabletBegin);
        }

        /// <summary>
        /// The PC id sent by the tablet is only logged; the call is handled as a fresh begin, so a
        /// new PC id is generated and sent again.
        /// </summary>
        public async Task onResendTabletBegin(int tabletSessionId, int pcSessionId)
        {
            Log.diag("DEBUG onResendTabletBegin");
            Log.diag("Startup - recv - ResendTabletBegin - T:" + tabletSessionId + " P:" + pcSessionId);
            await onTabletBeginStartup(tabletSessionId);
        }

        /// <summary>
        /// Checks that the tablet echoes both session ids. A stale tablet id is ignored; a matching
        /// tablet id with a different PC id restarts the handshake.
        /// </summary>
        public async Task onSessionConfirm(int tabletSessionId, int pcSessionId)
        {
            Log.diag("DEBUG onSessionConfirm");
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }

            Log.diag("Startup - recv - SessionConfirm - T:" + tabletSessionId + " P:" + pcSessionId);
            if (!await readyForSessionConfirm.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            if (state != StartupState.WaitingForTabletSessionConfirm)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }

            // An old tablet id means the message belongs to an earlier session; it is dropped
            // without any state change, so the machine keeps waiting.
            if (tabletSessionId != tabletSessionId_)
            {
                Log.diag("Startup - Ignoring out of Tablet session ids message - T:" + tabletSessionId_ + " <-> " + tabletSessionId);
                return; // out of session old message
            }
            else if (pcSessionId_ != pcSessionId)
            {
                // The update manager is stopped and every gate is cancelled and replaced before
                // the failure transition, so the `ResetSessionHandshake` step that follows starts
                // with closed gates and ids of 0. `running` stays true.
                Log.diag("Startup - Mismatching session ids - T:" + tabletSessionId_ + " <-> " + tabletSessionId + " P:" + pcSessionId_ + " <-> " + pcSessionId);

                updateManager_.stop();
                resetSignals();
                completeStep(StartupState.WaitingForTabletSessionConfirm, false);
                return;  // ids do not match stop sequance and then force reset
            }
            Log.diag("Startup - Good session ids");

            completeStep(StartupState.WaitingForTabletSessionConfirm);
        }

        /// <summary>
        /// Parses the tablet's exe and OS version strings, stores them together with the PC's own
        /// versions in `config_`, then advances. A malformed payload is dropped and the machine
        /// stays in `WaitingOnVersion`.
        /// </summary>
        public async Task onTabletVersion(byte[] recData)
        {
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }
            if (!await readyForTabletVersion.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            if (state != StartupState.WaitingOnVersion)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }

            Log.diag("Startup - Good session ids");

            // The smallest valid payload holds two 4-byte length fields and two empty strings.
            if (recData == null || recData.Length < 8)
            {
                Log.diag("Startup - Malformed tablet version message");
                return;
            }

            // Layout: an int32 exe length at offset 0, exe bytes from offset 4, an int32 OS length
            // at 4+exeLen, and OS bytes from 8+exeLen. Limiting exeLen to Length-8 keeps the
            // second length field inside the buffer.
            int tabletExeVersionLength = BitConverter.ToInt32(recData, 0);
            if (tabletExeVersionLength < 0 || tabletExeVersionLength > recData.Length - 8)
            {
                Log.diag("Startup - Malformed tablet version message - exe version length:" + tabletExeVersionLength);
                return;
            }

            int tabletOsVersionLength = BitConverter.ToInt32(recData, 4 + tabletExeVersionLength);
            // This bound keeps the OS bytes inside the buffer. Example: with Length 20 and exeLen
            // 5, the OS length field sits at bytes 9–12, the text starts at 13, and osLen may be
            // at most 7. Any trailing bytes are ignored.
            if (tabletOsVersionLength < 0 || tabletOsVersionLength > recData.Length - 8 - tabletExeVersionLength)
            {
                Log.diag("Startup - Malformed tablet version message - os version length:" + tabletOsVersionLength);
                return;
            }

            byte[] tabletExeVersionChars = new byte[tabletExeVersionLength];
            byte[] tabletOsVersionChars = new byte[tabletOsVersionLength];

            Buffer.BlockCopy(recData, 4, tabletExeVersionChars, 0, tabletExeVersionLength);
            Buffer.BlockCopy(recData, 8 + tabletExeVersionLength, tabletOsVersionChars, 0, tabletOsVersionLength);

            var strTabletExeVersion = Encoding.UTF8.GetString(tabletExeVersionChars);
            var strTabletOsVersion = Encoding.UTF8.GetString(tabletOsVersionChars);

            // Both strings are decoded as UTF-8; the PC versions are read from `config_` and
            // written back alongside them.
            config_.WriteTabletExeVersion(strTabletExeVersion);
            config_.WriteTabletOsVersion(strTabletOsVersion);

            var strPcExeVersion = config_.getPcExeVersion();
            var strPcOsVersion = config_.getPcOsVersion();

            config_.WritePcExeVersion(strPcExeVersion);
            config_.WritePcOsVersion(strPcOsVersion);

            completeStep(StartupState.WaitingOnVersion);
        }

        /// <summary>
        /// Sends the PC exe version as a 4-byte uint made by removing the dots and parsing the
        /// rest. For example, "20.01" becomes 2001. Text that isn't digits after the dots are
        /// removed makes `uint.Parse` throw, and the step doesn't complete.
        /// </summary>
        void sendPcVersion()
        {
            if (state != StartupState.SendPcVersion)
            {
                return;
            }
            Byte[] nPcExeVersion = BitConverter.GetBytes(uint.Parse(config_.getPcExeVersion().Replace(".", "")));
            messaging_.sendMessage(MessageType.StartupSendPcVerion, nPcExeVersion);

            completeStep(StartupState.SendPcVersion);
        }

        void sendTimeUpdate()
        {
            if (state != StartupState.SendTimeUpdate)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            // `ToBinary` packs the local time's ticks and its `DateTimeKind` into 8 bytes, which
            // `DateTime.FromBinary` turns back into the same value.
            Byte[] timeData = BitConverter.GetBytes(DateTime.Now.ToBinary());
            messaging_.sendMessage(MessageType.StartupSetTime, timeData);
            completeStep(StartupState.SendTimeUpdate);
        }

        /// <summary>
        /// Sends a flag word followed by four timeouts in a fixed order. Offsets are built from
        /// each part's length, because each width follows the type of the config property.
        /// </summary>
        void sendSpSetting()
        {
            if (state != StartupState.SendSpSetting)
            {
                return;
            }

            // Bit 0 is the peep grids and bit 1 is PIN randomising; both set gives 3. The sum is
            // an int, so this part is 4 bytes.
            Byte[] staffConfigBool = BitConverter.GetBytes(
                    (config_.staffPeepGrids        ? 1 : 0) +
                    (config_.staffPinRandomize     ? 2 : 0));

            Byte[] smartPhoneRemoveConfig = BitConverter.GetBytes(
                    config_.smartPhoneRemovalTimeout);

            Byte[] smartPhoneTimeoutConfig = BitConverter.GetBytes(
                    config_.smartPhoneTimeout);

            Byte[] staffTimeoutConfig = BitConverter.GetBytes(
                    config_.staffPinTimeOut);

            Byte[] smartPhoneCompleteConfig = BitConverter.GetBytes(
                    config_.smartPhoneCompleteTimeout);

            Byte[] SpSetting = new byte[staffConfigBool.Length +
                                        smartPhoneRemoveConfig.Length +
                                        smartPhoneTimeoutConfig.Length +
                                        staffTimeoutConfig.Length +
                                        smartPhoneCompleteConfig.Length];
            Buffer.BlockCopy(staffConfigBool,               0, SpSetting, 0, staffConfigBool.Length);
            Buffer.BlockCopy(smartPhoneRemoveConfig,        0, SpSetting, staffConfigBool.Length, smartPhoneRemoveConfig.Length);
            Buffer.BlockCopy(smartPhoneTimeoutConfig,       0, SpSetting, staffConfigBool.Length + smartPhoneRemoveConfig.Length, smartPhoneTimeoutConfig.Length);
            Buffer.BlockCopy(staffTimeoutConfig,            0, SpSetting, staffConfigBool.Length + smartPhoneRemoveConfig.Length + smartPhoneTimeoutConfig.Length, staffTimeoutConfig.Length);
            Buffer.BlockCopy(smartPhoneCompleteConfig,      0, SpSetting, staffConfigBool.Length + smartPhoneRemoveConfig.Length + smartPhoneTimeoutConfig.Length + staffTimeoutConfig.Length, smartPhoneCompleteConfig.Length);
            messaging_.sendMessage(MessageType.StartupSendSpSetting, SpSetting);

            completeStep(StartupState.SendSpSetting);
        }

        /// <summary>
        /// `completeStep` runs first, which moves to `WaitingForUpdateManagerComplete` and opens
        /// its gate before the update manager starts. A completion callback that fires at once
        /// therefore still passes the gate.
        /// </summary>
        void deferToUpdateManager()
        {
            completeStep(StartupState.DeferToUpdateManager);

            // The callback re-enters `onUpdateManagerComplete`, which advances to
            // `WaitingForInitComplete`.
            updateManager_.start(async () => { await onUpdateManagerComplete(); }, false, PreferedEnding.Restart);
        }

        public async Task onUpdateManagerComplete()
        {
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }
            if (readyForUpdateManagerComplete == null)
            {
                Log.diag("Unexpected message :" + state + " - not ready!");
                return;
            }
            if (!await readyForUpdateManagerComplete.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            completeStep(StartupState.WaitingForUpdateManagerComplete);
        }

        /// <summary>
        /// Appends the received text to a daily file under `config_.tabletLogPath`, named after
        /// logName plus the eight-digit local date, for example `SaffeLog_` followed by the date
        /// and `.txt`. For `SaffeLog` it may then stage authorization and state files or recovery
        /// files for the tablet. Errors are logged or swallowed and never stop the caller's step.
        /// </summary>
        private void recordLog(string logName, byte[] logData)
        {
            if (logData == null || logData.Length == 0)
                return;

            // If opening or writing the file fails before decoding, `logStr` stays empty, so every
            // text check below fails and only the update-file condition can still apply.
            string logStr = "";

            try
            {
                DateTime dt = DateTime.Now;
                string filedate = dt.ToString("yyyyMMdd") + ".txt";
                StreamWriter writer = new StreamWriter(config_.tabletLogPath + "\\" + logName + "_" + filedate, true, Encoding.UTF8);
                logStr = Encoding.UTF8.GetString(logData);
                writer.WriteLine(logStr);
                writer.Close();
            }
            catch (System.IO.FileNotFoundException)
            {
                Log.info("(Initialize) " + logName + " not Found");
            }
            catch (Exception e)
            {
                Log.error("(Initialize) Record log Exception: " + e.Message);
            }

            // 8*or9* error
            try
            {
                // Staging runs on either of two conditions. The first is that update files are
                // waiting and the tablet is below version 1300. The second is that the log reports
                // "no auth file" without "DataLoader::loadData" and the tablet is at version 1300
                // or above.
                if (logName == "SaffeLog")
                {
                    bool updateFileExits = Directory.EnumerateFileSystemEntries(config_.uwpUpdateFilePath).Any();
                    string dataStatePath = @".\Data\State\";
                    if ((updateFileExits && config_.tabletVersionInt < 1300) ||
                        (logStr.Contains("no auth file") && !logStr.Contains("DataLoader::loadData") && config_.tabletVersionInt >= 1300))
                    {
                        if (!Directory.Exists(config_.stateSendFilePath))
                        {
                            Directory.CreateDirectory(config_.stateSendFilePath);
                        }

                        // Each of the two identifier pairs maps to the first identifier of its
                        // pair. That identifier names a folder under `Data\State` whose
                        // `authorization.json` and `state.data` are copied over any existing
                        // copies in `stateSendFilePath`. A log with no match copies nothing.
                        string targetSerial = "";
                        if (logStr.Contains("815671BF-9EAF-ADB8-1C7F-1C232661215B") ||
                            logStr.Contains("841BE111-7136-E7D9-19B9-A76D83F944D3"))
                        {
                            targetSerial = "815671BF-9EAF-ADB8-1C7F-1C232661215B";
                            Log.info("(Initialize) Received Serial: 8*");
                        }
                        else if (logStr.Contains("97CA0E75-714F-CD63-87D6-75D4E11185E6") ||
                                 logStr.Contains("97DA8102-42E1-FADE-15B0-9138CB1B8EF4"))
                        {
                            targetSerial = "97CA0E75-714F-CD63-87D6-75D4E11185E6";
                            Log.info("(Initialize) Received Serial: 9*");
                        }

                        if (targetSerial != "")
                        {
                            File.Copy(dataStatePath + targetSerial + @"\" + "authorization.json", config_.stateSendFilePath + @"\" + "authorization.json", true);
                            File.Copy(dataStatePath + targetSerial + @"\" + "state.data", config_.stateSendFilePath + @"\" + "state.data", true);
                        }

                        // No auth file firmWare.bat
                        if (logStr.Contains("no auth file") && config_.tabletVersionInt >= 1300)
                        {
                            // Marks an update as needed, creates an empty `Recovery` marker file
                            // and copies the reboot batch file into `bathUpdateFilePath`. Any
                            // exception in this block is swallowed by the empty catch below.
                            config_.updataNecessary = true;
                            File.Create(config_.bathUpdateFilePath + "\\" + "Recovery").Close();
                            File.Copy(@".\Data\Appx\batch\" + "app_update_reboot.bat", config_.bathUpdateFilePath + @"\" + "app_update_reboot.bat", true);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the tablet log and moves on to waiting for the face engine log. It advances even
        /// when the write failed, because `recordLog` catches its own errors.
        /// </summary>
        public async Task onRecordTabletLog(byte[] logData)
        {
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }
            if (!await readyForTabletLog.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            if (state != StartupState.WatingForTabletLog)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            recordLog("TabletLog", logData);
            Log.info("(Initialize) Tablet log reception");

            completeStep(StartupState.WatingForTabletLog);
        }

        /// <summary>
        /// Saves the face engine log, which may stage recovery files, then advances to
        /// `DeferToUpdateManager`, so the update manager starts right after this.
        /// </summary>
        public async Task onRecordSaffeLog(byte[] logData)
        {
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }
            if (!await readyForSaffeLog.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            await Task.Delay(200); // update seem to get timed out by this..
            // Checked after the delay, so a `stop` or reset during those 200 ms drops the log
            // without writing it.
            if (state != StartupState.WatingForSaffeLog)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            recordLog("SaffeLog", logData);
            Log.info("(Initialize) Saffe log reception");
            completeStep(StartupState.WatingForSaffeLog);
        }

        /// <summary>
        /// Advancing from here runs the whole send chain synchronously inside this call: screen
        /// configuration, optional SP settings, face engine settings, translations, optional terms
        /// and mode. It stops at `WaitingOnTabletDone`.
        /// </summary>
        public async Task onTabletInitFinished()
        {
            if (!running)
            {
                Log.diag("Unexpected startup state:" + state + " - Not running!");
                return;
            }
            if (!await readyForInitComplete.Task)
            {
                Log.diag("Unexpected message :" + state + " - Sequance canceled!");
                return;
            }
            if (state != StartupState.WaitingForInitComplete)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            completeStep(StartupState.WaitingForInitComplete);
        }

        void sendScreenConfiguraton()
        {
            if (state != StartupState.SendScreenConfiguraton)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }

            // Forcing this flag for tablet version 1500 and above makes `completeStep` route
            // through `SendTerms` after translations.
            if (config_.tabletVersionInt >= 1500)
            {
                config_.displayTermsUpdate = true;
            }

            // Changes `config_` itself, so the cleared flag persists beyond this message.
            if (config_.displaySPUsageFlg && config_.pairReaderName == "")
            {
                Log.info("(Initialize) PairReader Not Set / Change SPUsageFlg to false");
                config_.displaySPUsageFlg = false;
            }

            // Each setting takes one bit, from 1 at bit 0 to 8192 at bit 13. Example: PIN
            // randomising, terms update and SP usage give 1+1024+4096 = 5121, sent as 4 bytes.
            int screenConfig = (
                    (config_.randomizePinNumbers               ? 1 : 0) +
                    (config_.usePeepPreventionGrids            ? 2 : 0) +
                    (config_.displayDiagnosisConsent           ? 4 : 0) +
                    (config_.displayDiseasesConsent            ? 8 : 0) +
                    (config_.displayMedicalRecordsConsent      ? 16 : 0) +
                    (config_.displayPharmaceuticalConsent      ? 32 : 0) +
                    (config_.displaySurgeryConsent             ? 64 : 0) +
                    (config_.displayPrescriptionIssuing        ? 128 : 0) +
                    (config_.displayPrescriptionProcessing     ? 256 : 0) +
                    (config_.displayPointCodeDispensing        ? 512 : 0) +
                    (config_.displayTermsUpdate                ? 1024 : 0) +
                    (config_.displayCISUsageFlg                ? 2048 : 0) +
                    (config_.displaySPUsageFlg                 ? 4096 : 0) +
                    (config_.displayPasscodeSetFlg             ? 8192 : 0));

            messaging_.sendMessage(MessageType.StartupScreenConfiguration, BitConverter.GetBytes(screenConfig));
            completeStep(StartupState.SendScreenConfiguraton);
        }

        void sendSaffeConfiguraton()
        {
            if (state != StartupState.SendSaffeConfiguraton)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            // Three values are concatenated in this order; each width comes from the config
            // property's type.
            Byte[] facialRecogAccuracy = BitConverter.GetBytes(config_.facialRecogAccuracy);
            Byte[] facialRecogMaskAccuracy = BitConverter.GetBytes(config_.facialRecogMaskAccuracy);
            Byte[] facialRecogRetries = BitConverter.GetBytes(config_.facialRecogRetries);

            Byte[] combinedData = new byte[facialRecogAccuracy.Length + facialRecogMaskAccuracy.Length + facialRecogRetries.Length];
            Buffer.BlockCopy(facialRecogAccuracy, 0, combinedData, 0, facialRecogAccuracy.Length);
            Buffer.BlockCopy(facialRecogMaskAccuracy, 0, combinedData, facialRecogAccuracy.Length, facialRecogMaskAccuracy.Length);
            Buffer.BlockCopy(facialRecogRetries, 0, combinedData, facialRecogAccuracy.Length + facialRecogMaskAccuracy.Length, facialRecogRetries.Length);

            messaging_.sendMessage(MessageType.StartupSaffeConfiguration, combinedData);

            completeStep(StartupState.SendSaffeConfiguraton);
        }

        void sendMode()
        {
            if (state != StartupState.SendTabletMode)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            Log.info(LogMessage.Default.OM001.
                    Replace("{1}", "ModeInquiry").
                    Replace("{2}", "readerName: " + config_.readerName));

            // A synchronous call: the send chain, and with it `onTabletInitFinished`, waits here
            // for the response.
            var (responseData_ErrCode, responseData_mode) = apiRequest_.ModeInquiry();


            // On an error code the UI shows it, and the mode is neither stored nor sent to the
            // tablet.
            if (responseData_ErrCode != Messaging_Enums.ErrorCode.ErrorCode_0000_NoError)
            {
                uiOrchestrator_.displayError(responseData_ErrCode);
                completeStep(StartupState.SendTabletMode, false);
                return;
            }

            Log.info(LogMessage.Default.OM017.
                    Replace("{1}", Log.hexStr(responseData_ErrCode)).
                    Replace("{2}", string.Format("{0}", responseData_mode)));

            // The mode is stored for later processing and shown on the UI, then sent to the tablet
            // as a 4-byte uint.
            processingState_.mode = responseData_mode;
            uiOrchestrator_.UpdateModeSetLabel();



            Byte[] modeData = BitConverter.GetBytes((uint)responseData_mode);
            messaging_.sendMessage(MessageType.SetMode, modeData);

            completeStep(StartupState.SendTabletMode);
        }


        void sendTranslatations()
        {
            if (state != StartupState.SendTranslations)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            Log.info(LogMessage.Default.OM016);
            // Reads the whole translation resource into one message. There is no catch here, so a
            // missing file throws out of the running send chain.
            var file = new System.IO.FileStream(Config.translationResourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Byte[] buffer = new byte[file.Length];
            file.Read(buffer, 0, buffer.Length);
            file.Close();
            messaging_.sendMessage(MessageType.StartupTranslations, buffer);

            completeStep(StartupState.SendTranslations);
        }

        /// <summary>
        /// Sends the terms resource. If it can't be read, it sends the 2502 error code as 4 bytes
        /// instead, and advances in both cases.
        /// </summary>
        void sendTerms()
        {
            if (state != StartupState.SendTerms)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            Log.info(LogMessage.Default.OM073);
            try
            {
                var file = new System.IO.FileStream(Config.termsResourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                Byte[] buffer = new byte[file.Length];
                file.Read(buffer, 0, buffer.Length);
                file.Close();
                messaging_.sendMessage(MessageType.StartupTerms, buffer);
            }
            catch (Exception ex)
            {
                Log.error(string.Format("(Initialize)Terms Message Data Exception: {0}", ex));
                messaging_.sendMessage(MessageType.StartupTerms, BitConverter.GetBytes((uint)Messaging_Enums.ErrorCode.ErrorCode_2502_MessageMasterFileNotFound));
            }

            completeStep(StartupState.SendTerms);
        }

        /// <summary>
        /// No `running` check and no gate; it acts only in `WaitingOnTabletDone` and advances to
        /// `CompleteStartup`, which runs `finishStartup` at once.
        /// </summary>
        public void onTabletSetupComplete()
        {
            if (state != StartupState.WaitingOnTabletDone)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            completeStep(StartupState.WaitingOnTabletDone);
        }

        void terminateStartup()
        {
            if (state != StartupState.TerminatedError)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            // The UI is re-enabled and the state is already `Inactive` when the failure callback
            // runs.
            uiOrchestrator_.enableUI();
            completeStep(StartupState.TerminatedError);
            onFailureToComplete_();
        }

        void finishStartup()
        {
            if (state != StartupState.CompleteStartup)
            {
                Log.diag("Unexpected startup state:" + state);
                return;
            }
            // The UI is re-enabled and the state is already `Inactive` when the completion
            // callback runs.
            uiOrchestrator_.enableUI();
            completeStep(StartupState.CompleteStartup);
            onManagerComplete_();
        }

        /// <summary>
        /// Step co-routine for Machine States
        /// </summary>
        private void completeStep(StartupState completedState, bool successful = true)
        {
            // completedState is the step the caller has just finished, not necessarily the current
            // state. The successful flag changes the outcome only for the begin and
            // session-confirm steps. Example for a version 3000 tablet with terms enabled: init
            // complete, then screen, SP settings, face engine, translations, terms, mode, then
            // waiting for the tablet.
            switch (completedState)
            {
                case StartupState.ResetSessionHandshake:
                    state = StartupState.WaitingForTabletBegin;
                    break;
                case StartupState.WaitingForTabletBegin:
                    if (successful)
                    {
                        state = StartupState.WaitingForTabletSessionConfirm;
                    }
                    else
                    {
                        state = StartupState.Inactive;
                    }
                    break;
                case StartupState.WaitingForTabletSessionConfirm:
                    if (successful)
                    {
                        state = StartupState.WaitingOnVersion;
                    }
                    else
                    {
                        state = StartupState.ResetSessionHandshake;
                    }
                    break;

                case StartupState.WaitingOnVersion:
                    // At version 2000 and above the PC version is sent before the time update;
                    // below it, the time update follows the version message directly.
                    if (config_.tabletVersionInt >= 2000) // 20.00 PC Version control
                    {
                        state = StartupState.SendPcVersion;
                    }
                    else
                    {
                        state = StartupState.SendTimeUpdate;
                    }
                    break;
                case StartupState.SendPcVersion:
                    state = StartupState.SendTimeUpdate;
                    break;
                case StartupState.SendTimeUpdate:
                    state = StartupState.WatingForTabletLog;
                    break;
                case StartupState.WatingForTabletLog:
                    state = StartupState.WatingForSaffeLog;
                    break;
                case StartupState.WatingForSaffeLog:
                    state = StartupState.DeferToUpdateManager;
                    break;
                case StartupState.DeferToUpdateManager:
                    state = StartupState.WaitingForUpdateManagerComplete;
                    break;
                case StartupState.WaitingForUpdateManagerComplete:
                    state = StartupState.WaitingForInitComplete;
                    break;

                case StartupState.WaitingForInitComplete:
                    state = StartupState.SendScreenConfiguraton;
                    break;

                case StartupState.SendScreenConfiguraton:
                    // The SP settings step applies only to tablets at version 3000 and above.
                    if (config_.tabletVersionInt >= 3000)
                    {
                        state = StartupState.SendSpSetting;
                    }
                    else
                    {
                        state = StartupState.SendSaffeConfiguraton;
                    }
                    break;
                case StartupState.SendSpSetting:
                    state = StartupState.SendSaffeConfiguraton;
                    break;
                case StartupState.SendSaffeConfiguraton:
                    state = StartupState.SendTranslations;
                    break;

                case StartupState.SendTranslations:
                    if (config_.displayTermsUpdate)
                    {
                        state = StartupState.SendTerms;
                    }
                    else
                    {
                        state = StartupState.SendTabletMode;
                    }
                    break;
                case StartupState.SendTerms:
                    state = StartupState.SendTabletMode;
                    break;
                case StartupState.SendTabletMode:
                    state = StartupState.WaitingOnTabletDone;
                    break;
                case StartupState.WaitingOnTabletDone:
                    state = StartupState.CompleteStartup;
                    break;
                case StartupState.TerminatedError:
                    state = StartupState.Inactive;
                    break;
                case StartupState.CompleteStartup:
                    state = StartupState.Inactive;
                    break;
            }
            // Called after every transition. Send steps call `completeStep` again themselves, so a
            // run of send states nests in one call stack until a waiting state is reached.
            startNextState();
        }


        private void startNextState()
        {
            // `Inactive` has no case, so a sequence that ends or is rejected does nothing more
            // until `start` or a new begin message.
            switch (state)
            {
                case StartupState.ResetSessionHandshake:
                    resetSessionHandshake();
                    break;

                case StartupState.WaitingForTabletBegin:
                    // `TrySetResult` keeps a second entry into a state with an already-opened gate
                    // from throwing.
                    readyForBegin.TrySetResult(true);
                    break;

                case StartupState.WaitingForTabletSessionConfirm:
                    readyForSessionConfirm.TrySetResult(true);
                    break;


                case StartupState.WaitingOnVersion:
                    readyForTabletVersion.TrySetResult(true);
                    break;

                case StartupState.SendPcVersion:
                    sendPcVersion();
                    break;

                case StartupState.SendTimeUpdate:
                    sendTimeUpdate();
                    break;

                case StartupState.WatingForTabletLog:
                    readyForTabletLog.TrySetResult(true);
                    break;

                case StartupState.WatingForSaffeLog:
                    readyForSaffeLog.TrySetResult(true);
                    break;

                case StartupState.DeferToUpdateManager:
                    deferToUpdateManager();
                    break;

                case StartupState.WaitingForUpdateManagerComplete:
                    readyForUpdateManagerComplete.TrySetResult(true);
                    break;

                case StartupState.WaitingForInitComplete:
                    readyForInitComplete.TrySetResult(true);
                    break;

                case StartupState.SendScreenConfiguraton:
                    sendScreenConfiguraton();
                    break;

                case StartupState.SendSaffeConfiguraton:
                    sendSaffeConfiguraton();
                    break;
                case StartupState.SendSpSetting:
                    sendSpSetting();
                    break;

                case StartupState.SendTabletMode:
                    sendMode();
                    break;

                case StartupState.SendTranslations:
                    sendTranslatations();
                    break;

                case StartupState.SendTerms:
                    sendTerms();
                    break;

                case StartupState.WaitingOnTabletDone:
                    // do nothing as we are waiting for next notification
                    break;

                case StartupState.TerminatedError:
                    terminateStartup();
                    break;

                case StartupState.CompleteStartup:
                    finishStartup();
                    break;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public StartupManager(  Config config, ApiRequest apiRequest, UiOrchestrator uiOrchestrator, TabletTracking tabletTracking,
                                ProcessingState processingState,
                                UpdateManager updateManager, Action onManagerComplete, Action onFailureToComplete, Action onResetStateMachineToStartup)
        {
            // `messaging_` isn't taken here; `updateResources` has to supply it before `start`.
            config_                             = config;
            apiRequest_                         = apiRequest;
            uiOrchestrator_                     = uiOrchestrator;
            tabletTracking_                     = tabletTracking;

            processingState_                    = processingState;

            updateManager_                      = updateManager;

            onManagerComplete_                  = onManagerComplete;
            onFailureToComplete_                = onFailureToComplete;
            onResetStateMachineToStartup_       = onResetStateMachineToStartup;
        }

        public void updateResources(Messaging messaging)
        {
            messaging_              = messaging;
        }

        /// <summary>
        /// After this, `start` or any send step would dereference a null `messaging_` until
        /// `updateResources` is called again.
        /// </summary>
        public void releaseResources()
        {
            messaging_              = null;
        }

        public void reset(StartupMode startingMode)
        {
            // `stop` comes first because `start` returns early while `running` is still true.
            stop();
            start(startingMode);
        }

        public void resetSignals()
        {
            // Completing the old gates with false first resumes any handler still awaiting them,
            // and that handler then logs the cancellation and returns. Replacing the gates before
            // this would leave those handlers waiting forever.
            readyForBegin.TrySetResult(false);
            readyForSessionConfirm.TrySetResult(false);
            readyForInitComplete.TrySetResult(false);
            readyForTabletVersion.TrySetResult(false);
            readyForTabletLog.TrySetResult(false);
            readyForSaffeLog.TrySetResult(false);
            readyForUpdateManagerComplete.TrySetResult(false);

            tabletSessionId_ = 0;
            pcSessionId_ = 0;

            // Fresh gates are closed, so handlers that arrive afterwards wait until
            // `startNextState` opens their state's gate.
            readyForUpdateManagerComplete   = new TaskCompletionSource<bool>();
            readyForSaffeLog                = new TaskCompletionSource<bool>();
            readyForTabletLog               = new TaskCompletionSource<bool>();
            readyForTabletVersion           = new TaskCompletionSource<bool>();
            readyForInitComplete            = new TaskCompletionSource<bool>();
            readyForSessionConfirm          = new TaskCompletionSource<bool>();
            readyForBegin                   = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Start Update State Machine
        /// </summary>
        public void start(StartupMode startingMode)
        {
            // Cancels any previous gates, stops the update manager, restarts messaging and enters
            // `WaitingForTabletBegin` with its gate open. `RebootTablet` also opens a 6000 ms
            // reboot window and asks the tablet to reinitialise. `TabletReinitRequested` only
            // makes that request, and any other mode sends nothing and waits for the tablet.
            Log.diag("StartupManager - start");
            if (running)
            {
                return;
            }
            running = true;

            resetSignals();
            updateManager_.stop();

            messaging_.restart();



            var newState = StartupState.WaitingForTabletBegin;

            if (startingMode == StartupMode.RebootTablet)
            {
                tabletRebootWindow_ = messaging_.nowMillisec() + 6000;
                messaging_.sendMessage(MessageType.TabletReinitRequested);
            }
            else if (startingMode == StartupMode.TabletReinitRequested)
            {
                messaging_.sendMessage(MessageType.TabletReinitRequested);
            }
            state = newState;
            startNextState();
        }

        /// <summary>
        /// Stop Update State Machine
        /// </summary>
        public void stop()
        {
            // Clears `running` and cancels the gates. It leaves `state` as it is and does not stop
            // the update manager.
            Log.diag("StartupManager - stop");
            if (!running)
            {
                return;
            }
            running = false;
            resetSignals();
        }
    }
}
