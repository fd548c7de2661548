/*
 * Runs a tablet update as a state machine: it decides what to update, tells the tablet, sends
 * zipped update folders and waits for the tablet's completion calls. start moves to
 * WaitingForBeginUpdates and calls startNextState. Each step ends in completeStep, which picks the
 * next UpdateState and calls startNextState again, so the PC-side send steps run one after another
 * on the calling thread. Waiting steps only complete a TaskCompletionSource that the matching
 * public on… handler awaits, so each handler proceeds only once the machine reaches its state.
 * stop resolves those sources with false and replaces them. messaging_ must be supplied through
 * updateResources before a run reaches SendUpdateInfo.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using Communications;
using System.IO.Compression;
using System.Text;

namespace FaceCooperation {
    public class UpdateManager {
        private Communications.Messaging messaging_;
        private Config config_;
        private TabletTracking tabletTracking_;
        private UiOrchestrator uiOrchestrator_;
        /// <summary>
        /// Set by start and cleared by stop, so a start during a run is ignored until stop has run.
        /// </summary>
        private bool running;
        private Action onComplete_;
        /// <summary>
        /// When true, configureUpdates skips the time-window check entirely.
        /// </summary>
        private bool ignoreTimeRestriction_;
        private bool performUwpUpdate_;
        private bool performOsUpdate_;
        /// <summary>
        /// These and performUwpUpdate_/performOsUpdate_ are reset at the top of configureUpdates
        /// and set only when configuration succeeds. They also become bits 0x8 and 0x4 of the
        /// UpdateInfo message.
        /// </summary>
        private bool requiresShutdown_;
        private bool requiresRestart_;
        /// <summary>
        /// start overwrites this with WaitingForBeginUpdates, so this initial value is only what
        /// GetDescription shows before the first run.
        /// </summary>
        private UpdateState state_ = UpdateState.SendUpdateInfo;
        private PreferedEnding preferedEnding_ = PreferedEnding.Shutdown;

        /// <summary>
        /// There is one source for each waiting state. startNextState completes the source with
        /// true when the machine enters that state. Within a run it stays completed, and only stop
        /// replaces it.
        /// </summary>
        private TaskCompletionSource<bool> readyToBegin_ = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> readyForReadyToUpdate_ = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> readyForAppComplete_ = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> readyForOsComplete_ = new TaskCompletionSource<bool>();

        public UpdateManager(Config config, TabletTracking tabletTracking, UiOrchestrator uiOrchestrator) {
            this.config_ = config;
            this.tabletTracking_ = tabletTracking;
            this.uiOrchestrator_ = uiOrchestrator;
        }

        /// <summary>
        /// sendUpdateInfo, sendUpdateFiles and forceReboot all call sendMessage on this reference.
        /// After releaseResources sets it to null, any further send throws NullReferenceException.
        /// </summary>
        public void updateResources(Communications.Messaging messaging) {
            this.messaging_ = messaging;
        }

        public void releaseResources() {
            this.messaging_ = null;
        }

        /// <summary>
        /// アップデート状態の表示名を取得
        /// </summary>
        /// <returns>アップデート状態の表示名</returns>
        public string GetDescription() {
            // States without a case here, such as Inactive and CompleteUpdates, display their enum
            // name.
            switch (this.state_) {
                case UpdateState.WaitingForBeginUpdates:
                    return "アップデートファイル確認中";
                case UpdateState.SendUpdateInfo:
                    return "アップデートファイル確認中";
                case UpdateState.WaitingForReadyToUpdate:
                    return "アップデート送信準備中";
                case UpdateState.SendAppUpdate:
                    return "アップデートファイル送信中";
                case UpdateState.WaitingForAppComplete:
                    return "アップデート中...完了するまで電源を切らないでください";
                case UpdateState.SendOsUpdate:
                    return "アップデートファイル送信中";
                case UpdateState.WaitingForOsComplete:
                    return "アップデート中...完了するまで電源を切らないでください";
                case UpdateState.ForceReboot:
                    return "アップデート失敗...再起動してください";
                case UpdateState.WaitingForRestart:
                    return "EXC-9000の再起動";
                default:
                    return this.state_.ToString();
            }
        }

        public UpdateState state {
            get {
                return this.state_;
            }
            // Each transition in completeStep passes through here, so one run logs and requests a
            // UI refresh once for every state it passes through.
            set {
                this.state_ = value;
                Log.diag("UpdateState updated:" + this.state_.ToString());
                this.uiOrchestrator_.UpdateStatusLabel();
                return;
            }
        }

        /// <summary>
        /// This reports what the configured run planned, not what the tablet did. It stays false
        /// when configureUpdates returned early, since both flags are cleared first.
        /// </summary>
        public bool performedShutdownOrRestart() {
            return this.requiresShutdown_ || this.requiresRestart_;
        }

        public async Task onBeginUpdates() {
            // This waits until the machine enters WaitingForBeginUpdates. A result of false means
            // stop abandoned the run, and the handler simply returns.
            if (!await this.readyToBegin_.Task) {
                return;
            }

            // This check is needed because the source stays completed for the rest of the run: a
            // repeated or late call resolves at once and must not advance a machine that has moved
            // on.
            if (this.state != UpdateState.WaitingForBeginUpdates) {
                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            this.completeStep(UpdateState.WaitingForBeginUpdates);
        }

        /// <summary>
        /// Returns the file's first line, or "" if the file cannot be opened or read. An empty file
        /// gives null from ReadLine rather than "".
        /// </summary>
        private string readVersion(string path) {
            string ver = "";
            try {
                using (FileStream streamver = new FileStream(path, FileMode.Open)) {
                    using (StreamReader reader = new StreamReader(streamver)) {
                        ver = reader.ReadLine();
                    }
                }
            } catch {
            }
            return ver;
        }

        /// <summary>
        /// バージョン一致とかのアップデート
        /// </summary>
        private void precheckUpdates() {
            // Each local version file is compared with its target file. When the local value is
            // non-empty and equal to the target, the matching update folder is emptied, so
            // configureUpdates finds nothing to send. For example, if both software files read the
            // same line and updataNecessary is false, the UWP folder is cleared. If
            // updataNecessary is true, the UWP folder is kept even when the versions match.
            string swImageLocalVer = readVersion(Config.tabletExeVersionFile);
            string swImageRemoteVer = readVersion(Config.tabletExeVersionTargetFile);
            string osImageLocalVer = readVersion(Config.tabletOsVersionFile);
            string osImageRemoteVer = readVersion(Config.tabletOsVersionTargetFile);

            // ソフトウェアイメージアップデート
            // サーバー上のファイルと端末にあるファイルに差分がない場合
            if (swImageLocalVer != "" && swImageLocalVer == swImageRemoteVer) {
                // 強制アプテートの場合はアップデートを実行する
                if (config_.updataNecessary == false) {
                    // アップデートファイルをDeleteする
                    updateFileDelete(config_.uwpUpdateFilePath);
                }
            }

            // バージョンチェック（OSイメージ）
            // サーバー上のファイルと端末にあるファイルに差分がない場合
            if (osImageLocalVer != "" && osImageLocalVer == osImageRemoteVer) {
                // アップデートファイルをDeleteする
                updateFileDelete(config_.osUpdateFilePath);
            }
        }


        /// <summary>
        /// Returns true only if the current time is inside the allowed window, at least one update
        /// folder has entries, and the state-send folder check passes. Along the way it fixes which
        /// update runs and how the run ends.
        /// </summary>
        private bool configureUpdates() {
            this.performUwpUpdate_ = false;
            this.performOsUpdate_ = false;
            this.requiresShutdown_ = false;
            this.requiresRestart_ = false;

            // 指定時刻の間のアップデート開始時刻中の場合かを確認
            TimeSpan now = DateTime.Now.TimeOfDay;
            // Example with start 22:00 and end 05:00: start is not below end, so the window wraps
            // midnight. 23:30 and 04:59 pass, and 12:00 fails. With start 01:00 and end 04:00,
            // 01:00 passes and 04:00 fails. If start equals end, the else branch accepts every
            // time of day.
            bool insideTimeRestriction = false;
            if (this.ignoreTimeRestriction_) {
                insideTimeRestriction = true;
            } else if (this.config_.updateStartTime < this.config_.updateEndTime) {
                insideTimeRestriction = (this.config_.updateStartTime <= now && now < this.config_.updateEndTime);
            } else {
                insideTimeRestriction = (now >= this.config_.updateStartTime || now < this.config_.updateEndTime);
            }
            if (!insideTimeRestriction) {
                return false;
            }

            // アップデートするファイルが格納されているフォルダにファイルが格納されているかを確認する
            this.performUwpUpdate_ = Directory.EnumerateFileSystemEntries(this.config_.uwpUpdateFilePath).Any();
            this.performOsUpdate_ = Directory.EnumerateFileSystemEntries(this.config_.osUpdateFilePath).Any();
            if (!this.performUwpUpdate_ && !this.performOsUpdate_) {
                return false;
            }
            // Only one kind runs per pass: when both are pending, the app update wins and the OS
            // folder is left for a later run.
            if (this.performUwpUpdate_ && this.performOsUpdate_) {
                this.performOsUpdate_ = false;
            }

            // タブレットのフォルダを確認する
            if (config_.tabletVersionInt < 1300 || config_.updataNecessary) { // tabletのバージョンがv13未満またはイメージアップデート時は全画面
                try {
                    if (!Directory.EnumerateFileSystemEntries(this.config_.stateSendFilePath).Any()) {
                        return false;
                    }
                } catch {
                }
            }

            // At most one flag becomes true. A PreferedEnding other than Shutdown or Restart
            // leaves both false, and completeStep then treats the run as a restart ending.
            this.requiresShutdown_ = this.preferedEnding_ == PreferedEnding.Shutdown;
            this.requiresRestart_ = this.preferedEnding_ == PreferedEnding.Restart;

            return true;
        }

        private void sendUpdateInfo() {
            // Reached only through startNextState. A mismatched state is logged and the machine is
            // left where it is.
            if (this.state != UpdateState.SendUpdateInfo) {
                Log.error("(Update) Unexpected startup state: " + this.state.ToString(), "PC");

                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            // アップデートファイルを確認する
            this.precheckUpdates();

            // アップデート中設定
            if (!this.configureUpdates()) {
                // Even when nothing will be updated, the tablet receives UpdateInfo with all flags
                // clear. completeStep with successful false then sends the run straight to
                // CompleteUpdates.
                this.messaging_.sendMessage(Messaging_Enums.MessageType.UpdateInfo, BitConverter.GetBytes(0u));
                this.completeStep(UpdateState.SendUpdateInfo, successful: false);
                return;
            }

            // 送信データ設定
            uint info = 0;
            info += (uint)(this.performUwpUpdate_ ? 0x1 : 0);
            info += (uint)(this.performOsUpdate_ ? 0x2 : 0);
            info += (uint)(this.requiresRestart_ ? 0x4 : 0);
            info += (uint)(this.requiresShutdown_ ? 0x8 : 0);

            // 送信
            this.messaging_.sendMessage(Messaging_Enums.MessageType.UpdateInfo, BitConverter.GetBytes(info));
            this.completeStep(UpdateState.SendUpdateInfo);
        }

        public async Task onReadyToUpdate() {
            if (!await this.readyForReadyToUpdate_.Task) {
                return;
            }

            if (this.state != UpdateState.WaitingForReadyToUpdate) {
                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            // The tablet state is changed before completeStep, because completeStep goes on to zip
            // and send the file before it returns.
            this.tabletTracking_.state = TabletState.PerformingUpdate;
            this.completeStep(UpdateState.WaitingForReadyToUpdate);
        }

        /// <summary>
        /// タブレット端末へアップデート内容を送信する
        /// </summary>
        private bool sendUpdateFiles(string filePath, Messaging_Enums.MessageType packetType) {

            Log.info("(Update) SendUpdateFiles Start", "PC");

            try {

                CommsStatus.retryLimitBreak_ = false;

                // An empty folder returns false, which completeStep treats as a failed send: after
                // an app send it moves to SendOsUpdate, and after an OS send to CompleteUpdates.
                if (!Directory.EnumerateFileSystemEntries(filePath).Any()) {
                    Log.info("(Update) SendUpdateFiles Abort", "PC");
                    return false;
                }


                // アップデートを格納しているフォルダを圧縮する
                string updateFilePath = Path.Combine(Path.GetTempPath(), this.config_.updateZipFileName); // 圧縮ファイルの作成先

                // ファイルが作成先に存在する場合は、作成することができないので、削除する
                if (File.Exists(updateFilePath)) {
                    // ZipFile.CreateFromDirectory throws IOException if the destination file
                    // already exists, so a leftover archive from an earlier send is removed first.
                    File.Delete(updateFilePath);
                }

                // 圧縮
                ZipFile.CreateFromDirectory(filePath, updateFilePath, CompressionLevel.Optimal, false, Encoding.GetEncoding("UTF-8"));

                Log.diag("Update zip file is: " + updateFilePath);

                // 圧縮ファイルを読み込む
                FileStream updateFile = new FileStream(updateFilePath, FileMode.Open, FileAccess.Read);

                // 圧縮ファイルのサイズ分データ格納用に変数を用意する
                byte[] updatedata = new byte[updateFile.Length];

                // データを格納する
                updateFile.Read(updatedata, 0, updatedata.Length);

                // 圧縮ファイルを閉じる
                updateFile.Close();

                // 圧縮ファイルの内容を送信する
                this.messaging_.sendMessage(packetType, updatedata);

                Log.info("(Update) Got file: " + packetType.ToString(), "PC");

                // 一時ファイルを削除する
                if (File.Exists(updateFilePath)) {
                    // On this path the temporary archive is removed. If an exception skips this
                    // step, the next call deletes the leftover file before zipping.
                    File.Delete(updateFilePath);
                }

                Log.info("(Update) SendUpdateFiles End", "PC");

                return true;

            } catch (Exception e) {
                // Any exception during zipping, reading or sending is logged and reported as
                // false, never rethrown.
                Log.error("(Update) SendUpdateFiles Exception: " + e.Message, "PC");

                return false;
            }
        }

        /// <summary>
        /// Empties a folder by renaming it to its path plus ".done", creating an empty folder at
        /// the old path, and then deleting the renamed tree. The first failing step is logged and
        /// the remaining steps are skipped. For example, if a ".done" folder already exists, MoveTo
        /// throws and the original folder stays untouched.
        /// </summary>
        public void updateFileDelete(string filePath) {
            try {
                var newDir = new DirectoryInfo(filePath);
                newDir.MoveTo(filePath + ".done");
                Directory.CreateDirectory(filePath);
                newDir.Delete(recursive: true);
            } catch (Exception e) {
                Log.error("(Update) UpdateFileDelete Exception: " + e.Message, "PC");
            }
            return;
        }

        private void sendAppUpdate() {
            Log.info("(Update) SendAppUpdate Start", "PC");

            if (this.state != UpdateState.SendAppUpdate) {
                Log.info("(Update) Unexpected startup state: " + this.state.ToString(), "PC");

                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            // The UI is disabled before the send, which can take long because it zips and sends
            // the whole folder on this thread.
            this.uiOrchestrator_.disableUI();

            Log.info("(Update) SendAppUpdate Send", "PC");
            bool success = this.sendUpdateFiles(this.config_.uwpUpdateFilePath, packetType: Messaging_Enums.MessageType.UwpUpdateFile);

            Log.info("(Update) SendAppUpdate Done", "PC");
            // A failed app send falls through to SendOsUpdate rather than ending the run.
            // sendUpdateFiles checks the OS folder, not performOsUpdate_, so OS files still
            // present are sent next. This happens even when both kinds were pending and the OS
            // flag had been cleared.
            this.completeStep(UpdateState.SendAppUpdate, successful: success);
        }

        public async Task onAppUpdateComplete() {

            Log.info("(Update)  AppUpdateComplete waiting", "PC");
            // This waits until the app file has been sent and the machine has entered
            // WaitingForAppComplete.
            if (!await this.readyForAppComplete_.Task) {
                return;
            }

            if (this.state != UpdateState.WaitingForAppComplete) {
                Log.error("(Update) AppUpdateComplete not ready", "PC");

                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            Log.info("(Update) AppUpdateComplete Eraseing file", "PC");
            // Emptying the UWP folder here means a later configureUpdates no longer counts the app
            // update as pending.
            this.updateFileDelete(this.config_.uwpUpdateFilePath);

            Log.info("(Update) AppUpdateComplete  - done", "PC");
            // With a shutdown ending the run goes to CompleteUpdates. Otherwise it goes to
            // WaitingForRestart, where startNextState does nothing, so running stays true until
            // stop is called.
            this.completeStep(UpdateState.WaitingForAppComplete);
        }

        private void sendOsUpdate() {
            Log.info("(Update) SendOsUpdate Start", "PC");

            if (this.state != UpdateState.SendOsUpdate) {
                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            this.uiOrchestrator_.disableUI();

            Log.info("(Update) SendOsUpdate Send", "PC");
            bool success = this.sendUpdateFiles(this.config_.osUpdateFilePath, packetType: Messaging_Enums.MessageType.OsUpdateFile);

            Log.info("(Update) SendOsUpdate Done", "PC");
            this.completeStep(UpdateState.SendOsUpdate, successful: success);
        }

        public async Task onOsUpdateComplete() {

            Log.info("(Update) OsUpdateComplete waiting", "PC");
            // This waits for the OS file to be sent; false means stop abandoned the run.
            if (!await this.readyForOsComplete_.Task) {
                return;
            }

            if (this.state != UpdateState.WaitingForOsComplete) {
                Log.diag("Unexpected startup state:" + this.state.ToString());
                return;
            }

            Log.info("(Update) OsUpdateComplete Eraseing file", "PC");
            // Emptying the OS folder here means a later configureUpdates no longer counts the OS
            // update as pending.
            this.updateFileDelete(this.config_.osUpdateFilePath);

            Log.info("(Update) OsUpdateComplete Done", "PC");
            this.completeStep(UpdateState.WaitingForOsComplete);
        }

        public async Task onUpdateCancel() {

            // This does not await anything and runs synchronously. It neither changes state nor
            // calls stop, and it clears only the UWP folder.
            this.uiOrchestrator_.disableUI();

            this.updateFileDelete(this.config_.uwpUpdateFilePath);
        }

        public void forceReboot() {
            Log.error("(Update) Update has failed power cycling tablet", "PC");
            Log.diag("Update has failed power cycling tablet");
            // The restart request carries a null payload. This method does not change the state
            // itself.
            this.messaging_.sendMessage(Messaging_Enums.MessageType.UpdateFailureRestart, null);
        }

        public void completeUpdates() {

            this.stop();
            // stop and the final completeStep, which moves the state to Inactive, run before the
            // callback, so the callback can start a new run.
            this.completeStep(UpdateState.CompleteUpdates);
            // This is the callback given to start, invoked without a null check after the state
            // has reached Inactive.
            this.onComplete_();
        }

        /// <summary>
        /// Maps the finished state and its success flag to the next state, then calls
        /// startNextState. Because send steps call back into completeStep, one call can run several
        /// steps before returning. For example, onReadyToUpdate leads to SendAppUpdate, which zips
        /// and sends, then to WaitingForAppComplete, which completes the app-complete source. A
        /// state with no case here leaves the state unchanged before startNextState runs.
        /// </summary>
        private void completeStep(UpdateState completedState, bool successful = true) {
            switch (completedState) {
                case UpdateState.WaitingForBeginUpdates:
                    this.state = UpdateState.SendUpdateInfo;
                    break;
                case UpdateState.SendUpdateInfo:
                    if (successful) {
                        this.state = UpdateState.WaitingForReadyToUpdate;
                    } else {
                        this.state = UpdateState.CompleteUpdates;
                    }
                    break;

                case UpdateState.WaitingForReadyToUpdate:
                    if (this.performUwpUpdate_) {
                        this.state = UpdateState.SendAppUpdate;
                    } else {
                        this.state = UpdateState.SendOsUpdate;
                    }
                    break;

                case UpdateState.SendAppUpdate:
                    if (successful) {
                        this.state = UpdateState.WaitingForAppComplete;
                    } else {
                        this.state = UpdateState.SendOsUpdate;
                    }
                    break;

                case UpdateState.WaitingForAppComplete:
                    if (this.requiresShutdown_) {
                        this.state = UpdateState.CompleteUpdates;
                    } else {
                        this.state = UpdateState.WaitingForRestart;
                    }
                    break;

                case UpdateState.SendOsUpdate:
                    if (successful) {
                        this.state = UpdateState.WaitingForOsComplete;
                    } else {
                        this.state = UpdateState.CompleteUpdates;
                    }
                    break;

                case UpdateState.WaitingForOsComplete:
                    if (this.requiresShutdown_) {
                        this.state = UpdateState.CompleteUpdates;
                    } else {
                        this.state = UpdateState.WaitingForRestart;
                    }
                    break;
                case UpdateState.ForceReboot:
                    this.state = UpdateState.CompleteUpdates;

                    break;

                case UpdateState.CompleteUpdates:
                    this.state = UpdateState.Inactive;
                    break;
            }

            this.startNextState();
        }

        /// <summary>
        /// Waiting states only complete their source with true, and send states run at once on this
        /// thread. WaitingForShutdown, WaitingForRestart, Inactive and any other unlisted state do
        /// nothing.
        /// </summary>
        private void startNextState() {
            switch (this.state) {
                case UpdateState.WaitingForBeginUpdates:
                    this.readyToBegin_.TrySetResult(true);
                    break;
                case UpdateState.WaitingForReadyToUpdate:
                    this.readyForReadyToUpdate_.TrySetResult(true);
                    break;
                case UpdateState.SendUpdateInfo:
                    this.sendUpdateInfo();
                    break;
                case UpdateState.SendAppUpdate:
                    this.sendAppUpdate();
                    break;
                case UpdateState.WaitingForAppComplete:
                    this.readyForAppComplete_.TrySetResult(true);
                    break;
                case UpdateState.SendOsUpdate:
                    this.sendOsUpdate();
                    break;
                case UpdateState.WaitingForOsComplete:
                    this.readyForOsComplete_.TrySetResult(true);
                    break;
                case UpdateState.ForceReboot:
                    this.forceReboot();
                    break;
                case UpdateState.CompleteUpdates:
                    this.completeUpdates();
                    break;
                case UpdateState.WaitingForShutdown:
                    break;
                case UpdateState.WaitingForRestart:
                    break;
            }
        }

        public void start(Action onComplete, bool ignoreTimeRestriction, PreferedEnding preferedEnding) {
            if (this.running) {
                return;
            }
            // running is set before any step runs, so a start issued while the first steps are
            // running is ignored.
            this.running = true;

            this.ignoreTimeRestriction_ = ignoreTimeRestriction;
            this.preferedEnding_ = preferedEnding;
            this.onComplete_ = onComplete;
            this.state = UpdateState.WaitingForBeginUpdates;
            // This completes readyToBegin_ at once, so an onBeginUpdates call made before or after
            // start continues into SendUpdateInfo.
            this.startNextState();
        }

        /// <summary>
        /// アップデートの進捗管理停止
        /// </summary>
        public void stop() {
            // Stopping when not running is a no-op. stop leaves state_ unchanged, so the state
            // stays wherever the run stopped.
            if (!this.running) {
                return;
            }
            this.running = false;

            // Handlers still waiting get false and return without acting. Sources already
            // completed with true ignore this call, but all four are then replaced, so the next
            // run starts with fresh sources.
            this.readyToBegin_.TrySetResult(false);
            this.readyForReadyToUpdate_.TrySetResult(false);
            this.readyForAppComplete_.TrySetResult(false);
            this.readyForOsComplete_.TrySetResult(false);
            this.readyToBegin_ = new TaskCompletionSource<bool>();
            this.readyForReadyToUpdate_ = new TaskCompletionSource<bool>();
            this.readyForAppComplete_ = new TaskCompletionSource<bool>();
            this.readyForOsComplete_ = new TaskCompletionSource<bool>();
        }
    }
}
