using System.Reflection;

namespace bravelia.Comm
{
    /// <summary>
    /// How a master gets its connection.
    /// </summary>
    public enum ConnectBehaviourType
    {
        /// <summary>
        /// The caller connects (internalConnect); a lost connection stays lost.
        /// </summary>
        Manual,
        /// <summary>
        /// The CommKernel connects, and reconnects after a loss, by itself.
        /// </summary>
        Automatic
    }

    /// <summary>
    /// Mode of START_STOP_DAQ_LIST / START_STOP_SYNCH (wire values).
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum StartStopMode : byte
    {
        Stop = 0,
        Start = 1,
        Select = 2
    }

    /// <summary>
    /// Result of comparing the EPK in the device with the expected one.
    /// </summary>
    public enum EPKCheckResult
    {
        Equal,
        NotEqual,
        Failed,
        NotApplicable
    }
}
