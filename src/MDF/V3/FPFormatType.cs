/*
 * Floating point formats numbered 0 to 2 in declared order, starting with IEEE_754.
 */
namespace bravelia.MDF.V3
{
    public enum FPFormatType
    {
        IEEE_754,
        G_FLOAT,
        D_FLOAT
    }
}
