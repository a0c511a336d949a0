/*
 * Reads and writes an MDF 4 channel group block together with the blocks it owns. The reading
 * constructor walks the linked chains of channel and sample-reduction blocks, registering each
 * channel in the shared offset map. The writing constructor builds an empty group attached to a
 * data group. writeBlock reserves room for its own header, writes all children after it, then
 * seeks back to fill in the header with their offsets. The record length it reports combines its
 * own sizes with the parent data group's record-id type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V4
{
    public sealed class CGBLOCKV4 : BLOCKBASEV4, ICGBLOCK, IMDFComment, IDisposable
    {
        internal long nextCGLink;
        private readonly ulong recordId;
        private uint recordSize;
        private ulong recordCount;
        private string acquisitionName = null;
        private string comment = null;
        private readonly ChannelGroupFlags flags;
        private readonly uint invalSize;
        private readonly char pathSeparator;
        private SIBLOCKV4 acquisitionSource = null;
        private readonly List<ICNBLOCK> cnBlocks = new List<ICNBLOCK>();
        private readonly List<ISRBLOCK> srBlocks = new List<ISRBLOCK>();

        /// <summary>
        /// Expects the stream at the block's start; metadataMap receives each channel keyed by its
        /// file offset so other blocks can resolve links to it.
        /// </summary>
        internal CGBLOCKV4(IDGBLOCK parent, BinaryReader br, IDictionary<long, IMDFBlock> metadataMap)
        {
            Parent = parent;
            readData(br, out long[] links);

            long txNameLink = 0, acqSourceLink = 0, firstSourceLink = 0, commentLink = 0, nextCNLink = 0;
            // Links are matched to their meaning by position; a block with fewer links leaves the
            // rest at 0, which the chain walks and the source check treat as absent.
            for (int n = 0; n < links.Length; n++)
            {
                long link = links[n];
                switch (n)
                {
                    case 0: nextCGLink = link; break;
                    case 1: nextCNLink = link; break;
                    case 2: txNameLink = link; break;
                    case 3: acqSourceLink = link; break;
                    case 4: firstSourceLink = link; break;
                    case 5: commentLink = link; break;
                }
            }
            recordId = br.ReadUInt64(); // record id
            RecordCount = br.ReadUInt64();
            flags = (ChannelGroupFlags)br.ReadUInt16();
            // The 16-bit value is taken as a single UTF-16 code unit.
            pathSeparator = Convert.ToChar(br.ReadUInt16());
            br.ReadUInt32(); //Reserved
            RecordSize = br.ReadUInt32();
            invalSize = br.ReadUInt32();

            // create CNBlocks
            long currentCNLink = nextCNLink;
            HashSet<long> visitedCNLinks = new HashSet<long>();
            // A link of 0 or below ends the chain, and the visited set stops the walk when a link
            // points back to a block already read, so a cyclic chain ends instead of looping
            // forever.
            while (currentCNLink > 0 && visitedCNLinks.Add(currentCNLink)) // list of CNBlocks
            {
                br.BaseStream.Position = currentCNLink;
                CNBLOCKV4 cnBlock = new CNBLOCKV4(this, br, metadataMap);
                metadataMap[currentCNLink] = cnBlock;
                CNBlocks.Add(cnBlock);
                currentCNLink = cnBlock.nextCNPos;
            }
            // Orders channels by their starting byte in the record: AddOffset 4 with BitOffset 3
            // and AddOffset 2 with BitOffset 17 both sort at byte 4, and their relative order is
            // then not fixed because List.Sort is unstable.
            CNBlocks.Sort((e, i) => (e.AddOffset + e.BitOffset / 8).CompareTo(i.AddOffset + i.BitOffset / 8));

            AcquisitionName = new TXBLOCKV4(br, txNameLink).Text;
            if (acqSourceLink > 0)
            {
                br.BaseStream.Position = acqSourceLink;
                AcquisitionSource = new SIBLOCKV4(br);
            }
            // create SRBlocks
            long currentSRLink = firstSourceLink;
            HashSet<long> visitedSRLinks = new HashSet<long>();
            while (currentSRLink > 0 && visitedSRLinks.Add(currentSRLink)) // list of SRBlocks
            {
                br.BaseStream.Position = currentSRLink;
                SRBLOCKV4 srBlock = new SRBLOCKV4(br);
                SRBlocks.Add(srBlock);
                currentSRLink = srBlock.nextDataBlock;
            }

            Comment = new TXBLOCKV4(br, commentLink).Text;
        }

        /// <summary>
        /// Builds an empty group for writing; record id, sizes, flags and separator stay at their
        /// defaults until set.
        /// </summary>
        public CGBLOCKV4(IDGBLOCK dgBlock, string comment = null)
            : base(MDFKeywordsV4.CG, (uint)Length.CGBlock, (int)LinksLength.CGBlock)
        {
            DGBlock = dgBlock;
            Comment = comment;
        }

        /// <summary>Unique identifier used for matching target configuration.</summary>
        [Category("Data")]
        [DisplayName("Record Id")]
        [ReadOnly(true)]
        public ulong RecordID => recordId;

        [Category("Data")]
        [DisplayName("Record size")]
        [ReadOnly(true)]
        public uint RecordSize { get => recordSize; set => recordSize = value; }

        [Category("Data")]
        [DisplayName("Record count")]
        [ReadOnly(true)]
        public ulong RecordCount { get => recordCount; set => recordCount = value; }

        [Browsable(false)]
        public override string Name => "acquisition_name";

        /// <summary>Acquisition name value (instead of TX block reference)</summary>
        [Category("Data")]
        public string AcquisitionName { get => acquisitionName; set => acquisitionName = value; }

        [Category("Data")]
        public string Comment { get => comment; set => comment = value; }

        [Category("Data")]
        public ChannelGroupFlags Flags => flags;

        [Category("Data")]
        public uint InvalSize => invalSize;

        [Category("Data")]
        public char PathSeparator => pathSeparator;

        [Category("Navigation")]
        public IDGBLOCK DGBlock { get => (IDGBLOCK)Parent; internal set => Parent = value; }

        /// <summary>Source information (only channel related data, B.1.4/B.2.2.1.5)?</summary>
        [Category("Data.Link")]
        public SIBLOCKV4 AcquisitionSource { get => acquisitionSource; set => acquisitionSource = value; }

        [Browsable(false)]
        public List<ICNBLOCK> CNBlocks => cnBlocks;

        /// <summary>List of sample reduction blocks</summary>
        [Category("Data.Link")]
        public List<ISRBLOCK> SRBlocks => srBlocks;

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long o = bw.BaseStream.Position;
            // Skips past the header so child blocks land right after it; the header is filled in
            // at the end once their offsets are known.
            bw.BaseStream.Position += BlockSize;

            long acqNameLink = 0;
            long acqSourceLink = 0;
            long firstSRLink = 0;
            long commentLink = 0;
            long firstCNLink = 0; // B.1.4

            // foreach channel
            firstCNLink = (CNBlocks.Count > 0) ? bw.BaseStream.Position : 0;
            // The first channel starts at the position taken just above, and each channel is told
            // whether it is last so it can end the chain.
            for ( int i = 0; i < CNBlocks.Count; i++) CNBlocks[i].writeBlock(bw, i == CNBlocks.Count - 1);
            //Source Information
            if (!string.IsNullOrEmpty(AcquisitionName)) acqNameLink = new TXBLOCKV4(AcquisitionName).writeBlock(bw);
            if (AcquisitionSource != null)
            {
                acqSourceLink = AcquisitionSource.writeBlock(bw);
            }

            // Sample reduction blocks B.2.2.1.6
            firstSRLink = (SRBlocks.Count > 0) ? bw.BaseStream.Position : 0;
            // Sample-reduction blocks follow the same pattern, written back to back from the
            // recorded first link.
            for (int i = 0; i < SRBlocks.Count; i++) SRBlocks[i].writeBlock(bw, i == SRBlocks.Count - 1);

            if (!string.IsNullOrEmpty(Comment)) commentLink = new TXBLOCKV4(Comment).writeBlock(bw);

            long end = bw.BaseStream.Position;
            // When more groups follow, the next group is expected to start exactly at this end
            // offset.
            nextCGLink = isLast ? 0 : end; // B.1.4
            bw.BaseStream.Position = o;
            // write block
            base.writeBlock(bw);
            bw.Write(nextCGLink);
            bw.Write(firstCNLink);
            bw.Write(acqNameLink);
            bw.Write(acqSourceLink);
            bw.Write(firstSRLink);
            bw.Write(commentLink);
            bw.Write(RecordID);
            bw.Write(RecordCount);
            bw.Write((ushort)Flags);
            bw.Write((ushort)PathSeparator);
            bw.Write((uint)0); //Reserved
            bw.Write(RecordSize);
            bw.Write(InvalSize);
            // Leaves the stream after all children so the caller continues writing there; the
            // returned value is the block's own offset.
            bw.BaseStream.Position = end;
            return o;
        }

        long ICGBLOCK.getRecordSize()
        {
            // Bytes per record: data bytes plus invalidation bytes plus the record id from the
            // data group. For RecordSize 10, InvalSize 1 and Before16Bit that is 10 + 1 + 2 = 13;
            // BeforeAndAfter8Bit counts one byte on each side, and any other id type adds nothing.
            uint recSize = RecordSize + InvalSize;
            switch (DGBlock.RecordIDType)
            {
                case RecordIDType.Before8Bit: recSize += 1; break;
                case RecordIDType.Before16Bit: recSize += 2; break;
                case RecordIDType.Before32Bit: recSize += 4; break;
                case RecordIDType.Before64Bit: recSize += 8; break;
                case RecordIDType.BeforeAndAfter8Bit: recSize += 2; break;
            }
            return recSize;
        }
        #region IDisposable Support

        public void Dispose()
        {
            // Sample-reduction blocks are released before channels, only items that implement
            // IDisposable are disposed, and both lists are emptied afterwards.
            foreach (ISRBLOCK block in SRBlocks) if (block is IDisposable) ((IDisposable)block).Dispose();
            SRBlocks.Clear();
            foreach (ICNBLOCK block in CNBlocks) if (block is IDisposable) ((IDisposable)block).Dispose();
            CNBlocks.Clear();
        }
        #endregion
    }
}
