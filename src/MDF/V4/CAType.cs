/*
 * Byte-backed; Axis and LookUp continue implicitly from Array as 1 and 2.
 */
namespace bravelia.MDF.V4
{
    public enum CAType:byte
    {
        Array = 0, Axis, LookUp
    }
}
