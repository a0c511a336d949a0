using bravelia.Helpers;
using System;
using System.Collections.Generic;

namespace bravelia.Diagnose.Comm.UDS
{
	/// <summary>
	/// Represents a base response object for EUC responses.
	/// </summary>
	public class RespBase
	{
		/// <summary>
		/// Gets the service id.
		/// </summary>
		public SID ServiceID { get; protected set; }
		/// <summary>
		/// Gets the error code - value is zero if no error occured.
		/// </summary>
		public byte ErrorCode { get; protected set; }

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns>
		/// Returns <c>true</c> for positive response and <c>false</c> for negative response.
		/// </returns>
		public virtual bool Initialize(List<byte> response, ref int offset)
		{
			// A negative reply has the layout 0x7F, requested service id, error code; the offset
			// is left after the error code.
			if (response[offset++] == UDSClientBase.NEG_RESPONSE_VALUE)
			{
				ServiceID = (SID)response[offset++];
				ErrorCode = response[offset++];
				return false;
			}
			// For a positive reply the service id is recovered by clearing the 0x40 response bit,
			// e.g. 0x50 gives DiagnosticSessionControl.
			ServiceID = (SID)(response[offset - 1] & ~UDSClientBase.POS_RESPONSE_MASK);
			return true;
		}
	}

	/// <summary>
	/// Represents a response with sub function.
	/// </summary>
	public class RespSFBase : RespBase
	{
		/// <summary>
		/// Gets the sub function id of the Service.
		/// </summary>
		public ushort SubFunction { get; protected set; }

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
			if (!base.Initialize(response, ref offset))
			{
				return false;
			}
			// Only positive replies reach here, so the byte after the service id is the echoed
			// sub-function.
			SubFunction = response[offset++]; // sub function
			return true;
		}
	}

	public class RespDynamicallyDefine : RespSFBase
	{
		/// <summary>
		/// Gets the identifier.
		/// </summary>
		public ushort Identifier { get; protected set; }

		/// <summary>
		/// Initializes the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
			if (!base.Initialize(response, ref offset))
			{
				return false;
			}
			Identifier = (ushort)response.arrayToNum(ref offset, 2);
			return true;
		}
	}

	public sealed class RespData : RespBase
	{
		/// <summary>
		/// Gets the ECU data of the response.
		/// </summary>
		public byte[] Data { get; private set;}

		/// <summary>
		/// Initializes the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
            if (!base.Initialize(response, ref offset))
			{
				return false;
			}
			// All bytes remaining after the service id are taken as data, so the array is empty
			// when nothing follows.
			Data = new byte[response.Count - offset];
            response.CopyTo(offset, Data, 0, Data.Length);
			return true;
		}
	}

	public sealed class RespSession : RespSFBase
	{
		public UInt16 P2ServerMax { get; private set; }
		public UInt32 P2ExServerMax { get; private set; }

		/// <summary>
		/// Initializes the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
			if (!base.Initialize(response, ref offset))
			{
				return false;
			}
			// Both timing fields are optional; each is read only when bytes remain after the
			// sub-function.
			if (response.Count >= offset + 1)
			{
				P2ServerMax = (ushort)response.arrayToNum(ref offset, 2);
			}
			if (response.Count >= offset + 1)
			{
				// The extended timeout is sent in units of 10 ms and stored in milliseconds; e.g.
				// 0x01F4 (500) becomes 5000.
				P2ExServerMax = 10 * (uint)response.arrayToNum(ref offset, 2);
			}
			return true;
		}
	}

	public sealed class RespReset : RespSFBase
	{
		public byte PowerDownTime { get; private set; }

		/// <summary>
		/// Initializes the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
			if (!base.Initialize(response, ref offset))
			{
				return false;
			}
			if (offset < response.Count)
			{
				PowerDownTime = response[offset++];
			}
			return true;
		}
	}

	public sealed class RespSecurityAccess : RespSFBase
	{
		public byte[] SecuritySeed { get; private set; }

		/// <summary>
		/// Initializes the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override bool Initialize(List<byte> response, ref int offset)
		{
            if (!base.Initialize(response, ref offset))
			{
				return false;
            }
            // The seed is left null when the reply ends after the sub-function.
            if (response.Count > offset)
            {
                SecuritySeed = new byte[response.Count - offset];
                response.CopyTo(offset, SecuritySeed, 0, SecuritySeed.Length);
                offset += SecuritySeed.Length;
			}
			return true;
		}
	}
}
