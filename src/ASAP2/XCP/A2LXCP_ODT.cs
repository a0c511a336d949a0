/*
 * Holds one ODT: its number plus a list of ODT_ENTRY records, each parsed from an ODT_ENTRY
 * keyword followed by five numeric tokens. onInitFromParameter reads the ODT number first, then
 * scans for entry keywords.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_ODT : A2LXCP_NODE 
    {

        internal A2LXCP_ODT(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte ODTNo { get; set; }

        [Category(CATEGORY_DATA)]
        public List<ODT_ENTRY> ODTEntries { get; set; } = [];

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            ODTNo = (byte)parameterList[j++].parse2IntVal();
            // The bound Count - 5 guarantees at least six tokens remain at j: the keyword plus its
            // five values. For example, with Count 7 and the number at index 0, the keyword is at
            // 1 and the values at 2 to 6. A trailing keyword with fewer values is not read.
            while (j < parameterList.Count - 5)
            {
                if (parameterList[j++] == A2LC_ODT_ENTRY)
                {
                    // Restores an empty list if the public setter had replaced it with null.
                    ODTEntries ??= [];
                    // C# evaluates arguments left to right, so the tokens map in order to entry
                    // number, address, extension, size and bit offset.
                    ODTEntries.Add(new ODT_ENTRY((byte)parameterList[j++].parse2IntVal(), (uint)parameterList[j++].parse2IntVal(), (byte)parameterList[j++].parse2IntVal(), (byte)parameterList[j++].parse2IntVal(), (byte)parameterList[j++].parse2IntVal()));
                }
            }
            return true;
        }

        /// <summary>
        /// Plain value holder for one ODT entry. ExpandableObjectConverter lets it show as nested
        /// properties, and the hex converters format the address-like fields.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class ODT_ENTRY
        {
            [XmlAttribute]
            public byte OdtEntryNo { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint Address { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            [DefaultValue(typeof(byte), "0")]
            public byte AddressExtension { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public byte Size { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            [DefaultValue(typeof(byte), "0")]
            public byte BitOffset { get; set; }

            internal ODT_ENTRY(byte odtEntryNo, uint address, byte addressExtension, byte size, byte bitOffset)
            {
                OdtEntryNo = odtEntryNo;
                Address = address;
                AddressExtension = addressExtension;
                Size = size;
                BitOffset = bitOffset;
            }
        }
    }
}
