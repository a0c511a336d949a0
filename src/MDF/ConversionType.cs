/*
 * Members without a value continue from the previous one, so Tab is 2, Rational is 9 and Time is
 * 0x85. None is 0xFFFF.
 */
namespace bravelia.MDF
{
    public enum ConversionType
    {
        ParametricLinear = 0,
        TabInt = 1,
        Tab,
        Polynomial = 6,
        Exponential,
        Logarithmic,
        Rational,
        TextFormula = 10,
        TextTable,
        TextRange,
        Date = 0x84,
        Time,
        TabRange,
        TextToValue,
        TextToText,
        None = 0xffff
    }
}
