/*
 * Declares two byte-wide flag enums, one for session status and one for a resource mask, whose
 * bits combine with bitwise OR into a single byte.
 */
using System;
using System.IO.Ports;
using System.Timers;
using System.Reflection;

namespace bravelia.Comm.CCP
{
    /// <summary>
    /// Session status
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum SessionState : Byte
    {
        None = 0x00,
        CAL = 0x01, // Calibration
        DAQ = 0x02,
        RESUME = 0x04,
        /// <summary>
        /// Bits 0x08 to 0x20 have no name, so casting a byte with those bits set gives an unnamed
        /// value.
        /// </summary>
        STORE = 0x40,
        RUN = 0x80
    }

    /// <summary>
    /// Resource mask
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ResourceType : Byte
    {
        None = 0x00,
        CAL = 0x01, // Calibration
        DAQ = 0x02,
        PGM = 0x40 // Flash programming
    }    
}
