/*
 * Holds one sample-reduction block of an MDF 4 channel group: reading takes its sample count,
 * interval length and flags, while writing lets subscribed handlers stream the reduced data
 * directly after the header. The second link read is discarded. When written, the next link chains
 * the block to a following sample-reduction block written right after it.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V4
{
    public sealed class SRBLOCKV4 : DataContainerV4, ISRBLOCK
    {
        private EventHandler<WriteRawDataEventArgs> onWriteRawData;
        private readonly ulong nrOfRedSamples;
        private readonly double lenOfTimeInt;
        private readonly SRFlags flags;

        internal SRBLOCKV4(BinaryReader br)
        {
            readDataContainer(br, out long[] links, 1);
            _ = links[1]; // RateAdjLink not supported

            nrOfRedSamples = br.ReadUInt64();
            lenOfTimeInt = br.ReadDouble();
            flags = (SRFlags)br.ReadByte();
        }

        /// <summary>Event: StreamWriter, Params: (SRBLOCKV4, BinaryWriter)</summary>
        public event EventHandler<WriteRawDataEventArgs> OnWriteRawData
        {
            add
            {
                // Lock-free subscribe: builds a combined delegate from the value last read and
                // swaps it in only if the field still holds that value; if another thread changed
                // it meanwhile, the loop retries with the newer value.
                EventHandler<WriteRawDataEventArgs> i, j = onWriteRawData;
                do
                {
                    i = j;
                    EventHandler<WriteRawDataEventArgs> k = (EventHandler<WriteRawDataEventArgs>)Delegate.Combine(i, value);
                    j = System.Threading.Interlocked.CompareExchange(ref onWriteRawData, k, i);
                } while (j != i);
            }
            remove
            {
                // Same retry loop for removal, so concurrent add and remove calls do not lose each
                // other's changes.
                EventHandler<WriteRawDataEventArgs> i, j = onWriteRawData;
                do
                {
                    i = j;
                    EventHandler<WriteRawDataEventArgs> k = (EventHandler<WriteRawDataEventArgs>)Delegate.Remove(i, value);
                    j = System.Threading.Interlocked.CompareExchange(ref onWriteRawData, k, i);
                } while (j != i);
            }
        }

        [Category("Data")]
        [DisplayName("Number of reduced samples")]
        public ulong NrOfRedSamples { get => nrOfRedSamples; }

        [Category("Data")]
        [DisplayName("Length of time interval[s]")]
        public double LenOfTimeInt { get => lenOfTimeInt; }

        [Category("Data")]
        public SRFlags Flags { get => flags; }

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long o = bw.BaseStream.Position;
            bw.BaseStream.Position += BlockSize;

            long dataLink = 0;
            // The data link points just past the header only when a handler exists to write there;
            // with no subscribers it stays 0 and no data follows.
            if (onWriteRawData != null)
            {
                dataLink = bw.BaseStream.Position;
                onWriteRawData?.Invoke(this, new WriteRawDataEventArgs(this, bw));
            }
            long end = bw.BaseStream.Position;

            // The next-SR link is set to the end of this block's data, or to 0 for the last block
            // in the chain.
            nextDataBlock = isLast ? 0 : end;

            bw.BaseStream.Position = o;
            // write block
            base.writeBlock(bw);
            bw.Write(nextDataBlock);
            // rate not supported
            bw.Write(dataLink);
            bw.Write(NrOfRedSamples);
            bw.Write(LenOfTimeInt);
            bw.Write((byte)Flags);
            // Returns the header's offset and leaves the stream after any written data.
            bw.BaseStream.Position = end;
            return o;
        }
    }
}
