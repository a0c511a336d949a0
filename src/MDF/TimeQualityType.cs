/*
 * Sparse codes 0, 10 and 16; values in between have no name.
 */
namespace bravelia.MDF
{
    public enum TimeQualityType
    {
        LocalPC = 0,
        ExternalSource = 10,
        ExternalAbsolute = 16
    }

}
