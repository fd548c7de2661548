/*
 * Rebuilds messages from the header-plus-piece frames that Chunker produces and reports each whole
 * message through the callback. The fields hold one message in progress: its type, its total
 * length (the first frame's size plus bytes left), the bytes received so far and a growing buffer.
 * Each frame is checked for a sane type and sizes. A frame that does not continue the current
 * message discards it and starts a new one. All state is reset after every yield.
 */
using System;

namespace Communications
{
	public class Dechunker
	{
		CommsConfig config_;
		Action<Messaging_Enums.MessageType, byte[]> yeildMessage_;

		bool dechunkingInProgress_ = false;
		Messaging_Enums.MessageType recieveType_ = Messaging_Enums.MessageType.Unknown;
		uint payloadTotal_ = 0;
		uint recieveOffset_ = 0;
		byte[] recievePayload_ = null;

		public void process(byte[] message)
		{
			if (message == null || message.Length < MessageHeader.Length)
			{
				Log.diag("Message Recv - message shorter than header");
				return;
			}
			MessageHeader header = MessageHeader.decode(message);
			Log.diag("Message Recv - header -  type:" + header.type_.ToString() + " payloadSize:" + header.payloadSize_.ToString()
				+ " payloadLeft:" + header.payloadLeft_.ToString() + " offset:" + recieveOffset_.ToString());
			// A type above 10000 is taken as a damaged header, and the frame is dropped without
			// touching any message in progress.
			if ((uint)header.type_ > 10000)
			{
				Log.diag("Message Recv - header type is corrupted:" + header.type_.ToString());
				return;
			}
			// A piece may be at most the chunk size plus the header length; anything larger means
			// a bad header.
			if (header.payloadSize_ > config_.chunkSize_ + MessageHeader.Length)
			{
				Log.diag("Message Recv - payload oversized:" + header.payloadSize_.ToString());
				return;
			}
			if (header.payloadSize_ > (uint)(message.Length - MessageHeader.Length))
			{
				Log.diag("Message Recv - payload size exceeds received data:" + header.payloadSize_.ToString());
				return;
			}
			// The total is computed in 64 bits so two large 32-bit fields cannot wrap. It must
			// also fit an int, because the buffer is an array sized by int.
			ulong messageTotal = (ulong)header.payloadSize_ + header.payloadLeft_;
			if (messageTotal > int.MaxValue)
			{
				Log.diag("Message Recv - message total oversized:" + messageTotal.ToString());
				return;
			}

			if( dechunkingInProgress_)
			{
				// A frame continues the current message only if it has the same type and its
				// offset plus size plus bytes left equals the total. With a 2500-byte total and
				// 1000 bytes received, a 1000-byte piece reporting 500 left gives 2500 and is
				// accepted.
				ulong chunkedEnd = (ulong)recieveOffset_ + header.payloadSize_ + header.payloadLeft_;
				if (recieveType_ != header.type_ || payloadTotal_ != chunkedEnd)
				{
					Log.diag("Message Recv - prior chunked message edge is mismatched!");
					dechunkingInProgress_ = false;
					recieveType_ = Messaging_Enums.MessageType.Unknown;
					payloadTotal_ = 0;
					recieveOffset_ = 0;
					recievePayload_ = null;
				}

			}

			// Reached for the first frame of a message and also after a mismatch, so the
			// mismatched frame becomes the start of a new message.
			if( ! dechunkingInProgress_)
			{
				recieveOffset_ = 0;
				recieveType_ = header.type_;
				payloadTotal_ = (uint)messageTotal;
				dechunkingInProgress_ = true;
				recievePayload_ = null;
			}
			if (header.payloadSize_ == 0 )
			{
				// A message with no payload is reported with a null array, not an empty one.
				yeildMessage_(recieveType_, null);

				dechunkingInProgress_ = false;
				recieveType_ = Messaging_Enums.MessageType.Unknown;
				payloadTotal_ = 0;
				recieveOffset_ = 0;
				recievePayload_ = null;
				return;

			}
			long needed = (long)recieveOffset_ + header.payloadSize_;
			if (recievePayload_ == null || recievePayload_.Length < needed)
			{
				long capacity = (recievePayload_ == null) ? 0 : recievePayload_.Length;
				// Capacity doubles but never goes beyond the total or below what this piece needs.
				// For a 2500-byte total in 1000-byte pieces the buffer grows to 1000, 2000, then
				// 2500. Since the needed size never exceeds the total, the yielded array is
				// exactly the message length.
				capacity = Math.Max(needed, Math.Min(payloadTotal_, capacity * 2));
				Array.Resize(ref recievePayload_, (int)capacity);
			}
			Buffer.BlockCopy(message, MessageHeader.Length, recievePayload_, (int)recieveOffset_, (int)header.payloadSize_);
			recieveOffset_ += header.payloadSize_;
			if (recieveOffset_ == payloadTotal_)
			{
				yeildMessage_(recieveType_, recievePayload_);
				dechunkingInProgress_ = false;
				recieveType_ = Messaging_Enums.MessageType.Unknown;
				payloadTotal_ = 0;
				recieveOffset_ = 0;
				recievePayload_ = null;

			}

		}

		public Dechunker(CommsConfig config, Action<Messaging_Enums.MessageType, byte[]> yeildMessage)
		{
			config_ = config;
			yeildMessage_ = yeildMessage;
		}
	}
}
