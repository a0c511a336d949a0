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
        /// Bit 0 (0x01): STORE_CAL. Request to store calibration data.
        /// </summary>
        StoreCALRequest = 0x01,
        /// <summary>
        /// Bit 1 (0x02): STORE_DAQ_REQ, NoResume. Request to store DAQ list and all running.
        /// Selected DAQ lists.With this function level the resume mode is switched off.
        /// (XCP_SPEC V1.1)
        /// </summary>
        StoreDAQRequestNoResume = 0x02,
        /// <summary>
        /// Bit 2 (0x04): STORE_DAQ_REQ, Resume. Request to store DAQ list and all running
        /// Selected DAQ lists. With this function level the resume mode is supported.
        /// </summary>
        StoreDAQRequestResume = 0x04,
        /// <summary>
        /// Bit 3 (0x08): CLEAR_DAQ_REQ: Request to clear all stored DAQ lists in non
        /// volatile memory.
        /// </summary>
        ClearDAQRequest = 0x08
    }
}
