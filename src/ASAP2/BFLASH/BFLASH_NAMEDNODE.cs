/*
 * Base for flash nodes identified by a subtype. The name is derived from SubType, and the begin
 * line names the node type.
 */
namespace bravelia.ASAP2.BFLASH
{
    using bravelia.Helpers;
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public abstract class BFLASH_NAMEDNODE : BFLASH_NODE
    {
        A2LType _subType;

        protected BFLASH_NAMEDNODE() : base() { }

        /// <summary>
        /// Sets Type to BFLASH_OBJECT_LIST. The protected parameterless constructor leaves Type and
        /// SubType for the subclass to set.
        /// </summary>
        protected BFLASH_NAMEDNODE(A2LNODE parent, int startLine, int endLine, A2LType subType) : base(startLine)
        {
            Parent = parent; Type = A2LType.BFLASH_OBJECT_LIST; EndLine = endLine; SubType = subType;
        }

        /// <summary>
        /// The getter ignores any stored name: SubType BFLASH_BF_BLOB reads as
        /// BFLASHBFLASH_BF_BLOB. XmlIgnore keeps the property out of the XML.
        /// </summary>
        [XmlIgnore]
        public sealed override string Name { get { return "BFLASH" + SubType.ToString(); } set { base.Name = value; } }

        [XmlAttribute]
        public A2LType SubType { get { return _subType; } set { _subType = value; } }


        internal override void write(StreamWriter writer)
        {
            base.write(writer);
            writer.Write("\r\n" + Name);
        }
        /// <summary>
        /// Sealed, so every subclass opens with /begin followed by Type.
        /// </summary>
        internal sealed override void writeSubType(StreamWriter writer)
        {
            writer.WriteLine(string.Format("/begin {0}", Type));
        }
    }

}
