/*
 * Deflate is 0 and None is 2, so the default value 0 means Deflate, not None.
 */
namespace bravelia.MDF.V4
{
    public enum ZipType
    {
        Deflate = 0,
        TransposeAndDeflate = 1,
        None = 2
    }
}
