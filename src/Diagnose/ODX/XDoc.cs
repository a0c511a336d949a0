/*
 * Value type describing an external document with names, number, state, date and publisher.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// External documentation
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct XDoc
    {
        #region Properties

        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }

        [XmlElement("LONG-NAME")]
        public string LONG_NAME { get; set; }

        public string NUMBER { get; set; }

        public string STATE { get; set; }

        /// <summary>
        /// As a DateTime, DATE has no null state and stays default(DateTime) when it is never set.
        /// </summary>
        public DateTime DATE { get; set; }

        public string PUBLISHER { get; set; }

        #endregion Properties

        /// <summary>
        /// Uses the same display rule as NamedId: LONG_NAME unless it is null or empty, otherwise
        /// SHORT_NAME.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(LONG_NAME))
                return LONG_NAME;
            return SHORT_NAME;
        }
    }
}
