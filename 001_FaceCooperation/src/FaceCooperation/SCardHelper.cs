using System.Windows.Forms;

namespace FaceCooperation
{
    /// <summary>
    /// Holds one operator prompt about the card reader: TaskReg registers it (null clears it) and
    /// TaskExec shows it and waits for OK.
    /// </summary>
    public static class SCardHelper
    {
        static string message_;
        static string caption_;

        public static void TaskReg(string message, string caption = null)
        {
            message_ = message;
            caption_ = caption;
        }

        public static void TaskExec()
        {
            if (message_ == null)
                return;
            MessageBox.Show(message_, caption_ ?? "", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    public static class ComLib
    {
        /// <summary>
        /// Log sources.
        /// </summary>
        public static class AUTHKIND
        {
            public const string PC = "PC";
        }
    }
}
