using System.Collections.Generic;

namespace bravelia.ASAP2
{
    /// <summary>
    /// Class to hold <see cref="A2LMEASUREMENT"/> for ODT creation.
    /// ODT entries are assigned in the given order, considering list index of the measurement to be assigned to this event channel.
    /// </summary>
    public sealed class DAQMeasurement
    {
        #region Fields
        public readonly A2LMEASUREMENT Measurement;
        public readonly int Index;
        /// <summary>
        /// Null means no event channel is asked for; it is passed on without being copied.
        /// </summary>
        public readonly IList<ushort> DesiredEventChannels;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Index sets where this measurement comes in the ODT assignment order, and defaults to 0.
        /// </summary>
        public DAQMeasurement(A2LMEASUREMENT measurement, int index = 0, IList<ushort> desiredEventChannels = null)
        {
            Measurement = measurement;
            Index = index;
            DesiredEventChannels = desiredEventChannels;
        }
        #endregion Constructors
    }
}
