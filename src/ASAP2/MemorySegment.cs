/*
 * Manages blocks of unmanaged memory that stand for address ranges of a memory image. Each
 * MemorySegment allocates its buffer with AllocHGlobal at construction, fills it from a pointer, a
 * byte list or 0xFF, reads and writes it by absolute address or offset, and frees it once through
 * Dispose or the finalizer. MemorySegmentList keeps segments sorted with DATA segments first and
 * then by address, searches them from the end, and clones them into newly allocated buffers.
 */
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bravelia.ASAP2
{
	public sealed class MemorySegment : ICloneable, IDisposable
	{
		/// <summary>
		/// Allocates a buffer of its own and copies size bytes from the source pointer into it;
		/// Clone relies on this.
		/// </summary>
		internal MemorySegment(long address, int size, nint data, bool isInitialized)
		{
			Address = address;
			Size = size;
			Data = Marshal.AllocHGlobal(Size);
			bravelia.Helpers.Extensions.copyMemory(Data, data, (uint)size);
			IsInitialized = isInitialized;
		}

		/// <summary>
		/// The list is taken by reference and cleared after its bytes are copied, so the caller's
		/// buffer can be refilled for the next segment; an empty list yields a zero-sized segment
		/// with no copy.
		/// </summary>
		internal MemorySegment(IDataFile dataFile, long address, ref List<byte> data)
		{
			PrgType = MEMORYPRG_TYPE.DATA;
			DataFile = dataFile;
			Address = address;
			Size = data.Count;
			Data = Marshal.AllocHGlobal(Size);
			IsInitialized = true;
			if (Size > 0)
			{
				Marshal.Copy([.. data], 0, Data, Size);
			}
			data.Clear();
		}

		/// <summary>
		/// Fills the new buffer with 0xFF, but IsInitialized stays false until data is written.
		/// </summary>
		public MemorySegment(long address, uint size, MEMORYPRG_TYPE prgType)
		{
			Address = address;
			PrgType = prgType;
			Size = (int)size;
			Data = Marshal.AllocHGlobal(Size);
			setDataBytes((byte)0xFF);
		}

		public long Address { get; set; }

		public int Size { get; private set; }

		public bool IsInitialized { get; internal set; }

		public nint Data { get; private set; }

		public MEMORYPRG_TYPE PrgType { get; private set; }

		public IDataFile DataFile { get; set; }

		public bool IsDataSegment
		{
			get
			{
				// An enum value that is not listed here throws NotSupportedException.
				return PrgType switch
				{
					MEMORYPRG_TYPE.UNKNOWN or MEMORYPRG_TYPE.DATA or MEMORYPRG_TYPE.OFFLINE_DATA
					or MEMORYPRG_TYPE.VARIABLES or MEMORYPRG_TYPE.SERAM or MEMORYPRG_TYPE.CALIBRATION_VARIABLES => true,
					MEMORYPRG_TYPE.CODE or MEMORYPRG_TYPE.RESERVED or MEMORYPRG_TYPE.EXCLUDE_FROM_FLASH => false,
					_ => throw new NotSupportedException(PrgType.ToString()),
				};
			}
		}

		public long BinFileOffset { get; set; }

		public byte[] getDataBytes(long address, uint len)
		{
			// The end check is inclusive: with Address 0x1000 and Size 0x100, reading 1 byte at
			// 0x10FF passes, but 2 bytes there give lastAddr 0x1100 and throw.
			long lastAddr = address + len - 1;
			if (address < Address || lastAddr >= Address + Size)
			{
				throw new ArgumentOutOfRangeException(nameof(address), "address not within memory segment");
			}
			byte[] data = new byte[(int)len];
			int offset = (int)(address - Address);
			Marshal.Copy(IntPtr.Add(Data, offset), data, 0, data.Length);
			return data;
		}

		public void setDataBytes(byte value) => bravelia.Helpers.Extensions.fillMemory(Data, Size, value);

		public void setDataBytes(byte[] data, uint address = 0)
		{
			// A zero address is taken as offset 0; any other value is absolute, so with Address
			// 0x8000 the address 0x8010 writes at offset 0x10.
			long offset = address > 0 ? address - Address : address;
			setDataBytes((int)offset, data);
		}

		public void setDataBytes(int offset, byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentException("may not be null", nameof(data));
			}
			IsInitialized = true;
			// Bytes that would run past the segment end are dropped, and the owning data file is
			// marked dirty.
			int len = Math.Min(data.Length, Size - offset);
			Marshal.Copy(data, 0, IntPtr.Add(Data, offset), len);
			if (DataFile != null)
			{
				DataFile.IsDirty = true;
			}
		}

		public void setDataBytes(nint data, int size)
		{
			if (data == IntPtr.Zero)
			{
				throw new ArgumentException("may not be null", nameof(data));
			}
			IsInitialized = true;
			int len = Math.Min(size, Size);
			bravelia.Helpers.Extensions.copyMemory(Data, data, (uint)len);
		}

		internal bool epkCheck(uint epkAddress, string expectedEPK)
		{
			// An empty expected string always passes, and an uninitialized segment always fails. A
			// string that reaches or passes the segment end fails before any read.
			if (string.IsNullOrEmpty(expectedEPK))
				return true;
			if (!IsInitialized)
				return false;
			if ((epkAddress + expectedEPK.Length) >= Address + Size)
				return false;
			try
			{
				byte[] recEpk = getDataBytes(epkAddress, (uint)expectedEPK.Length);
				return expectedEPK == Encoding.ASCII.GetString(recEpk, 0, recEpk.Length);
			}
			catch (ArgumentOutOfRangeException)
			{
				return false;
			}
		}

		/// <summary>
		/// True when the start lies in the segment, or when the exclusive end lies in (Address,
		/// Address+Size]. With Address 0x100 and Size 0x10, start 0xF8 with length 0x10 ends at
		/// 0x108 and matches.
		/// </summary>
		public bool isMemoryIn(long address, int len)
		{
			long upperB = Address + Size;
			if (address >= Address && address < upperB)
				return true;
			// The all-ones address is kept as it is, so adding len cannot move it further;
			// otherwise the end address (exclusive) may equal the segment end, not its start.
			long addrTo = address == 0xFFFF_FFFF ? 0xFFFF_FFFF : address + len;
			return addrTo > Address && addrTo <= upperB;
		}

		/// <summary>
		/// Returns 0 for an empty segment instead of dividing by zero.
		/// </summary>
		public double getUsageInPercent(MemoryRangeList ranges) => Size == 0 ? 0 : getUsedBytes(ranges) * 100d / Size;

		/// <summary>
		/// Adds up each range's overlap with [Address, Address+Size), treating Next as the
		/// exclusive end. For a segment 0x100 to 0x200, the range 0xF0 to 0x120 adds 0x20 and the
		/// range 0x1F0 to 0x210 adds 0x10.
		/// </summary>
		public long getUsedBytes(MemoryRangeList ranges)
		{
			long bytes = 0;
			long fromAddr = Address;
			long toAddr = Address + Size;

			for (int i = 0; i < ranges.Count; i++)
			{
				MemoryRange range = ranges[i];
				if (range.Start <= toAddr && range.Next >= fromAddr)
				{
					if (range.Start < fromAddr)
					{
						bytes += Math.Min(range.Next, toAddr) - fromAddr;
					}
					else if (range.Next > toAddr)
					{
						bytes += toAddr - range.Start;
					}
					else
					{
						bytes += range.Next - range.Start;
					}
				}
			}
			return bytes;
		}

		/// <summary>
		/// The CRC over the buffer is computed only for initialized segments and shown as 0
		/// otherwise.
		/// </summary>
		public override string ToString() => string.Format(Resources.strMemorySegmentDesc, PrgType, Address, Size, (uint)(IsInitialized ? (int)Checksum.CRC32(Data, 0, Size) : 0), IsInitialized ? "initialized" : "not initialized", DataFile != null && DataFile.IsDirty ? "changed" : "unchanged");

		public object Clone() => new MemorySegment(Address, Size, Data, IsInitialized) { DataFile = DataFile, PrgType = PrgType, BinFileOffset = BinFileOffset };

		public void Dispose()
		{
			dispose();
			GC.SuppressFinalize(this);
		}

		~MemorySegment() => dispose();

		/// <summary>
		/// Zeroing Data after freeing makes repeated calls from Dispose and the finalizer harmless.
		/// </summary>
		private void dispose()
		{
			if (Data != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(Data);
				Data = IntPtr.Zero;
			}
		}
	}

	public sealed class MemorySegmentList : List<MemorySegment>, ICloneable
	{
		public MemorySegmentList() : base() { }

		public MemorySegmentList(IEnumerable<MemorySegment> list) : base()
		{
			AddRange(list);
			// Segments passed to this constructor are sorted DATA first, then by address.
			Sort(sortDataSegsToFront);
		}

		public MemorySegment findMemSeg(uint address, int len)
		{
			// Searches from the end, so when segments overlap, the one later in the list wins.
			for (int i = Count - 1; i >= 0; i--)
			{
				MemorySegment seg = this[i];
				if (seg.isMemoryIn(address, len)) return seg;
			}
			return null;
		}

		public override string ToString()
		{
			StringBuilder sb = new();
			_ = sb.AppendFormat(Resources.strMemorySegmentCount, Count);
			for (int i = 0; i < Count; i++)
			{
				_ = sb.Append($"{this[i]}\n");
			}
			// Drops the newline after the last segment.
			_ = sb.Remove(sb.Length - 1, 1);
			return sb.ToString();
		}

		/// <summary>
		/// A DATA segment sorts before any other type; all other pairs are ordered by address.
		/// </summary>
		public static int sortDataSegsToFront(MemorySegment seg1, MemorySegment seg2)
		{
			if (seg1 == seg2)
				return 0;
			if (seg1.PrgType != seg2.PrgType)
			{
				if (seg1.PrgType == MEMORYPRG_TYPE.DATA)
					return -1;
				if (seg2.PrgType == MEMORYPRG_TYPE.DATA)
					return 1;
			}
			return sortSegmentsByAddress(seg1, seg2);
		}

		internal static int sortSegmentsByAddress(MemorySegment x, MemorySegment y) => x.Address.CompareTo(y.Address);

		public object Clone()
		{
			List<MemorySegment> ret = [];
			for (int i = 0; i < Count; i++)
			{
				ret.Add((MemorySegment)this[i].Clone());
			}
			return new MemorySegmentList(ret);
		}
	}
}
