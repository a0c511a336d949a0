/*
 * Reads an event channel from five positional values: name, short name, channel number, scaling
 * unit code and rate. The channel number is what the transport layer matches against a DAQ list's
 * RASTER entries, and ToString shows the name with the cycle time derived from the unit and rate.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// An event channel of the CCP slave: name, short name, channel number, scaling unit and rate.
    /// </summary>
    public sealed class A2LCCP_RASTER : A2LCCP_NODE
    {
        internal A2LCCP_RASTER(int startLine) : base(startLine) { }

        public A2LCCP_RASTER(A2LCCP_RASTER src, A2LNODE parent) : base(src, parent)
        {
            Name = src.Name;
            NameShort = src.NameShort;
            EvtChnNo = src.EvtChnNo;
            ScalingUnit = src.ScalingUnit;
            Rate = src.Rate;
        }

        [XmlAttribute, Category("Data"), ReadOnly(true)]
        public override string Name { get; set; }

        [XmlAttribute, Category("Data")]
        public string NameShort { get; set; }

        /// <summary>
        /// Nullable and excluded from XML serialization. Parsing always sets it, and the transport
        /// layer compares it with each raster number of a DAQ list.
        /// </summary>
        [XmlIgnore, Category("Data")]
        public byte? EvtChnNo { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_SCALING_UNIT ScalingUnit { get; set; }

        [XmlAttribute, Category("Data")]
        public uint Rate { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Name = parameterList[p++];
            NameShort = parameterList[p++];
            EvtChnNo = (byte)parameterList[p++].parse2IntVal();
            // The code is narrowed to ushort and cast to the enum, so 3 becomes _1MS; a number
            // with no named member is kept as it is.
            ScalingUnit = (CCP_SCALING_UNIT)(ushort)parameterList[p++].parse2IntVal();
            Rate = (uint)parameterList[p++].parse2IntVal();
            return true;
        }

        public override string ToString() => $"{Name} ({getCycleTime(ScalingUnit, Rate)})";
    }
}
