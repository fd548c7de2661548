using System;
using System.Threading;

namespace FaceCooperation
{
    /// <summary>
    /// After the reader has been reset, polls the engine until the card is out of the configured
    /// reader, then calls the action once and stops.
    /// </summary>
    public class CardEjectTimer
    {
        const int pollMillisec_ = 500;
        Config config_;
        OnshiAuthEngine onshiAuthEngine_;
        System.Threading.Timer timer_;
        Action action_;
        object lock_ = new object();

        public CardEjectTimer(Config config, OnshiAuthEngine onshiAuthEngine)
        {
            config_ = config;
            onshiAuthEngine_ = onshiAuthEngine;
        }

        public void start(Action action)
        {
            lock (lock_)
            {
                if (timer_ != null)
                    timer_.Dispose();
                action_ = action;
                timer_ = new System.Threading.Timer(poll, null, pollMillisec_, pollMillisec_);
            }
        }

        void poll(object unused)
        {
            Action action;
            lock (lock_)
            {
                if (timer_ == null || onshiAuthEngine_.CheckCardEject(config_.readerName) == OnshiError.E_CARD_NOT_EJECT)
                    return;
                timer_.Dispose();
                timer_ = null;
                action = action_;
                action_ = null;
            }
            action();
        }
    }
}
