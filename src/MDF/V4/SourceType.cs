/*
 * Source kinds coded 0 to 5, with OTHER as 0.
 */
namespace bravelia.MDF.V4
{
    public enum SourceType
    {
        OTHER = 0,
        ECU = 1,
        BUS = 2,
        IO = 3,
        TOOL = 4,
        USER = 5
    }

}
