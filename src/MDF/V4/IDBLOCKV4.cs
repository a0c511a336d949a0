/*
 * Reads and writes the blocks of an MDF version 4 file through BinaryReader and BinaryWriter.
 * IDBLOCKV4 handles the fixed 64-byte identification block. BLOCKBASEV4 handles the common 24-byte
 * header: two '#' bytes, a two-letter id, a reserved word, the block length and the link count,
 * followed by that many 8-byte links. The reader constructors call readData first, assign the
 * links to fields by position, then read their own fields, and resolve text links through
 * TXBLOCKV4. On write, a block emits the base header and then its own links and data; FHBLOCKV4
 * first reserves its own space, writes its comment behind it, then goes back to fill in its
 * header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using bravelia.Helpers;

namespace bravelia.MDF.V4
{
    public sealed partial class IDBLOCKV4 : IIDBLOCK
    {
        /// <summary>
        /// Each of the three identification strings occupies exactly 8 bytes in the block, both on
        /// read and on write.
        /// </summary>
        string fileID;
        string formatID;
        string programID;
        ushort version;
        UnfinalizedFlagsType unfinalizedFlag;
        CustomFlagsType customFlag;
        Object tagById;

        #region CTORS

        /// <summary>
        /// Expects the reader at the start of the block and consumes 64 bytes, matching BlockSize:
        /// three 8-byte strings, a discarded 4-byte byte order value, the 2-byte version, 30
        /// reserved bytes and two 2-byte flag words (24 + 4 + 2 + 30 + 2 + 2).
        /// </summary>
        internal IDBLOCKV4(BinaryReader br)
        {
            Byte[] buffer = new byte[8];
            br.Read(buffer, 0, buffer.Length);
            fileID = MDFHelper.fromUTC8String(buffer);
            br.Read(buffer, 0, buffer.Length);
            formatID = MDFHelper.fromUTC8String(buffer);
            br.Read(buffer, 0, buffer.Length);
            programID = MDFHelper.fromUTC8String(buffer);
            br.ReadUInt32(); // default byte order
            version = br.ReadUInt16();
            // Skips the 30 reserved bytes by moving the stream position instead of reading them.
            br.BaseStream.Position += 30;
            unfinalizedFlag = (UnfinalizedFlagsType)br.ReadUInt16();
            customFlag = (CustomFlagsType)br.ReadUInt16();
        }

        /// <summary>
        /// Builds an identification block for writing; the unfinalized and custom flags keep their
        /// default zero values.
        /// </summary>
        public IDBLOCKV4(string programID, ushort version = 410)
        {
            fileID = STR_MDF400_FILEID; 
            formatID = STR_MDF400_VERSION;
            this.programID = programID;
            this.version = version;
        }

        #endregion

        #region PUBLIC

        [Browsable(false)]
        public IMDFBlock Parent { get { return null; } }

        [Browsable(false)]
        public MDFType Type { get { return MDFType.V4; } }

        [Browsable(false)]
        public Int64 BlockSize { get { return 64; } }

        [Category("Data")]
        public string FileID { get { return fileID; } }

        [Category("Data")]
        public string FormatId { get { return formatID; } }

        [Category("Data")]
        public string ProgramId { get { return programID; } }

        [Category("Data")]
        public UInt16 Version { get { return version; } }

        [Category("Data")]
        public UnfinalizedFlagsType UnfinalizedFlags { get { return unfinalizedFlag; } }

        [Category("Data")]
        public CustomFlagsType CustomFlags { get { return customFlag; } }

        [Browsable(false)]
        public string Name { get { return "ID"; } }

        [Browsable(false)]
        public Object Tag { get { return tagById; } set { tagById = value; } }

        /// <summary>
        /// Writes exactly 64 bytes: three 8-byte strings, a zero byte order word, the version, and
        /// then 17 zero UInt16 values (34 bytes). Because those zeros cover both flag words, flags
        /// read from a file are not written back.
        /// </summary>
        public Int64 writeBlock(BinaryWriter bw, Boolean isLast = true)
        {
            Byte[] bytes;
            MDFHelper.getUTC8Bytes(out bytes, 8, FileID, false);
            bw.Write(bytes);
            MDFHelper.getUTC8Bytes(out bytes, 8, FormatId, false);
            bw.Write(bytes);
            MDFHelper.getUTC8Bytes(out bytes, 8, ProgramId, false);
            bw.Write(bytes);
            bw.Write((UInt32)0); // Byte order / 0=little endian (Intel), 1=big endian
            bw.Write(Version);
            for (Int32 i = 0; i < 17; i += 1) bw.Write((UInt16)0); // 30 reserved bytes, unfinalized and custom flags
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Shared header logic for all other blocks: holds the id, length and link count, and leaves
    /// the links and block body to derived classes.
    /// </summary>
    public class BLOCKBASEV4 : IMDFBlock
    {
        #region SIZES

        /// <summary>
        /// readData rejects any block whose first two bytes differ from this value.
        /// </summary>
        const Byte MDFIDSIZE = 35; // ## used in all blocks

        #endregion

        #region IDENTIFIERS

        /// <summary>
        /// 'DT' Data Block
        /// </summary>
        internal protected const string DT = "DT";

        /// <summary>
        /// 'DZ' Zipped Data Block
        /// </summary>
        internal protected const string DZ = "DZ";

        /// <summary>
        /// 'DL' Data List
        /// </summary>
        internal protected const string DL = "DL";

        /// <summary>
        /// 'HL' Header List Block
        /// </summary>
        internal protected const string HL = "HL";

        /// <summary>
        /// 'RD' Raw Recording Data
        /// </summary>
        internal protected const string RD = "RD";

        /// <summary>
        /// 'SD' Sample Data Block
        /// </summary>
        internal protected const string SD = "SD";

        /// <summary>
        /// 'MD' Metadata Block
        /// </summary>
        internal protected const string MD = "MD";

        internal protected const string SYNC_TYPE = "Sync type";

        #endregion

        /// <summary>
        /// Number of 8-byte links that follow the 24-byte header. It is set by readData or the
        /// creating constructor, and FHBLOCKV4.writeBlock loops over it when writing links.
        /// </summary>
        internal protected UInt64 mNoLinks;

        IMDFBlock mParent;
        Int64 mBlockSize;
        String mIdBlock;
        Object tagById;

        #region PUBLIC

        #region CTORS

        /// <summary>
        /// Leaves the header fields empty; derived reader constructors fill them by calling
        /// readData themselves.
        /// </summary>
        internal protected BLOCKBASEV4() { }

        /// <summary>
        /// Reads the header and links, but discards the link values, keeping only the header fields
        /// and the link count.
        /// </summary>
        internal protected BLOCKBASEV4(BinaryReader br)
        {
            Int64[] linkList;
            readData(br, out linkList);
        }

        /// <summary>
        /// Used when creating a block to write; structSize is stored as the length that writeBlock
        /// puts into the header.
        /// </summary>
        protected BLOCKBASEV4(String id, Int64 structSize, Int32 noLinks)
        {
            Id = id;
            BlockSize = structSize;
            mNoLinks = (UInt64)noLinks;
        }

        #endregion

        #region PROPERTIES

        [Browsable(false)]
        public IMDFBlock Parent
        {
            get { return mParent; }
            internal protected set { mParent = value; }
        }

        /// <summary>
        /// Detailed name of the specializied block type
        /// </summary>
        public virtual string Name
        {
            // Falls back to the two-letter id; the setter discards values, so only overriding
            // classes can store a name.
            get { return Id; }
            protected set { }
        }

        /// <summary>
        /// Length of binary block BLOCKBASEV4 in bytes
        /// </summary>
        [Browsable(false)]
        public Int64 BlockSize
        {
            get { return mBlockSize; }
            protected set { mBlockSize = value; }
        }

        /// <summary>
        /// Type of binary block BLOCKBASEV4
        /// </summary>
        [Browsable(false)]
        public String Id
        {
            get { return mIdBlock; }
            private set { mIdBlock = value; }
        }

        [Browsable(false)]
        public Object Tag
        {
            get { return tagById; }
            set { tagById = value; }
        }

        #endregion

        #endregion

        /// <summary>
        /// Reads the header and links from the current position. It leaves the reader on the first
        /// byte after the links, where derived classes read their own fields.
        /// </summary>
        protected void readData(BinaryReader br, out Int64[] linkList)
        {
            Byte buffer2 = br.ReadByte();
            Byte buffer = br.ReadByte();
            // Both bytes must equal 35; anything else means the reader is not at the start of a
            // block.
            if (buffer2 != MDFIDSIZE || buffer != MDFIDSIZE) throw new NotSupportedException("Block type '#' is illegal!");
            Id = System.Text.Encoding.ASCII.GetString(br.ReadBytes(2));
            br.ReadUInt32(); // immer 0
            BlockSize = br.ReadInt64();
            mNoLinks = br.ReadUInt64();
            // Checks the link count against the rest of the stream before allocating the array, so
            // a corrupt count cannot force a huge allocation. For example, with 100 bytes left at
            // most 100 / 8 = 12 links are accepted.
            Int64 remainingBytes = br.BaseStream.Length - br.BaseStream.Position;
            if (remainingBytes < 0 || mNoLinks > (UInt64)remainingBytes / sizeof(Int64))
                throw new EndOfStreamException("Link count of block '" + Id + "' exceeds the file size!");
            linkList = new Int64[mNoLinks];
            for (UInt64 i = 0; i < mNoLinks; i++)
            {
                linkList[i] = br.ReadInt64();
            }
        }

        /// <summary>
        /// Writes only the 24-byte header and returns its start address; the caller writes the
        /// links and body next. Id must be two ASCII characters, or every following field shifts.
        /// </summary>
        public virtual Int64 writeBlock(BinaryWriter bw, Boolean isLast = true)
        {
            Int64 blockStartAddr = bw.BaseStream.Position;
            bw.Write((Byte)MDFIDSIZE);
            bw.Write((Byte)MDFIDSIZE);
            bw.Write(System.Text.Encoding.ASCII.GetBytes(Id));
            bw.Write((UInt32)0);
            bw.Write(BlockSize);
            bw.Write(mNoLinks);
            return blockStartAddr;
        }

        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>
    /// Block whose body is one byte array after a header without links: TX or MD when created or
    /// read, and also GD or CM when written.
    /// </summary>
    public class RDSDBLOCKV4 : BLOCKBASEV4
    {
        byte[] mData;

        /// <summary>
        /// Loads the block at offSetAddr and then restores the reader's position, so a link can be
        /// resolved in the middle of reading another block. An address of 0 means there is no block
        /// and leaves Data null.
        /// </summary>
        internal RDSDBLOCKV4(BinaryReader br, Int64 offSetAddr)
        {
            if (offSetAddr == 0) return; // ans ASAM glaube ich nicht, aber sicher ist sicher...
            Int64 currPos = br.BaseStream.Position;
            br.BaseStream.Position = offSetAddr;
            Int64[] linkList;
            readData(br, out linkList);
            // The payload is the block length minus the 24-byte header; for example, BlockSize 40
            // gives 16 bytes. A length of 24 or less leaves Data null.
            Int32 size = (Int32)(BlockSize - 24);
            if (size > 0)
            {
                mData = new byte[size];
                br.Read(Data, 0, size);
            }
            br.BaseStream.Position = currPos;
        }

        /// <summary>
        /// Stores the text as UTF-8: true makes an MD block, false a TX block. The length counts
        /// the header, the bytes and one terminating zero, so "abc" gives 24 + 3 + 1 = 28.
        /// </summary>
        protected RDSDBLOCKV4(String text, bool asMDBlock) :
            base(asMDBlock ? "MD" : "TX", 24, 0)
        {
            this.mData = Encoding.UTF8.GetBytes(text);
            this.BlockSize += this.Data.Length + 1;
        }

        /// <summary>
        /// The flag has the opposite sense to the text constructor: true gives TX and false gives
        /// MD. The length is the header plus the data, with no terminator counted.
        /// </summary>
        internal RDSDBLOCKV4(Byte[] data, Boolean isTX)
            : base(isTX ? "TX" : "MD", 24 + data.Length, 0)
        {
            mData = data;
        }

        public byte[] Data { get { return mData; } }

        /// <summary>
        /// Writes the header and then the data. GD and TX get a zero terminator after the data, MD
        /// and CM do not, and any other id throws before any padding.
        /// </summary>
        public sealed override Int64 writeBlock(BinaryWriter bw, Boolean isLast = true)
        {
            Int64 blockStartAddr = base.writeBlock(bw, true);
            switch (Id)
            {
                case "GD":
                case "TX":
                    if (Data != null) bw.Write(Data);
                    bw.BaseStream.WriteByte(0); // terminating zero
                    break;
                case "MD":
                case "CM":
                    if (Data != null) bw.Write(Data);
                    break;
                default:
                    throw new NotSupportedException(Id);
            }
            // Pad to multiple of 8 bytes
            Int64 remainder = bw.BaseStream.Position % 8;
            // The position is advanced rather than zeros written. For example, at position 45 the
            // remainder is 5, so the position moves by 3 to 48. The BlockSize in the header does
            // not include this padding.
            bw.BaseStream.Position += (8 - remainder);
            return blockStartAddr;
        }
    }

    /// <summary>
    /// File history block: a creation timestamp with time zone offset, daylight saving offset and
    /// flags, plus a comment stored in a separate linked block.
    /// </summary>
    public sealed class FHBLOCKV4 : BLOCKBASEV4, IMDFComment
    {
        /// <summary>
        /// Address of the next history block, 0 for the last one; taken from link 0 on read and
        /// recomputed by writeBlock.
        /// </summary>
        internal Int64 mNextFHAddr;
        UInt64 mTimeStamp;
        readonly Int16 utcOffsetV4;
        readonly Int16 dstOffset;
        readonly TimeFlagsType daylightSaveTime;
        String mComment = String.Empty;

        #region CTORS

        /// <summary>
        /// Link 0 is the next history block and link 1 the comment; any further links are ignored.
        /// The 16 bytes after the links hold the timestamp, the two offsets, the flags byte and
        /// three reserved bytes.
        /// </summary>
        internal FHBLOCKV4(BinaryReader br)
        {
            Int64[] linkList;
            readData(br, out linkList);

            Int64 mdCommentAddr = 0;

            for (Int32 i = 0; i < linkList.Length; i++)
            {
                Int64 buffer = linkList[i];
                switch (i)
                {
                    case 0: mNextFHAddr = buffer; break;
                    case 1: mdCommentAddr = buffer; break;
                }
            }

            mTimeStamp = br.ReadUInt64();
            utcOffsetV4 = br.ReadInt16();
            dstOffset = br.ReadInt16();
            daylightSaveTime = (TimeFlagsType)br.ReadByte();
            br.ReadUInt16();
            br.ReadByte();
            mComment = new TXBLOCKV4(br, mdCommentAddr).Text;
        }

        /// <summary>
        /// Creates a history entry for writing with 2 links and a length of 56: 24 header bytes, 16
        /// bytes of links and 16 bytes of fields. The comment is an FHcomment serialized with the
        /// user name and the running tool's name and version.
        /// </summary>
        internal FHBLOCKV4
            (String userName, UInt64 initTimeStamp, Int16 utcOffset = 0,
            Int16 dstOffset = 0, TimeFlagsType flags = TimeFlagsType.LocalTime) :
            base("FH", 56, 2)
        {
            var Value = new FHcomment 
            {
                TX = "Precise creation time of the file",
                user_name = userName,
                tool_id = Extensions.AppName,
                tool_vendor = "bravelia.MDF",
                tool_version = Extensions.AppVersion?.ToString()
            };
            mComment = Value.serialize();
            mTimeStamp = initTimeStamp;
            utcOffsetV4 = utcOffset;
            this.dstOffset = dstOffset;
            daylightSaveTime = flags;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// The stored value is divided by 100 to get 100-nanosecond ticks, so it is read as
        /// nanoseconds since MDFHelper.Epoch. For example, 1,500,000,000 gives 15,000,000 ticks,
        /// which is 1.5 seconds after the epoch.
        /// </summary>
        public DateTime TimeStamp { get { return MDFHelper.Epoch.AddTicks((Int64)(mTimeStamp / 100)); } }

        [Category("Data")]
        public Int16 UTCOffset { get { return utcOffsetV4; } }

        [Category("Data")]
        public Int16 DstOffset { get { return dstOffset; } }

        [Category("Data")]
        public TimeFlagsType Flags { get { return daylightSaveTime; } }

        [Category("Data")]
        public String Comment { get { return mComment; } set { mComment = value; } }

        #endregion

        /// <summary>
        /// Writes in two passes. It skips BlockSize bytes and writes the comment block behind that
        /// gap, then jumps back to fill in the header, links and fields. For example, a block at 64
        /// with BlockSize 56 puts its comment at 120, and when it is not last its next link points
        /// at the end of that comment.
        /// </summary>
        public override Int64 writeBlock(BinaryWriter bw, Boolean isLast = true)
        {
            Int64 startPos = bw.BaseStream.Position;
            // overwrite old pos to fill in in in further process
            bw.BaseStream.Position += BlockSize;

            // write link to comment
            Int64 mdBlockStart = 0;
            // A null or empty comment writes no comment block and leaves the comment link at 0.
            if (!String.IsNullOrEmpty(Comment))
                mdBlockStart = new TXBLOCKV4(Comment, true).writeBlock(bw);

            Int64 tmpPos = bw.BaseStream.Position;
            // Further history blocks will be written at the current end, so that position becomes
            // the next link.
            mNextFHAddr = isLast ? 0 : tmpPos;

            // jump back to header
            bw.BaseStream.Position = startPos;
            base.writeBlock(bw, isLast);

            // Writes one link per counted link: the next block, the comment, and zeros for any
            // extra links.
            for (UInt64 i = 0; i < mNoLinks; i++)
            {
                if (i == 0) bw.Write(mNextFHAddr);
                else if (i == 1) bw.Write(mdBlockStart);
                else bw.Write((UInt64)0);
            }

            bw.Write(mTimeStamp);
            bw.Write(UTCOffset);
            bw.Write(dstOffset);
            bw.Write((Byte)Flags); // this is byte!
            // Three reserved bytes close the 16-byte field area, mirroring the read side.
            bw.Write((UInt16)0);
            bw.Write((Byte)0);
            // Leaves the writer after the comment block rather than after the header, so the next
            // block does not overwrite the comment.
            bw.BaseStream.Position = tmpPos;
            return startPos;
        }
    }

    /// <summary>
    /// Channel hierarchy block read as a tree. Each node holds a name, a comment, a hierarchy type
    /// and dependencies, and its children are read recursively from a linked chain.
    /// </summary>
    public sealed class CHBLOCKV4 : BLOCKBASEV4, IDependencyBlock
    {
        internal Int64 mNextCHAddr;

        /// <summary>
        /// Links after the first four; the dependencies are built from these in groups of three.
        /// </summary>
        List<Int64> mLinks = new List<Int64>();
        readonly HierarchyType mType;
        String mName = String.Empty;
        String mComment = String.Empty;
        readonly List<DependencyType> mDependencies = new List<DependencyType>();
        readonly List<CHBLOCKV4> mChildren = new List<CHBLOCKV4>();

        #region CTORS

        /// <summary>
        /// Links 0 to 3 are the next sibling, the first child, the name and the comment.
        /// </summary>
        internal CHBLOCKV4(BinaryReader br)
        {
            Int64[] linkList;
            readData(br, out linkList);

            Int64 firstChildAddr = 0;
            Int64 mdNameAddr = 0;
            Int64 mdCommentAddr = 0;

            for (Int32 i = 0; i < linkList.Length; i++)
            {
                Int64 buffer = linkList[i];
                switch (i)
                {
                    case 0: mNextCHAddr = buffer; break;
                    case 1: firstChildAddr = buffer; break;
                    case 2: mdNameAddr = buffer; break;
                    case 3: mdCommentAddr = buffer; break;
                    default: mLinks.Add(buffer); break;
                }
            }

            // The fields after the links are the dependency count, the hierarchy type byte and 3
            // reserved bytes.
            UInt32 depCount = br.ReadUInt32();
            mType = (HierarchyType)br.ReadByte();
            br.BaseStream.Position += 3;

            // Each dependency uses three consecutive extra links, and the loop stops at the count
            // or when the extra links run out. For example, a count of 2 with 6 extra links builds
            // dependencies from links 0 to 2 and 3 to 5.
            for (Int32 i = 0, j = 0; i < depCount && j < mLinks.Count; i++, j = j + 3)
            {
                Dependencies.Add(new DependencyType(mLinks[j], mLinks[j + 1], mLinks[j + 2]));
            }

            Name = new TXBLOCKV4(br, mdNameAddr).Text;
            Comment = new TXBLOCKV4(br, mdCommentAddr).Text;

            // jump to next element (will return to 0 if last elem)
            Int64 tmpPos = firstChildAddr;
            // Follows the sibling chain that starts at the first child. Each child reads its own
            // subtree in its constructor, so the whole hierarchy is loaded depth first.
            while (tmpPos > 0)
            {
                br.BaseStream.Position = tmpPos;
                CHBLOCKV4 child = new CHBLOCKV4(br);
                CHBlocks.Add(child);
                tmpPos = child.mNextCHAddr;
            }
        }

        #endregion

        #region PROPERTIES

        [Category("Data")]
        public override String Name { get { return mName; } protected set { mName = value; } }

        [Category("Data")]
        public String Comment { get { return mComment; } set { mComment = value; } }

        [Category("Data")]
        public HierarchyType HierarchyType { get { return mType; } }

        [Category("Data")]
        public List<DependencyType> Dependencies { get { return mDependencies; } }

        [Category("Data")]
        public List<CHBLOCKV4> CHBlocks { get { return mChildren; } }

        #endregion

        /// <summary>
        /// Receives a lookup of blocks by Int64 key. Dependencies that fail to connect are removed,
        /// walking backwards so RemoveAt does not shift entries still to be visited; each child
        /// then does the same.
        /// </summary>
        void IDependencyBlock.createDependencies(IDictionary<Int64, IMDFBlock> references)
        {
            for (Int32 i = Dependencies.Count - 1; i >= 0; i--)
            {
                if (!Dependencies[i].Connect(references))
                    Dependencies.RemoveAt(i);
            }
            foreach (CHBLOCKV4 chg in CHBlocks)
            {
                ((IDependencyBlock)chg).createDependencies(references);
            }
        }
    }

    /// <summary>
    /// Event block read from a file: type, sync, range, cause, flags, an index and sync base and
    /// factor, along with a name and a comment.
    /// </summary>
    public sealed class EVBLOCKV4 : BLOCKBASEV4, IMDFComment
    {
        /// <summary>
        /// Address of the next event, taken from link 0.
        /// </summary>
        internal Int64 nextEVAddr;

        List<Int64> mLinks = new List<Int64>();
        readonly EventType mType;
        readonly SyncType mSync;
        readonly RangeType mRange;
        readonly CauseType mCause;
        readonly EventFlags mFlags;
        readonly UInt16 scopeIndex;
        readonly Int64 syncBaseValue;
        readonly Double syncFactor;
        String mName = String.Empty;
        String mComment = String.Empty;

        /// <summary>
        /// Links 1 and 2 are skipped, link 3 is the name and link 4 the comment. Later links are
        /// kept only when they are non-zero.
        /// </summary>
        internal EVBLOCKV4(BinaryReader br)
        {
            Int64[] linkList;
            readData(br, out linkList);
            Int64 nameLink = 0;
            Int64 cmLink = 0;
            for (Int32 i = 0; i < linkList.Length; i++)
            {
                Int64 buffer = linkList[i];
                switch (i)
                {
                    case 0: nextEVAddr= buffer; break;
                    case 1: break;
                    case 2: break;
                    case 3: nameLink = buffer; break;
                    case 4: cmLink = buffer; break;
                    default: if (buffer > 0) mLinks.Add(buffer); break;
                }
            }

            // Read in order: five single bytes, 3 reserved bytes, a discarded 4-byte value and
            // 2-byte value, the 2-byte index, the Int64 sync base and the Double sync factor.
            mType = (EventType)br.ReadByte();
            mSync = (SyncType)br.ReadByte();
            mRange = (RangeType)br.ReadByte();
            mCause = (CauseType)br.ReadByte();
            mFlags = (EventFlags)br.ReadByte();
            br.BaseStream.Position += 3;
            br.ReadUInt32();
            br.ReadUInt16();
            scopeIndex = br.ReadUInt16();
            syncBaseValue = br.ReadInt64();
            syncFactor = br.ReadDouble();

            Name = new TXBLOCKV4(br, nameLink).Text;
            Comment = new TXBLOCKV4(br, cmLink).Text;
        }

        [Category("Data")]
        public EventType Type { get { return mType; } }
        [Category("Data"), DisplayName("Sync type")]
        public SyncType Sync { get { return mSync; } }
        [Category("Data"), DisplayName("Range type")]
        public RangeType Range { get { return mRange; } }
        [Category("Data"), DisplayName("Cause type")]
        public CauseType Cause { get { return mCause; } }
        [Category("Data")]
        public EventFlags Flags { get { return mFlags; } }
        /// <summary>
        /// Exposes the 2-byte value read into scopeIndex.
        /// </summary>
        [Category("Data"), ReadOnly(true)]
        public UInt16 CreatorIndex { get { return scopeIndex; } }
        [Category("Data"), ReadOnly(true)]
        public Int64 SyncBaseValue { get { return syncBaseValue; } }
        [Category("Data"), ReadOnly(true)]
        public Double SyncFactor { get { return syncFactor; } }
        [Category("Data")]
        public override String Name { get { return mName; } protected set { mName = value; } }
        [Category("Data")]
        public String Comment { get { return mComment; } set { mComment = value; } }
    }
}
