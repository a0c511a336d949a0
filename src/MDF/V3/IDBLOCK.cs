/*
 * Reads or builds the 64 byte identification block. Reading copies 64 bytes and decodes the fields
 * at fixed offsets with BitConverter, which uses the host's byte order. The building constructor
 * sets only the ids, code page, version and floating point format; byte order and both flag fields
 * stay 0. writeBlock writes the same layout back. Type calls the file version 4 from version 400
 * on.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Identification block: the first 64 bytes of every file. The version sits at offset 28 in
    /// version 3 and 4 alike, so this block also tells which version a file has.
    /// </summary>
    public sealed class IDBLOCK : IIDBLOCK
    {
        private readonly string fileID;
        private readonly string formatID;
        private readonly string programID;
        private readonly ushort byteOrder;
        private readonly FPFormatType fpFormat;
        private readonly ushort version;
        private readonly ushort codePage;
        private readonly UnfinalizedFlagsType unfinalizedFlags;
        private readonly CustomFlagsType customFlags;

        /// <summary>
        /// Reads the block at the current position; a shorter stream leaves the rest zero.
        /// </summary>
        internal IDBLOCK(BinaryReader br)
        {
            var b = new byte[64];
            // Read may return fewer than 64 bytes. The buffer's untouched bytes stay zero and
            // decode as empty or 0 fields.
            br.Read(b, 0, b.Length);
            fileID = Encoding.ASCII.GetString(b, 0, 8);
            // Format and program ids drop their zero padding. The file id is kept at its full 8
            // characters.
            formatID = Encoding.ASCII.GetString(b, 8, 8).TrimEnd('\0');
            programID = Encoding.ASCII.GetString(b, 16, 8).TrimEnd('\0');
            byteOrder = BitConverter.ToUInt16(b, 24);
            fpFormat = (FPFormatType)BitConverter.ToUInt16(b, 26);
            version = BitConverter.ToUInt16(b, 28);
            codePage = BitConverter.ToUInt16(b, 30);
            unfinalizedFlags = (UnfinalizedFlagsType)BitConverter.ToUInt16(b, 60);
            customFlags = (CustomFlagsType)BitConverter.ToUInt16(b, 62);
        }

        internal IDBLOCK(string programId, ushort codePage, ushort version, FPFormatType fpFormat)
        {
            fileID = "MDF     ";
            // Version 330 gives "3.30" and 305 gives "3.05" (two digit minor), padded with spaces
            // to 8 characters.
            formatID = string.Format("{0}.{1:00}", version / 100, version % 100).PadRight(8);
            programID = programId;
            this.codePage = codePage;
            this.version = version;
            this.fpFormat = fpFormat;
        }

        [Category("Data")]
        public string FileID => fileID;

        [Category("Data")]
        public string FormatID => formatID;

        [Category("Data")]
        public string ProgramID => programID;

        [Category("Data")]
        public ushort Version => version;

        [Category("Data")]
        public ushort CodePage => codePage;

        [Category("Data")]
        public FPFormatType FPFormat => fpFormat;

        /// <summary>
        /// Default byte order of the file: 0 = little endian (Intel).
        /// </summary>
        [Category("Data")]
        public BYTEORDER_TYPE ByteOrder => byteOrder == 0 ? BYTEORDER_TYPE.MSB_LAST : BYTEORDER_TYPE.MSB_FIRST;

        [Category("Data")]
        public UnfinalizedFlagsType UnfinalizedFlags => unfinalizedFlags;

        [Category("Data")]
        public CustomFlagsType CustomFlags => customFlags;

        /// <summary>
        /// Version 400 and above counts as version 4.
        /// </summary>
        [Browsable(false)]
        public MDFType Type => version >= 400 ? MDFType.V4 : MDFType.V3;

        [Browsable(false)]
        public IMDFBlock Parent => null;

        [Browsable(false)]
        public string Name => BLOCK_ID.ID.ToString();

        [Browsable(false)]
        public long BlockSize => 64;

        [Browsable(false)]
        public object Tag { get; set; }

        public long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            byte[] bytes;
            MDFHelper.getUTC8Bytes(out bytes, 8, FileID, false);
            bw.Write(bytes);
            MDFHelper.getUTC8Bytes(out bytes, 8, FormatID, false);
            bw.Write(bytes);
            MDFHelper.getUTC8Bytes(out bytes, 8, ProgramID, false);
            bw.Write(bytes);
            bw.Write(byteOrder);
            bw.Write((ushort)fpFormat);
            bw.Write(version);
            bw.Write(codePage);
            // Offsets 32 to 59 (28 bytes) lie between the code page, which ends at 32, and the
            // flags at 60.
            bw.Write(new byte[28]); // reserved
            bw.Write((ushort)unfinalizedFlags);
            bw.Write((ushort)customFlags);
            // Returns 0 whatever the stream position, so it gives a correct link only when the
            // block is written at the start of the file.
            return 0;
        }
    }
}
