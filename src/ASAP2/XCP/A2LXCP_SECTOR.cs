/*
 * Holds one flash sector's description: name, number, address, length and three sequence/method
 * bytes. All seven are read strictly by position from the parameter list.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_SECTOR : A2LXCP_NODE
    {
        internal A2LXCP_SECTOR(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public string NameLong { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte Number { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [TypeConverter(typeof(TCHexType))]
        public uint Address { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [TypeConverter(typeof(TCHexType))]
        public uint Length { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte ClearSeqNo { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte PgmSeqNo { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte PgmMethod { get; set; }

        /// <summary>
        /// Needs seven tokens from startIndex. The first is taken verbatim as the name, and a
        /// shorter list makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;

            NameLong = parameterList[j++];
            // Byte fields are clamped to 255 before casting, so a token of 256 stores 255.
            Number = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            // Address and length are cast to uint without clamping and are shown in hex through
            // TCHexType.
            Address = (uint)parameterList[j++].parse2IntVal();
            Length = (uint)parameterList[j++].parse2IntVal();
            ClearSeqNo = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            PgmSeqNo = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            PgmMethod = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);

            return true;
        }
    }
}
