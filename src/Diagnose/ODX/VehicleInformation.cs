/*
 * Maps the vehicle-information part of an ODX document onto objects via XmlSerializer: vehicle
 * connectors and pins, physical vehicle links, and gateway or member logical links. As in the
 * other ODX types, raw IdRef and ProtocolRef fields are resolved by buildRefs through ODXRoot into
 * XmlIgnore properties. Each reference that cannot be resolved is reported via onFailedRefMessage.
 * VehicleInfoSpec is the top-level container with the info components and the vehicle informations
 * that refer to them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class VehicleConnectorPin : NamedId
    {
        /// <summary>
        /// Read from the attribute text by XmlSerializer; unlike DataBlock.Type, there is no
        /// fallback for text that matches no PinType member.
        /// </summary>
        [XmlAttribute()]
        public PinType TYPE { get; set; }
        [XmlElement("PIN-NUMBER")]
        public int PIN_NUMBER { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class VehicleConnector
    {
        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }
        [XmlElement("LONG-NAME")]
        public string LONG_NAME { get; set; }
        [XmlArray("VEHICLE-CONNECTOR-PINS")]
        [XmlArrayItem("VEHICLE-CONNECTOR-PIN")]
        public VehicleConnectorPin[] VEHICLE_CONNECTOR_PINS { get; set; }

        /// <summary>
        /// Uses SHORT_NAME when LONG_NAME is null or empty.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(LONG_NAME) ? SHORT_NAME : LONG_NAME;
        }
    }

    [XmlType("GATEWAY-LOGICAL-LINK")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class GatewayLogicalLink : LogicalLink
    {
        /// <summary>
        /// A public field rather than a property; XmlSerializer reads public fields the same way.
        /// </summary>
        [XmlAttribute()]
        public string SEMANTIC;
    }

    /// <summary>
    /// Lists IBuildReferences and satisfies it with the public buildRefs inherited from
    /// LogicalLink.
    /// </summary>
    [XmlType("MEMBER-LOGICAL-LINK")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class MemberLogicalLink : LogicalLink, IBuildReferences
    {
    }

    /// <summary>
    /// TYPE stays a plain string; the pins are resolved into VehicleConnectorPinRefs by buildRefs.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PkysicalVehicleLink : NamedId, IBuildReferences
    {
        [XmlAttribute()]
        public string TYPE { get; set; }

        [XmlArray("VEHICLE-CONNECTOR-PIN-REFS")]
        [XmlArrayItem("VEHICLE-CONNECTOR-PIN-REF")]
        [Browsable(false)]
        public IdRef[] VEHICLE_CONNECTOR_PIN_REFS { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            // Appends to the list created at construction instead of replacing it, so each call
            // adds its resolved pins again.
            if (VEHICLE_CONNECTOR_PIN_REFS != null)
                foreach (IdRef iRef in VEHICLE_CONNECTOR_PIN_REFS)
                {
                    VehicleConnectorPin vehConnectorPin = odx.getValue<VehicleConnectorPin>(iRef, true);
                    if (vehConnectorPin != null)
                        VehicleConnectorPinRefs.Add(vehConnectorPin);
                    else
                        odx.onFailedRefMessage(this, iRef);
                }
        }

        [XmlIgnore]
        public List<VehicleConnectorPin> VehicleConnectorPinRefs { get; set; } = new List<VehicleConnectorPin>();
    }

    /// <summary>
    /// LOGICAL_LINKS is typed as this abstract base, and elements are read as one of the two
    /// derived kinds named by their XmlType.
    /// </summary>
    public abstract class LogicalLink : NamedId
    {
        [XmlArray("GATEWAY-LOGICAL-LINK-REFS")]
        [XmlArrayItem("GATEWAY-LOGICAL-LINK-REF")]
        [Browsable(false)]
        public List<IdRef> GATEWAY_LOGICAL_LINK_REFS { get; set; }
        [XmlElement("PHYSICAL-VEHICLE-LINK-REF")]
        [Browsable(false)]
        public IdRef PHYSICAL_VEHICLE_LINK_REF { get; set; }
        [XmlElement("PROTOCOL-REF")]
        [Browsable(false)]
        public ProtocolRef PROTOCOL_REF { get; set; }
        /// <summary>
        /// Uses the same ProtocolRef type as PROTOCOL_REF, but is resolved as a BaseVariant.
        /// </summary>
        [XmlElement("BASE-VARIANT-REF")]
        [Browsable(false)]
        public ProtocolRef BASE_VARIANT_REF { get; set; }
        [XmlIgnore]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public PkysicalVehicleLink PkysicalVehicleLinkRef { get; private set; }
        [XmlIgnore]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Protocol ProtocolRef { get; private set; }
        [XmlIgnore]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public BaseVariant BaseVariantRef { get; private set; }

        public void buildRefs(ODXRoot odx)
        {
            // Gateway links are appended to the list created with the object, so repeated calls
            // add them again; unresolved ones are reported and skipped.
            if (GATEWAY_LOGICAL_LINK_REFS != null)
                foreach (IdRef iRef in GATEWAY_LOGICAL_LINK_REFS)
                {
                    GatewayLogicalLink gwLink = odx.getValue<GatewayLogicalLink>(iRef, true);
                    if (gwLink != null)
                        GatewayLogicalLinkRefs.Add(gwLink);
                    else
                        odx.onFailedRefMessage(this, iRef);
                }
            // For the single references, an absent element leaves the property null silently; only
            // a present reference that resolves to nothing is reported.
            PkysicalVehicleLinkRef = odx.getValue<PkysicalVehicleLink>(PHYSICAL_VEHICLE_LINK_REF, true);
            if (PkysicalVehicleLinkRef == null && PHYSICAL_VEHICLE_LINK_REF != null)
                odx.onFailedRefMessage(this, PHYSICAL_VEHICLE_LINK_REF);

            ProtocolRef = odx.getValue<Protocol>(PROTOCOL_REF, true);
            if (ProtocolRef == null && PROTOCOL_REF != null)
                odx.onFailedRefMessage(this, PROTOCOL_REF);

            BaseVariantRef = odx.getValue<BaseVariant>(BASE_VARIANT_REF, true);
            if (BaseVariantRef == null && BASE_VARIANT_REF != null)
                odx.onFailedRefMessage(this, BASE_VARIANT_REF);
        }

        [XmlIgnore]
        public List<GatewayLogicalLink> GatewayLogicalLinkRefs { get; private set; } = new List<GatewayLogicalLink>();
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class VehicleInformation : IBuildReferences
    {
        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }
        [XmlElement("LONG-NAME")]
        public string LONG_NAME { get; set; }
        [XmlArray("INFO-COMPONENT-REFS")]
        [XmlArrayItem("INFO-COMPONENT-REF")]
        [Browsable(false)]
        public IdRef[] INFO_COMPONENT_REFS { get; set; }
        [XmlArray("VEHICLE-CONNECTORS")]
        [XmlArrayItem("VEHICLE-CONNECTOR")]
        public VehicleConnector[] VEHICLE_CONNECTORS { get; set; }
        [XmlArray("PHYSICAL-VEHICLE-LINKS")]
        [XmlArrayItem("PHYSICAL-VEHICLE-LINK")]
        public PkysicalVehicleLink[] PHYSICAL_VEHICLE_LINKS { get; set; }
        [XmlArray("LOGICAL-LINKS")]
        [XmlArrayItem("LOGICAL-LINK")]
        public LogicalLink[] LOGICAL_LINKS { get; set; }

        [XmlIgnore]
        public List<NamedId> InfoComponentRefs { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            // Recreated on every call, so it reflects only the current INFO_COMPONENT_REFS.
            InfoComponentRefs = new List<NamedId>();
            if (INFO_COMPONENT_REFS != null)
                foreach (IdRef iRef in INFO_COMPONENT_REFS)
                {
                    NamedId infoComp = odx.getValue<NamedId>(iRef, true);
                    if (infoComp != null)
                        InfoComponentRefs.Add(infoComp);
                    else
                        odx.onFailedRefMessage(this, iRef);
                }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(LONG_NAME) ? SHORT_NAME : LONG_NAME;
        }
    }

    /// <summary>
    /// Top-level container whose INFO_COMPONENTS are the targets that VehicleInformation.buildRefs
    /// resolves.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class VehicleInfoSpec : BaseDocInfoContainer
    {
        [XmlArray("INFO-COMPONENTS")]
        [XmlArrayItem("INFO-COMPONENT")]
        public NamedId[] INFO_COMPONENTS { get; set; }
        [XmlArray("VEHICLE-INFORMATIONS")]
        [XmlArrayItem("VEHICLE-INFORMATION")]
        public VehicleInformation[] VEHICLE_INFORMATIONS { get; set; }
    }
}
