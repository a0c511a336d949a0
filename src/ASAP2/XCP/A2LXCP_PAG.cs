/*
 * Holds page switching data: a maximum segment count and a flag set. The flag set is built from
 * the FREEZE_SUPPORTED keyword. A second constructor builds a merged copy that falls back to a
 * common instance's flags.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_PAG : A2LXCP_NODE
    {
        /// <summary>
        /// Takes MaxSegments from src. Properties come from src only if src set them; otherwise
        /// they come from common. common must be non-null.
        /// </summary>
        internal A2LXCP_PAG(A2LXCP_PAG common, A2LXCP_PAG src) : base(src, src.Parent)
        {
            MaxSegments = src.MaxSegments;
            Properties = src.Properties != PAGProperties.NotSet ? src.Properties : common.Properties;
        }

        internal A2LXCP_PAG(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte MaxSegments { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(PAGProperties.NotSet)]
        public PAGProperties Properties { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            MaxSegments = (byte)parameterList[j++].parse2IntVal();
            while (j < parameterList.Count)
            {
                // Every other token is skipped. The flag is OR-ed in, so repeated keywords leave
                // the same result.
                if (parameterList[j++] == A2LC_FREEZE_SUPPORTED)
                {
                    Properties |= PAGProperties.FreezeSupported;
                }

            }
            return true;
        }
    }
}
