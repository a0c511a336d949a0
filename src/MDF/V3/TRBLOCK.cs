using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Trigger Block (specified for version 3.x)
    /// </summary>
    public sealed class TRBLOCK : BLOCKBASE, IMDFComment
    {
        /// <summary>
        /// The structure for each trigger event
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class TriggerEvent
        {
            /// <summary>
            /// Times are in seconds; pre-time and post-time are relative to Time.
            /// </summary>
            private readonly double time;
            /// <summary>
            /// Trigger time is the start time of an event in s
            /// </summary>
            public double Time { get { return time; } }

            private readonly double preTime;
            /// <summary>
            /// Pre-time related to Trigger time
            /// </summary>
            public double PreTime { get { return preTime; } }

            private readonly double postTime;
            /// <summary>
            /// Post-time related to Trigger time
            /// </summary>
            public double PostTime { get { return postTime; } }

            public TriggerEvent(double time, double preTime, double postTime)
            {
                this.time = time;
                this.preTime = preTime;
                this.postTime = postTime;
            }
        }

        private readonly List<TriggerEvent> triggerEvents = new List<TriggerEvent>();

        /// <summary>
        /// List of trigger events for data group
        /// </summary>
        [Category("Data")]
        [ReadOnly(true)]
        public List<TriggerEvent> TriggerEvents { get { return triggerEvents; } }

        uint pointerToComment; // uint32_t [4=LINK] Link to TXBLOCK with comment for trigger (can be NULL)

        /// <summary>
        /// Trigger comment (text string without limitation in ASCII format with end-of-string character).
        /// </summary>
        [Category("Data")]
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        string comment;

        /// <summary>
        /// Reads the comment link and the event count, then three doubles per event, then the
        /// comment text.
        /// </summary>
        internal TRBLOCK(BinaryReader br)
        {
            readData(br); // Id & Size
            // uint32_t [4=BLOCK ID] Trigger block identification (always "TR")
            // uint16_t [2=BLOCKSIZE-4] Length of block in bytes
            pointerToComment = br.ReadUInt32(); // uint32_t [4=LINK] Link to TXBLOCK with comment for trigger (can be NULL)
            // The event count is 16 bit, so at most 65535 events are read.
            ushort cnt = br.ReadUInt16();
            for (int i = 0; i < cnt; ++i)
            {
                triggerEvents.Add(new TriggerEvent(
                    br.ReadDouble(), // double [8=REAL] Trigger time in s
                    br.ReadDouble(), // double [8=REAL] Pre-time in s
                    br.ReadDouble())); // double [8=REAL] Post-time in s
            }

            // Reading the comment last keeps the event data aligned, because the text block read
            // moves the stream.
            this.Comment = new TXBLOCK(br, this.pointerToComment).Text;
        }

        /// <summary>
        /// Each event adds 24 bytes, three 8-byte doubles. Example: 2 events add 48 bytes. The
        /// total is cast to ushort, so very large event counts overflow BlockSize.
        /// </summary>
        internal TRBLOCK(TriggerEvent[] triggerEvents)
            : base(Constants.ID_TR, Constants.tr_Size)
        {
            this.triggerEvents.AddRange(triggerEvents);
            this.BlockSize += (ushort)(this.TriggerEvents.Count * 3 * sizeof(double));
        }

        public override string Name { get { return Constants.TRName; } }

        /// <summary>
        /// Stores current position
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="isLast"></param>
        /// <returns></returns>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startPos = bw.BaseStream.Position;
            // Events are part of this block and lie in the reserved space; only the comment is
            // written after it.
            bw.BaseStream.Position += BlockSize;

            if (!string.IsNullOrEmpty(Comment))
                pointerToComment = (uint)new TXBLOCK(this.Comment).writeBlock(bw, true);
            else
                pointerToComment = 0;

            long lastPos = bw.BaseStream.Position;

            bw.BaseStream.Position = startPos; // jump back

            // A trigger block has no next-block link, so isLast is ignored and the base header is
            // always written with true.
            base.writeBlock(bw, true);

            bw.Write(pointerToComment);

            bw.Write((ushort)this.TriggerEvents.Count);
            foreach (TriggerEvent ev in TriggerEvents)
            {
                bw.Write(ev.Time);
                bw.Write(ev.PreTime);
                bw.Write(ev.PostTime);
            }

            bw.BaseStream.Position = lastPos; // restore last position

            return startPos;
        }
    }
}
