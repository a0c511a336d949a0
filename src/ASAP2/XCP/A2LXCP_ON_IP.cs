using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Common part of XCP on TCP/IP and XCP on UDP/IP: version and port by position, then the
    /// host given as HOST_NAME, ADDRESS or IPV6, and optional keywords.
    /// </summary>
    public abstract class A2LXCP_ON_IP : A2LXCP_MEDIA
    {
        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public int Port { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public string HostName { get; set; }

        /// <summary>
        /// IPv4 (ADDRESS) or IPv6 (IPV6) address.
        /// </summary>
        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public string Address { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(typeof(uint), "0")]
        public uint MaxBitRate { get; set; }

        protected A2LXCP_ON_IP(int startLine) : base(startLine) { }

        /// <summary>
        /// The host to connect to: the address if given, else the host name.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public string Host => string.IsNullOrEmpty(Address) ? HostName : Address;

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            Version = (ushort)parameterList[i++].parse2IntVal();
            Port = (int)parameterList[i++].parse2IntVal();
            while (i < parameterList.Count - 1)
                switch (parameterList[i++])
                {
                    case A2LC_HOST_NAME: HostName = parameterList[i++]; break;
                    case A2LC_ADDRESS:
                    case A2LC_IPV6: Address = parameterList[i++]; break;
                    case A2LC_MAX_BIT_RATE: MaxBitRate = (uint)parameterList[i++].parse2IntVal(); break;
                    case A2LC_MAX_BUS_LOAD: MaxBusLoad = (uint)parameterList[i++].parse2IntVal(); break;
                    case A2LC_OPTIONAL_TL_SUBCMD: OptionalTLCmds.Add(parameterList[i++]); break;
                    case A2LC_TRANSPORT_LAYER_INSTANCE: TransportLayerInstance = parameterList[i++]; break;
                }
            return true;
        }

        protected string toString(string media) => $"{media}{getTsStr()}, {Host}:{Port}";
    }
}
