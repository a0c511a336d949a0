using System.Runtime.InteropServices;
using bravelia.Helpers;

namespace bravelia.Comm.CCP
{
    /// <summary>
    /// Command return message (CRM): PID 0xFF, command return code, counter, then up to 5
    /// parameter bytes. Multi-byte parameters come in the ECU's byte order; changeEndianness swaps
    /// them into the host's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RespBase : IResponse
    {
        public byte PID;
        public byte CRC;
        public byte CTR;

        public virtual void changeEndianness() { }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetCCPVersion : RespBase
    {
        public byte Main;
        public byte Release;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespExchangeID : RespBase
    {
        /// <summary>
        /// Length of the slave id; EXCHANGE_ID leaves MTA0 on it, so it is read by UPLOAD.
        /// </summary>
        public byte LengthOfID;
        public byte DataTypeQualifier;
        public ResourceType Availability;
        public ResourceType Protection;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSStatus : RespBase
    {
        public SessionState SessionState;
        public byte StatusQualifier;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetActiveCALPage : RespBase
    {
        public byte Extension;
        public uint Address;

        public override void changeEndianness() => Address = Address.changeEndianess();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQSize : RespBase
    {
        /// <summary>
        /// Number of ODTs of the DAQ list.
        /// </summary>
        public byte DAQListSize;
        public byte FirstPID;
    }

    /// <summary>
    /// The seed follows as additional data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSeed : RespBase
    {
        /// <summary>
        /// 0 when the resource is not protected.
        /// </summary>
        public byte ProtectionState;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespUnlock : RespBase
    {
        /// <summary>
        /// The resources unlocked now.
        /// </summary>
        public ResourceType PrivilegeStatus;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespBuildChecksum : RespBase
    {
        /// <summary>
        /// Size of the checksum in bytes.
        /// </summary>
        public byte Size;
        public uint Checksum;

        /// <summary>
        /// The checksum takes the first Size bytes of its field.
        /// </summary>
        public override void changeEndianness() => Checksum = Size == 1 ? Checksum : Size == 2 ? ((ushort)Checksum).changeEndianess() : Checksum.changeEndianess();
    }

    /// <summary>
    /// Reply of DNLOAD, DNLOAD_6, PROGRAM and PROGRAM_6: MTA0 after the transfer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespDownload : RespBase
    {
        public byte MTA0Extension;
        public uint MTA0Address;

        public override void changeEndianness() => MTA0Address = MTA0Address.changeEndianess();
    }
}
