using System.IO;
using System.ComponentModel;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Sample Reduction Block (specified for version 3.x)
    /// </summary>
    public sealed class SRBLOCK : BLOCKBASE, ISRBLOCK
    {
        internal const string PROP_NrOfRedSamples = "Number of reduced samples";
        internal const string PROP_LenOfTimeInt = "Length of time interval[s]";

        /// <summary>
        /// Link to next sample reduction block (NULL if pointer is NULL)
        /// </summary>
        internal uint pointerToNext; 

        /// <summary>
        /// Never set here; kept as read from the file and written back unchanged, so a block built
        /// in code writes 0.
        /// </summary>
        private uint reserved; // uint32_t [4=LINK] Reserved, must be set to zero

        /// <summary>
        /// Number of reduced Samples
        /// This number specifies the number of samples in the record which
        /// has been created by reduction of recorded samples
        /// </summary>
        [Category("Data")]
        [DisplayName("Number of reduced samples")]
        public ulong NrOfRedSamples { get { return nrOfReducedSamples; } }

        /// <summary>
        /// Length of time interval [s]
        /// This variable specifies the length of the time interval for those
        /// records which have been combined together to form this record.
        /// </summary>
        [Category("Data")]
        [DisplayName("Length of time interval[s]")]
        public double LenOfTimeInt { get { return lenOfTimeInt; } }

        private readonly ulong nrOfReducedSamples;
        private readonly double lenOfTimeInt;

        /// <summary>
        /// Reads the fields in file order from the current stream position; the 32 bit sample count
        /// on disk is widened to ulong.
        /// </summary>
        internal SRBLOCK(BinaryReader br)
        {
            readData(br);
            pointerToNext = br.ReadUInt32();
            reserved = br.ReadUInt32();
            nrOfReducedSamples = br.ReadUInt32();
            lenOfTimeInt = br.ReadDouble();
        }

        /// <summary>
        /// Builds an empty block for writing with zero samples and a zero interval.
        /// </summary>
        internal SRBLOCK()
            : base(Constants.ID_SR, Constants.sr_Size)
        { }

        /// <summary>
        /// Stores current position
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="isLast"></param>
        /// <returns></returns>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startPos = bw.BaseStream.Position;
            bw.BaseStream.Position += BlockSize;
            long lastPos = bw.BaseStream.Position;

            // Sample reduction blocks are written back to back with no sub-blocks, so the next one
            // starts right at this block's end.
            pointerToNext = isLast ? 0 : (uint)lastPos;

            bw.BaseStream.Position = startPos;

            base.writeBlock(bw, isLast);


            bw.Write(pointerToNext);
            bw.Write(reserved); // Reserved
            // Stored on disk as 32 bit; counts above uint.MaxValue would be truncated.
            bw.Write((uint)NrOfRedSamples);
            bw.Write(LenOfTimeInt);

            bw.BaseStream.Position = lastPos;

            return startPos;
        }
    }
}
