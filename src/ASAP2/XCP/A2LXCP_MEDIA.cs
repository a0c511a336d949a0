/*
 * Serves as the abstract base for XCP transport-layer nodes, holding their serializable settings
 * and resolving the settings that apply to them. getSettings looks up protocol layer, PAG, DAQ and
 * PGM nodes both under the enclosing A2LIF_DATA and under this node, preferring the A2LIF_DATA one
 * and merging when both exist. It also finds a checksum from segments under the module's
 * RefModPar, falling back to a segment directly under A2LIF_DATA.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    #region "I_XCP_MEDIA"
    public abstract class A2LXCP_MEDIA : A2LXCP_NODE
    {
        [Category("Data.XCPpLus")]
        public OptionalCommandSet OptionalTLCmds { get; set; } = new OptionalCommandSet();

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public ushort Version { get; set; }

        [XmlAttribute]
        [Category("Data.XCPpLus")]
        public string TransportLayerInstance { get; set; }

        [XmlAttribute]
        [Category("Data.XCPpLus")]
        [DefaultValue(typeof(uint), "0")]
        [Description("Maximum available bus load in percent (only valid for XCP > v1.1).")]
        public uint MaxBusLoad { get; set; }

        public A2LXCP_MEDIA() { }
        /// <summary>
        /// The new list holds the same child nodes as src, so later additions or removals do not
        /// affect src.
        /// </summary>
        protected A2LXCP_MEDIA(A2LXCP_MEDIA src) : base(int.MaxValue)
        {
            this.Parent = src.Parent;
            if (src.Childs != null)
                Childs = new List<A2LNODE>(src.Childs);
        }
        protected A2LXCP_MEDIA(int startLine) : base(startLine) { }

        public void getSettings(out A2LXCP_PROTOCOL_LAYER protocolLayer, out A2LXCP_CHECKSUM checksum,
            out A2LXCP_PAG pag, out A2LXCP_DAQ daq, out A2LXCP_PGM pgm)
        {
            // This must sit under an A2LIF_DATA, otherwise iff is null and the lookups below
            // throw.
            var iff = getParent<A2LIF_DATA>();
            var axpl = getNode<A2LXCP_PROTOCOL_LAYER>(false);
            var axpag = getNode<A2LXCP_PAG>(false);
            var axdaq = getNode<A2LXCP_DAQ>(false);
            var axpgm = getNode<A2LXCP_PGM>(false);

            //use more specific XCP parameters if existing
            _ = (protocolLayer = iff.getNode<A2LXCP_PROTOCOL_LAYER>(false) ?? axpl);
            _ = (pag = iff.getNode<A2LXCP_PAG>(false) ?? axpag);
            _ = (daq = iff.getNode<A2LXCP_DAQ>(false) ?? axdaq);
            _ = (pgm = iff.getNode<A2LXCP_PGM>(false) ?? axpgm);

            // Only the protocol layer is copied even without a merge, so callers get a fresh
            // object whose Parent is iff.
            if (axpl != null && protocolLayer != axpl) //merge
                protocolLayer = new A2LXCP_PROTOCOL_LAYER(protocolLayer, axpl) { Parent = iff };
            else if (protocolLayer != null)
                protocolLayer = new A2LXCP_PROTOCOL_LAYER(protocolLayer) { Parent = iff };
            if (axpag != null && pag != axpag) //merge
                pag = new A2LXCP_PAG(pag, axpag);
            if (axdaq != null && daq != axdaq) //merge
                daq = new A2LXCP_DAQ(daq, axdaq);
            if (axpgm != null && pgm != axpgm) //merge
                pgm = new A2LXCP_PGM(pgm, axpgm);

            checksum = null;
            // The cast throws unless the A2LIF_DATA's parent is an A2LMODULE.
            var mp = (A2LMODULE)iff.Parent;
            var segments = mp.RefModPar?.getNodeList<A2LXCP_SEGMENT>(true);
            // The first segment that has a checksum wins.
            if (segments != null)
                foreach (var seg in segments)
                    if ((checksum = seg.getNode<A2LXCP_CHECKSUM>(false)) != null)
                        break;

            if (checksum == null)
            {
                var ifmSeg = iff.getNode<A2LXCP_SEGMENT>(false);
                checksum = ifmSeg?.getNode<A2LXCP_CHECKSUM>(false);
            }
        }

        protected internal string getTsStr()
        {
            // For example, "CAN1" yields " (CAN1)", and null or empty yields an empty string.
            return !string.IsNullOrEmpty(TransportLayerInstance) ? $" ({TransportLayerInstance})" : string.Empty;
        }
    }
    #endregion
}
