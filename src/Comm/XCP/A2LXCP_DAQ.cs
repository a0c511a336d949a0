/*
 * Keeps the DAQ lists of an XCP measurement and maps incoming DAQ frames back to them.
 * DAQDictXCP.configure builds one DAQListXCP per active list in the DAQ/event map and fills them
 * with measurements. It then drops lists that received no ODTs and renumbers the dynamic ones
 * after the highest static number. At receive time, findODT locates the list from the frame's PID
 * or identification field and returns its ODT. The list's getTimeDiffInSecs turns successive
 * timestamp counter values into elapsed seconds.
 */
using System.Collections.Generic;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;
using System;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// Sorted by the byte key, so enumeration yields ODTs in ascending key order.
    /// </summary>
    public sealed class ODTDict : SortedDictionary<byte, ODT> { }

    public sealed class DAQListXCP : DAQList
    {
        /// <summary>
        /// Previous timestamp counter value; 0 means no earlier sample, as after construction or
        /// clearData.
        /// </summary>
        private uint mLastDAQCounterValue;
        public readonly A2LXCP_EVENT Evt;
        public ODTDict ODTDict { get; } = new ODTDict();
        public StartStopMode State;
        public DAQListMode Mode;

        public DAQListXCP(ushort daqNo, A2LXCP_EVENT evt, byte firstPID = 0) :
            base(daqNo, firstPID)
        {
            Evt = evt;
        }
        /// <summary>
        /// The event id is passed as the event channel, and the cycle time is derived from the
        /// event's time unit and cycle.
        /// </summary>
        public DAQListXCP(ushort daqNo, A2LXCP_EVENT evt, ushort maxDTO, byte maxODT, byte maxODTEntries, int dataOffsetFirstPid, int dataOffset, byte maxODTEntrySize) :
            base(daqNo, evt.Id, maxDTO, maxODT, maxODTEntries, dataOffsetFirstPid, dataOffset, A2LXCP_NODE.getCycleTime(evt.TimeUnit, evt.TimeCycle), maxODTEntrySize)
        {
            Evt = evt;
        }

        /// <summary>
        /// Returns seconds since the previous call's counter value, or NaN without timestamp
        /// support or for an unknown size; each call stores the new counter value.
        /// </summary>
        internal double getTimeDiffInSecs(byte[] data, int tsOffset, A2LXCP_TIMESTAMP_SUPPORTED tsSupport, bool changeEndianess)
        {
            if (tsSupport == null) return double.NaN;

            uint cntValue;
            long cntDiff;
            switch (tsSupport.Size)
            {
                case XCP_TIMESTAMP_SIZE.BYTE:
                    cntValue = data[tsOffset];
                    // A smaller counter means one wrap: last 250, new 4 gives 4 + 256 - 250 = 10
                    // counts.
                    cntDiff = cntValue < mLastDAQCounterValue ? (cntValue + byte.MaxValue + 1) - mLastDAQCounterValue : cntValue - mLastDAQCounterValue;
                    break;
                case XCP_TIMESTAMP_SIZE.WORD:
                    cntValue = changeEndianess ? BitConverter.ToUInt16(data, tsOffset).changeEndianess() : BitConverter.ToUInt16(data, tsOffset);
                    cntDiff = cntValue < mLastDAQCounterValue ? (cntValue + ushort.MaxValue + 1) - mLastDAQCounterValue : cntValue - mLastDAQCounterValue;
                    break;
                case XCP_TIMESTAMP_SIZE.DWORD:
                    cntValue = changeEndianess ? BitConverter.ToUInt32(data, tsOffset).changeEndianess() : BitConverter.ToUInt32(data, tsOffset);
                    // The long cast keeps the wrap sum above uint range from overflowing.
                    cntDiff = cntValue < mLastDAQCounterValue ? ((long)cntValue + uint.MaxValue + 1) - mLastDAQCounterValue : cntValue - mLastDAQCounterValue;
                    break;
                default: return double.NaN;
            }

            var timeDiffInSecs = 0d;

            // With no previous sample the result stays 0 and only the counter is stored.
            if (mLastDAQCounterValue != 0)
            {
                cntDiff *= tsSupport.Ticks;

                // Scales counts to picoseconds: 10 counts at 1 tick and _1US give 10 * 1000000 =
                // 10000000 ps, which is 0.00001 s after the division below.
                switch (tsSupport.Resolution)
                {
                    case XCP_TIMESTAMP_RESOLUTION._1PS: break;
                    case XCP_TIMESTAMP_RESOLUTION._10PS: cntDiff *= 10; break;
                    case XCP_TIMESTAMP_RESOLUTION._100PS: cntDiff *= 100; break;
                    case XCP_TIMESTAMP_RESOLUTION._1NS: cntDiff *= 1000; break;
                    case XCP_TIMESTAMP_RESOLUTION._10NS: cntDiff *= 10000; break;
                    case XCP_TIMESTAMP_RESOLUTION._100NS: cntDiff *= 100000; break;
                    case XCP_TIMESTAMP_RESOLUTION._1US: cntDiff *= 1000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._10US: cntDiff *= 10000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._100US: cntDiff *= 100000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._1MS: cntDiff *= 1000000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._10MS: cntDiff *= 10000000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._100MS: cntDiff *= 100000000000; break;
                    case XCP_TIMESTAMP_RESOLUTION._1S: cntDiff *= 1000000000000; break;
                    default: throw new NotSupportedException(tsSupport.Resolution.ToString());
                }

                timeDiffInSecs = cntDiff / 1000000000000.0;
            }

            mLastDAQCounterValue = cntValue;

            return timeDiffInSecs;
        }

        /// <summary>
        /// Resetting the counter makes the next timestamped frame yield 0 instead of a difference
        /// to stale data.
        /// </summary>
        public override void clearData()
        {
            mLastDAQCounterValue = 0;
            base.clearData();
        }
    }

    public sealed class DAQDictXCP : DAQDict
    {
        internal ODTList findODT(XCPFrame frame, XCP_ID_FIELD_TYPE idField, bool changeEndianess, out DAQListXCP daqList, out int tsOffset)
        {
            daqList = findDAQList(frame, idField, changeEndianess, out tsOffset);
            if (daqList == null) return null;
            // The ODT key is the PID relative to the list's first PID: PID 7 in a list starting at
            // 5 selects ODT 2.
            return daqList.ODTs.TryGetValue((byte)(frame.Data[0] - daqList.FirstPID), out var odtList) ? odtList : null;
        }

        /// <summary>
        /// tsOffset receives the index where the timestamp follows the identification field: 1, 2,
        /// 3 or 4 bytes into the frame.
        /// </summary>
        private DAQListXCP findDAQList(XCPFrame frame, XCP_ID_FIELD_TYPE idField, bool changeEndianess, out int tsOffset)
        {
            tsOffset = 1;
            ushort daq = ushort.MaxValue;

            switch (idField)
            {
                case XCP_ID_FIELD_TYPE.ABSOLUTE:
                    var pid = frame.Data[0];
                    // In absolute mode the PID alone identifies the list: the list whose range
                    // [FirstPID, FirstPID + ODT count) contains it.
                    return this.FirstOrDefault(x => pid >= x.FirstPID && pid < x.FirstPID + x.ODTs.Count) as DAQListXCP;
                case XCP_ID_FIELD_TYPE.BYTE:
                    daq = frame.Data[1];
                    tsOffset = 2;
                    break;
                case XCP_ID_FIELD_TYPE.WORD:
                    daq = BitConverter.ToUInt16(frame.Data, 1);
                    if (changeEndianess) daq = daq.changeEndianess();
                    tsOffset = 3;
                    break;
                case XCP_ID_FIELD_TYPE.ALIGNED:
                    // The aligned layout skips byte 1 and reads the DAQ number from bytes 2 and 3.
                    daq = BitConverter.ToUInt16(frame.Data, 2);
                    if (changeEndianess) daq = daq.changeEndianess();
                    tsOffset = 4;
                    break;
            }

            // An unhandled field type leaves daq at ushort.MaxValue, so only a list numbered 65535
            // could match.
            return this.FirstOrDefault(x => x.DAQNo == daq) as DAQListXCP;
        }

        /// <summary>
        /// Returns the count that fillDAQLists reports for measurements it did not place.
        /// </summary>
        internal int configure(ushort maxDTO, byte maxODTEntrySize, int dataOffsetFirstPid, int dataOffset, bool absolutePIDMode, IDictionary<ushort, DAQAndEvt> daqAndEvtMap, IList<DAQMeasurement> measurements)
        {
            int odtCount = 0;
            foreach (var kv in daqAndEvtMap)
            {
                // Checked before adding, so the last list added may take the total past 0xFC.
                if (absolutePIDMode && odtCount >= 0xFC) break;
                var daqNo = kv.Key;
                var daqList = kv.Value.DAQList;
                if (daqList.Active)
                {
                    var tmp = new DAQListXCP(daqNo, kv.Value.Evt, maxDTO, daqList.MaxODT, daqList.MaxODTEntries, dataOffsetFirstPid, dataOffset, maxODTEntrySize);
                    Add(tmp);
                    odtCount += tmp.ODTs.Count;
                }
            }
            int unplacedCount = fillDAQLists(measurements, false);
            filterAndRenumber(daqAndEvtMap);
            return unplacedCount;
        }
        /// <summary>
        /// Lists are looked up in the map by DAQNo, which matches because configure creates each
        /// list with its map key.
        /// </summary>
        private void filterAndRenumber(IDictionary<ushort, DAQAndEvt> daqAndEvtMap)
        {
            // the gap between the last static and the beginning of the dynamics (if any)
            ushort no = (ushort)daqAndEvtMap.Values.Max(x => x.DAQList.IsDynamic ? 0 : (x.DAQList.DAQNo) + 1);

            // remove all undefined DAQs
            for (int i = Count; --i >= 0;)
                if (this[i].ODTs.Count == 0)
                    RemoveAt(i);

            // Dynamic lists are numbered consecutively from the first number after the highest
            // static one: statics 0 to 2 give dynamics 3, 4 and so on. Enumerable.Max throws on an
            // empty map.
            foreach (var item in this)
            {
                if (daqAndEvtMap[item.DAQNo].DAQList.IsDynamic)
                    item.DAQNo = no++;
            }
        }

        /// <summary>
        /// Sums ODT counts of the lists before the matching one: lists with 3 and 2 ODTs give the
        /// third list PID 5. Without a match it returns the total, wrapping past 255.
        /// </summary>
        public byte getFirstPID(DAQList daqList)
        {
            byte firstPID = 0;
            foreach (var item in this)
            {
                if (item.DAQNo == daqList.DAQNo) break;
                firstPID += (byte)item.ODTs.Count;
            }
            return firstPID;
        }
    }
}
