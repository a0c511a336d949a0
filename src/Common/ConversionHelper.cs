using System;
using System.Collections.Generic;
using System.IO;
using bravelia.ASAP2.Helpers;

namespace bravelia.Common
{
    /// <summary>
    /// Arithmetic of rational conversions y = (c0·x² + c1·x + c2) / (c3·x² + c4·x + c5).
    /// </summary>
    public static class ConversionHelper
    {
        /// <summary>
        /// Reads count conversion parameters as a measurement file stores them (raw to physical:
        /// 2 = linear P1 + P2·x, 6 = rational). The coefficients returned describe the opposite
        /// direction for the rational case, because rational conversions are evaluated with the
        /// inverse flag set (see <see cref="calcValue"/>).
        /// </summary>
        public static double[] getParamsVal(BinaryReader br, int count, out RationalCoeffs coeffs)
        {
            var p = new double[count];
            for (int i = 0; i < count; i++)
                p[i] = br.ReadDouble();
            coeffs = Calculate(p);
            coeffs.Inverse = count == 6;
            return p;
        }

        /// <summary>
        /// Builds the coefficients from 2 linear parameters (offset, factor: y = p0 + p1·x) or 6
        /// rational coefficients (taken as they are).
        /// </summary>
        public static RationalCoeffs Calculate(double[] p)
        {
            switch (p?.Length)
            {
                case 2:
                    return new RationalCoeffs(new[] { 0d, p[1], p[0], 0d, 0d, 1d });
                case 6:
                    return new RationalCoeffs((double[])p.Clone());
                default:
                    throw new ArgumentException("2 or 6 coefficients expected", nameof(p));
            }
        }

        /// <summary>
        /// Evaluates the conversion at x, or with inverse the value whose conversion gives x.
        /// Solving needs a linear numerator and denominator, otherwise NaN is returned.
        /// </summary>
        public static double calcValue(double x, RationalCoeffs c, bool inverse)
        {
            var k = c.Coeffs;
            if (inverse == c.Inverse)
                return (k[0] * x * x + k[1] * x + k[2]) / (k[3] * x * x + k[4] * x + k[5]);
            if (k[0] != 0 || k[3] != 0)
                return double.NaN;
            return (k[2] - k[5] * x) / (k[4] * x - k[1]);
        }

        /// <summary>
        /// A table without interpolation at x: the value of the nearest key, the lower one at equal
        /// distance; x itself for an empty table.
        /// </summary>
        public static double tabValue(double x, SortedList<object, object> pairs)
        {
            int n = 0;
            for (int i = 1; i < pairs.Count; i++)
                if (Math.Abs((double)pairs.Keys[i] - x) < Math.Abs((double)pairs.Keys[n] - x))
                    n = i;
            return pairs.Count > 0 ? (double)pairs.Values[n] : x;
        }
    }
}
