/*
 * Declares byte-backed enums whose numeric values are the sub-function, parameter and
 * response-code bytes of UDS (ISO 14229-1) services, so a cast to byte gives the value as it
 * travels in a request or response. RoutineIdentifierType is the only ushort-backed type, because
 * routine identifiers take two bytes. DTCStatusMaskType is a [Flags] enum whose members are single
 * bits and can be combined; the System import is there for that attribute. Casting a byte that
 * matches no member gives an unnamed value rather than an error, and ToString then returns the
 * number.
 */
using System;

namespace bravelia.Diagnose.Comm.UDS
{
    /// <summary>
    /// DiagnosticSessionControl (0x10) sub functions, ISO 14229-1.
    /// </summary>
    public enum DiagnosticSessionType : byte
    {
        /// <summary>
        /// Values start at 0x01, so default(DiagnosticSessionType) is 0, which is not a named
        /// member; an uninitialized field of this type holds no valid session.
        /// </summary>
        Default = 0x01,
        Programming = 0x02,
        ExtendedDiagnostic = 0x03,
        SafetySystemDiagnostic = 0x04
    }

    /// <summary>
    /// ECUReset (0x11) sub functions.
    /// </summary>
    public enum ResetType : byte
    {
        HardReset = 0x01,
        KeyOffOnReset = 0x02,
        SoftReset = 0x03,
        EnableRapidPowerShutDown = 0x04,
        DisableRapidPowerShutDown = 0x05
    }

    /// <summary>
    /// CommunicationControl (0x28) sub functions.
    /// </summary>
    public enum CommunicationControlType : byte
    {
        /// <summary>
        /// Here 0x00 is a member, so default(CommunicationControlType) is enableRxANDTx, which
        /// means both receive and transmit are enabled.
        /// </summary>
        enableRxANDTx = 0x00,
        enableRxANDDisableTx = 0x01,
        disableRxANDEnableTx = 0x02,
        disableRxANDTx = 0x03,
        enableRxANDDisableTxNodeIdentification = 0x04,
        disableRxANDTxNodeIdentification = 0x05
    }

    /// <summary>
    /// AccessTimingParameter (0x83) sub functions.
    /// </summary>
    public enum TimingParameterAccessType : byte
    {
        ReadExtendedTimingParameterSet = 0x01,
        SetTimingParametersToDefaultValues = 0x02,
        ReadCurrentlyActiveTimingParameters = 0x03,
        SetTimingParametersToGivenValues = 0x04
    }

    /// <summary>
    /// ControlDTCSetting (0x85) sub functions.
    /// </summary>
    public enum DTCSettingType : byte
    {
        /// <summary>
        /// Zero is not a member, so the default value of this type is neither On nor Off.
        /// </summary>
        On = 0x01,
        Off = 0x02
    }

    /// <summary>
    /// ResponseOnEvent (0x86) sub functions.
    /// </summary>
    public enum ResponseOnEventType : byte
    {
        /// <summary>
        /// StopResponseOnEvent is 0x00 and is therefore the default value of this type.
        /// </summary>
        StopResponseOnEvent = 0x00,
        OnDTCStatusChange = 0x01,
        OnTimerInterrupt = 0x02,
        OnChangeOfDataIdentifier = 0x03,
        ReportActivatedEvents = 0x04,
        StartResponseOnEvent = 0x05,
        ClearResponseOnEvent = 0x06,
        OnComparisonOfValues = 0x07
    }

    /// <summary>
    /// LinkControl (0x87) sub functions.
    /// </summary>
    public enum LinkControlType : byte
    {
        VerifyModeTransitionWithFixedParameter = 0x01,
        VerifyModeTransitionWithSpecificParameter = 0x02,
        TransitionMode = 0x03
    }

    /// <summary>
    /// ReadDataByPeriodicIdentifier (0x2A) transmission modes.
    /// </summary>
    public enum TransmissionModeType : byte
    {
        SendAtSlowRate = 0x01,
        SendAtMediumRate = 0x02,
        SendAtFastRate = 0x03,
        StopSending = 0x04
    }

    /// <summary>
    /// ReadDTCInformation (0x19) sub functions.
    /// </summary>
    public enum ReportDTCType : byte
    {
        /// <summary>
        /// The values have gaps, for example 0x05, 0x06, 0x08, 0x09, 0x10, 0x13 and 0x14 are not
        /// named; casting one of them gives an unnamed value.
        /// </summary>
        ReportNumberOfDTCByStatusMask = 0x01,
        ReportDTCByStatusMask = 0x02,
        ReportDTCSnapshotIdentification = 0x03,
        ReportDTCSnapshotRecordByDTCNumber = 0x04,
        ReportNumberOfDTCBySeverityMaskRecord = 0x07,
        ReportSupportedDTC = 0x0A,
        ReportFirstTestFailedDTC = 0x0B,
        ReportFirstConfirmedDTC = 0x0C,
        ReportMostRecentTestFailedDTC = 0x0D,
        ReportMostRecentConfirmedDTC = 0x0E,
        ReportMirrorMemoryDTCByStatusMask = 0x0F,
        ReportNumberOfMirrorMemoryDTCByStatusMask = 0x11,
        ReportNumberOfEmissionsOBDDTCByStatusMask = 0x12,
        ReportDTCWithPermanentStatus = 0x15
    }

    /// <summary>
    /// Status bits of a DTC.
    /// </summary>
    [Flags]
    public enum DTCStatusMaskType : byte
    {
        /// <summary>
        /// Each member is one bit of the status byte, so members combine with |, e.g. TestFailed |
        /// ConfirmedDTC = 0x09, and all eight members together give 0xFF.
        /// </summary>
        TestFailed = 0x01,
        TestFailedThisOperationCycle = 0x02,
        PendingDTC = 0x04,
        ConfirmedDTC = 0x08,
        TestNotCompletedSinceLastClear = 0x10,
        TestFailedSinceLastClear = 0x20,
        TestNotCompletedThisOperationCycle = 0x40,
        WarningIndicatorRequested = 0x80
    }

    /// <summary>
    /// Format of the DTCs reported by ReadDTCInformation.
    /// </summary>
    public enum DTCFormatIdentifier : byte
    {
        /// <summary>
        /// ISO15031_6 is 0x00 and is therefore the default value of this type.
        /// </summary>
        ISO15031_6 = 0x00,
        ISO14229_1 = 0x01,
        SAEJ1939_73 = 0x02,
        ISO11992_4 = 0x03,
        SAEJ2012_DA_DTCFormat_04 = 0x04
    }

    /// <summary>
    /// RequestFileTransfer (0x38) modes of operation.
    /// </summary>
    public enum ModeOfOperationType : byte
    {
        AddFile = 0x01,
        DeleteFile = 0x02,
        ReplaceFile = 0x03,
        ReadFile = 0x04,
        ReadDir = 0x05
    }

    /// <summary>
    /// RoutineControl (0x31) sub functions.
    /// </summary>
    public enum RoutineControlType : byte
    {
        StartRoutine = 0x01,
        StopRoutine = 0x02,
        RequestRoutineResults = 0x03
    }

    /// <summary>
    /// Routine identifiers.
    /// </summary>
    public enum RoutineIdentifierType : ushort
    {
        /// <summary>
        /// As a ushort the identifier takes two bytes; 0xFF00 has high byte 0xFF and low byte 0x00.
        /// </summary>
        EraseMemoryStartDownloadSequence = 0xFF00,
        CheckProgrammingDependencies = 0xFF01,
        EraseMirrorMemoryDTCs = 0xFF02
    }

    /// <summary>
    /// DynamicallyDefineDataIdentifier (0x2C) sub functions.
    /// </summary>
    public enum DynamicallyDefineType : byte
    {
        defineByIdentifier = 0x01,
        defineByMemoryAddress = 0x02,
        clearDynamicallyDefinedDataIdentifier = 0x03
    }

    /// <summary>
    /// Negative response codes, ISO 14229-1.
    /// </summary>
    public enum NegRespCode : byte
    {
        /// <summary>
        /// positiveResponse (0x00) is the default value; every other member is the code byte of a
        /// negative response.
        /// </summary>
        positiveResponse = 0x00,
        generalReject = 0x10,
        serviceNotSupported = 0x11,
        subFunctionNotSupported = 0x12,
        incorrectMessageLengthOrInvalidFormat = 0x13,
        responseTooLong = 0x14,
        busyRepeatRequest = 0x21,
        conditionsNotCorrect = 0x22,
        requestSequenceError = 0x24,
        noResponseFromSubnetComponent = 0x25,
        failurePreventsExecutionOfRequestedAction = 0x26,
        requestOutOfRange = 0x31,
        securityAccessDenied = 0x33,
        invalidKey = 0x35,
        exceedNumberOfAttempts = 0x36,
        requiredTimeDelayNotExpired = 0x37,
        uploadDownloadNotAccepted = 0x70,
        transferDataSuspended = 0x71,
        generalProgrammingFailure = 0x72,
        wrongBlockSequenceCounter = 0x73,
        /// <summary>
        /// Under ISO 14229-1 this code means the server has accepted the request but still needs
        /// time, and a final response will follow later.
        /// </summary>
        requestCorrectlyReceivedResponsePending = 0x78,
        subFunctionNotSupportedInActiveSession = 0x7E,
        serviceNotSupportedInActiveSession = 0x7F,
        rpmTooHigh = 0x81,
        rpmTooLow = 0x82,
        engineIsRunning = 0x83,
        engineIsNotRunning = 0x84,
        engineRunTimeTooLow = 0x85,
        temperatureTooHigh = 0x86,
        temperatureTooLow = 0x87,
        vehicleSpeedTooHigh = 0x88,
        vehicleSpeedTooLow = 0x89,
        throttlePedalTooHigh = 0x8A,
        throttlePedalTooLow = 0x8B,
        transmissionRangeNotInNeutral = 0x8C,
        transmissionRangeNotInGear = 0x8D,
        /// <summary>
        /// There is no member for 0x8E, so a response carrying that code casts to an unnamed value
        /// between transmissionRangeNotInGear and brakeSwitchesNotClosed.
        /// </summary>
        brakeSwitchesNotClosed = 0x8F,
        shifterLeverNotInPark = 0x90,
        torqueConverterClutchLocked = 0x91,
        voltageTooHigh = 0x92,
        voltageTooLow = 0x93
    }
}
