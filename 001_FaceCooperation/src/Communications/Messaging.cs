/*
 * Public face of the message layer, linking its parts into two paths. sendMessage goes through
 * Chunker into the SessionManager. Data the SessionManager delivers goes through Dechunker to
 * onMessageReady and then to the caller's callback. When no clock is given, the Stopwatch-based
 * clock is used. start, stop and restart act only on the session manager.
 */
using System;
using System.Collections.Generic;

namespace Communications
{
	public class Messaging
	{
		CommsClock clock_;
		Dechunker dechunker_;
		SessionManager sessionManager_;
		Chunker chunker_;
		public Messaging(CommsConfig config, Action<Messaging_Enums.MessageType, byte[]> yeildMessage, CommsClock clock=null)
		{
			if (clock == null)
				clock = new CommsClockActual();
			clock_ = clock;

			void onMessageReady(Messaging_Enums.MessageType type, byte[] payload)
			{
				int payloadSize = 0;
				if (payload != null)
					payloadSize = payload.Length;
				Log.diag("MESSAGE IN: type:" + type.ToString() + " payload:" + payloadSize.ToString());
				yeildMessage(type, payload);
				return;
			}
			dechunker_ = new Dechunker(config, onMessageReady);

			sessionManager_ = new SessionManager(config, clock, (byte[] data) => { dechunker_.process(data); return; });

			chunker_ = new Chunker(config, (List<byte[]> data) => { sessionManager_.send(data); return; });
		}
		public bool isRunning()
		{
			return sessionManager_.isRunning();
		}

		public bool isConnected()
		{
			return sessionManager_.isConnected();
		}

		public double nowMillisec()
		{
			return clock_.nowMillisec();
		}

		public void start()
		{
			sessionManager_.start();
		}

		public void sendMessage(Messaging_Enums.MessageType type, byte[] payload = null)
		{
			int payloadSize = 0;
			if (payload != null)
				payloadSize = payload.Length;
			Log.diag("MESSAGE OUT: type:" + type.ToString() + " payload:" + payloadSize.ToString());
			chunker_.process(type, payload);
		}

		public void stop()
		{
			sessionManager_.stop();
		}
		public void restart()
		{
			stop();
			start();
		}
	}
}
