/*
 * Describes a serial transport medium. Version and baud rate are parsed by position, then a mix of
 * keyword-value pairs and self-describing flag tokens fills the duplex, header length and checksum
 * settings. A copy constructor clones the node, including a fresh duplex sub-object. ToString
 * builds a one-line summary that also reads a child framing node when one exists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;


namespace bravelia.ASAP2.XCP
{
	public sealed class A2LXCP_ON_SxI : A2LXCP_MEDIA
	{
		#region properties

		[XmlAttribute, Category("Data")]
		public uint Baudrate { get; set; }

		/// <summary>
		/// Null unless the asynchronous full duplex keyword was parsed; the copy constructor clones
		/// it rather than sharing the instance.
		/// </summary>
		[Category("Data"), DefaultValue(null)]
		public AsyncFullDuplexMode DuplexMode { get; set; }

		[TypeConverter(typeof(ExpandableObjectConverter))]
		public sealed class AsyncFullDuplexMode
		{
            [XmlAttribute, Category("Data")]
            [DefaultValue(ParityType.NONE)]
            public ParityType Parity { get; set; }

			[XmlAttribute, Category("Data")]
			[DefaultValue(StopBitsType.ONE_STOP_BIT)]
			public StopBitsType StopBits { get; set; } = StopBitsType.ONE_STOP_BIT;

			public AsyncFullDuplexMode()
			{
			}

			/// <summary>
			/// Copies both fields, so later edits to the clone never reach the source.
			/// </summary>
			public AsyncFullDuplexMode(AsyncFullDuplexMode src)
			{
				Parity = src.Parity;
				StopBits = src.StopBits;
			}
		}

		[XmlAttribute, Category("Data")]
		[DefaultValue(SyncModeSize.NotSet)]
		public SyncModeSize SyncFullDuplexMode { get; set; }

		[XmlAttribute, Category("Data")]
		[DefaultValue(SyncModeSize.NotSet)]
		public SyncModeSize SyncMasterSlaveMode { get; set; }

		[XmlAttribute, Category("Data")]
		[DefaultValue(XCP_HEADER_LEN.NotSet)]
		public XCP_HEADER_LEN HeaderLen { get; set; }

		[XmlAttribute, Category("Data")]
		[DefaultValue(ChecksumSxI.NotSet)]
		public ChecksumSxI Checksum { get; set; } = ChecksumSxI.NotSet;

		#endregion

		#region methods

		internal A2LXCP_ON_SxI(int startLine) : base(startLine) { }

		public A2LXCP_ON_SxI(A2LXCP_ON_SxI src) : base(src)
		{
			Version = src.Version;
			Baudrate = src.Baudrate;
			if (src.DuplexMode != null)
				DuplexMode = new AsyncFullDuplexMode(src.DuplexMode);
			SyncFullDuplexMode = src.SyncFullDuplexMode;
			SyncMasterSlaveMode = src.SyncMasterSlaveMode;
			HeaderLen = src.HeaderLen;
			Checksum = src.Checksum;
		}

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int index = startIndex;
			Version = (ushort)parameterList[index++].parse2IntVal();
			Baudrate = (uint)parameterList[index++].parse2IntVal();
			// Scans every remaining token; keywords that take a value also consume the following
			// token.
			while (index < parameterList.Count)
			{
				string key = parameterList[index++];
				switch (key)
				{
					case A2LC_ASYNCH_FULL_DUPLEX_MODE:
						// The parity token loses its parity prefix before parsing, while the stop
						// bits token is parsed whole.
						DuplexMode = new AsyncFullDuplexMode()
						{
							Parity = parameterList[index++].Substring(A2LC_PARITY_.Length).parseEnum<ParityType>(parser, this),
							StopBits = parameterList[index++].parseEnum<StopBitsType>(parser, this)
						};
						break;
					case A2LC_OPTIONAL_TL_SUBCMD:
						// Each occurrence is appended, so repeated keys accumulate in the list.
						OptionalTLCmds.Add(parameterList[index++]);
						break;
					case A2LC_MAX_BUS_LOAD:
						MaxBusLoad = (uint)parameterList[index++].parse2IntVal();
						break;
					case A2LC_TRANSPORT_LAYER_INSTANCE:
						TransportLayerInstance = parameterList[index++];
						break;
					default:
						// Flag tokens carry their value after a known prefix. A token that matches
						// none of the prefixes is treated as a checksum kind and parsed with no
						// owner node.
						if (key.StartsWith(A2LC_SYNCH_FULL_DUPLEX_MODE_))
							SyncFullDuplexMode = key.Substring(A2LC_SYNCH_FULL_DUPLEX_MODE_.Length).parseEnum<SyncModeSize>(parser, this);
						else if (key.StartsWith(A2LC_SYNCH_MASTER_SLAVE_MODE_))
							SyncMasterSlaveMode = key.Substring(A2LC_SYNCH_MASTER_SLAVE_MODE_.Length).parseEnum<SyncModeSize>(parser, this);
						else if (key.StartsWith(A2LC_HEADER_LEN_))
							HeaderLen = key.Substring(A2LC_HEADER_LEN_.Length).parseEnum<XCP_HEADER_LEN>(parser, this);
						else
							Checksum = key.parseEnum<ChecksumSxI>(parser, null);
						break;
				}
			}
			return true;
		}

		public override string ToString()
		{
			// The checksum part is added only when Checksum is set above NotSet.
			string checksun = Checksum > ChecksumSxI.NotSet ? $", {Checksum}" : string.Empty;
			// The framing part appears only if a framing child node exists, with SYNC and ESC as
			// two-digit hex; for example, SYNC = 1 prints as 01.
			string framing = getNode<A2LXCP_FRAMING>() is A2LXCP_FRAMING frameParam
				? $", Framing(SYNC={frameParam.SYNC:X2}, ESC={frameParam.ESC:X2})" : string.Empty;
			return $"XCPonSxI{getTsStr()}, {Baudrate} kBit/s{checksun}{framing}";
		}
        #endregion
    }
}
