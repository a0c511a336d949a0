/*
 * Declares the shared ISO-TP vocabulary: frame kinds, flow control states, message result codes
 * and bus types. The DoIP client also reports its diagnostic results with these message codes.
 */
using System.Threading;
using bravelia.Comm;

namespace bravelia.Diagnose.Comm
{
    /// <summary>
    /// Each value is the high nibble of the first protocol control byte, so a consecutive frame
    /// starts with 0x2n.
    /// </summary>
    public enum FrameType : byte
    {
        SF = 0x00,
        FF = 0x10,
        CF = 0x20,
        FC = 0x30
    }

    public enum FlowStatus : byte
    {
        ClearToSend = 0x00,
        Wait = 0x01,
        Overflow = 0x02
    }

    // based on [1] Section 8.4.4 Table 18
    public enum MsgState
    {
        /// <summary>
        /// Negative values mark a message still in progress and Success is 0, so any positive value
        /// is an error.
        /// </summary>
        PendingSnd = -4,
        PendingSndFC = -3,
        PendingRcvFC = -2,
        PendingRcv = -1,
        Success,
        [System.ComponentModel.Description("Message request length exeeded")]
        ErrRequestLenExceeded, //0x01
        [System.ComponentModel.Description("There is already a message to process")]
        ErrMsgInProcess, //0x02
        [System.ComponentModel.Description("Failed to send a request frame")]
        ErrSendRequest, //0x03
        [System.ComponentModel.Description("unexpected sequence number")]
        ErrUnexpectedSequenceNo, //0x04
        [System.ComponentModel.Description("Timeout awaiting consecutive frame")]
        ErrTimeoutAwaitingCFFrame, //0x05
        ErrReceivedUnexpectedFCFrame, //0x06
        [System.ComponentModel.Description("Server reported a flow control overflow")]
        ErrFlowControlOverflow, //0x07
        [System.ComponentModel.Description("Global request timeout")]
        ErrTimeout, //0x08
        [System.ComponentModel.Description("Unexpected response service id")]
        ErrUnexpectedRSID, //0x09
        [System.ComponentModel.Description("Generic error")]
        ErrGeneric
    };

    public enum IsoTpType
    {
        CAN,
        CANFD,
        FlexRay
    }
}
