/*
 * Holds two framing byte values, SYNC then ESC, read in that order from consecutive tokens. The
 * serial medium's ToString shows them in hex.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;


namespace bravelia.ASAP2.XCP
{
	public sealed class A2LXCP_FRAMING : A2LXCP_NODE
	{
		#region properties

		[XmlAttribute, Category("Data")]
		public byte SYNC { get; set; }

		[XmlAttribute, Category("Data")]
		public byte ESC { get; set; }

		#endregion

		#region methods

		internal A2LXCP_FRAMING(int startLine) : base(startLine) { }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int index = startIndex;
            // The plain cast keeps only the low byte, so a parsed 0x1F0 becomes 0xF0.
            SYNC = (byte)parameterList[index++].parse2IntVal();
			ESC = (byte)parameterList[index++].parse2IntVal();
			return true;
		}

		#endregion
	}
}
