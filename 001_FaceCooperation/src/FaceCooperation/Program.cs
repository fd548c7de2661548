/*
 * Entry point: sets up visual styles and the UI thread's synchronization context, opens the log
 * and loads the configuration. If the load returns false or throws, it shows one error box and
 * ends. Otherwise it builds the orchestrator, the main manager and the main window, then runs the
 * window's message loop. When the loop exits, it closes the manager and the log. The static fields
 * are the globals the main window reads.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace FaceCooperation
{
    static class Program
    {
        public static Config config_;
        public static MainManager mainManager_;
        public static ReaderManagementForm readerManagementForm_;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The UI thread's context, so that the UI orchestrator can schedule dialogs on it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Log.openLog();

            config_ = new Config();
            string failure = null;
            try
            {
                if (!config_.load())
                    failure = "カードリーダー EXC-9000 が見つかりません。";
            }
            catch (Exception e)
            {
                Log.exError(e, "(Program) Config load Exception");
                failure = e.Message;
            }
            if (failure != null)
            {
                MessageBox.Show("設定を読み込めませんでした。\n" + failure, "FaceCooperation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Log.closeLog();
                return;
            }

            UiOrchestratorImpl uiOrchestrator = new UiOrchestratorImpl();
            mainManager_ = new MainManager(config_, uiOrchestrator);
            readerManagementForm_ = new ReaderManagementForm(uiOrchestrator);
            // readerManagementForm_ is assigned before Run, so the window's post helper can find
            // it.
            Application.Run(readerManagementForm_);

            mainManager_.close();
            Log.closeLog();
        }
    }
}
