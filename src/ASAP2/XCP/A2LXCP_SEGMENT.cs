/*
 * Reads the XCP description of one memory segment. The segment number, page count, address
 * extension, compression method and encryption method come by position, then PGM_VERIFY and
 * DEFAULT_PAGE_NUMBER keywords follow in any order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// XCP description of a memory segment: five values by position, then optional keywords;
    /// CHECKSUM, PAGE and ADDRESS_MAPPING are child blocks.
    /// </summary>
    public sealed class A2LXCP_SEGMENT : A2LXCP_NODE
    {
        internal A2LXCP_SEGMENT(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte SegmentNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte NoOfPages { get; set; }

        /// <summary>
        /// Shown in hex through TCHexType.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public byte AddressExtension { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte CompressionMethod { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte EncryptionMethod { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(uint), "0")]
        public uint PgmVerify { get; set; }

        /// <summary>
        /// Listed under a separate XCPplus category in property views, and set only from
        /// DEFAULT_PAGE_NUMBER.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA_XCPpLUS), DefaultValue(typeof(byte), "0"), Description(XCPPLusDesc)]
        public byte DefaultPageNo { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // With startIndex 0 the five positional values are entries 0 to 4, so keywords start
            // at entry 5.
            SegmentNo = (byte)parameterList[i++].parse2IntVal();
            NoOfPages = (byte)parameterList[i++].parse2IntVal();
            AddressExtension = (byte)parameterList[i++].parse2IntVal();
            CompressionMethod = (byte)parameterList[i++].parse2IntVal();
            EncryptionMethod = (byte)parameterList[i++].parse2IntVal();
            // The loop stops one before the end so each keyword has its value token. Unknown
            // tokens are stepped over singly, and absent keywords leave PgmVerify and
            // DefaultPageNo at 0.
            while (i < parameterList.Count - 1)
                switch (parameterList[i++])
                {
                    case A2LC_PGM_VERIFY: PgmVerify = (uint)parameterList[i++].parse2IntVal(); break;
                    case A2LC_DEFAULT_PAGE_NUMBER: DefaultPageNo = (byte)parameterList[i++].parse2IntVal(); break;
                }
            return true;
        }
    }
}
