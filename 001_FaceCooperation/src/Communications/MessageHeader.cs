/*
 * Packs and unpacks the 12-byte header in front of each message piece. It holds the type, the
 * piece length and the bytes left in later pieces, each as a 4-byte unsigned value in
 * BitConverter's byte order, which follows the machine's endianness. decode makes no checks of its
 * own; Dechunker validates the fields it returns.
 */
using System;
using System.Text;

namespace Communications
{
	public class MessageHeader
	{
		public const int Length = 12;
		public Messaging_Enums.MessageType type_;
		public uint payloadSize_;
		public uint payloadLeft_;

		public static byte[] encode(Messaging_Enums.MessageType type, uint payloadLeft, byte[] payload)
		{
			int payloadLength = payload.Length;
			byte[] buffer = new byte[Length];

			byte[] bType = BitConverter.GetBytes((uint)type);
			// The size field is taken from the payload array, so callers pass only the type and
			// the bytes left.
			byte[] bSize = BitConverter.GetBytes((uint)payloadLength);
			byte[] bLeft = BitConverter.GetBytes(payloadLeft);

			int offset = 0;
			Buffer.BlockCopy(bType, 0, buffer, offset, bType.Length);
			offset += bType.Length;
			Buffer.BlockCopy(bSize, 0, buffer, offset, bSize.Length);
			offset += bSize.Length;
			Buffer.BlockCopy(bLeft, 0, buffer, offset, bLeft.Length);
			offset += bLeft.Length;

			return buffer;

		}



		public static MessageHeader decode(byte[] buffer)
		{
			MessageHeader header = new MessageHeader();
			int offset = 0;
			// Reads the first 12 bytes of buffer, which must be at least that long.
			header.type_ = (Messaging_Enums.MessageType)BitConverter.ToUInt32(buffer, offset);
			offset += sizeof(UInt32);
			header.payloadSize_ = BitConverter.ToUInt32(buffer, offset);
			offset += sizeof(UInt32);
			header.payloadLeft_ = BitConverter.ToUInt32(buffer, offset);
			offset += sizeof(UInt32);

			return header;
		}


	}
}
