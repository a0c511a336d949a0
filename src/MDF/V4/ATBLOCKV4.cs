using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V4
{
    public sealed class ATBLOCKV4 : BLOCKBASEV4
    {
        internal long nextATLink;
        private readonly string fileName = string.Empty;
        private readonly string mimeType = string.Empty;
        private string comment = string.Empty;
        private readonly AttachmentFlags attachmentFlags;
        private readonly ushort creatorIndex;

        /// <summary>
        /// Attachment links are next AT, file name, MIME type and comment. Missing links stay 0.
        /// </summary>
        internal ATBLOCKV4(BinaryReader br)
        {
            readData(br, out long[] links);
            long fileNameLink = 0, mimeTypeLink = 0, commentLink = 0;
            for (int index = 0; index < links.Length; index++)
            {
                long link = links[index];
                switch (index)
                {
                    case 0: nextATLink = link; break;
                    case 1: fileNameLink = link; break;
                    case 2: mimeTypeLink = link; break;
                    case 3: commentLink = link; break;
                }
            }
            // The flags and creator index are read before the text blocks, because reading those
            // text blocks moves the stream.
            attachmentFlags = (AttachmentFlags)br.ReadUInt16();              // flags
            creatorIndex = br.ReadUInt16();                               // creatorIndex
            br.ReadUInt32(); //Reserved

            fileName = new TXBLOCKV4(br, fileNameLink).Text;        // embedded or external filename
            mimeType = new TXBLOCKV4(br, mimeTypeLink).Text;
            Comment = new TXBLOCKV4(br, commentLink).Text;
        }

        // flags
        // TOC: EMBEDDED (D0):(Mandatory; Bit 0 = 0 and bit 1 = 0)
        // COMPRESS_EMBEDDED (D1): recommended (Bit 0 = 1 and bit 1 = 0; in this case bit 2 may be 1)
        // MD5_CHECK: (D2) required
        // SELF_CONTAINED (D3): (Recommended) file can be created as Self Container (An MDF file is called “self-contained” if all attachments are embedded and a “MD5” checksum is calculated for each of the samples)

        // md5sum (16bytes MD5 value of original data) EXTERNAL only

        [Category("Data")]
        [ReadOnly(true)]
        public string Filename { get => fileName; }

        [Category("Data")]
        [ReadOnly(true)]
        public string MimeType { get => mimeType; }

        [Category("Data")]
        [ReadOnly(true)]
        public string Comment { get => comment; set => comment = value; }

        [Category("Data")]
        [ReadOnly(true)]
        public AttachmentFlags AttachmentFlags { get => attachmentFlags; }

        [Category("Data")]
        [ReadOnly(true)]
        public ushort CreatorIndex { get => creatorIndex; }
    }
}
