/*
 * Base class for ODX objects that carry SHORT-NAME, LONG-NAME and special data groups in addition
 * to an ID. It also picks the display text for these objects.
 */
using bravelia.ASAP2.Properties;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Object with ID, SHORT-NAME, LONG-NAME attributes
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class NamedId : Id
    {
        #region Properties

        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }

        [XmlElement("LONG-NAME")]
        public string LONG_NAME { get; set; }

        [XmlArrayItem("SDG")]
        public Sdg[] SDGS { get; set; }

        #endregion Properties

        #region Constructors

        public NamedId() { }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// LONG_NAME wins unless it is null or empty. For example, an object with an empty
        /// LONG_NAME and SHORT_NAME "Svc" shows "Svc".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(LONG_NAME))
                return LONG_NAME;
            return SHORT_NAME;
        }
        #endregion Public Methods
    }
}
