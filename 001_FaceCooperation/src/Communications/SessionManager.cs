/*
 * Runs a sequenced, acknowledged message session over a byte transport on its own thread, driven
 * by a state machine in run. The constructor wires the input path, where a ReadPoller pulls bytes
 * from the core, the Depacketizer turns them into headers and payloads, and recvPacket queues
 * them. Outgoing packets go through sendPacket to the Packetizer, which writes to the core.
 * Callers use start, send and stop; send and recvPacket only enqueue and release readyItem_, while
 * state changes and queue draining happen on the session thread. Data goes out stop-and-wait: each
 * message waits for an Ack with its sequence before the next is sent, is resent on timeout up to a
 * retry limit, and received data is passed on in sequence order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Communications
{
    public class SessionManager
    {
        private CommsConfig config_;
        private CommsClock clock_;
        private CommsCore core_;
        private ReadPoller readPolling_;
        private Packetizer packetizer_;
        private Depacketizer depacketizer_;
        /// <summary>
        /// Receives each in-order data payload; it is called on the session thread from
        /// handleRecPacket.
        /// </summary>
        private Action<byte[]> yeildDataPayload_;

        /// <summary>
        /// Each value selects one branch of run; TimedOut and UnexpectedBackoff both end with the
        /// transport shut down and the state set to Disconnected, from which run reconnects.
        /// </summary>
        private enum SessionState
        {
            Disconnected,
            StartingSession,
            Processing,
            SessionReset,
            TimedOut,
            UnexpectedBackoff,
        }

        SessionState stateActual_ = SessionState.Disconnected;
        /// <summary>
        /// Every assignment goes through this setter and is logged.
        /// </summary>
        private SessionState state_
        {
            get
            {
                return stateActual_;
            }
            set
            {
                stateActual_ = value;
                Log.diag("SessionManager state updated:" + state_.ToString());
            }
        }

        /// <summary>
        /// Serialises start and stop only; the session thread never takes it.
        /// </summary>
        private SemaphoreSlim mutex_ = new SemaphoreSlim(1);
        /// <summary>
        /// sendSequence_ is stamped on the data job in flight and advances only on a matching Ack;
        /// recvSequence_ is the next data sequence accepted. Both return to 1 on every session
        /// reset, so both ends must reset together.
        /// </summary>
        UInt32 sendSequence_ = 1;
        UInt32 recvSequence_ = 1;
        /// <summary>
        /// Timestamps in milliseconds from clock_, with 0 meaning none yet; lastSessionOpenExpires_
        /// is the earliest time another SessionStart may be queued.
        /// </summary>
        double lastActivity_ = 0;
        double lastHeartbeat_ = 0;
        double lastSessionOpenExpires_ = 0;
        UInt32 currentRetries_ = 0;
        /// <summary>
        /// Time of the last send of the current job; setting it to 0 makes updateCurrentSendJob
        /// treat the job as overdue once the clock is past the ack timeout.
        /// </summary>
        double currentJobStartTime_ = 0;
        /// <summary>
        /// Non-null means a data job is in flight; it is the head of sendDataQueue_, peeked and not
        /// yet removed.
        /// </summary>
        List<byte[]> currentJobData_ = null;
        /// <summary>
        /// Counts wake-ups from recvPacket, send and stop; handleProcessing waits on it so the loop
        /// sleeps while idle.
        /// </summary>
        SemaphoreSlim readyItem_ = new SemaphoreSlim(0);
        /// <summary>
        /// Each item holds the header, the payload and whether the payload passed validation.
        /// </summary>
        ConcurrentQueue<Tuple<PacketHeader, byte[], bool>> recvQueue_ = new ConcurrentQueue<Tuple<PacketHeader, byte[], bool>>();
        /// <summary>
        /// Control packets as (type, sequence) with no payload, sent ahead of data by
        /// handlePriortySending.
        /// </summary>
        ConcurrentQueue<Tuple<PacketHeader.Type, UInt32>> signalSendQueue_ = new ConcurrentQueue<Tuple<PacketHeader.Type, UInt32>> ();
        /// <summary>
        /// Each entry is one message made of byte array chunks; it stays at the head until
        /// acknowledged.
        /// </summary>
        ConcurrentQueue<List<byte[]>> sendDataQueue_ = new ConcurrentQueue<List<byte[]>>();
        bool running_ = false;
        Thread thread_;

        /// <summary>
        /// When makeCore yields null, the remaining fields stay null and start returns false.
        /// </summary>
        public SessionManager(CommsConfig config, CommsClock clock, Action<byte[]> yeildDataPayload )
        {
            config_ = config;
            clock_ = clock;
            yeildDataPayload_ = yeildDataPayload;
            core_ = makeCore(config);

            if (core_ == null)
                return;
        
            packetizer_ = new Packetizer((List<byte[]> data)=> { core_.write(data); });

            depacketizer_ = new Depacketizer(
                config, (PacketHeader header, byte[] payload, bool valid)=>
                {
                    recvPacket(header, payload, valid);
                });

            readPolling_ = new ReadPoller(()=> { return core_.readAll(); },
                (byte[] data )=>
                {
                    depacketizer_.process(data);
                });
        }

        /// <summary>
        /// Only Serial and SoftLoop get a core; Socket and any other type give null, which leaves
        /// the manager unable to start.
        /// </summary>
        private CommsCore makeCore(CommsConfig config)
        {
            if (config.type_ == CommsConfig.Type.Serial )
            {
                return new SerialCore(config);
            }
            else if (config.type_ == CommsConfig.Type.Socket)
            {
                return null;
            }
            else if (config.type_ == CommsConfig.Type.SoftLoop)
            {
                return new SoftCore(config);
            }

            return null;
        }

        /// <summary>
        /// Full reset: session counters plus all three queues, so unsent data is discarded.
        /// </summary>
        private void clearAllJobs( )
        {
            resetSessionState();

            // A new semaphore drops any pending Release counts instead of draining them one by
            // one.
            readyItem_ = new SemaphoreSlim(0);
            QueueUtils.clear(ref recvQueue_);
            QueueUtils.clear(ref signalSendQueue_);
            QueueUtils.clear(ref sendDataQueue_);
        }

        /// <summary>
        /// Resets counters and timers but leaves the queues, so queued outgoing data survives a
        /// session restart and is resent starting at sequence 1.
        /// </summary>
        private void resetSessionState()
        {
            currentJobData_ = null;
            sendSequence_ = 1;
            recvSequence_ = 1;
            lastSessionOpenExpires_ = 0;
            lastHeartbeat_ = 0;
            lastActivity_ = 0;
            currentRetries_ = 0;
            currentJobStartTime_ = 0;
            currentJobData_ = null;
        }

        /// <summary>
        /// Returns false until lastSessionOpenExpires_ passes, rate-limiting SessionStart attempts.
        /// </summary>
        private bool handleOpenSession( )
        {
            double now = clock_.nowMillisec( );
            if (now < lastSessionOpenExpires_)
                return false;

            Random r = new Random();
            // Example: a retry interval of 2000 ms and r.Next() % 1000 giving 437 allow the next
            // attempt no earlier than now + 2437 ms.
            lastSessionOpenExpires_ = now +  config_.sessionOpenRetryMillisec_ + r.Next() % 1000;

            queueSignalPacket(PacketHeader.Type.SessionStart, 0);
            return true;
        }

        /// <summary>
        /// Handshake: a peer's SessionStart makes this side reset, queue SessionStartAck and enter
        /// Processing; a SessionStartAck answering our start enters Processing; Reset only resets
        /// counters; other types are ignored while starting.
        /// </summary>
        private void handleStartupPacket( PacketHeader header, byte [] payload, bool validPayload )
        {
            switch( header.type_ )
            {
                case PacketHeader.Type.Reset:
                    {
                        Log.diag("handleStartupPacket -> Reset recieved");
                        resetSessionState();
                        break;
                    }
                case PacketHeader.Type.SessionStart:
                    {
                        Log.diag("handleStartupPacket -> SessionStart recieved");
                        resetSessionState();
                        queueSignalPacket(PacketHeader.Type.SessionStartAck, 0);
                        state_ = SessionState.Processing;
                        break;
                    }
                case PacketHeader.Type.SessionStartAck:
                    {
                        Log.diag("handleStartupPacket -> SessionStartAck recieved");
                        state_ = SessionState.Processing;
                        break;
                    }
                default:
                    {
                        Log.diag("handleStartupPacket -> RecvResetAck - sendSeq=1");
                        break;
                    }
            }
        }

        private void handleSessionReset()
        {
            resetSessionState();
            queueSignalPacket(PacketHeader.Type.Reset, 0);
            state_ = SessionState.StartingSession;
        }

        /// <summary>
        /// Drains only while still StartingSession, so once a packet moves the state to Processing,
        /// later packets such as data stay queued for handleReceieved.
        /// </summary>
        private bool handleStartupReceieved( )
        {
            bool actionTaken = false;

            while (recvQueue_.Count() > 0 && state_ == SessionState.StartingSession)
            {
                actionTaken = true;
                recvQueue_.TryDequeue(out var packet);
                handleStartupPacket(packet.Item1, packet.Item2, packet.Item3);
            }

            if (actionTaken)
                lastActivity_ = clock_.nowMillisec();

            return actionTaken;
        }

        /// <summary>
        /// Drops the in-flight job and pending signals but keeps sendDataQueue_ and the sequence
        /// counters.
        /// </summary>
        private void clearSenderState( )
        {
            currentJobData_ = null;
            currentJobStartTime_ = 0;
            QueueUtils.clear(ref signalSendQueue_);
        }

        private void queueSignalPacket(PacketHeader.Type type, UInt32 sequence)
        {
            signalSendQueue_.Enqueue(Tuple.Create(type, sequence));
        }

        private void handleRecPacket(PacketHeader header, byte[] payload, bool validPayload)
        {
            switch(header.type_)
            {
                // A handshake packet during Processing queues Reset and moves to
                // UnexpectedBackoff, which tears the connection down.
                case PacketHeader.Type.Reset:
                case PacketHeader.Type.SessionStart:
                case PacketHeader.Type.SessionStartAck:
                    {
                        Log.diag("handleRecvpacket -> Startup recieved");
                        queueSignalPacket(PacketHeader.Type.Reset, 0);
                        state_ = SessionState.UnexpectedBackoff;
                        break;
                    }
                case PacketHeader.Type.HeartBeat:
                    {
                        Log.diag("handleRecvpacket -> HeartBeat");
                        queueSignalPacket(PacketHeader.Type.HeartbeatAck, 0);
                        break;
                    }
                case PacketHeader.Type.Ack:
                    endCurrentSendJob(header.sequence_);
                    break;
                case PacketHeader.Type.NotAck:
                    setRetryCurrentSendJob(header.sequence_);
                    break;
                case PacketHeader.Type.Flush:
                    break;
                case PacketHeader.Type.Data:
                    // A corrupt data payload gets a NotAck with its sequence so the peer resends.
                    if (!validPayload)
                    {
                        queueSignalPacket(PacketHeader.Type.NotAck, header.sequence_);
                    }
                    else
                    {
                        // Valid data is always acknowledged, even when out of order, so a resend
                        // whose earlier Ack was lost is acknowledged again; only the expected
                        // sequence is delivered. Example: with recvSequence_ 5, sequence 4 is
                        // acked and dropped, while sequence 5 is acked, delivered and
                        // recvSequence_ becomes 6.
                        queueSignalPacket(PacketHeader.Type.Ack, header.sequence_);

                        if (header.sequence_  != recvSequence_)
                        {
                            Log.diag("Packet Recv - out of order packet filtered hdrseq:" + header.sequence_ + " expect:" + recvSequence_);
                        }
                        else
                        {
                            recvSequence_ = header.sequence_ + 1;
                            yeildDataPayload_(payload);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops draining once the state leaves Processing; any packet handled refreshes
        /// lastActivity_, which handleHeartbeats measures from.
        /// </summary>
        private bool handleReceieved( )
        {
            bool actionTaken = false;

            while (recvQueue_.Count() > 0 && state_ == SessionState.Processing)
            {
                actionTaken = true;
                recvQueue_.TryDequeue(out var packet);
                handleRecPacket(packet.Item1, packet.Item2, packet.Item3);
            }

            if (actionTaken)
                lastActivity_ = clock_.nowMillisec();

            return actionTaken;
        }

        /// <summary>
        /// Only receiving counts as activity. Example: with an inactivity limit of 5000 ms and a
        /// heartbeat timeout of 3000 ms, 5000 ms without packets queues a HeartBeat; if nothing
        /// arrives more than 3000 ms after that, the session goes TimedOut. Returns true whenever
        /// the inactivity limit has passed, even while only waiting for a reply.
        /// </summary>
        private bool handleHeartbeats( )
        {
            double now = clock_.nowMillisec();

            if ( now - lastActivity_ < config_.inactivityLimitMillisec_)
                return false;
                
            if( lastHeartbeat_ > lastActivity_)
            {
                if (now - lastHeartbeat_ > config_.heartbeatTimeOutMillsec_)
                {
                    state_ = SessionState.TimedOut;
                    return true;
                }
            }
            else
            {
                lastHeartbeat_ = now;
                queueSignalPacket(PacketHeader.Type.HeartBeat, 0);
            }

            return true;
        }

        /// <summary>
        /// Payload is null for signal packets; the summed chunk length is used only for the log
        /// line.
        /// </summary>
        private void sendPacket(PacketHeader.Type headerType, UInt32 sequence, List<byte []> payload)
        { 
            int sendSize = 0;
            if(payload != null)
            {
                for(int i=0;i<payload.Count;i++)
                {
                    sendSize += payload[i].Length;
                }
            }

            Log.diag("PACKET OUT: type:" + headerType.ToString()
                + " seq:" + sequence
                + " payload:" + sendSize 
                );

            packetizer_.sendPacket(headerType, sequence, payload);
        }

        /// <summary>
        /// Drains every queued signal before handleProcessing takes its data step.
        /// </summary>
        private bool handlePriortySending( )
        {
            bool actionTaken = (signalSendQueue_.Count() > 0);

            while (signalSendQueue_.Count() > 0)
            {
                signalSendQueue_.TryDequeue(out var send);
                Log.diag("Sending Signal" + send.Item1.ToString() + " seq:" + send.Item2);
                sendPacket(send.Item1, send.Item2, null);
            }

            return actionTaken;
        }

        /// <summary>
        /// Peeks rather than dequeues; the message is removed only by endCurrentSendJob on its Ack.
        /// </summary>
        private bool startNewSendJob()
        {
            if ( sendDataQueue_.Count() > 0)
            {
                sendDataQueue_.TryPeek(out currentJobData_);
                currentRetries_ = 0;
                currentJobStartTime_ = clock_.nowMillisec();
                sendPacket(PacketHeader.Type.Data, sendSequence_, currentJobData_);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A NotAck for the current sequence zeroes the start time so the next updateCurrentSendJob
        /// resends, counting a retry; NotAcks for other sequences are ignored.
        /// </summary>
        private void setRetryCurrentSendJob(UInt32 sequence)
        {
            if (sequence != sendSequence_)
            {
                Log.diag("Unexpected NAck - sendSeq=" + sendSequence_ + " hdrSeq:" + sequence);
                return;
            }

            currentJobStartTime_ = 0;
        }

        /// <summary>
        /// Example: with an ack timeout of 500 ms and retryLimit_ 3, the job is resent after each
        /// of three timeouts, and the fourth timeout raises currentRetries_ to 4, which exceeds the
        /// limit and moves the session to TimedOut. The message stays in sendDataQueue_ and is sent
        /// first after reconnecting.
        /// </summary>
        private bool updateCurrentSendJob()
        {
            double now = clock_.nowMillisec();
            if (now - currentJobStartTime_ <= config_.ackTimeOutMillsec_)
                return false;

            currentRetries_++;
            if (currentRetries_ > config_.retryLimit_)
            {
                Log.diag("Packet Send - RETRY - limit for:" + sendSequence_);
                state_ = SessionState.TimedOut;
                currentJobData_ = null;
                return true;
            }

            Log.diag("Packet Send - RETRY - Ack Timeout occured resending:" + sendSequence_);
            currentJobStartTime_ = clock_.nowMillisec();
            sendPacket(PacketHeader.Type.Data, sendSequence_, currentJobData_);
            return true;
        }

        /// <summary>
        /// Only an Ack matching sendSequence_ completes the job; it removes the queue head and
        /// advances the sequence.
        /// </summary>
        private void endCurrentSendJob(UInt32 sequence)
        {
            if (sequence != sendSequence_)
            {
                Log.diag("Unexpected Ack - sendSeq=" + sendSequence_ + " hdrSeq:" + sequence);
                return;
            }

            if (sendDataQueue_.Count() > 0)
                sendDataQueue_.TryDequeue(out currentJobData_);

            sendSequence_ += 1;
            currentJobData_ = null;
            currentRetries_ = 0;
            currentJobStartTime_ = 0;
        }

        /// <summary>
        /// Blocks the session thread for a random 500 to 2999 ms in 20 ms steps, clearing every
        /// queue and counter on each step, so anything given to send during the backoff is
        /// discarded; it then shuts down the transport for run to reconnect.
        /// </summary>
        private void handleBackoff()
        {
            Random r = new Random();

            double now = clock_.nowMillisec();
            double endTime = now + r.Next(500,3000);

            while (now < endTime)
            {
                Task.Delay(20).Wait();
                now = clock_.nowMillisec();

                clearAllJobs();
            }

            handleShutdown();
            state_ = SessionState.Disconnected;
        }

        /// <summary>
        /// Clears leftover depacketizer input from the previous connection; on core failure it
        /// stops the core and returns false so run waits reconnectTimeoutMillsec_ before retrying.
        /// The poller starts only once the core reports ok.
        /// </summary>
        private bool handleConnect( )
        {
            depacketizer_.clear();
            core_.start( );
            if (!core_.isOk())
            {
                core_.stop();
                return false;
            }

            readPolling_.start();
            return true;
        }

        /// <summary>
        /// Received handshake packets and pending signals come first; a SessionStart is attempted
        /// only when neither produced work, and it is sent in the same pass.
        /// </summary>
        private void handleSessionStartup( )
        {
            bool actionTaken = false;

            actionTaken |= handleStartupReceieved();
            actionTaken |= handlePriortySending();

            if (!actionTaken)
            {
                actionTaken |= handleOpenSession();
                actionTaken |= handlePriortySending();
            }

            if (!actionTaken && state_ == SessionState.StartingSession)
            {
                Task.Delay(20).Wait();
            }
        }

        /// <summary>
        /// Order per pass: receive, heartbeats, signals, then one data step, either starting a job
        /// or checking the current one for timeout.
        /// </summary>
        private void handleProcessing( )
        {
            // The result is ignored; the wait ends on a release or after recheckMillsec_, so
            // timeouts are checked at least that often.
            readyItem_.Wait(config_.recheckMillsec_);

            bool actionTaken = false;

            actionTaken |= handleReceieved();
            // Returns as soon as the state changes, so run handles the new state on its next pass.
            if (state_ != SessionState.Processing)
                return;
            
            actionTaken |= handleHeartbeats();
            if (state_ != SessionState.Processing)
                return;

            actionTaken |= handlePriortySending();
            if (currentJobData_ == null)
                actionTaken |= startNewSendJob();
            else
                actionTaken |= updateCurrentSendJob();

            if (!actionTaken && state_ == SessionState.Processing )
            {
                Task.Delay(20).Wait();
            }
        }

        private void handleShutdown( )
        {
            core_.stop( );
            readPolling_.stop( );
        }

        /// <summary>
        /// Session thread loop; it ends when stop clears running_, then shuts down the transport if
        /// it is not already Disconnected.
        /// </summary>
        private void run()
        {
            if (core_ == null)
                return;

            while (running_)
            {
                if (state_ == SessionState.UnexpectedBackoff)
                {
                    handleBackoff();
                }
                else if (state_ == SessionState.Disconnected)
                {
                    if (handleConnect())
                    {
                        resetSessionState();
                        state_ = SessionState.StartingSession;
                    }
                    else
                    {
                        Task.Delay(config_.reconnectTimeoutMillsec_).Wait();
                    }
                }
                else if (state_ == SessionState.SessionReset)
                {
                    handleSessionReset();
                }
                else if (state_ == SessionState.StartingSession)
                {
                    handleSessionStartup();
                }
                else if (state_ == SessionState.Processing)
                {
                    handleProcessing();
                }
                else if (state_ == SessionState.TimedOut)
                {
                    handleShutdown();
                    state_ = SessionState.Disconnected;
                }
            }

            if (state_ != SessionState.Disconnected)
            {
                handleShutdown( );
                state_ = SessionState.Disconnected;
            }
        }

        /// <summary>
        /// Called through the depacketizer on the polling side; it only queues the packet and wakes
        /// the session thread, and drops packets while not running.
        /// </summary>
        private void recvPacket(PacketHeader header, byte [] payload, bool payloadValid )
        {
            if (!running_)
                return;

            int dataSize = 0;
            if( payload != null)
            {
                dataSize = payload.Length;
            }

            Log.diag("PACKET IN: type:" + header.type_ .ToString()
                + " seq:" + header.sequence_ 
                + " payload:" + dataSize
                + " valid:" + payloadValid
                );

            recvQueue_.Enqueue(new Tuple<PacketHeader, byte[], bool>(header, payload, payloadValid));
            readyItem_.Release(1);
        }

        /// <summary>
        /// Holding mutex_ makes start idempotent; a second call while running returns true without
        /// a new thread.
        /// </summary>
        public bool start()
        {
            if (core_ == null)
                return false;

            mutex_.Wait();
            if (running_)
            {
                mutex_.Release();
                return true;
            }

            running_ = true;
            state_ = SessionState.Disconnected;
            thread_ = new Thread(() => { this.run(); });
            thread_.Name = "SessionManager";
            thread_.Start();
            mutex_.Release();

            return true;
        }

        /// <summary>
        /// Ignored while not running; the list is queued by reference until its Ack, so later
        /// changes by the caller affect what is resent.
        /// </summary>
        public void send( List<byte []> data)
        {
            if (!running_)
                return;

            sendDataQueue_.Enqueue(data);
            readyItem_.Release();
        }

        /// <summary>
        /// Wakes the session thread through readyItem_, joins it, then clears every queue,
        /// discarding unsent data.
        /// </summary>
        public void stop( )
        {

            mutex_.Wait();
            if(! running_)
            {
                mutex_.Release();
                return;
            }

            running_ = false;
            readyItem_.Release();
            thread_.Join();
            clearAllJobs();
            mutex_.Release();
        }

        public bool isRunning( )
        {
            return running_;
        }

        /// <summary>
        /// True only after a completed handshake.
        /// </summary>
        public bool isConnected()
        {
            return state_ == SessionState.Processing;
        }
    }
}
