/*
 * Special data group: a caption, raw SD elements and nested groups. buildRefs sets Caption either
 * from a caption referenced elsewhere in the document or from the inline SDG_CAPTION.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// SDG (special data group)
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Sdg : IBuildReferences
    {
        #region Properties

        [XmlElement("SDG-CAPTION-REF")]
        [Browsable(false)]
        public IdRef SDG_CAPTION_REF { get; set; }

        [XmlElement("SDG-CAPTION")]
        [Browsable(false)]
        public NamedDescId SDG_CAPTION { get; set; }

        /// <summary>
        /// SD elements are kept as raw XML nodes rather than typed objects.
        /// </summary>
        [XmlAnyElement("SD")]
        public XmlNode[] SDs { get; set; }

        [XmlElement("SDG")]
        public Sdg[] SDGs { get; set; }

        [XmlIgnore]
        public NamedDescId Caption { get; private set; }

        #endregion Properties

        #region Public Methods

        public void buildRefs(ODXRoot odx)
        {
            // A reference takes precedence over an inline caption. If the reference cannot be
            // resolved, an error is reported and Caption stays unset. Without a reference, Caption
            // takes SDG_CAPTION, which may be null.
            if (SDG_CAPTION_REF != null)
            {
                var caption = odx.getValue<NamedDescId>(SDG_CAPTION_REF);
                if (caption != null)
                    Caption = caption;
                else
                    odx.onFailedRefMessage(this, SDG_CAPTION_REF, bravelia.Helpers.MessageType.Error);
            }
            else
                Caption = SDG_CAPTION;
        }
        #endregion Public Methods
    }
}
