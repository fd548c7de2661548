/*
 * Abstract transport with start, health check, write, read and stop. The list overload writes each
 * buffer in order and returns the sum of the byte counts that the concrete write reports.
 */
using System.Collections.Generic;

namespace Communications
{
	public abstract  class CommsCore
	{
		public abstract bool start();
		public abstract bool isOk();
		public abstract uint write(byte[] buffer);
		public uint write(List<byte[]> buffers)
		{
			uint written = 0;
			for(int idx=0; idx < buffers.Count; ++idx)
			{
				written += write(buffers[idx]);
			}
			return written;
		}
		public abstract byte[] read(uint size);
		public abstract byte[] readAll();
		public abstract void stop();

	}
}
