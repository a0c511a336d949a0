/*
 * Maps ODX flash data elements to objects for XML and property browsers: a data format choice, an
 * external data file, internal data held as a hex string, and a segment's address range kept as
 * text.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct DataFormat
    {
        private DataFormatType mSelection;

        [XmlIgnore]
        public DataFormatType Selection { get => mSelection; set => mSelection = value; }

        [XmlAttribute("SELECTION"), Browsable(false)]
        public string SELECTION_
        {
            get { return mSelection.ToString().Replace('_', '-'); }
            // Hyphens are turned back into underscores before parsing; an unknown name makes
            // Enum.TryParse store the enum's default value.
            set { System.Enum.TryParse(value.Replace('-', '_'), out mSelection); }
        }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct DataFile
    {
        [XmlAttribute("LATEBOUND-DATAFILE")]
        public bool LATEBOUND_DATAFILE { get; set; }

        [XmlText]
        public string TEXT { get; set; }
    }

    [XmlType("EXTERN-FLASHDATA"), TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class FlashDataExtern : NamedId
    {
        public DataFormat DATAFORMAT { get; set; }

        public DataFile DATAFILE { get; set; }
    }

    [XmlType("INTERN-FLASHDATA"), TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class FlashDataIntern : NamedId
    {
        public DataFormat DATAFORMAT { get; set; }

        [XmlElement("ENCRYPT-COMPRESS-METHOD"), DefaultValue(null)]
        public TypeValueElement ENCRYPT_COMPRESS_METHOD { get; set; }

        [XmlElement("DATA"), DefaultValue(null)]
        public string DATA_ { get; set; }

        [XmlIgnore, Browsable(false)]
        public byte[] Data
        {
            // Reads DATA_ two characters at a time, one byte per pair through toByte; an empty or
            // null string gives an empty array.
            get
            {
                var result = new List<byte>();
                if (!string.IsNullOrEmpty(DATA_))
                {
                    for (var i = 0; i < DATA_.Length; i += 2)
                    {
                        result.Add(DATA_.toByte(i));
                    }
                }
                return result.ToArray();
            }
            set
            {
                var str = new StringBuilder();
                foreach (var b in value)
                {
                    // Each byte becomes two upper-case hex digits, so { 0x0A, 0xFF } gives 0AFF.
                    str.Append($"{b:X2}");
                }
                // An empty array stores null, which matches DefaultValue(null), so no DATA element
                // is written.
                DATA_ = str.Length > 0 ? str.ToString() : null;
            }
        }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Segment : NamedId
    {
        [XmlElement("SOURCE-START-ADDRESS")]
        public string SOURCE_START_ADDRESS { get; set; }

        /// <summary>
        /// Addresses stay as strings; no numeric conversion is done here.
        /// </summary>
        [XmlElement("SOURCE-END-ADDRESS")]
        public string SOURCE_END_ADDRESS { get; set; }
    }
}
