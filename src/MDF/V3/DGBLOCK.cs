/*
 * Models an MDF version 3 data group block, both when read from a file and when built for writing.
 * Reading parses the link fields, follows the channel group chain and an optional trigger block.
 * getRawData can then split a group holding several record IDs into one new group per ID, each
 * backed by a CGDataProvider. Writing reserves room for the block, places the trigger, channel
 * groups and raw data after it, then returns to fill in the links. Record bytes are served through
 * IDataContainer.readData, either from the file or from the provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    public sealed class DGBLOCK : BLOCKBASE, IDGBLOCK, IMDFComment
    {
        /// <summary>
        /// Start of the record data. writeBlock updates it only when a raw data handler is
        /// attached; otherwise the value read from the file, or zero, is written back.
        /// </summary>
        internal uint _DataOffset = 0;
        internal uint _NextDGBlock;
        uint _FirstCGBlock;
        uint _FirstTRBlock;
        string _Comment = string.Empty;
        /// <summary>
        /// Set only by the reading constructor; whether it is set decides where readData takes its
        /// bytes from.
        /// </summary>
        private BinaryReader _Reader = null;
        private CGDataProvider _RawData = null;

        readonly RecordIDType _RecordIDType;
        readonly List<ICGBLOCK> _CGBlocks = new List<ICGBLOCK>();
        readonly TRBLOCK _TrBlock = null;
        EventHandler<WriteRawDataEventArgs> OnWriteRawDataEvent;

        // Read
        internal DGBLOCK(IMDFBlock parent, BinaryReader reader,
                         IDictionary<long, IMDFBlock> dict, BYTEORDER_TYPE byteOrder)
        {
            Parent = parent;
            _Reader = reader;
            readData(reader);

            _NextDGBlock = reader.ReadUInt32();
            _FirstCGBlock = reader.ReadUInt32();
            _FirstTRBlock = reader.ReadUInt32();
            _DataOffset = reader.ReadUInt32();
            // Skips the stored channel group count, because the list is rebuilt from the chain
            // below; writeBlock writes the current count into this slot.
            reader.ReadUInt16();
            ushort idc = reader.ReadUInt16();

            switch (idc)
            {
                case 0:
                    _RecordIDType = RecordIDType.None;
                    break;
                case 1:
                    _RecordIDType = RecordIDType.Before8Bit;
                    break;
                case 2:
                    _RecordIDType = RecordIDType.BeforeAndAfter8Bit;
                    break;
            }

            uint offs = _FirstCGBlock;
            // The dictionary maps file offsets to blocks already parsed, so a chain that points
            // back to a known block stops instead of looping.
            while (offs > 0 && !dict.ContainsKey(offs))
            {
                reader.BaseStream.Position = offs;
                CGBLOCK block = new CGBLOCK(this, reader, dict, byteOrder);
                dict[offs] = block;
                CGBlocks.Add(block);
                offs = block.pointerToNextChannelGroup;
            }

            // Read TR-Block if exists
            if (_FirstTRBlock > 0)
            {
                reader.BaseStream.Position = _FirstTRBlock;
                _TrBlock = new TRBLOCK(reader);
            }
        }

        // Create
        public DGBLOCK()
            : base(BLOCK_ID.DG, 28)
        { }

        /// <summary>
        /// Builds a data group holding a single channel group from a provider. It keeps the
        /// parent's record ID type, re-points the channel group at this new block, and gives it a
        /// generated comment naming the record ID.
        /// </summary>
        private DGBLOCK(IDGBLOCK parent, CGDataProvider raw)
            : base(BLOCK_ID.DG, 28)
        {
            _RecordIDType = parent.RecordIDType;
            _RawData = raw;

            CGBlocks.Add(raw.CGBlock);
            ((CGBLOCK)raw.CGBlock).DGBlock = this;
            _Comment = string.Format(Resources.strMDFResortMsg, raw.CGBlock.RecordID);
        }

        [Category("Data")]
        public RecordIDType RecordIDType => _RecordIDType;

        [Browsable(false)]
        public List<ICGBLOCK> CGBlocks => _CGBlocks;

        [Category("Data.Link")]
        public TRBLOCK TRBlock => _TrBlock;

        [Category("Data")]
        public string Comment => _Comment;

        [Category("Data")]
        public override string Name => Resources.strDGBlocks;

        #region IDataContainer Members

        /// <summary>
        /// The Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
        /// calls cannot overwrite each other's combined delegate.
        /// </summary>
        public event EventHandler<WriteRawDataEventArgs> OnWriteRawData
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                OnWriteRawDataEvent = (EventHandler<WriteRawDataEventArgs>)Delegate.Combine(OnWriteRawDataEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                OnWriteRawDataEvent = (EventHandler<WriteRawDataEventArgs>)Delegate.Remove(OnWriteRawDataEvent, value);
            }
        }
        #endregion


        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long thisOffset = bw.BaseStream.Position;
            // Skips the space for this block's own fields, which are written last once the offsets
            // of the blocks placed after it are known.
            bw.BaseStream.Position += BlockSize;

            if (TRBlock != null)
                _FirstTRBlock = (uint)this.TRBlock.writeBlock(bw, true);

            // Write CGBlocks
            _FirstCGBlock = (uint)((CGBlocks.Count > 0) ? bw.BaseStream.Position : 0);
            // Channel groups follow the trigger block. isLast is true only for the final one,
            // matching how this method writes a zero next link when isLast is true.
            for (int i = 0; i < CGBlocks.Count; i++)
                ((IMDFBlock)CGBlocks[i]).writeBlock(bw,
                    i == CGBlocks.Count - 1);

            // Write raw data
            if (OnWriteRawDataEvent != null)
            {
                // Subscribers append the record data at the current position, which becomes the
                // data offset.
                _DataOffset = (uint)bw.BaseStream.Position;
                OnWriteRawDataEvent(this, new WriteRawDataEventArgs(this, bw));
            }

            // store position for next block (if any) and return to current position
            long currentPosition = bw.BaseStream.Position;
            // With isLast false, the next data group is expected to start exactly where this
            // group's data ends, so that position becomes the link.
            _NextDGBlock = isLast ? 0 : (uint)currentPosition;
            bw.BaseStream.Position = thisOffset;

            base.writeBlock(bw);
            bw.Write(_NextDGBlock);
            bw.Write(_FirstCGBlock);
            bw.Write(_FirstTRBlock);
            bw.Write(_DataOffset);
            bw.Write((ushort)CGBlocks.Count);

            ushort cidc = 0;
            switch (RecordIDType)
            {
                case RecordIDType.None:
                    cidc = 0;
                    break;
                case RecordIDType.Before8Bit:
                    cidc = 1;
                    break;
                case RecordIDType.BeforeAndAfter8Bit:
                    cidc = 2;
                    break;
            }
            bw.Write(cidc);
            bw.Write((uint)0);
            bw.BaseStream.Position = currentPosition;

            return thisOffset;
        }

        /// <summary>
        /// Reads buffer.Length bytes starting at offset. For a group read from a file the offset is
        /// relative to the data section; for a split group it is passed straight to the provider's
        /// reader.
        /// </summary>
        void IDataContainer.readData(long offset, byte[] buffer)
        {
            BinaryReader reader = null;
            if (_Reader != null)
            {
                reader = _Reader;
                reader.BaseStream.Position = _DataOffset + offset;
            }
            else
            {
                reader = _RawData.Reader.Reader;
                reader.BaseStream.Position = offset;
            }

            reader.Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns Bytelength of ID type, 0 if DGBlock does not contain data
        /// </summary>
        private int getIDByteSize()
        {
            // BeforeAndAfter8Bit still puts a one-byte ID before each record, so it counts as 1;
            // for the other types the enum's numeric value is used as the size.
            if (this.RecordIDType == RecordIDType.BeforeAndAfter8Bit)
                return 1;
            return (int)this.RecordIDType;
        }
        internal IEnumerable<DGBLOCK> getRawData()
        {
            List<DGBLOCK> ret = new List<DGBLOCK>();
            int recordIDSize = getIDByteSize();

            // If data contains no channels or stores no data
            if (CGBlocks.Count < 2 || recordIDSize == 0)
            {
                // With fewer than two channel groups, or no record IDs, there is nothing to
                // separate, so the group itself is the only result.
                ret.Add(this);
                return ret;
            }

            // 1. Get all channels
            Dictionary<ulong, CGDataProvider> dict = new Dictionary<ulong, CGDataProvider>();
            // EndOfStreamException derives from IOException, so reading past the end of the file
            // ends the scan quietly and keeps what was already collected.
            try
            {
                foreach (ICGBLOCK cg in CGBlocks)
                {
                    dict[cg.RecordID] = new CGDataProvider(cg);
                    // Counts are cleared here so that the records gathered below are counted
                    // again.
                    cg.RecordCount = 0; // reset
                }

                // 2. Read data
                _Reader.BaseStream.Position = _DataOffset;
                // Scanning runs up to the next data group's offset less one ID width. For the last
                // group, whose link is zero, it runs until one of the stops below or the end of
                // the stream.
                while ((_NextDGBlock == 0 ||
                        _NextDGBlock - recordIDSize > _Reader.BaseStream.Position))
                {
                    ulong recordID = 0;
                    long offset = _Reader.BaseStream.Position;
                    switch (recordIDSize)
                    {
                        case 1: recordID = _Reader.ReadByte(); break;
                        case 2: recordID = _Reader.ReadUInt16(); break;
                        case 4: recordID = _Reader.ReadUInt32(); break;
                        case 8: recordID = _Reader.ReadUInt64(); break;
                    }
                    if (dict.TryGetValue(recordID, out CGDataProvider raw))
                    {
                        // Rewinds to the record start so that Add reads from the ID onward.
                        _Reader.BaseStream.Position = offset;
                        if (!raw.Add(_Reader, raw.CGBlock.getRecordSize()))
                            break;
                    }
                    else
                    {
                        // An ID with no matching channel group ends the scan, since record
                        // boundaries can no longer be located.
                        break;
                    }
                }
            }
            catch (IOException) { }

            // Only providers that report IsFull become new groups; the others are left out, and if
            // none are full the returned list is empty.
            foreach (CGDataProvider r in dict.Values)
                if (r.IsFull())
                    ret.Add(new DGBLOCK(this, r));

            return ret;
        }

        void IDisposable.Dispose()
        {
            _RawData?.Dispose();
        }
    }
}
