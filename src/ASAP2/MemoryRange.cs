using System;
using System.Collections.Generic;

namespace bravelia.ASAP2
{
	/// <summary>
	/// A memory range from Start up to, not including, Next.
	/// </summary>
	public sealed class MemoryRange
	{
		public MemoryRange(uint start, uint next)
		{
			Start = start;
			Next = next;
		}

		public uint Start { get; set; }

		/// <summary>
		/// The first address after the range.
		/// </summary>
		public uint Next { get; set; }

		public override string ToString() => $"0x{Start:X}-0x{Next:X}";
	}

	public sealed class MemoryRangeList : List<MemoryRange>
	{
		/// <summary>
		/// Sorts the ranges by start and merges each range into the one before when the gap
		/// between them is at most gap bytes (overlapping ranges always merge).
		/// </summary>
		public void reduce(int gap)
		{
			Sort((x, y) => x.Start.CompareTo(y.Start));
			for (int i = 1; i < Count; )
			{
				MemoryRange cur = this[i], pre = this[i - 1];
				if ((long)cur.Start - pre.Next <= gap)
				{
					pre.Next = Math.Max(pre.Next, cur.Next);
					RemoveAt(i);
				}
				else
					i++;
			}
		}
	}
}
