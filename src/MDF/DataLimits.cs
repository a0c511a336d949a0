namespace bravelia.MDF
{
    using System;

    /// <summary>
    /// Minimum and maximum of a value range.
    /// </summary>
    public struct DataLimits
    {
        public double Min;
        public double Max;

        public DataLimits(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double AbsoluteDiff => Math.Abs(Max - Min);
    }
}
