/*
 * Provides an in-process loopback transport: each SoftCore writes into the buffer keyed by its
 * remoteId_ and reads from the buffer keyed by its localId_, so two instances with swapped ids
 * talk to each other. Buffers live in a static dictionary shared by all instances in the process,
 * and a static semaphore guards pushes and pops. Reads block, waking on the buffer's semaphore or
 * after readTimeoutMillisec_, until data arrives or stop clears running_.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Communications
{
    /// <summary>
    /// ready_ is released once per write so a blocked reader wakes.
    /// </summary>
    public class SoftBuffer
    {
        public SemaphoreSlim ready_ = new SemaphoreSlim(0);
        public CommsBuffer buffer_ = new CommsBuffer();
    }

    public class SoftCore : CommsCore
    {
        private CommsConfig config_;
        private SoftBuffer local_, remote_;

        static private SemaphoreSlim mutex_ = new SemaphoreSlim(1);
        /// <summary>
        /// An entry is created on first use of an id and is not removed afterwards.
        /// </summary>
        static private Dictionary<string,SoftBuffer> buffers_ = new Dictionary<string, SoftBuffer>();

        public bool running_ = false;
        public SoftCore( CommsConfig config)
        {
            config_ = config;

            if( !buffers_.ContainsKey(config_.localId_ ) )
            {
                buffers_[config_.localId_] = new SoftBuffer();
            }

            if (!buffers_.ContainsKey(config_.remoteId_))
            {
                buffers_[config_.remoteId_] = new SoftBuffer();
            }

            local_ = buffers_[config_.localId_];
            remote_ = buffers_[config_.remoteId_];
        }

        public override bool start()
        {
            Log.diag("SerialCore - start");
            running_ = true;
            return true;
        }

        public override bool isOk()
        {
            return running_;
        }

        /// <summary>
        /// Appends the whole buffer and reports its full length as written.
        /// </summary>
        public override UInt32 write(byte[] buffer)
        {
            Log.diag("SoftCore - write");
            mutex_.Wait();
            remote_.buffer_.push_back(buffer);
            remote_.ready_.Release(1);
            mutex_.Release();
            return (UInt32)buffer.Length;
        }

        /// <summary>
        /// Waits until at least size bytes are buffered; returns an empty array for size 0 or once
        /// stopped.
        /// </summary>
        public override byte[] read(uint size)
        {
            Log.diag("SoftCore - read");

            // User was silly and wants no data.
            if (size == 0)
                return new byte[0];

            // We need a full amount of data to continue.
            while (running_)
            {
                if (local_.buffer_.size() >= size)
                {
                    mutex_.Wait();
                    var result = local_.buffer_.pop(size);
                    mutex_.Release();

                    if (result.Length > 0)
                        return result;
                }

                local_.ready_.Wait(config_.readTimeoutMillisec_);
            }

            return new byte[0];
        }

        /// <summary>
        /// Blocks until at least one byte is buffered, then returns everything available.
        /// </summary>
        public override byte[] readAll()
        {
            Log.diag("SerialCore - readAll");
            // We take the will to read over any actual data.
            while (running_)
            {
                if (local_.buffer_.size() > 0)
                {
                    mutex_.Wait();
                    UInt32 available = local_.buffer_.size();
                    var result = local_.buffer_.pop(available);
                    mutex_.Release();

                    if (result.Length > 0)
                        return result;
                }

                local_.ready_.Wait(config_.readTimeoutMillisec_);
            }

            return new byte[0];
        }

        /// <summary>
        /// The release wakes a reader blocked on ready_, so it sees running_ false and returns
        /// empty.
        /// </summary>
        public override void stop()
        {
            Log.diag("SoftCore - stop");
            running_ = false;
            local_.ready_.Release(1);
        }
    }
}
