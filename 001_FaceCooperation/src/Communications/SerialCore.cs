/*
 * Serial-port transport. start checks that the configured port exists, sets 8 data bits, no
 * parity, one stop bit and no handshake, subscribes to DataReceived and opens the port. The event
 * handler moves available bytes into recieveBuffer_ under mutex_ and releases recieveReady_. read
 * and readAll pop from that buffer under the same lock, and wait on the semaphore with the read
 * timeout when it is short. stop clears running_, releases the semaphore so a waiting reader
 * wakes, then closes and disposes the port. Failures in start, write and the reads are caught and
 * reported as false, zero or an empty array.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Communications
{
	public class SerialCore : CommsCore
	{
		CommsConfig config_;
		public System.IO.Ports.SerialPort device_;
		public bool running_ = false;

		SemaphoreSlim mutex_ = new SemaphoreSlim(1);
		CommsBuffer recieveBuffer_ = new CommsBuffer();
		SemaphoreSlim recieveReady_ = new SemaphoreSlim(0);
		public SerialCore(CommsConfig config)
		{
			config_ = config;
		}

		public override bool start()
		{
			// A second start while a device exists returns false. Failed starts set device_ back
			// to null, so start can be tried again.
			if (device_ != null)
				return false;
			device_ = new System.IO.Ports.SerialPort(new System.ComponentModel.Container());
			try
			{

				bool hasTargetPort = false;
				string[] ports = System.IO.Ports.SerialPort.GetPortNames();
				for (int idx = 0; ports.Length > idx; ++idx)
				{
					Log.diag("Usable port:" + ports[idx]);
					if (ports[idx] == config_.commPort_)
						hasTargetPort = true;

				}
				if (hasTargetPort == false)
				{
					Log.diag("Unnknown port：" + config_.commPort_);
					device_ = null;
					return false;
				}

				device_.BaudRate = config_.baudRate_;
				device_.Parity = Parity.None;
				device_.DataBits = 8;
				device_.StopBits = StopBits.One;
				device_.Handshake = Handshake.None;
				device_.PortName = config_.commPort_;


				device_.DataReceived += new SerialDataReceivedEventHandler(dataReceivedHandler);
				Log.diag("ポート開放中:" + config_.commPort_);
				device_.Open();
				running_ = true;
				return true;
			}
			catch (Exception e)
			{
				Log.diag("Failed to open:" + config_.commPort_ + " Error:" + e.ToString());
				// Closes the port only if it was already open when the exception occurred.
				if (device_.IsOpen)
					device_.Close();
				device_ = null;
			}

			return false;
		}

		public override bool isOk()
		{
			if (device_ == null)
				return false;
			if (running_ == false)
				return false;
			return device_.IsOpen;
		}

		public override uint write(byte[] buffer)
		{
			Log.diag("Raw write:" + BitConverter.ToString(buffer));
			if (device_ == null)
				return 0;
			if (buffer.Length == 0)
				return 0;
			try
			{
				// Writes synchronously through the base stream and flushes. Any exception reports
				// zero bytes written.
				device_.BaseStream.Write(buffer, 0, buffer.Length);	// no callback...
				device_.BaseStream.Flush();
				return (uint)buffer.Length;
			}
			catch
			{

			}
			return 0;
		}
		public void dataReceivedHandler(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
			if (device_ == null)
				return;
			mutex_.Wait();
			byte[] buffer;
			try
			{
				// Takes whatever is available at this moment, which may be zero bytes; push_back
				// ignores an empty array.
				int readBytes = device_.BytesToRead;
				buffer = new byte[readBytes];
				device_.Read(buffer, 0, readBytes);
			}
			catch
			{
				mutex_.Release();
				return;
			}
			recieveBuffer_.push_back(buffer);
			// There is one release per handler call, so the semaphore count can run ahead of the
			// reads; readers recheck the buffer size after every wake.
			recieveReady_.Release(1);
			mutex_.Release();
		}

		public override byte[] read(uint size)
		{
			if (size == 0)
				return new byte[0];
			try
			{
				while (running_)
				{
					// The size is checked without the lock. pop returns an empty array if the
					// bytes are not all there, and in that case the loop keeps waiting.
					if (recieveBuffer_.size() >= size)
					{
						mutex_.Wait();
						var read = recieveBuffer_.pop(size);
						mutex_.Release();
						if (read.Length > 0)
							return read;
					}
					// The timed wait lets the loop see running_ go false even when no new data
					// arrives.
					recieveReady_.Wait(config_.readTimeoutMillisec_);
				}
			}
			catch
			{
			}
			return new byte[0];
		}

		public override byte[] readAll()
		{
			if (!running_)
				return new byte[0];
			try
			{
				// Mono raises no DataReceived, so bytes waiting at the port are taken here as well.
				if (device_.BytesToRead > 0)
					dataReceivedHandler(this, null);
				if (recieveBuffer_.size() > 0)
				{
					mutex_.Wait();
					uint size = recieveBuffer_.size();
					var read = recieveBuffer_.pop(size);

					mutex_.Release();
					if (read.Length > 0)
						return read;
				}
				// Reached when nothing was taken. It waits up to the read timeout and then returns
				// an empty array, which gives a polling caller a bounded wait.
				recieveReady_.Wait(config_.readTimeoutMillisec_);

			}
			catch
			{

			}
			return new byte[0];
		}
		public override void stop()
		{
			running_ = false;
			// Wakes a reader blocked in Wait so it can see that running_ is false.
			recieveReady_.Release(1);
			if (device_ != null)
			{
				device_.Close();
				device_.Dispose();
				GC.SuppressFinalize(device_);
			}
			device_ = null;

		}
	}
}
