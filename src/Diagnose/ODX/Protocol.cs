/*
 * Reads a diagnostic protocol's communication parameters and turns them into CAN settings. Each
 * protocol registers under its short name in initialize. In buildRefs, the protocol attaches its
 * own parameter references, and references that name a protocol by short name attach themselves to
 * it, so protocols must be initialised before those references resolve. initData walks the
 * attached list and picks parameters by the ending of their last dotted id segment. It fills ids,
 * baud rate, filler byte and timings, using uint.MaxValue as a not-found marker before applying
 * defaults and normalisation.
 */
using bravelia.Comm.CAN;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

// OFFICIAL NAME: COMPARAM

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class COMParamRef : IdRef, IDescription, IBuildReferences
    {
        /// <summary>
        /// Used only when SIMPLE_VALUE is empty (CAN ids) or null (other settings) in
        /// Protocol.initData.
        /// </summary>
        public string VALUE { get; set; }

        [XmlElement("SIMPLE-VALUE")]
        public string SIMPLE_VALUE { get; set; }

        [XmlArray("COMPLEX-VALUE"), XmlArrayItem("SIMPLE-VALUE")]
        public string[] COMPLEX_VALUE { get; set; }

        [XmlAnyElement("DESC"), Browsable(false)]
        public System.Xml.XmlNode DESC { get; set; }

        [XmlElement("PROTOCOL-SNREF"), Browsable(false)]
        public SnRef PROTOCOL_SNREF { get; set; }

        [XmlIgnore, Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Description { get { return DESC == null ? string.Empty : DESC.InnerXml; } set { DESC = ODXFile.buildXmlNodeFromHtmlText(DESC, value); } }

        [XmlIgnore]
        public Protocol Protocol { get; private set; }

        /// <summary>
        /// The parameter definition this reference resolves to; set by attach, null if the lookup
        /// failed.
        /// </summary>
        [XmlIgnore]
        public Id IdRef { get; private set; }

        /// <summary>
        /// Without a protocol short name this reference is left to the protocol owning it
        /// (Protocol.buildRefs) and no warning is raised; an unknown name warns and leaves Protocol
        /// null.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            if (string.IsNullOrEmpty(PROTOCOL_SNREF?.SHORT_NAME))
                return;
            Protocol prot;
            if (!odx.mProtocolSNDict.TryGetValue(PROTOCOL_SNREF.SHORT_NAME, out prot))
            {
                odx.onFailedRefMessage(this, PROTOCOL_SNREF, MessageType.Warning);
                return;
            }
            attach(odx, prot);
        }

        /// <summary>
        /// Registers this reference with its protocol and resolves the parameter it refers to.
        /// </summary>
        internal void attach(ODXRoot odx, Protocol prot)
        {
            Protocol = prot;
            // Adding to the protocol's list is what puts this parameter in front of
            // Protocol.initData.
            Protocol.Parameters.Add(this);
            // The reference object itself is the IdRef looked up, and an unresolved parameter is
            // reported as an error rather than a warning.
            IdRef = odx.getValue<Id>(this, true);
            if (IdRef == null)
                odx.onFailedRefMessage(this, this, MessageType.Error);
        }

        /// <summary>
        /// Gives the last dot-separated segment of ID_REF, e.g. "X.Y.CP_Baudrate" gives
        /// "CP_Baudrate"; Protocol.initData matches name endings against this text.
        /// </summary>
        public override string ToString()
        {
            string[] refs = this.ID_REF.Split('.');
            if (refs.Length == 0)
                return base.ToString();
            return refs[refs.Length - 1];
        }
    }

    public sealed class Protocol : NamedDescId, IBuildReferences, IInitData
    {
        [XmlElement("COMPARAM-SPEC-REF"), Browsable(false)]
        public IdRef COMPARAM_SPEC_REF;

        /// <summary>
        /// Filled by COMParamRef.attach, not by XML.
        /// </summary>
        [XmlIgnore]
        public readonly List<COMParamRef> Parameters = new List<COMParamRef>();

        [XmlAttribute, ReadOnly(true)]
        public string TYPE { get; set; }

        [XmlArray("COMPARAM-REFS"), XmlArrayItem("COMPARAM-REF"), Browsable(false)]
        public List<COMParamRef> COMPARAM_REFS { get; set; }

        [XmlIgnore]
        public CANBaudrate Baudrate { get; private set; }

        /// <summary>
        /// uint.MaxValue means no id was found; ids above 0x7FF have bit 31 set by initData.
        /// </summary>
        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public uint FuncReqCANId { get; private set; }

        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public uint PhysReqCANId { get; private set; }

        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public uint PhysRespCANId { get; private set; }

        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public byte CANFillerByte { get; private set; }

        [XmlIgnore]
        public bool CANFillerByteHandling { get; private set; }

        [XmlIgnore, DefaultValue(50)]
        public uint P2Client { get; private set; }

        [XmlIgnore, DefaultValue(50)]
        public uint P3Client { get; private set; }

        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            // A repeated short name leaves the later protocol in the map.
            odx.mProtocolSNDict[SHORT_NAME] = this;
        }
        public void buildRefs(ODXRoot odx)
        {
            // The protocol's own COMPARAM-REFs carry no PROTOCOL-SNREF; those with one are added
            // by COMParamRef.buildRefs.
            if (COMPARAM_REFS != null)
                foreach (var p in COMPARAM_REFS)
                    if (string.IsNullOrEmpty(p.PROTOCOL_SNREF?.SHORT_NAME))
                        p.attach(odx, this);
        }

        /// <summary>
        /// Parses decimal first unless asHex, then falls back to hex. With asHex false, "2016"
        /// gives 2016, and "7E0" fails as decimal and gives 0x7E0. With asHex true, "700" gives
        /// 0x700. Empty text, or text neither form parses, gives uint.MaxValue.
        /// </summary>
        static uint getCANId(string id, bool asHex)
        {
            uint canID = uint.MaxValue;
            if (!string.IsNullOrEmpty(id))
                if (!asHex && uint.TryParse(id, out canID))
                    ;
                else if (!uint.TryParse(id, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out canID))
                    canID = uint.MaxValue;
            return canID;
        }

        void IInitData.initData(ODXRoot odx)
        {
            // Reset to the not-found marker so each call starts fresh and the first matching
            // parameter wins; P2 and P3 start there too so defaults apply after the loop only when
            // no value arrived.
            PhysReqCANId = PhysRespCANId = FuncReqCANId = uint.MaxValue;
            CANFillerByte = 0xFF;
            CANFillerByteHandling = false;
            P2Client = P3Client = uint.MaxValue;
            foreach (var p in Parameters)
            {
                // Parameters holds the protocol's own references and those naming it by
                // PROTOCOL-SNREF, so this check skips nothing unless another owner is assigned.
                if (p.Protocol != this)
                    continue;
                // Each branch below tests the name's ending case-insensitively. The "physical..."
                // and "functional..." names parse as hex, and the "can..." names parse decimal
                // first. An id already set skips its branches, so the first source met in
                // Parameters order wins.
                var name = p.ToString();
                // Table values are read at indices 2, 5 and 8, each step of 3 passing the label
                // entry the inline notes name, and parse decimal first with hex fallback; a
                // 6-entry table sets only the physical request and response ids.
                if (name.EndsWith("uniquerespidtable", StringComparison.OrdinalIgnoreCase) && p.COMPLEX_VALUE != null)
                {
                    int count = p.COMPLEX_VALUE.Length;
                    int ip = 2;
                    if (PhysReqCANId == uint.MaxValue && count > ip)
                        PhysReqCANId = getCANId(p.COMPLEX_VALUE[ip], false); // skip "Request"
                    ip += 3;
                    if (PhysRespCANId == uint.MaxValue && count > ip)
                        PhysRespCANId = getCANId(p.COMPLEX_VALUE[ip], false); // skip "Response"
                    ip += 3;
                    if (FuncReqCANId == uint.MaxValue && count > ip)
                        FuncReqCANId = getCANId(p.COMPLEX_VALUE[ip], false); // skip "Functional"
                }
                else if (PhysReqCANId == uint.MaxValue && name.EndsWith("physicalrequestcanid", StringComparison.OrdinalIgnoreCase))
                    PhysReqCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE)? p.VALUE : p.SIMPLE_VALUE, true);
                else if (PhysReqCANId == uint.MaxValue && name.EndsWith("canphysreqid", StringComparison.OrdinalIgnoreCase))
                    PhysReqCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE) ? p.VALUE : p.SIMPLE_VALUE, false);
                else if (FuncReqCANId == uint.MaxValue && name.EndsWith("functionalrequestcanid", StringComparison.OrdinalIgnoreCase))
                    FuncReqCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE) ? p.VALUE : p.SIMPLE_VALUE, true);
                else if (FuncReqCANId == uint.MaxValue && name.EndsWith("canfuncreqid", StringComparison.OrdinalIgnoreCase))
                    FuncReqCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE) ? p.VALUE : p.SIMPLE_VALUE, false);
                else if (PhysRespCANId == uint.MaxValue && name.EndsWith("physicalresponsecanid", StringComparison.OrdinalIgnoreCase))
                    PhysRespCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE) ? p.VALUE : p.SIMPLE_VALUE, true);
                else if (PhysRespCANId == uint.MaxValue && (name.EndsWith("canphysrespid", StringComparison.OrdinalIgnoreCase) || name.EndsWith("canrespusdtid", StringComparison.OrdinalIgnoreCase)))
                    PhysRespCANId = getCANId(string.IsNullOrEmpty(p.SIMPLE_VALUE) ? p.VALUE : p.SIMPLE_VALUE, false);
                else if (name.EndsWith("baudrate", StringComparison.OrdinalIgnoreCase))
                {
                    uint br;
                    // The value must be plain unsigned decimal text, which is then converted to
                    // the enum by the same text; otherwise Baudrate keeps its current value.
                    if (uint.TryParse((p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE, out br))
                    {
                        CANBaudrate cbr;
                        if (Enum.TryParse<CANBaudrate>((p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE, out cbr))
                            Baudrate = cbr;
                    }
                }
                else if (name.EndsWith("canfillerbyte", StringComparison.OrdinalIgnoreCase) || name.EndsWith("canframefillerbyte", StringComparison.OrdinalIgnoreCase))
                {
                    byte fillByte; // CAN_FILLER_BYTE_ON
                    // Filler byte text is always read as hex, so "55" gives 0x55; unparsable text
                    // keeps the previous value, 0xFF unless set earlier.
                    if (byte.TryParse((p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fillByte))
                        CANFillerByte = fillByte;
                }
                else if (name.EndsWith("fillerbytehandling", StringComparison.OrdinalIgnoreCase))
                {
                    string val = (p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE; // Disabled Enabled
                    // Handling is on for any text except "Disabled" or "false" in any case, or
                    // exactly "0"; e.g. "Enabled" or "1" turns it on.
                    CANFillerByteHandling = !(val.Equals("Disabled", StringComparison.OrdinalIgnoreCase) || val.Equals("false", StringComparison.OrdinalIgnoreCase) || val == "0");
                }
                else if (name.EndsWith("P2Max", StringComparison.OrdinalIgnoreCase))
                    P2Client = uint.Parse((p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE);
                else if (name.EndsWith("P3Min", StringComparison.OrdinalIgnoreCase))
                    P3Client = uint.Parse((p.SIMPLE_VALUE != null) ? p.SIMPLE_VALUE : p.VALUE);
            }
            // P2Max and P3Min above use uint.Parse, so non-numeric text throws rather than being
            // skipped. Without P2Max the value becomes 50, and without P3Min it copies P2, both
            // before the scaling below.
            if (P2Client == uint.MaxValue)
                P2Client = 50u;
            if (P3Client == uint.MaxValue)
                P3Client = P2Client;

            // 0x7FF is the largest 11-bit CAN id, so larger ids get bit 31 set, e.g. 0x18DA10F1
            // becomes 0x98DA10F1; the marker uint.MaxValue already has that bit and stays
            // unchanged.
            if (PhysReqCANId > 0x7FFu)
                PhysReqCANId |= 0x80000000u;
            if (PhysRespCANId > 0x7FFu)
                PhysRespCANId |= 0x80000000u;
            if (FuncReqCANId > 0x7FFu)
                FuncReqCANId |= 0x80000000u;

            // Values over 5000 are integer-divided by 1000, e.g. 50000 gives 50 and 5500 gives 5,
            // while 5000 stays; a P3 copied from a P2 of 50000 also ends at 50.
            if (P2Client > 5000)
                P2Client /= 1000u;
            if (P3Client > 5000)
                P3Client /= 1000u;
        }
    }
}
