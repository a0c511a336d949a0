/*
 * Parses one DAQ list's USB endpoint settings from a token list: a DAQ list number first, then
 * endpoint kind tokens, some followed by an endpoint number. The parsed values are kept in
 * serializable properties, with the numbers shown in hex.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;


namespace bravelia.ASAP2.XCP
{
	public sealed class A2LXCP_DAQ_LIST_USB_ENDPOINT : A2LXCP_NODE
	{
		#region properties

		[XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(byte), "0xFF")]
		public byte EPNo { get; set; } = 0xFF;

		[XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
		public ushort DAQNo { get; set; }

		[XmlAttribute, Category("Data"), DefaultValue(XCP_ENDPOINT.NotSet)]
        public XCP_ENDPOINT EPType { get; set; }

		#endregion

		#region methods

		internal A2LXCP_DAQ_LIST_USB_ENDPOINT(int startLine) : base(startLine) { }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int index = startIndex;
			DAQNo = (ushort)parameterList[index++].parse2IntVal();
			while (index < parameterList.Count-1)
			{
				// Tokens shorter than six characters are skipped. Longer ones lose their first six
				// characters before enum parsing, and a later kind overwrites an earlier one.
				if (parameterList[index++].Length >= 6)
				{
					EPType = parameterList[index-1].Substring(6).parseEnum<XCP_ENDPOINT>(parser, this);
					switch (EPType)
					{
						// Only these kinds are followed by an endpoint number; for all others
						// EPNo stays 0xFF.
						case XCP_ENDPOINT.IN:
						case XCP_ENDPOINT.OUT:
						case XCP_ENDPOINT.OUT_STIM_IP_DATA_ISO:
						case XCP_ENDPOINT.OUT_EVENT_SERVICE_ONLY_INT:
							// The value is clamped before the byte cast, so 300 becomes 255 (0xFF)
							// instead of wrapping.
							EPNo = (byte)System.Math.Min(parameterList[index++].parse2IntVal(), 0xFF);
							break;
						default: break;
					}
				}
			}
			return true;
		}

		#endregion
	}
}
