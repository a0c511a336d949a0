/*
 * Codes 0 to 2, where BeginRange and EndRange pair up as 1 and 2.
 */
namespace bravelia.MDF.V4
{
    public enum RangeType
    {
        Point = 0,
        BeginRange = 1,
        EndRange = 2
    }

}
