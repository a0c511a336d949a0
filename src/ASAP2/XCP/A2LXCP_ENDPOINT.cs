/*
 * Shared base for endpoint nodes. It reads a fixed positional sequence: endpoint number, transfer
 * type, packet size, poll interval, packing and alignment. It then scans the optional keyword
 * pairs for a recommended host buffer size. The endpoint subclasses in these files add no members
 * and reuse this parsing.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;


namespace bravelia.ASAP2.XCP
{
	public abstract class A2LXCP_ENDPOINT : A2LXCP_NODE
	{
        #region properties

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
		public byte EPNo { get; set; }

		[XmlAttribute, Category("Data")]
		public XCP_TRANSFER TransferType { get; set; }

		[XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
		public ushort MaxPktSize { get; set; }

		[XmlAttribute, Category("Data")]
		public byte EPPollInterval { get; set; }

		[XmlAttribute, Category("Data")]
		public XCP_MESSAGE_PACKING Packing { get; set; }

		[XmlAttribute, Category("Data")]
		[DefaultValue(XCP_ALIGNMENT._8_BIT)]
		public XCP_ALIGNMENT Alignment { get; set; } = XCP_ALIGNMENT._8_BIT;

		[XmlAttribute, Category("Data")]
		[TypeConverter(typeof(TCHexType)), DefaultValue(typeof(ushort), "0xFF")]
		public ushort HostBufferSize { get; set; } = 0xFF;

		#endregion

		#region methods

		internal A2LXCP_ENDPOINT(int startLine) : base(startLine)
		{
			// This replaces the 0xFF initializer, so a node parsed without the buffer size keyword
			// keeps 65535.
			HostBufferSize = ushort.MaxValue;
		}

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int index = startIndex;
			EPNo = (byte)System.Math.Min(parameterList[index++].parse2IntVal(), 0xFF);
			TransferType = parameterList[index++].parseEnum<XCP_TRANSFER>(parser, this);
			// Numbers are clamped to the field type's maximum before casting; for example, a
			// packet size of 70000 becomes 65535.
			MaxPktSize = (ushort)System.Math.Min(parameterList[index++].parse2IntVal(), 0xFFFF);
			EPPollInterval = (byte)System.Math.Min(parameterList[index++].parse2IntVal(), 0xFF);
			// The packing and alignment tokens carry fixed-length prefixes of 16 and 9 characters,
			// which are stripped before enum parsing.
			Packing = parameterList[index++].Substring(16).parseEnum<XCP_MESSAGE_PACKING>(parser, this);
			Alignment = parameterList[index++].Substring(9).parseEnum<XCP_ALIGNMENT>(parser, this);
			while (index < parameterList.Count-1)
			{
				// An unknown token advances the index by only one, so the value that follows it is
				// itself tested as a key.
				switch (parameterList[index++])
				{
					case A2LC_RECOMMENDED_HOST_BUFSIZE:
						HostBufferSize = (ushort)System.Math.Min(parameterList[index++].parse2IntVal(), 0xFFFF);
                        break;
					default: break;
				}
			}
			return true;
		}

		#endregion
	}
}
