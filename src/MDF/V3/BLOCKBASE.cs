using System.ComponentModel;
using System.IO;
using System.Text;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Common header of the version 3 blocks: two-character id and 16-bit block size.
    /// </summary>
    public abstract class BLOCKBASE : IMDFBlock
    {
        private string mId = string.Empty;

        protected BLOCKBASE()
        {
        }

        protected BLOCKBASE(BLOCK_ID id, int size)
        {
            mId = id.ToString();
            BlockSize = size;
        }

        [Browsable(false)]
        public IMDFBlock Parent { get; protected internal set; }

        [Browsable(false)]
        public virtual string Name { get { return mId; } protected set { mId = value; } }

        [Browsable(false)]
        public long BlockSize { get; protected set; }

        [Browsable(false)]
        public object Tag { get; set; }

        /// <summary>
        /// Reads id and block size at the current position.
        /// </summary>
        protected void readData(BinaryReader br)
        {
            mId = Encoding.ASCII.GetString(br.ReadBytes(2));
            BlockSize = br.ReadUInt16();
        }

        /// <summary>
        /// Writes id and block size at the current position and returns that position.
        /// </summary>
        public virtual long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long start = bw.BaseStream.Position;
            bw.Write(Encoding.ASCII.GetBytes(mId));
            bw.Write((ushort)BlockSize);
            return start;
        }
    }
}
