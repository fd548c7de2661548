/*
 * Takes messages from the tablet link, drops any whose payload is shorter than its handler reads,
 * and queues the rest in arrival order. A background worker takes them one at a time, maps each
 * type to a manager's handler and starts the handler on the thread pool, waiting only until it has
 * begun. Faults are logged and not rethrown. The four managers are set after construction and read
 * only when a handler runs, so a handler that runs before its manager is set fails and is logged.
 * Messages queued before stop are still started.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;

namespace FaceCooperation
{
    /// <summary>
    /// Hands each tablet message to the manager that handles it. dispatch runs on the link's own
    /// thread, so it only checks and queues; a worker starts the handlers in arrival order without
    /// waiting for them, since handlers wait for later messages and some restart the link.
    /// </summary>
    public class MessageDispatcher
    {
        /// <summary>
        /// Set through the setters below. The handler lambdas read these fields when they run, not
        /// when the message is queued.
        /// </summary>
        MainManager mainManager_;
        UpdateManager updateManager_;
        StartupManager startupManager_;
        ProcessingManager processingManager_;

        /// <summary>
        /// Unbounded and first-in first-out, so dispatch never blocks the link's thread on a full
        /// queue.
        /// </summary>
        BlockingCollection<Tuple<MessageType, byte[]>> queue_ = new BlockingCollection<Tuple<MessageType, byte[]>>();
        Thread worker_;

        public MessageDispatcher()
        {
            worker_ = new Thread(run);
            worker_.Name = "MessageDispatcher";
            // A background thread, so a worker waiting on an empty queue does not keep the process
            // alive.
            worker_.IsBackground = true;
            worker_.Start();
        }

        public void setMainManager(MainManager mainManager) { mainManager_ = mainManager; }
        public void setUpdateManager(UpdateManager updateManager) { updateManager_ = updateManager; }
        public void setStartupManager(StartupManager startupManager) { startupManager_ = startupManager; }
        public void setProcessingManager(ProcessingManager processingManager) { processingManager_ = processingManager; }

        /// <summary>
        /// Bytes of payload each handler reads: a uint or int per argument.
        /// </summary>
        static int payloadNeeded(MessageType type)
        {
            // For example, SessionConfirm carries two ints read at offsets 0 and 4, hence 8; a
            // 6-byte payload is rejected in dispatch.
            switch (type)
            {
                case MessageType.ResendTabletBegin:
                case MessageType.SessionConfirm:
                    return 8;
                // TabletBeginStartup reads one int at offset 0. The other four types here pass the
                // whole array to their handlers, so 4 is a minimum length and any further bytes go
                // along unchanged.
                case MessageType.TabletBeginStartup:
                case MessageType.TabletAuthProceeded:
                case MessageType.ExecPinAuth:
                case MessageType.SpPinAuthRequest:
                case MessageType.PasscodeRequest:
                    return 4;
                default:
                    // Types not listed need no bytes, so their handlers may receive a null or
                    // empty payload.
                    return 0;
            }
        }

        public void dispatch(MessageType type, byte[] payload)
        {
            // A null payload counts as length 0, which passes only for types that need no bytes.
            int length = (payload == null) ? 0 : payload.Length;
            if (length < payloadNeeded(type))
            {
                Log.error("(Dispatch) " + type.ToString() + " payload too short: " + length.ToString(), "PC");
                return;
            }
            try
            {
                // Add throws InvalidOperationException once stop has completed adding; the catch
                // drops late messages from the link quietly.
                queue_.Add(Tuple.Create(type, payload));
            }
            catch (InvalidOperationException)
            {
                // Stopped: messages are no longer taken.
            }
        }

        Func<Task> handlerFor(MessageType type, byte[] p)
        {
            // Wraps a void handler as one that returns an already completed task. An exception it
            // throws still faults the Task.Run task, so it is logged the same way.
            Func<Action, Func<Task>> sync = (action) => () => { action(); return Task.CompletedTask; };
            switch (type)
            {
                // BitConverter reads in the machine's byte order. ResendTabletBegin and
                // SessionConfirm read two ints, at offsets 0 and 4.
                case MessageType.TabletBeginStartup: return () => startupManager_.onTabletBeginStartup(BitConverter.ToInt32(p, 0));
                case MessageType.ResendTabletBegin: return () => startupManager_.onResendTabletBegin(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
                case MessageType.SessionConfirm: return () => startupManager_.onSessionConfirm(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
                case MessageType.TabletVersion: return () => startupManager_.onTabletVersion(p);
                case MessageType.RecordTabletLog: return () => startupManager_.onRecordTabletLog(p);
                case MessageType.RecordSaffeLog: return () => startupManager_.onRecordSaffeLog(p);
                case MessageType.TabletInitFinished: return () => startupManager_.onTabletInitFinished();
                case MessageType.TabletSetupComplete: return sync(() => startupManager_.onTabletSetupComplete());

                case MessageType.BeginUpdates: return () => updateManager_.onBeginUpdates();
                case MessageType.ReadyToUpdate: return () => updateManager_.onReadyToUpdate();
                case MessageType.AppUpdateComplete: return () => updateManager_.onAppUpdateComplete();
                case MessageType.OsUpdateComplete: return () => updateManager_.onOsUpdateComplete();
                case MessageType.UpdateCancel: return () => updateManager_.onUpdateCancel();

                case MessageType.TabletAuthStarted: return sync(() => processingManager_.onTabletAuthStarted());
                case MessageType.TabletAuthProceeded: return () => processingManager_.onTabletAuthProceeded(p);
                case MessageType.PinAuthPinsLeft: return () => processingManager_.onPinAuthPinsLeft();
                case MessageType.ExecPinAuth: return sync(() => processingManager_.onExecPinAuth(p));
                case MessageType.RecordInsurance: return sync(() => processingManager_.onRecordInsurance(p));
                case MessageType.RecordInsuranceFaceAuthFail: return sync(() => processingManager_.onRecordInsuranceFaceAuthFail(p));
                case MessageType.TermsComfirm: return () => processingManager_.onTermsComfirm();
                case MessageType.SpRequest: return sync(() => processingManager_.onSpRequest());
                case MessageType.SpBioAuthRequest: return () => processingManager_.onSpBioAuthRequest();
                case MessageType.SpPinAuthRequest: return () => processingManager_.onSpPinAuthRequest(p);
                case MessageType.SpFinishSignal: return () => processingManager_.onSpFinishSignal(p);
                case MessageType.SpRetrySignal: return () => processingManager_.onSpRetrySignal();
                case MessageType.StaffModeRequest: return () => processingManager_.onStaffModeRequest();
                case MessageType.PasscodeRequest: return () => processingManager_.onPasscodeRequest(p);
                case MessageType.PasscodeCancel: return () => processingManager_.onPasscodeCancel();
                case MessageType.FirstLinkConfirm: return sync(() => processingManager_.onFirstLinkConfirm());
                case MessageType.FirstLinkComplete: return () => processingManager_.onFirstLinkComplete();
                case MessageType.ErrorCleared: return sync(() => processingManager_.onErrorCleared());
                // Unknown types give null, which run logs and skips.
                default: return null;
            }
        }

        /// <summary>
        /// Each handler runs on the pool; the worker only waits until it has begun, so the next
        /// message's handler begins after it.
        /// </summary>
        void run()
        {
            // Blocks while the queue is empty, and ends once adding is completed and the queue has
            // drained.
            foreach (var message in queue_.GetConsumingEnumerable())
            {
                MessageType type = message.Item1;
                Func<Task> handler = handlerFor(type, message.Item2);
                if (handler == null)
                {
                    Log.error("(Dispatch) no handler for " + type.ToString(), "PC");
                    continue;
                }
                var begun = new ManualResetEventSlim(false);
                // Task.Run with a Func<Task> unwraps the handler's task, so the continuation also
                // sees faults from async handlers. OnlyOnFaulted leaves success and cancellation
                // unlogged.
                Task.Run(() => { begun.Set(); return handler(); }).ContinueWith(
                    task => Log.exError(task.Exception.GetBaseException(), "(Dispatch) " + type.ToString() + " failed"),
                    TaskContinuationOptions.OnlyOnFaulted);
                // Waiting for begun keeps the start order equal to the arrival order. Waiting for
                // the handler itself would stall every later message behind a handler that awaits
                // a later message.
                begun.Wait();
            }
        }

        public void stop()
        {
            // A second call returns at once.
            if (queue_.IsAddingCompleted)
                return;
            queue_.CompleteAdding();
            // Join is skipped when stop runs on the worker, since a thread cannot wait for itself.
            // Otherwise it waits up to 1000 ms for the worker to drain the queue and exit.
            if (Thread.CurrentThread != worker_)
                worker_.Join(1000);
        }
    }
}
