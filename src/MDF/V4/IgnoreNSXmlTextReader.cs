using System.IO;
using System.Xml;

namespace bravelia.MDF.V4
{
    /// <summary>
    /// Reports every node without namespace, so comments with or without the MDF namespace
    /// deserialize alike.
    /// </summary>
    internal sealed class IgnoreNSXmlTextReader : XmlTextReader
    {
        internal IgnoreNSXmlTextReader(TextReader reader) : base(reader)
        {
        }

        public override string NamespaceURI => string.Empty;
    }
}
