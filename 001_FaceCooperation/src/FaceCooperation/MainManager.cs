/*
 * Coordinates one reception session for a tablet-based face-authentication reader by holding the
 * top-level MainState and driving the startup, processing, cleanup and update managers through
 * callbacks passed to them in the constructor. Opening runs the API setup sequence in
 * apiAcquisition, then builds the serial Messaging, hands it to each sub-manager and powers on the
 * tablet if it is not connected. Closing goes from processing to cleanup to a stopped state. The
 * receptionShouldBeOpen_ flag, set by the two UI entry points, decides whether the processing
 * callbacks keep going or close. The state setter refreshes the status label on every change.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using Communications;
using Messaging_Enums;
using Communications_Resources;

namespace FaceCooperation
{
    public class MainManager
    {
        /// <summary>
        /// Created fresh by each openReception and nulled when reception stops; sub-managers
        /// receive it through updateResources, and the dispatcher's dispatch method handles its
        /// incoming messages.
        /// </summary>
        public Communications.Messaging messaging_ = null;

        /// <summary>
        /// One instance shared by reference with the startup and processing managers, so their
        /// changes to mode and flags are seen here.
        /// </summary>
        public ProcessingState processingState_;
        Config config_;
        UiOrchestrator uiOrchestrator_;
        OCREngine ocrEngine_;

        public OnshiAuthEngine onshiAuthEngine_;
        public ApiRequest apiRequest_;
        /// <summary>
        /// Shared by the processing manager and both timeout timers; started at the end of the
        /// constructor and stopped in stop() or close().
        /// </summary>
        SystemTimer systemTimer_ = null;
        public ConnectionStatusTimeout connectionStatusTimeout_;
        public InitRetryTimer initRetryTimer_;
        public TabletTracking tabletTracking_;

        UpdateManager updateManager_ = null;
        StartupManager startupManager_ = null;
        ProcessingManager processingManager_ = null;
        CleanupManager cleanupManager_ = null;

        MessageDispatcher dispatcher_ = null;

        /// <summary>
        /// Chooses the status text from state, and in ReceptionOpen from the sub-manager that owns
        /// the tablet's current phase. count is used only by the retry text. States with no branch
        /// here, such as Stopped, return an empty string.
        /// </summary>
        public string GetDescription(uint count = 0)
        {
            string desc = "";
            if (state == MainState.Initial)
            {
                desc = "未接続";
            }

            else if (state == MainState.ReceptionOpen)
            {
                // Startup takes priority, then SendUpdateFile; any other tablet state is described
                // by tabletTracking_ itself.
                if (tabletTracking_.state == TabletState.Startup)
                {
                    desc = startupManager_.GetDescription();
                }
                else if (tabletTracking_.state == TabletState.SendUpdateFile)
                {
                    desc = updateManager_.GetDescription();
                }
                else
                {
                    desc = tabletTracking_.GetDescription();
                }
            }

            else if (state == MainState.ReceptionClosed)
            {
                desc = cleanupManager_.GetDescription();
            }

            else if (state == MainState.ReceptionTimeOut)
            {
                desc = "未接続";
            }
            else if (state == MainState.ReceptionOpenRetry)
            {
                // For example, count 3 puts 3 into the remaining-retries text.
                desc = String.Format("起動エラー／約60秒間隔であと{0}回、リトライします", count);
            }
            else if (state == MainState.NotRegistered)
            {
                desc = "顔認証用アカウントの登録/更新を行ってください";
            }

            return desc;
        }

        public string GetProcessingMode()
        {
            // Any mode without a case gives an empty string.
            switch (processingState_.mode)
            {
                case Mode.UNASSISTED_FULL: return "無人運転モード";
                case Mode.UNASSISTED_PIN_ONLY: return "暗証番号認証固定モード";
                case Mode.ASSISTED: return "目視確認モード";
                default: return "";
            }
        }

        private void CreateDirectories()
        {
            // Slashes in the reader name become spaces, so a name like "A/B" gives a single folder
            // "A B" under Config.LogPath instead of nested folders.
            config_.tabletLogPath = Config.LogPath + @"\" + config_.readerName.Replace(@"/", " ");
            if (!Directory.Exists(config_.tabletLogPath))
            {
                Directory.CreateDirectory(config_.tabletLogPath);
            }

            if (!Directory.Exists(config_.osUpdateFilePath))
            {
                Directory.CreateDirectory(config_.osUpdateFilePath);
            }

            if (!Directory.Exists(config_.uwpUpdateFilePath))
            {
                Directory.CreateDirectory(config_.uwpUpdateFilePath);
            }
        }

        private void DeleteLogFile(string logPath)
        {
            try
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(logPath);
                // The cutoff is midnight today minus MaxLogDate days; with MaxLogDate 7, any file
                // last written before midnight seven days ago is deleted.
                DateTime border = DateTime.Today.AddDays(-Config.MaxLogDate);

                // Only files directly in the folder are checked, not subfolders.
                foreach (System.IO.FileInfo finfo in di.GetFiles())
                {
                    if (finfo.LastWriteTime < border)
                    {
                        finfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.error("(Initialize) Delete LogFile Exception: " + ex.Message, "PC");
            }
        }

        /// <summary>
        /// The construction order follows the arguments: apiRequest_ needs the auth engine,
        /// updateManager_ needs tabletTracking_, and the startup and cleanup managers need
        /// updateManager_. An exception from CreateDirectories escapes after the timer has already
        /// started.
        /// </summary>
        public MainManager(Config config, UiOrchestrator uiOrchestrator)
        {
            config_ = config;
            uiOrchestrator_ = uiOrchestrator;
            processingState_ = new ProcessingState();

            onshiAuthEngine_ = new OnshiAuthEngineImpl();
            apiRequest_ = new ApiRequest(config_, onshiAuthEngine_);
            systemTimer_ = new SystemTimerImpl();
            ocrEngine_ = new OCREngine();
            tabletTracking_ = new TabletTracking(uiOrchestrator_);
            updateManager_ = new UpdateManager(config_, tabletTracking_, uiOrchestrator_);
            startupManager_ = new StartupManager(
                config_, apiRequest_, uiOrchestrator_, tabletTracking_, processingState_, updateManager_,
                onStartupManagerComplete, onStartupManagerFailureToComplete, onResetStateMachineToStartup);
            processingManager_ = new ProcessingManager(
                config_, processingState_, apiRequest_, uiOrchestrator_, systemTimer_, tabletTracking_,
                () => ocrEngine_.getPortraitPin(),
                onProcessingManagerComplete, onProcessingManagerClearWaiting, onProcessingManagerForceTabletReset);
            cleanupManager_ = new CleanupManager(apiRequest_, uiOrchestrator_, tabletTracking_, updateManager_, onCleanupManagerComplete);

            // The dispatcher gets this manager and three sub-managers; cleanupManager_ is not
            // registered with it.
            dispatcher_ = new MessageDispatcher();
            dispatcher_.setMainManager(this);
            dispatcher_.setUpdateManager(updateManager_);
            dispatcher_.setStartupManager(startupManager_);
            dispatcher_.setProcessingManager(processingManager_);

            connectionStatusTimeout_ = new ConnectionStatusTimeout(systemTimer_);
            initRetryTimer_ = new InitRetryTimer(systemTimer_);

            systemTimer_.start();
            CreateDirectories();
        }

        /// <summary>
        /// Stops each component that is still set, then clears the references; on a second call
        /// every null check fails, so nothing is stopped twice.
        /// </summary>
        public void stop()
        {
            if (ocrEngine_ != null)
            {
                ocrEngine_.stop();
            }
            if (startupManager_ != null)
            {
                startupManager_.stop();
            }
            if (processingManager_ != null)
            {
                processingManager_.stop();
            }
            if (cleanupManager_ != null)
            {
                cleanupManager_.stop();
            }
            if (messaging_ != null)
            {
                messaging_.stop();
            }
            if (onshiAuthEngine_ != null)
            {
                onshiAuthEngine_.stop();
            }
            if (systemTimer_ != null)
            {
                systemTimer_.stop();
            }
            if (dispatcher_ != null)
            {
                dispatcher_.stop();
            }

            connectionStatusTimeout_ = null;
            systemTimer_ = null;
            dispatcher_ = null;
            startupManager_ = null;
            processingManager_ = null;
            cleanupManager_ = null;
            updateManager_ = null;
            tabletTracking_ = null;
            messaging_ = null;
            apiRequest_ = null;
            onshiAuthEngine_ = null;
            ocrEngine_ = null;
            uiOrchestrator_ = null;
            config_ = null;
        }

        /// <summary>
        /// Runs stop() from the finalizer, so components still set are stopped when the object is
        /// collected without an explicit stop.
        /// </summary>
        ~MainManager()
        {
            stop();
        }

        MainState state_;
        public MainState state
        {
            get
            {
                return state_;
            }
            // Every assignment logs and refreshes the status label, even when the value is
            // unchanged, so uiOrchestrator_ must still be set.
            set
            {
                state_ = value;
                Log.diag("MainState updated:" + state_.ToString());
                uiOrchestrator_.UpdateStatusLabel();
            }
        }
        bool pairReader_ = false;
        public bool PariReader
        {
            get
            {
                return pairReader_;
            }
            set
            {
                pairReader_ = value;
            }
        }

        /// <summary>
        /// Stops processing and cleanup before resetting startup, so only startup runs afterward,
        /// from the given mode.
        /// </summary>
        void resetStateMachines(StartupMode startMode)
        {
            processingManager_.stop();
            cleanupManager_.stop();
            startupManager_.reset(startMode);
        }

        /// <summary>
        /// Returns the first error met and whether apiRequest_.Finalize is required. Before the
        /// version query no finalize is needed; after it, a failure reports Needed, and from
        /// Initialize on the finalizer returned by Initialize is used.
        /// </summary>
        async Task<(ErrorCode, ApiFinalizer)> apiAcquisition()
        {
            ErrorCode errorCode = ErrorCode.NoError;
            ApiFinalizer finalizer = ApiFinalizer.NotNeeded;

            // Re-registers only when both names are non-empty and differ; the new name is saved
            // only after SetUp succeeds, so a failure leaves the old configured name.
            if (config_.readerName != config_.configuredReaderName
                && config_.readerName != "" && config_.configuredReaderName != "")
            {
                errorCode = apiRequest_.SetUp(config_.deviceId, config_.passWord, config_.readerName, OnshiAuthAction.update);
                if (errorCode != ErrorCode.NoError)
                {
                    uiOrchestrator_.displayError(errorCode);
                    return (errorCode, finalizer);
                }

                // リーダー名を保存
                config_.UpdateConfiguredReaderName(config_.readerName);
            }

            uint onshiVer = 0;
            (errorCode, onshiVer) = await apiRequest_.GetVersionInfo();
            // NotRegistered changes state, which makes GetDescription show the registration
            // message, and is still returned as an error.
            if (errorCode == ErrorCode.NotRegistered) state = MainState.NotRegistered;
            if (errorCode != ErrorCode.NoError)
            {
                return (errorCode, ApiFinalizer.Needed);
            }

            Log.info(string.Format("(GetVersionInfo) target version: {0}", config_.targetVersion), "PC");
            // A version below targetVersion fails with ErrorCode1900 unless it equals
            // Config.stubVer; for example, target 5 and reported 3 fails, provided 3 is not
            // stubVer.
            if (onshiVer < config_.targetVersion)
            {
                if (onshiVer == Config.stubVer)
                {
                    Log.info("(GetVersionInfo) OQSFaceApp is a stub version", "PC");
                }
                else
                {
                    Log.error("(GetVersionInfo) OQSFaceApp need version up", "PC");
                    return (ErrorCode.ErrorCode1900, ApiFinalizer.Needed);
                }
            }
            // Stored in the static field only after the version check passes.
            Config.onshiVersion = onshiVer;

            (errorCode, finalizer) = await apiRequest_.Initialize();
            if (errorCode == ErrorCode.NotRegistered) state = MainState.NotRegistered;
            if (errorCode != ErrorCode.NoError)
            {
                return (errorCode, finalizer);
            }

            await Task.Delay(1000);

            // Both values are reset to NaN first, so a missing key or a value that cannot be
            // parsed leaves NaN instead of the previous session's value.
            config_.facialRecogAccuracy = float.NaN;
            config_.facialRecogMaskAccuracy = float.NaN;
            {
                string filePath = "";
                (errorCode, filePath) = await apiRequest_.GetAccuracyFile(Config.vendorId_);
                if (errorCode != ErrorCode.NoError)
                {
                    return (errorCode, finalizer);
                }

                var ini = new IniOperation();
                var dict = ini.GetKeyValues(filePath);

                // Each key is parsed in its own try, so a bad accuracy entry does not block
                // mask_accuracy.
                try
                {
                    config_.facialRecogAccuracy = float.Parse(dict["accuracy"]);
                    Log.info("(GetAccuracyFile) Get accuracy: " + config_.facialRecogAccuracy.ToString(), "PC");
                }
                catch
                {
                }

                try
                {
                    config_.facialRecogMaskAccuracy = float.Parse(dict["mask_accuracy"]);
                    Log.info("(GetAccuracyFile) Get mask_accuracy: " + config_.facialRecogMaskAccuracy.ToString(), "PC");
                }
                catch
                {
                }
            }

            {
                string valueData;
                (errorCode, valueData) = await apiRequest_.GetPointTableCode();
                if (errorCode != ErrorCode.NoError)
                {
                    return (errorCode, finalizer);
                }
                // Only "4" sets the flag; other values leave it as it was and do not clear it.
                if (valueData == "4")
                {
                    config_.displayPointCodeDispensing = true;
                }
            }

            {
                Dictionary<string, bool> map = null;
                (errorCode, map) = await apiRequest_.GetDispControlAsync();
                if (errorCode != ErrorCode.NoError)
                {
                    return (errorCode, finalizer);
                }

                // Fills the display flags from the map; the log below reports the result.
                config_.loadDisplaySettings(map);

                Log.info("(GetDispControlInfo) "
                         + string.Format("DiseasesDispFlg: {0}, ", config_.displayDiseasesConsent)
                         + string.Format("HealthDispFlg: {0}, ", config_.displayMedicalRecordsConsent)
                         + string.Format("PharmDispFlg: {0}, ", config_.displayPharmaceuticalConsent)
                         + string.Format("DiagnosisDispFlg: {0}, ", config_.displayDiagnosisConsent)
                         + string.Format("OperationDispFlg: {0}, ", config_.displaySurgeryConsent)
                         + string.Format("IssuanceFormDispFlg: {0}, ", config_.displayPrescriptionIssuing)
                         + string.Format("ReceptionDispFlg: {0}, ", config_.displayPrescriptionProcessing)
                         + string.Format("CISUsageFlg: {0}, ", config_.displayCISUsageFlg)
                         + string.Format("SPUsageFlg: {0}, ", config_.displaySPUsageFlg)
                         + string.Format("PasscodeFlg: {0}", config_.displayPasscodeSetFlg), "PC");
            }

            {
                string cert_date;
                (errorCode, cert_date) = await apiRequest_.GetCertificateExpiry();
                if (errorCode != ErrorCode.NoError)
                {
                    return (errorCode, finalizer);
                }
            }

            // A full success still reports Needed, since Initialize has opened the API session.
            return (ErrorCode.NoError, ApiFinalizer.Needed);
        }

        /// <summary>
        /// Finalizes any earlier API session and stops every sub-manager first, so a repeated start
        /// does not run on top of a previous one. Log pruning follows. Any exception in the try
        /// block tears down what was started and returns ErrorCode1906.
        /// </summary>
        private async Task<ErrorCode> openReception()
        {
            await apiRequest_.Finalize();

            ocrEngine_.stop();
            startupManager_.stop();
            processingManager_.stop();
            cleanupManager_.stop();

            DeleteLogFile(Config.LogPath);
            DeleteLogFile(config_.tabletLogPath);

            try
            {
                // メインコントローラの起動待ち
                await Task.Delay(1000);

                var (apiAcquireResult, finalizer) = await apiAcquisition();
                // Finalize runs only when apiAcquisition reports that the API session was opened.
                if (apiAcquireResult != ErrorCode.NoError)
                {
                    if (finalizer == ApiFinalizer.Needed)
                    {
                        await apiRequest_.Finalize();
                    }
                    return apiAcquireResult;
                }

                ocrEngine_.start();

                var commConfig = CommsDefaults.getConfig();
                commConfig.commPort_ = config_.portName;
                // Every sub-manager receives the new messaging before start(), so messages passed
                // to dispatcher_.dispatch find the managers holding the current instance.
                messaging_ = new Messaging(commConfig, dispatcher_.dispatch, null);

                startupManager_.updateResources(messaging_);
                processingManager_.updateResources(messaging_);
                cleanupManager_.updateResources(messaging_);
                updateManager_.updateResources(messaging_);

                messaging_.start();

                connectionStatusTimeout_.start();

                await Task.Delay(100);

                // The port is checked 100 ms after start; if it is not running, the steps done so
                // far are undone in reverse and PortOpenFailed is returned.
                if (!messaging_.isRunning())
                {
                    messaging_.stop();
                    connectionStatusTimeout_.stop();
                    ocrEngine_.stop();
                    await apiRequest_.Finalize();
                    return ErrorCode.PortOpenFailed;
                }

                TabletPower tabletPower = new TabletPower();

                await Task.Delay(1000);

                // After another second, a tablet that has not connected is powered on; any
                // non-zero result from PowerON counts as failure.
                if (!messaging_.isConnected())
                {
                    Log.info("(Initialize) Tablet power on", "PC");
                    if (tabletPower.PowerON() != 0)
                    {
                        Log.error("(Initialize) tablet power Failed", "PC");
                        messaging_.stop();
                        connectionStatusTimeout_.stop();
                        await apiRequest_.Finalize();
                        return ErrorCode.TabletPowerFailed;
                    }
                }

                // Switching to ReceptionOpen makes GetDescription follow the tablet phase from
                // here on.
                state = MainState.ReceptionOpen;
                // Startup is reset to wait for the tablet reboot. A startup that came in meanwhile
                // may have started processing, so it is stopped as in every other reset; it starts
                // again from onStartupManagerComplete.
                resetStateMachines(StartupMode.TabletRebootRequested);

                return ErrorCode.NoError;
            }
            catch (Exception ex)
            {
                // Teardown in the catch also nulls messaging_, so the next open builds a new
                // instance.
                connectionStatusTimeout_.stop();
                if (messaging_ != null)
                    messaging_.stop();
                messaging_ = null;
                ocrEngine_.stop();
                await apiRequest_.Finalize();
                Log.error("(FaceCooperation) StartUp Exception: " + ex.Message, "PC");
                Log.diag($"Pc StartUp Exception: {ex.Message}");
            }

            return ErrorCode.ErrorCode1906;
        }

        /// <summary>
        /// Reached when startup completes: startup is stopped before processing starts, so the two
        /// never run together.
        /// </summary>
        private void moveToCustomerProcessingState()
        {
            startupManager_.stop();
            state = MainState.ReceptionOpen;
            Log.info(LogMessage.Default.OM008, "PC");
            processingManager_.start();
        }

        /// <summary>
        /// If processing is still running, it is only stopped here and moveToStoppedState is not
        /// called; otherwise the stopped state is entered directly.
        /// </summary>
        private async Task closeReception()
        {
            tabletTracking_.closeReception();

            if (processingManager_.isRunning())
            {
                processingManager_.stop();
            }
            else
            {
                await moveToStoppedState();
            }
        }

        /// <summary>
        /// A running processing manager is asked to stop when possible and the method returns;
        /// closing then continues from the processing callbacks, which check
        /// receptionShouldBeOpen_.
        /// </summary>
        private async Task attemptToCloseRecption()
        {
            if (processingManager_.isRunning())
            {
                processingManager_.stopWhenPossible();
                return;
            }

            await closeReception();
        }

        /// <summary>
        /// State is ReceptionTimeOut during teardown, so the label shows not connected, and the UI
        /// stays disabled with the loading display. Resources are released from the sub-managers
        /// before messaging stops, then the method waits 20 seconds before enabling the UI and
        /// setting Stopped.
        /// </summary>
        private async Task moveToStoppedState()
        {
            cleanupManager_.stop();

            state = MainState.ReceptionTimeOut;

            ///>>停止処理中のボタンアクティブ化抑制対応
            uiOrchestrator_.disableUI();

            //<< ビジーランプ点灯の為追加
            uiOrchestrator_.displayLoading();

            connectionStatusTimeout_.stop();

            startupManager_.releaseResources();
            processingManager_.releaseResources();
            cleanupManager_.releaseResources();
            updateManager_.releaseResources();

            if (messaging_ != null)
                messaging_.stop();
            messaging_ = null;

            // This 20-second wait keeps the UI disabled and the loading display shown.
            await Task.Delay(20000);

            //<< ビジーランプ点灯の為追加
            uiOrchestrator_.closeLoading();
            ///>>停止処理中のボタンアクティブ化抑制対応
            uiOrchestrator_.enableUI();

            state = MainState.Stopped;
        }

        /// <summary>
        /// Stops the running parts but, unlike stop(), keeps most references. Nulling systemTimer_
        /// makes a later stop() skip the timer.
        /// </summary>
        public void close()
        {
            onshiAuthEngine_.stop();

            if (messaging_ != null)
            {
                messaging_.stop();
            }

            ocrEngine_.stop();
            systemTimer_.stop();
            systemTimer_ = null;
        }

        /// <summary>
        /// The light is turned off only when the tablet was not already Unconnected; either way
        /// startup is reset to reinitialize the tablet.
        /// </summary>
        public void onTabletConnectionTimedOut()
        {
            if (tabletTracking_.state != TabletState.Unconnected)
            {
                ReaderLight.SetLight(LightCode.LightOff);
            }

            tabletTracking_.state = TabletState.Unconnected;
            resetStateMachines(StartupMode.TabletReinitRequested);
        }

        public void onUserForcedReset()
        {
            tabletTracking_.state = TabletState.Unconnected;
            resetStateMachines(StartupMode.TabletReinitRequested);
        }

        /// <summary>
        /// Given to StartupManager as a callback, so it can restart the state machines in
        /// TabletBeginRecieved mode.
        /// </summary>
        void onResetStateMachineToStartup()
        {
            resetStateMachines(StartupMode.TabletBeginRecieved);
        }

        void onStartupManagerComplete() { moveToCustomerProcessingState(); }
        /// <summary>
        /// The task is not awaited, so this callback returns at the first await inside
        /// moveToStoppedState.
        /// </summary>
        void onStartupManagerFailureToComplete() { moveToStoppedState(); }

        /// <summary>
        /// Closes only when the UI has asked to close; while reception should stay open, nothing
        /// happens.
        /// </summary>
        async Task onProcessingManagerClearWaiting()
        {
            if (!receptionShouldBeOpen_)
            {
                await closeReception();
            }
        }

        /// <summary>
        /// The reset runs on the thread pool and is not awaited, so this callback returns before
        /// resetStateMachines stops the processing manager that called it.
        /// </summary>
        void onProcessingManagerForceTabletReset()
        {
            tabletTracking_.state = TabletState.Unconnected;
            Task.Run(() => resetStateMachines(StartupMode.TabletReinitRequested));
        }

        /// <summary>
        /// While reception should stay open, completion is ignored. Otherwise processing and OCR
        /// stop, the state becomes ReceptionClosed and cleanup starts; its completion callback
        /// leads to moveToStoppedState.
        /// </summary>
        void onProcessingManagerComplete()
        {
            if (receptionShouldBeOpen_)
            {
                return;
            }

            processingManager_.stop();
            ocrEngine_.stop();

            state = MainState.ReceptionClosed;
            cleanupManager_.start();
        }

        async Task onCleanupManagerComplete() { await moveToStoppedState(); }

        /// <summary>
        /// Set to true by the UI start request and to false by the UI close request; the processing
        /// callbacks read it to decide whether to close.
        /// </summary>
        bool receptionShouldBeOpen_ = false;

        /// <summary>
        /// The flag is cleared before the close attempt, so the processing callbacks see the
        /// request.
        /// </summary>
        public async Task onUiRequestedReceptionClose()
        {
            receptionShouldBeOpen_ = false;
            await attemptToCloseRecption();
        }

        public async Task<Messaging_Enums.ErrorCode> onUiRequestedTabletStarted()
        {
            // The flag is set before opening, so processing callbacks during startup do not close
            // reception.
            receptionShouldBeOpen_ = true;
            return await openReception();
        }

        public void InitRetryTimerStart()
        {
            initRetryTimer_.start();
        }

        public void InitRetryTimerStop()
        {
            initRetryTimer_.stop();
        }

        /// <summary>
        /// Delegates to the processing manager.
        /// </summary>
        public bool PairReaderCheck()
        {
            return processingManager_.PairReaderCheck();
        }
    }
}
