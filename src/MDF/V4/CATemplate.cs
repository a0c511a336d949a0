/*
 * Byte-backed so a value fits in one byte: CN is 0, CG is 1, DG is 2.
 */
namespace bravelia.MDF.V4
{
    public enum CATemplate : byte
    {
        CN = 0,
        CG = 1,
        DG = 2
    }

}
