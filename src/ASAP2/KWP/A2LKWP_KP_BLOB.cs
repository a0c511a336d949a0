/*
 * Holds a KWP KP_BLOB address, location and size, read in that order from three consecutive parser
 * tokens.
 */
using System.Collections.Generic;
using System.ComponentModel;
using bravelia.Helpers;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.KWP
{
    public sealed class A2LKWP_KP_BLOB : A2LKWP_NAMEDNODE
    {
        internal A2LKWP_KP_BLOB(A2LNODE parent, int startLine, int endLine, A2LType subType)
            : base(parent, startLine, endLine, subType) { }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Address { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public AddressLocation Location { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public uint Size { get; set; }

        /// <summary>
        /// The middle token goes through parseEnum with the parser and this node; the outer two go
        /// through parse2IntVal with a uint cast. The method always returns true.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Address = (uint)parameterList[p++].parse2IntVal();
            Location = parameterList[p++].parseEnum<AddressLocation>(parser, this, false);
            Size = (uint)parameterList[p++].parse2IntVal();
            return true;
        }
    }

}
