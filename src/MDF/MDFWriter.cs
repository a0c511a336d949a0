using System;
using System.Collections.Generic;

using System.IO;
using System.Text;

using System.Threading;

using System.Linq;

using bravelia.Helpers;
using bravelia.ASAP2;
using bravelia.MDF.V3;
using bravelia.MDF.V4;

using bravelia.ASAP2.Formulas;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.Properties;

namespace bravelia.MDF
{
    /// <summary>
    /// Implements functionality to write MDF-files (versions: v3 and v4).
    /// </summary>
    public sealed class MDFWriter : IDisposable
    {
        #region Fields

        private const String LibraryIdentification = "ASAP2Lib";
        /// <summary>
        /// The annotation group uses Int32.MinValue as its key, which the handle mapping in the
        /// indexer leaves unchanged. Generated handles start just above it.
        /// </summary>
        private const Int32 AnnotationChannelGroupHandle = Int32.MinValue;

        private Dictionary< Int32, MDFChannelGroup > mChannelGroups = new Dictionary< Int32, MDFChannelGroup >();
        private Dictionary< IDGBLOCK, List< DataStream > > mIdgBlockData = new Dictionary< IDGBLOCK, List< DataStream > >();

        private AnnotationList mAnnotationList;
        private Int32 mHandle = AnnotationChannelGroupHandle;
        private IIDBLOCK mIDBlock;
        private IHDBLOCK mHDBlock;
        private volatile Boolean isSaved;
        private volatile Boolean isDisposed;
        private Double mStartTimeSeconds = Double.NaN;
        private A2LFormulaDict mFormulaDict = new A2LFormulaDict();

        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="MDFWriter"/> class.
        /// </summary>
        public MDFWriter( String author = "", String organization = "", String project = "", String subject = "", String headerComment = "", MDFType type = MDFType.V4, Boolean compress = false )
        {
            // Compression produces DZ blocks, which only v4 writes, so asking for v3 with
            // compression fails here.
            if( type < MDFType.V4 && compress )
            {
                throw new ArgumentException( Resources.strMDFCompressFails, nameof( compress ) );
            }

            this.Type = type;
            this.Compress = compress;

            switch( Type )
            {
                case MDFType.V4:
                    mIDBlock = new IDBLOCKV4( LibraryIdentification, ( UInt16 )410 );
                    mHDBlock = new HDBLOCKV4( DateTime.Now, TimeQualityType.LocalPC, author, organization, project, subject, String.Empty, headerComment );
                    break;
                case MDFType.V3:
                    mIDBlock = new V3.IDBLOCK( LibraryIdentification, ( UInt16 )Encoding.Default.CodePage, ( UInt16 )330, FPFormatType.IEEE_754 );
                    mHDBlock = new V3.HDBLOCK( DateTime.Now, TimeQualityType.LocalPC, author, organization, project, subject, headerComment, "" );
                    break;

                default:
                    throw new NotSupportedException( Type.ToString() );
            }
        }

        #region Properties

        #region Public

        /// <summary>
        /// Gets the type of the used MDF version.
        /// </summary>
        public MDFType Type { get; }

        /// <summary>
        /// Gets if Compressing is used as writing option.
        /// </summary>
        public Boolean Compress { get; }

        /// <summary>
        /// Determines whether data was received or not.
        /// </summary>
        public Boolean DataReceived { get; private set; }

        /// <summary>
        /// Gets the channel group block associated with the specified handle.
        /// </summary>
        /// <param name="handle">Handle of channel group.</param>
        /// <returns>The channel group block or null if the handle is not allocated.</returns>
        public ICGBLOCK this[ Int32 handle ]
        {
            get
            {
                // Non-negative public handles are stored one higher than they are exposed (handle
                // 0 is key 1). Negative handles, including the annotation key Int32.MinValue, are
                // used unchanged.
                var h = handle >= 0 ? handle + 1 : handle;

                if( !mChannelGroups.TryGetValue( h, out var cg ) )
                {
                    return null;
                }

                return cg.CGBlock;
            }
        }

        #endregion Public

        #endregion Properties

        #region Methods

        #region Private

        private static SignalType getSignalType( BYTEORDER_TYPE byteOrderType, DATA_TYPE dataType )
        {
            switch( byteOrderType )
            {
                case BYTEORDER_TYPE.MSB_LAST:
                    switch( dataType )
                    {
                        case DATA_TYPE.UBYTE:
                        case DATA_TYPE.UWORD:
                        case DATA_TYPE.ULONG:
                        case DATA_TYPE.A_UINT64:
                            return SignalType.UINT_LE;

                        case DATA_TYPE.SBYTE:
                        case DATA_TYPE.SWORD:
                        case DATA_TYPE.SLONG:
                        case DATA_TYPE.A_INT64:
                            return SignalType.SINT_LE;

                        case DATA_TYPE.FLOAT32_IEEE:
                        case DATA_TYPE.FLOAT64_IEEE:
                        case DATA_TYPE.FLOAT16_IEEE:
                            return SignalType.FLOAT_LE;
                    }
                    break;

                case BYTEORDER_TYPE.MSB_FIRST:
                    switch( dataType )
                    {
                        case DATA_TYPE.UBYTE:
                        case DATA_TYPE.UWORD:
                        case DATA_TYPE.ULONG:
                        case DATA_TYPE.A_UINT64:
                            return SignalType.UINT_BE;

                        case DATA_TYPE.SBYTE:
                        case DATA_TYPE.SWORD:
                        case DATA_TYPE.SLONG:
                        case DATA_TYPE.A_INT64:
                            return SignalType.SINT_BE;

                        case DATA_TYPE.FLOAT32_IEEE:
                        case DATA_TYPE.FLOAT64_IEEE:
                        case DATA_TYPE.FLOAT16_IEEE:
                            return SignalType.FLOAT_BE;
                    }
                    break;

                default:
                    throw new NotSupportedException( byteOrderType.ToString() );
            }

            throw new NotSupportedException( dataType.ToString() );
        }

        // Calculates the number of bits and the shift derived from the bit mask.
        private static UInt32 getNumberOfBits( DATA_TYPE dataType, out UInt32 bitShift, UInt64 bitMask = UInt64.MaxValue )
        {
            bitShift = 0;

            // The default all-ones mask means "no mask", so the full width of the data type is
            // used.
            if( bitMask == UInt64.MaxValue )
            {
                return ( UInt32 )dataType.getSizeInBit();
            }

            var mask = bitMask;

            // shift to right
            while( ( mask & 0x1 ) == 0 )
            {
                bitShift++;
                mask = mask >> 1;
            }

            UInt32 bitCount = 0;

            // Only the first run of set bits is counted, so a mask of 0x0F0 gives 4 bits and a
            // shift of 4.
            while( ( mask & 0x1 ) == 0x1 )
            {
                bitCount++;
                mask = mask >> 1;
            }

            return bitCount;
        }

        private static SignalType getChannelInfo( A2LCONVERSION_REF measurement, out UInt32 bShift, out UInt32 nBits )
        {
            // handle special cases: axis pts and characteristics
            if( !( measurement is A2LMEASUREMENT ) )
            {
                // Anything other than a measurement is treated as a record-layout reference and
                // written as an opaque byte array sized by its layout.
                var recRef = ( A2LRECORD_LAYOUT_REF )( Object )measurement;
                nBits = ( UInt32 )( recRef.getSize() * 8 );
                bShift = 0;
                return SignalType.BYTE_ARRAY;
            }

            var measurement2 = ( A2LMEASUREMENT )( Object )measurement;
            nBits = getNumberOfBits( measurement2.DataType, out bShift, measurement2.BitMask );
            return getSignalType( measurement2.ByteOrder, measurement2.DataType );
        }

        private static ICNBLOCK createChannel( MDFType mdfType )
        {
            // The time channel is a 64-bit float in host byte order, matching the 8-byte slot
            // added to every record.
            var defaultType = System.BitConverter.IsLittleEndian ? SignalType.FLOAT_LE : SignalType.FLOAT_BE;

            ICCBLOCK cc;
            if( mdfType != MDFType.V4 )
            {
                cc = new CCBLOCK( ConversionType.None, "", Double.NaN, Double.NaN );
            }
            else
            {
                cc = new CCBLOCKV4( ConversionType.None, "", Double.NaN, Double.NaN );
            }

            if( mdfType != MDFType.V4 )
            {
                return new CNBLOCK( defaultType, ChannelType.Master, "VlsdSize", "", 0, 0, sizeof( Double ) * 8, cc, "", "", "" );
            }

            return new CNBLOCKV4( defaultType, ChannelType.Master, "VlsdSize", "", 0, 0, sizeof( Double ) * 8, cc,
                SyncType.Time, ChannelFlags.None, 0, 0 );
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            ConversionType conversionType = ConversionType.None,
            Double[] coeffs = null )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( conversionType, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( conversionType, unit, min, max );
            }

            switch( conversionType )
            {
                case ConversionType.ParametricLinear:
                    cc.Params = coeffs ?? RationalCoeffs.IdentityCoeffs;
                    cc.recalcCoeffs();
                    break;

                case ConversionType.Rational:
                    cc.Params = coeffs ?? RationalCoeffs.IdentityCoeffs;
                    cc.recalcCoeffs();

                    // Non-identity rational coefficients are reordered and two of them are negated
                    // before storing (A2L physical to raw becomes the file's raw to physical).
                    // Cloning first keeps the caller's array unchanged,
                    // because p still points to the original values when they are swapped.
                    if( !cc.Params.SequenceEqual( RationalCoeffs.IdentityCoeffs ) )
                    {
                        var p = cc.Params;
                        cc.Params = ( Double[] )cc.Params.Clone();
                        cc.Params[ 1 ] = p[ 5 ];
                        cc.Params[ 5 ] = p[ 1 ];
                        cc.Params[ 2 ] *= -1;
                        cc.Params[ 4 ] *= -1;
                    }

                    break;
            }

            return cc;
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            String formula )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( ConversionType.TextFormula, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( ConversionType.TextFormula, unit, min, max );
            }

            cc.Formula = formula;

            return cc;
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            IDictionary< Double, String > textTable )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( ConversionType.TextTable, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( ConversionType.TextTable, unit, min, max );
            }

            foreach( var v in textTable )
            {
                cc.KeyValuePairs[ v.Key ] = v.Value;
            }

            return cc;
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            IDictionary< Double, sRange > rangeTable,
            String defaultText )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( ConversionType.TextRange, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( ConversionType.TextRange, unit, min, max );
            }

            cc.DefaultText = defaultText;

            foreach( var v in rangeTable )
            {
                cc.KeyValuePairs[ v.Key ] = v.Value;
            }

            return cc;
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            IDictionary< String, sRange > bitTable,
            String defaultBitText )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( ConversionType.TextRange, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( ConversionType.TextRange, unit, min, max );
            }

            cc.DefaultText = defaultBitText;

            foreach( var v in bitTable )
            {
                cc.KeyValuePairs[ v.Key ] = v.Value;
            }

            return cc;
        }

        private ICCBLOCK createConversion(
            String unit,
            Double min,
            Double max,
            ConversionType conversionType,
            IDictionary< Double, Double > valuePairs )
        {
            ICCBLOCK cc;
            if( Type != MDFType.V4 )
            {
                cc = new CCBLOCK( conversionType, unit, min, max );
            }
            else
            {
                cc = new CCBLOCKV4( conversionType, unit, min, max );
            }

            foreach( var v in valuePairs )
            {
                cc.KeyValuePairs[ v.Key ] = v.Value;
            }

            return cc;
        }

        private ICCBLOCK createConversion( A2LMEASUREMENT measurement )
        {
            ICCBLOCK cc = null;
            var compuMethod = measurement.RefCompuMethod;

            switch( compuMethod.ConversionType )
            {
                case CONVERSION_TYPE.IDENTICAL:
                    cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, ConversionType.None );
                    break;

                case CONVERSION_TYPE.LINEAR:
                    var coeffs = compuMethod.Coeffs;
                    // Only the coefficients at indices 2 and 1, in that order, are passed as the
                    // two linear parameters. Any other entries of the coefficient set are not used
                    // here.
                    cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, ConversionType.ParametricLinear,
                        new Double[] { coeffs.Coeffs[ 2 ], coeffs.Coeffs[ 1 ] } );
                    break;

                case CONVERSION_TYPE.RAT_FUNC:
                    cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, ConversionType.Rational, compuMethod.Coeffs.Coeffs );
                    break;

                case CONVERSION_TYPE.FORM:
                    cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, compuMethod.getNode< A2LFORMULA >( false )?.Formula );
                    break;

                case CONVERSION_TYPE.TAB_VERB:
                    if( compuMethod.RefCompuTab is A2LCOMPU_VTAB_RANGE )
                    {
                        var bitTable = new Dictionary< String, sRange >();
                        cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, bitTable, compuMethod.RefCompuTab.DefaultValue );

                        foreach( var v in ( ( A2LCOMPU_VTAB_RANGE )( Object )compuMethod.RefCompuTab ).Verbs )
                        {
                            cc.KeyValuePairs[ v.Key ] = v.Value;
                        }
                    }
                    else
                    {
                        var textTable = new Dictionary< Double, String >();
                        foreach( var v in ( ( A2LCOMPU_VTAB )( Object )compuMethod.RefCompuTab ).Verbs )
                        {
                            textTable[ v.Key ] = v.Value;
                        }

                        cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, textTable );
                    }
                    break;

                case CONVERSION_TYPE.TAB_INTP:
                case CONVERSION_TYPE.TAB_NOINTP:
                    var tableType = compuMethod.ConversionType == CONVERSION_TYPE.TAB_INTP ? ConversionType.TabInt : ConversionType.Tab;
                    var valuePairs = new Dictionary< Double, Double >();
                    foreach( var v in ( ( A2LCOMPU_TAB )( Object )compuMethod.RefCompuTab ).Values )
                    {
                        valuePairs[ v.Key ] = v.Value;
                    }

                    cc = createConversion( measurement.Unit, measurement.LowerLimit, measurement.UpperLimit, tableType, valuePairs );
                    break;

                default:
                    throw new NotSupportedException( compuMethod.ConversionType.ToString() );
            }

            return cc;
        }

        // Reads back the values of each channel from the raw record data.
        private static void parseDataReadBack( ICGBLOCK cg, Byte[] data, List< Double > values, A2LFormulaDict formulas, Boolean clear = true )
        {
            if( clear )
            {
                values.Clear();
            }

            Int32 offset = 0;

            foreach( var cn in cg.CNBlocks )
            {
                if( cn.ChannelType == ChannelType.Master )
                {
                    // A variable-length channel adds nothing to the offset, so its width is
                    // subtracted to cancel it out. For the 64-bit VLSD channel the offset starts
                    // at -8.
                    offset -= ( Int32 )( cn.NoOfBits / 8 );
                    continue;
                }

                switch( cn.SignalType )
                {
                    case SignalType.UINT_BE:
                    case SignalType.SINT_BE:
                    case SignalType.FLOAT_BE:
                    case SignalType.UINT_LE:
                    case SignalType.SINT_LE:
                    case SignalType.FLOAT_LE:
                        // Each value is read at the offset accumulated so far. This loop never
                        // advances the offset, so every fixed-length channel reads from the same
                        // position.
                        values.Add( MDFReader.readValue( cn, ValueObjectFormat.Physical, formulas, data, offset, true ) );
                        continue;
                }

                // Channels that are not numeric, such as byte arrays or strings, still add one
                // entry, so the list stays aligned one-to-one with the channel list.
                values.Add( Double.NaN );
            }
        }

        private void handleRawData( Object sender, WriteRawDataEventArgs e )
        {
            switch( Type )
            {
                case MDFType.V3:
                    handleRawData_v3( e );
                    break;

                case MDFType.V4:
                    handleRawData_v4( e );
                    break;

                default:
                    throw new NotSupportedException( Type.ToString() );
            }
        }

        private void handleRawData_v4( WriteRawDataEventArgs e )
        {
            if( mIdgBlockData.TryGetValue( ( DGBLOCKV4 )( Object )e.Block, out var rawDatas ) )
            {
                // A group that was created but never received data is still written as an empty DT
                // block, so the DG block has a valid data link.
                if( rawDatas == null )
                {
                    var dt = new DTBLOCKV4( 0 );
                    dt.writeBlock( e.Bw, true );
                    return;
                }

                List< Int64 > ll = new List< Int64 >();
                Int64 fullDataLength = 0;

                DLBLOCKV4 dl = null;
                HLBLOCKV4 hl = null;

                Int64 offsetDG = e.Bw.BaseStream.Position;

                foreach( var rd in rawDatas )
                {
                    // Each helper is closed and polled until Done before its temporary file is
                    // opened. The file is opened with FileShare.None and deleted on close, so it
                    // must no longer be in use when it is opened here.
                    rd.close( false );

                    while( !rd.Done )
                    {
                        Thread.Sleep( 10 );
                    }

                    // With more than one chunk, a list of data blocks is needed. Space for the HL
                    // and DL blocks is skipped now and filled in once every chunk position is
                    // known.
                    if( dl == null && rawDatas.Count > 1 )
                    {
                        // gZIPed data will be written within DZBLOCKs --> DL/HL-Block
                        dl = new DLBLOCKV4( DataBlockFlags.EqualLength, rawDatas.Count );
                        hl = new HLBLOCKV4( rd.ZipType, DataBlockFlags.EqualLength );

                        // make room for DL and HL block
                        e.Bw.BaseStream.Position += ( dl.BlockSize + hl.BlockSize );
                        // The total uncompressed length is taken from the first chunk and handed
                        // to the DL block together with the recorded chunk positions.
                        fullDataLength = rd.UncompressedSize;
                    }

                    using( FileStream fsData = new FileStream( rd.Filename, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose ) )
                    {
                        BLOCKBASEV4 dz;

                        if( rd.ZipType != ZipType.None )
                        {
                            dz = new DZBLOCKV4( ( UInt64 )fsData.Length, rd.UncompressedSize, rd.ZipType, rd.ZipParameter );
                        }

                        // for uncompressed data we can use only DT-blocks
                        else
                        {
                            dz = new DTBLOCKV4( rd.UncompressedSize );
                        }

                        Int64 pos = dz.writeBlock( e.Bw, true );
                        ll.Add( pos );
                        fsData.CopyTo( e.Bw.BaseStream, 4096 );
                    }

                    rd.Dispose();

                    // handle alignments
                    while( e.Bw.BaseStream.Position % 8 != 0 )
                    {
                        e.Bw.BaseStream.Position++;
                    }
                }

                // only needed for data spanning multiple datablocks
                if( rawDatas.Count > 1 )
                {
                    var aPosition = ll.ToArray();
                    dl.setDataLinks( ( UInt64 )fullDataLength, ref aPosition );
                    var end = e.Bw.BaseStream.Position;

                    // Rewinds to the space reserved earlier, writes HL then DL there, and returns
                    // to the end so that later blocks follow the data.
                    e.Bw.BaseStream.Position = offsetDG;

                    // write HLBLOCK
                    hl.writeBlock( e.Bw, true );

                    // write DLBLOCK
                    dl.writeBlock( e.Bw, true );

                    e.Bw.BaseStream.Position = end;
                }
            }

            // write annotations to file
            else if( mAnnotationList != null )
            {
                // Each annotation takes MaxLength text bytes plus an 8-byte timestamp. For
                // example, 3 annotations of at most 20 bytes need 3 * 28 = 84 bytes.
                var dt = new DTBLOCKV4( mAnnotationList.Count * ( mAnnotationList.MaxLength + 8 ) );
                dt.writeBlock( e.Bw, true );

                mAnnotationList.Write( e.Bw );
                // The list is cleared after writing, so annotations are emitted only once even if
                // the handler is raised again.
                mAnnotationList = null;

                // handle alignments
                while( e.Bw.BaseStream.Position % 8 != 0 )
                {
                    e.Bw.BaseStream.Position++;
                }
            }
        }

        private void handleRawData_v3( WriteRawDataEventArgs e )
        {
            if( mIdgBlockData.TryGetValue( ( DGBLOCK )( Object )e.Block, out var list ) )
            {
                if( list == null )
                {
                    return;
                }

                // Only the last helper in the list is copied here. In v3 that is the only helper,
                // because the list grows only when compression is on, and compression is rejected
                // for v3 in the constructor.
                var data = list[ list.Count - 1 ];

                data.close( false );

                using( FileStream fsData = new FileStream( data.Filename, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose ) )
                {
                    fsData.CopyTo( e.Bw.BaseStream, 4096 );
                }

                data.Dispose();

            }

            // write annotations to file
            else if( mAnnotationList != null )
            {
                mAnnotationList.Write( e.Bw );
            }
        }

        private Double parseTimeStamps( Double timestampSeconds, Double offsetTimeSeconds, Boolean forceReadOffset = false )
        {
            // set time zero at first call...
            if( Double.IsNaN( mStartTimeSeconds ) )
            {
                mStartTimeSeconds = timestampSeconds;
            }

            var timestampRecord = timestampSeconds - mStartTimeSeconds;

            var newOffset = false;

            // time stamp overflow detected for 32 bit values? 
            if( !forceReadOffset && !Double.IsNaN( offsetTimeSeconds ) && ( timestampRecord < offsetTimeSeconds ) )
            {
                mStartTimeSeconds = offsetTimeSeconds;
                timestampRecord = timestampSeconds - mStartTimeSeconds;
                newOffset = true;
            }

            if( newOffset )
            {
                addAnnotation( timestampRecord, Resources.strMDFInvalidTSDesc );
            }

            return timestampRecord;
        }

        #endregion Private

        #region Public

        // Set up a new channel group to record data into. Data can be written to this group using
        // addRawData method.
        private Int32 createChannelGroupInternal( Int32 handle, String cgComment )
        {
            // Only explicit handles are checked for duplicates. Generated handles come from
            // mHandle, which starts at Int32.MinValue and counts up, so they stay negative for a
            // long time.
            if( handle >= 0 && mChannelGroups.ContainsKey( handle ) )
            {
                throw new ArgumentException( String.Format( "Handle No. {0} already exists (free handle number not allowed)", handle ) );
            }

            IDGBLOCK idg;
            if( Type != MDFType.V4 )
            {
                idg = new DGBLOCK();
            }
            else
            {
                idg = new DGBLOCKV4();
            }

            idg.OnWriteRawData += handleRawData;

            ICGBLOCK cg;
            if( Type != MDFType.V4 )
            {
                cg = new CGBLOCK( idg, cgComment );
            }
            else
            {
                cg = new CGBLOCKV4( idg, cgComment );
            }

            idg.CGBlocks.Add( cg );
            mHDBlock.DGBlocks.Add( idg );

            cg.CNBlocks.Add( createChannel( Type ) );
            // Every group starts with an 8-byte timestamp slot before any user channels. That is
            // why payload sizes elsewhere are RecordSize - 8.
            cg.RecordSize += sizeof( Double ); // write internally calculated VLSD size as f64 value
            Int32 retHandle;

            if( handle < 0 )
            {
                retHandle = ++mHandle;
            }
            else
            {
                retHandle = handle;
            }

            mChannelGroups[ retHandle ] = new MDFChannelGroup( cg );

            // if no data is written to pool, files size is influenced negatively ignore pool creation
            mIdgBlockData[ idg ] = null;

            return retHandle;
        }

        private void addMeasurementInternal(
            Int32 handle,
            String name,
            String unit,
            Double lowerLimit,
            Double upperLimit,
            DATA_TYPE dataType,
            BYTEORDER_TYPE byteOrderType,
            String description,
            Double[] coeffs,
            IDictionary< Double, String > textTable,
            IDictionary< Double, sRange > rangeTable,
            String defaultBitText )
        {
            if( isDisposed )
            {
                return;
            }

            if( !mChannelGroups.TryGetValue( handle >= 0 ? handle + 1 : handle, out var cgHelper ) )
            {
                throw new ArgumentException( String.Format( Resources.strMDFHandleNotAllocated, handle ) );
            }

            var cg = this[ handle ];

            var idg = cg.DGBlock;

            // Once the first record has created a data list, the group's layout is frozen and
            // adding more channels fails.
            if( mIdgBlockData.TryGetValue( idg, out var rd ) && rd != null )
            {
                throw new ArgumentException( String.Format( Resources.strMDFHandleRunning, handle ), nameof( handle ) );
            }

            // A byte count. It becomes the new channel's bit offset (times 8), and 8 bits or
            // fewer still take at least one byte.
            var recordSize = cg.getRecordSize();

            // The shift is always 0 here, because no bit mask is passed.
            var bitCount = getNumberOfBits( dataType, out var bitShift );
            var signalType = getSignalType( byteOrderType, dataType );

            if( recordSize > MDFSize.MaxRecordSizeV3 && Type == MDFType.V3 )
            {
                throw new ArgumentException( String.Format( Resources.strMDFRecordSizeExeeded, Type, MDFSize.MaxRecordSizeV3 ) );
            }

            ICCBLOCK cc;

            if( coeffs == null )
            {
                cc = textTable != null ? createConversion( unit, lowerLimit, upperLimit, textTable )
                    : ( rangeTable != null ? createConversion( unit, lowerLimit, upperLimit, rangeTable, defaultBitText ) : createConversion( unit, lowerLimit, upperLimit, ConversionType.None ) );
            }
            else
            {
                switch( coeffs.Length )
                {
                    case 2:
                        cc = createConversion( unit, lowerLimit, upperLimit, ConversionType.ParametricLinear, coeffs );
                        break;

                    case 6:
                        cc = createConversion( unit, lowerLimit, upperLimit, ConversionType.Rational, coeffs );
                        break;

                    default:
                        throw new ArgumentException( Resources.strMDFComputationMismatch, nameof( coeffs ) );
                }
            }

            ICNBLOCK cn;
            if( Type != MDFType.V4 )
            {
                cn = new CNBLOCK( signalType, ChannelType.Data, name, description, ( UInt32 )recordSize * 8, bitShift, bitCount, cc, "", "", "" );
            }
            else
            {
                cn = new CNBLOCKV4( signalType, ChannelType.Data, name, description, ( UInt32 )recordSize * 8, bitShift, bitCount, cc,
                    SyncType.None, ChannelFlags.None, 0, 0 );
            }

            cg.CNBlocks.Add( cn ); // add channel to group

            // calculate byte size increase in user data records
            var bByteSize = Math.Max( ( UInt32 )1, bitCount / 8 );
            recordSize += bByteSize;
            cg.RecordSize += bByteSize;

            if( Type == MDFType.V3 && recordSize > MDFSize.MaxRecordSizeV3 )
            {
                throw new ArgumentException( String.Format( Resources.strMDFRecordSizeExeeded, Type, MDFSize.MaxRecordSizeV3 ) );
            }
        }

        #region version common

        /// <summary>
        /// Creates a new channel group for new data.
        /// </summary>
        /// <param name="cgComment">Optional short comment for this channel group.</param>
        /// <returns></returns>
        public Int32 createChannelGroup( String cgComment = null )
        {
            return createChannelGroupInternal( -1, cgComment );
        }

        /// <summary>
        /// Adds raw data to a new channel group.
        /// </summary>
        /// <param name="cgComment">Initial channel group comment.</param>
        /// <param name="recordSize">Maximum expected size of a record in bytes.</param>
        /// <param name="name">Name of new channel.</param>
        /// <param name="description">Optional description for channel, causality, ...</param>
        /// <param name="signalType">Gets the associated data type.</param>
        /// <returns></returns>
        public Int32 addRawData(
            String cgComment,
            UInt32 recordSize,
            String name,
            String description = null,
            SignalType signalType = SignalType.BYTE_ARRAY )
        {
            if( isDisposed )
            {
                return -1;
            }

            Int32 handle = createChannelGroup( cgComment );

            var cg = this[ handle ];

            var offset = ( UInt32 )( cg.getRecordSize() * 8 );

            var nBits = recordSize * 8;

            ICNBLOCK cn;
            if( Type != MDFType.V4 )
            {
                cn = new CNBLOCK( signalType, ChannelType.Data, name, description, offset, 0, nBits, null, "", "", "" );
            }
            else
            {
                cn = new CNBLOCKV4( signalType, ChannelType.Data, name, description, offset, 0, nBits, null,
                    SyncType.None, ChannelFlags.None, 0, 0 );
            }

            cg.CNBlocks.Add( cn );

            cg.RecordSize += recordSize;

            if( Type == MDFType.V3 && recordSize > MDFSize.MaxRecordSizeV3 )
            {
                throw new ArgumentException( String.Format( Resources.strMDFRecordSizeExeeded, Type, MDFSize.MaxRecordSizeV3 ) );
            }

            return handle;
        }

        /// <summary>
        /// Adds a measurement/axis pts to a channel group.
        /// </summary>
        /// <param name="handle">Handle of channel group, where the new conversion pair is added to.</param>
        /// <param name="name">Name of the new channel.</param>
        /// <param name="unit">Physical unit.</param>
        /// <param name="lowerLimit">Lower limit value in physical unit.</param>
        /// <param name="upperLimit">Upper limit value in physical unit.</param>
        /// <param name="dt">Data type.</param>
        /// <param name="bo">Byte ordering (Intel, Motorola).</param>
        /// <param name="textTable">Value to text conversion table, where values will be written as strings.</param>
        /// <param name="description">Optional description for channel, causality, ...</param>
        public void addMeasurement(
            Int32 handle,
            String name,
            String unit,
            Double lowerLimit,
            Double upperLimit,
            DATA_TYPE dt,
            BYTEORDER_TYPE bo,
            IDictionary< Double, String > textTable,
            String description = null )
        {
            addMeasurementInternal( handle, name, unit, lowerLimit, upperLimit, dt, bo, description, null, textTable, null, null );
        }

        /// <summary>
        /// Adds a measurement/axis pts to a channel group.
        /// </summary>
        /// <param name="handle">Handle of channel group, where the new conversion pair is added to.</param>
        /// <param name="name">Name of the new channel.</param>
        /// <param name="unit">Physical unit.</param>
        /// <param name="lowerLimit">Lower limit value in physical unit.</param>
        /// <param name="upperLimit">Upper limit value in physical unit.</param>
        /// <param name="dt">Data type.</param>
        /// <param name="bo">Byte ordering (Intel, Motorola).</param>
        /// <param name="rangeTable">Range-based numerical to text conversion</param>
        /// <param name="defaultText">Default text for undefined ranges</param>
        /// <param name="description">Optional description for channel, causality, ...</param>
        public void addMeasurement(
            Int32 handle,
            String name,
            String unit,
            Double lowerLimit,
            Double upperLimit,
            DATA_TYPE dt,
            BYTEORDER_TYPE bo,
            IDictionary< Double, sRange > rangeTable,
            String defaultText,
            String description = null )
        {
            addMeasurementInternal( handle, name, unit, lowerLimit, upperLimit, dt, bo, description, null, null, rangeTable, defaultText );
        }

        /// <summary>
        /// Adds a measurement/axis pts to a channel group.
        /// </summary>
        /// <param name="handle">Handle of channel group, where the new conversion is added to.</param>
        /// <param name="name">Name of the new channel.</param>
        /// <param name="unit">Physical unit.</param>
        /// <param name="lowerLimit">Lower limit value in physical unit.</param>
        /// <param name="upperLimit">Upper limit value in physical unit.</param>
        /// <param name="dt">Data type.</param>
        /// <param name="bo">Byte ordering (Intel, Motorola).</param>
        /// <param name="description">Optional description for channel, causality, ...</param>
        /// <param name="para">Numerical description of conversion (Factor, Offset/Coeffs[6]).</param>
        public void addMeasurement(
            Int32 handle,
            String name,
            String unit,
            Double lowerLimit,
            Double upperLimit,
            DATA_TYPE dt,
            BYTEORDER_TYPE bo,
            String description = null,
            Double[] para = null )
        {
            addMeasurementInternal( handle, name, unit, lowerLimit, upperLimit, dt, bo, description, para, null, null, null );
        }

        /// <summary>
        /// Adds ASAP2 defined signals to a channel group. Conversion formulas are specified within ASAP2 files.
        /// </summary>
        /// <param name="daqListNo">Associated DAQ list no. according to ASAP2 file.</param>
        /// <param name="convRefs">Enumeration of ASAP2 signals such as measurements, axis pts.</param>
        /// <param name="arrayIndexBase">Array index base from 0-n.</param>
        /// <param name="cgComment">Optional channel group comment.</param>
        /// <returns></returns>
        public Int32 addMeasurements(
            Int32 daqListNo,
            IEnumerable< A2LCONVERSION_REF > convRefs,
            UInt32 arrayIndexBase = 0,
            String cgComment = null )
        {
            if( isDisposed )
            {
                // Public handles map to internal keys as handle + 1, so the group created with key
                // daqListNo + 1 is looked up here with daqListNo. Indexing with daqListNo + 1
                // would reach the wrong group or return null.
                return -1;
            }

            // since handle must be numbered from 0... channel group --> DAQ list no. + 1
            var handle = createChannelGroupInternal( daqListNo + 1, cgComment );
            var cg = this[ daqListNo ];

            var offset = cg.getRecordSize(); // records are stored in byte --> start offset byte!!

            foreach( var measurement in convRefs )
            {
                ICCBLOCK cc = null;

                var signalType = getChannelInfo( measurement, out var msBitOffset, out var msNoOfBits );

                // CC block for measurements
                if( measurement is A2LMEASUREMENT measurement2 )
                {
                    cc = createConversion( measurement2 );
                }

                // A measurement takes the full size of its data type, whatever its bit mask.
                var msByteSize = Math.Max( ( UInt32 )1, ( UInt32 )( ( measurement as A2LMEASUREMENT )?.DataType.getSizeInBit() ?? ( Int32 )msNoOfBits ) / 8 );

                // Every element of an array measurement gets its own channel with the same bit
                // offset, laid out one after another.
                var arraySize = measurement is A2LMEASUREMENT meas ? meas.getArraySize() : 1;

                var name = measurement.Name;

                for( Int32 k = 0; k < arraySize; k++ )
                {
                    // if array, add array-index to signal name
                    if( arraySize > 1 )
                    {
                        name = String.Format( "{0}[{1}]", measurement.Name, k + arrayIndexBase );
                    }

                    // CN block
                    ICNBLOCK cn;
                    if( Type != MDFType.V4 )
                    {
                        cn = new CNBLOCK( signalType, ChannelType.Data, name, measurement.Description, ( UInt32 )( offset * 8 ) + msBitOffset, 0, msNoOfBits, cc, "", "", "" );
                    }
                    else
                    {
                        cn = new CNBLOCKV4( signalType, ChannelType.Data, name, measurement.Description, ( UInt32 )( offset * 8 ), msBitOffset, msNoOfBits, cc,
                            SyncType.None, ChannelFlags.None, 0, 0 );
                    }

                    cg.CNBlocks.Add( cn );

                    offset += msByteSize; // byte data only
                    cg.RecordSize += msByteSize; // record size is specified in byte

                    if( Type == MDFType.V3 && offset > MDFSize.MaxRecordSizeV3 )
                    {
                        throw new ArgumentException( String.Format( Resources.strMDFRecordSizeExeeded, Type, MDFSize.MaxRecordSizeV3 ) );
                    }
                }
            }

            return daqListNo;
        }

        /// <summary>
        /// Adds ASAP2 defined signals to a channel group. Conversion formulas are specified within ASAP2 files.
        /// </summary>
        /// <param name="daqListNo">Associated DAQ list no. according to ASAP2 file.</param>
        /// <param name="measurements">Enumeration of DAQ measurements, such as Measurement, AxisPts, ArrayIndex</param>
        /// <param name="arrayIndexBase">Array index base from 0-n.</param>
        /// <param name="cgComment">Optional channel group comment.</param>
        /// <returns></returns>
        public Int32 addMeasurements(
            Int32 daqListNo,
            IEnumerable< DAQMeasurement > measurements,
            UInt32 arrayIndexBase = 0,
            String cgComment = null )
        {
            if( isDisposed )
            {
                return -1;
            }

            // since handle must be numbered from 0... channel group --> DAQ list no. + 1
            Int32 handle = createChannelGroupInternal( daqListNo + 1, cgComment );

            var cg = this[ daqListNo ];

            var offset = cg.getRecordSize(); // records are stored in byte --> start offset byte!!

            foreach( var daqMeasurement in measurements )
            {
                var measurement = daqMeasurement.Measurement;
                var arraySize = measurement.getArraySize();

                // Only one chosen element of the array is recorded, and its index must lie within
                // the array bounds.
                if( daqMeasurement.Index < 0 || daqMeasurement.Index >= arraySize )
                {
                    throw new ArgumentOutOfRangeException( measurement.Name + " array index out of range" );
                }

                var signalType = getChannelInfo( measurement, out var msBitOffset, out var msNoOfBits );

                var cc = createConversion( measurement );

                var msByteSize = ( UInt32 )measurement.DataType.getSizeInByte();

                var name = arraySize != 1 ? String.Format( "{0}[{1}]", measurement.Name, daqMeasurement.Index + arrayIndexBase ) : measurement.Name;

                ICNBLOCK cn;
                if( Type != MDFType.V4 )
                {
                    cn = new CNBLOCK( signalType, ChannelType.Data, name, measurement.Description, ( UInt32 )( offset * 8 ) + msBitOffset, 0, msNoOfBits, cc, "", "", "" );
                }
                else
                {
                    cn = new CNBLOCKV4( signalType, ChannelType.Data, name, measurement.Description, ( UInt32 )( offset * 8 ), msBitOffset, msNoOfBits, cc,
                        SyncType.None, ChannelFlags.None, 0, 0 );
                }

                cg.CNBlocks.Add( cn );

                offset += msByteSize; // byte data only
                cg.RecordSize += msByteSize; // record size is specified in byte

                if( Type == MDFType.V3 && offset > MDFSize.MaxRecordSizeV3 )
                {
                    throw new ArgumentException( String.Format( Resources.strMDFRecordSizeExeeded, Type, MDFSize.MaxRecordSizeV3 ) );
                }
            }
            return daqListNo;
        }

        /// <summary>
        /// Add source information to a channel group. Source information is not supported for MDF version 3.
        /// </summary>
        /// <param name="handle">Handle to channel group.</param>
        /// <param name="source">Source type.</param>
        /// <param name="bus">Bus type.</param>
        /// <param name="name">Source name.</param>
        /// <param name="path">Source path.</param>
        /// <param name="comment">Comment.</param>
        /// <param name="flags">Bit-field flags for e.g. simulation</param>
        public void addSourceInformation(
            Int32 handle,
            SourceType source,
            BusType bus = BusType.NONE,
            String name = null,
            String path = null,
            String comment = null,
            SourceFlags flags = SourceFlags.None )
        {
            if( Type == MDFType.V3 )
            {
                throw new ArgumentException( String.Format( "Source information is ignored for MDF version {0}.", Type ) );
            }

            // Same handle-to-key mapping as the indexer: a public handle of 3 is stored under key
            // 4.
            var h = handle >= 0 ? handle + 1 : handle;

            if( !mChannelGroups.TryGetValue( h, out var cg ) )
            {
                throw new ArgumentException( String.Format( Resources.strMDFHandleNotAllocated, handle ) );
            }

            ( ( CGBLOCKV4 )cg.CGBlock ).AcquisitionSource = new SIBLOCKV4( source, bus, name, path, comment, flags );
        }

        #endregion version common

        /// <summary>
        /// Adds a data triple (timestamp, (un-)converted measurement value, readback value) to a channel group.
        /// </summary>
        /// <param name="handle">Handle of channel group, where new data record is added to.</param>
        /// <param name="timestamp">Timestamp in seconds (absolut or relative).</param>
        /// <param name="data">Raw data or computed physical data (in this cases the measurement was assigned to a non-identical computation).</param>
        /// <param name="readBackValues">Optional, when physical data is writtem, raw data may be reported back with this parameter.</param>
        /// <returns>Record value indicating error in record length (return false = record length error)</returns>
        public Boolean addDataEntry( Int32 handle, Double timestamp, Byte[] data, List< Double > readBackValues = null )
        {
            if( isDisposed )
            {
                return false;
            }

            // Same handle-to-key mapping as the indexer, so public handle 0 resolves to key 1.
            var h = handle >= 0 ? handle + 1 : handle;
            if( !mChannelGroups.TryGetValue( h, out var cg ) )
            {
                throw new ArgumentException( String.Format( Resources.strMDFHandleNotAllocated, handle ) );
            }

            var cgBlock = cg.CGBlock;

            // data container supports 2^32 records only, known limitation / buffer gets full...
            if( ( Type == MDFType.V3 && cgBlock.RecordCount == UInt32.MaxValue ) || cgBlock.RecordCount == UInt64.MaxValue )
            {
                return false;
            }

            // RecordSize includes the 8-byte f64 slot added at group creation, so the caller's
            // data must be RecordSize - 8 bytes long. A longer array is accepted but returns
            // false; the writer writes only RecordSize - 8 bytes of it.
            var result = ( cgBlock.RecordSize - 8 ) == data.Length;

            // Data shorter than the payload size is rejected without writing, and no record is
            // counted.
            if( ( cgBlock.RecordSize - 8 ) > data.Length )
            {
                return result;
            }

            List< DataStream > ll;
            DataStream r = null;

            // on first data entry...
            if( cgBlock.RecordCount == 0 )
            {
                // Without compression, the None zip type marks plain data, which is later
                // written as DT blocks. With Deflate, the record size is passed as the zip
                // parameter.
                var zipType = Compress ? ZipType.Deflate : ZipType.None;
                var paramBytes = ( UInt32 )( zipType == ZipType.Deflate ? cgBlock.getRecordSize() : 0 );

                // add an IDG block for each channel group
                mIdgBlockData[ cgBlock.DGBlock ] = new List< DataStream >() { new DataStream( zipType, paramBytes ) };
            }

            ll = mIdgBlockData[ cgBlock.DGBlock ];
            r = ll[ ll.Count - 1 ];

            // The group's previous timestamp is passed in as the wrap reference, so each group
            // detects its own counter overflow.
            cg.LastTimestamp = parseTimeStamps( timestamp, cg.LastTimestamp );

            r.addData( cg.LastTimestamp, data, ( Int32 )cgBlock.RecordSize - 8 );

            if( readBackValues != null )
            {
                // Formulas not yet compiled are compiled at their group's first read-back.
                foreach( var cn in cgBlock.CNBlocks.Where( x => x.CCBlock?.ConversionType == ConversionType.TextFormula && !mFormulaDict.ContainsKey( x.Name ) ) )
                {
                    mFormulaDict.add( null, cn.Name, cn.CCBlock.Formula );
                }

                mFormulaDict.buildAssembly();
                parseDataReadBack( cgBlock, data, readBackValues, mFormulaDict );
            }

            // Min of the time channel's conversion is set from the first record and Max from each
            // later one, so they span the recorded time range.
            if( cgBlock.RecordCount == 0 )
            {
                cgBlock.CNBlocks[ 0 ].CCBlock.Min = cg.LastTimestamp;
            }

            cgBlock.CNBlocks[ 0 ].CCBlock.Max = cg.LastTimestamp;

            // A compressed chunk is rotated before it could grow past 0xffffffff minus one record.
            // The new helper is built from the old one and appended, which produces several DZ
            // blocks.
            if( r.ZipType != ZipType.None && r.Size > ( Int64 )( 0xffffffff - cgBlock.RecordSize ) )
            {
                r.close( true );
                ll.Add( new DataStream( r ) );
            }

            cgBlock.RecordCount++;
            DataReceived = true;

            return result;
        }

        /// <summary>
        /// Adds annotation (can be used to mark occurrences of events).
        /// </summary>
        /// <param name="timestamp">Absolut or relative timestamp in seconds.</param>
        /// <param name="text">Annotation text.</param>
        public void addAnnotation( Double timestamp, String text )
        {
            if( isDisposed )
            {
                return;
            }

            ICGBLOCK cg = null;
            MDFChannelGroup helper;
            if( !mChannelGroups.ContainsKey( AnnotationChannelGroupHandle ) )
            {
                // setup annotation information
                mAnnotationList = new AnnotationList();

                IDGBLOCK idgBlock;
                if( Type != MDFType.V4 )
                {
                    idgBlock = new DGBLOCK();
                }
                else
                {
                    idgBlock = new DGBLOCKV4();
                }


                idgBlock.OnWriteRawData += handleRawData;

                if( Type != MDFType.V4 )
                {
                    cg = new CGBLOCK( idgBlock, "Annotations" );
                }
                else
                {
                    cg = new CGBLOCKV4( idgBlock, "Annotations" );
                }

                idgBlock.CGBlocks.Add( cg );
                // The annotation group is inserted first in the DG list, so it comes before the
                // data groups in the file.
                mHDBlock.DGBlocks.Insert( 0, idgBlock );

                cg.CNBlocks.Add( createChannel( Type ) );

                var recordSize = ( UInt16 )( sizeof( Double ) * 8 );

                ICNBLOCK cn;
                if( Type != MDFType.V4 )
                {
                    cn = new CNBLOCK( SignalType.STRING, ChannelType.Data, "Comment", String.Empty, recordSize, 0, 0,
                        new CCBLOCK( ConversionType.None, String.Empty, Double.NaN, Double.NaN ),
                        "", "", "" );
                }
                else
                {
                    cn = new CNBLOCKV4( SignalType.STRING, ChannelType.Data, "Comment", String.Empty, recordSize, 0, 0,
                        ( ICCBLOCK )null,
                        SyncType.None, ChannelFlags.None, 0, 0 );
                }

                cg.CNBlocks.Add( cn );

                mChannelGroups[ AnnotationChannelGroupHandle ] = helper = new MDFChannelGroup( cg );
            }
            else
            {
                helper = mChannelGroups[ AnnotationChannelGroupHandle ];
                cg = helper.CGBlock;
            }

            var cgBlock = helper.CGBlock;

            cgBlock.RecordCount++;

            // Annotations never trigger wrap detection themselves. This also keeps
            // parseTimeStamps, which adds annotations, from recursing into itself.
            helper.LastTimestamp = parseTimeStamps( timestamp, helper.LastTimestamp, forceReadOffset: true );

            mAnnotationList.Add( new Annotation( helper.LastTimestamp, text ) );

            if( mAnnotationList.Count == 1 )
            {
                cg.CNBlocks[ 0 ].CCBlock.Min = helper.LastTimestamp;
            }

            cg.CNBlocks[ 0 ].CCBlock.Max = helper.LastTimestamp;

            var commentChannel = cg.CNBlocks[ 1 ];

            // The comment channel is as wide as the longest text so far, so every record is 8
            // timestamp bytes plus MaxLength text bytes.
            commentChannel.NoOfBits = ( UInt32 )( mAnnotationList.MaxLength * 8 );
            cg.RecordSize = 8 + ( commentChannel.NoOfBits / 8 );
        }

        /// <summary>
        /// Saves data to corresponding file.
        /// </summary>
        /// <param name="path">Target for save process.</param>
        /// <returns>True/False for successful/unsuccessful process.</returns>
        public Boolean save( String path )
        {
            // Returns true without writing a file when nothing was recorded or the data was
            // already saved.
            if( isSaved || !DataReceived )
            {
                return true;
            }

            // Setting the disposed flag first makes later add calls do nothing while the blocks
            // are being written, and this writer cannot be reused afterwards.
            isDisposed = true; // prevent unforeseen changes due to async access...

            try
            {
                using( FileStream fs = new FileStream( path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan ) )
                {
                    using( BinaryWriter bw = new BinaryWriter( fs ) )
                    {
                        // Writing the header block raises the data-group events, which stream the
                        // temporary files into this stream.
                        var dummy = ( ( IMDFBlock )mIDBlock ).writeBlock( bw, true );

                        dummy = ( ( IMDFBlock )mHDBlock ).writeBlock( bw, true );
                    }
                }

                // indicates that a creation method was already called to prevent adding channels/signals after this method!
                isSaved = true;
                return true;
            }
            catch
            {
                // Any failure while writing is reported only as false, and isSaved stays false.
                return false;
            }
        }

        #endregion Public

        #endregion Methods

        #region Event Handling

        /// <summary>
        /// Implementation of IDispose interface. Closes every file and releases all locked file handles.
        /// </summary>
        public void Dispose()
        {
            isSaved = true;
            isDisposed = true;

            // Null entries are groups without data and own no temporary files.
            foreach( var idb in mIdgBlockData.Values )
            {
                if( idb == null )
                {
                    continue;
                }

                foreach( var val in idb )
                {
                    val.Dispose();
                }
            }

            mIdgBlockData.Clear();

            mChannelGroups.Clear();
        }

        #endregion Event Handling

        private sealed class MDFChannelGroup
        {
            public ICGBLOCK CGBlock;
            public Double LastTimestamp;

            public MDFChannelGroup( ICGBLOCK cgBlock )
            {
                CGBlock = cgBlock;
                LastTimestamp = Double.NaN;
            }
        }
    }
}
