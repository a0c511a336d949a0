/*
 * Parses UDS positive responses from a byte list. In each Initialize, the base class reads first
 * and advances offset; if it succeeds, the service-specific fields are read from there, moving
 * offset as they go. The sub-function types derive from RespSFBase, and their type properties are
 * only casts of its SubFunction value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bravelia.Helpers;

namespace bravelia.Diagnose.Comm.UDS
{
    /// <summary>
    /// Everything after the base fields is copied as raw timing parameter bytes; offset is not
    /// advanced past them.
    /// </summary>
    public sealed class RespTimingParameter : RespSFBase
    {
        public byte[] TimingParameters { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            TimingParameters = new byte[response.Count - offset];
            response.CopyTo(offset, TimingParameters, 0, TimingParameters.Length);
            return true;
        }
    }

    /// <summary>
    /// Only the ReportActivatedEvents sub-function is parsed, reading two bytes; any other
    /// sub-function returns false even after the base part succeeded.
    /// </summary>
    public sealed class RespResponseOnEvent : RespSFBase
    {
        public ResponseOnEventType EventType { get { return (ResponseOnEventType)SubFunction; } }
        public Byte NumberOfIdentifiedEvents { get; private set; }
        public Byte EventWindowTime { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            if (EventType == ResponseOnEventType.ReportActivatedEvents)
            {
                NumberOfIdentifiedEvents = response[offset++];
                EventWindowTime = response[offset++];
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Adds no fields; the sub-function read by the base gives the link control type.
    /// </summary>
    public sealed class RespLinkControl : RespSFBase
    {
        public LinkControlType EventType { get { return (LinkControlType)SubFunction; } }
    }

    /// <summary>
    /// Reads exactly four bytes after the base: the availability mask, the format identifier and a
    /// 2-byte DTC count.
    /// </summary>
    public sealed class RespDTCCount : RespSFBase
    {
        public DTCStatusMaskType StatusAvailabilityMask { get; private set; }
        public DTCFormatIdentifier FormatIdentifier { get; private set; }
        public UInt16 Count { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            StatusAvailabilityMask = (DTCStatusMaskType)response[offset++];
            FormatIdentifier = (DTCFormatIdentifier)response[offset++];
            Count = (UInt16)response.arrayToNum(ref offset, 2);
            return true;
        }
    }

    /// <summary>
    /// One four-byte record: a 3-byte DTC followed by its status byte.
    /// </summary>
    public struct
    DTCAndStatusRecord
    {
        public UInt32 DTC { get; private set; }
        public DTCStatusMaskType StatusOfDTC { get; private set; }

        internal
        DTCAndStatusRecord(IList<Byte> response, ref Int32 offset)
        {
            DTC = (UInt32)response.arrayToNum(ref offset, 3);
            StatusOfDTC = (DTCStatusMaskType)response[offset++];
        }
    }

    /// <summary>
    /// After the availability mask, records are read until the list ends, so the remaining length
    /// must be a multiple of four; eight bytes give two records.
    /// </summary>
    public sealed class RespDTCRecords : RespSFBase
    {
        public DTCStatusMaskType StatusAvailabilityMask { get; private set; }
        public DTCAndStatusRecord[] DTCs { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            StatusAvailabilityMask = (DTCStatusMaskType)response[offset++];
            var list = new List<DTCAndStatusRecord>();                
            while (offset < response.Count) list.Add(new DTCAndStatusRecord(response, ref offset));
            DTCs = list.ToArray();
            return true;
        }
    }

    /// <summary>
    /// Each record is preceded by a 2-byte severity value, so each loop consumes six bytes;
    /// SeverityDTCs holds only the value read last.
    /// </summary>
    public sealed class RespDTCSeverityRecords : RespSFBase
    {
        public UInt16 SeverityDTCs { get; private set; }
        public DTCStatusMaskType StatusAvailabilityMask { get; private set; }
        public DTCAndStatusRecord[] DTCs { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            StatusAvailabilityMask = (DTCStatusMaskType)response[offset++];
            var list = new List<DTCAndStatusRecord>();
            while (offset < response.Count)
            {
                SeverityDTCs = (UInt16)response.arrayToNum(ref offset, 2);
                list.Add(new DTCAndStatusRecord(response, ref offset));
            }
            DTCs = list.ToArray();
            return true;
        }
    }

    /// <summary>
    /// Adds no fields; the DTC setting type is the sub-function.
    /// </summary>
    public sealed class RespControlDTCSetting : RespSFBase
    {
        public DTCSettingType Type { get { return (DTCSettingType)SubFunction; } }
    }

    /// <summary>
    /// The format byte gives the address length in its low nibble and the size length in its high
    /// nibble. 0x24, for example, means a 4-byte address followed by a 2-byte size.
    /// </summary>
    public sealed class RespWriteMemoryByAddress : RespBase
    {
        private Byte AdrAndLengthFormatIdentifier { get; set; }
        public Byte AdrLen { get { return (Byte)(AdrAndLengthFormatIdentifier & 0xF); } }
        public Byte SizeLen { get { return (Byte)(AdrAndLengthFormatIdentifier >> 4); } }
        public UInt64 MemoryAddress { get; private set; }
        public UInt64 MemorySize { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            AdrAndLengthFormatIdentifier = response[offset++];
            MemoryAddress = (UInt64)response.arrayToNum(ref offset, AdrLen);
            MemorySize = (UInt64)response.arrayToNum(ref offset, SizeLen);
            return true;
        }
    }

    /// <summary>
    /// Reads a single 2-byte identifier after the base fields.
    /// </summary>
    public sealed class RespIdentfier : RespBase
    {
        public UInt16 Identifier { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            Identifier = (UInt16)response.arrayToNum(ref offset, 2);
            return true;
        }
    }

    /// <summary>
    /// Only the high nibble of the format byte is kept, as the byte count of the maximum block
    /// length; 0x20 means the next two bytes hold it.
    /// </summary>
    public sealed class RespRequestUpDownload : RespBase
    {
        private Byte LengthFormatIdentifier { get; set; }
        public UInt64 MaxNumberOfBlockLength { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            LengthFormatIdentifier = (Byte)(response[offset++] >> 4);
            MaxNumberOfBlockLength = (UInt64)response.arrayToNum(ref offset, LengthFormatIdentifier);
            return true;
        }
    }

    /// <summary>
    /// The sequence counter is required; UploadedData stays null when the response ends after it.
    /// </summary>
    public sealed class RespTransferData : RespBase
    {
        public Byte BlockSequenceCounter { get; private set; }
        public byte[] UploadedData { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            BlockSequenceCounter = response[offset++];
            if (response.Count > offset)
            {
                UploadedData = new byte[response.Count - offset];
                response.CopyTo(offset, UploadedData, 0, UploadedData.Length);
                offset += UploadedData.Length;
            }
            return true;
        }
    }

    /// <summary>
    /// After the 2-byte routine identifier, both the info byte and the status record are optional;
    /// a missing status record leaves RoutineStatusRecord null.
    /// </summary>
    public sealed class RespRoutineControl : RespSFBase
    {
        public UInt16 RoutineIdentifier { get; private set; }
        public Byte RoutineInfo { get; private set; }
        public byte[] RoutineStatusRecord { get; private set; }

        public override Boolean
        Initialize(List<Byte> response, ref Int32 offset)
        {
            if (!base.Initialize(response, ref offset)) return false;
            RoutineIdentifier = (UInt16)response.arrayToNum(ref offset, 2);
            if (offset < response.Count) RoutineInfo = response[offset++];
            if (response.Count > offset)
            {
                RoutineStatusRecord = new byte[response.Count - offset];
                response.CopyTo(offset, RoutineStatusRecord, 0, RoutineStatusRecord.Length);
                offset += RoutineStatusRecord.Length;
            }
            return true;
        }
    }
}
