/*
 * Describes one memory segment (program type, start address, size and offsets) parsed from an A2L
 * file and answers address queries for it. It is filled either by the parsing constructor, which
 * advances a shared token position passed by ref, or by onInitFromParameter. getRefNodes and
 * IA2LMemory.contains use the same half-open range from Address up to Address + Size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LMEMORY_LAYOUT : A2LNODE, IA2LMemory
    {
        #region Properties

        [XmlAttribute(), Category(Cat_Data)]
        public PRG_TYPE PrgType { get; set; }
        [Category(Cat_Data), XmlAttribute(), TypeConverter(typeof(bravelia.Helpers.TCHexType))]
        public uint Address { get; set; }
        [Category(Cat_Data), XmlAttribute(), TypeConverter(typeof(bravelia.Helpers.TCHexType))]
        public uint Size { get; set; }
        [Category(Cat_Data), DefaultValue(null)]
        public int[] Offsets { get; set; } = (int[])mDefaultOffsets.Clone();
        #endregion


        internal A2LMEMORY_LAYOUT(int startLine)
            : base(startLine)
        {
        }

        internal A2LMEMORY_LAYOUT(A2LParser parser, int startLine, List<string> parameterList, ref int offset)
            : base(startLine)
        {
            EndLine = startLine;    // Set EndLine to startLine to display the whole line in edit control
            Type = A2LType.MEMORY_LAYOUT;
            PrgType = parameterList[offset++].parseEnum<PRG_TYPE>(parser);
            Address = (uint)parameterList[offset++].parse2IntVal();
            Size = (uint)parameterList[offset++].parse2IntVal();
            // Reads five offsets into Offsets[0] through Offsets[4]; offset is passed by ref so
            // the caller continues after the last token consumed.
            for (int i = 3; i < 8; i++)
                Offsets[i - 3] = (int)parameterList[offset++].parse2IntVal();
        }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            PrgType = parameterList[index++].parseEnum<PRG_TYPE>(parser);
            Address = (uint)parameterList[index++].parse2IntVal();
            Size = (uint)parameterList[index++].parse2IntVal();
            // Reads one value per Offsets entry, so the number of tokens consumed follows the
            // array length.
            for (int i = 0; i < Offsets.Length; i++)
                Offsets[i] = (int)parameterList[index++].parse2IntVal();
            return true;
        }

        public override IEnumerable<A2LNODE> getRefNodes()
        {
            uint max = Address + Size;
            // For example, Address 0x1000 and Size 0x100 select characteristics at 0x1000 through
            // 0x10FF; 0x1100 is excluded.
            return getParent<A2LPROJECT>().CharDict.Values.Where(x => x.Address >= Address && x.Address < max);
        }

        #region IA2LMemory Members

        string IA2LMemory.toUserDescriptrion()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Memory layout\n\tType\t{0}\n\tAddress\t0x{1:X8}\n\tSize\t0x{2:X8}", PrgType, Address, Size);
            return sb.ToString();
        }

        bool IA2LMemory.contains(uint address)
        {
            return address >= Address && address < Address + Size;
        }

        bool IA2LMemory.IsReadOnly
        {
            // Every program type other than PRG_DATA counts as read-only.
            get { return PrgType != PRG_TYPE.PRG_DATA; }
        }

        #endregion
    }
}
