/*
 * Serializable holder for a document's language and its revision list. ODXRoot.addModification
 * creates it, and its list, when they are missing, and appends new revisions to that list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Administrative descriptions for CORPORATE-DATA/ADMIN-DATA
    /// </summary>
    public sealed class AdminData
    {
        #region Properties

        /// <summary>
        /// Language of document
        /// </summary>
        public string LANGUAGE { get; set; }

        /// <summary>
        /// Serialized as a DOC-REVISIONS wrapper element with one DOC-REVISION element per entry.
        /// </summary>
        [XmlArray("DOC-REVISIONS")]
        [XmlArrayItem("DOC-REVISION")]
        public List<DocRevision> DOC_REVISIONS { get; set; }

        #endregion Properties

        #region Constructors

        public AdminData() { }

        #endregion Constructors
    }
}
