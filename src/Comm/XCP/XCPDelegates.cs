/*
 * Defines three immutable argument types that carry a received event, a failed command's result
 * code, or a received service request to handlers; internal constructors keep creation inside this
 * assembly.
 */
using System;

using bravelia.Comm.XCP.Messages;

namespace bravelia.Comm.XCP
{
	public sealed class XCPEventArgs : EventArgs
	{
		public readonly EventBase ReceivedEvent;

		internal XCPEventArgs(EventBase receivedEvent)
		{
			ReceivedEvent = receivedEvent;
		}
	}

	public sealed class XCPErrorArgs : EventArgs
	{
		public readonly CommandCode Command;
		public readonly CmdResult ErrorCode;

		/// <summary>
		/// Parameters take the error code first, then the command, opposite to the field order
		/// above, so callers must pass them in this order.
		/// </summary>
		internal XCPErrorArgs(CmdResult errorCode, CommandCode command)
		{
			ErrorCode = errorCode;
			Command = command;
		}
	}

	public sealed class XCPServiceRequestArgs : EventArgs
	{
		public readonly RespService ReceivedServiceRequest;

		internal XCPServiceRequestArgs(RespService receivedSrvReq)
		{
			ReceivedServiceRequest = receivedSrvReq;
		}
	}
}
