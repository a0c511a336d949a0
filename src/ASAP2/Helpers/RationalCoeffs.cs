namespace bravelia.ASAP2.Helpers
{
    /// <summary>
    /// The six coefficients of a rational function y = (c0·x² + c1·x + c2) / (c3·x² + c4·x + c5).
    /// With Inverse set the coefficients describe the opposite direction of the conversion.
    /// </summary>
    public sealed class RationalCoeffs
    {
        /// <summary>
        /// y = x.
        /// </summary>
        public static readonly double[] IdentityCoeffs = { 0d, 1d, 0d, 0d, 0d, 1d };

        public double[] Coeffs;
        public bool Inverse;

        public RationalCoeffs(double[] coeffs, bool inverse = false)
        {
            Coeffs = coeffs;
            Inverse = inverse;
        }
    }
}
