using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace bravelia.Helpers
{
    /// <summary>
    /// Conversion, parsing and memory helpers shared by all parts of the library.
    /// </summary>
    public static partial class Extensions
    {
        #region Parsing

        /// <summary>
        /// Parses decimal or "0x"-prefixed hexadecimal text (invariant culture, sign allowed).
        /// Hex values above long.MaxValue keep their bit pattern, e.g. "0xFFFFFFFFFFFFFFFF" gives -1.
        /// </summary>
        public static long parse2IntVal(this string s)
        {
            var str = s.Trim();
            bool negative = false;
            if (str.Length > 0 && (str[0] == '-' || str[0] == '+'))
            {
                negative = str[0] == '-';
                str = str.Substring(1);
            }
            long result;
            if (isHexPrefixed(str))
                result = unchecked((long)ulong.Parse(str.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
            else if (!long.TryParse(str, NumberStyles.None, CultureInfo.InvariantCulture, out result))
                result = unchecked((long)ulong.Parse(str, NumberStyles.None, CultureInfo.InvariantCulture));
            return negative ? -result : result;
        }

        /// <summary>
        /// Parses a floating point value (invariant culture, exponent allowed) or "0x"-prefixed hex.
        /// With hexWithoutPrefix, text that is no decimal number is read as bare hex (e.g. "FF").
        /// </summary>
        public static double parse2DoubleVal(this string s, bool hexWithoutPrefix = false)
        {
            if (tryParseDouble(s, hexWithoutPrefix, out double result))
                return result;
            throw new FormatException(string.Format("'{0}' is not a valid number", s));
        }

        /// <summary>
        /// As parse2DoubleVal, without throwing.
        /// </summary>
        public static bool tryParse2DoubleVal(string s, out double value) => tryParseDouble(s, false, out value);

        /// <summary>
        /// As parse2DoubleVal, as float.
        /// </summary>
        public static float parse2SingleVal(this string s) => (float)s.parse2DoubleVal();

        private static bool isHexPrefixed(string s) =>
            s.Length > 2 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X');

        private static bool tryParseDouble(string s, bool hexWithoutPrefix, out double value)
        {
            value = 0;
            if (s == null)
                return false;
            var str = s.Trim();
            if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            bool negative = false;
            if (str.Length > 0 && (str[0] == '-' || str[0] == '+'))
            {
                negative = str[0] == '-';
                str = str.Substring(1);
            }
            if (isHexPrefixed(str))
                str = str.Substring(2);
            else if (!hexWithoutPrefix)
                return false;
            if (!ulong.TryParse(str, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong hex))
                return false;
            value = negative ? -(double)hex : hex;
            return true;
        }

        /// <summary>
        /// Two hex characters at index as byte, e.g. "0A1F".toByte(2) gives 0x1F.
        /// </summary>
        public static byte toByte(this string hex, int index) =>
            byte.Parse(hex.Substring(index, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

        #endregion Parsing

        #region Numbers

        /// <summary>
        /// Next multiple of n (v itself for n &lt;= 1).
        /// </summary>
        public static int alignUp(this int v, int n) => n <= 1 ? v : (v + n - 1) / n * n;

        /// <summary>
        /// Previous multiple of n (v itself for n &lt;= 1).
        /// </summary>
        public static int alignDown(this int v, int n) => n <= 1 ? v : v / n * n;

        /// <summary>Byte count to hold bits bits.</summary>
        public static int getByteLenFromBitLen(this int bits) => (bits + 7) / 8;

        /// <summary>Mask with the lowest bitLen bits set.</summary>
        public static ulong buildBitmask(this int bitLen) =>
            bitLen >= 64 ? ulong.MaxValue : bitLen <= 0 ? 0 : (1UL << bitLen) - 1;

        /// <summary>Unconditional byte swap.</summary>
        public static ushort changeEndianess(this ushort v) => (ushort)((v >> 8) | (v << 8));

        /// <summary>Unconditional byte swap.</summary>
        public static uint changeEndianess(this uint v) =>
            (v >> 24) | ((v >> 8) & 0xFF00) | ((v << 8) & 0xFF0000) | (v << 24);

        /// <summary>Unconditional byte swap.</summary>
        public static ulong changeEndianess(this ulong v) =>
            ((ulong)changeEndianess((uint)v) << 32) | changeEndianess((uint)(v >> 32));

        /// <summary>
        /// The len least significant bytes of v, most significant first (network byte order).
        /// </summary>
        public static byte[] numToArray(this long v, int len)
        {
            var result = new byte[len];
            for (int i = len - 1; i >= 0; i--, v >>= 8)
                result[i] = (byte)v;
            return result;
        }

        /// <see cref="numToArray(long, int)"/>
        public static byte[] numToArray(this int v, int len) => ((long)v).numToArray(len);

        /// <see cref="numToArray(long, int)"/>
        public static byte[] numToArray(this uint v, int len) => ((long)v).numToArray(len);

        /// <summary>
        /// Reads len bytes, most significant first, at offset and advances offset past them.
        /// </summary>
        public static long arrayToNum(this IList<byte> a, ref int offset, int len)
        {
            long result = 0;
            for (int i = 0; i < len; i++)
                result = (result << 8) | a[offset++];
            return result;
        }

        #endregion Numbers

        #region Data types

        /// <summary>Size of the type in bytes.</summary>
        public static int getSizeInByte(this DATA_TYPE t)
        {
            switch (t)
            {
                case DATA_TYPE.UBYTE:
                case DATA_TYPE.SBYTE:
                    return 1;
                case DATA_TYPE.UWORD:
                case DATA_TYPE.SWORD:
                case DATA_TYPE.FLOAT16_IEEE:
                    return 2;
                case DATA_TYPE.ULONG:
                case DATA_TYPE.SLONG:
                case DATA_TYPE.FLOAT32_IEEE:
                    return 4;
                case DATA_TYPE.A_UINT64:
                case DATA_TYPE.A_INT64:
                case DATA_TYPE.FLOAT64_IEEE:
                    return 8;
                default:
                    throw new NotSupportedException(t.ToString());
            }
        }

        /// <summary>Size of the type in bits.</summary>
        public static int getSizeInBit(this DATA_TYPE t) => t.getSizeInByte() * Const.BITS_PER_BYTE;

        /// <summary>
        /// Reads one raw value of type t at pos. MSB_FIRST (BIG_ENDIAN) data is swapped to host
        /// order. For integer types a mask other than all-ones selects the masked bits, shifted
        /// down to bit 0.
        /// </summary>
        public static double getSingleRawValue(this byte[] d, int pos, DATA_TYPE t, BYTEORDER_TYPE bo, ulong mask)
        {
            int size = t.getSizeInByte();
            var raw = new byte[8];
            Buffer.BlockCopy(d, pos, raw, 0, size);
            if ((bo == BYTEORDER_TYPE.MSB_FIRST || bo == BYTEORDER_TYPE.BIG_ENDIAN) == BitConverter.IsLittleEndian)
                Array.Reverse(raw, 0, size);

            double value;
            switch (t)
            {
                case DATA_TYPE.FLOAT16_IEEE: return halfToDouble(BitConverter.ToUInt16(raw, 0));
                case DATA_TYPE.FLOAT32_IEEE: return BitConverter.ToSingle(raw, 0);
                case DATA_TYPE.FLOAT64_IEEE: return BitConverter.ToDouble(raw, 0);
                case DATA_TYPE.UBYTE: value = raw[0]; break;
                case DATA_TYPE.SBYTE: value = (sbyte)raw[0]; break;
                case DATA_TYPE.UWORD: value = BitConverter.ToUInt16(raw, 0); break;
                case DATA_TYPE.SWORD: value = BitConverter.ToInt16(raw, 0); break;
                case DATA_TYPE.ULONG: value = BitConverter.ToUInt32(raw, 0); break;
                case DATA_TYPE.SLONG: value = BitConverter.ToInt32(raw, 0); break;
                case DATA_TYPE.A_UINT64: value = BitConverter.ToUInt64(raw, 0); break;
                default: value = BitConverter.ToInt64(raw, 0); break;
            }
            if (mask == ulong.MaxValue || mask == 0)
                return value;
            ulong bits = BitConverter.ToUInt64(raw, 0) & mask;
            while ((mask & 1) == 0)
            {
                mask >>= 1;
                bits >>= 1;
            }
            return bits;
        }

        private static double halfToDouble(ushort h)
        {
            int exp = (h >> 10) & 0x1F;
            int mant = h & 0x3FF;
            double val = exp == 0 ? mant * Math.Pow(2, -24)
                : exp == 0x1F ? (mant == 0 ? double.PositiveInfinity : double.NaN)
                : (1 + mant / 1024.0) * Math.Pow(2, exp - 15);
            return (h & 0x8000) != 0 ? -val : val;
        }

        #endregion Data types

        #region Memory

        /// <summary>Copies len bytes between unmanaged blocks.</summary>
        public static unsafe void copyMemory(nint dst, nint src, uint len) =>
            Buffer.MemoryCopy((void*)src, (void*)dst, len, len);

        /// <summary>Sets len bytes of an unmanaged block to value.</summary>
        public static unsafe void fillMemory(nint dst, int len, byte value)
        {
            byte* p = (byte*)dst;
            for (int i = 0; i < len; i++)
                p[i] = value;
        }

        /// <summary>
        /// Maps the leading bytes of data onto T's marshalled layout; false if data is too short.
        /// </summary>
        public static bool convertToReference<T>(this byte[] data, out T result) where T : class
        {
            result = null;
            int size = Marshal.SizeOf(typeof(T));
            if (data == null || data.Length < size)
                return false;
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                result = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// A read-only memory-mapped view of the file; a plain FileStream if mapping fails.
        /// </summary>
        public static Stream tryGetMemoryMappedStream(string path, ref MemoryMappedFile mmf)
        {
            MemoryMappedFile mapped = null;
            try
            {
                long length = new FileInfo(path).Length;
                mapped = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                var stream = mapped.CreateViewStream(0, length, MemoryMappedFileAccess.Read);
                mmf = mapped;
                return stream;
            }
            catch (Exception) when (File.Exists(path))
            {
                mapped?.Dispose();
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.RandomAccess);
            }
        }

        #endregion Memory

        #region Text

        /// <summary>
        /// The trimmed text, cut to maxLen characters and ended with "..." when cut.
        /// </summary>
        public static string getTrimmedText(this string s, int maxLen)
        {
            if (s == null)
                return null;
            s = s.Trim();
            return s.Length <= maxLen ? s : s.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// One HTML table row, e.g. &lt;tr id='x'&gt;&lt;td&gt;a&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public static string buildHtmlTableLine(this string[] cells, string rowId = null)
        {
            var sb = new StringBuilder(string.IsNullOrEmpty(rowId) ? "<tr>" : $"<tr id='{rowId}'>");
            foreach (var cell in cells)
                sb.Append("<td>").Append(cell).Append("</td>");
            return sb.Append("</tr>").ToString();
        }

        #endregion Text

        #region Application

        private static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        /// <summary>Name of the running application (the entry assembly, else this library).</summary>
        public static string AppName => AppAssembly.GetName().Name;

        /// <summary>Version of the running application.</summary>
        public static Version AppVersion => AppAssembly.GetName().Version;

        #endregion Application
    }
}
