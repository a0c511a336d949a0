using System;
using bravelia.ASAP2.Formulas;
using bravelia.Helpers;

namespace bravelia.MDF
{
    public sealed partial class MDFReader
    {
        /// <summary>
        /// Decodes one channel value from a record buffer. The value starts at byte
        /// AddOffset + BitOffset / 8 (+ offset) and bit BitOffset % 8 and spans NoOfBits bits.
        /// Strings, byte arrays, 16-bit floats and values outside the buffer give NaN.
        /// </summary>
        /// <param name="cn">Channel to read</param>
        /// <param name="format">Raw or physical (converted) value</param>
        /// <param name="dict">Compiled formulas of text formula conversions</param>
        /// <param name="record">Record data, starting behind the record id</param>
        /// <param name="offset">Byte offset added to the channel's position</param>
        /// <param name="withoutRecordId">The buffer is a bare payload; positions are taken as they are either way</param>
        internal static double readValue(ICNBLOCK cn, ValueObjectFormat format, A2LFormulaDict dict, byte[] record, int offset = 0, bool withoutRecordId = false)
        {
            var bits = (int)cn.NoOfBits;
            if (cn.SignalType > SignalType.FLOAT_BE || bits < 1 || bits > 64)
                return double.NaN;

            var shift = cn.BitOffset % Const.BITS_PER_BYTE;
            var pos = cn.AddOffset + cn.BitOffset / Const.BITS_PER_BYTE + offset;
            var len = (shift + bits + Const.BITS_PER_BYTE - 1) / Const.BITS_PER_BYTE;
            if (len > 8 || pos < 0 || pos + len > record.Length)
                return double.NaN;

            var bytes = new byte[8];
            Buffer.BlockCopy(record, (int)pos, bytes, 0, len);
            if (isSwapNeeded(cn.SignalType))
                Array.Reverse(bytes, 0, len);
            var value = BitConverter.ToUInt64(bytes, 0) >> shift;

            if (cn.BitmaskCache == 0)
                cn.BitmaskCache = bits == 64 ? ulong.MaxValue : (1UL << bits) - 1;
            value &= cn.BitmaskCache;

            double raw;
            switch (cn.SignalType)
            {
                case SignalType.UINT_LE:
                case SignalType.UINT_BE:
                    raw = value;
                    break;
                case SignalType.SINT_LE:
                case SignalType.SINT_BE:
                    if (bits < 64 && (value & (1UL << (bits - 1))) != 0)
                        value |= ~cn.BitmaskCache;
                    raw = (long)value;
                    break;
                default:
                    switch (bits)
                    {
                        case 32:
                            raw = BitConverter.ToSingle(BitConverter.GetBytes((uint)value), 0);
                            break;
                        case 64:
                            raw = BitConverter.Int64BitsToDouble((long)value);
                            break;
                        default:
                            return double.NaN;
                    }
                    break;
            }

            return format == ValueObjectFormat.Physical ? getPhys(cn, dict, raw) : raw;
        }
    }
}
