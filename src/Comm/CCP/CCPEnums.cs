using System;
using System.Reflection;

namespace bravelia.Comm.CCP
{
    /// <summary>
    /// Command codes of the command receive object (CRO) per CCP 2.1.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum CommandCode : byte
    {
        Connect = 0x01,
        SetMTA = 0x02,
        Dnload = 0x03,
        Upload = 0x04,
        Test = 0x05,
        StartStop = 0x06,
        Disconnect = 0x07,
        StartStopAll = 0x08,
        GetActiveCALPage = 0x09,
        SetSStatus = 0x0C,
        GetSStatus = 0x0D,
        BuildChksum = 0x0E,
        ShortUp = 0x0F,
        ClearMemory = 0x10,
        SelectCALPage = 0x11,
        GetSeed = 0x12,
        Unlock = 0x13,
        GetDAQSize = 0x14,
        SetDAQPtr = 0x15,
        WriteDAQ = 0x16,
        ExchangeID = 0x17,
        Program = 0x18,
        Move = 0x19,
        GetCCPVersion = 0x1B,
        DiagService = 0x20,
        ActionService = 0x21,
        Program6 = 0x22,
        Dnload6 = 0x23
    }

    /// <summary>
    /// Command return codes (CRC) of the command return message per CCP 2.1; the values from 0x100
    /// on are results of the master itself and never sent by a slave.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum CmdResult : ushort
    {
        OK = 0x00,
        DAQProcOverload = 0x01,
        CMDProcBusy = 0x10,
        DAQActive = 0x11,
        InternalTimeout = 0x12,
        KeyRequest = 0x18,
        SessionStateRequest = 0x19,
        ColdStartRequest = 0x20,
        CALDataInitRequest = 0x21,
        DAQListInitRequest = 0x22,
        CodeUpdateRequest = 0x23,
        UnknownCommand = 0x30,
        CommandSyntax = 0x31,
        ParOutOfRange = 0x32,
        AccessDenied = 0x33,
        Overload = 0x34,
        AccessLocked = 0x35,
        ResFuncNotAvailable = 0x36,
        /// <summary>
        /// The CRO could not be sent or the request failed on the master side.
        /// </summary>
        Generic = 0x100,
        /// <summary>
        /// No command return message within the command's timeout.
        /// </summary>
        Timeout = 0x101,
        InvalidArgument = 0x102
    }

    /// <summary>
    /// Packet id of slave frames: 0xFF command return message, 0xFE event message, lower values
    /// are DAQ PIDs.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum PIDSlaveMaster : byte
    {
        EV = 0xFE,
        ERR = 0xFF
    }
}
