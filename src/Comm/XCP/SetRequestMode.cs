using System;
using System.Reflection;

namespace bravelia.Comm.XCP {
    /// <summary>
    /// Definition of Mode for SET_REQUEST
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum SetRequestMode : byte {
        /// <summary>
        /// b00 (Bit.1 all clear): STORE_CAL. Request to store calibration data.
        /// </summary>
        StoreCALRequest = 0x01,
        /// <summary>
        /// b01 (Bit.2 set): STORE_DAQ_REQ, NoResume. Request to store DAQ list and all running.
        /// Selected DAQ lists.With this function level the resume mode is switched off.
        /// (XCP_SPEC V1.1)
        /// </summary>
        StoreDAQRequestNoResume = 0x02,
        /// <summary>
        /// b10 (Bit.3 set): STORE_DAQ_REQ, Resume. Request to store DAQ list and all running
        /// Selected DAQ lists. With this function level the resume mode is supported.
        /// </summary>
        StoreDAQRequestResume = 0x04,
        /// <summary>
        /// b11 (Bit.2 and Bit.3 set): CLEAR_DAQ_REQ: Request to clear all stored DAQ lists in non
        /// volatile memory.
        /// </summary>
        ClearDAQRequest = 0x08
    }
}
