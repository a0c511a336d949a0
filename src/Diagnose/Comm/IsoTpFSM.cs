/*
 * Splits one outgoing request into ISO-TP (ISO 15765-2) frames and rebuilds the incoming reply,
 * tracking progress in State. The caller alternates between two calls: processRequest returns the
 * next frame to transmit while State is PendingSnd or PendingSndFC, and each received frame goes
 * to an onReceived overload. That overload moves State to PendingRcvFC, PendingSnd, PendingSndFC,
 * Success or an error value. Request and SentDataBytes drive sending, and Response,
 * mResponseBytesExpected and mResponseBS drive receiving. mCFCount and mBlockCount serve both
 * directions and are reset when a first frame arrives.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace  bravelia.Diagnose.Comm
{
    /*
    parsed  Data[0] & Nibble High
        SF                  0x00
        FF                  0x10
        CF                  0x20
        FC                  0x30

    FlowStatus Data[1] & Nibble Low
        ClearToSend         0x00
        Wait                0x01
        Overflow            0x02
    */
    /// <summary>
    /// ISO TP finite state machine
    /// </summary>
    public sealed class IsoTpFSM
    {
        /// <summary>
        /// Payload to send, kept by reference. SentDataBytes is the offset of the next unsent byte
        /// in it.
        /// </summary>
        internal readonly List<byte> Request;
        /// <summary>
        /// Rebuilt response payload without PCI bytes. It only grows and is never cleared here.
        /// </summary>
        internal readonly List<byte> Response = new List<byte>();
        internal MsgState State { get; set; } = MsgState.PendingSnd;
        internal FrameType RequestType { get; private set; }
        internal int SentDataBytes { get; private set; } = 0;

        private bool mAwaitResponse;
        private int mResponseBytesExpected = 0;
        /// <summary>
        /// Consecutive frame counter. Only its low nibble goes on the wire, so frames see it wrap
        /// from 15 to 0.
        /// </summary>
        private byte mCFCount = 0;
        /// <summary>
        /// Frames left in the current block. On send it is refilled from the peer's block size, and
        /// on receive from mResponseBS. With a block size of 0 it only falls below zero and never
        /// triggers a flow control.
        /// </summary>
        private int mBlockCount = 0;
        private byte mFrameSize = 0;

        /// <summary>
        /// Block size granted by the peer's most recent flow control frame.
        /// </summary>
        private byte mRequestBS = 0;
        /// <summary>
        /// Peer's minimum separation time after conversion by getSTminTimespan, in microseconds.
        /// </summary>
        public int RequestSTMin = 0;
        /// <summary>
        /// Block size and STmin that this side advertises in its own flow control frames.
        /// </summary>
        private byte mResponseBS = 0;
        private byte mResponseSTMin = 0;

        public IsoTpFSM(List<byte> dataToSend, bool awaitResponse, byte frameSize, byte blockSize = 0, byte stMin = 0)
        {
            this.Request = dataToSend;
            this.mAwaitResponse = awaitResponse;
            this.mFrameSize = frameSize;
            this.mResponseBS = blockSize;
            this.mResponseSTMin = stMin;

            // Largest payload that fits a single frame: one PCI byte for frames up to 8 bytes, and
            // two (escape plus length) for larger CAN FD frames. Example: frameSize 8 gives 7, so
            // a 7-byte request is SF and an 8-byte one is FF. frameSize 64 gives 62.
            int maxSfDataLen = (this.mFrameSize <= 8) ? (this.mFrameSize - 1) : (this.mFrameSize - 2);
            this.RequestType = (dataToSend.Count <= maxSfDataLen) ? FrameType.SF : FrameType.FF;
        }

        /// <summary>
        /// Converts an STmin byte to microseconds. 0x00–0x7F are milliseconds (0x0A gives 10000),
        /// 0xF1–0xF9 mean 100–900 µs (0xF3 gives 300), and every other value gives 0.
        /// </summary>
        private static int getSTminTimespan(byte stMin)
        {
            if (stMin >= 0x00 && stMin <= 0x7F)
            {
                return stMin * 1000; // milliseconds
            }
            else if (stMin >= 0xF1 && stMin <= 0xF9)
            {
                return (stMin & 0x0F) * 100; // microseconds
            }
            return 0;
        }

        /// <summary>
        /// Builds the next frame to transmit and returns the new State. frame stays null outside
        /// PendingSnd and PendingSndFC. The switch adds only PCI bytes; the payload slice of len
        /// bytes starting at SentDataBytes is appended at the end. Frames are not padded here.
        /// </summary>
        internal MsgState processRequest(out List<byte> frame)
        {
            frame = null;
            int len = 0;
            switch (this.State)
            {
                case MsgState.PendingSnd:
                    switch (this.RequestType)
                    {
                        case FrameType.SF:
                            len = this.Request.Count;
                            // Single frame
                            // PCI byte (high nibble of first byte) & data length
                            frame = new List<byte>();
                            // Payloads over 7 bytes only occur with frames larger than 8. They use
                            // the escape form: a zero PCI byte followed by a full length byte.
                            if (this.Request.Count > 7)
                            {
                                frame.Add((byte)0x00); // first byte
                                frame.Add((byte)this.Request.Count); // extra length byte
                            }
                            else
                            {
                                frame.Add((byte)(0x00 | (this.Request.Count & 15)));
                            }
                            this.State = (this.mAwaitResponse) ? MsgState.PendingRcv : MsgState.Success;
                            break;
                        case FrameType.FF:
                            frame = new List<byte>();
                            // Lengths above 4095 don't fit in 12 bits, so the escape form is used:
                            // 0x10, 0x00, then the length in four bytes. That leaves frameSize - 6
                            // payload bytes.
                            if (this.Request.Count > 4095)
                            {
                                // First frame => 32 bit length
                                frame.Add((byte)FrameType.FF); // magic identifier, first byte 0 & length in next 4 bytes
                                frame.Add((byte)0x00); // extra pci byte
                                frame.AddRange(this.Request.Count.numToArray(4));
                                len = this.mFrameSize - 6;
                            }
                            else
                            {
                                // First frame => 12 bit length
                                // magic identifier & length is given in nibbles 1 & 2
                                frame.Add((byte)((byte)FrameType.FF | ((this.Request.Count >> 8) & 0xF)));
                                frame.Add((byte)(this.Request.Count & 0xFF));
                                // Example: a 20-byte request with frameSize 8 gives PCI 0x10 0x14
                                // and carries 6 payload bytes, leaving 14 for consecutive frames.
                                len = this.mFrameSize - 2;
                            }
                            // After a first frame the sender must wait for the receiver's flow
                            // control. The next PendingSnd pass then sends consecutive frames, the
                            // first with sequence number 1.
                            this.State = MsgState.PendingRcvFC;
                            this.RequestType = FrameType.CF;
                            this.mCFCount += 1;
                            break;
                        case FrameType.CF:
                            // Each consecutive frame carries up to frameSize - 1 bytes, and the
                            // last one may be shorter. Continuing the 20-byte example: 7 bytes,
                            // then 7, reaching 20.
                            len = Math.Min(this.Request.Count - this.SentDataBytes, this.mFrameSize - 1);

                            // Consequtive frames
                            frame = new List<byte>();
                            frame.Add((byte)((byte)FrameType.CF | ((this.mCFCount) & 15)));
                            this.mCFCount += 1;

                            if (this.Request.Count == this.SentDataBytes + len)
                            {
                                this.State = (this.mAwaitResponse) ? MsgState.PendingRcv : MsgState.Success;
                            }
                            else
                            {
                                // When the peer granted a nonzero block size, the sender stops
                                // after that many consecutive frames and waits for another flow
                                // control, which refills mBlockCount.
                                if (--this.mBlockCount == 0 && this.mRequestBS > 0)
                                {
                                    this.mBlockCount = this.mRequestBS;
                                    this.State = MsgState.PendingRcvFC;
                                }
                            }
                            break;
                    }
                    break;
                case MsgState.PendingSndFC:
                    // Flow control
                    // PCI byte (high nibble of first byte), FlowStatus
                    frame = new List<byte>();
                    // Flow control with status ClearToSend (low nibble 0), followed by this side's
                    // block size and STmin. No payload follows because len stays 0.
                    frame.Add((byte)FrameType.FC);
                    frame.Add(this.mResponseBS);
                    frame.Add(this.mResponseSTMin);
                    this.State = MsgState.PendingRcv;
                    break;
            }
            if (len > 0)
            {
                frame.AddRange(this.Request.GetRange(this.SentDataBytes, len));
                this.SentDataBytes += len;
            }
            return this.State;
        }

        /// <summary>
        /// Parses CAN message and returns state.
        /// </summary>
        public MsgState onReceived(bravelia.Comm.CAN.CANFrame frame)
        {
            byte[] data = frame.Data;
            return onReceived(data);
        }

        /// <summary>
        /// Drops the first four bytes of data and parses the rest as an ISO-TP frame. Input shorter
        /// than 8 bytes leaves State unchanged.
        /// </summary>
        public MsgState onReceivedFR(byte[] data)
        {
            if (data == null || data.Length < 8)
                return this.State;
            byte[] sid = new byte[data.Length - 4];
            Array.Copy(data, 4, sid, 0, sid.Length);

            ushort unknown37 = BitConverter.ToUInt16(sid, 0);
            if (BitConverter.IsLittleEndian)
                unknown37 = unknown37.changeEndianess();
            ushort unknown0f = BitConverter.ToUInt16(sid, 2);
            if (BitConverter.IsLittleEndian)
                unknown0f = unknown0f.changeEndianess();

            return onReceived(sid);
        }

        /// <summary>
        /// Parses one received frame by the high nibble of its PCI byte, updates State and appends
        /// the payload bytes after the PCI to Response. Empty or too-short frames return the
        /// current State unchanged.
        /// </summary>
        public MsgState onReceived(byte[] data)
        {
            int idx = 0;
            int len = 0;

            if (data == null || data.Length == 0)
                return this.State;

            FrameType type = (FrameType)(data[idx] & 0xF0);
            switch (type)
            {
                case FrameType.SF:
                    // byte 1: high nibble 0, low nibble length (0-7) 
                    len = (data[idx++] & 0xF);
                    // Low nibble 0 is the CAN FD escape, with the length in the next byte. A
                    // negative response with code 0x78 (response pending in ISO 14229) gets len 0
                    // below. Nothing is stored and State is left as it was, so the caller keeps
                    // waiting for the real reply.
                    if (len == 0)
                    {
                        // byte 2: length 8-256
                        if (data.Length <= idx)
                            return this.State;
                        len = data[idx++];
                    }
                    // filter some responses E.g. 027F23787F23F8
                    if (data.Length > 3 && data[1] == 0x7F && data[3] == 0x78)
                        len = 0;
                    else
                        State = MsgState.Success;
                    break;
                case FrameType.FF:
                    if (data.Length < 2)
                        return this.State;
                    // The 12-bit length comes from the low nibble of byte 0 and all of byte 1, so
                    // 0x10 0x14 means 20 bytes. Zero selects the 32-bit form; arrayToNum reads the
                    // next four bytes and moves idx past them.
                    int bytesExpected = ((data[idx++] & 0xF) << 8) + (data[idx++] & 0xFF);
                    if (bytesExpected == 0)
                    {
                        if (data.Length < idx + 4)
                            return this.State;
                        bytesExpected = (int)data.arrayToNum(ref idx, 4);
                    }
                    // The counter is reset so the first consecutive frame (sequence 1) matches.
                    // PendingSndFC makes processRequest send a flow control next, and the rest of
                    // this frame is the first payload chunk.
                    this.mCFCount = 0;
                    this.mResponseBytesExpected = bytesExpected;
                    len = data.Length - idx;
                    this.State = MsgState.PendingSndFC;
                    this.mBlockCount = this.mResponseBS;
                    break;
                case FrameType.CF:
                    // The expected sequence is the counter mod 16, so 0 follows 15. A mismatch
                    // sets an error and stores nothing.
                    this.mCFCount += 1;
                    int nextSequenceNo = data[idx++] & 15;
                    if (this.mCFCount % 16 != nextSequenceNo)
                    {
                        this.State = MsgState.ErrUnexpectedSequenceNo;
                    }
                    else
                    {
                        len = data.Length - idx;
                        // Once the expected length is reached, len is trimmed to the missing bytes
                        // so frame padding isn't stored. Example: 20 expected, 13 stored, 7-byte
                        // payload gives Success with 7 copied.
                        if (this.mResponseBytesExpected <= (this.Response.Count + len))
                        {
                            State = MsgState.Success;
                            len = this.mResponseBytesExpected - this.Response.Count;
                        }
                        else if (this.mResponseBS > 0)
                        {
                            // With a nonzero advertised block size, another flow control is due
                            // after that many consecutive frames.
                            this.mBlockCount--;
                            if (this.mBlockCount == 0)
                            {
                                State = MsgState.PendingSndFC;
                                this.mBlockCount = this.mResponseBS;
                            }
                        }
                    }
                    break;
                case FrameType.FC:
                    // A flow control is only accepted while State is PendingRcvFC; at any other
                    // time it sets an error.
                    if (State != MsgState.PendingRcvFC)
                    {
                        State = MsgState.ErrReceivedUnexpectedFCFrame;
                    }
                    else if (data.Length < 3)
                    {
                        return this.State;
                    }
                    else
                    {
                        // Wait, or any other status, leaves State at PendingRcvFC so the next flow
                        // control is awaited. Block size and STmin are taken from every accepted
                        // flow control frame.
                        switch ((FlowStatus)(data[idx++] & 0xF))
                        {
                            case FlowStatus.Overflow:
                                this.State = MsgState.ErrFlowControlOverflow;
                                break;
                            case FlowStatus.ClearToSend:
                                this.State = MsgState.PendingSnd;
                                break;
                        }
                        this.mRequestBS = data[idx++];
                        this.mBlockCount = this.mRequestBS;
                        RequestSTMin = getSTminTimespan(data[idx++]);
                    }
                    break;
            } // end switch case
            if (len > 0)
            {
                Response.AddRange(data.Skip(idx).Take(len)); // skip pci
            }
            return this.State;
        }
    }
}
