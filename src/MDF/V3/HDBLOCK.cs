/*
 * Models the MDF version 3 header block, which sits at a fixed position and carries recording
 * metadata plus the link to the first data group. The reading constructor parses the fixed-size
 * text fields and reads the later fields only while the declared block size has room. It then
 * walks the data group chain, letting each group split itself by record ID, and finally loads the
 * comment and program text blocks. The creating constructor fills the same fields from a start
 * time and strings. writeBlock places the text blocks and data groups after the header space, then
 * goes back to write the header with their offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.ComponentModel;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    public sealed class HDBLOCK : BLOCKBASE, IHDBLOCK, IMDFComment
    {
        uint _FirstDGBlock;
        uint _Comment;
        uint _PrepSession;
        byte[] _Date;
        byte[] _Time;
        byte[] _Author;
        byte[] _Organization;
        byte[] _Project;
        byte[] _Subject;
        ulong _TimeStamp;          // in nanoseconds
        byte[] _TimerId;
        readonly short _UTC;
        readonly TimeQualityType _TimeQuality;
        /// <summary>
        /// Text of the comment and program-specific blocks; _Comment and _PrepSession above hold
        /// only their file offsets.
        /// </summary>
        string _CommentTags = string.Empty, _Misc = string.Empty;

        readonly List<IDGBLOCK> _DGBlocks = new List<IDGBLOCK>();

        // Read
        internal HDBLOCK(IIDBLOCK parent, BinaryReader reader,
                         IDictionary<long, IMDFBlock> dict, BYTEORDER_TYPE byteOrder)
        {
            Parent = parent;
            // Start of the block, used below to measure how many of its declared bytes have been
            // consumed.
            long curPos = reader.BaseStream.Position;
            readData(reader);

            _FirstDGBlock = reader.ReadUInt32();
            _Comment = reader.ReadUInt32();
            _PrepSession = reader.ReadUInt32();
            // Skips the stored data group count; the list is rebuilt from the chain, and
            // writeBlock writes the current count.
            reader.ReadUInt16();

            _Date = new byte[10];
            reader.Read(_Date, 0, _Date.Length);
            _Time = new byte[8];
            reader.Read(_Time, 0, _Time.Length);

            _Author = new byte[32];
            reader.Read(_Author, 0, _Author.Length);
            _Organization = new byte[32];
            reader.Read(_Organization, 0, _Organization.Length);
            _Project = new byte[32];
            reader.Read(_Project, 0, _Project.Length);
            _Subject = new byte[32];
            reader.Read(_Subject, 0, _Subject.Length);
            // A header can end right after the subject field, so each optional field is read only
            // while bytes remain within BlockSize. Fields not read keep their defaults: zero, or
            // null for _TimerId.
            if (reader.BaseStream.Position - curPos < BlockSize)
                _TimeStamp = reader.ReadUInt64();
            if (reader.BaseStream.Position - curPos < BlockSize)
                _UTC = reader.ReadInt16();
            if (reader.BaseStream.Position - curPos < BlockSize)
                _TimeQuality = (TimeQualityType)reader.ReadUInt16();
            if (reader.BaseStream.Position - curPos < BlockSize)
            {
                _TimerId = new byte[32];
                reader.Read(_TimerId, 0, _TimerId.Length);
            }

            uint offs = _FirstDGBlock;
            // Offsets already in the dictionary end the walk, so a group reached a second time is
            // not read again.
            while (offs > 0 && !dict.ContainsKey(offs))
            {
                reader.BaseStream.Position = offs;
                DGBLOCK block = new DGBLOCK(this, reader, dict, byteOrder);
                // The group is recorded under its own offset. AddRange below may add it as several
                // groups, one per record ID, so DGBlocks can be longer than the file's chain.
                dict[offs] = block;

                // Resort dg blocks if necessary
                DGBlocks.AddRange(block.getRawData());

                // The link of the group read from the file is followed, not those of any split
                // groups.
                offs = block._NextDGBlock;
            }

            // Read comment
            Comment = new TXBLOCK(reader, _Comment).Text;
            ProgramSpecificData = new TXBLOCK(reader, _PrepSession).Text;
        }

        // Create
        internal HDBLOCK(DateTime startTime, TimeQualityType timequalityType,
            string author, string organization, string project, string subject,
            string comment, string cmnttags = "")
            : base(BLOCK_ID.HD, 208)
        {
            _Date = Encoding.ASCII.GetBytes(startTime.ToString(Constants.DATEFORMAT));
            _Time = Encoding.ASCII.GetBytes(startTime.ToString(Constants.TIMEFORMAT));

            TimeSpan span = startTime.Subtract(MDFHelper.Epoch);
            // DateTime ticks are 100 ns, so multiplying by 100 gives nanoseconds; one second after
            // the epoch is 10,000,000 ticks, or 1,000,000,000 ns.
            _TimeStamp = (ulong)span.Ticks * 100;
            // BaseUtcOffset is the standard offset without daylight saving. It is rounded to whole
            // hours, and Math.Round sends exact halves to the even neighbour, so +5:30 gives 6 and
            // +4:30 gives 4.
            _UTC = Convert.ToInt16(Math.Round(TimeZoneInfo.Local.BaseUtcOffset.TotalHours));
            _TimeQuality = timequalityType;

            MDFHelper.getUTC8Bytes(out _Author, 32, author, true);
            MDFHelper.getUTC8Bytes(out _Organization, 32, organization, true);
            MDFHelper.getUTC8Bytes(out _Project, 32, project, true);
            MDFHelper.getUTC8Bytes(out _Subject, 32, subject, true);
            MDFHelper.getUTC8Bytes(out _TimerId, 32, Resources.strMDFRefTime, true);

            Comment = comment;
            ProgramSpecificData = cmnttags;
        }

        [Category("Data")]
        public DateTime RecordingTime
        {
            get
            {
                // A non-zero nanosecond timestamp wins. Otherwise the date and time strings are
                // parsed as local time, and if that fails TimeStamp is returned, which is then the
                // epoch itself.
                if (_TimeStamp > 0)
                    return TimeStamp;
                if (!DateTime.TryParseExact(Date + " " + Time, Constants.DATETIMEFORMAT,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dt))
                    return TimeStamp;
                return dt;
            }
        }

        [Category("Data"), ReadOnly(false)]
        public string Author
        {
            get { return MDFHelper.fromUTC8String(_Author); }
            // Setters re-encode the value into a 32-byte field through MDFHelper, the same width
            // the reading constructor uses.
            set { MDFHelper.getUTC8Bytes(out _Author, 32, value, true); }
        }

        [Category("Data"), ReadOnly(false)]
        public string Organization
        {
            get { return MDFHelper.fromUTC8String(_Organization); }
            set { MDFHelper.getUTC8Bytes(out _Organization, 32, value, true); }
        }

        [Category("Data"), ReadOnly(false)]
        public string Project
        {
            get { return MDFHelper.fromUTC8String(_Project); }
            set { MDFHelper.getUTC8Bytes(out _Project, 32, value, true); }
        }

        [Category("Data"), ReadOnly(false)]
        public string Subject
        {
            get { return MDFHelper.fromUTC8String(_Subject); }
            set { MDFHelper.getUTC8Bytes(out _Subject, 32, value, true); }
        }

        /// <summary>
        /// Dots in the stored date become colons, so the DATETIMEFORMAT used by RecordingTime has
        /// to expect colons there.
        /// </summary>
        [Browsable(false)]
        public string Date => MDFHelper.fromUTC8String(_Date).Replace(".", ":");

        [Browsable(false)]
        public string Time => MDFHelper.fromUTC8String(_Time);

        /// <summary>
        /// Integer division drops any part below 100 ns before the ticks are added to the epoch.
        /// </summary>
        [Browsable(false)]
        public DateTime TimeStamp => MDFHelper.Epoch.AddTicks((long)(_TimeStamp / 100));

        [Category("Data")]
        public short UTCOffset => _UTC;

        [Category("Data"), DisplayName("Time quality")]
        public TimeQualityType TimeQuality => _TimeQuality;

        [Category("Data")]
        public string TimerID => MDFHelper.fromUTC8String(_TimerId);

        [Category("Data")]
        public string Comment { get { return _CommentTags; } set { _CommentTags = value; } }

        [Category("Data")]
        public string ProgramSpecificData { get { return _Misc; } set { _Misc = value; } }

        [Browsable(false)]
        public List<IDGBLOCK> DGBlocks => _DGBlocks;

        [Browsable(false)]
        public override string Name
        {
            get
            {
                // An empty project falls back to the base class name.
                return !string.IsNullOrEmpty(Project) ?
                                        Project :
                                        base.Name;
            }
        }

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            // Leaves room for the header at its fixed position; the comment, program text and data
            // groups are placed right after it.
            bw.BaseStream.Position = MDFHelper.HEADER_POS + BlockSize;
            // Write comment
            if (!string.IsNullOrEmpty(Comment))
            {
                _Comment = (uint)bw.BaseStream.Position;
                new TXBLOCK(Comment).writeBlock(bw);
            }
            else
                _Comment = 0;

            // Write Program specific data
            if (!string.IsNullOrEmpty(ProgramSpecificData))
            {
                _PrepSession = (uint)bw.BaseStream.Position;
                new TXBLOCK(ProgramSpecificData).writeBlock(bw);
            }
            else
                _PrepSession = 0;

            // Write DG-Blocks
            _FirstDGBlock = (uint)((DGBlocks.Count > 0) ? bw.BaseStream.Position : 0);
            // The first data group starts right after the text blocks, or the link is zero when
            // there are none. Only the final group gets isLast true, so the chain ends there.
            for (int i = 0; i < DGBlocks.Count; i++)
                ((IMDFBlock)DGBlocks[i]).writeBlock(bw,
                    i == DGBlocks.Count - 1);

            // Write Header link
            bw.BaseStream.Position = MDFHelper.HEADER_POS;
            base.writeBlock(bw);
            bw.Write(_FirstDGBlock);
            bw.Write(_Comment);
            bw.Write(_PrepSession);
            bw.Write((ushort)DGBlocks.Count);
            bw.Write(_Date);
            bw.Write(_Time);
            bw.Write(_Author);
            bw.Write(_Organization);
            bw.Write(_Project);
            bw.Write(_Subject);
            // Like reading, the optional fields are written only while the declared block size has room.
            if (bw.BaseStream.Position - MDFHelper.HEADER_POS < BlockSize)
                bw.Write(_TimeStamp);
            if (bw.BaseStream.Position - MDFHelper.HEADER_POS < BlockSize)
                bw.Write(UTCOffset);
            if (bw.BaseStream.Position - MDFHelper.HEADER_POS < BlockSize)
                bw.Write((ushort)TimeQuality);
            if (bw.BaseStream.Position - MDFHelper.HEADER_POS < BlockSize)
                bw.Write(_TimerId);
            // The writer is left just after the header fields, not at the end of the data groups.
            return MDFHelper.HEADER_POS;
        }

        void IDisposable.Dispose()
        {
            // Disposes every data group in the list, including those produced by splitting.
            foreach (var dg in DGBlocks)
                dg.Dispose();
        }
    }
}
