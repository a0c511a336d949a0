using System;
using System.Reflection;

namespace bravelia.Comm.XCP {
    /// <summary>
    /// Bits of the GET_ID mode response. A value of 0, with neither bit set, has no named member.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum GetIDRespType : byte {
        /// <summary>0 = no data transfer mode supported</summary>
        TRANSFER_MODE = 0x01,
        /// <summary>
        /// 0 = no encrypted or compressed data format supported
        /// 1 = encrypted or compressed data format supported for 
        /// block / interleaved upload and / or download
        /// </summary>
        COMPRESSED_ENCRYPTED = 0x02
    }
}
