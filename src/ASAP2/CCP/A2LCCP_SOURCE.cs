using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// A measurement source: name, scaling unit and rate; its DAQ list is the QP_BLOB child.
    /// </summary>
    public sealed class A2LCCP_SOURCE : A2LCCP_NODE
    {
        internal A2LCCP_SOURCE(int startLine) : base(startLine) { }

        /// <summary>
        /// Copy; with a null parent the children (QP_BLOB) are cloned too.
        /// </summary>
        public A2LCCP_SOURCE(A2LCCP_SOURCE src, A2LNODE parent) : base(src, parent)
        {
            Name = src.Name;
            ScalingUnit = src.ScalingUnit;
            Rate = src.Rate;
            Active = src.Active;
        }

        [XmlAttribute, Category("Data"), ReadOnly(true)]
        public override string Name { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_SCALING_UNIT ScalingUnit { get; set; }

        [XmlAttribute, Category("Data")]
        public uint Rate { get; set; }

        [XmlIgnore, Category("Data"), DefaultValue(true)]
        public bool Active { get; set; } = true;

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Name = parameterList[p++];
            ScalingUnit = (CCP_SCALING_UNIT)(ushort)parameterList[p++].parse2IntVal();
            Rate = (uint)parameterList[p++].parse2IntVal();
            return true;
        }

        public override string ToString() => $"{Name} ({getCycleTime(ScalingUnit, Rate)})";
    }
}
