using System.Collections.Generic;
using bravelia.ASAP2;

namespace bravelia.Comm
{
    /// <summary>
    /// Memory ranges read on every idle pass of the master; DataChunks[i] holds the last bytes
    /// read from MemoryRanges[i].
    /// </summary>
    public sealed class MeasurementAccessData
    {
        public MeasurementAccessData(IList<MemoryRange> memoryRanges)
        {
            MemoryRanges = memoryRanges;
            DataChunks = new byte[memoryRanges.Count][];
        }

        public IList<MemoryRange> MemoryRanges { get; }
        public byte[][] DataChunks { get; }
    }
}
