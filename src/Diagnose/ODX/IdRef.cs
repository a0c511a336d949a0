/*
 * Refers to another ODX object by its ID, and can also name the document that holds it (DOCREF).
 * ODXRoot.getValue resolves it either locally or in that document.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class IdRef
    {
        #region Properties

        [XmlAttribute("ID-REF")]
        public string ID_REF { get; set; }

        [XmlAttribute]
        public string DOCREF { get; set; }

        [XmlAttribute]
        public string DOCTYPE { get; set; }

        #endregion Properties

        #region Constructors

        public IdRef() { }

        public IdRef(string idRef)
        {
            ID_REF = idRef;
        }
        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Returns the XmlType name when the first custom attribute of the runtime type is an
        /// XmlTypeAttribute, so subclasses can show their element type name. Otherwise it returns
        /// the class name.
        /// </summary>
        public override string ToString()
        {
            Type t = this.GetType();
            var atts = t.GetCustomAttributes(false);
            if (atts.Length > 0 && atts[0] is XmlTypeAttribute attr)
                return attr.TypeName;
            else
                return t.Name;
        }

        #endregion Public Methods

    }
}
