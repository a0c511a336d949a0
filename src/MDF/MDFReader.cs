/*
 * Opens an MDF measurement file (version 3 or 4) and reads channel samples from it as physical or
 * raw values, points, arrays, raw bytes, annotations or CSV. The static open method checks the
 * identification block and picks the format, then the private constructor parses the header tree,
 * collects every channel group and channel into the Open sets, resolves block dependencies and
 * compiles text formulas, all before any read method is used. Reads locate a time range by binary
 * search on the group's master channel through getRecordRange, then fetch whole records through
 * the data group and decode single channels with readValue. Parser messages are counted and kept
 * in ParserEvents.
 */
using bravelia.ASAP2.Formulas;
using bravelia.Helpers;
using bravelia.MDF;
using bravelia.MDF.V3;
using bravelia.MDF.V4;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bravelia.MDF
{
    public sealed partial class MDFReader : IDisposable
    {
        #region Fields

        /// <summary>
        /// Text-formula conversions registered by channel name in addOpenChannels; the constructor
        /// compiles them with buildAssembly, and getPhys looks them up by name.
        /// </summary>
        private readonly A2LFormulaDict formulaDict = new A2LFormulaDict();
        /// <summary>
        /// Open reader over the source file; created in the constructor and released, then set to
        /// null, by Dispose or when construction fails.
        /// </summary>
        private DataReader fileReader = null;
        /// <summary>
        /// Blocks read from the file, keyed by a long value; the header constructors fill it, and
        /// later dependency and attachment resolution looks blocks up in it.
        /// </summary>
        private readonly IDictionary<long, IMDFBlock> dictBlocks = new Dictionary<long, IMDFBlock>();

        public readonly string SourceFile;
        public readonly IIDBLOCK ID;
        public readonly IHDBLOCK Header;
        /// <summary>
        /// Every readable channel, nested ones included; an array channel appears here as one
        /// derived channel per element, not as itself.
        /// </summary>
        public readonly HashSet<ICNBLOCK> OpenChannels = new HashSet<ICNBLOCK>();
        /// <summary>
        /// Version 4 channels that carry an array block of type Array; their per-element channels
        /// are in OpenChannels.
        /// </summary>
        public readonly HashSet<CNBLOCKV4> OpenArrays = new HashSet<CNBLOCKV4>();
        /// <summary>
        /// Every channel group of every data group; the read methods look up master channels and
        /// record ranges group by group.
        /// </summary>
        public readonly HashSet<ICGBLOCK> OpenChannelGroups = new HashSet<ICGBLOCK>();
        /// <summary>
        /// No handler can be attached while the private constructor runs, so messages from opening
        /// reach only ParserEvents.
        /// </summary>
        public event EventHandler<ParserEventArgs> ParserMessage;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Reads an MDF-File containing measurement data
        /// </summary>
        private MDFReader(string path, IIDBLOCK idblock, EventHandler<ProgressArgs> progressHandler = null)
        {
            // Must be created before the first onParserNotification call below, which adds to this
            // list.
            ParserEvents = new List<ParserEventArgs>();

            SourceFile = path;
            ID = idblock;

            try
            {
                // Version is split into major and minor parts, e.g. 410 gives 4 and 10.
                this.onParserNotification(new ParserEventArgs(this, MessageType.Info, string.Format(bravelia.ASAP2.Properties.Resources.strMDFOpenMsg, idblock.Version / 100, idblock.Version - ((idblock.Version / 100) * 100), path)));

                if (progressHandler != null)
                    progressHandler(this, new ProgressArgs(0));

                this.fileReader = new DataReader(path, true);
                this.fileReader.Position = MDFHelper.HEADER_POS;
                IHDBLOCK hdblock;
                // Version 3 headers take their byte order from the identification block; version 4
                // headers read without it.
                if (idblock.Type != MDFType.V4)
                    this.Header = hdblock = new bravelia.MDF.V3.HDBLOCK(idblock, this.fileReader.Reader, this.dictBlocks, ((bravelia.MDF.V3.IDBLOCK)idblock).ByteOrder);
                else
                    this.Header = hdblock = new HDBLOCKV4(idblock, this.fileReader.Reader, this.dictBlocks);

                var i = 0;
                foreach (IDGBLOCK dgBlock in this.Header.DGBlocks)
                {
                    // Reports progress per data group, e.g. with 4 groups it sends 0, 25, 50 and
                    // 75; the finally block sends 100. With no groups the loop body never runs.
                    progressHandler?.Invoke(this, new ProgressArgs(i++ * 100 / Header.DGBlocks.Count));

                    foreach (var cgBlock in dgBlock.CGBlocks)
                    {
                        this.OpenChannelGroups.Add(cgBlock);
                        // Adds the group's channels recursively, registering arrays and text
                        // formulas as it goes.
                        this.addOpenChannels(cgBlock.CNBlocks);
                    }
                }

                // Channel hierarchy blocks resolve their links only after the whole block tree is
                // in dictBlocks, so they can refer to blocks read after them.
                if (Header is HDBLOCKV4 hdv4)
                {
                    foreach (CHBLOCKV4 cHB in hdv4.CHBlocks)
                        ((IDependencyBlock)cHB).createDependencies(this.dictBlocks);
                }

                // Runs after every group has been collected, so attachments and conversion
                // dependencies can find any block in dictBlocks.
                foreach (var chn in this.OpenChannels)
                {
                    if (chn is CNBLOCKV4 chnf4)
                        chnf4.setAttachments(this.dictBlocks);

                    if (chn.CDBlock is IDependencyBlock dependencyBlock)
                        dependencyBlock.createDependencies(this.dictBlocks);
                }

                // Compiles after all text formulas were registered by addOpenChannels; getPhys
                // needs the compiled formulas for TextFormula conversions.
                formulaDict.buildAssembly();
                this.onParserNotification(new ParserEventArgs(this, MessageType.Info, bravelia.ASAP2.Properties.Resources.strMDFOpenedMsg));
            }
            catch
            {
                // Releases the file handle before rethrowing, so a failed open leaves no open
                // reader behind.
                this.fileReader?.Dispose();
                this.fileReader = null;

                throw;
            }
            finally
            {
                // Sends 100 even when opening fails, so a progress display always completes.
                progressHandler?.Invoke(this, new ProgressArgs(100));
            }
        }

        /// <summary>
        /// Opens a MDF file
        /// </summary>
        /// <param name="path">Path to MDF file</param>
        /// <param name="progressHandler">Method handling the progress</param>
        /// <returns></returns>
        /// <exception cref="MDFParserException"></exception>
        /// <exception cref="MDFException"></exception>
        public static MDFReader open(string path, EventHandler<ProgressArgs> progressHandler = null)
        {
            // A short-lived stream reads only the identification block; it is closed before the
            // constructor opens its own reader on the same path.
            IIDBLOCK idblock = null;
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(fileStream))
            {
                idblock = new bravelia.MDF.V3.IDBLOCK(reader);
                // Returns null instead of throwing when the file identifier is neither of the two
                // accepted values.
                if (idblock.FileID != "MDF     " && idblock.FileID != "UnFinMF ")
                    return null;

                // The identification block is always parsed with the version 3 layout first; for
                // version 400 and above it is parsed again from offset 0 with the version 4
                // layout.
                if (idblock.Version >= 400)
                {
                    reader.BaseStream.Position = 0;
                    idblock = new bravelia.MDF.V4.IDBLOCKV4(reader);
                }
            }

            return new MDFReader(path, idblock, progressHandler);
        }
        #endregion

        #region Properties / Indexers

        /// <summary>
        /// Every message raised through onParserNotification, in the order raised.
        /// </summary>
        public List<ParserEventArgs> ParserEvents { get; internal set; }
        public int CountErrors { get; private set; }
        public int CountWarnings { get; private set; }

        /// <summary>
        /// Maximum length of x-axis
        /// </summary>
        public DataLimits MasterLimits { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// Reads the DataPoint at channelIndex from an unmanaged buffer laid out as consecutive
        /// points, e.g. index 3 starts at byte 3 * DataPoint.Size; the caller must ensure the
        /// buffer holds that many points.
        /// </summary>
        public static DataPoint getDatafromMemory(nint dataMem, int channelIndex) =>
            (DataPoint)Marshal.PtrToStructure(IntPtr.Add(dataMem, channelIndex * DataPoint.Size), typeof(DataPoint));

        /// <summary>
        /// Same as getDatafromMemory for the float layout, stepping by DataPointF.Size.
        /// </summary>
        public static DataPointF getDataFfromMemory(nint dataMem, int channelIndex) =>
            (DataPointF)Marshal.PtrToStructure(IntPtr.Add(dataMem, channelIndex * DataPointF.Size), typeof(DataPointF));

        public double getLength()
        {
            // Limits are computed once, on a call where their absolute difference is zero; later
            // calls reuse MasterLimits unless that difference is still zero.
            if (this.MasterLimits.AbsoluteDiff == 0)
            {
                var absoluteMin = double.MaxValue;
                var absoluteMax = double.MinValue;
                foreach (var cgBlock in this.OpenChannelGroups)
                {
                    // Groups without records or without a master channel add nothing to the
                    // limits.
                    if (cgBlock.RecordCount < 1)
                        continue;

                    var masterChn = getMasterChannel(cgBlock);
                    if (masterChn == null)
                        continue;

                    var masterMin = 0.0;
                    var masterMax = 0.0;
                    // A zero-bit master carries no stored value; its values are derived from the
                    // record index instead of read from the file.
                    if (masterChn.NoOfBits == 0)
                    {
                        switch (this.ID.Type)
                        {
                            case MDFType.V3:
                                masterMin = 0.0;
                                // Version 3 time grows linearly with the rate, e.g. rate 0.01 and
                                // 1000 records give 0 to 10.
                                masterMax = (masterChn as CNBLOCK).Rate * cgBlock.RecordCount;
                                break;

                            case MDFType.V4:
                                // Version 4 derives the value by applying the master's conversion
                                // to the record index, 0 and RecordCount here.
                                masterMin = getPhys(masterChn, this.formulaDict, 0.0);
                                masterMax = getPhys(masterChn, this.formulaDict, cgBlock.RecordCount);
                                break;
                        }
                    }
                    else
                    {
                        // First and last stored master values; a group whose values cannot be
                        // converted (NaN) is skipped.
                        masterMin = this.getData(ValueObjectFormat.PHYSICAL, masterChn, 0L);
                        if (double.IsNaN(masterMin))
                            continue;

                        masterMax = this.getData(ValueObjectFormat.PHYSICAL, masterChn, (long)cgBlock.RecordCount - 1L);
                        if (double.IsNaN(masterMax))
                            continue;
                    }

                    // A group whose last master value is below its first is left out of the
                    // overall range.
                    if (masterMax >= masterMin)
                    {
                        absoluteMin = Math.Min(absoluteMin, masterMin);
                        absoluteMax = Math.Max(absoluteMax, masterMax);
                    }
                }

                // Limits stay unchanged when no group contributed, because absoluteMax is still at
                // its starting value.
                if (absoluteMax != double.MinValue)
                    this.MasterLimits = new DataLimits(absoluteMin, absoluteMax);
            }

            // Equal limits, including a single shared value, make the length NaN rather than 0.
            if (this.MasterLimits.Min != this.MasterLimits.Max)
                return this.MasterLimits.Max - this.MasterLimits.Min;

            return double.NaN;
        }

        /// <summary>
        /// Read value per record
        /// </summary>
        /// <param name="cnBlock"></param>
        /// <param name="recordIndex"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <returns>physical or raw value or double.NaN if not convertible</returns>
        public double getData(ValueObjectFormat format, ICNBLOCK cnBlock, long recordIndex)
        {
            // Groups with a record size of zero have no readable values, so NaN is returned
            // without reading.
            if (cnBlock.CGBlock.RecordSize == 0)
                return double.NaN;

            // Reads the whole record holding this sample into a fresh buffer, then decodes just
            // this channel from it; each call allocates and reads once.
            var record = new byte[cnBlock.CGBlock.getRecordSize()];
            var recordPos = cnBlock.getReadPosition(recordIndex);
            cnBlock.CGBlock.DGBlock.readData(recordPos, record);
            return readValue(cnBlock, format, formulaDict, record);
        }

        /// <summary>
        /// Read all channel values
        /// </summary>
        /// <param name="format"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="cnBlocks"></param>
        /// <param name="maxPoints"></param>
        /// <param name="points"></param>
        /// <param name="limitsX"></param>
        /// <param name="limitsY"></param>
        /// <returns></returns>
        public bool getDataF(ValueObjectFormat format, double startTime, double endTime, ICNBLOCK[] cnBlocks, uint[] maxPoints, nint[] points, out DataLimits[] limitsX, out DataLimits[] limitsY) =>
            this.getData(DataPointF.Size, format, startTime, endTime, cnBlocks, maxPoints, points, out limitsX, out limitsY);

        /// <summary>
        /// Read all channel values
        /// </summary>
        /// <param name="format"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="cnBlocks"></param>
        /// <param name="maxPoints"></param>
        /// <param name="points"></param>
        /// <param name="limitsX"></param>
        /// <param name="limitsY"></param>
        /// <returns></returns>
        public bool getData(ValueObjectFormat format, double startTime, double endTime, ICNBLOCK[] cnBlocks, uint[] maxPoints, nint[] points, out DataLimits[] limitsX, out DataLimits[] limitsY) =>
            this.getData(DataPoint.Size, format, startTime, endTime, cnBlocks, maxPoints, points, out limitsX, out limitsY);

        /// <summary>
        /// List containing all DataGroups having one or more channels in same ChannelGroup which
        /// are also part of channels parameter.
        /// </summary>
        /// <param name="channels"></param>
        /// <param name="Values"></param>
        /// <param name="format"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public void getData(IList<ICNBLOCK> channels, out IList<DataPoint[]> Values, ValueObjectFormat format = ValueObjectFormat.PHYSICAL, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            // One slot per requested channel, in the caller's order; slots of channels whose group
            // yields nothing stay null.
            Values = new List<DataPoint[]>();
            for (var i = 0; i < channels.Count; i++)
                Values.Add(null);

            foreach (var cgBlock in OpenChannelGroups)
            {
                // Maps each requested channel of this group to its index in channels; if the same
                // channel appears twice, IndexOf gives the same key and ToDictionary throws
                // ArgumentException.
                var count = channels.Where(x => x.CGBlock == cgBlock).ToDictionary(x => channels.IndexOf(x), x => x);
                if (count.Count < 1 || cgBlock.RecordCount == 0)
                    continue;

                var masterChn = getMasterChannel(cgBlock);
                if (masterChn == null)
                    continue;

                // Range covers master values up to endTime plus the last sample at or before
                // startTime; an empty or one-record range skips the group.
                getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);
                if (maximum <= minimum)
                    continue;

                var record = new byte[cgBlock.getRecordSize()];
                // Stops at the group's record count even if the range reaches further, so trailing
                // array entries keep their default value.
                for (var index = minimum; index < (long)masterChn.CGBlock.RecordCount && index <= maximum; index++)
                {
                    var recordPos = masterChn.getReadPosition(index);
                    masterChn.CGBlock.DGBlock.readData(recordPos, record);

                    // The master value comes from the same record buffer as the channel values, or
                    // from the index when the master has no bits.
                    var masterVal = masterChn.NoOfBits == 0 ? getMasterValueFast(masterChn, index) : readValue(masterChn, ValueObjectFormat.PHYSICAL, formulaDict, record);
                    foreach (var c in count)
                    {
                        double value = readValue(c.Value, format, formulaDict, record);
                        if (Values[c.Key] == null)
                            Values[c.Key] = new DataPoint[maximum - minimum + 1];

                        Values[c.Key][index - minimum] = new DataPoint(masterVal, value);
                    }
                }
            }
        }

        /// <summary>
        /// Reading channels grouped by DataGroup relevant for time range (startTime, endTime)
        /// </summary>
        /// <param name="channels"></param>
        /// <param name="format"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public void getDataF(IList<ICNBLOCK> channels, out IList<DataPointF[]> Values, ValueObjectFormat format = ValueObjectFormat.PHYSICAL, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            Values = new List<DataPointF[]>();
            for (var i = 0; i < channels.Count; i++)
                Values.Add(null);

            foreach (var cgBlock in OpenChannelGroups)
            {
                // Same grouping as the double overload; duplicate channels in the list make
                // ToDictionary throw.
                var count = channels.Where(x => x.CGBlock == cgBlock).ToDictionary(x => channels.IndexOf(x), x => x);
                if (count.Count < 1 || cgBlock.RecordCount == 0)
                    continue;

                var masterChn = getMasterChannel(cgBlock);
                if (masterChn == null)
                    continue;

                getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);
                if (maximum <= minimum)
                    continue;

                var record = new byte[cgBlock.getRecordSize()];
                for (var index = minimum; index < (long)masterChn.CGBlock.RecordCount && index <= maximum; index++)
                {
                    var recordPos = masterChn.getReadPosition(index);
                    masterChn.CGBlock.DGBlock.readData(recordPos, record);

                    // Master and values are computed as double and narrowed to float, so precision
                    // beyond float is lost.
                    float masterVal = Convert.ToSingle(masterChn.NoOfBits == 0 ? getMasterValueFast(masterChn, index) : readValue(masterChn, ValueObjectFormat.PHYSICAL, formulaDict, record));
                    foreach (var c in count)
                    {
                        float value = Convert.ToSingle(readValue(c.Value, format, formulaDict, record));
                        if (Values[c.Key] == null)
                            Values[c.Key] = new DataPointF[maximum - minimum + 1];

                        Values[c.Key][index - minimum] = new DataPointF(masterVal, value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns double[] array containing channel values. Value type for each channel is each individually. Reading stops at the first non numeric channel.
        /// </summary>
        /// 
        /// <param name="cgBlock">Parent channel group</param>
        /// <param name="channelValues">Pointer to double vector</param>
        /// <param name="startTime">If start time > 0 channel values relevant for start time are returned, ignored otherwise</param>
        /// <param name="endTime">If end time > 0 channel values relevant for start time are returned, ignored otherwise</param>
        /// <param name="format">Value type: Physical or raw</param>
        /// <returns></returns>
        public bool getData(ICGBLOCK cgBlock, out double[][] channelValues, ValueObjectFormat format = ValueObjectFormat.PHYSICAL, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            channelValues = null;
            ICNBLOCK masterChn;
            // Fails without a master channel or records; channelValues then stays null.
            if (cgBlock.RecordCount == 0 || (masterChn = getMasterChannel(cgBlock)) == null)
                return false;

            getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);

            if (maximum <= minimum)
                return false;

            // One array per channel of the group, each holding the whole range, e.g. range 10 to
            // 19 gives 10 values per channel.
            var count = (int)(maximum - minimum) + 1;
            channelValues = new double[cgBlock.CNBlocks.Count][];
            for (var i = 0; i < cgBlock.CNBlocks.Count; i++)
                channelValues[i] = new double[count];

            var record = new byte[cgBlock.getRecordSize()];
            for (var index = minimum; index <= maximum; index++)
            {
                var recordPos = masterChn.getReadPosition(index);
                cgBlock.DGBlock.readData(recordPos, record);

                for (var i = 0; i < cgBlock.CNBlocks.Count; i++)
                {
                    var cnBlock = cgBlock.CNBlocks[i];
                    // Depends on string and other non-numeric types ordering at or after STRING in
                    // SignalType; reading stops at the first such channel, and later channels keep
                    // zeros for this record.
                    if (cnBlock.SignalType >= SignalType.STRING)
                        break;

                    double value = double.NaN;
                    if (cnBlock.SignalType < SignalType.STRING)
                        value = cnBlock == masterChn && masterChn.NoOfBits == 0 ? getMasterValueFast(masterChn, index) : readValue(cnBlock, cnBlock == masterChn ? ValueObjectFormat.PHYSICAL : format, formulaDict, record);

                    channelValues[i][index - minimum] = value;
                }
            }

            return true;
        }

        /// <summary>
        /// Lazy iterator: the range search and reads run only when enumeration starts, one record
        /// read per yielded point.
        /// </summary>
        public IEnumerable<DataPoint> enumSamples(ICNBLOCK cnBlock, ValueObjectFormat format = ValueObjectFormat.PHYSICAL, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            if (cnBlock.CGBlock.RecordCount == 0)
                yield break;

            var masterChn = getMasterChannel(cnBlock.CGBlock);
            if (masterChn == null)
                yield break;

            getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);

            if (maximum <= minimum)
                yield break;

            var record = new byte[cnBlock.CGBlock.getRecordSize()];
            for (var index = minimum; index < (long)masterChn.CGBlock.RecordCount && index <= maximum; index++)
            {
                var recordPos = masterChn.getReadPosition(index);
                masterChn.CGBlock.DGBlock.readData(recordPos, record);

                var xval = masterChn.NoOfBits == 0 ? getMasterValueFast(masterChn, index) : readValue(masterChn, ValueObjectFormat.PHYSICAL, formulaDict, record);

                var value = readValue(cnBlock, format, formulaDict, record);

                yield return new DataPoint(xval, value);
            }
        }

        public IEnumerable<DataPoint[]> enumArraySamples(CNBLOCKV4 cnBlock, ValueObjectFormat format = ValueObjectFormat.PHYSICAL, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            // Being inside an iterator, this check and its ArgumentException run on the first
            // MoveNext, not when the method is called.
            var cABlock = cnBlock.CABlock;
            if (cABlock == null || cABlock.Type != CAType.Array)
                throw new ArgumentException($"{cnBlock.Name}: Channel is no value array ({cABlock?.Type}).");

            if (cnBlock.CGBlock.RecordCount == 0)
                yield break;

            var masterChn = getMasterChannel(cnBlock.CGBlock);
            if (masterChn == null)
                yield break;

            getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);
            if (maximum <= minimum)
                yield break;

            // Number of elements per record; each yielded array has this length.
            var dimSize = cABlock.DimSize;

            var record = new byte[cnBlock.CGBlock.getRecordSize()];
            for (var index = minimum; index < (long)masterChn.CGBlock.RecordCount && index <= maximum; index++)
            {
                var recordPos = masterChn.getReadPosition(index);
                masterChn.CGBlock.DGBlock.readData(recordPos, record);

                var masterVal = masterChn.NoOfBits == 0 ? getMasterValueFast(masterChn, index) : readValue(masterChn, ValueObjectFormat.PHYSICAL, formulaDict, record);

                var arrayValues = new DataPoint[dimSize];
                for (var i = 0; i < arrayValues.Length; i++)
                {
                    // Element i is read at a byte offset of i times the element bit width divided
                    // by bits per byte, e.g. 16-bit elements sit at 0, 2, 4 with eight bits per
                    // byte.
                    var val = readValue(cnBlock, format, formulaDict, record, (int)(i * (long)cnBlock.NoOfBits / Const.BITS_PER_BYTE));
                    arrayValues[i] = new DataPoint(masterVal, val);
                }

                yield return arrayValues;
            }
        }

        public Annotation[] getAnnotations()
        {
            var annotations = new List<Annotation>();

            // Only string channels become annotations, and only those of type Data; other channel
            // types are skipped.
            foreach (var chn in this.OpenChannels)
            {
                switch (chn.SignalType)
                {
                    case SignalType.STRING:
                    case SignalType.STRING_UTF8:
                    case SignalType.STRING_UTF16_LE:
                    case SignalType.STRING_UTF16_BE:
                        var masterChn = getMasterChannel(chn.CGBlock);
                        if (masterChn == null)
                            continue;

                        switch (chn.ChannelType)
                        {
                            case ChannelType.Data:
                                // Reads every record of the group, ignoring any time range; each
                                // record costs one string read plus a master value.
                                for (var index = 0L; index < (long)chn.CGBlock.RecordCount; index++)
                                {
                                    var comment = readChannelValue(chn, index);
                                    var masterValue = getMasterValueFast(masterChn, index);
                                    // Records whose master value is NaN produce no annotation.
                                    if (!double.IsNaN(masterValue))
                                        annotations.Add(new Annotation(masterValue, comment));
                                }
                                break;
                        }
                        break;
                }
            }

            return annotations.ToArray();
        }

        public ulong getSamplePointCount()
        {
            // Counts channels times records per group, e.g. 3 channels with 1000 records add 3000,
            // so the count includes the master channels.
            var points = (ulong)0l;
            foreach (var cgBlock in this.OpenChannelGroups)
                points += (ulong)cgBlock.CNBlocks.Count * cgBlock.RecordCount;

            return points;
        }

        public bool getRawData(double startTime, double endTime, ICNBLOCK cnBlock, out IList<RawDataRecord> data, out DataLimits limitsX)
        {
            data = null;
            limitsX = new DataLimits();
            var records = new List<RawDataRecord>();

            var masterChn = getMasterChannel(cnBlock.CGBlock);
            // Returns false only when the group has no master; otherwise it returns true, even
            // with no records in range.
            if (masterChn == null)
                return false;

            getRecordRange(masterChn, out var minimum, out var maximum, startTime, endTime);

            // One buffer reused for every record; each RawDataRecord gets its own copy of the
            // bytes.
            var record = new byte[masterChn.CGBlock.getRecordSize()];
            for (var index = minimum; index < (long)masterChn.CGBlock.RecordCount && index <= maximum; index++)
            {
                var recordPos = cnBlock.getReadPosition(index);
                cnBlock.CGBlock.DGBlock.readData(recordPos, record);

                var rdRecord = new RawDataRecord();
                for (var i = 0; i < 2; i++)
                {
                    var chn = i == 0 ? masterChn : cnBlock;

                    if (i == 0)
                    {
                        var masterVal = chn.NoOfBits == 0 ? getMasterValueFast(chn, index) : readValue(chn, ValueObjectFormat.PHYSICAL, formulaDict, record);
                        // limitsX.Max follows the latest master value, and Min is set at the first
                        // record of the range.
                        rdRecord.Timestamp = limitsX.Max = masterVal;

                        if (index == minimum)
                            limitsX.Min = masterVal;
                    }
                    else
                    {
                        // Byte where the channel starts in the record: added offset plus whole
                        // bytes of the bit offset.
                        var startOffset = (int)chn.AddOffset + (chn.BitOffset / Const.BITS_PER_BYTE);
                        var index2 = chn.CGBlock.CNBlocks.IndexOf(chn);

                        long count = record.Length - startOffset;
                        // The byte count runs up to the next channel's start in CNBlocks order, at
                        // least 1, e.g. start 4 and next 8 give 4 bytes; the last channel takes
                        // the rest of the record.
                        if (index2 + 1 < chn.CGBlock.CNBlocks.Count)
                        {
                            var nextChn = chn.CGBlock.CNBlocks[index2 + 1];
                            var startOffset2 = (int)nextChn.AddOffset + (nextChn.BitOffset / Const.BITS_PER_BYTE);
                            count = Math.Max(1, (long)startOffset2 - startOffset);
                        }

                        // A start outside the record yields an empty byte array; otherwise the
                        // count is clipped so the copy stays inside the record.
                        if (startOffset < 0 || startOffset > record.Length)
                            count = 0;
                        else
                            count = Math.Min(count, (long)record.Length - startOffset);

                        rdRecord.Data = new byte[count];
                        if (count > 0)
                            Buffer.BlockCopy(record, startOffset, rdRecord.Data, 0, (int)count);
                        records.Add(rdRecord);
                    }
                }
            }

            data = records.ToArray();
            return true;
        }
        #endregion

        #region Private methods

        private bool getData(int dataPointSize, ValueObjectFormat format, double startTime, double endTime, ICNBLOCK[] cnBlocks, uint[] maxPoints, nint[] points, out DataLimits[] limitsX, out DataLimits[] limitsY)
        {
            // Only the DataPoint and DataPointF sizes are accepted, because the write branches
            // below handle just these two layouts.
            if (dataPointSize != DataPoint.Size && dataPointSize != DataPointF.Size)
                throw new ArgumentException($"Invalid DataPoints type size");

            // The three arrays run in parallel, one entry per channel, so their lengths must
            // match.
            if (cnBlocks.Length != maxPoints.Length || cnBlocks.Length != points.Length)
                throw new ArgumentException($"Invalid arguments length");

            limitsX = new DataLimits[cnBlocks.Length];
            limitsY = new DataLimits[cnBlocks.Length];

            // Master channel and range of the previous channel, reused when the next channel is in
            // the same group to skip a new range search.
            var lastMinimum = -1L;
            var lastMaximum = -1L;
            ICNBLOCK lastChannel = null;
            for (var i = 0; i < cnBlocks.Length; i++)
            {
                double max = double.MinValue;
                double min = double.MaxValue;

                var c = cnBlocks[i];
                ICNBLOCK masterChn = null;
                long minimum, maximum;
                // Same group as the previous channel: reuse its master and record range instead of
                // searching again.
                if (lastChannel != null && lastChannel.CGBlock == c.CGBlock)
                {
                    masterChn = lastChannel;
                    minimum = lastMinimum;
                    maximum = lastMaximum;
                }
                else
                {
                    masterChn = getMasterChannel(c.CGBlock);
                    if (masterChn == null)
                    {
                        // Stops at the first channel without a master; earlier channels keep their
                        // results, and this one gets 0 points.
                        maxPoints[i] = 0;
                        return false;
                    }

                    getRecordRange(masterChn, out minimum, out maximum, startTime, endTime);
                }

                var record = new byte[masterChn.CGBlock.getRecordSize()];
                var xStart = 0;
                // For a repeated group the previous buffer's points are copied first so the x
                // values already sit in place; xStart 1 then makes the loop write only y values.
                if (masterChn == lastChannel)
                {
                    limitsX[i] = limitsX[i - 1];
                    // Copies the smaller of the two point counts; maxPoints[i - 1] already holds
                    // the count actually written for the previous channel.
                    Extensions.copyMemory(points[i], points[i - 1], (uint)(Math.Min(maxPoints[i], maxPoints[i - 1]) * dataPointSize));
                    xStart = 1;
                }

                long recordIndex = minimum, j;
                // Bounded by the range, the group's record count and the caller's capacity
                // maxPoints[i], whichever ends first.
                for (j = 0; recordIndex < (long)masterChn.CGBlock.RecordCount && recordIndex <= maximum && j < maxPoints[i]; recordIndex++, j++)
                {
                    // Past the copied x values both coordinates must be written again, so xStart
                    // returns to 0 at that point.
                    if (xStart == 1 && j == maxPoints[i - 1])
                        xStart = 0; // past the x values copied from the previous channel
                    var recordPos = c.getReadPosition(recordIndex);
                    c.CGBlock.DGBlock.readData(recordPos, record);

                    var v = new double[2];
                    for (var x = xStart; x < v.Length; x++)
                    {
                        var curChannel = x == 0 ? masterChn : c;
                        // Non-numeric channels write no y value, but the record still counts
                        // toward the returned point count.
                        if (x > 0 && curChannel.SignalType >= SignalType.STRING)
                            break;

                        double val = x == 0 && curChannel.NoOfBits == 0 ? getMasterValueFast(curChannel, recordIndex) : readValue(curChannel, x == 0 ? ValueObjectFormat.PHYSICAL : format, formulaDict, record);

                        if (x == 0)
                        {
                            v[0] = limitsX[i].Max = val;
                            // limitsX is only set while x values are written; with xStart 1 it
                            // keeps the limits copied from the previous channel.
                            if (recordIndex == minimum)
                                limitsX[i].Min = val;
                        }
                        else
                        {
                            v[1] = val;
                            max = Math.Max(max, val);
                            min = Math.Min(min, val);

                            // Points are written into the caller's unmanaged buffer at j times the
                            // point size, shifted by half a point when only y is written, e.g. a
                            // double point of 16 bytes puts y at j * 16 + 8.
                            var ptr = IntPtr.Add(points[i], (int)(j * dataPointSize) + (xStart * (dataPointSize / 2)));
                            if (dataPointSize == DataPointF.Size)
                            {
                                float[] fs = { Convert.ToSingle(v[0]), Convert.ToSingle(v[1]) };
                                // Copies both floats, or only y when xStart is 1, as 2 - xStart
                                // elements starting at xStart.
                                Marshal.Copy(fs, xStart, ptr, 2 - xStart);
                            }
                            else if (dataPointSize == DataPoint.Size)
                            {
                                Marshal.Copy(v, xStart, ptr, 2 - xStart);
                            }
                        }
                    }
                }

                // Reports back how many points were actually produced; the caller's capacity is
                // overwritten.
                maxPoints[i] = (uint)j;
                // With no numeric value read, min stays double.MaxValue and max stays
                // double.MinValue.
                limitsY[i] = new DataLimits(min, max);
                lastChannel = masterChn;
                lastMinimum = minimum;
                lastMaximum = maximum;
            }

            return true;
        }

        /// <summary>
        /// Without a conversion block the raw value is returned as is; text formulas are looked up
        /// by channel name, other conversions come from the conversion block.
        /// </summary>
        private static double getPhys(ICNBLOCK cnBlock, A2LFormulaDict dictFormulas, double raw, bool virtualChannel = false)
        {
            double val = raw;
            if (cnBlock.CCBlock != null)
            {
                if (cnBlock.CCBlock.ConversionType == ConversionType.TextFormula)
                    val = dictFormulas[cnBlock.Name].toPhysical(raw);
                else
                    val = cnBlock.CCBlock.toPhysical(raw, virtualChannel);
            }

            return val;
        }

        /// <summary>
        /// True when the given byte order differs from the machine's, e.g. MSB_FIRST on a
        /// little-endian machine.
        /// </summary>
        private static bool isMotorola(BYTEORDER_TYPE byteOrder)
        {
            if (byteOrder == BYTEORDER_TYPE.MSB_FIRST && BitConverter.IsLittleEndian)
                return true;

            if (byteOrder == BYTEORDER_TYPE.MSB_LAST && BitConverter.IsLittleEndian == false)
                return true;

            return false;
        }

        /// <summary>
        /// Byte-oriented types never swap; big- and little-endian numeric and UTF-16 types swap
        /// when their order differs from the machine's; any other type throws
        /// NotSupportedException.
        /// </summary>
        private static bool isSwapNeeded(SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.STRING:
                case SignalType.STRING_UTF8:
                case SignalType.BYTE_ARRAY:
                case SignalType.MIME_SAMPLE:
                case SignalType.MIME_STREAM:
                case SignalType.CANOPEN_DATA:
                case SignalType.CANOPEN_TIME:
                    return false;

                case SignalType.UINT_BE:
                case SignalType.SINT_BE:
                case SignalType.FLOAT_BE:
                case SignalType.STRING_UTF16_BE:
                    return isMotorola(BYTEORDER_TYPE.MSB_FIRST);

                case SignalType.UINT_LE:
                case SignalType.SINT_LE:
                case SignalType.FLOAT_LE:
                case SignalType.STRING_UTF16_LE:
                    return isMotorola(BYTEORDER_TYPE.MSB_LAST);

                default:
                    throw new NotSupportedException(signalType.ToString());
            }
        }

        #region Private methods

        /// <summary>
        /// First channel marked Master or VirtualMaster, or null when the group has none; callers
        /// then skip the group or fail.
        /// </summary>
        private static ICNBLOCK getMasterChannel(ICGBLOCK cgBlock)
        {
            return cgBlock.CNBlocks.FirstOrDefault(x => x.ChannelType == ChannelType.Master || x.ChannelType == ChannelType.VirtualMaster);
        }

        /// <summary>
        /// A zero-bit master is computed from the index, e.g. version 3 with rate 0.01 gives 2.5 at
        /// index 250; otherwise one record is read from the file per call.
        /// </summary>
        private double getMasterValueFast(ICNBLOCK masterChn, long recordIndex)
        {
            if (masterChn.NoOfBits == 0)
            {
                switch (this.ID.Type)
                {
                    // Version 3 time is recordIndex times the rate.
                    case MDFType.V3:
                        var master3 = masterChn as CNBLOCK;
                        return recordIndex * master3.Rate;

                    case MDFType.V4:
                        return getPhys(masterChn, this.formulaDict, recordIndex);
                }
            }

            // Also reached for a zero-bit master when the version is neither V3 nor V4.
            return this.getData(ValueObjectFormat.PHYSICAL, masterChn, recordIndex);
        }

        /// <summary>
        /// Calculates last relevant index (maximum) and first relevant index (minimum) to be read
        /// </summary>
        private long getLastRelevantRecordIndex(ICNBLOCK masterChn, double endTime, double epsilon)
        {
            // Binary search for the first record whose master value exceeds endTime + epsilon;
            // master values must not decrease for the result to hold.
            long maximum = 0;
            long minimum = 0;
            maximum = (long)masterChn.CGBlock.RecordCount;
            while (minimum < maximum)
            {
                var index2 = minimum + ((maximum - minimum) / 2);
                var index2Time = getMasterValueFast(masterChn, index2);
                if (index2Time <= endTime + epsilon)
                    minimum = index2 + 1;
                else
                    maximum = index2;
            }

            // Returns the record just before that one, or 0 when none qualifies, so an endTime
            // before the first sample also gives 0.
            if (minimum <= 0L)
                return 0;

            return minimum - 1;
        }

        /// <summary>
        /// Calculates first relevant index
        /// </summary>
        /// 
        ///<param name="masterChannel">X-Axis of argument signals</param>
        ///<param name="startTime">First (minimum) x-value (may be double.MinValue)</param>
        ///<param name="endTile">Last (maximum) x-value (may be double.MaxValue)</param>
        ///<param name="minimum">First (minimum) relevant index</param>
        ///<param name="maximum">Last (maximum) relevant index</param>
        private void getRecordRange(ICNBLOCK masterChn, out long minimum, out long maximum, double startTime = double.MinValue, double endTime = double.MaxValue)
        {
            // maximum is the last record at or before endTime, e.g. master values 0,1,2,3,4 with
            // endTime 3.2 give 3.
            maximum = this.getLastRelevantRecordIndex(masterChn, endTime, 0.0);

            // first relevant index
            var minIndex = 0L;
            // Searches only records 0 to maximum for the first value after startTime.
            var maxIndex = 1L + maximum;
            while (minIndex < maxIndex)
            {
                var startIndex = minIndex + ((maxIndex - minIndex) / 2);
                var index2Time = getMasterValueFast(masterChn, startIndex);
                if (index2Time <= startTime)
                    minIndex = startIndex + 1;
                else
                    maxIndex = startIndex;
            }

            // Steps back one so the sample at or before startTime is included, e.g. startTime 1.5
            // over 0,1,2,3,4 gives minimum 1; never below 0.
            minimum = (minIndex > 0L) ? (minIndex - 1) : 0L;
        }

        /// <summary>
        /// Reads a string directly from channel block
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private static string readChannelValue(ICNBLOCK channel, long index)
        {
            var recordPos = channel.getReadPosition(index);
            // Moves from the record start to the channel's first byte using the added offset and
            // whole bytes of the bit offset.
            recordPos += channel.AddOffset + (channel.BitOffset / Const.BITS_PER_BYTE);

            // Reads only the channel's bytes, NoOfBits divided by bits per byte, not the whole
            // record.
            var dataBytes = new byte[channel.NoOfBits / Const.BITS_PER_BYTE];
            channel.CGBlock.DGBlock.readData(recordPos, dataBytes);

            // UTF-8 and both UTF-16 byte orders are decoded as declared; any other signal type,
            // including plain STRING, uses Encoding.Default.
            var encoding = channel.SignalType switch
            {
                SignalType.STRING_UTF8 => Encoding.UTF8,
                SignalType.STRING_UTF16_LE => Encoding.Unicode,
                SignalType.STRING_UTF16_BE => Encoding.BigEndianUnicode,
                _ => Encoding.Default,
            };
            return ReadTextUTF8(dataBytes, encoding);
        }

        /// <summary>
        /// Add channel blocks recursively in OpenChannels HashSet
        /// </summary>
        private void addOpenChannels(IEnumerable<ICNBLOCK> channelBlocks)
        {
            // Recursion ends at channels without nested channels, signalled by null.
            if (channelBlocks == null)
                return;

            // Add Channel Blocks if
            // 1. is one dimensional array channel block of a compostion
            // 2. is a normal or composition channel block containing as array
            foreach (var cnBlock in channelBlocks)
            {
                // An Array-type channel is stored in OpenArrays and replaced in OpenChannels by
                // one channel per element index from 0 to DimSize - 1.
                if (cnBlock is CNBLOCKV4 cnV4 && cnV4.CABlock is CABLOCKV4 caBlock && caBlock.Type == CAType.Array)
                {
                    this.OpenArrays.Add(cnV4);
                    for (var dim = 0ul; dim < caBlock.DimSize; dim++)
                        this.OpenChannels.Add(new CNBLOCKV4(cnV4, dim));
                }
                else
                {
                    this.OpenChannels.Add(cnBlock);
                }

                // Text formulas are registered here so the constructor can compile them all at
                // once.
                if (cnBlock.CCBlock?.ConversionType == ConversionType.TextFormula)
                    this.formulaDict.add(null, cnBlock.Name, cnBlock.CCBlock.Formula);

                // Nested channels, such as composition members, are added as well, at any depth.
                addOpenChannels(cnBlock.CNBlocks);
            }
        }
        #endregion

        #region MDF methods

        private static string ReadTextUTF8(byte[] text, Encoding encoding)
        {
            // Re-encodes the bytes from the given encoding to UTF-8 before decoding, then keeps
            // only the text before the first NUL character.
            var utf8Val = UTF8Encoding.Convert(encoding, UTF8Encoding.UTF8, text); // Default to UTF8
            return Encoding.UTF8.GetString(utf8Val).Split('\0')[0]; // zero terminated
        }
        #endregion
        #endregion

        /// <summary>
        /// Writes the measurement data of the open channel groups to a csv file
        /// </summary>
        /// <param name="targetPath">Target path to the generated csv file</param>
        /// <param name="masterDecimalPlaces">Decimal places of the master channel values</param>
        /// <param name="channels">Channels which should be written into the csv (all if null)</param>
        /// <param name="progressHandler">Method handling the progress</param>
        /// <returns></returns>
        public bool ToCSV(string targetPath, byte masterDecimalPlaces, List<ICNBLOCK> channels = null, EventHandler<ProgressArgs> progressHandler = null)
        {
            // WriteThrough asks the operating system to write through its cache; an existing file
            // is replaced.
            using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                using (var sw = new StreamWriter(fs))
                {
                    foreach (var Cg in OpenChannelGroups)
                    {
                        var cgChannels = new HashSet<ICNBLOCK>();
                        // Non-data channels, such as masters, always go in; data channels go in
                        // when no filter is given or the filter contains them.
                        foreach (var cg in OpenChannels)
                        {
                            if (cg.ChannelType != ChannelType.Data || channels == null ||
                                (channels != null && channels.Contains(cg)))
                            {
                                if (cg.CGBlock == Cg)
                                    cgChannels.Add(cg);
                            }
                        }

                        // Groups with fewer than two channels are left out of the file entirely,
                        // header included.
                        if (cgChannels.Count < 2) // X and Y needed
                            continue;

                        var sortedList = new List<ICNBLOCK>(cgChannels);
                        sortedList.Sort(MDFHelper.sortByMasterThenName);

                        StringBuilder line = new StringBuilder();
                        foreach (var chn in sortedList)
                            line.Append("\"" + chn.Name + "\"(" + chn.Unit + "),");
                        line.Remove(line.Length - 1, 1);
                        sw.WriteLine(line);

                        var channelHeader = sortedList[0].CGBlock;
                        // The header is still written for a group with no records; only its value
                        // rows are skipped.
                        if (channelHeader.RecordCount == 0)
                            continue;

                        var allRecCnt = (long)channelHeader.RecordCount;
                        var lastIndex = 0L;                        

                        // One line per record, each channel in the order of the header.
                        while (lastIndex < allRecCnt)
                        {
                            line.Clear();
                            foreach (var chn in sortedList)
                            {
                                switch (chn.ChannelType)
                                {
                                    case ChannelType.VirtualMaster:
                                    case ChannelType.Master:
                                        var value1 = this.getMasterValueFast(chn, lastIndex);
                                        // Stops the whole export with false on a NaN value; lines
                                        // already written stay in the file.
                                        if (double.IsNaN(value1))
                                            return false;
                                        // Master values are rounded to masterDecimalPlaces and
                                        // written with the invariant culture, so the decimal
                                        // separator is always a dot.
                                        value1 = Math.Round(value1, masterDecimalPlaces);
                                        line.AppendFormat(CultureInfo.InvariantCulture, "{0},", value1);
                                        break;

                                    default:
                                        if (chn.SignalType == SignalType.STRING)
                                        {
                                            line.Append("\"" + readChannelValue(chn, lastIndex) + "\",");
                                            // continue moves on to the next channel, as break
                                            // would, with the string already written in quotes.
                                            continue;
                                        }

                                        // Each value costs one record read, so a line reads the
                                        // record once per channel.
                                        var value = this.getData(ValueObjectFormat.PHYSICAL, chn, lastIndex);
                                        if (double.IsNaN(value))
                                            return false;
                                        line.AppendFormat(CultureInfo.InvariantCulture, "{0},", value);
                                        break;
                                }
                            }

                            line.Remove(line.Length - 1, 1);
                            sw.WriteLine(line); // Writes values per cycle

                            lastIndex++;
                        }
                    }
                }
            }

            return true;
        }     

        public override string ToString()
        {
            // Returns only the file name, without the directory.
            if (SourceFile == null)
                return string.Empty;

            return Path.GetFileName(SourceFile);
        }

        public void Dispose()
        {
            // Setting fileReader to null makes a second call skip the reader.
            this.fileReader?.Dispose();
            this.fileReader = null;           
            this.Header?.Dispose();
        }

        internal void onParserNotification(ParserEventArgs args)
        {
            // Only warnings and errors are counted; other types are just recorded and forwarded.
            switch (args.Type)
            {
                case MessageType.Warning:
                    this.CountWarnings++;
                    break;

                case MessageType.Error:
                    this.CountErrors++;
                    break;
            }
            // Recorded before the event fires, so a handler sees the message already in
            // ParserEvents.
            ParserEvents.Add(args);
            ParserMessage?.Invoke(this, args);
        }
    }
}
