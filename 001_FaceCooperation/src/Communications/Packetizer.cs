/*
 * Sends a packet as one list: the encoded header first, then each non-empty payload array as
 * given, without copying. The header's size and checksum come from the same payload list, so
 * skipping empty arrays changes neither. An exception thrown by the callback is caught and passed
 * only to Log.diag, so the caller never sees the failure.
 */
using System;
using System.Collections.Generic;

namespace Communications
{
	public class Packetizer
	{
		Action<List<byte[]>> yeildPacket_ ;
		Crypto crypto_ = new Crypto();
		public void sendPacket(PacketHeader.Type type, UInt32 sequence, List<byte[]> payload)
		{
			UInt32 size = 0;
			List<byte[]> message = new List<byte[]>();

			byte[] header = PacketHeader.encode(type, sequence, payload);

			message.Add(header);
			if (payload != null)
			{
				for (int idx = 0; idx < payload.Count; ++idx)
				{
					if (payload[idx].Length == 0)
						continue;
					size += (UInt32)payload[idx].Length;
					message.Add(payload[idx]);
				}
			}
			try
			{
				yeildPacket_(message);


			}
			catch(Exception e)
			{
				Log.diag("sendPacket execption:" + e.ToString());
			}

		}

		public Packetizer( Action<List<byte[]>> yeildPacket)
		{
			yeildPacket_ = yeildPacket;
		}

	}


}
