/*
 * Members are single bits, 1 and 2, so they combine with bitwise OR.
 */
namespace bravelia.MDF
{
    public enum TimeFlagsType
    {
        LocalTime = 1,
        OffsetsValid = 2
    }

}
