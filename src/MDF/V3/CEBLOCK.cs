/*
 * Reads a channel extension block and keeps its payload undecoded, so writeBlock writes the type
 * and the same bytes back. The payload is BlockSize minus 6: 4 header bytes and the 2 byte type.
 */
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Channel extension block: extension type and its data, kept as read.
    /// </summary>
    public sealed class CEBLOCK : BLOCKBASE
    {
        private readonly byte[] data;

        internal CEBLOCK(BinaryReader br)
        {
            readData(br);
            Type = (ExtensionType)br.ReadUInt16();
            data = br.ReadBytes((int)BlockSize - 6);
        }

        [Category("Data")]
        public ExtensionType Type { get; }

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long start = base.writeBlock(bw, isLast);
            bw.Write((ushort)Type);
            bw.Write(data);
            return start;
        }
    }
}
