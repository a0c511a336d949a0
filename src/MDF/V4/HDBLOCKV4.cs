/*
 * Models the header block of an MDF version 4 file, which links to the data groups, file history,
 * channel hierarchy, attachment and event chains and a comment. The reading constructor follows
 * each chain from its start link, registers groups, attachments and events in the shared offset
 * lookup, and replaces every data group with the groups CreateCGBlocks returns. A second
 * constructor builds a header for a new file from a timestamp and document properties. writeBlock
 * writes all children after a reserved header area at a fixed position, then back-fills the header
 * there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using bravelia.Helpers;
using bravelia.ASAP2.Properties;

namespace bravelia.MDF.V4
{
    /// <summary>
    /// HD – Header Block
    /// </summary>
    public sealed class HDBLOCKV4 : BLOCKBASEV4, IHDBLOCK
    {
        ulong time;
        readonly short timeZoneOffset;
        readonly short dstOffset;
        readonly TimeFlagsType timeFlags;
        readonly TimeQualityType timeQuality;
        readonly double startAngle = double.NaN;
        readonly double startDistance = double.NaN;
        readonly List<IDGBLOCK> dgBlocks = new();
        readonly List<FHBLOCKV4> fhBlocks = new();
        readonly List<CHBLOCKV4> chBlocks = new();
        readonly List<ATBLOCKV4> atBlocks = new();
        readonly List<EVBLOCKV4> evBlocks = new();
        string comment = string.Empty;

        /// <summary>
        /// Links 0 to 5 are data group, file history, channel hierarchy, attachment, event and
        /// comment; links not present stay 0.
        /// </summary>
        internal HDBLOCKV4(IIDBLOCK parent, BinaryReader br, IDictionary<long, IMDFBlock> mdfBlockLookUp)
        {
            Parent = parent;
            readData(br, out long[] links);

            long dgNext = 0, fhNext = 0, chNext = 0, atNext = 0, evNext = 0, comNext = 0;
            for (int i = 0; i < links.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        dgNext = links[i];
                        break;
                    case 1:
                        fhNext = links[i];
                        break;
                    case 2:
                        chNext = links[i];
                        break;
                    case 3:
                        atNext = links[i];
                        break;
                    case 4:
                        evNext = links[i];
                        break;
                    case 5:
                        comNext = links[i];
                        break;
                }
            }

            // Read data
            time = br.ReadUInt64();
            timeZoneOffset = br.ReadInt16();
            dstOffset = br.ReadInt16();
            timeFlags = (TimeFlagsType)br.ReadByte();
            timeQuality = (TimeQualityType)br.ReadByte();
            byte flags = br.ReadByte();
            br.ReadByte(); // reserved
            // Bit 0 marks a valid start angle and bit 1 a valid start distance; an unused double
            // is still read so the stream stays aligned, and its field keeps NaN.
            if ((flags & 1) > 0)
                startAngle = br.ReadDouble(); // start angle [rad]
            else
                br.ReadDouble();
            if ((flags & 2) > 0)
                startDistance = br.ReadDouble(); // start distance [m]
            else
                br.ReadDouble();

            // One visited set is shared by all chains, so an offset seen in any chain is not read
            // again in a later one.
            HashSet<long> visitedLinks = new();

            // DGBlocks
            long dgLink = dgNext;
            while (dgLink > 0 && visitedLinks.Add(dgLink))
            {
                br.BaseStream.Position = dgLink;
                DGBLOCKV4 dgBlock = new DGBLOCKV4(this, br, mdfBlockLookUp);
                mdfBlockLookUp[dgLink] = dgBlock;
                // A parsed group may be replaced by several groups from CreateCGBlocks, while the
                // chain continues from the parsed group's own next link.
                DGBlocks.AddRange(dgBlock.CreateCGBlocks());
                dgLink = dgBlock.nextDataBlock;
            }

            // FH-Blocks
            long fhLink = fhNext;
            while (fhLink > 0 && visitedLinks.Add(fhLink))
            {
                br.BaseStream.Position = fhLink;
                FHBLOCKV4 fhBlock = new FHBLOCKV4(br);
                FHBlocks.Add(fhBlock);
                fhLink = fhBlock.mNextFHAddr;
            }

            // CH-Blocks
            long chLink = chNext;
            while (chLink > 0 && visitedLinks.Add(chLink))
            {
                br.BaseStream.Position = chLink;
                CHBLOCKV4 chBlock = new CHBLOCKV4(br);
                CHBlocks.Add(chBlock);
                chLink = chBlock.mNextCHAddr;
            }

            // AT-Blocks
            long atLink = atNext;
            while (atLink > 0 && visitedLinks.Add(atLink))
            {
                br.BaseStream.Position = atLink;
                ATBLOCKV4 atBlock = new ATBLOCKV4(br);
                mdfBlockLookUp[atLink] = atBlock;
                ATBlocks.Add(atBlock);
                atLink = atBlock.nextATLink;
            }

            // EV-Blocks
            long evLink = evNext;
            while (evLink > 0 && visitedLinks.Add(evLink))
            {
                br.BaseStream.Position = evLink;
                EVBLOCKV4 evBlock = new EVBLOCKV4(br);
                mdfBlockLookUp[evLink] = evBlock;
                EVBlocks.Add(evBlock);
                evLink = evBlock.nextEVAddr;
            }

            // Comment handling
            Comment = new TXBLOCKV4(br, comNext).Text;
        }

        /// <summary>
        /// Builds a new header for writing. Its comment is an XML header comment carrying the
        /// author, department, project, subject and database version, and it starts with one file
        /// history entry.
        /// </summary>
        internal HDBLOCKV4(DateTime time, TimeQualityType timeQuality, string author, string department, string project, string subject, string mmdbVersion, string comment) : base(Resources.strHD, 0x68, 6)
        {
            // Time is kept as nanoseconds since the epoch: a tick is 100 ns, so one second,
            // 10,000,000 ticks, becomes 1,000,000,000.
            TimeSpan ts = time.Subtract(MDFHelper.Epoch);
            this.time = (ulong)ts.Ticks * 100; // nanoseconds
            // BaseUtcOffset excludes daylight saving, so UTC+1 gives 60 minutes whatever the date;
            // the DST offset stays 0.
            timeZoneOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            timeFlags = TimeFlagsType.LocalTime;
            this.timeQuality = timeQuality;

            HDcomment hdComment = new HDcomment() { TX = comment };
            EType[] docProps = new[]
            {
                new EType() { name = Resources.strAuthor, Text = author },
                new EType() { name = "department", Text = department },
                new EType() { name = Resources.strProject, Text = project },
                new EType() { name = Resources.strSubject, Text = subject },
                new EType() { name = Resources.strMmdb, Text = mmdbVersion }
            };
            hdComment.common_properties = new List<EBase>(docProps.Cast<EBase>());
            Comment = hdComment.serialize();

            // Created last so the history entry takes the time, offsets and flags set above.
            FHBlocks.Add(new FHBLOCKV4(author, this.time, UTCOffset, DstOffset, Flags));
        }

        [Category("Data")]
        public DateTime RecordingTime
        {
            // Divides nanoseconds by 100 to get ticks, so any part below one tick is dropped.
            get { return MDFHelper.Epoch.AddTicks((long)(time / 100)); }
        }

        [Category("Data")]
        public short UTCOffset
        {
            get { return timeZoneOffset; }
        }

        [Category("Data")]
        public short DstOffset
        {
            get { return dstOffset; }
        }

        [Category("Data")]
        public TimeFlagsType Flags
        {
            get { return timeFlags; }
        }

        [Category("Data")]
        [DisplayName("Time quality")]
        public TimeQualityType TimeQuality
        {
            get { return timeQuality; }
        }

        [Category("Data")]
        [DefaultValue(double.NaN)]
        public double StartAngle
        {
            get { return startAngle; }
        }

        [Category("Data")]
        [DefaultValue(double.NaN)]
        public double StartDistance
        {
            get { return startDistance; }
        }

        [Browsable(false)]
        public List<IDGBLOCK> DGBlocks
        { get { return dgBlocks; } }

        [Category("Data.Link")]
        public List<FHBLOCKV4> FHBlocks
        { get { return fhBlocks; } }

        [Category("Data.Link")]
        public List<CHBLOCKV4> CHBlocks
        { get { return chBlocks; } }

        [Category("Data.Link")]
        public List<ATBLOCKV4> ATBlocks
        { get { return atBlocks; } }

        [Category("Data.Link")]
        public List<EVBLOCKV4> EVBlocks
        { get { return evBlocks; } }

        [Category("Data")]
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public override string Name { get { return Resources.strHD; } }

        /// <summary>
        /// Writes comment, groups, history, hierarchy, attachments and events one after another
        /// from HEADER_POS plus BlockSize, noting each chain's start, then seeks back to HEADER_POS
        /// for the header; an empty chain gets link 0. The stream is left just after the header
        /// fields, so a caller writing more must seek first.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            bw.BaseStream.Position = MDFHelper.HEADER_POS + BlockSize;

            long dgNext = 0, fhNext = 0, chNext = 0, atNext = 0, evNext = 0, comNext = 0;
            // COMMENT
            if (!string.IsNullOrEmpty(Comment))
                comNext = new TXBLOCKV4(Comment, true).writeBlock(bw, true);

            // DG-BLOCK(S)
            if (DGBlocks.Count > 0)
                dgNext = bw.BaseStream.Position;
            // Only the final group gets isLast, so its next link is 0 and each other points to the
            // group written after it.
            for (int i = 0; i < DGBlocks.Count; i++)
                ((IMDFBlock)DGBlocks[i]).writeBlock(bw, i == (DGBlocks.Count - 1));

            // FH-BLOCK(S)
            if (FHBlocks.Count > 0)
                fhNext = bw.BaseStream.Position;
            for (int i = 0; i < FHBlocks.Count; i++)
                FHBlocks[i].writeBlock(bw, i == (FHBlocks.Count - 1));

            // CH-BLOCK(S)
            if (CHBlocks.Count > 0)
                chNext = bw.BaseStream.Position;
            for (int i = 0; i < CHBlocks.Count; i++)
                CHBlocks[i].writeBlock(bw, i == (CHBlocks.Count - 1));

            // AT-Blocks
            if (ATBlocks.Count > 0)
                atNext = bw.BaseStream.Position;
            for (int i = 0; i < ATBlocks.Count; i++)
                ATBlocks[i].writeBlock(bw, i == (ATBlocks.Count - 1));

            // EV-Blocks
            if (EVBlocks.Count > 0)
                evNext = bw.BaseStream.Position;
            for (int i = 0; i < EVBlocks.Count; i++)
                EVBlocks[i].writeBlock(bw, i == (EVBlocks.Count - 1));

            //return to HD - Block
            bw.BaseStream.Position = MDFHelper.HEADER_POS;
            base.writeBlock(bw, true);

            // Link order must match the reading constructor's index mapping.
            bw.Write(dgNext);
            bw.Write(fhNext);
            bw.Write(chNext);
            bw.Write(atNext);
            bw.Write(evNext);
            bw.Write(comNext);

            bw.Write(time);
            bw.Write(UTCOffset);
            bw.Write(DstOffset);
            bw.Write((byte)Flags);
            bw.Write((byte)TimeQuality);

            // Flag bits come from NaN checks: a NaN angle or distance clears its bit and is
            // written as 0.0.
            byte flags = 0;
            if (!double.IsNaN(StartAngle))
                flags |= 1;
            if (!double.IsNaN(StartDistance))
                flags |= 2;

            bw.Write(flags);
            bw.Write((byte)0); // reserved
            bw.Write(double.IsNaN(StartAngle) ? 0.0 : StartAngle);
            bw.Write(double.IsNaN(StartDistance) ? 0.0 : StartDistance);

            return MDFHelper.HEADER_POS;
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes every data group, including those split out by CreateCGBlocks; for DGBLOCKV4
        /// groups this releases the shared DataReader.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (IDGBLOCK db in DGBlocks)
                db.Dispose();
        }

        #endregion
    }
}
