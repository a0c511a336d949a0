/*
 * Holds the per-measurement view of DAQ data and the sample storage behind it. ODTList tracks free
 * bytes and entries while ODTs are filled. DAQCache collects received ODTs by PID and releases a
 * sample only when their count and total data length match the configuration. DAQStore keeps
 * time-stamped samples in arrival order under one static lock and decodes a value at an ODTEntry's
 * DAQPosition. ODTEntry forwards every read to its DAQ list's store, so all entries of one list
 * share the same samples.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace bravelia.Comm
{
    /// <summary>
    /// A wrapper class holding a reference to the measurement,
    /// the assigned DAQ list and the raw value received by xcp event.
    /// </summary>
    public sealed class ODTEntry
    {
        public readonly DAQList DAQList;
        public readonly bravelia.ASAP2.A2LMEASUREMENT Measurement;
        /// <summary>
        /// The first data byte that shall be set by this entry on ODT position
        /// </summary>
        public readonly int ArrayOffset;
        /// <summary>
        /// Offset of this part within the element; 0 for the first part.
        /// </summary>
        public readonly int DataOffset;
        public readonly byte Size;

        /// <summary>
        /// Stays -1 for parts after the first; DAQStore.getData rejects such entries.
        /// </summary>
        public int DAQPosition { get; internal set; } = -1;

        public ODTEntry(DAQList daqList, bravelia.ASAP2.A2LMEASUREMENT measurement, int arrayOffset, int dataOffset, byte size)
        {
            this.DAQList = daqList;
            this.Measurement = measurement;
            this.ArrayOffset = arrayOffset;
            this.DataOffset = dataOffset;
            this.Size = size;
            this.BitOffset = 255;
        }

        /// <summary>
        /// Number of samples stored for the whole DAQ list, not for this entry alone.
        /// </summary>
        public int Count { get { return DAQList.DAQStore.Count; } }
        /// <summary>
        /// Example: ArrayOffset 8 with a 4-byte type gives index 2.
        /// </summary>
        public int Index { get { return ArrayOffset / Measurement.DataType.getSizeInByte(); } }
        /// <summary>
        /// For the first part this is the element address used as key in ODTEntries.
        /// </summary>
        public uint Address { get { return (uint)(Measurement.Address + ArrayOffset + DataOffset); } }
        /// <summary>
        /// Gets the last measured raw value.
        /// </summary>
        public double Value { get { return DAQList.DAQStore.getValue(this, ValueObjectFormat.Raw, TimeBase.getDAQTime()); } }

        public byte BitOffset { get; }

        /// <summary>
        /// Collects data that is currently available. Makes no waiting.
        /// </summary>
        /// <param name="format">Wether to get physical or raw values</param>
        /// <param name="xValues">List to append x values</param>
        /// <param name="yValues">List to append y values</param>
        /// <param name="start">The start value for data retrieval</param>
        /// <param name="end">The end value for data retrieval</param>
        /// <param name="append">Defines wether the lists shall be cleared first or the data is to be appended at the end</param>
        public void getData(ValueObjectFormat format, IList<double> xValues, IList<double> yValues,
                            double start = double.MinValue, double end = double.MaxValue, bool append = false)
        {
            DAQList.DAQStore.getData(this, format, xValues, yValues, start, end, append);
        }
        /// <summary>
        /// Gets the current value immediately.
        /// </summary>
        /// <returns>the value</returns>
        public double getCurrentValue(ValueObjectFormat format)
        {
            // Without a time stamp the newest sample is used.
            return DAQList.DAQStore.getValue(this, format);
        }

        public bool getValue(int idx, ValueObjectFormat format, out DataPoint dataPoint)
        {
            return DAQList.DAQStore.getValue(this, idx, format, out dataPoint);
        }
    }

    /// <summary>
    /// Sorted by PID so getData concatenates ODT payloads in PID order.
    /// </summary>
    internal sealed class DAQCache : SortedDictionary<byte, DAQCache.CacheEntry>
    {
        private readonly int mExpectedODTCount;
        private readonly int mExpectedSize;
        public DAQCache(int expectedODTCount, int expectedSize)
        {
            this.mExpectedODTCount = expectedODTCount;
            this.mExpectedSize = expectedSize;
        }

        public void Add(byte[] data, int offset, int unusedBytes)
        {
            // Keyed by the frame's first byte as PID; a repeated PID replaces the earlier ODT.
            this[data[0]] = new CacheEntry(data, offset, unusedBytes);
        }

        /// <summary>
        /// Returns the joined sample, or null when the collected ODTs don't match the expected
        /// count and size. The finally clears the cache either way, so a partial or mismatched set
        /// is dropped. Example: two ODTs with 7 and 3 data bytes and expectation (2, 10) yield a
        /// 10-byte sample.
        /// </summary>
        public byte[] getData()
        {
            try
            {
                if (this.Count != mExpectedODTCount || this.Values.Sum(x => x.DataLength) != mExpectedSize)
                {
                    return null;
                }
                int offset = 0;
                var bytes = new byte[mExpectedSize];
                foreach (var entry in this.Values)
                {
                    int length = entry.DataLength;
                    Buffer.BlockCopy(entry.Data, entry.Offset, bytes, offset, length);
                    offset += length;
                }
                return bytes;
            }
            finally
            {
                this.Clear();
            }
        }

        internal struct CacheEntry
        {
            public readonly int Offset;
            public readonly int UnusedBytes;
            public readonly byte[] Data;
            public int DataLength
            {
                get
                {
                    // Example: an 8-byte frame with offset 1 and 2 unused bytes carries 5 data
                    // bytes.
                    return this.Data.Length - this.Offset - this.UnusedBytes;
                }
            }
            internal CacheEntry(byte[] data, int offset, int unusedBytes)
            {
                this.Data = data;
                this.Offset = offset;
                this.UnusedBytes = unusedBytes;
            }
        }
    }

    /// <summary>
    /// A DAQ list is populated by A2LMEASUREMENTS over ODTEntries.
    /// </summary>
    public sealed class ODTList : List<ODTEntry>
    {
        internal readonly byte PID;
        /// <summary>
        /// Start at the ODT's capacity, drop on Add, and grow back when createODT removes entries.
        /// </summary>
        internal int FreeBytes;
        internal int FreeEntries;
        /// <summary>
        /// Sum of entry sizes; DAQDict adds these across ODTs to size the cache.
        /// </summary>
        internal ushort DataLength;

        internal ODTList(byte pid, int maxBytes, int maxEntries)
        {
            this.PID = pid;
            this.FreeBytes = maxBytes;
            this.FreeEntries = maxEntries;
        }

        internal bool fitsIn(ODTEntry entry)
        {
            // Needs room for all bytes of the entry and at least one free entry slot.
            return FreeBytes >= entry.Size && FreeEntries > 0;
        }
        /// <summary>
        /// Hides List.Add so the counters always follow the entries added; createODT adjusts them
        /// by hand when removing.
        /// </summary>
        internal new void Add(ODTEntry entry)
        {
            this.FreeBytes -= entry.Size;
            this.FreeEntries--;
            this.DataLength += entry.Size;
            base.Add(entry);
        }
    }

    internal sealed class DAQStore : List<DAQStore.DAQRecord>
    {
        /// <summary>
        /// Static, so one lock is shared by the stores of all DAQ lists.
        /// </summary>
        private static readonly object mSync = new object();

        /// <summary>
        /// Binary search for the last record with TimeStamp &lt;= time, assuming rising time
        /// stamps; -1 when empty, 0 when time precedes all records. Example: stamps 1, 2, 3 give 1
        /// for time 2.5, 0 for time 0 and 2 for time 9.
        /// </summary>
        private int findTimeIndex(double time)
        {
            if (this.Count == 0) { return -1; }
            int min = 0, max = this.Count;
            while (min < max)
            {
                int pivot = min + ((max - min) >> 1);
                if (base[pivot].TimeStamp <= time)
                {
                    min = pivot + 1;
                }
                else
                {
                    max = pivot;
                }
            }
            return min > 0 ? min - 1 : 0;
        }
        /// <summary>
        /// Finds the end first, then searches the start only within indices 0 to endIndex; both are
        /// -1 for an empty store.
        /// </summary>
        private void findTimeIndex(double endTime, double startTime, out int endIndex, out int startIndex)
        {
            lock (mSync)
            {
                if ((endIndex = this.findTimeIndex(endTime)) < 0)
                {
                    startIndex = -1; return;
                }
                int min = 0, max = endIndex + 1;
                while (min < max)
                {
                    int pivot = min + ((max - min) >> 1);
                    if (base[pivot].TimeStamp <= startTime)
                    {
                        min = pivot + 1;
                    }
                    else
                    {
                        max = pivot;
                    }
                }
                startIndex = min > 0 ? min - 1 : 0;
            }
        }

        /// <summary>
        /// Appends time and value pairs for records from start to end. With append and existing
        /// points, start moves to the last x, and a record at or before it is skipped so no point
        /// repeats. Only an entry holding a sample position can be read.
        /// </summary>
        public void getData(ODTEntry entry, ValueObjectFormat format, IList<double> xValues, IList<double> yValues,
                            double start = double.MinValue, double end = double.MaxValue, bool append = false)
        {
            if (entry.DAQPosition < 0)
            {
                throw new NotSupportedException("this is only a data part of requested argument");
            }
            if (!append)
            {
                xValues.Clear();
                yValues.Clear();
            }
            else if (xValues.Count > 0)
            {
                start = xValues[xValues.Count - 1];
            }
            if (end < start) { return; }
            IEnumerable<DAQRecord> records;
            lock (mSync)
            {
                this.findTimeIndex(end, start, out int endIndex, out int startIndex);
                if (startIndex < 0 || endIndex < 0) { return; }
                if (append && xValues.Count > 0 && base[startIndex].TimeStamp <= start) { startIndex++; }
                // Records are copied into a list under the lock; decoding runs after the lock is
                // released.
                records = this.Skip(startIndex).Take(endIndex - startIndex + 1).ToList();
            }
            var measurement = entry.Measurement;
            var compuMethod = format == ValueObjectFormat.Physical ? measurement.RefCompuMethod : null;
            var dataType = measurement.DataType;
            var byteOrder = measurement.ByteOrder;
            ulong mask = measurement.BitMask;
            foreach (var record in records)
            {
                xValues.Add(record.TimeStamp);
                // Decodes at DAQPosition using the measurement's data type, byte order and bit
                // mask.
                double val = record.Data.getSingleRawValue(entry.DAQPosition, dataType, byteOrder, mask);
                if (compuMethod != null)
                {
                    val = compuMethod.toPhysical(val);
                }
                yValues.Add(val);
            }
        }

        internal bool getValue(ODTEntry entry, int idx, ValueObjectFormat format, out DataPoint dp)
        {
            lock (mSync)
            {
                // Any index outside the records, including -1 from an empty store, gives false.
                if (idx < 0 || idx >= Count)
                {
                    dp = default;
                    return false;
                }
                var record = this[idx];
                var measurement = entry.Measurement;
                var dataType = measurement.DataType;
                var byteOrder = measurement.ByteOrder;
                ulong mask = measurement.BitMask;
                double value = record.Data.getSingleRawValue(entry.DAQPosition, dataType, byteOrder, mask);
                if (format == ValueObjectFormat.Physical)
                {
                    value = measurement.RefCompuMethod.toPhysical(value);
                }
                dp = new DataPoint(record.TimeStamp, value);
                return true;
            }
        }

        internal double getValue(ODTEntry entry, ValueObjectFormat format, double timeStamp = double.NaN)
        {
            lock (mSync)
            {
                // NaN selects the newest record, otherwise the record at or before the time; an
                // empty store yields NaN.
                int idx = double.IsNaN(timeStamp) ? Count - 1 : findTimeIndex(timeStamp); ;
                return getValue(entry, idx, format, out var dp) ? dp.Y : double.NaN;
            }
        }

        /// <summary>
        /// Records are appended in call order; the time searches rely on the stamps rising.
        /// </summary>
        internal void add(double timeStamp, byte[] data)
        {
            lock (mSync)
            {
                this.Add(new DAQRecord(timeStamp, data));
                // Once more than MaxFrames records are stored, the add drops the oldest tenth
                // (rounded down): at 100001 records, 10000 are removed, leaving 90001. This
                // bounds how much the store grows.
                if (Count > FrameQueue<Frame>.MaxFrames)
                {
                    this.RemoveRange(0, Count / 10);
                }
            }
        }

        internal void clear()
        {
            lock (mSync)
            {
                this.Clear();
            }
        }

        internal struct DAQRecord
        {
            public readonly double TimeStamp;
            public readonly byte[] Data;
            internal DAQRecord(double timeStamp, byte[] data)
            {
                this.TimeStamp = timeStamp;
                this.Data = data;
            }
        }
    }
}
