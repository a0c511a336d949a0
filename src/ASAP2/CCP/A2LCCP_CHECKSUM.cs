/*
 * Stores the name of the checksum calculation library, taken from the single parameter at
 * startIndex; any further parameters are ignored.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// Name of the checksum calculation library.
    /// </summary>
    public sealed class A2LCCP_CHECKSUM : A2LCCP_NODE
    {
        internal A2LCCP_CHECKSUM(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data")]
        public string ChecksumDLL { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // No keyword precedes the name, and the token is kept exactly as given, without
            // unescaping.
            ChecksumDLL = parameterList[startIndex];
            return true;
        }
    }
}
