using bravelia.Helpers;
using bravelia.Logging;
using System;
using System.Collections.Generic;
using System.Text;

namespace bravelia.Diagnose.Comm.UDS
{
	/// <summary>
	/// Enumerates Service IDs of the services described in ISO14229-1.
	/// </summary>
	public enum SID
	{
		// Diagnostic and Communication Management
		DiagnosticSessionControl = 0x10,
		ECUReset = 0x11,
		SecurityAccess = 0x27,
		CommunicationControl = 0x28,
		TesterPresent = 0x3E,
		AccessTimingParameter = 0x83,
		SecuredDataTransmission = 0x84,
		ControlDTCSetting = 0x85,
		ResponseOnEvent = 0x86,
		LinkControl = 0x87,
		// Data Transmission
		ReadDataByIdentifier = 0x22,
		ReadMemoryByAddress = 0x23,
		ReadScalingDataByIdentifier = 0x24,
		ReadDataByPeriodicIdentifier = 0x2A,
		DynamicallyDefineDataIdentifierById = 0x2C,
		WriteDataByIdentifier = 0x2E,
		WriteMemoryByAddress = 0x3D,
		// Stored Data Transmission
		ClearDiagnosticInformation = 0x14,
		ReadDTCInformation = 0x19,
		// Input Output Control
		InputOutputControlByIdentifier = 0x2F,
		// Remote Activation of Routine
		RoutineControl = 0x31,
		// Upload Download
		RequestDownload = 0x34,
		RequestUpload = 0x35,
		TransferData = 0x36,
		RequestTransferExit = 0x37,
		RequestFileTransfer = 0x38,
	}

	/// <summary>
	/// Helper struct to store the meta information about services defined in ISO14229.
	/// </summary>
	internal struct ServiceType
	{
		#region Public Properties

		/// <summary>
		/// Gets a value indicating if the service has a subfunction.        
		/// </summary>
		/// <value>
		/// <c>true</c> if the service has subfunction; otherwise, <c>false</c>.
		/// </value>
		internal bool HasSubfunction { get; }

		#endregion Public Properties

		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceType"/> class.
		/// </summary>
		/// <param name="hasSubfunction">If set to <c>true</c> the service has a subfunction.</param>
		internal ServiceType(bool hasSubfunction)
		{
			HasSubfunction = hasSubfunction;
		}

		#endregion Public Constructors
	}

	/// <summary>
	/// Stores meta information about the services defined in ISO14229.
	/// </summary>
	public static class ServiceProperties
	{
		#region Private Fields

		/// <summary>
		/// Mapping from service to ServiceType.
		/// </summary>
		private static Dictionary<SID, ServiceType> mServiceProperties = new Dictionary<SID, ServiceType>
		{
            // Diagnostic and Communication Management
            { SID.DiagnosticSessionControl, new ServiceType(true) },
			{ SID.ECUReset, new ServiceType(true) },
			{ SID.SecurityAccess, new ServiceType(true) },
			{ SID.CommunicationControl, new ServiceType(true) },
			{ SID.TesterPresent, new ServiceType(true) },
			{ SID.AccessTimingParameter, new ServiceType(true) },
			{ SID.SecuredDataTransmission, new ServiceType(false) },
			{ SID.ControlDTCSetting, new ServiceType(true) },
			{ SID.ResponseOnEvent, new ServiceType(true) },
			{ SID.LinkControl, new ServiceType(true) },
            // Data Transmission
            { SID.ReadDataByIdentifier, new ServiceType(false) },
			{ SID.ReadMemoryByAddress, new ServiceType(false) },
			{ SID.ReadScalingDataByIdentifier, new ServiceType(false) },
			{ SID.ReadDataByPeriodicIdentifier, new ServiceType(false) },
			{ SID.DynamicallyDefineDataIdentifierById, new ServiceType(true) },
			{ SID.WriteDataByIdentifier, new ServiceType(false) },
			{ SID.WriteMemoryByAddress, new ServiceType(false) },
            // Stored Data Transmission
            { SID.ClearDiagnosticInformation, new ServiceType(false) },
			{ SID.ReadDTCInformation, new ServiceType(true) },
            // Input Output Control
            { SID.InputOutputControlByIdentifier, new ServiceType(false) },
			// Remote Activation of Routine
			{ SID.RoutineControl, new ServiceType(true) },
            // Upload Download
            { SID.RequestDownload, new ServiceType(false) },
			{ SID.RequestUpload, new ServiceType(false) },
			{ SID.TransferData, new ServiceType(false) },
			{ SID.RequestTransferExit, new ServiceType(false) },
			{ SID.RequestFileTransfer, new ServiceType(false) }
		};

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// Initializes the <see cref="ServiceProperties" /> class.
		/// </summary>
		static ServiceProperties() 
		{ }

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// Determines whether the specified SID has sub function.
		/// </summary>
		/// <param name="sid">The sid.</param>
		/// <returns>
		///   <c>true</c> if the specified SID has sub function; otherwise, <c>false</c>.
		/// </returns>
		public static bool HasSubfunction(SID sid) { return mServiceProperties[sid].HasSubfunction; }

		#endregion Public Methods
	}

	/// <summary>
	/// Represents a source data identifier in a DynamicallyDefineDataIdentifierById request.
	/// </summary>
	public struct SrcDataIdentifier
	{
		/// <summary>
		/// A pre-defined or dynamically defined DataIdentifier that will support the dynamic definition.
		/// </summary>
		public ushort Identifier { get; }
		/// <summary>
		/// Position, within source data record, of the first byte of the source data identifier/source data memory location
		/// that is being referenced to add to the dynamically defined data identifier.
		/// </summary>
		public byte PositionInSrcDataRecord { get; }
		/// <summary>
		/// Describes the byte size of each fixed memory location which is being referenced to add to the dynamically defined data identifier.
		/// </summary>
		public byte MemorySize { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SrcDataIdentifier"/> struct.
		/// </summary>
		/// <param name="identifier">The identifier.</param>
		/// <param name="positionInSrcDataRecord">The position in source data record.</param>
		/// <param name="memorySize">Size of the memory.</param>
		public SrcDataIdentifier(ushort identifier, byte positionInSrcDataRecord, byte memorySize)
		{
			Identifier = identifier;
			PositionInSrcDataRecord = positionInSrcDataRecord;
			MemorySize = memorySize;
		}

		/// <summary>
		/// Converts this instance to array.
		/// </summary>
		/// <returns></returns>
		public byte[] toArray()
		{
			List<byte> result = new List<byte>();
			result.AddRange(((long)Identifier).numToArray(2));
			result.Add(PositionInSrcDataRecord);
			result.Add(MemorySize);
			return result.ToArray();
		}
	}

	/// <summary>
	/// Represents a source data memory in a DynamicallyDefineDataIdentifierByAddress request.
	/// </summary>
	public struct SrcDataMemory
	{
		/// <summary>
		/// Gets the address.
		/// </summary>
		public UInt64 Address { get; }
		/// <summary>
		/// Gets the size.
		/// </summary>
		public UInt64 Size { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SrcDataMemory"/> struct.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="sizeLen">Len of the size.</param>
		/// <param name="size">The size.</param>
		public SrcDataMemory(UInt64 address, byte sizeLen, UInt64 size)
		{
			Address = address;
			Size = size;
		}

		/// <summary>
		/// Converts this instance to array.
		/// </summary>
		/// <param name="adrLen">Len of the address.</param>
		/// <param name="sizeLen">Len of the size.</param>
		/// <returns></returns>
		public byte[] toArray(byte adrLen, byte sizeLen)
		{
			List<byte> result = new List<byte>();
			result.AddRange(((long)Address).numToArray(adrLen));
			result.AddRange(((long)Size).numToArray(sizeLen));
			return result.ToArray();
		}
	}

	/// <summary>
	/// Abstract client implementing UDS communication based on DoIP or ISOTP layer.
	/// </summary>
	public abstract class UDSClientBase : IDisposable
	{
		#region Protected Fields

		protected internal int mLastHandledMessage;

		#endregion Protected Fields

		#region Public Fields

		public const byte NEG_RESPONSE_VALUE = 0x7F;
		public const byte POS_RESPONSE_MASK = 0x40;

		public readonly DoIp.DoIPClient DoIPClient;

		#endregion Public Fields

		#region Private Fields

		private static readonly ILog mLogger = LogManager.GetLogger(typeof(UDSClientBase));

		private readonly bravelia.Comm.CAN.ICANProvider mCANProvider;
		private readonly IsoTp mIsoTp;

        private uint mP2Client;
		private uint mP3Client;

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="UDSClientBase" /> class for ISOTP layer.
		/// </summary>
		/// <param name="canProvider">The CAN interface provider.</param>
		/// <param name="cmdId">The IsoTp command id.</param>
		/// <param name="rspId">The IsoTp response id.</param>
		/// <param name="useCANFD">If set to <c>true</c> use CANFD instead of CAN 2.0.</param>
		/// <param name="p2Client">The response timeout.</param>
		/// <param name="p3Client">The wait time between non expected responses.</param>
		/// <param name="useFillByte">If set to <c>true</c> send each CAN message with fill byte.</param>
		/// <param name="fillByte">The fill byte.</param>
		public UDSClientBase(bravelia.Comm.CAN.ICANProvider canProvider, uint cmdId, uint rspId, bool useCANFD = false, 
			uint p2Client = 50, uint p3Client = 50, bool useFillByte = true, byte fillByte = 0xff)
		{
			// Every client starts out assuming the unit is in the default session until a session
			// change succeeds.
			CurrentDiagSession = (byte)DiagnosticSessionType.Default;
			mCANProvider = canProvider;
			// The receive handler is registered before the ISO-TP layer is created; frames
			// arriving in between would reach a null layer.
			mCANProvider.registerClient(rspId, onCANReceived);
			mIsoTp = new IsoTp(cmdId, rspId, useCANFD, p2Client, p3Client, useFillByte, fillByte);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UDSClientBase" /> class for DoIP layer.
		/// </summary>
		/// <param name="doIPClient">The DoIP client/</param>
		/// <param name="p2Client">The response timeout.</param>
		/// <param name="p3Client">The wait time between non expected responses.</param>
		public UDSClientBase(DoIp.DoIPClient doIPClient, uint p2Client = 50, uint p3Client = 50)
		{
            CurrentDiagSession = (byte)DiagnosticSessionType.Default;
            // The DoIP path has no ISO-TP layer, so the setters store the timing values only
            // locally and pass P2 on each request.
            P2Client = p2Client;
			P3Client = p3Client;
			DoIPClient = doIPClient;
		}

		#endregion Public Constructors

		#region Public Properties

		/// <summary>
		/// Gets or sets the CAN id to send to.
		/// </summary>
		public uint CmdId { get => mIsoTp.CmdId; set => mIsoTp.CmdId = value; }
		/// <summary>
		/// Gets or sets the CAN id to receive.
		/// </summary>
		public uint RspId { get => mIsoTp.RspId; set => mIsoTp.RspId = value; }
		/// <summary>
		/// Gets the maximal message length incl. USD service id and sub function.
		/// </summary>
		public long MaxMsgLen { get => mIsoTp?.MaxMsgLen ?? 64 * 1024 - 12; } // DoIP: receive buffer less header and addresses
		/// <summary>
		/// Gets a value indicating whether [use C ANFD].
		/// </summary>
		/// <value>
		///   <c>true</c> if [use C ANFD]; otherwise, <c>false</c>.
		/// </value>
		public bool UseCANFD { get => mIsoTp.Type == IsoTpType.CANFD; }
		/// <summary>
		/// Measures the response timeout after a notification of (preconditioned messages.
		/// </summary>
		public uint P2Client
		{
			get => mP2Client;
			set
			{
				mP2Client = value;
				// The ISO-TP layer is null for DoIP clients, so the value is forwarded only when
				// it exists.
				if (null != mIsoTp)
				{
					mIsoTp.P2Client = value;
				}
			}
		}
		/// <summary>
		/// Defines the wait time between the end of transmission of a message (here client data) 
		/// and the beginning of the transmission of the next message or when the minimum 
		/// time P3MIN/S3Min has elapsed since the last message (default is 50 ms).
		/// </summary>
		public uint P3Client
		{
			get => mP3Client;
			set
			{
				mP3Client = value;
				if (null != mIsoTp)
				{
					mIsoTp.P3Client = value;
				}
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether [use fill byte].
		/// </summary>
		/// <value>
		///   <c>true</c> if [use fill byte]; otherwise, <c>false</c>.
		/// </value>
		public bool UseFillByte { get => mIsoTp.UseFillByte; set => mIsoTp.UseFillByte = value; }
		/// <summary>
		/// Gets or sets the fill byte.
		/// </summary>
		/// <value>
		/// The fill byte.
		/// </value>
		public byte FillByte { get => mIsoTp.FillByte; set => mIsoTp.FillByte = value; }
		/// <summary>
		/// Gets the current diag session
		/// </summary>
		/// <value>
		/// The current diag session.
		/// </value>
		public byte CurrentDiagSession { get; private set; }

		#endregion Public Properties

		#region Private Methods

		private static List<byte> buildRequest(bool awaitResponse, SID service, byte subFunction, byte[] data = null)
		{
			List<byte> tx = new List<byte> { (byte)service };
			// Setting bit 7 of the sub-function asks the unit to suppress its positive response;
			// e.g. sub-function 0x01 with awaitResponse false is sent as 0x81. A negative response
			// may still arrive.
			tx.Add(awaitResponse ? subFunction : (byte)(subFunction | IsoTp.NO_RESPONSE_MASK));
			if (null != data)
			{
				tx.AddRange(data);
			}
			return tx;
		}

		private static MsgState handleResponse<T>(MsgState state, out T response, List<byte> req, List<byte> res) where T : RespBase, new()
		{
			response = null;
			try
			{
				// With no reply buffer (suppressed positive response) or a transport failure, the
				// state is passed through and the response stays null.
				if (MsgState.Success != state || null == res)
				{
					return state;
				}

				// A reply must either be a negative response (0x7F) naming the request's service
				// id in its second byte, or a positive response whose first byte is the request id
				// plus 0x40 (e.g. 0x22 answered by 0x62). Anything else is treated as a reply to a
				// different request.
				if ((NEG_RESPONSE_VALUE == res[0] && res[1] != req[0]) || 
					(NEG_RESPONSE_VALUE != res[0] && res[0] != (req[0] | POS_RESPONSE_MASK))) // communication mixup
				{
					return MsgState.ErrUnexpectedRSID;
				}

				response = new T();
                int offset = 0;
                response.Initialize(res, ref offset);
				return state;
			}
			catch
			{
				return MsgState.ErrGeneric;
			}
		}

		private void onCANReceived(object sender, bravelia.Comm.CAN.CANEventArgs e)
		{
			mIsoTp.onReceived(e.Frame);
		}

		#endregion Private Methods

		#region Public Methods

		#region IDisposable

		/// <summary>
		/// Frees resources.
		/// </summary>
		public virtual void Dispose()
		{
			// The CAN handler is removed first so no frame is delivered to the ISO-TP layer while
			// it is being disposed.
			mCANProvider?.unregisterClient(onCANReceived);
            DoIPClient?.Dispose();
			mIsoTp?.Dispose();
		}

		#endregion IDisposable

		private static byte getParSize(long param)
		{
			// Picks the smallest of 1, 2, 4 or 8 bytes that holds the value; e.g. 0x1234 gives 2
			// and 0x12345 gives 4. Negative values give 1.
			return (byte)(param > UInt32.MaxValue ? 8 : param > UInt16.MaxValue ? 4 : param > byte.MaxValue ? 2 : 1);
		}

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="string" /> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// The type name is always that of UDSClient, not of the actual derived type.
			string typeName = typeof(UDSClient).Name;
			string channelInfo = null == DoIPClient
				? bravelia.Comm.CAN.CANProvider.toCANIDPairString(CmdId, RspId)
				: $"DoIP {DoIPClient.RemoteEp} ({DoIPClient.SrcAdr:X}/{DoIPClient.DstAdr:X})";
			return typeName + " on " + channelInfo;
		}

		#endregion Public Methods

		#region Public Functions

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSession</c> object.
		/// </returns>
		public MsgState DiagnosticSessionControl(out RespSession response, DiagnosticSessionType sf, bool awaitResponse = true) =>
			executeService(out response, SID.DiagnosticSessionControl, (byte)sf, awaitResponse: awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespReset</c> object.
		/// </returns>
		public MsgState EcuReset(out RespReset response, ResetType sf, bool awaitResponse = true) =>
			executeService(out response, SID.ECUReset, (byte)sf, awaitResponse: awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSecurityAccess</c> object.
		/// </returns>
		public MsgState SecurityAccessRequestSeed(out RespSecurityAccess response, byte securityAccessType, byte[] securityAccessDataRecord = null) =>
			executeService(out response, SID.SecurityAccess, securityAccessType, securityAccessDataRecord);

		/// <param name="response">The response.</param>
		/// <param name="securityAccessType">Type of the security access.</param>
		/// <param name="securityKey">The security key.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSecurityAccess</c> object.
		/// </returns>
		public MsgState SecurityAccessSendKey(out RespSecurityAccess response, byte securityAccessType, byte[] securityKey, bool awaitResponse = true) =>
			executeService(out response, SID.SecurityAccess, securityAccessType, securityKey, awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSFBase</c> object.
		/// </returns>
		public MsgState CommunicationControl(out RespSFBase response, CommunicationControlType sf, byte communicationType, ushort nodeId, bool awaitResponse = true)
		{
			List<byte> data = new List<byte> { communicationType };
			switch (sf)
			{
				case CommunicationControlType.enableRxANDDisableTxNodeIdentification:
				case CommunicationControlType.disableRxANDTxNodeIdentification:
					// Only these two sub-functions carry a two-byte node id after the
					// communication type.
					data.AddRange(((long)nodeId).numToArray(2));
					break;
			}
			return executeService(out response, SID.CommunicationControl, (byte)sf, data.ToArray(), awaitResponse);
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSFBase</c> object.
		/// </returns>
		public MsgState TesterPresent(out RespSFBase response, bool awaitResponse = true) => 
			executeService(out response, SID.TesterPresent, (byte)0x00, awaitResponse: awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespTimingParameter</c> object.
		/// </returns>
		public MsgState AccessTimingSercice(out RespTimingParameter response, TimingParameterAccessType sf, byte[] data, bool awaitResponse = true) =>
			executeService(out response, SID.AccessTimingParameter, (byte)sf, data, awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespBase</c> object .
		/// </returns>
		public MsgState SecuredDataTransmission(out RespBase response, byte[] data) => executeService(out response, SID.SecuredDataTransmission, data);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespControlDTCSetting</c> object.
		/// </returns>
		public MsgState ControlDTCSetting(out RespControlDTCSetting response, DTCSettingType sf, bool awaitResponse = true) =>
			executeService(out response, SID.ControlDTCSetting, (byte)sf, awaitResponse: awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespResponseOnEvent</c> object.
		/// </returns>
		public MsgState ResponseOnEvent(out RespResponseOnEvent response, ResponseOnEventType sf, byte eventWinowTime, byte[] data = null, bool awaitResponse = true)
		{
			List<byte> dataList = new List<byte> { eventWinowTime };
			if (data != null)
			{
				dataList.AddRange(data);
			}
			return executeService(out response, SID.ResponseOnEvent, (byte)sf, dataList.ToArray(), awaitResponse);
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespLinkControl</c> object.
		/// </returns>
		public MsgState LinkControl(out RespLinkControl response, LinkControlType sf, byte[] data = null, bool awaitResponse = true) =>
			executeService(out response, SID.LinkControl, (byte)sf, data, awaitResponse);

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespData</c> object.
		/// </returns>
		public MsgState ReadDataByIdentifier(out RespData response, params ushort[] identifiers)
		{
			List<byte> data = new List<byte>();
			foreach (ushort id in identifiers)
			{
				data.AddRange(((long)id).numToArray(2));
			}
			return executeService(out response, SID.ReadDataByIdentifier, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <param name="size">The size in bytes.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespData</c> object.
		/// </returns>
		public MsgState ReadMemoryByAddress(out RespData response, long address, long size)
		{
			byte adrParSize = getParSize(address);
			byte sizeParSize = getParSize(size);
			// The requested size is bounded by the transport's maximum message length minus one
			// byte for the response service id.
			if (size > MaxMsgLen - 1)
				throw new ArgumentException($"Parameter must be <= {MaxMsgLen - 1}", nameof(size));

			List<byte> data = new List<byte>();
			// The format byte holds the size length in the high nibble and the address length in
			// the low nibble; e.g. address 0x8000 and size 0x10 give 0x12.
			data.Add((byte)((sizeParSize << 4) + adrParSize));
			data.AddRange(address.numToArray(adrParSize));
			data.AddRange(size.numToArray(sizeParSize));

			return executeService(out response, SID.ReadMemoryByAddress, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespData</c> object.
		/// </returns>
		public MsgState ReadScalingDataByIdentifier(out RespData response, ushort identifier)
		{
			List<byte> data = new List<byte>();
			data.AddRange(((long)identifier).numToArray(2));

			return executeService(out response, SID.ReadScalingDataByIdentifier, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <param name="identifierIds">The identifier ids.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespData</c> object.
		/// </returns>
		public MsgState ReadDataByPeriodicIdentifier(out RespData response, TransmissionModeType sf, byte[] identifierIds = null)
		{
			List<byte> data = new List<byte>();
			data.Add((byte)sf);
			if (identifierIds != null)
			{
				data.AddRange(identifierIds);
			}
			return executeService(out response, SID.ReadDataByPeriodicIdentifier, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <param name="src">The src.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespDynamicallyDefine</c> object.
		/// </returns>
		public MsgState DynamicallyDefineDataIdentifierById(out RespDynamicallyDefine response, ushort dynId, SrcDataIdentifier[] src, 
			bool awaitResponse = true)
		{
			// Dynamically defined identifiers are accepted only in the range 0xF200 to 0xF3FF
			// inclusive.
			if (dynId < 0xf200 || dynId > 0xf3ff)
			{
				throw new ArgumentException("Parameter must be > 0xf200 and < 0xf3ff!", nameof(dynId));
			}

			List<byte> data = new List<byte>();
			data.AddRange(((long)dynId).numToArray(2));
			foreach (SrcDataIdentifier did in src)
			{
				data.AddRange(did.toArray());
			}

			return executeService(out response, SID.DynamicallyDefineDataIdentifierById, (byte)DynamicallyDefineType.defineByIdentifier, data.ToArray(), awaitResponse);
		}

		/// <param name="response">The response.</param>
		/// <param name="srcAdrLen">Length of the source address.</param>
		/// <param name="srcSizeLen">Length of the source size.</param>
		/// <param name="src">The src.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespDynamicallyDefine</c> object.
		/// </returns>
		public MsgState DynamicallyDefineDataIdentifierByAdr(out RespDynamicallyDefine response, ushort dynId, byte srcAdrLen, byte srcSizeLen,
			SrcDataMemory[] src, bool awaitResponse = true)
		{
			if (dynId < 0xf200 || dynId > 0xf3ff)
			{
				throw new ArgumentException("Parameter must be > 0xf200 and < 0xf3ff!", nameof(dynId));
			}
			// Both lengths share one format byte as nibbles, so each must fit in four bits.
			if (srcSizeLen > 15)
			{
				throw new ArgumentException("Parameter must be <= 0x0f!", nameof(srcSizeLen));
			}
			if (srcAdrLen > 15)
			{
				throw new ArgumentException("Parameter must be <= 0x0f!", nameof(srcAdrLen));
			}

			List<byte> data = new List<byte>();
			data.AddRange(((long)dynId).numToArray(2));
			// Size length goes in the high nibble and address length in the low nibble, matching
			// the per-entry encoding done by SrcDataMemory.toArray.
			data.Add((byte)((srcSizeLen << 4) | srcAdrLen));
			foreach (SrcDataMemory mem in src)
			{
				data.AddRange(mem.toArray(srcAdrLen, srcSizeLen));
			}

			return executeService(out response, SID.DynamicallyDefineDataIdentifierById, (byte)DynamicallyDefineType.defineByMemoryAddress, data.ToArray(), awaitResponse);
        }

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespDynamicallyDefine</c> object.
		/// </returns>
		public MsgState DynamicallyClearDataIdentifier(out RespDynamicallyDefine response, ushort dynId,  bool awaitResponse = true)
		{
			List<byte> data = new List<byte>();
			data.AddRange(((long)dynId).numToArray(2));
			return executeService(out response, SID.DynamicallyDefineDataIdentifierById, (byte)DynamicallyDefineType.clearDynamicallyDefinedDataIdentifier, data.ToArray(), awaitResponse);
        }

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespIdentfier</c> object.
		/// </returns>
		public MsgState WriteDataByIdentifier(out RespIdentfier response, ushort identifier, byte[] data)
		{
			List<byte> da = new List<byte>();
			da.AddRange(((long)identifier).numToArray(2));
			da.AddRange(data);
			return executeService(out response, SID.WriteDataByIdentifier, da.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <param name="size">The size in bytes.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespWriteMemoryByAddress</c> object.
		/// </returns>
		public MsgState WriteMemoryByAddress(out RespWriteMemoryByAddress response, long address, long size, byte[] data)
		{
			byte adrParSize = getParSize(address);
			byte sizeParSize = getParSize(size);
			if (size > MaxMsgLen - 1)
				throw new ArgumentException($"Parameter must be <= {MaxMsgLen - 1}", nameof(size));

			List<byte> da = new List<byte>();
			da.Add((byte)((sizeParSize << 4) | adrParSize));
			da.AddRange(address.numToArray(adrParSize));
			da.AddRange(size.numToArray(sizeParSize));
			da.AddRange(data);

			return executeService(out response, SID.WriteMemoryByAddress, da.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespBase</c> object.
		/// </returns>
		public MsgState ClearDiagnosticInformation(out RespBase response, uint groupOfDTC = 0x00ffffff)
		{
			return executeService(out response, SID.ClearDiagnosticInformation, ((long)groupOfDTC).numToArray(3));
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespDTCCount</c> object.
		/// </returns>
		public MsgState ReadDTCInformationCount(out RespDTCCount response, ReportDTCType sf, DTCStatusMaskType statusMask, ushort severityMask = 0x0000)
		{
			// Verify sub function
			switch (sf)
			{
				case ReportDTCType.ReportNumberOfDTCByStatusMask:
				case ReportDTCType.ReportNumberOfDTCBySeverityMaskRecord:
				case ReportDTCType.ReportNumberOfEmissionsOBDDTCByStatusMask:
				case ReportDTCType.ReportNumberOfMirrorMemoryDTCByStatusMask:
                    break;
				default:
					throw new ArgumentException("wrong function call");
			}

			// Create request parameters
			List<byte> data = new List<byte>();
			data.Add((byte)statusMask);
			// The severity mask is appended only when non-zero, so a zero mask yields a request
			// with just the status mask.
			if (severityMask > 0)
			{
				data.AddRange(((long)severityMask).numToArray(2));
			}

			// Execute service
			return executeService(out response, SID.ReadDTCInformation, (byte)sf, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespDTCRecords</c> object.
		/// </returns>
		public MsgState ReadDTCInformationRecords(out RespDTCRecords response, ReportDTCType sf, DTCStatusMaskType statusMask = 0x00)
		{
			// Create request parameters
			List<byte> data = new List<byte>();

			// add sub function parameters
			switch (sf)
			{
				case ReportDTCType.ReportDTCByStatusMask:
				case ReportDTCType.ReportMirrorMemoryDTCByStatusMask:
				case ReportDTCType.ReportNumberOfEmissionsOBDDTCByStatusMask:
					data.Add((byte)statusMask);
					// These sub-functions carry a status mask byte and then continue into the
					// shared send below; the others are sent with no parameters.
					goto case ReportDTCType.ReportSupportedDTC;
				case ReportDTCType.ReportSupportedDTC:
				case ReportDTCType.ReportFirstTestFailedDTC:
				case ReportDTCType.ReportFirstConfirmedDTC:
				case ReportDTCType.ReportMostRecentTestFailedDTC:
				case ReportDTCType.ReportMostRecentConfirmedDTC:
				case ReportDTCType.ReportDTCWithPermanentStatus:
					return executeService(out response, SID.ReadDTCInformation, (byte)sf, data.ToArray());

				default:
					throw new ArgumentException("wrong function call");
			}
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespSFBase</c> object.
		/// </returns>
		public MsgState ReadDTCInformation(out RespSFBase response, ReportDTCType sf, uint groupOfDTC = 0x00, byte snapshotRecordNumber = 0x00, bool awaitResponse = true)
		{
			// Create request parameters
			List<byte> data = new List<byte>();
			// add sub function parameters
			if (sf != ReportDTCType.ReportDTCSnapshotIdentification)
			{
				if (sf == ReportDTCType.ReportDTCSnapshotRecordByDTCNumber)
				{
					data.AddRange(((long)groupOfDTC).numToArray(3));
					data.Add(snapshotRecordNumber);
				}
				else
				{
					throw new ArgumentException("wrong function call");
				}
			}
			return executeService(out response, SID.ReadDTCInformation, (byte)sf, data.ToArray(), awaitResponse);
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespIdentfier</c> object.
		/// </returns>
		public MsgState InputOutputControlByIdentifier(out RespIdentfier response, ushort identifier)
		{
			return executeService(out response, SID.InputOutputControlByIdentifier, ((long)identifier).numToArray(2));
		}

		/// <param name="response">The response.</param>
		/// <param name="size">The size in bytes.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespRequestUpDownload</c> object.
		/// </returns>
		public MsgState RequestDownload(out RespRequestUpDownload response, long address, long size, byte adrAndLenFmt = 0x00, byte compressionMethod = 0x00, byte encryptionMethod = 0x00)
		{
			return ReqUpDownload(out response, SID.RequestDownload, address, size, adrAndLenFmt, compressionMethod, encryptionMethod);
		}

		/// <param name="response">The response.</param>
		/// <param name="size">The size in bytes.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespRequestUpDownload</c> object.
		/// </returns>
		public MsgState RequestUpload(out RespRequestUpDownload response, long address, long size, byte adrAndLenFmt = 0x00, byte compressionMethod = 0x00, byte encryptionMethod = 0x00)
		{
			return ReqUpDownload(out response, SID.RequestUpload, address, size, adrAndLenFmt, compressionMethod, encryptionMethod);
		}

		private MsgState ReqUpDownload(out RespRequestUpDownload response, SID sid, long address, long size, byte adrLenFormat, byte compressionMethod, byte encryptionMethod)
		{
			if (sid != SID.RequestUpload && sid != SID.RequestDownload)
			{
				throw new ArgumentException("Wrong service id", nameof(sid));
			}
			if (compressionMethod > 15)
			{
				throw new ArgumentException("Parameter must be <= 0x0f!", nameof(compressionMethod));
			}
			if (encryptionMethod > 15)
			{
				throw new ArgumentException("Parameter must be <= 0x0f!", nameof(encryptionMethod));
			}

			// A zero format lets the address and size lengths be chosen from the values
			// themselves; a non-zero format is used as given and its nibbles decide how many bytes
			// are written.
			if (adrLenFormat == 0)
			{
				adrLenFormat = (byte)((getParSize(size) << 4) | getParSize(address));
			}

			List<byte> data = new List<byte>();
			// Compression method goes in the high nibble and encryption method in the low nibble,
			// which is why each is limited to 15.
			data.Add((byte)((compressionMethod << 4) | encryptionMethod));
			data.Add(adrLenFormat);
			data.AddRange(address.numToArray(adrLenFormat & 0x0f));
			data.AddRange(size.numToArray(adrLenFormat >> 4));
			return executeService(out response, sid, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespTransferData</c> object.
		/// </returns>
		public MsgState TransferData(out RespTransferData response, byte blockSequenceCounter, byte[] dataToDownload = null)
		{
            List<byte> data = new List<byte>();
			data.Add(blockSequenceCounter);
			if (null != dataToDownload)
			{
				data.AddRange(dataToDownload);
			}

			return executeService(out response, SID.TransferData, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespData</c> object.
		/// </returns>
		public MsgState RequestTransferExit(out RespData response, byte[] data = null)
		{
            return executeService(out response, SID.RequestTransferExit, data);
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespBase</c> object.
		/// </returns>
		public MsgState RequestFileTransfer(out RespBase response, ModeOfOperationType sf, string filePathAndName)
		{
			List<byte> data = new List<byte>();
			data.Add((byte)sf);
			// The two-byte length is the character count; it equals the byte count only because
			// the name is encoded as ASCII, one byte per character.
			data.AddRange(((long)filePathAndName.Length).numToArray(2));
			data.AddRange(Encoding.ASCII.GetBytes(filePathAndName));
			return executeService(out response, SID.RequestFileTransfer, data.ToArray());
		}

		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespRoutineControl</c> object.
		/// </returns>
		public MsgState RoutineControl(out RespRoutineControl response, RoutineControlType sf, ushort routineIdentifier, byte[] routineControlOptionRecord = null, bool awaitResponse = true)
		{
			List<byte> data = new List<byte>();
			data.AddRange(((long)routineIdentifier).numToArray(2));
			if (routineControlOptionRecord != null)
			{
				data.AddRange(routineControlOptionRecord);
			}
			return executeService(out response, SID.RoutineControl, (byte)sf, data.ToArray(), awaitResponse);
		}
		/// <param name="response">The response.</param>
		/// <returns>
		/// Returns the message state; the ECU response is provided as <c>RespRoutineControl</c> object.
		/// </returns>
		public MsgState RoutineControl(out RespRoutineControl response, RoutineControlType sf, RoutineIdentifierType routineIdentifier, byte[] routineControlOptionRecord = null, bool awaitResponse = true)
		{
			return RoutineControl(out response, sf, (UInt16)routineIdentifier, routineControlOptionRecord, awaitResponse);
		}

		#endregion Public Functions

		#region Public Methods

		/// <summary>
		/// Sends and receives a UDS service with sub function.
		/// </summary>
		/// <typeparam name="T">The response type.</typeparam>
		/// <param name="response">The response.</param>
		/// <param name="service">The service id.</param>
		/// <param name="subFunction">The subfunction.</param>
		/// <param name="data">The data.</param>
		/// <param name="awaitResponse">if set to <c>true</c> don't suppress ECU positive response</param>
		/// <returns>
		/// Returns the message state.
		/// </returns>
		public MsgState executeService<T>(out T response, SID service, byte subFunction, byte[] data = null, bool awaitResponse = true) where T : RespSFBase, new()
		{
			List<byte> tx = buildRequest(awaitResponse, service, subFunction, data);
			// A null receive buffer tells the transport not to wait for a reply when the positive
			// response is suppressed.
			List<byte> rx = awaitResponse ? new List<byte>() : null;
			// With no ISO-TP layer the DoIP client is used; exactly one of the two is set,
			// depending on the constructor.
			MsgState state = null == mIsoTp ? DoIPClient.DiagnoseRequest((int)P2Client, tx, rx) : mIsoTp.sendRequest(mCANProvider, tx, rx);
			state = handleResponse(state, out response, tx, rx);
			updateStates(state, response, service, subFunction);
			return state;
		}

		/// <summary>
		/// Sends and receives a UDS service without sub function.
		/// </summary>
		/// <typeparam name="T">The response type.</typeparam>
		/// <param name="response">The response.</param>
		/// <param name="service">The service id.</param>
		/// <param name="data">The data.</param>
		/// <returns>
		/// Returns the message state.
		/// </returns>
		public MsgState executeService<T>(out T response, SID service, byte[] data = null) where T : RespBase, new()
		{
			List<byte> tx = new List<byte> { (byte)service };
			List<byte> rx = new List<byte>();
			if (data != null)
			{
				tx.AddRange(data);
			}
			MsgState state = null == mIsoTp ? DoIPClient.DiagnoseRequest((int)P2Client, tx, rx) : mIsoTp.sendRequest(mCANProvider, tx, rx);
			state = handleResponse(state, out response, tx, rx);
			// For services without a sub-function the first data byte, or 0xFF when there is no
			// data, is passed as the sub-function value for state tracking.
			updateStates(state, response, service, null == data ? (byte)0xff : data[0]);
			return state;
		}

		private void updateStates(MsgState result, RespBase response, SID service, byte subFunction)
		{
			if (MsgState.Success != result)
			{
				return;
			}
			// The time of the last successful exchange is recorded for every positive or negative
			// reply that was parsed and for every request whose positive response was suppressed.
			mLastHandledMessage = Environment.TickCount;

			switch (service)
			{
				// The tracked session changes when the unit answers DiagnosticSessionControl
				// positively or the positive response was suppressed; a negative reply carries a
				// non-zero error code and leaves it unchanged.
				case SID.DiagnosticSessionControl:
					if (null == response || 0 == response.ErrorCode)
					{
						CurrentDiagSession = subFunction;
						if (null != response)
						{
							RespSession rs = (RespSession)response;
							mLogger.Debug($"{response.ServiceID} P2SevrerMax={rs.P2ServerMax} P2ExServerMax={rs.P2ExServerMax}");
						}
					}
					break;
				// A successful reset returns the unit to the default session, so the tracked
				// session is reset to match.
				case SID.ECUReset:
                    if (null == response || 0 == response.ErrorCode)
					{
						CurrentDiagSession = (byte)DiagnosticSessionType.Default;
					}
					break;
				default:
					break;
			}
		}

		#endregion Public Methods
	}
}
