using System;

namespace bravelia.ASAP2.Helpers
{
    /// <summary>
    /// Checksum algorithms of XCP BUILD_CHECKSUM (values as in the XCP standard).
    /// </summary>
    public enum ChecksumType
    {
        ADD_11 = 1,
        ADD_12 = 2,
        ADD_14 = 3,
        ADD_22 = 4,
        ADD_24 = 5,
        ADD_44 = 6,
        CRC_16 = 7,
        CRC_16_CITT = 8,
        CRC_32 = 9,
        USER_DEFINED = 0xFF,
    }

    /// <summary>
    /// Checksums over memory blocks and frames.
    /// </summary>
    public static class Checksum
    {
        private static readonly uint[] mCrc32Table = buildTable(0xEDB88320);
        private static readonly uint[] mCrc16Table = buildTable(0xA001);

        /// <summary>
        /// Reflected CRC table for the (reflected) polynomial poly.
        /// </summary>
        private static uint[] buildTable(uint poly)
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? poly ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Standard CRC-32 (polynomial 0x04C11DB7 reflected, init and final xor 0xFFFFFFFF) over
        /// len bytes of unmanaged memory at data + offset.
        /// </summary>
        public static unsafe uint CRC32(nint data, int offset, int len)
        {
            byte* p = (byte*)data + offset;
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < len; i++)
                crc = mCrc32Table[(crc ^ p[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        /// <summary>
        /// The XCP BUILD_CHECKSUM of len bytes at off. Words and dwords are read little-endian
        /// (Intel). part gets the count of trailing bytes that do not fill a whole element and so
        /// are not added (ADD_2x/ADD_44); it is 0 for the other types.
        /// </summary>
        public static uint buildChecksum(ChecksumType t, byte[] d, int off, int len, out byte part)
        {
            part = 0;
            uint sum = 0;
            int end = off + len;
            switch (t)
            {
                case ChecksumType.ADD_11:
                case ChecksumType.ADD_12:
                case ChecksumType.ADD_14:
                    for (int i = off; i < end; i++)
                        sum += d[i];
                    return t == ChecksumType.ADD_11 ? (byte)sum : t == ChecksumType.ADD_12 ? (ushort)sum : sum;

                case ChecksumType.ADD_22:
                case ChecksumType.ADD_24:
                    part = (byte)(len % 2);
                    for (int i = off; i + 1 < end; i += 2)
                        sum += (uint)(d[i] | d[i + 1] << 8);
                    return t == ChecksumType.ADD_22 ? (ushort)sum : sum;

                case ChecksumType.ADD_44:
                    part = (byte)(len % 4);
                    for (int i = off; i + 3 < end; i += 4)
                        sum += (uint)(d[i] | d[i + 1] << 8 | d[i + 2] << 16 | d[i + 3] << 24);
                    return sum;

                case ChecksumType.CRC_16:
                    // CRC-16 (polynomial 0x8005 reflected, init 0)
                    for (int i = off; i < end; i++)
                        sum = mCrc16Table[(sum ^ d[i]) & 0xFF] ^ (sum >> 8);
                    return sum;

                case ChecksumType.CRC_16_CITT:
                    // CRC-16-CCITT (polynomial 0x1021, init 0xFFFF, not reflected)
                    sum = 0xFFFF;
                    for (int i = off; i < end; i++)
                    {
                        sum ^= (uint)d[i] << 8;
                        for (int k = 0; k < 8; k++)
                            sum = (sum & 0x8000) != 0 ? ((sum << 1) ^ 0x1021) & 0xFFFF : (sum << 1) & 0xFFFF;
                    }
                    return sum;

                case ChecksumType.CRC_32:
                    sum = 0xFFFFFFFF;
                    for (int i = off; i < end; i++)
                        sum = mCrc32Table[(sum ^ d[i]) & 0xFF] ^ (sum >> 8);
                    return ~sum;

                default:
                    throw new NotSupportedException(t.ToString());
            }
        }
    }
}
