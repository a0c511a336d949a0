namespace bravelia.MDF
{
    using System.Collections.Generic;

    /// <summary>
    /// Conversion of a channel's raw values into physical values.
    /// </summary>
    public interface ICCBLOCK : IMDFComment
    {
        ConversionType ConversionType { get; }
        string Unit { get; }
        double Min { get; set; }
        double Max { get; set; }
        /// <summary>
        /// Parameters of linear and rational conversions; call recalcCoeffs after setting them.
        /// </summary>
        double[] Params { get; set; }
        /// <summary>
        /// Table entries: raw to physical value, value to text, or text to value range.
        /// </summary>
        SortedList<object, object> KeyValuePairs { get; }
        string DefaultText { get; set; }
        string Formula { get; set; }

        void recalcCoeffs();

        double toPhysical(double raw, bool useInversed = false);
    }
}
