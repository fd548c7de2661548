/*
 * Defines the 20-byte packet header and its checksums. Bytes 0 to 2 hold the marker FF AA 55 and
 * byte 3 the type. Sequence, payload size and payload checksum follow as 4-byte values, and bytes
 * 16 to 19 hold a checksum over the first 16 bytes. Both checksums are plain unsigned byte sums
 * that wrap on overflow. decode recomputes the header checksum and sets isValid_ instead of
 * throwing, leaving the caller to skip bad headers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Communications
{
		public class PacketHeader
		{
			public const int Length = 20;
			public enum Type
			{
				Unknown = 0,
				Reset,
				SessionStart,
				SessionStartAck,
				Data,
				Ack,
				NotAck,
				Flush,
				HeartBeat,
				HeartbeatAck
			}

			public bool isValid_;
			public Type type_;
			public UInt32 sequence_;
			public UInt32 payloadSize_;
			public UInt32 payloadChecksum_;
			public UInt32 headerChecksum_;

			/// <summary>
			/// size limits how many leading bytes are summed and is clamped to the array length.
			/// For example, bytes 1, 2 and 3 sum to 6.
			/// </summary>
			public static UInt32 calcChecksum(byte[] data, UInt32 size = UInt32.MaxValue)
			{
				if (size > data.Length)
					size = (UInt32)data.Length;
				UInt32 target = 0;
				for (UInt32 idx = 0; idx < size; ++idx)
					target += data[idx];
				return target;
			}

			/// <summary>
			/// Summing per array gives the same value as summing the joined payload, so a payload
			/// sent in pieces checks the same as the contiguous bytes the receiver reads.
			/// </summary>
			public static UInt32 calcChecksum(List<byte[]> data)
			{
				UInt32 target = 0;
				if (data != null)
				{
					for (int idx = 0; idx < data.Count; ++idx)
						target += calcChecksum(data[idx]);
				}
				return target;
			}

			public static UInt32 payloadLength(List<byte[]> data)
			{
				UInt32 length = 0;
				if (data != null)
				{
					for (int idx = 0; idx < data.Count; ++idx)
						length += (uint)data[idx].Length;
				}
				return length;
			}

			public static byte[] encode(Type type, uint sequence, List<byte[]> payload)
			{
				UInt32 payloadSize = payloadLength(payload);
				UInt32 payloadChecksum = calcChecksum(payload);
				byte[] buffer = new byte[Length];

				byte[] bSequence = BitConverter.GetBytes(sequence);
				byte[] bSize = BitConverter.GetBytes(payloadSize);
				byte[] bCheck = BitConverter.GetBytes(payloadChecksum);

				buffer[0] = 0xFF; buffer[1] = 0xAA; buffer[2] = 0x55;

				// The type is stored in a single byte, keeping only the low 8 bits of the enum
				// value.
				buffer[3] = (byte)type;
				int offset = 4;
				Buffer.BlockCopy(bSequence, 0, buffer, offset, bSequence.Length);
				offset += bSequence.Length;
				Buffer.BlockCopy(bSize, 0, buffer, offset, bSize.Length);
				offset += bSize.Length;
				Buffer.BlockCopy(bCheck, 0, buffer, offset, bCheck.Length);
				offset += bCheck.Length;
				// The header checksum covers bytes 0 to 15, which are complete at this point, and
				// is written into the last four bytes.
				byte[] bCheck2 = BitConverter.GetBytes(calcChecksum(buffer, 16));
				Buffer.BlockCopy(bCheck2, 0, buffer, offset, bCheck2.Length);

				return buffer;

			}



			public static PacketHeader decode(byte[] buffer, int offset = 0)
			{
				PacketHeader header = new PacketHeader();

				// decode does not check the marker; it reads the type byte that follows it.
				header.type_ = (Type)buffer[offset + 3];
				offset += 4;
				header.sequence_ = BitConverter.ToUInt32(buffer, offset);
				offset += sizeof(UInt32);
				header.payloadSize_ = BitConverter.ToUInt32(buffer, offset);
				offset += sizeof(UInt32);
				header.payloadChecksum_ = BitConverter.ToUInt32(buffer, offset);
				offset += sizeof(UInt32);
				header.headerChecksum_ = BitConverter.ToUInt32(buffer, offset);
				offset += sizeof(UInt32);
				// The sum starts at index 0 of buffer.
				uint check = calcChecksum(buffer, 16);
				header.isValid_ = (header.headerChecksum_ == check);
				if (!header.isValid_)
				{
					Log.diag("header checksum corrupted");
					Log.diag(BitConverter.ToString(buffer));
				}
				return header;
			}

		}
	
}
