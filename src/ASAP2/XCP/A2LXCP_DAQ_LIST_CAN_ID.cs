/*
 * Reads the CAN identifier settings of one DAQ list: its number by position, then VARIABLE and
 * FIXED keywords in any order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// CAN identifier of one DAQ list: VARIABLE or FIXED id.
    /// </summary>
    public sealed class A2LXCP_DAQ_LIST_CAN_ID : A2LXCP_NODE
    {
        internal A2LXCP_DAQ_LIST_CAN_ID(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public ushort DAQNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(false)]
        public bool Variable { get; set; }

        /// <summary>
        /// uint.MaxValue is kept when no FIXED identifier is given.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint CANIdFixed { get; set; } = uint.MaxValue;

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            DAQNo = (ushort)parameterList[i++].parse2IntVal();
            // VARIABLE is a bare flag, while FIXED takes the next token as its identifier. Unknown
            // tokens are stepped over, and a later FIXED overwrites an earlier one.
            while (i < parameterList.Count)
                switch (parameterList[i++])
                {
                    case A2LC_VARIABLE: Variable = true; break;
                    case A2LC_FIXED: CANIdFixed = (uint)parameterList[i++].parse2IntVal(); break;
                }
            return true;
        }
    }
}
