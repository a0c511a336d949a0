/*
 * Adds a free-form description to named ODX objects. The DESC element is kept as raw XML, and
 * Description exposes its inner markup as editable text.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Object with ID, SHORT-NAME, LONG-NAME and DESC attributes
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class NamedDescId : NamedId, IDescription
    {
        #region Fields

        protected internal const string COMPARAMREFS = "COMPARAM-REFS";
        protected internal const string COMPARAMREF = "COMPARAM-REF";
        protected internal const string PARENTREFS = "PARENT-REFS";
        protected internal const string PARENTREF = "PARENT-REF";

        #endregion Fields

        #region Properties

        /// <summary>
        /// Reads as an empty string when DESC is absent. The setter passes the old node to
        /// ODXFile.buildXmlNodeFromHtmlText and stores whatever node that call returns.
        /// </summary>
        [XmlIgnore]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        public string Description
        {
            get { return DESC == null ? string.Empty : DESC.InnerXml; }
            set { DESC = ODXFile.buildXmlNodeFromHtmlText(DESC, value); }
        }

        /// <summary>
        /// XmlAnyElement keeps the DESC element and its markup as an unparsed node instead of
        /// mapping it to a typed object.
        /// </summary>
        [XmlAnyElement("DESC")]
        [Browsable(false)]
        public XmlNode DESC { get; set; }


        #endregion Properties

        #region Constructors

        public NamedDescId() { }

        #endregion Constructors
    }
}
