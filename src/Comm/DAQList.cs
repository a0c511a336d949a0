/*
 * Packs requested measurements into DAQ lists and their ODTs within per-list limits: DTO bytes
 * minus a per-ODT offset, ODT count, entries per ODT and bytes per entry. DAQDict.fillDAQLists
 * drives the packing in passes over the lists bound to an event. Each placed measurement gets a
 * DAQPosition, its byte offset in the assembled sample, and is registered in ODTEntries by
 * address. A DAQCache sized to the total ODT data then joins incoming ODTs into one sample for
 * DAQStore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using bravelia.Helpers;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;

namespace bravelia.Comm
{
    /// <summary>
    /// Base for a DAQ list: packs measurements into ODTs of limited byte and entry count, in entries
    /// of limited size, and stores completed samples.
    /// </summary>
    public abstract class DAQList
    {
        /// <summary>
        /// Created by DAQDict.fillDAQLists only for event-bound lists that received ODTs.
        /// </summary>
        internal DAQCache DAQCache;

        public readonly SortedDictionary<byte, ODTList> ODTs = new SortedDictionary<byte, ODTList>();
        internal readonly DAQStore DAQStore = new DAQStore();
        public readonly string TimeCycle;
        /// <summary>
        /// ushort.MaxValue marks a list without an event, which fillDAQLists skips in every pass.
        /// </summary>
        public readonly ushort EvtNo = ushort.MaxValue;
        /// <summary>
        /// Running byte offset in the assembled sample where the next measurement begins.
        /// </summary>
        private int mDAQPosition;

        private readonly ushort mMaxDTO;
        private readonly byte mMaxODT;
        private readonly byte mMaxODTEntries;
        private readonly byte mMaxODTEntrySize = byte.MaxValue;
        /// <summary>
        /// Bytes subtracted from mMaxDTO for the ODT with FirstPID; all later ODTs subtract
        /// mDataOffset.
        /// </summary>
        private readonly int mDataOffsetFirstPID;
        private readonly int mDataOffset;

        public ushort DAQNo { get; internal set; }
        public byte FirstPID { get; internal set; }
        public uint CANId { get; set; }

        internal double LastReceivedRelSecs = double.NaN;

        protected internal DAQList(ushort daqNo, byte firstPID)
        {
            DAQNo = daqNo;
            FirstPID = firstPID;
        }
        protected internal DAQList(ushort daqNo, ushort evtNo, ushort maxDTO, byte maxODT, byte maxODTEntries, int dataOffsetFirstPid, int dataOffset, string timeCycle, byte maxODTEntrySize = byte.MaxValue)
        {
            DAQNo = daqNo;
            EvtNo = evtNo;
            mMaxDTO = maxDTO;
            mMaxODT = maxODT;
            mMaxODTEntries = maxODTEntries;
            mMaxODTEntrySize = maxODTEntrySize;
            mDataOffsetFirstPID = dataOffsetFirstPid;
            mDataOffset = dataOffset;
            TimeCycle = timeCycle;
        }

        /// <summary>
        /// Appends the assembled sample with its time stamp to this list's store.
        /// </summary>
        internal void onValuesComplete(double timeStamp, byte[] data, bool changeEndianess)
        {
            DAQStore.add(timeStamp, data);
        }

        public virtual void clearData()
        {
            LastReceivedRelSecs = double.NaN;
            DAQCache?.Clear();
            DAQStore.clear();
        }

        /// <summary>
        /// Places measurements in order and returns those that fit completely. A value larger than
        /// the free space is split into parts across ODTs. When no further ODT can be created,
        /// createODT removes the parts already placed for the current value and the list built so
        /// far is returned. reset restarts sample positions at 0. An index outside the array
        /// throws.
        /// </summary>
        protected internal IList<DAQMeasurement> fillDAQList(IEnumerable<DAQMeasurement> measurements, IDictionary<uint, ODTEntry> odtEntries, bool isCCP, bool reset = false)
        {
            mDAQPosition = reset ? 0 : mDAQPosition;
            ODTList odtList = null;
            var fittingMeasurements = new List<DAQMeasurement>();
            foreach (var daqMeasurement in measurements)
            {
                var m = daqMeasurement.Measurement;
                var i = daqMeasurement.Index;
                var measurementLength = m.getArraySize();
                // Example: a 4-byte element at index 2 lies 8 bytes after the measurement's
                // address.
                if (i < 0 || i >= measurementLength) throw new ArgumentOutOfRangeException(string.Format("{0} - Index:{1}", m.Name, i));
                var measurementSize = (byte)m.DataType.getSizeInByte();
                int elementOffset = measurementSize * i;
                uint address = (uint)(m.Address + elementOffset);
                // A measurement may be split into entries of at most the entry size and across
                // several ODTs; partDataOffset counts bytes already placed.
                for (byte partDataOffset = 0; partDataOffset < measurementSize;)
                {
                    if (odtList == null || odtList.FreeBytes == 0 || odtList.FreeEntries == 0)
                    {
                        odtList = createODT(partDataOffset, fittingMeasurements, odtEntries);
                        if (odtList == null) return fittingMeasurements;
                    }
                    var length = measurementSize - partDataOffset;
                    // A part is the smallest of the remaining bytes, the ODT's free bytes and the
                    // entry size limit. Example: a 4-byte value with 3 free bytes and limit 255
                    // puts 3 bytes here and 1 byte into a new ODT.
                    byte size = (byte)Math.Min(Math.Min(length, odtList.FreeBytes), mMaxODTEntrySize);
                    // For CCP the first part of a multi-byte value gets an even size: with at
                    // least 2 free bytes one byte is dropped (3 becomes 2); with 1 free byte the
                    // size becomes min(7, remaining), so fitsIn fails and a new ODT is started.
                    if (isCCP && partDataOffset == 0 && measurementSize > 1 && size % 2 != 0)
                    {
                        if (odtList.FreeBytes < 2) size = (byte)Math.Min(7, length);
                        else --size;
                    }
                    var odtEntry = new ODTEntry(this, m, elementOffset, partDataOffset, size);
                    if (!odtList.fitsIn(odtEntry))
                    {
                        odtList = createODT(partDataOffset, fittingMeasurements, odtEntries);
                        if (odtList == null) return fittingMeasurements;
                    }
                    odtList.Add(odtEntry);
                    // Only the first part gets a sample position and an ODTEntries key;
                    // mDAQPosition then advances by the full value size, since the sample holds
                    // the value whole.
                    if (partDataOffset == 0)
                    {
                        odtEntry.DAQPosition = mDAQPosition;
                        mDAQPosition += measurementSize;
                        odtEntries[address] = odtEntry;
                        fittingMeasurements.Add(daqMeasurement);
                    }
                    partDataOffset += size;
                }
            }
            return fittingMeasurements;
        }

        /// <summary>
        /// Returns a new ODT with the next PID, or null once mMaxODT ODTs exist. In that case the
        /// partDataOffset bytes already placed for the current value are taken back from the last
        /// ODT, undoing its registration and sample position, and an ODT left empty is dropped.
        /// </summary>
        private ODTList createODT(byte partDataOffset, IList<DAQMeasurement> measurements, IDictionary<uint, ODTEntry> odtEntries)
        {
            var odtList = ODTs.Count > 0 ? ODTs.Last().Value : null;

            if (ODTs.Count == mMaxODT) // Max ODTs
            {
                if (odtList != null)
                {
                    while (partDataOffset > 0)
                    {
                        int index = odtList.Count - 1;
                        var entry = odtList[index];
                        // Example: 3 bytes of a 4-byte value placed in one entry: 3 - 3 reaches 0,
                        // so that entry was the first part and the value is unregistered.
                        partDataOffset -= entry.Size;
                        if (partDataOffset == 0) // remove measurement if last part
                        {
                            measurements.RemoveAt(measurements.Count - 1);
                            odtEntries.Remove(entry.Address);
                            mDAQPosition = entry.DAQPosition;
                        }
                        odtList.RemoveAt(index);
                        // The removed part gives back what ODTList.Add counted for it.
                        odtList.FreeBytes += entry.Size;
                        odtList.FreeEntries++;
                        odtList.DataLength -= entry.Size;
                    }
                    if (odtList.Count == 0) 
                        ODTs.Remove(odtList.PID);
                }
                return null;
            }

            // The first ODT takes FirstPID; each later one the last PID plus one.
            byte odtListPID = (byte)((odtList?.PID + 1) ?? FirstPID);
            // Example: mMaxDTO 8 and a first-PID offset of 1 leave 7 data bytes in the first ODT.
            int availableBytes = mMaxDTO - (odtListPID == FirstPID ? mDataOffsetFirstPID : mDataOffset);
            var newOdtList = new ODTList(odtListPID, availableBytes, mMaxODTEntries);
            ODTs[odtListPID] = newOdtList;
            return newOdtList;
        }
    }

    /// <summary>
    /// All DAQ lists of a master plus an index from element address to the first ODT entry of each
    /// placed value.
    /// </summary>
    public abstract class DAQDict : List<DAQList>
    {
        public readonly Dictionary<uint, ODTEntry> ODTEntries = new Dictionary<uint, ODTEntry>();

        protected DAQDict()
        {
        }

        /// <summary>
        /// Hides List.Clear so the address index and every list's samples are emptied before the
        /// lists are dropped.
        /// </summary>
        public new void Clear()
        {
            ODTEntries.Clear();
            clearData();
            base.Clear();
        }

        public void clearData()
        {
            lock (this) foreach (var d in this) d.clearData();
        }

        public ODTEntry getODTEntry(A2LMEASUREMENT measurement)
        {
            ODTEntry entry;
            // Looks up by the measurement's base address, the key of its element 0.
            return !ODTEntries.TryGetValue(measurement.Address, out entry) ? null : entry;
        }

        /// <summary>
        /// Fills event-bound lists in two passes: first each list takes the measurements that ask
        /// for its event, then the rest go into any event-bound list in order. Placed measurements
        /// are removed from the list passed in; the return is how many found no room.
        /// </summary>
        protected internal int fillDAQLists(IList<DAQMeasurement> measurements, bool isCCP)
        {
            foreach (var daqList in this)
            {
                // Fill actively configured DAQ lists first
                if (daqList.EvtNo != ushort.MaxValue)
                {
                    // Where is lazy, but fillDAQList enumerates it completely and returns a new
                    // list, so the removals below run after enumeration.
                    var meas = measurements.Where(x => x.DesiredEventChannels?.Contains(daqList.EvtNo) ?? false);
                    foreach (var c in daqList.fillDAQList(meas, ODTEntries, isCCP, true))
                        measurements.Remove(c);
                }
            }
            foreach (var daqList in this)
            {
                // Fill dynamic DAQ lists next    
                if (daqList.EvtNo != ushort.MaxValue)
                {
                    // No reset here, so positions continue after those placed in the first pass.
                    foreach (var daqMeasurement in daqList.fillDAQList(measurements, ODTEntries, isCCP))
                        measurements.Remove(daqMeasurement);
                }
            }
            foreach (var daqList in this)
            {
                // Set DAQCache
                var odts = daqList.ODTs;
                // The cache expects exactly this many ODTs and this many data bytes per sample.
                if (daqList.EvtNo != ushort.MaxValue && odts.Count != 0)
                    daqList.DAQCache = new DAQCache(odts.Count, odts.Sum(x => x.Value.DataLength));
            }
            return measurements.Count;
        }
    }
}
