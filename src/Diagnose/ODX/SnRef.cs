/*
 * Refers to an ODX object by its SHORT-NAME attribute rather than by ID.
 * ODXRoot.onFailedRefMessage has an overload that reports such a reference.
 */
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Short Name Reference
    /// </summary>
    public sealed class SnRef
    {
        #region Properties

        [XmlAttribute("SHORT-NAME")]
        public string SHORT_NAME { get; set; }

        #endregion Properties

        #region Constructors

        public SnRef() { }
        #endregion Constructors
    }
}
