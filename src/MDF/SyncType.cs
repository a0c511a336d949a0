/*
 * Synchronization kind for a channel, valued from None (0) to Index (4).
 */
namespace bravelia.MDF
{
    public enum SyncType
    {
        None,
        Time,
        Angle,
        Distance,
        Index
    }

}
