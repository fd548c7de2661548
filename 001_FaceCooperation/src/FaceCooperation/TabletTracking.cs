/*
 * Keeps the tablet's current state and turns each change of it into a log line and a UI refresh.
 * The state property is the route for all changes: its setter stores the value, logs it and asks
 * the UI orchestrator to refresh the status label, so code that writes state_ directly would skip
 * both. The query methods and GetDescription only read that state. closeReception is the only
 * method here that changes it.
 */
using Communications;


namespace FaceCooperation {
    /// <summary>
    /// タブレットの主たる状態管理
    /// </summary>
    public class TabletTracking {
        /// <summary>
        /// 上位のUIオーケストレータへの参照
        /// </summary>
        private UiOrchestrator uiOrchestrator_;
        /// <summary>
        /// タブレットの状態
        /// </summary>
        private TabletState state_;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="uiOrchestrator">上位のUIオーケストレータへの参照</param>
        public TabletTracking(UiOrchestrator uiOrchestrator) {
            // Must not be null, because every assignment to state calls UpdateStatusLabel on it.
            this.uiOrchestrator_ = uiOrchestrator;
        }

        /// <summary>
        /// タブレットの状態
        /// </summary>
        public TabletState state {
            get {
                return this.state_;
            }
            // Runs on every assignment, even when the value is unchanged. Storing, logging and the
            // refresh request happen in that order, so the refresh sees the new value.
            set {
                this.state_ = value;
                Log.diag("TabletState updated:" + this.state_.ToString());
                this.uiOrchestrator_.UpdateStatusLabel();

                // These checks read back through the getter, so they see the value just stored;
                // they only add extra log lines and change nothing else.
                if (this.state == TabletState.ProcessingTimedError) {
                    Log.diag("TabletState timed error");
                }

                if (this.state == TabletState.Unconnected) {
                    Log.diag("TabletState unconnected");
                }

                return;
            }
        }

        /// <summary>
        /// 表示する状態名の取得
        /// </summary>
        /// <returns>表示する状態名</returns>
        public string GetDescription() {
            // Some states share a label: ProcessingError and ProcessingTimedError both show the
            // same error text. Any state without a case falls back to the enum member's name.
            switch (this.state_) {
                case TabletState.Unconnected:
                    return "未接続";
                case TabletState.Idle:
                    return "通信中";
                case TabletState.Startup:
                    return "Startup";
                case TabletState.SendUpdateFile:
                    return "アップデートファイル送信中";
                case TabletState.WaitingForCustomer:
                    return "受付可能";
                case TabletState.ProcessingCustomer:
                    return "受付中";
                case TabletState.ProcessingError:
                    return "受付中エラー";
                case TabletState.ProcessingTimedError:
                    return "受付中エラー";
                case TabletState.ReceptionClosed:
                    return "受付終了中";
                case TabletState.PerformingUpdate:
                    return "アップデート中...完了するまで電源を切らないでください";
                case TabletState.StaffModePasscodeWait:
                    return "職員モード パスワード認証待ち";
                case TabletState.StaffModeWaitingCard:
                    return "職員モード カード受付可能";
                case TabletState.StaffModeProcesing:
                    return "職員モード カード受付中";
                case TabletState.SpRequest:
                    return "スマホ認証受付中";
                case TabletState.BioAuthSelect:
                    return "IPhone受付中";
                case TabletState.PinAuthSelect:
                    return "Android受付中";
                default:
                    return this.state_.ToString();
            }
        }

        /// <summary>
        /// タブレットとの接続状況か判定する
        /// </summary>
        /// <returns>タブレットが接続されているか</returns>
        public bool tabletConnected() {
            // Every state other than Unconnected counts as connected, including Startup,
            // PerformingUpdate and ReceptionClosed.
            return (this.state != TabletState.Unconnected);
        }

        /// <summary>
        /// タブレットが受付中か判定する
        /// </summary>
        /// <returns>タブレットが受付中か</returns>
        public bool processingCustomer() {
            return (this.state == TabletState.ProcessingCustomer);
        }

        /// <summary>
        /// タブレットがお客様の受付可能状態か判定する
        /// </summary>
        /// <returns>タブレットがお客様の受付可能状態か</returns>
        public bool openForCustomers() {
            // The two error states count as open, so a tablet that reported a processing error
            // still counts as accepting customers. Idle, the staff-mode states and the smartphone
            // states do not.
            return (this.state == TabletState.ProcessingCustomer ||
                this.state == TabletState.WaitingForCustomer ||
                this.state == TabletState.ProcessingError ||
                this.state == TabletState.ProcessingTimedError);
        }

        /// <summary>
        /// タブレットの受付を終了する
        /// </summary>
        /// <returns>受付終了したか</returns>
        public bool closeReception() {
            // Refused only when the state is Unconnected. Otherwise the assignment goes through
            // the setter, so the label refreshes and true is returned even if reception was
            // already closed.
            if (!this.tabletConnected()) {
                return false;
            }

            this.state = TabletState.ReceptionClosed;
            return true;
        }
    }
}
