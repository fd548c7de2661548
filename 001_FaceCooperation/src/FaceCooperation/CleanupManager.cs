using System;
using System.Threading.Tasks;
using Messaging_Enums;

namespace FaceCooperation
{
    /// <summary>
    /// Closes reception on the tablet: tells it that reception is closed, which it answers with
    /// BeginUpdates, and runs the update manager with the shutdown ending, so that a pending
    /// update is sent before the tablet shuts down. Completes when the update manager does, or at
    /// once when no tablet is connected.
    /// </summary>
    public class CleanupManager
    {
        ApiRequest apiRequest_;
        UiOrchestrator uiOrchestrator_;
        TabletTracking tabletTracking_;
        UpdateManager updateManager_;
        Func<Task> onComplete_;
        Communications.Messaging messaging_;
        bool running_ = false;

        public CleanupManager(ApiRequest apiRequest, UiOrchestrator uiOrchestrator, TabletTracking tabletTracking,
            UpdateManager updateManager, Func<Task> onComplete)
        {
            apiRequest_ = apiRequest;
            uiOrchestrator_ = uiOrchestrator;
            tabletTracking_ = tabletTracking;
            updateManager_ = updateManager;
            onComplete_ = onComplete;
        }

        public void updateResources(Communications.Messaging messaging)
        {
            messaging_ = messaging;
        }

        public void releaseResources()
        {
            messaging_ = null;
        }

        public string GetDescription()
        {
            return running_ ? updateManager_.GetDescription() : tabletTracking_.GetDescription();
        }

        public void start()
        {
            if (running_)
                return;
            running_ = true;

            if (!tabletTracking_.closeReception() || messaging_ == null)
            {
                onUpdateManagerComplete();
                return;
            }
            messaging_.sendMessage(MessageType.ReceptionClosed);
            updateManager_.start(onUpdateManagerComplete, false, PreferedEnding.Shutdown);
        }

        void onUpdateManagerComplete()
        {
            if (!running_)
                return;
            running_ = false;
            onComplete_();
        }

        /// <summary>
        /// Safe before start, twice, and from inside the completion callback.
        /// </summary>
        public void stop()
        {
            if (!running_)
                return;
            running_ = false;
            updateManager_.stop();
        }
    }
}
