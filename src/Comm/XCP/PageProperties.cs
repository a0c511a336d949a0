using System;

namespace bravelia.Comm.XCP {
    /// <summary>
    /// Each calibration segment is associated with an logical data storage location
    /// number.
    /// The data storage location number identifies a location, where calibration
    /// data is stored, in non volatile or volatile memory (for example in flash or
    /// in direct or indirect mapped RAM).
    /// The data storage location numbers for ECU_ACCESS_DONTCARE and
    /// <see cref="XCP_READ_ACCESS_DONTCARE"/>
    /// <see cref="XCP_WRITE_ACCESS_DONTCARE"/> pages must be 0.
    /// These are defined by the properties:
    /// 0000 1111 calibration / programming access (ECU and/or XCP)
    /// 0000 11.. normal page access
    /// 0000 1.1. preferred read access for coherent reference pages
    /// 0000 1..1 preferred write access for working pages
    /// ECU_ACCESS_WITH_XCP, <see cref="XCP_READ_ACCESS_WITH_ECU"/>,
    /// <see cref="XCP_WRITE_ACCESS_WITH_ECU"/>
    /// ECU_ACCESS_DONTCARE, <see cref="XCP_READ_ACCESS_DONTCARE"/>,
    /// <see cref="XCP_WRITE_ACCESS_DONTCARE"/>, used only one time,
    /// XCP_READ_ACCESS_DONTCARE, XCP_WRITE_ACCESS_DONTCARE
    /// ECU_ACCESS_WITH_XCP, <see cref="XCP_READ_ACCESS_WITH_ECU"/>,
    /// XCP_WRITE_ACCESS_NOT_ALLOWED
    /// ECU_ACCESS_WITH_XCP, <see cref="XCP_READ_ACCESS_WITH_ECU"/>,
    /// XCP_WRITE_ACCESS_WITH_ECU,  <= normal page case
    /// ECU_ACCESS_WITH_XCP, XCP_READ_ACCESS_NOT_ALLOWED,
    /// <see cref="XCP_WRITE_ACCESS_WITH_ECU"/>
    /// ECU_ACCESS_WITH_XCP,  <= XCP coherency case
    /// <see cref="XCP_READ_ACCESS_WITH_ECU"/>,
    /// XCP_WRITE_ACCESS_NOT_ALLOWED
    /// </summary>
    [Flags]
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum PageProperties : byte {
        /// <summary>
        /// Each access kind uses a pair of bits: ECU access in bits 0-1, XCP read in 2-3, XCP write
        /// in 4-5. Bits 6 and 7 have no member, and neither has 0.
        /// </summary>
        ECUAccessWithoutXCP = 0x01,
        ECUAccessWithXCP = 0x02,

        XCPReadAccessWithoutECU = 0x04,
        XCPReadAccessWithECU = 0x08,

        XCPWriteAccessWithoutECU = 0x10,
        /// <summary>
        /// The normal page case combines ECUAccessWithXCP, XCPReadAccessWithECU and
        /// XCPWriteAccessWithECU: 0x02 | 0x08 | 0x20 = 0x2A.
        /// </summary>
        XCPWriteAccessWithECU = 0x20
    }
}
