/*
 * Holds module-wide defaults (byte order, deposit mode, data size and alignments) parsed from an
 * A2L MOD_COMMON block. A2LAXIS_DESCR reads BYTE_ORDER and DEPOSIT from here when its own values
 * are unset, and it caches the byte order. Changing BYTE_ORDER therefore resets the cached state
 * of every A2LCONVERSION_REF and A2LAXIS_DESCR in the parent module. createDefault builds a
 * standalone instance with a given byte order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LMOD_COMMON : A2LNODE
    {
        /// <summary>
        /// MSB_FIRST unless the parsed block or createDefault sets another order.
        /// </summary>
        private BYTEORDER_TYPE mByteOrder = BYTEORDER_TYPE.MSB_FIRST;

        [XmlAttribute(), Category(Cat_Data)]
        public string Comment { get; set; }
        [Category(Cat_Data), DefaultValue(BYTEORDER_TYPE.MSB_FIRST), TypeConverter(typeof(TCByteOrder))]
        public BYTEORDER_TYPE BYTE_ORDER
        {
            get => mByteOrder;
            set
            {
                // Assigning the current value skips the reset walk.
                if (mByteOrder == value)
                    return;
                mByteOrder = value;
                // Without a parent module, only the field changes. With one, the cached byte
                // orders in dependent nodes are dropped so their next read sees the new value.
                if (getParent<A2LMODULE>() is A2LMODULE module)
                {
                    foreach (A2LCONVERSION_REF conv in module.getNodeList<A2LCONVERSION_REF>())
                        conv.reset();
                    foreach (A2LAXIS_DESCR axis in module.getNodeList<A2LAXIS_DESCR>())
                        axis.reset();
                }
            }
        }
        [XmlAttribute(), Category(Cat_Data), DefaultValue(0)]
        public int DATA_SIZE { get; set; }
        [XmlAttribute(), Category(Cat_Data), DefaultValue(DEPOSIT_TYPE.ABSOLUTE)]
        public DEPOSIT_TYPE DEPOSIT { get; set; } = DEPOSIT_TYPE.ABSOLUTE;
        [Category(Cat_Data), DefaultValue(null), Description("The alignments mapped into indizes: BYTE=0, WORD=1, LONG=2, FLOAT32_IEEE=3, FLOAT64_IEEE=4, INT64=5.")]
        public int[] Alignments { get; set; } = (int[])mDefaultAlignments.Clone();

        internal A2LMOD_COMMON(int startLine)
            : base(startLine)
        {
        }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            Comment = parameterList[index++];
            // Reads name/value pairs; the bound Count - 1 ensures a value follows each name, so a
            // lone trailing token is ignored.
            while (index < parameterList.Count - 1)
            {
                string name = parameterList[index++];
                string value = parameterList[index++];
                switch(name)
                {
                    case A2LC_ByteOrder:
                        // Writing the field directly skips the setter's reset of dependent caches.
                        mByteOrder = value.parseEnum<BYTEORDER_TYPE>(parser, this, true);
                        break;
                    case A2LC_Deposit:
                        DEPOSIT = value.parseEnum<DEPOSIT_TYPE>(parser, this);
                        break;
                    case A2LC_DataSize:
                        DATA_SIZE = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlByte:
                        Alignments[0] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlWord:
                        Alignments[1] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlLong:
                        Alignments[2] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlFloat32:
                        Alignments[3] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlFloat64:
                        Alignments[4] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlInt64:
                        Alignments[5] = (int)value.parse2IntVal();
                        break;
                    case A2LC_AlFloat16:
                        Alignments[6] = (int)value.parse2IntVal();
                        break;
                    default:
                        // An unknown name steps back one token, so only the name is consumed and
                        // the token after it is tried as the next name.
                        index--;
                        break;
                }
            }
            return true;
        }

        public static A2LMOD_COMMON createDefault(BYTEORDER_TYPE byteOrder)
        {
            // The object initializer sets mByteOrder directly, so no module lookup or reset
            // happens; the comment is formatted from a resource string with the class name, parser
            // name and A2LParser.Version.
            return new A2LMOD_COMMON(int.MaxValue)
            {
                Type = A2LType.MOD_COMMON,
                mByteOrder = byteOrder,
                Comment = string.Format(Resources.strDefaultInstanceCreated, nameof(A2LMOD_COMMON), nameof(A2LParser), A2LParser.Version),
            };
        }
    }
}
