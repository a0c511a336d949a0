/*
 * Reads a CAN controller setting from three positional parameters: the quartz frequency, then BTR0
 * and BTR1, each parsed as an integer and narrowed to the property's type.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// CAN controller setting: quartz frequency and the bus timing registers BTR0 and BTR1.
    /// </summary>
    public sealed class A2LCCP_CAN_PARAM : A2LCCP_NODE
    {
        internal A2LCCP_CAN_PARAM(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data")]
        public uint QuartzFrequency { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public byte BTR0 { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public byte BTR1 { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            QuartzFrequency = (uint)parameterList[p++].parse2IntVal();
            // The byte casts keep only the low eight bits of the parsed value, so 0x1C3 would be
            // stored as 0xC3.
            BTR0 = (byte)parameterList[p++].parse2IntVal();
            BTR1 = (byte)parameterList[p++].parse2IntVal();
            return true;
        }
    }
}
