/*
 * Defines the abstract master side of a device connection and the transport it sends through.
 * CommMaster keeps traffic counters, connection state and the DAQ dictionary. On top of the
 * abstract readSync, writeSync and setPage that each protocol supplies, it builds reading and
 * writing of characteristics with their shared axes, an EPK comparison against device memory, and
 * lookup of the latest DAQ raw or physical value of a measurement. Adaptive characteristics are
 * grouped by refresh rate in addAdaptiveCharacteristics and re-read by onIdle while connected.
 * Communicator is the transport base: CommMaster resets it on connect and disposes it last.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.Properties;
using bravelia.ASAP2.Values;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace bravelia.Comm
{
    /// <summary>
    /// Protocol-independent part of a connection. Derived classes implement transfers, paging,
    /// measurement start and stop and error reporting, and this class composes those calls into
    /// characteristic, EPK and DAQ value operations.
    /// </summary>
    public abstract class CommMaster : IComparable, IDisposable
    {
        /// <summary>
        /// Characters that epkCheck strips from the end of the expected EPK: NUL, character code
        /// 255 and space.
        /// </summary>
        public static readonly char[] mStrTrimmer = new[] { (char)0, (char)255, (char)32 };
        /// <summary>
        /// Environment.TickCount at the previous getTransmissionRate call; -1 means no call yet, so
        /// the first call only opens the measuring window.
        /// </summary>
        private int mTransmissionRateQueried = -1;
        /// <summary>
        /// Bits counted by increaseCtr and increaseReceivedFrames since the last rate query;
        /// getTransmissionRate zeroes it each time it reads it.
        /// </summary>
        protected long mBitsTransferred;
        /// <summary>
        /// Checked before every characteristic transfer and between adaptive reads; volatile makes
        /// a write from another thread visible without a lock.
        /// </summary>
        protected internal volatile bool SlaveConnected;
        internal string SlaveAddress = string.Empty;
        protected bravelia.Helpers.NativeSKDLL mSeedAndKeyDLL;
        /// <summary>
        /// Set by addAdaptiveCharacteristics; adaptive reads copy received bytes into every one of
        /// these files that has a segment for the address.
        /// </summary>
        protected List<bravelia.ASAP2.IDataFile> mDataFiles;
        /// <summary>
        /// Adaptive characteristics grouped by refresh setting: the key carries MaxRefreshUnit in
        /// the upper 32 bits and MaxRefreshRate in the lower 32. Filler and reader both lock on
        /// this dictionary.
        /// </summary>
        protected IDictionary<ulong, bravelia.ASAP2.Helpers.AdaptiveState> mAdaptiveCharDict = new Dictionary<ulong, bravelia.ASAP2.Helpers.AdaptiveState>();

        public CommMaster(ConnectBehaviourType connectBehaviour, bravelia.ASAP2.A2LIF_DATA srcIf)
        {
            this.ConnectBehaviour = connectBehaviour;
            this.Interface = srcIf;
        }
        public ConnectBehaviourType ConnectBehaviour { get; set; }
        public event EventHandler ConnectionStateChanged;
        public void RaiseConnectionStateChanged()
        {
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler<ValuesReceivedEventArgs> OnValuesReceived;
        public void RaiseOnValuesReceived(int daqListNo, double seconds, byte[] data)
        {
            OnValuesReceived?.Invoke(this, new ValuesReceivedEventArgs(daqListNo, seconds, data));
        }

        public abstract bool CanWrite { get; }
        internal Communicator Communicator { get; set; }

        public abstract ECUPage ActivePage { get; }

        public abstract bool Disconnect(int useTimeout = -1);

        /// <summary>
        /// Number of milliseconds the device requires to restart the connection cycle.
        /// </summary>
        /// <returns>Milliseconds</returns>
        public abstract int getAliveCycleTime();

        public abstract bool internalGetStatus();

        public abstract void setConnectionState<T>(T respConnect) where T : IResponse;

        public abstract string LastErrorText { get; }
        public abstract Enum LastErrorEnum { get; }

        public virtual bool Connected { get; protected set; }

        /// <summary>
        /// The timestamp of the last received frame.
        /// </summary>
        public long LastReceivedTime { get; protected set; }

        /// <summary>
        /// The timestamp of the last connection state change.
        /// </summary>
        public DateTime LastStateChange { get; protected set; }

        /// <summary>
        /// Data bytes exchange with the slave shall come in Little-Endian format. If this parameter is false.
        /// Motorola formats need to be changed into Intel(R) format.
        /// </summary>
        protected internal bool ChangeEndianess { get; set; }

        /// <summary>
        /// Number of frames (CTOs) sent to the slave
        /// </summary>
        public ulong FramesSent { get; protected internal set; }

        /// <summary>
        /// Number of errors received from the slave
        /// </summary>
        public ulong ErrorsReceived { get; protected internal set; }

        /// <summary>
        /// Number of frames (CROs) received from the slave (without (auto)events)
        /// </summary>
        public ulong FramesReceived { get; protected internal set; }

        /// <summary>
        /// Number of events received
        /// </summary>
        public ulong EventsReceived { get; protected internal set; }

        /// <summary>
        /// Number of event / service requests
        /// </summary>
        public ulong ServicesReceived { get; protected internal set; }

        /// <summary>
        /// A dictionary containing associated elements of DAQ measurements
        /// </summary>
        public DAQDict DAQs { get; protected internal set; }

        /// <summary>
        /// Seed and key calculation
        /// </summary>
        public bravelia.Helpers.NativeSKDLL SeedAndKeyDLL { get => mSeedAndKeyDLL; set => mSeedAndKeyDLL = value; }

        public bravelia.ASAP2.A2LIF_DATA Interface { get; private set; }

        /// <summary>
        /// Counts one sent frame and adds its bits to the running total used by
        /// getTransmissionRate.
        /// </summary>
        protected internal virtual void increaseCtr(int bitLength)
        {
            FramesSent++;
            mBitsTransferred += bitLength;
        }

        internal void increaseReceivedFrames(int bitLength)
        {
            FramesReceived++;
            mBitsTransferred += bitLength;
        }

        /// <summary>
        /// Returns the bit rate since the previous call and starts a new window. The first call
        /// only records the start time and yields 0. Example: 50000 bits counted over 2000 ms give
        /// 25000 bits per second.
        /// </summary>
        public void getTransmissionRate(out double bitsPerSec)
        {
            bitsPerSec = 0.0;
            if (mTransmissionRateQueried == -1)
            {
                mBitsTransferred = 0;
                mTransmissionRateQueried = Environment.TickCount;
                return;
            }
            int now = Environment.TickCount;
            // TickCount is an int millisecond counter; the difference is turned into seconds for
            // the division.
            double seconds = TimeSpan.FromMilliseconds(now - mTransmissionRateQueried).TotalSeconds;
            bitsPerSec = mBitsTransferred / seconds;
            mBitsTransferred = 0;
            mTransmissionRateQueried = now;
        }

        /// <summary>
        /// Rebuilds the adaptive groups. The dictionary is always cleared first, so a null
        /// dataFiles leaves no adaptive characteristic to refresh. Characteristics are added in
        /// address order, so each group receives its members sorted by address.
        /// </summary>
        public void addAdaptiveCharacteristics(bravelia.ASAP2.A2LPROJECT project, List<bravelia.ASAP2.IDataFile> dataFiles)
        {
            lock (mAdaptiveCharDict)
            {
                mAdaptiveCharDict.Clear();
                if (dataFiles == null) { return; }
                mDataFiles = dataFiles;
                // To equalize from old LAB_PROJECTs, we sort the records by address.
                var sortedChars = new List<bravelia.ASAP2.A2LRECORD_LAYOUT_REF>(project.CharDict.Values);
                sortedChars.Sort(bravelia.ASAP2.A2LNODE.sortByAddress);
                foreach (var ch in sortedChars)
                {
                    if (!(ch is bravelia.ASAP2.A2LCHARACTERISTIC chr)) { continue; }
                    // Only units in the range UNIT_1 to UNIT_10_TO_THE_6_TH take part; any other
                    // characteristic is never refreshed adaptively.
                    if (chr.MaxRefreshUnit < bravelia.ASAP2.ScalingUnits.UNIT_1
                        || chr.MaxRefreshUnit > bravelia.ASAP2.ScalingUnits.UNIT_10_TO_THE_6_TH)
                    { continue; }
                    // Example: unit value 3 and rate 10 give key (3 << 32) + 10 = 12884901898;
                    // requestAdaptiveCharacteristics splits it back with >> 32 and & 0xFFFFFFFF.
                    ulong mult = (ulong)chr.MaxRefreshUnit << 32;
                    ulong key = mult + (ulong)chr.MaxRefreshRate;
                    if (!mAdaptiveCharDict.TryGetValue(key, out var list))
                    {
                        list = new bravelia.ASAP2.Helpers.AdaptiveState();
                        mAdaptiveCharDict[key] = list;
                    }
                    // All characteristics sharing unit and rate end up in one AdaptiveState, whose
                    // MemoryRanges are read together later.
                    list.add(chr);
                }
            }
        }

        public MeasurementAccessData MeasurementAccessData { get; set; }

        /// <summary>
        /// Runs from onIdle. First re-reads each range of MeasurementAccessData into DataChunks at
        /// the same index. Then, on a copy of the adaptive groups, reads the ranges of every group
        /// that isUpdateRequired reports as due, stores the bytes in the data files and stamps the
        /// group with the time of this pass.
        /// </summary>
        private void requestAdaptiveCharacteristics()
        {
            if (MeasurementAccessData != null)
            {
                for (int i = 0; i < MeasurementAccessData.MemoryRanges.Count; i++)
                {
                    var range = MeasurementAccessData.MemoryRanges[i];
                    // Next - Start is taken as the range length, so Next lies one past the last
                    // byte.
                    uint size = (uint)(range.Next - range.Start);
                    // A failed read ends only this loop; earlier chunks keep the new bytes and
                    // adaptive refresh still runs below.
                    if (!readSync((int)size, 0, range.Start, out byte[] bytes))
                    {
                        break;
                    }
                    MeasurementAccessData.DataChunks[i] = bytes;
                }
            }

            IDictionary<ulong, bravelia.ASAP2.Helpers.AdaptiveState> dict = null;
            lock (mAdaptiveCharDict)
            {
                // Empty when no data files were given or no characteristic had a usable refresh
                // unit.
                if (mAdaptiveCharDict.Count == 0) { return; }
                // Copies the groups under the lock so the slow device reads below run without
                // holding it and a concurrent addAdaptiveCharacteristics can't change the
                // collection being iterated.
                dict = mAdaptiveCharDict.ToDictionary(k => k.Key, v => v.Value);
            }
            // One time stamp for the whole pass; each group is tested against it and stamped with
            // it.
            var nowTicks = TimeBase.ElapsedTicks;
            foreach (KeyValuePair<ulong, bravelia.ASAP2.Helpers.AdaptiveState> kv in dict)
            {
                var unit = (bravelia.ASAP2.ScalingUnits)(int)(kv.Key >> 32);
                int rate = (int)(kv.Key & 0xFFFFFFFF);
                var list = kv.Value;
                if (!list.isUpdateRequired(unit, rate, nowTicks)) { continue; }
                foreach (MemoryRange range in list.MemoryRanges)
                {
                    // A disconnect or failed read aborts the whole pass; the current and remaining
                    // groups keep their old LastElapsedTicks, so they are due again on the next
                    // idle call.
                    if (SlaveConnected == false)
                    {
                        return;
                    }
                    int size = (int)(range.Next - range.Start);
                    if (!readSync(size, 0, range.Start, out byte[] data))
                    {
                        return;
                    }
                    // Every data file that contains the start address receives the bytes, visited
                    // from last to first.
                    for (int i = mDataFiles.Count - 1; i >= 0; i--)
                    {
                        var df = mDataFiles[i];
                        var memSegment = df.findMemSeg(range.Start);
                        if (memSegment == null) { continue; }
                        memSegment.setDataBytes(data, range.Start);
                    }
                }
                // Stamped only after all ranges of the group were read.
                list.LastElapsedTicks = nowTicks;
            }
        }

        /// <summary>
        /// Adaptive refresh runs only while Connected is true and the RefreshCharacteristics
        /// setting is enabled.
        /// </summary>
        internal virtual void onIdle()
        {
            if (!Connected || !Settings.Default.RefreshCharacteristics)
            {
                return;
            }
            requestAdaptiveCharacteristics();
        }

        /// <summary>
        /// Resets the transport's state and reports success.
        /// </summary>
        public virtual bool internalConnect()
        {
            Communicator.reset();
            return true;
        }

        /// <summary>
        /// Copies size bytes from unmanaged memory into a managed array and forwards to the byte[]
        /// overload; data must point to at least size readable bytes.
        /// </summary>
        public bool writeSync(byte addressExtension, uint address, IntPtr data, int size, EventHandler<ProgressArgs> progressHandler = null)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            return writeSync(addressExtension, address, bytes, progressHandler);
        }

        /// <summary>
        /// Same copy as writeSync, then forwards to the byte[] programSync with the given modes.
        /// </summary>
        public bool programSync(byte addressExtension, uint address, IntPtr data, int size, EventHandler<ProgressArgs> progressHandler = null, XCPPrgParams modes = null)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            return programSync(addressExtension, address, bytes, progressHandler, modes);
        }

        /// <summary>
        /// Sends a characteristic's bytes from the data file to the device's RAM page. Returns
        /// false when not connected, when no segment holds the address, or when the segment can't
        /// supply getSize bytes. With writeAxisRefs, each COM_AXIS shared axis is written as well,
        /// without following that axis's own references.
        /// </summary>
        public bool writeCharacteristic(bravelia.ASAP2.IDataFile dataFile,
            bravelia.ASAP2.A2LRECORD_LAYOUT_REF layoutRef,
            bool writeAxisRefs = true,
            IList<string> criterionValues = null)
        {
            // Nothing is read from the file or sent without a slave connection.
            if (SlaveConnected == false) { return false; }
            uint addr = layoutRef.getAddress(criterionValues);
            var memSegment = dataFile.findMemSeg(addr);
            if (memSegment == null) { return false; }
            byte[] data;
            try
            {
                data = memSegment.getDataBytes(addr, (uint)layoutRef.getSize());
            }
            catch (ArgumentOutOfRangeException) { return false; }
            bool success = false;
            // Writes target the RAM page; a failed page switch returns false before any byte is
            // sent.
            if (ActivePage != ECUPage.RAM)
            {
                if (!(success = setPage(ECUPage.RAM))) { return success; }
            }
            success = writeSync(0, addr, data);
            if (success && writeAxisRefs == true)
            {
                List<bravelia.ASAP2.A2LAXIS_DESCR> charAxisDescrs = layoutRef.getNodeList<bravelia.ASAP2.A2LAXIS_DESCR>(false);
                for (int i = 0; i < charAxisDescrs.Count; i++)
                {
                    if (charAxisDescrs[i].AxisType == bravelia.ASAP2.AXIS_TYPE.COM_AXIS)
                    {
                        bravelia.ASAP2.A2LAXIS_PTS axisPts = charAxisDescrs[i].RefAxisPtsRef;
                        // success is overwritten for each COM_AXIS, so the result reflects the
                        // last shared axis handled; a missing axis reference yields false.
                        success = axisPts != null && writeCharacteristic(dataFile, axisPts, false, criterionValues);
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Reads a characteristic from the requested page into the matching data file segment,
        /// switching the active page first when it differs. Bytes are stored only after a
        /// successful read. With readAxisRefs, COM_AXIS shared axes are read the same way and, as
        /// in writeCharacteristic, the last one decides the result.
        /// </summary>
        public bool readCharacteristic(bravelia.ASAP2.ECUPage pageToReadFrom,
                                       bravelia.ASAP2.IDataFile dataFile,
                                       bravelia.ASAP2.A2LRECORD_LAYOUT_REF layoutRef,
                                       bool readAxisRefs = true,
                                       IList<string> criterionValues = null)
        {
            if (SlaveConnected == false) { return false; }
            uint addr = layoutRef.getAddress(criterionValues);
            var memSegment = dataFile.findMemSeg(addr);
            if (memSegment == null) { return false; }
            bool success = false;
            if (ActivePage != pageToReadFrom)
            {
                if (!(success = setPage(pageToReadFrom))) { return success; }
            }
            int size = layoutRef.getSize();
            // The read uses the characteristic's own AddressExtension and its getSize length.
            success = readSync(size, (byte)layoutRef.AddressExtension, addr, out byte[] data);
            if (success)
            {
                memSegment.setDataBytes(data, addr);
            }
            if (success && readAxisRefs == true)
            {
                List<bravelia.ASAP2.A2LAXIS_DESCR> axisDescrs = layoutRef.getNodeList<bravelia.ASAP2.A2LAXIS_DESCR>(false);
                for (int i = 0; i < axisDescrs.Count; i++)
                {
                    if (axisDescrs[i].AxisType == bravelia.ASAP2.AXIS_TYPE.COM_AXIS)
                    {
                        bravelia.ASAP2.A2LAXIS_PTS axisPts = axisDescrs[i].RefAxisPtsRef;
                        success = axisPts != null && readCharacteristic(pageToReadFrom, dataFile, axisPts, false, criterionValues);
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Takes EPK and address from MOD_PAR; a missing MOD_PAR or empty EPK gives NotApplicable.
        /// The A2L address is mapped to the device address before reading.
        /// </summary>
        public EPKCheckResult epkCheck(bravelia.ASAP2.A2LMOD_PAR modPar, out string epkFromDevice)
        {
            epkFromDevice = null;
            string epk = modPar?.EPK;
            if (string.IsNullOrEmpty(epk)) { return EPKCheckResult.NotApplicable; }

            uint addr = mapAddress(modPar.EPKAddress);
            return epkCheck(addr, epk, out epkFromDevice);
        }
        /// <summary>
        /// Reads as many bytes as the trimmed expected EPK has characters and compares them as
        /// ASCII. Example: expected "ABC" followed by a space and a NUL trims to "ABC", three bytes
        /// are read, and device bytes A, B, C give Equal. A failed read gives Failed.
        /// </summary>
        public EPKCheckResult epkCheck(uint epkAddress, string expectedEPK, out string epkFromDevice)
        {
            epkFromDevice = null;
            // Trimming first means an EPK made only of padding counts as NotApplicable.
            expectedEPK = expectedEPK.TrimEnd(mStrTrimmer);
            if (string.IsNullOrEmpty(expectedEPK)) { return EPKCheckResult.NotApplicable; }

            if (!readSync(expectedEPK.Length, 0, epkAddress, out byte[] data)) { return EPKCheckResult.Failed; }

            // Trailing NULs from a shorter device string are dropped before the comparison.
            epkFromDevice = Encoding.ASCII.GetString(data)?.TrimEnd('\0');
            return expectedEPK != epkFromDevice ? EPKCheckResult.NotEqual : EPKCheckResult.Equal;
        }
        /// <param name="characteristic">a characteristic</param>
        public double[] getOperatingPoint(bravelia.ASAP2.A2LCHARACTERISTIC characteristic)
        {
            if (!Connected) { return null; }
            var axisDescrs = characteristic.getNodeList<bravelia.ASAP2.A2LAXIS_DESCR>(false);
            if (axisDescrs.Count == 0) { return null; }
            // axis 1 (X)
            var measurement_1 = axisDescrs[0].RefMeasurement;
            double axisValue_1 = double.NaN;
            if (measurement_1 != null)
            {
                getDAQPhysValue(measurement_1, out axisValue_1);
                axisValue_1 = Math.Round(axisValue_1, Math.Min(15, measurement_1.DecimalCount));
            }
            if (axisDescrs.Count < 2) { return new double[] { axisValue_1 }; }
            // axis 2 (Y)
            var measurement_2 = axisDescrs[1].RefMeasurement;
            double axisValue_2 = double.NaN;
            if (measurement_2 != null)
            {
                getDAQPhysValue(measurement_2, out axisValue_2);
                axisValue_2 = Math.Round(axisValue_2, Math.Min(15, measurement_2.DecimalCount));
            }
            if (axisDescrs.Count < 3) { return new double[] { axisValue_1, axisValue_2 }; }
            // axis 3 (Z)
            var measurement_3 = axisDescrs[2].RefMeasurement;
            double axisValue_3 = double.NaN;
            if (measurement_3 != null)
            {
                getDAQPhysValue(measurement_3, out axisValue_3);
                axisValue_3 = Math.Round(axisValue_3, Math.Min(15, measurement_3.DecimalCount));
            }
            if (axisDescrs.Count < 4) { return new double[] { axisValue_1, axisValue_2, axisValue_3 }; }
            // axis 4 (4)
            var measurement_4 = axisDescrs[3].RefMeasurement;
            double axisValue_4 = double.NaN;
            if (measurement_4 != null)
            {
                getDAQPhysValue(measurement_4, out axisValue_4);
                axisValue_4 = Math.Round(axisValue_4, Math.Min(15, measurement_4.DecimalCount));
            }
            if (axisDescrs.Count < 5) { return new double[] { axisValue_1, axisValue_2, axisValue_3, axisValue_4 }; }
            // axis 5 (5)
            var measurement_5 = axisDescrs[4].RefMeasurement;
            double axisValue_5 = double.NaN;
            if (measurement_5 != null)
            {
                getDAQPhysValue(measurement_5, out axisValue_5);
                axisValue_5 = Math.Round(axisValue_5, Math.Min(15, measurement_5.DecimalCount));
            }
            return new double[] { axisValue_1, axisValue_2, axisValue_3, axisValue_4, axisValue_5 };
        }

        public bool getDAQRawValue(bravelia.ASAP2.A2LMEASUREMENT measurement, out double rawValue)
        {
            return getDAQRawValue(measurement, 0, 0, out rawValue);
        }
        /// <summary>
        /// Looks up the latest raw value by the element's address in DAQs.ODTEntries. Non-zero x or
        /// y on a measurement without MatrixDim throws ApplicationException. Returns false with NaN
        /// when that address was not placed in any DAQ list. DAQs is locked while reading.
        /// </summary>
        public virtual bool getDAQRawValue(bravelia.ASAP2.A2LMEASUREMENT measurement, int x, int y, out double rawValue)
        {
            if (x > 0 || y > 0)
            {
                if (measurement.MatrixDim == null)
                {
                    throw new ApplicationException();
                }
            }
            uint addr = measurement.Address + measurement.getAddressOffset(x, y);
            lock (DAQs)
            {
                rawValue = double.NaN;
                if (!DAQs.ODTEntries.TryGetValue(addr, out var entry)) { return false; }
                rawValue = entry.Value;
            }
            return true;
        }

        public bool getDAQPhysValue(bravelia.ASAP2.A2LMEASUREMENT measurement, out double value)
        {
            return getDAQPhysValue(measurement, 0, 0, out value);
        }

        public bool getDAQPhysValue(bravelia.ASAP2.A2LMEASUREMENT measurement, int x, int y, out double value)
        {
            if (!getDAQRawValue(measurement, x, y, out value)) { return false; }
            // Applies the measurement's computation method to the raw value found above.
            value = measurement.RefCompuMethod.toPhysical(value);
            return true;
        }

        public abstract bool writeSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null);
        public abstract bool programSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null, XCPPrgParams modes = null);
        public abstract bool readSync(int len, byte addressExtension, uint address, out byte[] data, EventHandler<ProgressArgs> progressHandler = null);
        public abstract bool copyPage2Page(bravelia.ASAP2.ECUPage srcPage, bravelia.ASAP2.ECUPage dstPage);

        public abstract bool setPage(bravelia.ASAP2.ECUPage page);

        /// <summary>
        /// Convenience function to map a possible address found in the A2L with the ECU specific address.
        /// </summary>
        public abstract uint mapAddress(uint address);

        /// <returns>true if succeeded, false otherwise</returns>
        public abstract bool getChecksum(byte addressExtension, uint address, uint size, out uint checksum);

        public abstract void resetLastError();

        /// <summary>
        /// Use only for measurements (not for calibrations).
        /// </summary>
        public abstract void configureMeasurements(IList<bravelia.ASAP2.DAQMeasurement> measurements);

        public abstract bool stopMeasurements(bool doSynchronized);

        public abstract bool startMeasurements(bool doSynchronized);

        /// <summary>
        /// Orders masters by hash code; two masters with equal hash codes compare as equal.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            return GetHashCode().CompareTo(obj.GetHashCode());
        }

        /// <summary>
        /// Deregisters from CommKernel first and clears both event handler lists, so Disconnect
        /// raises nothing to subscribers; disconnects with timeout 0, then disposes the transport
        /// last.
        /// </summary>
        public virtual void Dispose()
        {
            CommKernel.DeregisterClient(this);
            mSeedAndKeyDLL?.Dispose();
            mSeedAndKeyDLL = null;
            ConnectionStateChanged = null;
            OnValuesReceived = null;
            Disconnect(0);
            Communicator?.Dispose();
            Communicator = null;
        }
    }

    /// <summary>
    /// Communicators shall implement the Open(), Close(), Send() methods.
    /// </summary>
    internal abstract class Communicator : IDisposable
    {
        /// <summary>
        /// prepareResponse resets this before a request so that a signal left from an earlier
        /// response can't satisfy the next wait.
        /// </summary>
        internal readonly AutoResetEvent ResponseReceived = new AutoResetEvent(false);
        internal string SourceAddress = string.Empty;

        // if send() returns -1 an exception occurred, if returning 0 a time out occurred
        internal abstract int send(byte[] data);

        internal virtual void prepareResponse()
        {
            this.ResponseReceived.Reset();
        }

        protected virtual void close() { }
        internal virtual void reset() { }

        /// <summary>
        /// Releases the wait handle, then lets the derived transport close.
        /// </summary>
        public virtual void Dispose()
        {
            ResponseReceived.Dispose();
            close();
        }
    }
}
