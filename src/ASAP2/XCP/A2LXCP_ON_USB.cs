/*
 * Reads the XCP on USB transport settings: five positional values, then optional keywords in any
 * order. The same keyword loop also fills the shared media properties: bus load, optional
 * transport commands and transport layer instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// XCP on USB: version, vendor id, product id, interface number and header length by
    /// position, then optional keywords; the endpoints are child blocks.
    /// </summary>
    public sealed class A2LXCP_ON_USB : A2LXCP_MEDIA
    {
        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public ushort VendorId { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public ushort ProductId { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte InterfaceNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        [DefaultValue(XCP_HEADER_LEN.NotSet)]
        public XCP_HEADER_LEN HeaderLen { get; set; }

        /// <summary>
        /// AlternateSettingNo stays 0 and InterfaceStringDescriptor stays null when their keywords
        /// are absent.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA)]
        [DefaultValue(typeof(byte), "0")]
        public byte AlternateSettingNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public string InterfaceStringDescriptor { get; set; }

        internal A2LXCP_ON_USB(int startLine) : base(startLine) { }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // Positions are fixed. With startIndex 0, the version is entry 0 and the header length
            // token is entry 4, so keywords start at entry 5.
            Version = (ushort)parameterList[i++].parse2IntVal();
            VendorId = (ushort)parameterList[i++].parse2IntVal();
            ProductId = (ushort)parameterList[i++].parse2IntVal();
            InterfaceNo = (byte)parameterList[i++].parse2IntVal();
            // e.g. HEADER_LEN_CTR_WORD gives CTR_WORD
            HeaderLen = parameterList[i++].Substring(A2LC_HEADER_LEN_.Length).parseEnum<XCP_HEADER_LEN>(parser, this);
            // The loop stops one short of the end so every keyword read has a value token after
            // it. Each recognized keyword consumes exactly one value, and unknown tokens are
            // stepped over singly. OPTIONAL_TL_SUBCMD may repeat, each occurrence adding to the
            // list.
            while (i < parameterList.Count - 1)
                switch (parameterList[i++])
                {
                    case A2LC_ALTERNATE_SETTING_NO: AlternateSettingNo = (byte)parameterList[i++].parse2IntVal(); break;
                    case A2LC_INTERFACE_STRING_DESCRIPTOR: InterfaceStringDescriptor = parameterList[i++]; break;
                    case A2LC_MAX_BUS_LOAD: MaxBusLoad = (uint)parameterList[i++].parse2IntVal(); break;
                    case A2LC_OPTIONAL_TL_SUBCMD: OptionalTLCmds.Add(parameterList[i++]); break;
                    case A2LC_TRANSPORT_LAYER_INSTANCE: TransportLayerInstance = parameterList[i++]; break;
                }
            return true;
        }

        /// <summary>
        /// IDs are printed as four upper-case hex digits, so VendorId 0x0A2B gives VID=0A2B.
        /// </summary>
        public override string ToString() => $"XCPonUSB{getTsStr()}, VID={VendorId:X4}, PID={ProductId:X4}, Interface {InterfaceNo}";
    }
}
