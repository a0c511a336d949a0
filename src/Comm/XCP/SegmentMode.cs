using System;
using System.Reflection;

namespace bravelia.Comm.XCP {
    /// <summary>
    /// Definition of segment identifier - FREEZE bit in the mode parameter of
    /// SET_SEGMENT_MODE (XCP_SPEC V1.1):
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum SegmentMode : byte {
        /// <summary>
        /// 0 = no FREEZE
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Definition of segment identifier - FREEZE bit in the mode parameter of SET_SEGMENT_MODE
        /// <see cref="None"/> no freeze
        /// <see cref="Freeze"/> freeze
        /// </summary>
        Freeze = 0x01,
    }
}
