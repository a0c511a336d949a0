/*
 * Parses an MDF version 4 channel block from a BinaryReader, including the blocks it links to, and
 * writes it back with its dependent blocks. The reading constructor walks the link list, reads the
 * fixed data fields in layout order, then follows the links to a channel array, composed
 * sub-channels, name, unit, comment, source info, conversion and signal data. Composed
 * sub-channels are built recursively through the same constructor, guarded per thread by
 * compositionPath. setAttachments must run after reading, once the caller's address map holds
 * attachment blocks. writeBlock reserves the header, writes the linked blocks after it, then seeks
 * back to fill in their addresses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;

namespace bravelia.MDF.V4;

/// <summary>
/// CN channel block in MDF file.
/// </summary>
public sealed class CNBLOCKV4 : BLOCKBASEV4, ICNBLOCK, IMDFComment, IMDFBlock, IDisposable
{
    #region Fields

    #region Private
    // 1: link section
    internal long nextCNPos;
    /// <summary>
    /// Own unit text; the Unit getter falls back to the conversion's unit when this is null or
    /// empty.
    /// </summary>
    private string? unit;
    /// <summary>
    /// Reader that gathers the signal data blocks met while parsing; it is created on demand,
    /// shared by ref with the list blocks and released in Dispose.
    /// </summary>
    private DataReader? lastHL = null;
    private CNcomment? link_cn_md_comment;

    /// <summary>
    /// Links found after the eighth link position, kept only when positive; setAttachments later
    /// resolves them against an address map.
    /// </summary>
    private IList<long> cnOffsets = [];
    private string name = string.Empty;

    // 2: data section
    private readonly ushort bitOffset;
    private uint numerOfBits;
    private readonly ChannelType channelType;
    private readonly SyncType sync_Type;
    private readonly SignalType signalType;
    private readonly uint add_offset;
    private ChannelFlags flags;
    private readonly uint invalid_bit_pos;
    private readonly byte precision;
    private string comment = string.Empty;
    /// <summary>
    /// NaN marks a limit that was not read or set; writeBlock still writes NaN values as they are.
    /// </summary>
    private double minRaw = double.NaN;
    private double maxRaw = double.NaN;
    private double min = double.NaN;
    private double max = double.NaN;
    private double minEx = double.NaN;
    private double maxEx = double.NaN;

    // Link section
    private readonly ICGBLOCK parent_cg_block;
    private ICCBLOCK? ccBlock;
    private CABLOCKV4? caBlock;
    private readonly IList<ICNBLOCK> cnBlocks = [];
    private BLOCKBASEV4? sd_block;
    private readonly SIBLOCKV4? si_block;
    private IMDFBlock? link_md_comment;
    private IMDFBlock? link_display_name;
    private readonly List<ATBLOCKV4> attsV4 = [];
    private ulong bitmask_cache;

    // Composition addresses currently being read on this thread.
    [ThreadStatic]
    private static HashSet<long>? compositionPath;

    #endregion

    #endregion

    #region Constructors

    /// <summary>
    /// Builds a copy of ch for one element at index address: add_offset moves by address elements
    /// of NoOfBits bits, e.g. AddOffset 4, address 3, NoOfBits 16 gives 4 + 48 / 8 = 10. CGBlock
    /// and CCBlock are shared; the channel array, sub-channels, signal data, source info, own unit
    /// and attachments are not copied.
    /// </summary>
    internal CNBLOCKV4(CNBLOCKV4 ch, ulong address)
    {
        parent_cg_block = ch.CGBlock;
        CCBlock = ch.CCBlock;
        Name = string.Format("copy({0})_{1}", ch.Name, address);
        Comment = ch.Comment;
        bitOffset = ch.BitOffset;
        NoOfBits = ch.NoOfBits;
        channelType = ch.ChannelType;
        sync_Type = ch.SyncType;
        signalType = ch.SignalType;
        // The sum is computed in ulong and then truncated to uint.
        add_offset = (uint)(ch.AddOffset + (address * ch.NoOfBits / 8));
        Flags = ch.Flags;
        invalid_bit_pos = ch.InvalBitPos;
        precision = ch.Precision;
        MinRaw = ch.MinRaw;
        MaxRaw = ch.MaxRaw;
        Min = ch.Min;
        Max = ch.Max;
        MinEx = ch.MinEx;
        MaxEx = ch.MaxEx;
    }

    /// <summary>
    /// Reads a channel starting at br's current position; addresses maps file offsets to blocks
    /// already built and receives the composed sub-channels created here.
    /// </summary>
    internal CNBLOCKV4(ICGBLOCK cgBlock, BinaryReader br, IDictionary<long, IMDFBlock> addresses)
    {
        // Channel link list
        parent_cg_block = cgBlock;
        // readData fills links from the block header; the loop assigns them by position.
        readData(br, out long[]? links);

        long compositionAddress = 0;
        long name_address = 0;
        long sourceInfoAddress = 0;
        long conversionAddress = 0;
        long dataAddress = 0;
        long unit_address = 0;
        long commentTextAddress = 0;
        // With fewer than eight links the remaining addresses stay 0 and the matching blocks are
        // treated as absent.
        for (int i = 0; i < links.Length; i += 1)
        {
            var link = links[i];
            switch (i)
            {
                case 0: // next CN
                    nextCNPos = link;
                    break;
                case 1: // composition (CA or CN)
                    compositionAddress = link;
                    break;
                case 2: // TX name
                    name_address = link;
                    break;
                case 3: // SI source
                    sourceInfoAddress = link;
                    break;
                case 4: // CC conversion
                    conversionAddress = link;
                    break;
                case 5: // signal data
                    dataAddress = link;
                    break;
                case 6: // unit
                    unit_address = link;
                    break;
                case 7: // comment
                    commentTextAddress = link;
                    break;
                default:
                    // Zero links past the eighth are dropped, so cnOffsets holds only real
                    // addresses.
                    if (link > 0)
                    {
                        cnOffsets.Add(link);
                    }
                    break;
            }
        }

        // These reads follow the fixed byte order of the data section, so none of them may be
        // reordered or skipped.
        channelType = (ChannelType)br.ReadByte();
        sync_Type = (SyncType)br.ReadByte();
        signalType = (SignalType)br.ReadByte();
        bitOffset = br.ReadByte();
        add_offset = br.ReadUInt32();
        NoOfBits = br.ReadUInt32();
        Flags = (ChannelFlags)br.ReadUInt32();
        invalid_bit_pos = br.ReadUInt32();
        precision = br.ReadByte();
        _ = br.ReadByte(); // reserved
        // The attachment count is discarded; attachments come from cnOffsets in setAttachments.
        _ = br.ReadUInt16(); // number of attachments

        // When the flag is clear the two doubles are skipped rather than read, which keeps the
        // next pair aligned and leaves the values NaN.
        if ((Flags & ChannelFlags.ValueRangeValid) > 0)
        {
            MinRaw = br.ReadDouble();
            MaxRaw = br.ReadDouble();
        }
        else
        {
            br.BaseStream.Position += 2 * 8; // reserved (2 * 8 bytes)
        }
        if ((Flags & ChannelFlags.LimitRangeValid) > 0)
        {
            Min = br.ReadDouble();
            Max = br.ReadDouble();
        }
        else
        {
            br.BaseStream.Position += 2 * 8; // reserved (2 * 8 bytes)
        }
        if ((Flags & ChannelFlags.ExtendedLimitRangeValid) > 0)
        {
            MinEx = br.ReadDouble();
            MaxEx = br.ReadDouble();
        }
        else
        {
            br.BaseStream.Position += 2 * 8; // reserved (2 * 8 bytes)
        }

        // The composition link can point to either a CA block or a CN block; only the header is
        // read first to tell them apart.
        if (compositionAddress > 0)
        {
            br.BaseStream.Position = compositionAddress;
            var block = new BLOCKBASEV4(br);
            switch (block.Id)
            {
                case MDF4.Ch.CA: // CA
                    // The stream is rewound because the header read has moved past the block
                    // start.
                    br.BaseStream.Position = compositionAddress;
                    caBlock = new CABLOCKV4(br);
                    break;
                case MDF4.CN.Id: // composed channels
                    // The per-thread set holds composition addresses on the current recursive
                    // path; meeting one again means the chain loops back, so no sub-channels are
                    // built for it.
                    var path = compositionPath ??= new HashSet<long>();
                    if (!path.Add(compositionAddress))
                    {
                        break;
                    }
                    try
                    {
                        br.BaseStream.Position = compositionAddress;
                        var subChannels = new List<ICNBLOCK>();
                        var visited = new HashSet<long>();
                        // Follows the next links of the sub-channel chain; visited stops the loop
                        // if a next link repeats an address already read.
                        long nextAddress = compositionAddress;
                        while (nextAddress > 0 && visited.Add(nextAddress))
                        {
                            br.BaseStream.Position = nextAddress;
                            var channel = new CNBLOCKV4(cgBlock, br, addresses);
                            // Each sub-channel is registered under its address so later lookups in
                            // the same map find this instance.
                            addresses[nextAddress] = channel;
                            subChannels.Add(channel);
                            nextAddress = channel.nextCNPos;
                        }
                        // Orders sub-channels by their starting byte, AddOffset plus whole bytes
                        // of BitOffset: (AddOffset 2, BitOffset 9) sorts at 3. List.Sort is not
                        // stable, so ties keep no set order.
                        subChannels.Sort((x, y) => (x.AddOffset + (x.BitOffset / 8)).CompareTo(y.AddOffset + y.BitOffset / 8));
                        cnBlocks = subChannels;
                    }
                    finally
                    {
                        // Removing the address after the subtree is done lets a sibling channel
                        // reach the same composition without it being taken for a loop.
                        path.Remove(compositionAddress);
                    }
                    break;
                default:
                    break;
            }
        }

        // Channel section
        Name = new TXBLOCKV4(br, name_address).Text;
        unit = new TXBLOCKV4(br, unit_address).Text;
        Comment = new TXBLOCKV4(br, commentTextAddress).Text;
        // A non-empty comment is parsed; if create returns null the raw text is kept as TX, so
        // Description still shows it. An empty comment leaves this null, making Description empty
        // and Rate 0.
        link_cn_md_comment = !string.IsNullOrEmpty(Comment) ?
            CNcomment.create(Comment) ?? new CNcomment() { TX = Comment } : null;

        // Channel source info section
        if (sourceInfoAddress > 0)
        {
            br.BaseStream.Position = sourceInfoAddress;
            si_block = new SIBLOCKV4(br);
        }

        // Channel conversion
        if (conversionAddress > 0)
        {
            br.BaseStream.Position = conversionAddress;
            CCBlock = new CCBLOCKV4(br);
            // Conversion limits only fill channel limits that are still NaN after the data
            // section; limits read from the channel take precedence.
            if (double.IsNaN(Min) && !double.IsNaN(CCBlock.Min))
            {
                Min = CCBlock.Min;
            }
            if (double.IsNaN(Max) && !double.IsNaN(CCBlock.Max))
            {
                Max = CCBlock.Max;
            }
        }

        // Data link
        if (dataAddress > 0)
        {
            // Signal data already built for this address is reused instead of parsed again; the
            // entry must be a BLOCKBASEV4 or the cast throws InvalidCastException.
            if (addresses.TryGetValue(dataAddress, out IMDFBlock? tmp))
            {
                sd_block = (BLOCKBASEV4)tmp;
            }
            else
            {
                br.BaseStream.Position = dataAddress;
                // The header is read to learn the block type, then the stream is rewound so the
                // chosen block parses from its start.
                var sdBlock = new BLOCKBASEV4(br);
                br.BaseStream.Position = dataAddress;
                switch (sdBlock.Id)
                {
                    case MDF4.CN.DataTable: // data block
                        sd_block = new ATBLOCKV4(br);
                        break;
                    // DATALIST
                    case MDF4.CN.DataList:
                        // Passing lastHL by ref lets the list block create or extend the shared
                        // reader.
                        sd_block = new HLBLOCKV4(br, ref lastHL);
                        break;
                    // DATA
                    case MDF4.CN.Data:
                        sd_block = new DLBLOCKV4(br, ref lastHL);
                        break;
                    // compressed data block
                    case MDF4.CN.DataZipped:
                        // The zipped block returns its bytes in d, which are handed to the shared
                        // reader, created first if no earlier block made one.
                        sd_block = new DZBLOCKV4(br, out byte[]? d);
                        lastHL ??= new DataReader();
                        lastHL.Add((DZBLOCKV4)sd_block, d);
                        break;
                    default:
                        break;
                }
            }
        }

    }

    /// <summary>
    /// Builds a channel in memory for writing, with no stream behind it.
    /// </summary>
    internal CNBLOCKV4(SignalType signalType, ChannelType chType, string name, string desc,
        uint byteOffset, uint bitOffset, uint bitCount,
        ICCBLOCK? ccBlock = null, SyncType syncType = SyncType.None,
        ChannelFlags channel_flags = ChannelFlags.None, uint invalBitPos = 0, byte precision = 0) :
        base(MDF4.CN.Id, MDF4.CN.SizeFixedLinks, MDF4.CN.MinLinks)
    {
        this.signalType = signalType;
        channelType = chType;
        Name = name;
        // A null desc becomes empty text; Comment is serialized from the same CNcomment so Comment
        // and Description agree.
        link_cn_md_comment = new CNcomment() { TX = desc ?? string.Empty };
        Comment = link_cn_md_comment.serialize();
        sync_Type = syncType;
        NoOfBits = bitCount;
        // byteOffset is the start of the channel's bytes in bits and bitOffset the shift of its
        // bit mask; their sum splits into byte and bit: 16 and 10 give byte 3, bit 2.
        add_offset = (bitOffset + byteOffset) / 8;
        this.bitOffset = (byte)((bitOffset + byteOffset) % 8);
        Flags = channel_flags;
        invalid_bit_pos = invalBitPos;
        this.precision = precision;
        CCBlock = ccBlock;
    }

    #endregion

    #region Properties

    // Data

    /// <summary>
    /// Signal unit.
    /// </summary>
    [Category("Data")]
    public string? Unit
    {
        get
        {
            // An empty string set through the setter also falls back to the conversion unit.
            if (!string.IsNullOrEmpty(unit))
            {
                return unit;
            }
            return CCBlock?.Unit;
        }
        set => unit = value;
    }
    /// <summary>
    /// Channel name.
    /// </summary>
    [Category("Data")]
    public override string Name { protected set => name = value; get => name; }

    /// <summary>
    /// Channel extended description.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public string Description => link_cn_md_comment?.TX ?? string.Empty;

    /// <summary>
    /// Master channel rate for sorted signals in [s].
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public double Rate => link_cn_md_comment?.raster?.value ?? 0.0;

    /// <summary>
    /// Channel comment.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public string Comment { get => comment; set => comment = value; }

    /// <summary>
    /// Bit offset for bit value channels.
    /// </summary>
    [Category("Data")]
    [DisplayName("Bit offset")]
    public ushort BitOffset => bitOffset;

    /// <summary>
    /// Specifies number of bits used for storing this channel contiguously in a record.
    /// </summary>
    [Category("Data")]
    [DisplayName("Number of Bits")]
    [ReadOnly(true)]
    public uint NoOfBits
    {
        get => numerOfBits;
        set => numerOfBits = value;
    }

    /// <summary>
    /// Channel type (see <see cref="ChannelType">ChannelType</see> for description).
    /// </summary>
    [Category("Data")]
    [DisplayName("Type")]
    public ChannelType ChannelType => channelType;

    /// <summary>
    /// Channel synchronization info (see <see cref="SyncType">SyncType</see> for description).
    /// </summary>
    [Category("Data")]
    [DisplayName("Sync type")]
    public SyncType SyncType => sync_Type;

    /// <summary>
    /// Signal type (see <see cref="SignalType">SignalType</see> for description).
    /// </summary>
    [Category("Data")]
    [DisplayName("Signal type")]
    public SignalType SignalType => signalType;

    /// <summary>
    /// Additional offset in bytes for this channel.
    /// </summary>
    [Category("Data")]
    [DisplayName("Additional byte offset")]
    public uint AddOffset => add_offset;

    /// <summary>
    /// Bit field describing specific properties of this channel (see <see cref="ChannelFlags">ChannelFlags</see> for details).
    /// </summary>
    [Category("Data")]
    public ChannelFlags Flags { get => flags; private set => flags = value; }

    /// <summary>
    /// Position of the invalidation bit.
    /// </summary>
    [Category("Data")]
    public uint InvalBitPos => invalid_bit_pos;

    /// <summary>
    /// Number of decimal places used for float values.
    /// </summary>
    [Category("Data")]
    public byte Precision => precision;

    /// <summary>
    /// Channel physical value range minimum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double MinRaw { get => minRaw; set => minRaw = value; }

    /// <summary>
    /// Channel physical value range maximum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double MaxRaw { get => maxRaw; set => maxRaw = value; }

    /// <summary>
    /// Channel limit range minimum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double Min { get => min; set => min = value; }

    /// <summary>
    /// Channel limit range maximum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double Max { get => max; set => max = value; }

    /// <summary>
    /// Channel extended limit range minimum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double MinEx { get => minEx; set => minEx = value; }

    /// <summary>
    /// Channel extended limit range maximum.
    /// </summary>
    [Category("Data.Limit"), DefaultValue(double.NaN)]
    [ReadOnly(true)]
    public double MaxEx { get => maxEx; set => maxEx = value; }

    // Navigation

    /// <summary>
    /// Link to channel group definition of this channel.
    /// </summary>
    [Category("Navigation")]
    public ICGBLOCK CGBlock => parent_cg_block;

    // Links

    /// <summary>
    /// Channel conversion.
    /// </summary>
    [Category("Data.Link")]
    public ICCBLOCK? CCBlock { get => ccBlock; set => ccBlock = value; }
    /// <summary>
    /// Channel array block.
    /// </summary>
    [Category("Data.Link")]
    public CABLOCKV4? CABlock { get => caBlock; set => caBlock = value; }
    /// <summary>
    /// Composed sub-channels.
    /// </summary>
    [Category("Data.Link")]
    public IList<ICNBLOCK> CNBlocks => cnBlocks;
    /// <summary>
    /// Channel signal data block.
    /// </summary>
    [Category("Data.Link")]
    public BLOCKBASEV4? SDBlock { get => sd_block; set => sd_block = value; }
    /// <summary>
    /// Channel source information.
    /// </summary>
    [Category("Data.Link")]
    public SIBLOCKV4? SIBlock => si_block;
    /// <summary>
    /// Display name for this channel.
    /// </summary>
    [Category("Data.Link")]
    public IMDFBlock? CEBlock { get => link_display_name; set => link_display_name = value; }
    /// <summary>
    /// MD comment link.
    /// </summary>
    [Category("Data.Link")]
    public IMDFBlock? CDBlock { get => link_md_comment; set => link_md_comment = value; }

    // Attachments

    /// <summary>
    /// Attachment references.
    /// </summary>
    [Category("Data.Link")]
    public List<ATBLOCKV4> Attachments => attsV4;

    [Browsable(false)]
    public ulong BitmaskCache { get => bitmask_cache; set => bitmask_cache = value; }

    #endregion

    #region Methods

    /// <summary>
    /// Writes the block at the current position and returns that position. Space for the header is
    /// skipped first, the linked blocks are written after it so their addresses are known, and then
    /// the stream seeks back to fill in the header.
    /// </summary>
    public override long writeBlock(BinaryWriter bw, bool isLast = true)
    {
        long currentPos = bw.BaseStream.Position;
        bw.BaseStream.Position += BlockSize;

        // write channel 
        long compositionPos = 0;
        long namePos = 0;
        long sourcePos = 0;
        long ccPos = 0;
        long dataPos = 0;
        long unitPos = 0;
        long commentPos = 0;
        if (CABlock != null)
        {
            // A channel array wins over sub-channels; with both present only the array is written.
            compositionPos = CABlock.writeBlock(bw);
        }
        else if (CNBlocks?.Count > 0)
        {
            // The first sub-channel starts where the stream is now, so this is the composition
            // address; each sub-channel's own next link points past its dependent blocks, which is
            // where the next sibling begins.
            compositionPos = bw.BaseStream.Position;
            for (int ch = 0; ch < CNBlocks.Count; ch++)
            {
                var cn = (IMDFBlock)CNBlocks[ch];
                // Only the last sub-channel is told it is last, so only it gets a zero next link.
                cn.writeBlock(bw, ch == CNBlocks.Count - 1);
            }
        }

        if (SDBlock != null)
            dataPos = SDBlock.writeBlock(bw);
        if (SIBlock != null)
            sourcePos = SIBlock.writeBlock(bw);
        if (CCBlock != null)
            ccPos = ((IMDFBlock)CCBlock).writeBlock(bw);
        if (!string.IsNullOrEmpty(Name))
            namePos = new TXBLOCKV4(Name, false).writeBlock(bw);
        if (!string.IsNullOrEmpty(Unit))
            unitPos = new TXBLOCKV4(Unit, false).writeBlock(bw);
        if (!string.IsNullOrEmpty(Comment))
            commentPos = new TXBLOCKV4(Comment, true).writeBlock(bw);

        // fix link positions
        long ppos = bw.BaseStream.Position;
        // The last channel links to no next channel.
        nextCNPos = isLast ? 0 : ppos;
        // Seeks back to the reserved space; base.writeBlock writes the common header before the
        // links.
        bw.BaseStream.Position = currentPos;
        base.writeBlock(bw);
        // The first eight link slots receive the positions gathered above; any further slots are
        // written as zero.
        for (ulong i = 0; i < mNoLinks; i++)
        {
            switch (i)
            {
                case 0:
                    bw.Write(nextCNPos);
                    break;
                case 1:
                    bw.Write(compositionPos);
                    break;
                case 2:
                    bw.Write(namePos);
                    break;
                case 3:
                    bw.Write(sourcePos);
                    break;
                case 4:
                    bw.Write(ccPos);
                    break;
                case 5:
                    bw.Write(dataPos);
                    break;
                case 6:
                    bw.Write(unitPos);
                    break;
                case 7:
                    bw.Write(commentPos);
                    break;
                default:
                    bw.Write((ulong)0);
                    break;
            }
        }

        // write rest fields
        bw.Write((byte)ChannelType);
        bw.Write((byte)SyncType);
        bw.Write((byte)SignalType);
        bw.Write((byte)BitOffset);
        bw.Write(AddOffset);
        bw.Write(NoOfBits);

        // Writing changes the channel itself: a conversion with both limits replaces Min and Max,
        // and the limit flag stays set on Flags after the call.
        if (CCBlock != null && !double.IsNaN(CCBlock.Min) && !double.IsNaN(CCBlock.Max))
        {
            // Limits from a conversion that has both overwrite the channel's own before writing,
            // and the limit flag is set when both are numbers.
            Min = CCBlock.Min;
            Max = CCBlock.Max;
        }
        if (!double.IsNaN(Min) && !double.IsNaN(Max))
            Flags |= ChannelFlags.LimitRangeValid;

        bw.Write((uint)Flags);
        bw.Write(InvalBitPos);
        bw.Write(Precision);
        bw.Write((byte)0x0); // reserved
        // The count written is the number of resolved attachments in Attachments.
        bw.Write((ushort)Attachments.Count);
        bw.Write(MinRaw);
        bw.Write(MaxRaw);
        bw.Write(Min);
        bw.Write(Max);
        bw.Write(MinEx);
        bw.Write(MaxEx);

        // Returning to the end position lets the next block be appended after everything this call
        // wrote.
        bw.BaseStream.Position = ppos; // back to end
        return currentPos;
    }

    /// <summary>
    /// Adds each stored extra link that maps to an ATBLOCKV4 in attachmentsAndChannels; links
    /// missing from the map or mapping to other block types are skipped. Calling it again appends
    /// the same attachments again. It always returns true.
    /// </summary>
    internal bool setAttachments(IDictionary<long, IMDFBlock> attachmentsAndChannels)
    {
        foreach (var link in cnOffsets)
        {
            if (attachmentsAndChannels.TryGetValue(link, out IMDFBlock? val))
            {
                if (val is ATBLOCKV4 att)
                {
                    Attachments.Add(att);
                }
            }
        }
        return true;
    }

    #endregion

    #region ICNBLock Members

    void IDisposable.Dispose()
    {
        // Setting lastHL to null makes a second Dispose do nothing.
        lastHL?.Dispose();
        lastHL = null;
    }

    /// <summary>
    /// Gives the byte position of a record in the group's data: recordIndex times the record size,
    /// plus the record ID type converted to int, e.g. index 2, size 10 and a value of 1 give 21.
    /// </summary>
    long ICNBLOCK.getReadPosition(long recordIndex)
    {
        long recordSize = CGBlock.getRecordSize();
        long pos0 = recordIndex * recordSize + (int)CGBlock.DGBlock.RecordIDType;
        return pos0;
    }

    #endregion
}
