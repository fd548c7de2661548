/*
 * Defines the UI requests the rest of the program makes and two ways of answering them. The
 * abstract base keeps the enabled flag and sends enableUI, disableUI and both label helpers
 * through the single updateUI hook, so each subclass decides what a refresh does.
 * UiOrchestratorImpl hands error display, refreshes and reader-pair updates to static
 * ReaderManagementForm methods on thread-pool tasks it does not await. It also moves the loading
 * dialog onto the UI thread through a scheduler captured at construction. UiOrchestratorTest shows
 * nothing and records each request in public fields.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using System.Windows.Forms;


namespace FaceCooperation {
    /// <summary>
    /// 各種UIへの要求を統括するクラス
    /// </summary>
    public abstract class UiOrchestrator {
        /// <summary>
        /// Public so the form code can read it. enableUI and disableUI set it before requesting a
        /// refresh, so the refresh sees the new value.
        /// </summary>
        public bool uiEnabled_;

        public abstract void displayError(Messaging_Enums.ErrorCode error);
        public abstract void updateUI();
        public abstract void displayLoading();
        public abstract void closeLoading();
        public abstract void updatePairReader();

        /// <summary>
        /// UIを無効にする
        /// </summary>
        public void disableUI() {
            this.uiEnabled_ = false;
            this.updateUI();
        }

        /// <summary>
        /// UIを有効にする
        /// </summary>
        public void enableUI() {
            this.uiEnabled_ = true;
            this.updateUI();
        }

        /// <summary>
        /// UIの状態表示を更新する
        /// </summary>
        public void UpdateStatusLabel() {
            // The status and mode label helpers do the same thing: both trigger one full updateUI.
            this.updateUI();
        }

        /// <summary>
        /// UIのモード表示を更新する
        /// </summary>
        public void UpdateModeSetLabel() {
            this.updateUI();
        }
    }

    public class UiOrchestratorImpl: UiOrchestrator {
        /// <summary>
        /// Captured from the creating thread's synchronization context;
        /// FromCurrentSynchronizationContext throws InvalidOperationException if that thread has
        /// none.
        /// </summary>
        private TaskScheduler uiTaskScheduler_;
        /// <summary>
        /// Read and written only inside tasks queued on uiTaskScheduler_, so every access happens
        /// on the UI thread and the null checks need no locking.
        /// </summary>
        private Form loadingForm_;

        /// <summary>
        /// Made on the UI thread, whose scheduler shows and closes the loading dialog.
        /// </summary>
        public UiOrchestratorImpl() {
            this.uiTaskScheduler_ = TaskScheduler.FromCurrentSynchronizationContext();
        }

        public override void displayError(Messaging_Enums.ErrorCode error) {
            // Task.Run returns at once, so the caller continues before the form method runs, and
            // separate requests may run in any order relative to each other.
            Task.Run(() => {
                ReaderManagementForm.displayError(error);
            });
        }

        public override void updateUI() {
            Task.Run(() => {
                ReaderManagementForm.ExecUpdateUI();
            });
        }

        public override void updatePairReader() {
            Task.Run(() => {
                ReaderManagementForm.PairUpdateUI();
            });
        }

        public override void displayLoading() {
            // The dialog is shown through the UI thread's scheduler, whichever thread calls.
            Task.Factory.StartNew(() => {
                // A second displayLoading closes the tracked dialog first, so at most one dialog
                // is tracked at a time.
                if (loadingForm_ != null) {
                    loadingForm_.Close();
                    loadingForm_ = null;
                }
                this.loadingForm_ = new LoadDialog();
                this.loadingForm_.Show();
                // TopMost is set after Show, and Refresh paints the dialog at once, before the UI
                // thread returns to its message loop.
                this.loadingForm_.TopMost = true;
                this.loadingForm_.Refresh();
            }, CancellationToken.None, TaskCreationOptions.None, this.uiTaskScheduler_);
        }

        public override void closeLoading() {
            Task.Factory.StartNew(() => {
                // With no dialog open this does nothing, so repeated closes or a close before any
                // display are allowed.
                if (loadingForm_ == null) {
                    return;
                }

                loadingForm_.Close();
                loadingForm_ = null;

            }, CancellationToken.None, TaskCreationOptions.None, this.uiTaskScheduler_);
        }
    }

    /// <summary>
    /// Each override stores the latest request in a public field instead of touching a form;
    /// updatePairReader records nothing.
    /// </summary>
    public class UiOrchestratorTest: UiOrchestrator {

        public bool updateRequested;
        public Messaging_Enums.ErrorCode errorSent;
        public bool loadingShowing;

        public UiOrchestratorTest() {
        }

        public override void displayError(Messaging_Enums.ErrorCode error) {
            this.errorSent = error;
        }

        public override void updateUI() {
            this.updateRequested = true;
        }

        public override void displayLoading() {
            this.loadingShowing = true;
        }

        public override void closeLoading() {
            this.loadingShowing = false;
        }

        public override void updatePairReader() { }
    }
}
