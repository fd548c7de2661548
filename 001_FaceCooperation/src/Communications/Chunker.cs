/*
 * Splits an outgoing message into pieces no larger than the configured chunk size. Each piece goes
 * to the callback as a list holding a 12-byte message header and then the piece's bytes. An empty
 * message sends the header alone. Each header records how many payload bytes still follow in later
 * pieces, which the receiver uses to put the message back together.
 */
using System;
using System.Collections.Generic;


namespace Communications
{
	public class Chunker
	{
		CommsConfig config_;
		Action<List<byte[]>> yeildChunk_ ;
		void sendChunk(Messaging_Enums.MessageType type, byte[] payload, uint payloadLeft)
		{
			byte[] header = MessageHeader.encode(type, payloadLeft, payload);

			 Log.diag("Message Send - header -  type:" +type.ToString() + " payloadSize:" + payload.Length.ToString() + " payloadLeft:" + payloadLeft.ToString());

			List<byte[]> chunk = new List<byte[]>();
			chunk.Add(header);
			if (payload.Length != 0)
				chunk.Add(payload);

			yeildChunk_(chunk);
		}

		public void process(Messaging_Enums.MessageType type, byte[] payload = null)
		{
			if (payload == null)
				payload = new byte[0];
			if (payload.Length <= config_.chunkSize_)
			{
				sendChunk(type, payload, 0);
				return;
			}
			uint left = (uint)payload.Length;
			uint offset = 0;
			while (offset < left)
			{
				uint toSend = left - offset;
				// Every piece takes the full chunk size except the last. For example, 2500 bytes
				// with a chunk size of 1000 give pieces of 1000, 1000 and 500 bytes, whose headers
				// report 1500, 500 and 0 bytes left.
				int size = (toSend <= config_.chunkSize_) ? (int)toSend : (int)config_.chunkSize_;
				byte[] buffer = new byte[size];
				Buffer.BlockCopy(payload, (int)offset, buffer, 0, size);
				uint remaining = toSend - (uint)size;
				sendChunk(type, buffer, remaining);
				offset += (uint)size;
			}

		}

		public Chunker(CommsConfig config, Action<List<byte[]>> yeildChunk)
		{
			config_ = config;
			yeildChunk_ = yeildChunk;
		}
	}
}
