using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Object with an ID attribute, registered in its document on initialize.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class Id : IId
    {
        #region Properties

        [XmlAttribute("ID"), Browsable(false)]
        public string ID { get; set; }

        /// <summary>
        /// Document this object was initialized in.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public ODXRoot Odx { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Registers this object under its ID (objects without ID are not registered).
        /// </summary>
        public virtual void initialize(ODXRoot odx)
        {
            if (!string.IsNullOrEmpty(ID))
                odx.setValue(ID, this);
            Odx = odx;
        }

        #endregion Methods
    }
}
