/*
 * Builds the main window's labels and four buttons, and redraws them from the main manager in
 * refresh. Button handlers set busy_ while they await the manager, so every button stays disabled
 * until the call ends. Static helpers let code on other threads show an error or redraw through
 * BeginInvoke. InitRetry starts a non-operator attempt, which uses up one of the retries an
 * operator start grants.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FaceCooperation
{
    /// <summary>
    /// Main window: the reception status and mode, whether the smartphone reader is paired, and the
    /// operator's buttons. A failed start is shown, then retried about every 60 s while retries are
    /// left.
    /// </summary>
    public class ReaderManagementForm : Form
    {
        /// <summary>
        /// For example, an operator start sets 3. If it fails, a retry follows, and each retry
        /// takes one before its attempt. When the attempt made with 0 left fails, the state returns
        /// to Initial, after four attempts in all.
        /// </summary>
        public const uint InitRetryCount = 3;

        UiOrchestrator uiOrchestrator_;
        uint retriesLeft_ = 0;
        /// <summary>
        /// True while a start or close awaits the manager; refresh then disables every button.
        /// </summary>
        bool busy_ = false;

        Label statusLabel_ = new Label();
        Label modeLabel_ = new Label();
        Label pairLabel_ = new Label();
        Button startButton_ = new Button();
        Button closeButton_ = new Button();
        Button settingButton_ = new Button();
        Button pairingButton_ = new Button();

        public ReaderManagementForm(UiOrchestrator uiOrchestrator)
        {
            uiOrchestrator_ = uiOrchestrator;

            Text = "顔認証付きカードリーダー EXC-9000 管理";
            ClientSize = new Size(480, 200);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            addLabel(statusLabel_, 15);
            addLabel(modeLabel_, 45);
            addLabel(pairLabel_, 75);
            // These are async void event handlers, so an exception from the awaited call is raised
            // on the UI thread rather than returned.
            addButton(startButton_, "受付開始", 15, async (s, e) => await startReception(true));
            addButton(closeButton_, "受付終了", 130, async (s, e) => await closeReception());
            addButton(settingButton_, "設定", 245, (s, e) =>
            {
                ReaderSetting.ShowReaderSetting(Program.config_.readerName);
                refresh();
            });
            addButton(pairingButton_, "ペアリング", 360, async (s, e) =>
            {
                PairingForm.ShowPairingUpdate();
                await checkPairReader();
            });
            refresh();
        }

        void addLabel(Label label, int top)
        {
            label.SetBounds(15, top, 450, 25);
            Controls.Add(label);
        }

        void addButton(Button button, string text, int left, EventHandler click)
        {
            button.Text = text;
            button.SetBounds(left, 140, 105, 40);
            button.Click += click;
            Controls.Add(button);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The UI is enabled only once the window is shown; the pairing check runs after that.
            uiOrchestrator_.enableUI();
            await checkPairReader();
        }

        /// <summary>
        /// Runs the action on the UI thread; does nothing before the window exists or after it is
        /// gone.
        /// </summary>
        static void post(Action<ReaderManagementForm> action)
        {
            ReaderManagementForm form = Program.readerManagementForm_;
            // A window handle must exist before BeginInvoke can be used, hence the IsHandleCreated
            // check.
            if (form == null || form.IsDisposed || !form.IsHandleCreated)
                return;
            try
            {
                // The form is passed as the action's argument. BeginInvoke returns at once, so
                // callers on other threads do not wait for the box or the redraw. The catch covers
                // a handle destroyed between the check and the call.
                form.BeginInvoke(action, form);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public static void displayError(Messaging_Enums.ErrorCode error)
        {
            post(form => MessageBox.Show(form, "エラーが発生しました。\nエラーコード: " + error.ToString(),
                form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        public static void ExecUpdateUI()
        {
            post(form => form.refresh());
        }

        public static void PairUpdateUI()
        {
            post(form => form.refresh());
        }

        public void InitRetry()
        {
            // false marks the start as a retry, which uses up one retry and shows no error box.
            post(async form => await form.startReception(false));
        }

        void refresh()
        {
            MainManager mainManager = Program.mainManager_;
            if (mainManager == null)
                return;
            try
            {
                MainState state = mainManager.state;
                statusLabel_.Text = "状態: " + mainManager.GetDescription(retriesLeft_);
                modeLabel_.Text = "モード: " + mainManager.GetProcessingMode();
                pairLabel_.Text = "スマホ用カードリーダー: " + (mainManager.PariReader ? "ペアリング済み" : "未ペアリング");
                // Both start and close need the UI enabled and no call in progress; the state then
                // decides between them.
                bool enabled = uiOrchestrator_.uiEnabled_ && !busy_;
                startButton_.Enabled = enabled && state != MainState.ReceptionOpen && state != MainState.ReceptionClosed
                    && state != MainState.ReceptionTimeOut;
                closeButton_.Enabled = enabled && state == MainState.ReceptionOpen;
                settingButton_.Enabled = enabled;
                pairingButton_.Enabled = enabled;
            }
            catch (NullReferenceException)
            {
                // The managers are being taken down.
            }
        }

        /// <summary>
        /// A start from the button allows InitRetryCount retries; each retry uses one.
        /// </summary>
        async Task startReception(bool byOperator)
        {
            MainManager mainManager = Program.mainManager_;
            // The retry timer is stopped first, so no timed retry fires while this attempt runs.
            mainManager.InitRetryTimerStop();
            if (byOperator)
                retriesLeft_ = InitRetryCount;
            else if (retriesLeft_ > 0)
                retriesLeft_--;

            busy_ = true;
            refresh();
            Messaging_Enums.ErrorCode result = await mainManager.onUiRequestedTabletStarted();
            busy_ = false;

            // NotRegistered ends the attempt as success does, and no retry is scheduled.
            if (result == Messaging_Enums.ErrorCode.NoError || result == Messaging_Enums.ErrorCode.NotRegistered)
            {
                retriesLeft_ = 0;
            }
            else
            {
                // Only an operator start shows an error box; retries fail without one.
                if (byOperator)
                    uiOrchestrator_.displayError(result);
                if (retriesLeft_ > 0)
                {
                    mainManager.state = MainState.ReceptionOpenRetry;
                    mainManager.InitRetryTimerStart();
                }
                else
                {
                    mainManager.state = MainState.Initial;
                }
            }
            refresh();
        }

        async Task closeReception()
        {
            busy_ = true;
            refresh();
            await Program.mainManager_.onUiRequestedReceptionClose();
            busy_ = false;
            refresh();
        }

        async Task checkPairReader()
        {
            MainManager mainManager = Program.mainManager_;
            // PairReaderCheck runs on the thread pool; the await resumes on the UI thread, where
            // PariReader is set and the labels are redrawn.
            mainManager.PariReader = await Task.Run(() => mainManager.PairReaderCheck());
            refresh();
        }
    }
}
