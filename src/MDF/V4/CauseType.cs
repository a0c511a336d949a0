/*
 * Cause codes 0 to 4, with Other as 0.
 */
namespace bravelia.MDF.V4
{
    public enum CauseType
    {
        Other = 0,
        Error = 1,
        Tool = 2,
        Script = 3,
        User = 4
    }

}
