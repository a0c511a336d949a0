/*
 * Explicit values 0 to 2, then StartRecordingTrigger through Marker continue implicitly as 3 to 6.
 */
namespace bravelia.MDF.V4
{
    public enum EventType
    {
        Recording = 0,
        RecordingInterrupt = 1,
        AcquisitionInterrupt = 2,
        StartRecordingTrigger,
        StopRecordingTrigger,
        Trigger,
        Marker
    }

}
