/*
 * A byte queue kept as a list of arrays. Pushing stores the caller's array without copying, and
 * size_ keeps the total byte count. find and match treat the arrays as one continuous stream, and
 * erase drops bytes from the front. pop removes and returns front bytes, copying only when a
 * request covers part of an array or spans several arrays. Incoming data is pushed at the back and
 * popped or erased from the front, while push_front returns bytes that were taken out but must be
 * read again.
 */
using System;
using System.Collections.Generic;

namespace Communications
{
	public class CommsBuffer
	{
		List<byte[]> data_ = new List<byte[]>();
		uint size_;

		public uint size()
		{
			return size_;
		}

		/// <summary>
		/// Walks target across array boundaries. The caller must ensure that target.Length bytes
		/// exist from the given position, which find guarantees by stopping at size minus target
		/// length.
		/// </summary>
		public bool match(byte[] target, int bufferIdx, int offsetIdx)
		{
			for (int idx = 0; idx < target.Length; ++idx)
			{
				if (data_[bufferIdx][offsetIdx] != target[idx])
					return false;
				++offsetIdx;
				if (offsetIdx >= data_[bufferIdx].Length)
				{
					++bufferIdx;
					offsetIdx = 0;
				}
			}
			return true;
		}

		public (bool, uint /*offset*/) find(byte[] target)
		{
			// end is the last start position where target still fits. When target is longer than
			// the buffer it is negative, so nothing is scanned and (false, 0) comes back.
			int end = (int)(size() - target.Length);
			int idx = 0;
			int bufferGroup = 0;
			int bufferIdx = 0;
			while (idx <= end)
			{
				if (data_[bufferGroup][bufferIdx] == target[0])
				{
					if (match(target, bufferGroup, bufferIdx))
						return (true, (uint)idx);
				}
				++idx;
				++bufferIdx;
				if (bufferIdx >= data_[bufferGroup].Length)
				{
					++bufferGroup;
					bufferIdx = 0;
				}
			}
			// On a miss idx is one past end, so a caller erasing that many bytes keeps the last
			// target.Length - 1 bytes, which may hold the start of a match. With 10 bytes and a
			// 3-byte target this returns 8 and keeps 2.
			return (false, (uint)idx);

		}

		public void erase(uint length)
		{
			if (length == 0)
				return;
			Log.diag("CommsBuffer::erase " + length.ToString() + "/" + size_.ToString());
			// Erasing more than is held empties the buffer instead of failing.
			if (length > size_)
				length = size_;
			size_ -= length;
			int remaining = (int)length;
			while (data_.Count > 0 && data_[0].Length <= remaining)
			{
				remaining -= data_[0].Length;
				data_.RemoveAt(0);
			}
			if (remaining == 0 || data_.Count == 0)
				return;
			byte[] target = data_[0];
			data_.RemoveAt(0);
			// A partly consumed front array is replaced by a copy of its remaining tail.
			int newSize = target.Length - remaining;
			byte[] buffer = new byte[newSize];
			Buffer.BlockCopy(target, remaining, buffer, 0, newSize);
			data_.Insert(0, buffer);
		}

		public void eraseAll()
		{
			if (size_ == 0)
				return;
			erase(size_);
		}

		public byte[] pop(uint length)
		{
			// Asking for more than is held, or for zero bytes, returns an empty array and leaves
			// the buffer unchanged.
			if (size_ < length || length == 0)
				return new byte[0];
			size_ -= length;
			// When the front array is exactly the requested length it is returned itself, so the
			// caller receives the same array object that was pushed.
			if (data_[0].Length == length)
			{
				byte[] fullBuffer = data_[0];
				data_.RemoveAt(0);
				return fullBuffer;
			}
			uint remaining = length;
			uint offset = 0;
			byte[] buffer = new byte[(int)length];
			byte[] target = data_[0];
			data_.RemoveAt(0);
			while ((uint)target.Length < remaining)
			{
				Buffer.BlockCopy(target, 0, buffer, (int)offset, target.Length);
				remaining -= (uint)(target.Length);
				offset += (uint)(target.Length);
				target = data_[0];
				data_.RemoveAt(0);
			}
			Buffer.BlockCopy(target, 0, buffer, (int)offset, (int)remaining);
			uint newSize = (uint)target.Length - remaining;
			if (newSize > 0)
			{
				byte[] modBuffer = new byte[(int)newSize];
				Buffer.BlockCopy(target, (int)remaining, modBuffer, 0, (int)newSize);
				data_.Insert(0, modBuffer);
			}
			return buffer;
		}

		public byte[] popAll()
		{
			return pop(size());
		}

		public void push_front(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			data_.Insert(0, data);
			size_ += (uint)data.Length;
		}

		public void push_back(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			data_.Add(data);
			size_ += (uint)data.Length;
		}

		public void push_back(List<byte[]> data)
		{
			for (int idx = 0; idx < data.Count; ++idx)
				push_back(data[idx]);
		}

	}
}
