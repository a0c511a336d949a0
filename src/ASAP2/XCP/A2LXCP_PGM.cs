/*
 * Holds flash programming settings: mode, maximum sector count, maximum CTO size and optional
 * supported communication modes. Values are parsed by position, with one optional keyword at the
 * end. The merging constructor copies src and takes CommModesSupported from a common instance when
 * src has none set.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_PGM : A2LXCP_NODE
    {
        internal A2LXCP_PGM(A2LXCP_PGM common, A2LXCP_PGM src) : base(src, src.Parent)
        {
            Mode = src.Mode;
            MaxSectors = src.MaxSectors;
            MaxCTO = src.MaxCTO;
            // "Not set" is judged by CommMode alone. If src's CommMode is NotSet, the whole common
            // value is used even if other fields in src are set.
            CommModesSupported = src.CommModesSupported.CommMode != XCP_BLOCK_MODE.NotSet ? src.CommModesSupported : common.CommModesSupported;
        }

        internal A2LXCP_PGM(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_PGM_MODE Mode { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(typeof(byte), "0")]
        public byte MaxSectors { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(typeof(byte), "0")]
        public byte MaxCTO { get; set; }

        [Category(CATEGORY_DATA)]
        [Description("Supported communication modes")]
        public XCPCommModes CommModesSupported { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;

            // Each recognised mode keyword assigns Mode inside its switch arm. The value the
            // switch expression yields is discarded.
            _ = parameterList[j++] switch
            {
                A2LC_PGMMODE_ABS => Mode = XCP_PGM_MODE.ABSOLUTE,
                A2LC_PGMMODE_FUNC => Mode = XCP_PGM_MODE.FUNCTIONAL,
                A2LC_PGMMODE_ABS_FUNC => Mode = XCP_PGM_MODE.ABSOLUTE | XCP_PGM_MODE.FUNCTIONAL,
                _ => XCP_PGM_MODE.ABSOLUTE,
            };
            // Sector and CTO counts are clamped to 255 before the byte cast.
            MaxSectors = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            MaxCTO = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            // The optional block is only examined when at least two tokens remain, meaning the
            // keyword plus at least one following token. getCommModes takes j by ref, so it
            // advances the shared index.
            if (j < parameterList.Count - 1)
            {
                if (parameterList[j++] == A2LC_COMM_MODE_SUPPORTED)
                {
                    CommModesSupported = getCommModes(this, parser, ref parameterList, ref j);
                }
            }
            return true;
        }
    }
}
