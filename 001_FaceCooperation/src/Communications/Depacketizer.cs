/*
 * Turns a raw byte stream back into packets with a three-state loop. It finds and checks a 20-byte
 * packet header, waits for that header's payload, then passes header, payload and a checksum flag
 * to the callback. Incoming bytes collect in buffer_, so a packet may be split across process
 * calls or several may arrive in one, and the state and header carry over between calls. clear
 * drops buffered bytes and returns to header search.
 */
using System;

namespace Communications
{
	public class Depacketizer
	{
		enum State
		{
			GetHeader,
			GetPayload,
			Yeilding
		}

		Crypto crypto_ = new Crypto();
		CommsBuffer buffer_ = new CommsBuffer();
		CommsConfig config_;
		Action<PacketHeader, byte[], bool> yeildPacket_;

		State state_;
		PacketHeader header_;
		byte[] payload_;
		bool validPayload_;
		private bool getHeader()
		{

			// These are the same three marker bytes that PacketHeader.encode writes at the start
			// of every header.
			byte[] header_magic = { 0xFF, 0xAA, 0x55 };
			while (buffer_.size() >= PacketHeader.Length)
			{
				System.Boolean findOk;
				UInt32 offset;
				(findOk, offset) = buffer_.find(header_magic);
				// Discards the bytes before the marker, or all but the last two bytes when no
				// marker was found.
				if (offset > 0)
					buffer_.erase(offset);
				if (buffer_.size() < PacketHeader.Length)
					return false;
				if (!findOk)
					return false;

				byte[] buffer_header = buffer_.pop(PacketHeader.Length);
				header_ = PacketHeader.decode(buffer_header, 0);
				if (header_.isValid_)
				{
					return true;
				}
				// A header with a bad checksum is skipped by putting back everything after its
				// marker. The search then resumes just past that marker instead of losing a real
				// header that may lie inside those bytes.
				header_ = null;
				byte[] buffer_remaining = new byte[PacketHeader.Length - header_magic.Length];
				Buffer.BlockCopy(buffer_header, header_magic.Length, buffer_remaining, 0, buffer_remaining.Length);
				buffer_.push_front(buffer_remaining);
			}
			return false;
		}

		private bool getPayload()
		{
			if (header_.payloadSize_ == 0)
			{
				validPayload_ = true;
				payload_ = null;
				return true;
			}

			// Returns false until the whole payload is buffered, leaving the state at GetPayload
			// for the next call.
			if (buffer_.size() < header_.payloadSize_)
				return false;
			// An oversized payload is only logged; it is still read.
			if (header_.payloadSize_ > config_.chunkSize_)
				Log.diag("Depacketizer - payload oversized");
			payload_ = buffer_.pop(header_.payloadSize_);
			UInt32 checksum = PacketHeader.calcChecksum(payload_);
			// A checksum mismatch still yields the packet with the valid flag false, leaving the
			// decision to the caller.
			if (header_.payloadChecksum_ == checksum)
				validPayload_ = true;
			else
			{
				validPayload_ = false;
			}


			return true;



		}

		// yeildPacket_ is called once per full packet, a process call may consume multiple packets which will result in multiple yeilds
		public void process(byte[] data)
		{
			buffer_.push_back(data);
			bool needMoreBytes = false;
			while (!needMoreBytes)
			{
				switch (state_)
				{
					case State.GetHeader:
						if (getHeader())
							state_ = State.GetPayload;
						else
							needMoreBytes = true;
						break;
					case State.GetPayload:
						if (getPayload())
							state_ = State.Yeilding;
						else
							needMoreBytes = true;
						break;
					case State.Yeilding:
						{
							yeildPacket_(header_, payload_, validPayload_);
							header_ = null;
							payload_ = null;
							validPayload_ = false;
							state_ = State.GetHeader;


						}
						break;
				}
			}
		}

		public void clear()
		{
			buffer_.eraseAll();
			state_ = State.GetHeader;
			header_ = null;
			payload_ = null;
			validPayload_ = false;
		}
		public Depacketizer(CommsConfig config, Action<PacketHeader, byte[], bool> yeildPacket)
		{
			config_ = config;
			yeildPacket_ = yeildPacket;
		}

	}
}
