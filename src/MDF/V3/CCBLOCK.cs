/*
 * Reads and writes a version 3 conversion block. The reading constructor takes the common header
 * through readData, then the range flag and range, unit, conversion type and entry count. It then
 * reads a section whose layout depends on the type. toPhysical turns a raw value into a physical
 * one for the numeric table and linear kinds, using coeffs or pairs. writeBlock first recomputes
 * BlockSize from the current Params or pairs. For a text range it writes the TX blocks behind the
 * data area, so their links are known before the block itself is written. pairs maps number to
 * number for Tab and TabInt, number to string for TextTable, and text to sRange for TextRange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using bravelia.ASAP2.Helpers;
using bravelia.Common;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Conversion block (version 3.3): range, unit, conversion type and its parameters. The
    /// conversion type codes equal the ConversionType values; 0xFFFF is the 1:1 conversion.
    /// </summary>
    public sealed class CCBLOCK : BLOCKBASE, ICCBLOCK, IMDFComment
    {
        /// <summary>
        /// 4 header bytes, 2 for the range flag, 16 for min and max, 20 for the unit, 2 for the
        /// type and 2 for the count: 4+2+16+20+2+2 = 46, before any type data.
        /// </summary>
        private const int FIXED_SIZE = 46;
        private const int UNIT_LEN = 20;
        private const int FORMULA_LEN = 256;
        private const int TEXT_LEN = 32;

        private readonly ConversionType conversionType;
        private readonly string unit = string.Empty;
        /// <summary>
        /// NaN stands for no valid range: the reader leaves min and max at NaN when the flag is 0,
        /// and writeBlock writes flag 0 when either one is NaN.
        /// </summary>
        private double min = double.NaN;
        private double max = double.NaN;
        private double[] parameters;
        private RationalCoeffs coeffs;
        /// <summary>
        /// Key and value types depend on the conversion type. Because the indexer assigns, a
        /// duplicate key read from a file keeps only its last value, and the count written back is
        /// then smaller.
        /// </summary>
        private readonly SortedList<object, object> pairs = new SortedList<object, object>();
        private string defaultText = string.Empty;
        private string formula = string.Empty;

        internal CCBLOCK(BinaryReader br)
        {
            readData(br);
            // The range is always read, so the stream advances past it even when the flag says it
            // is unused.
            bool rangeValid = br.ReadUInt16() != 0;
            double lo = br.ReadDouble();
            double hi = br.ReadDouble();
            if (rangeValid)
            {
                min = lo;
                max = hi;
            }
            unit = MDFHelper.fromUTC8String(br.ReadBytes(UNIT_LEN));
            conversionType = (ConversionType)br.ReadUInt16();
            // What count counts depends on the type: parameters, value pairs or range entries; for
            // TextFormula it is not used.
            int count = br.ReadUInt16();
            switch (conversionType)
            {
                case ConversionType.ParametricLinear:
                case ConversionType.Rational:
                    // Besides the parameters, the helper yields the coefficients that toPhysical
                    // uses for these two types.
                    parameters = ConversionHelper.getParamsVal(br, count, out coeffs);
                    break;
                case ConversionType.Polynomial:
                case ConversionType.Exponential:
                case ConversionType.Logarithmic:
                    parameters = MDFHelper.getCCParameters(br, count, conversionType);
                    break;
                case ConversionType.TabInt:
                case ConversionType.Tab:
                    // The key is read before the value, because C# evaluates the indexer argument
                    // before the assigned expression.
                    for (int i = 0; i < count; i++)
                        pairs[br.ReadDouble()] = br.ReadDouble();
                    break;
                case ConversionType.TextFormula:
                    formula = MDFHelper.fromUTC8String(br.ReadBytes(FORMULA_LEN));
                    break;
                case ConversionType.TextTable:
                    // Each entry is a double key followed by a 32 byte text field.
                    for (int i = 0; i < count; i++)
                        pairs[br.ReadDouble()] = MDFHelper.fromUTC8String(br.ReadBytes(TEXT_LEN));
                    break;
                case ConversionType.TextRange:
                    // the first entry holds the default text, its range is not used
                    var ranges = new sRange[count];
                    // All ranges and links are read first, so the data area is consumed in order.
                    // Reading the texts afterwards works because the TXBLOCK constructor restores
                    // the stream position after following a link.
                    var links = new uint[count];
                    for (int i = 0; i < count; i++)
                    {
                        ranges[i] = new sRange() { Min = br.ReadDouble(), Max = br.ReadDouble() };
                        links[i] = br.ReadUInt32();
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // A link of 0 yields an empty text.
                        string text = new TXBLOCK(br, links[i]).Text;
                        // Entry 0 becomes the default text, and its range is dropped. The other
                        // entries are keyed by text, so two ranges with the same text keep only
                        // the later one. The list is sorted by text, and writeBlock writes the
                        // ranges in that order rather than the order in the file.
                        if (i == 0)
                            defaultText = text;
                        else
                            pairs[text] = ranges[i];
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a block for writing; the range is written as valid when min and max are given.
        /// </summary>
        internal CCBLOCK(ConversionType conversionType, string unit, double min = double.NaN, double max = double.NaN)
            : base(BLOCK_ID.CC, FIXED_SIZE)
        {
            // BlockSize starts at FIXED_SIZE, and writeBlock recomputes it from the data present
            // at write time.
            this.conversionType = conversionType;
            this.unit = unit ?? string.Empty;
            this.min = min;
            this.max = max;
        }

        [Category("Data")]
        public ConversionType ConversionType => conversionType;

        [Category("Data")]
        public string Unit => unit;

        [Category("Data")]
        public string Comment => string.Empty;

        [Category("Data.Limit")]
        public double Min { get { return min; } set { min = value; } }

        [Category("Data.Limit")]
        public double Max { get { return max; } set { max = value; } }

        [Category("Data")]
        public double[] Params { get { return parameters; } set { parameters = value; } }

        [Category("Data")]
        public SortedList<object, object> KeyValuePairs => pairs;

        [Category("Data")]
        public string DefaultText { get { return defaultText; } set { defaultText = value; } }

        [Category("Data")]
        public string Formula { get { return formula; } set { formula = value; } }

        /// <summary>
        /// Call after changing Params: toPhysical reads coeffs, not Params, for ParametricLinear
        /// and Rational.
        /// </summary>
        void ICCBLOCK.recalcCoeffs()
        {
            coeffs = ConversionHelper.Calculate(Params);
        }

        /// <summary>
        /// Conversions without a numeric result (texts, formula, polynomial, exponential,
        /// logarithmic) return the raw value, and so does an empty Tab.
        /// </summary>
        public double toPhysical(double raw, bool useInversed = false)
        {
            try
            {
                switch (ConversionType)
                {
                    case ConversionType.ParametricLinear:
                        return ConversionHelper.calcValue(raw, coeffs, useInversed);
                    case ConversionType.Rational:
                        // The flag is negated for Rational, so the default useInversed = false
                        // calls calcValue with true.
                        return ConversionHelper.calcValue(raw, coeffs, !useInversed);
                    case ConversionType.Tab:
                        // Tab is evaluated by the helper over the whole sorted list.
                        return ConversionHelper.tabValue(raw, pairs);
                    case ConversionType.TabInt:
                        // An empty table breaks out of the switch and returns raw.
                        if (pairs.Count == 0)
                            break;
                        double x1 = (double)pairs.Keys[0];
                        double y1 = (double)pairs.Values[0];
                        // Linear interpolation between neighbouring keys, clamped at both ends.
                        // With pairs {0:10, 10:30}, raw 5 gives (5-0)/(10-0)*(30-10)+10 = 20. Raw
                        // -1 gives 10, and raw 15 runs past the last key and gives 30.
                        if (raw < x1)
                            return y1;
                        for (int i = 1; i < pairs.Count; i++)
                        {
                            double x2 = (double)pairs.Keys[i];
                            double y2 = (double)pairs.Values[i];
                            // A raw value equal to a key returns that key's value exactly, since
                            // (x2-x1)/(x2-x1) is 1.
                            if (raw <= x2)
                                return (raw - x1) / (x2 - x1) * (y2 - y1) + y1;
                            x1 = x2;
                            y1 = y2;
                        }
                        return y1;
                }
            }
            catch
            { }
            // Any exception in the switch, such as a key that is not a boxed double failing the
            // cast, is swallowed and also yields raw.
            return raw;
        }

        /// <summary>
        /// Writes the block; the texts of a text range table follow it.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long start = bw.BaseStream.Position;
            int count = 0;
            switch (ConversionType)
            {
                case ConversionType.ParametricLinear:
                case ConversionType.Rational:
                case ConversionType.Polynomial:
                case ConversionType.Exponential:
                case ConversionType.Logarithmic:
                    // Every parameter is one 8 byte double. For example, 2 parameters give 46 + 16
                    // = 62 bytes.
                    count = Params.Length;
                    BlockSize = FIXED_SIZE + count * 8;
                    break;
                case ConversionType.TabInt:
                case ConversionType.Tab:
                    count = pairs.Count;
                    // Each pair is two doubles, 16 bytes. TextFormula leaves count at 0 and only
                    // adds the 256 byte field.
                    BlockSize = FIXED_SIZE + count * 16;
                    break;
                case ConversionType.TextFormula:
                    BlockSize = FIXED_SIZE + FORMULA_LEN;
                    break;
                case ConversionType.TextTable:
                    count = pairs.Count;
                    // An 8 byte key plus a 32 byte text field, so each entry takes 40 bytes.
                    BlockSize = FIXED_SIZE + count * (8 + TEXT_LEN);
                    break;
                case ConversionType.TextRange:
                    // One entry more than pairs for the default text, each entry 20 bytes (two
                    // doubles and a 32 bit link). Two ranges give count 3 and 46 + 60 = 106 bytes.
                    count = pairs.Count + 1;
                    BlockSize = FIXED_SIZE + count * 20;
                    break;
            }

            // end is where the stream is left afterwards: right after the block, or after the TX
            // blocks for a text range.
            long end = start + BlockSize;
            var links = new uint[count];
            if (ConversionType == ConversionType.TextRange)
            {
                // The TX blocks go right behind this block's data area, so their offsets exist
                // before the link fields are written. The stream then seeks back to start to write
                // the block itself.
                bw.BaseStream.Position = end;
                links[0] = (uint)new TXBLOCK(DefaultText).writeBlock(bw);
                for (int i = 0; i < pairs.Count; i++)
                    links[i + 1] = (uint)new TXBLOCK(Convert.ToString(pairs.Keys[i], CultureInfo.InvariantCulture)).writeBlock(bw);
                end = bw.BaseStream.Position;
                bw.BaseStream.Position = start;
            }

            base.writeBlock(bw, isLast);
            // The range counts as valid only when both limits are numbers.
            bw.Write((ushort)(double.IsNaN(Min) || double.IsNaN(Max) ? 0 : 1));
            bw.Write(Min);
            bw.Write(Max);
            // The unit goes into its fixed 20 byte field.
            MDFHelper.getUTC8Bytes(out byte[] b, UNIT_LEN, Unit, true);
            bw.Write(b);
            bw.Write((ushort)ConversionType);
            bw.Write((ushort)count);
            switch (ConversionType)
            {
                case ConversionType.ParametricLinear:
                case ConversionType.Rational:
                case ConversionType.Polynomial:
                case ConversionType.Exponential:
                case ConversionType.Logarithmic:
                    foreach (double v in Params)
                        bw.Write(v);
                    break;
                case ConversionType.TabInt:
                case ConversionType.Tab:
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        bw.Write(Convert.ToDouble(pairs.Keys[i]));
                        bw.Write(Convert.ToDouble(pairs.Values[i]));
                    }
                    break;
                case ConversionType.TextFormula:
                    MDFHelper.getUTC8Bytes(out b, FORMULA_LEN, Formula, true);
                    bw.Write(b);
                    break;
                case ConversionType.TextTable:
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        bw.Write(Convert.ToDouble(pairs.Keys[i]));
                        MDFHelper.getUTC8Bytes(out b, TEXT_LEN, (string)pairs.Values[i], true);
                        bw.Write(b);
                    }
                    break;
                case ConversionType.TextRange:
                    // The default text entry gets a zero range, which the reader ignores.
                    bw.Write(0d);
                    bw.Write(0d);
                    bw.Write(links[0]);
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        var range = (sRange)pairs.Values[i];
                        bw.Write(range.Min);
                        bw.Write(range.Max);
                        bw.Write(links[i + 1]);
                    }
                    break;
            }
            // Leaves the stream behind everything written here, including any TX blocks, ready for
            // the next block.
            bw.BaseStream.Position = end;
            // The start offset is what other blocks store as their link to this one.
            return start;
        }
    }
}
