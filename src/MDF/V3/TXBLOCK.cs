using System.IO;
using System.Text;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Text block: header and zero terminated text.
    /// </summary>
    public sealed class TXBLOCK : BLOCKBASE
    {
        private readonly string text = string.Empty;

        /// <summary>
        /// Reads the block at link (nothing for link 0); the stream position is kept.
        /// </summary>
        internal TXBLOCK(BinaryReader br, uint link)
        {
            if (link == 0)
                return;
            long pos = br.BaseStream.Position;
            br.BaseStream.Position = link;
            readData(br);
            text = MDFHelper.fromUTC8String(br.ReadBytes((int)BlockSize - 4));
            br.BaseStream.Position = pos;
        }

        internal TXBLOCK(string text)
            : base(BLOCK_ID.TX, 4)
        {
            this.text = text ?? string.Empty;
            BlockSize += Encoding.Default.GetByteCount(this.text) + 1;
        }

        public string Text => text;

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long start = base.writeBlock(bw, isLast);
            bw.Write(Encoding.Default.GetBytes(text));
            bw.Write((byte)0);
            return start;
        }
    }
}
