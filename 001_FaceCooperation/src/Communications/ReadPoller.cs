/*
 * Runs a named background thread that keeps calling the read source and forwards every non-empty
 * result to the sink until stopped. start does nothing when already running. stop clears the flag
 * and joins, so it returns only after the current source call finishes; a source that waits with a
 * timeout keeps stop prompt.
 */
using System;
using System.Linq;

namespace Communications
{
	public class ReadPoller
	{
		Func<byte[]> readSource_;
		Action<byte[]> readSink_;
		System.Threading.Thread thread_;
		bool running_ = false;

		private void run()
		{
			while (running_)
			{
				var read = readSource_();
				if (read.Length != 0)
					readSink_(read);
			}
		}

		public void start()
		{
			if (running_)
				return;
			running_ = true;
			thread_ = new System.Threading.Thread(() => { run(); return; });
			thread_.Name = "ReadPoller";
			thread_.Start();
		}
		public void stop()
		{
			if (running_ == false)
				return;
			running_ = false;
			thread_.Join();
		}

		public ReadPoller(Func<byte[]> readSource, Action<byte[]> readSink)
		{
			readSource_ = readSource;
			readSink_ = readSink;
		}


	}
}
