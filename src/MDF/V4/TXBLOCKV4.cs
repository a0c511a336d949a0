using System;
using System.IO;
using System.Text;

namespace bravelia.MDF.V4
{
    /// <summary>
    /// TX (plain text) or MD (XML metadata) block; the text is UTF-8, zero terminated.
    /// </summary>
    public sealed class TXBLOCKV4 : RDSDBLOCKV4
    {
        /// <summary>
        /// Reads the block at link (nothing for link 0); the stream position is kept.
        /// </summary>
        internal TXBLOCKV4(BinaryReader br, long link) : base(br, link)
        {
        }

        internal TXBLOCKV4(string text, bool asMDBlock = false) : base(text ?? string.Empty, asMDBlock)
        {
        }

        /// <summary>
        /// Text up to the first zero byte, empty for a missing block.
        /// </summary>
        public string Text
        {
            get
            {
                if (Data == null)
                    return string.Empty;
                int end = Array.IndexOf(Data, (byte)0);
                return Encoding.UTF8.GetString(Data, 0, end < 0 ? Data.Length : end);
            }
        }
    }
}
