/*
 * Describes one memory page: five positional values (number, name, address extension, start
 * address and length), followed by any number of page type flags that are OR-ed together. contains
 * tests whether an extension and address pair lies inside the page; the transport-layer node
 * relies on it to find pages and to translate addresses between RAM and program memory.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// One memory page of the CCP slave: number, name, address extension, address and length,
    /// then the page type flags.
    /// </summary>
    public sealed class A2LCCP_DEFINED_PAGES : A2LCCP_NODE
    {
        internal A2LCCP_DEFINED_PAGES(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data"), ReadOnly(true)]
        public override string Name { get; set; }

        [XmlAttribute, Category("Data")]
        public ushort PageNo { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public byte AddressExt { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint Address { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint Length { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_MEMORY_PAGE_TYPE PageType { get; set; }

        /// <summary>
        /// True if the address of the given extension lies in this page.
        /// </summary>
        public bool contains(byte ext, uint addr) => ext == AddressExt && addr >= Address && addr - Address < Length;

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            PageNo = (ushort)parameterList[p++].parse2IntVal();
            Name = parameterList[p++];
            AddressExt = (byte)parameterList[p++].parse2IntVal();
            Address = (uint)parameterList[p++].parse2IntVal();
            Length = (uint)parameterList[p++].parse2IntVal();
            // Each remaining token is parsed as a flag and OR-ed in, so "RAM" followed by
            // "RAM_INIT_BY_TOOL" gives 0x21. PageType starts at 0, so a page listed without flags
            // has none set.
            while (p < parameterList.Count)
                PageType |= parameterList[p++].parseEnum<CCP_MEMORY_PAGE_TYPE>(parser, this);
            return true;
        }

        /// <summary>
        /// Shows the extension in decimal and the address and length in hex, for example "CAL (RAM)
        /// 0:0x00400000, 0x8000".
        /// </summary>
        public override string ToString() => $"{Name} ({PageType}) {AddressExt}:0x{Address:X8}, 0x{Length:X}";
    }
}
