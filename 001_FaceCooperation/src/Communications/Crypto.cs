/*
 * Masks bytes in place by XORing each one with the low byte of a state value that pn_step
 * scrambles before every byte. setKey seeds that state from a fixed salt plus the key, wrapping on
 * overflow. The state carries across calls, so running the masked bytes through a second instance
 * with the same key, in the same order, restores them.
 */
using System.Collections.Generic;

namespace Communications
{
	public class Crypto
	{
		const uint sizeSalt = sizeof(uint);
		const uint salt_ = 2271560481;
		uint noise_ = 0;
		byte pn_step()
		{
			noise_ = (noise_ ^ 61) ^ (noise_ >> 16);
			noise_ = noise_ + (noise_ << 3);
			noise_ = noise_ ^ (noise_ >> 4);
			noise_ = noise_ * 0x27d4eb2d;
			noise_ = noise_ ^ (noise_ >> 15);
			uint val = noise_ % 256;
			return (byte)val;
		}
		public void process(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			for (int idx = 0; idx < data.Length; ++idx)
			{
				data[idx] = (byte)(pn_step() ^ data[idx]);

			}
		}

		public void process(List<byte[]> data)
		{
			if (data == null || data.Count == 0)
				return;
			for (int idx = 0; idx < data.Count; ++idx)
			{
				process(data[idx]);
			}
		}

		public void setKey(uint key)
		{
			noise_ = salt_ + key;
		}
	}
}
