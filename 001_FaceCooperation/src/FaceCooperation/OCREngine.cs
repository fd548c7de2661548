/*
 * Runs an external OCR program and reads a 14-byte PIN from it over a local TCP connection on port
 * 9999. start launches the program hidden from its own folder and then checks for it by process
 * name. stop kills every process with that name. getPortraitPin connects and reads exactly 14
 * bytes. On any failure it restarts the program with stop, a 100 ms pause and start, and returns
 * OCRPinReadFailed with a null array, so the caller has to call again to get a PIN.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Sockets;


using System.Diagnostics;
using System.Management;
using Communications;

namespace FaceCooperation
{
    public class OCREngine
    {

        /// <summary>
        /// The name used to find running processes is the file name without ".exe", matching
        /// ocrExeName.
        /// </summary>
        private const string ocrProcessName = "shiharaikikin-ocr";
        private const string ocrExeName = "shiharaikikin-ocr.exe";
        private const string ocrFolderPath = @".\matsumura-shiharaikikin-ocr";

        public async void start() {
            
            var process = new ProcessStartInfo();
            process.UseShellExecute = true;
            process.FileName = ocrExeName;
            process.WorkingDirectory = ocrFolderPath;
            process.WindowStyle = ProcessWindowStyle.Hidden;
            Communications.Log.info("(Initialize) OCR Process Start ", "PC");
            try {
                // Disposing the Process object only releases its handle; the launched program
                // keeps running.
                using (Process proc = Process.Start(process)) {
                }
            } catch (System.Exception e) {
                Communications.Log.error("(Initialize) OCR Process Exception: " + e.Message, "PC");
            }

            // The check runs right after launch, so a program that exits soon afterwards can still
            // be logged as active.
            var ocrProcesses = Process.GetProcessesByName(ocrProcessName);
            if (ocrProcesses.Length > 0) {
                Communications.Log.info("(Initialize) OCR Process Active", "PC");
            } else {
                Communications.Log.error("(Initialize) OCR Process Inactive ", "PC");
            }
        }

        public void stop() {
            Communications.Log.info("(Initialize) OCR Process Stop", "PC");

            var ocrProcesses = Process.GetProcessesByName(ocrProcessName);
            // Every process with that name is targeted. Errors from Kill, such as a process that
            // has already exited, are ignored so the loop goes on.
            foreach (var p in ocrProcesses) {
                try { 
                    p.Kill();
                } catch { }
            }
        }

        public async Task<(Messaging_Enums.ErrorCode, byte[] ocrPin)> getPortraitPin() {
            try {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {

                    socket.Connect("localhost", 9999);

                    // The PIN is a fixed 14 bytes. Any extra bytes sent on the connection are
                    // never read.
                    int pinCodeLength = 14;
                    byte[] recieveBuffer = new byte[pinCodeLength];
                    // A receive may return fewer than 14 bytes, so it is repeated until all have
                    // come; a connection closed before that is a failure.
                    int recieveLn = 0, segmentLn = 1;
                    while (recieveLn < pinCodeLength && segmentLn > 0) {
                        segmentLn = await socket.ReceiveAsync(new ArraySegment<byte>(recieveBuffer, recieveLn, pinCodeLength - recieveLn), SocketFlags.None);
                        recieveLn += segmentLn;
                    }
                    if (recieveLn < pinCodeLength) {
                        throw new IOException("PIN cut short: " + recieveLn + " bytes");
                    }
                    return (
                        Messaging_Enums.ErrorCode.NoError,
                        recieveBuffer
                    );
                }
            } catch (Exception e) {
                Communications.Log.error("(OCR) Exception: " + e.Message, "PC");
                Communications.Log.error("(OCR) Auto Restarting", "PC");


                // The restart lets a later call find a fresh OCR process; this call still returns
                // a failure.
                stop();
                await Task.Delay(100);
                start();
            }

            return (Messaging_Enums.ErrorCode.OCRPinReadFailed, null);
        }
    }

}
