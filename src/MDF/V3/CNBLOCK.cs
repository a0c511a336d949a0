using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Channel Block (specified for version 3.x)
    /// </summary>
    public sealed class CNBLOCK : BLOCKBASE, ICNBLOCK, IMDFComment
    {
        #region Sub Types

        /// <summary>
        /// Numeric values are the on-disk signal data type codes of the channel block and must not
        /// be renumbered; toSignalType and getSignalStorageType convert between them and
        /// SignalType.
        /// </summary>
        private enum SignalV3Type
        {
            /// <summary>
            /// Codes 0 to 3 carry no byte order of their own; the reader takes it from the byte
            /// order passed to the constructor.
            /// </summary>
            UINT = 0,
            SINT = 1,
            FLOAT = 2,
            DOUBLE = 3,
            /// <summary>
            /// F_FLOAT, G_FLOAT and D_FLOAT have no case in toSignalType, so reading a channel with
            /// one of these codes throws NotSupportedException.
            /// </summary>
            F_FLOAT = 4,
            G_FLOAT = 5,
            D_FLOAT = 6,
            STRING = 7,
            BYTE_ARRAY = 8,
            UINT_BigEndian = 9,
            SINT_BigEndian = 10,
            FLOAT_BigEndian = 11,
            DOUBLE_BigEndian = 12,
            UINT_LittleEndian = 13,
            SINT_LittleEndian = 14,
            FLOAT_LittleEndian = 15,
            DOUBLE_LittleEndian = 16,
        };

        #endregion

        uint pointerToCompoundConversion;
        uint pointerToExtendedChannel, pointerToDependencyBlock;
        uint pointerToComment;
        uint pointerToLongNameBlock, pointerToChannelDisplayNameBlock;

        /// <summary>
        /// Pointer to next channel block (NULL if pointer is NULL)
        /// </summary>
        internal uint pointerToNextChannelBlock;

        /// <summary>
        /// Starts empty so Name is never null on a block built in code before a name is assigned.
        /// </summary>
        string name = string.Empty;

        private readonly string description = string.Empty;

        /// <summary>
        /// Channel name
        /// </summary>
        [Category("Data")]
        public override string Name
        {
            get { return name; }
            protected set { name = value; }
        }

        /// <summary>
        /// SI unit (maximal 5 characters)
        /// </summary>
        [Category("Data")]
        public string Unit
        {
            get
            {
                // Without a conversion block there is no unit, so an empty string is returned
                // rather than null.
                if (CCBlock == null)
                    return string.Empty;
                // The cast assumes every conversion block attached here is the version 3 CCBLOCK;
                // any other ICCBLOCK implementation would throw InvalidCastException.
                return ((CCBLOCK)CCBlock).Unit;
            }
        }

        /// <summary>
        /// Longer signal description
        /// </summary>
        [Category("Data")]
        public string Description { get { return description; } }

        private ushort bitOffset;
        /// <summary>
        /// Start offset in bits to determine the first bit of the signal within the record
        /// (16 bit unsigned integer, only allowed to be 0 to 7 if Number of bits = 1)
        /// </summary>
        [Category("Data")]
        [DisplayName("Bit offset")]
        public ushort BitOffset
        {
            get { return bitOffset; }
            internal set { bitOffset = value; }
        }

        uint noOfBits;
        /// <summary>
        /// Number of Bits. Determines the number of bits used for the signal value
        /// (16 bit unsigned integer, allowed range 1 to 64)
        /// </summary>
        [Category("Data")]
        [DisplayName("Number of Bits")]
        [ReadOnly(true)]
        public uint NoOfBits
        {
            get { return noOfBits; }
            set { noOfBits = value; }
        }

        /// <summary>
        /// Channel type
        /// </summary>
        [Category("Data")]
        [DisplayName("Type")]
        public ChannelType ChannelType { get { return channelType; } }

        /// <summary>
        /// Type of synchronization channel
        /// </summary>
        [Browsable(false)]
        public SyncType SyncType
        {
            get { return SyncType.None; }
        }

        /// <summary>
        /// Signal type
        /// </summary>
        [Category("Data")]
        [DisplayName("Signal type")]
        public SignalType SignalType { get { return signalType; } }

        uint addOffset;
        /// <summary>
        /// Additional byte offset to the Start offset of S.
        /// If S is a bit signal in the record, B refers to the record start offset of that signal, and the
        /// start offset of S is the sum of both.
        /// </summary>
        [Category("Data")]
        [DisplayName("Additional byte offset")]
        public uint AddOffset
        {
            get { return addOffset; }
            internal set { addOffset = value; }
        }

        /// <summary>
        /// NaN marks an unknown raw range; writeBlock writes the range-valid flag as 0 when either
        /// limit is NaN.
        /// </summary>
        double minRaw = double.NaN;
        /// <summary>
        /// Min possible raw value of the signal before conversion to the physical value
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double MinRaw
        {
            get { return minRaw; }
            set { minRaw = value; }
        }

        double maxRaw = double.NaN;
        /// <summary>
        /// Max possible raw value of the signal before conversion to the physical value
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double MaxRaw
        {
            get { return maxRaw; }
            set { maxRaw = value; }
        }

        /// <summary>
        /// Possible minimum physical value of signal
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double Min
        {
            get
            {
                // Physical limits come only from the conversion block; with none attached both
                // limits read as NaN.
                if (CCBlock == null)
                    return Double.NaN;
                return ((CCBLOCK)CCBlock).Min;
            }
        }
        /// <summary>
        /// Possible maximum physical value of signal
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double Max
        {
            get
            {
                if (CCBlock == null)
                    return Double.NaN;
                return ((CCBLOCK)CCBlock).Max;
            }
        }

        /// <summary>
        /// Verified/Extended minimum physical value of signal
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double MinEx
        {
            // The version 3 block has no separate extended range, so the extended limits mirror
            // Min and Max.
            get { return Min; }
        }
        /// <summary>
        /// Verified/Extended maximum physical value of signal
        /// </summary>
        [Category("Data.Limit")]
        [DefaultValue(double.NaN)]
        [ReadOnly(true)]  
        public double MaxEx
        {
            get { return Max; }
        }

        double rate;
        /// <summary>
        /// Sample rate: Mean sampling rate [1/s], 0 = not defined
        /// </summary>
        [Category("Data")]
        [DefaultValue(0d)]
        [ReadOnly(true)]  
        public double Rate
        {
            get { return rate; }
            set { rate = value; }
        }

        private string comment = string.Empty;
        /// <summary>
        /// Channel comment
        /// </summary>
        [Category("Data")]
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        private string longName = string.Empty;

        /// <summary>
        /// Long name of channel
        /// Introduced in MDF V3.3, defined as SHOULD. Old MDF version uses the Description property instead.
        /// </summary>
        [Category("Data")]
        [DisplayName("Long name")]
        public string LongName
        {
            get { return longName; }
            set { longName = value; }
        }

        private string displayName = string.Empty;

        /// <summary>
        /// Display name of the channel used for dislplay
        /// Introduced in MDF V3.3, defined as SHOULD. Old MDF version uses the Description property instead.
        /// </summary>
        [Category("Data")]
        [DisplayName("Display name")]
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        private ICCBLOCK ccBlockField = null;

        /// <summary>
        /// Pointer to the conversion formula
        /// </summary>
        [Category("Data.Link")]
        public ICCBLOCK CCBlock
        {
            get { return ccBlockField; }
        }

        private readonly IMDFBlock ceBlock = null;

        /// <summary>
        /// Link to the CEBLOCK containing additional information
        /// </summary>
        [Category("Data.Link")]
        public IMDFBlock CEBlock
        {
            get { return ceBlock; }
        }

        private readonly IMDFBlock cdBlock = null;

        /// <summary>
        /// Dependency relationships
        /// </summary>
        [Category("Data.Link")]
        public IMDFBlock CDBlock
        {
            get { return cdBlock; }
        }

        ICGBLOCK cgBlock;
        /// <summary>
        /// Link to the parent channel group
        /// </summary>
        [Category("Navigation")]
        public ICGBLOCK CGBlock
        {
            get { return cgBlock; }
        }

        private readonly IList<ICNBLOCK> cnBlocks = null;

        /// <summary>
        /// Link to the list of Composed Signals
        /// </summary>
        [Category("Data.Link")]
        public IList<ICNBLOCK> CNBlocks
        {
            get { return cnBlocks; }
        }

        private ulong bitmaskCache = 0;

        /// <summary>
        /// For caching bitmask, when values are read.
        /// </summary>
        [Browsable(false)]
        public ulong BitmaskCache
        {
            get { return bitmaskCache; }
            set { bitmaskCache = value; }
        }

        private readonly SignalType signalType;
        private readonly ChannelType channelType;

        /// <summary>
        /// Reads a channel block at the current stream position, then seeks to and reads its
        /// conversion, extension, dependency and text blocks. On return the stream position is left
        /// after the last text block read, not at the end of this block.
        /// </summary>
        internal CNBLOCK(ICGBLOCK cgBlock, BinaryReader br,
            Helpers.BYTEORDER_TYPE byteorder_type)
        {
            // Block start, used below to decide whether the optional version 3.3 fields fit inside
            // BlockSize.
            long startPos = br.BaseStream.Position;

            this.cgBlock = cgBlock;

            readData(br);
            // uint32_t [4=BLOCK ID] Channel identification (always "CN")
            // uint16_t [2=BLOCKSIZE-4] Length of block in bytes
            // - Block type specific data
            this.pointerToNextChannelBlock = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to next channel block (NULL if pointer is NULL)
            this.pointerToCompoundConversion = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to CCBLOCK (NULL if pointer is NULL)
            this.pointerToExtendedChannel = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to CEBLOCK (NULL if pointer is NULL)
            this.pointerToDependencyBlock = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to CDBLOCK (NULL if pointer is NULL)
            this.pointerToComment = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to TXBLOCK (comment) (NULL if pointer is NULL)
            // uint16_t [2=ENUM] Channel type (see TYPES);
            var chType = br.ReadUInt16();
            // Values other than 0 and 1 leave channelType at its default value.
            if (chType == 0)
                channelType = ChannelType.Data;
            else if (chType == 1)
                channelType = ChannelType.Master;

            // char [NAME] ASCII signal name (e.g. "EngineTemperatur") make sure that the name does not contain
            // control characters (ASCII codes 0 to 31), variant names are extended by the full
            // qualifier using backslash as separator. Example: UBATT.BATLO\BATHI
            byte[] name = new byte[Constants.cn_len_name];
            // The fixed-size name field is always read in full, keeping later fields aligned even
            // when the name is shorter.
            br.Read(name, 0, name.Length);
            this.Name = MDFHelper.fromUTC8String(name);

            // char [DESC] Additional description (e.g. unit "Degrees Centigrade")
            byte[] desc = new byte[Constants.cn_len_desc];
            br.Read(desc, 0, desc.Length);
            this.description = MDFHelper.fromUTC8String(desc);

            this.BitOffset = br.ReadUInt16(); // uint16_t [2=INT] Start offset in bits to determine the first bit of the signal within the record.
            this.noOfBits = br.ReadUInt16(); // uint16_t [2=INT] Number of Bits. Determines the number of bits used for the signal.

            // Signal Type of CN block in MDF 3
            SignalV3Type type = (SignalV3Type)br.ReadUInt16();
            this.signalType = toSignalType(type, byteorder_type);

            // Range-valid flag: when it is zero the two doubles are still present in the block and
            // must be skipped so the sample rate is read from the right offset.
            if (br.ReadUInt16() > 0)
            {
                // value range valid
                this.MinRaw = br.ReadDouble();
                this.MaxRaw = br.ReadDouble();
            }
            else
            {
                // 16 bytes = two 8-byte doubles, the minimum and maximum raw values; MinRaw and
                // MaxRaw stay NaN.
                br.BaseStream.Position += 16; // skip the min and max raw values
            }

            // The following three fields exist only when BlockSize is larger than the bytes read
            // so far; older blocks end here, so their pointers and AddOffset stay 0.
            this.rate = br.ReadDouble(); // reserved MDF 3.1/ MDF 3.2. double [8=FLOAT]: Mean sampling rate [1/s], 0 = not defined

            // version 3.3
            if ((br.BaseStream.Position - startPos) < this.BlockSize)
                this.pointerToLongNameBlock = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to long name block (optional)
            // version 3.3
            if ((br.BaseStream.Position - startPos) < this.BlockSize)
                this.pointerToChannelDisplayNameBlock = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to display name block (optional)
            // version 3.3
            if ((br.BaseStream.Position - startPos) < this.BlockSize)
                this.AddOffset = br.ReadUInt16(); // uint16_t [2=INT] Additional byte offset of the signal in signal record (0 if no offset): The value of the signal starts extOffs bytes after the normal offset.

            // Every linked block is read only after all fixed fields, because seeking to a pointer
            // moves the stream away from this block.
            if (this.pointerToCompoundConversion > 0)
            {
                br.BaseStream.Position = pointerToCompoundConversion;
                this.ccBlockField = new CCBLOCK(br);
            }

            if (this.pointerToExtendedChannel > 0)
            {
                br.BaseStream.Position = pointerToExtendedChannel;
                this.ceBlock = new CEBLOCK(br);
            }

            if (this.pointerToDependencyBlock > 0)
            {
                br.BaseStream.Position = pointerToDependencyBlock;
                cdBlock = new CDBLOCK(br);
            }

            // These three are created for every channel, including those with a zero pointer.
            this.Comment = new TXBLOCK(br, pointerToComment).Text;
            this.LongName = new TXBLOCK(br, pointerToLongNameBlock).Text;
            this.DisplayName = new TXBLOCK(br, pointerToChannelDisplayNameBlock).Text;
        }

        /// <summary>
        /// Builds a new channel for writing; BlockSize is the fixed cn_Size, so the version 3.3
        /// fields are always written.
        /// </summary>
        internal CNBLOCK(SignalType signalType, ChannelType channelType, string name, string description,
            uint bitOffset, uint addOffset, uint noOfBits, ICCBLOCK ccBlock, 
            string comment = "", string longName = "", string displayName = "")
            : base(Constants.ID_CN, Constants.cn_Size)
        {
            this.signalType = signalType;

            // Only these two channel types have a code in the version 3 block; the writer maps
            // anything else to 0, so other types are rejected here.
            if (channelType != ChannelType.Data && channelType != ChannelType.Master)
                throw new System.NotSupportedException(string.Format(Messages.Not_supported_ChannelType, channelType));
            this.channelType = channelType;

            this.Name = name;
            this.description = description;
            this.noOfBits = noOfBits;
            // Both offsets are stored as 16 bit on disk; values above 65535 are truncated by these
            // casts.
            this.AddOffset = (ushort)addOffset;
            this.BitOffset = (ushort)bitOffset;
            this.ccBlockField = ccBlock;
            this.Comment = comment;
            this.LongName = longName;
            this.DisplayName = displayName;
        }

        /// <summary>
        /// Stores current position
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="isLast"></param>
        /// <returns></returns>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            // Linked blocks are written first, directly after the space reserved for this block,
            // so their positions are known before the header is written back into the gap.
            long startPos = bw.BaseStream.Position;
            bw.BaseStream.Position += BlockSize;

            //Start with subblocks
            if (!string.IsNullOrEmpty(LongName))
                pointerToLongNameBlock = (uint)new TXBLOCK(LongName).writeBlock(bw, true);
            else
                pointerToLongNameBlock = 0;

            if (!string.IsNullOrEmpty(DisplayName))
                pointerToChannelDisplayNameBlock = (uint)new TXBLOCK(DisplayName).writeBlock(bw, true);
            else
                pointerToChannelDisplayNameBlock = 0;

            if (!string.IsNullOrEmpty(Comment))
                pointerToComment = (uint)new TXBLOCK(Comment).writeBlock(bw, true);
            else
                pointerToComment = 0;

            if (CCBlock != null)
                pointerToCompoundConversion = (uint)((IMDFBlock)CCBlock).writeBlock(bw, true);
            else
                pointerToCompoundConversion = 0;


            if (CEBlock != null)
                pointerToExtendedChannel = (uint)CEBlock.writeBlock(bw, true);
            else
                pointerToExtendedChannel = 0;


            if (CDBlock != null)
                pointerToDependencyBlock = (uint)CDBlock.writeBlock(bw, true);
            else
                pointerToDependencyBlock = 0;


            long lastPos = bw.BaseStream.Position;

            // The next channel is written right after this channel's sub-blocks, so the current
            // end position is its address. For the last channel the pointer is written as 0.
            if (!isLast)
                this.pointerToNextChannelBlock = (uint)lastPos;
            else
                this.pointerToNextChannelBlock = 0;

            bw.BaseStream.Position = startPos; // jump back

            // The base header is written with isLast true; the next-block link is written by this
            // method, not the base.
            base.writeBlock(bw, true);


            bw.Write(pointerToNextChannelBlock); // uint32_t [4=LINK] Pointer to next channel block (NULL if pointer is NULL)
            bw.Write(pointerToCompoundConversion); // uint32_t [4=LINK] Pointer to CCBLOCK (NULL if pointer is NULL)
            bw.Write(this.pointerToExtendedChannel); // uint32_t [4=LINK] Pointer to CEBLOCK (NULL if pointer is NULL)
            bw.Write(pointerToDependencyBlock); // uint32_t [4=LINK] Pointer to CDBLOCK (NULL if pointer is NULL)
            bw.Write(pointerToComment); // uint32_t [4=LINK] Pointer to TXBLOCK (comment) (NULL if pointer is NULL)

            // Channel type
            bw.Write((ushort)((this.ChannelType == ChannelType.Master) ? 1 : 0));

            byte[] s;
            MDFHelper.getUTC8Bytes(out s, Constants.cn_len_name, Name, true);
            bw.Write(s);

            MDFHelper.getUTC8Bytes(out s, Constants.cn_len_desc, Description, true);
            bw.Write(s);

            bw.Write(BitOffset);
            // Bit count is stored as 16 bit; the field is a uint in memory, so values above 65535
            // would be truncated.
            bw.Write((ushort)NoOfBits);
            bw.Write((ushort)getSignalStorageType(SignalType, NoOfBits));
            // Flag 0 tells readers to ignore the raw range; both doubles are still written to keep
            // the block size fixed.
            bw.Write((ushort)((double.IsNaN(MinRaw) || double.IsNaN(MaxRaw)) ? 0 : 1));
            bw.Write(MinRaw);
            bw.Write(MaxRaw);
            bw.Write(Rate); // MDF 3.1-3.2, reserved 
            bw.Write(pointerToLongNameBlock);
            bw.Write(pointerToChannelDisplayNameBlock);
            bw.Write((ushort)AddOffset);

            // Leaves the stream after this block's sub-blocks so the caller writes the next block
            // there.
            bw.BaseStream.Position = lastPos; // restore last position

            return startPos;
        }

        /// <summary>
        /// Returns the file position of the record index.
        /// </summary>
        /// <param name="recordIndex">index of record in data block</param>
        long ICNBLOCK.getReadPosition(long recordIndex)
        {
            // Record size from the channel group already includes any record ID bytes. Example:
            // RecordSize 10 with one leading ID byte gives 11, so record 3 starts at 33 and the
            // data at 34.
            long recSize = CGBlock.getRecordSize();
            var recIdType = CGBlock.DGBlock.RecordIDType;

            long pos = recordIndex * recSize;

            // Only layouts with a single-byte leading ID are skipped here; the 2, 4 and 8 byte ID
            // layouts add to the record size but no offset is added.
            if (recIdType == RecordIDType.Before8Bit ||
                recIdType == RecordIDType.BeforeAndAfter8Bit)
                pos += sizeof(byte); // skip the leading record ID

            return pos;
        }

        private static SignalType toSignalType(SignalV3Type type, Helpers.BYTEORDER_TYPE byteOrder)
        {
            switch (type)
            {
                case SignalV3Type.UINT_BigEndian:
                    return SignalType.UINT_BE;
                case SignalV3Type.UINT_LittleEndian:
                    return SignalType.UINT_LE;
                case SignalV3Type.SINT_BigEndian:
                    return SignalType.SINT_BE;
                case SignalV3Type.SINT_LittleEndian:
                    return SignalType.SINT_LE;
                case SignalV3Type.FLOAT_BigEndian:
                // Float and double share one SignalType; the width is told apart by NoOfBits when
                // writing.
                case SignalV3Type.DOUBLE_BigEndian:
                    return SignalType.FLOAT_BE;
                case SignalV3Type.FLOAT_LittleEndian:
                case SignalV3Type.DOUBLE_LittleEndian:
                    return SignalType.FLOAT_LE;
                case SignalV3Type.STRING:
                    return SignalType.STRING;
                case SignalV3Type.BYTE_ARRAY:
                    return SignalType.BYTE_ARRAY;
                case SignalV3Type.UINT:
                    if (byteOrder == Helpers.BYTEORDER_TYPE.MSB_FIRST)
                        return SignalType.UINT_BE;
                    return SignalType.UINT_LE;
                case SignalV3Type.SINT:
                    if (byteOrder == Helpers.BYTEORDER_TYPE.MSB_FIRST)
                        return SignalType.SINT_BE;
                    return SignalType.SINT_LE;
                case SignalV3Type.FLOAT:
                case SignalV3Type.DOUBLE:
                    if (byteOrder == Helpers.BYTEORDER_TYPE.MSB_FIRST)
                        return SignalType.FLOAT_BE;
                    return SignalType.FLOAT_LE;
                default:
                    throw new NotSupportedException(type.ToString());
            }
        }

        /// <summary>
        /// Writes always use the explicit byte order codes 8 to 16, never the generic 0 to 3, so
        /// the file byte order does not matter when reading back.
        /// </summary>
        private static ushort getSignalStorageType(SignalType type, uint noOfBits)
        {
            SignalV3Type ret;

            switch (type)
            {
                case SignalType.BYTE_ARRAY:
                    ret = SignalV3Type.BYTE_ARRAY;
                    break;
                case SignalType.STRING:
                    ret = SignalV3Type.STRING;
                    break;
                case SignalType.UINT_BE:
                    ret = SignalV3Type.UINT_BigEndian;
                    break;
                case SignalType.UINT_LE:
                    ret = SignalV3Type.UINT_LittleEndian;
                    break;
                case SignalType.SINT_BE:
                    ret = SignalV3Type.SINT_BigEndian;
                    break;
                case SignalType.SINT_LE:
                    ret = SignalV3Type.SINT_LittleEndian;
                    break;
                case SignalType.FLOAT_BE:
                    // Fewer than SIZE_DBL_BITS bits is stored as float, otherwise as double.
                    ret = noOfBits < Constants.SIZE_DBL_BITS ? SignalV3Type.FLOAT_BigEndian : SignalV3Type.DOUBLE_BigEndian;
                    break;
                case SignalType.FLOAT_LE:
                    ret = noOfBits < Constants.SIZE_DBL_BITS ? SignalV3Type.FLOAT_LittleEndian : SignalV3Type.DOUBLE_LittleEndian;
                    break;
                default:
                    throw new NotSupportedException(type.ToString());
            }

            return (ushort)ret;
        }
    }
}
