using System.Diagnostics;

namespace FaceCooperation
{
    /// <summary>
    /// Board Reset logic before update by using the PCSC_ABCM6 RF-off resetter
    /// </summary>
    internal class SmartCardResetEngine
    {
        /// <summary>
        /// File name of the resetter executable.
        /// </summary>
        private const string PcscExeName = @"PCSC_ABCM6_RfOff_Resetter.exe";

        /// <summary>
        /// Relative path, so it resolves against the process's current directory, not necessarily
        /// the executable's folder.
        /// </summary>
        private const string PcscFolderPath = @".\PCSC_ABCM6_RfOff_Resetter";

        /// <summary>
        /// Reset by using PCSC_ABCM6
        /// </summary>
        public static void reset(string readerName)
        {
            // Starts the resetter as a separate hidden process. The call blocks until that process
            // exits, so callers wait out the whole reset.
            ProcessStartInfo processInfo = new ProcessStartInfo();
            // With shell execute on, the working directory set below is also where the executable
            // is looked up, so the bare file name resolves inside the resetter folder.
            processInfo.UseShellExecute = true;
            processInfo.FileName = PcscExeName;
            processInfo.WorkingDirectory = PcscFolderPath;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process process = Process.Start(processInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
