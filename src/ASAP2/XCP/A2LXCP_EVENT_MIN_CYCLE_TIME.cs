/*
 * Holds an event's minimum cycle time as a cycle count and a timestamp unit, read from two
 * consecutive integer tokens.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT_MIN_CYCLE_TIME : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_MIN_CYCLE_TIME(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte TimeCycle { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_TIMESTAMP_RESOLUTION TimeUnit { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            // Both values are clamped to byte range before casting. For example, a cycle token of
            // 300 stores 255, and a unit token is clamped the same way and then cast to the enum.
            long l = parameterList[index++].parse2IntVal();
            TimeCycle = (byte)System.Math.Min(l, byte.MaxValue);
            l = parameterList[index++].parse2IntVal();
            TimeUnit = (XCP_TIMESTAMP_RESOLUTION)(byte)System.Math.Min(l, byte.MaxValue);
            return true;
        }
    }
}
