/*
 * Holds the state shared by the startup and processing managers for a customer run: mode,
 * identifiers, result flags and completion sources used to wait on steps. OCR pins pass from a
 * producer to getOcrPin through a queue and a semaphore with one signal per pin. Each pin carries
 * a session number, and clearOcrPins moves to a new session so that pins from earlier sessions are
 * skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Communications_Resources;
using Messaging_Enums;

namespace FaceCooperation
{
    public class ProcessingState
    {
        public Mode mode = Mode.UNASSISTED_FULL;
        public ErrorCode error;

        public string insuranceId = string.Empty;
        public byte[] portrait = new byte[0];
        public string pinB = "";
        public string staffID = "";

        private ConcurrentQueue<Tuple<uint, string>> pins = new ConcurrentQueue<Tuple<uint, string>>();
        private SemaphoreSlim pinSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Waits for a signal, takes one entry and repeats until the entry's session equals
        /// ocrSession; older entries are discarded. For example, with ocrSession 4 and a queue of
        /// (3,"x") then (4,"y"), "x" is dropped and "y" is returned.
        /// </summary>
        public async Task<string> getOcrPin()
        {
            Tuple<uint, string> result;
            do
            {
                await pinSignal.WaitAsync();
                pins.TryDequeue(out result);
                Log.diag("getOcrPin " + result.ToString() + " <=> " + ocrSession.ToString());
            } while (result.Item1 != ocrSession);
            return result.Item2;
        }

        /// <summary>
        /// The session is incremented first, so pins sent later with the old number are skipped;
        /// then one entry is removed for each pending signal.
        /// </summary>
        public void clearOcrPins()
        {
            ++ocrSession;
            while (pinSignal.CurrentCount > 0)
            {
                pinSignal.Wait();
                pins.TryDequeue(out _);
            }
        }

        public void sendOcrPin(uint session, string pin)
        {
            // The pin is enqueued before the release, so a woken getOcrPin finds it in the queue.
            pins.Enqueue(new Tuple<uint, string>(session, pin));
            pinSignal.Release();
        }

        /// <summary>
        /// 再認証かどうか
        /// </summary>
        public bool needsFirstReg = false;

        /// <summary>
        /// 期限間近の契約書かどうか
        /// </summary>
        public bool isExpiring = false;

        /// <summary>
        /// リセッターかどうか
        /// </summary>
        public bool requiresResetter = false;

        /// <summary>
        /// 生体認証に失敗し７桁のPIN認証を行ったかどうか
        /// </summary>
        public bool pinRecordFlag = false;

        /// <summary>
        /// 確認番号取得待ちしたかどうかのフラグ
        /// </summary>
        public bool waitVerificationNumberB = false;

        public AuthType authType;

        public bool DelayedErr = false;

        public bool CertificateExpired = false;

        /// <summary>
        /// Changed only by clearOcrPins, which adds one.
        /// </summary>
        public uint ocrSession = 0;

        // 被保険者情報を表示する前に、被保険者証を記録するために使う
        public TaskCompletionSource<bool> recordInsuranceComplete = null;

        // receptionStateが2（顔認証後）に遷移した後に真となる
        public TaskCompletionSource<bool> clientProcessingComplete = null;

        public TaskCompletionSource<bool> spEjectComplete = null;

        /// <summary>
        /// A completion source is created only if none exists; an existing one is kept, along with
        /// any waiters already on it.
        /// </summary>
        public void setInsuranceId(string insuranceId_)
        {
            if (recordInsuranceComplete == null)
            {
                recordInsuranceComplete = new TaskCompletionSource<bool>();
            }
            insuranceId = insuranceId_;
        }
    }
}
