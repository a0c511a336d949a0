using System;
using System.Reflection;

namespace bravelia.Comm.XCP {
    /// <summary>
    /// Definition of a DAQ list identifier (DAQ_LIST_TYPE)
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum DAQListMode : byte {
        /// <summary>
        /// No attributes
        /// </summary>
        None = 0x00,
        /// <summary>
        /// DAQ_ALTERNATING -
        /// 0 = no alternating display mode supported
        /// 1 = alternating display mode supported
        /// Applies to: DAQ lists of type DAQ (see DAQ_LIST_PROPERTIES)
        /// </summary>
        Alternating = 0x01,
        /// <summary>
        /// DAQ_SELECT -
        /// 0 = DAQ list cannot be selected for measurement
        /// 1 = DAQ list can be selected for measurement
        /// This bit belongs to the predefined properties and therefore cannot be changed by SET_DAQ_LIST_MODE
        /// </summary>
        Selected = 0x01,
        /// <summary>
        /// Definition of the DIRECTION bit in the mode parameter of SET_DAQ_LIST_MODE:
        /// 0 = DAQ (slave to master)
        /// 1 = STIM (master to slave)
        /// This bit belongs to the predefined properties and therefore can’t be changed by SET_DAQ_LIST_MODE
        /// </summary>
        Direction = 0x02,
        /// <summary>
        /// DTO_CTR -
        /// 0 = no DTO counter field for this DAQ list
        /// 1 = DTO counter field for this DAQ list
        /// </summary>
        DtoCtr = 0x08,
        /// <summary>
        /// DAQ_TIMESTAMP -
        /// 0 = no Timestamps for this DAQ list
        /// 1 = Timestamps for this DAQ list
        /// Only applicable if Timestamps are supported
        /// </summary>
        Timestamp = 0x10,
        /// <summary>
        /// DAQ_PIDOFF -
        /// 0 = ODT Info for this DAQ list
        /// 1 = no ODT Info for this DAQ list
        /// </summary>
        PIDOff = 0x20,
        /// <summary>
        /// Definition of the START STOP_SYNCH bit in the mode parameter of START_STOP_SYNCH:
        /// 0 = stop selected
        /// 1 = start selected
        /// </summary>
        Running = 0x40,
        /// <summary>
        /// Definition of the RESUME bit in the mode parameter of SET_DAQ_LIST_MODE:
        /// 0 = no Resume
        /// 1 = Resume
        /// This bit cannot be changed by SET_DAQ_LIST_MODE.
        /// RESUME is        - always,        - if storable and mode has been stored with SET_DAQ_LIST_MODE,        - if automatically activated for Resume by an  event
        /// </summary>
        Resume = 0x80
    }
}
