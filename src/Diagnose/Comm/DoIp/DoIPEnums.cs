namespace bravelia.Diagnose.Comm.DoIp
{
    /// <summary>
    /// Protocol version of the DoIP header, ISO 13400-2.
    /// </summary>
    public enum ProtocolVersion : byte
    {
        ISO_13400_2010 = 0x01,
        ISO_13400_2012 = 0x02,
        ISO_13400_2019 = 0x03
    }

    /// <summary>
    /// Payload types of the DoIP header.
    /// </summary>
    public enum DoIPType : ushort
    {
        Nack = 0x0000,
        VehicleIdRequest = 0x0001,
        VehicleIdRequestEID = 0x0002,
        VehicleIdRequestVIN = 0x0003,
        VehicleIdResponse = 0x0004,
        RoutingActivationRequest = 0x0005,
        RoutingActivationResponse = 0x0006,
        AliveCheckRequest = 0x0007,
        AliveCheckResponse = 0x0008,
        EntityStatusRequest = 0x4001,
        EntityStatusResponse = 0x4002,
        DiagnosticPowerModeRequest = 0x4003,
        DiagnosticPowerModeResponse = 0x4004,
        DiagnosticMessage = 0x8001,
        DiagnosticMessageAck = 0x8002,
        DiagnosticMessageNack = 0x8003
    }

    /// <summary>
    /// Generic header negative acknowledge codes.
    /// </summary>
    public enum NackCode : byte
    {
        IncorrectPatternFormat = 0x00,
        UnknownPayloadType = 0x01,
        MessageTooLarge = 0x02,
        OutOfMemory = 0x03,
        InvalidPayloadLength = 0x04,
        None = 0xFF
    }

    /// <summary>
    /// Outcome of a request sent to a DoIP entity.
    /// </summary>
    public enum ResponseState
    {
        Ok,
        Ack,
        Nack,
        Timeout,
        SendFailed
    }

    public enum NodeType : byte
    {
        Gateway = 0x00,
        Node = 0x01
    }

    public enum PowerMode : byte
    {
        NotReady = 0x00,
        Ready = 0x01,
        NotSupported = 0x02
    }

    /// <summary>
    /// VIN/GID synchronisation status of a vehicle identification response.
    /// </summary>
    public enum SynchStatus : byte
    {
        Synchronized = 0x00,
        Incomplete = 0x10,
        Unknown = 0xFF
    }
}
