/*
 * Describes one diagnostic service and turns its references and parameters into data ready for
 * use. initialize records the service by short name in the root's service table. buildRefs
 * resolves the ID references read from XML into typed lists and reports each one that cannot be
 * found. initData needs buildRefs to have run. It flattens the request and the first positive
 * response into parameter lists with byte offsets. It also reads the service ID, subfunction and
 * data identifiers from constant request parameters.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DiagService : NamedId, IBuildReferences, IInitData
    {
        #region Members

        /// <summary>
        /// Filled only by initData, which appends without clearing; the properties below hand out
        /// these same list instances.
        /// </summary>
        private List<ParamDataInfo> mResponseParamInfo = new List<ParamDataInfo>();
        private List<ParamDataInfo> mRequestParamInfo = new List<ParamDataInfo>();

        #endregion Members

        #region Properties

        [XmlAttribute]
        public string SEMANTIC { get; set; }

        [XmlAttribute("ADDRESSING"), Browsable(false), DefaultValue("PHYSICAL")]
        public string ADDRESSING_
        {
            // Enum names use underscores where the XML uses hyphens, so FUNCTIONAL_OR_PHYSICAL is
            // written as FUNCTIONAL-OR-PHYSICAL.
            get { return Addressing.ToString().Replace('_', '-'); }
            set
            {
                // Any other string matches no case and leaves Addressing as it was.
                switch (value)
                {
                    case "FUNCTIONAL": Addressing = AddressingType.FUNCTIONAL; break;
                    case "PHYSICAL": Addressing = AddressingType.PHYSICAL; break;
                    case "FUNCTIONAL-OR-PHYSICAL": Addressing = AddressingType.FUNCTIONAL_OR_PHYSICAL; break;
                }
            }
        }

        [XmlArray("FUNCT-CLASS-REFS"), XmlArrayItem("FUNCT-CLASS-REF"), Browsable(false)]
        public List<IdRef> FUNCT_CLASS_REFS { get; set; }

        public Audience AUDIENCE { get; set; }

        [XmlElement("REQUEST-REF"), Browsable(false)]
        public IdRef REQUEST_REF { get; set; }

        [XmlArray("POS-RESPONSE-REFS"), XmlArrayItem("POS-RESPONSE-REF"), Browsable(false)]
        public List<IdRef> POS_RESPONSE_REFS { get; set; }

        [XmlArray("NEG-RESPONSE-REFS"), XmlArrayItem("NEG-RESPONSE-REF"), Browsable(false)]
        public List<IdRef> NEG_RESPONSE_REFS { get; set; }

        [XmlArray("PRE-CONDITION-STATE-REFS"), XmlArrayItem("PRE-CONDITION-STATE-REF"), Browsable(false)]
        public List<IdRef> PRE_CONDITION_STATE_REFS { get; set; }

        [XmlArray("STATE-TRANSITION-REFS"), XmlArrayItem("STATE-TRANSITION-REF"), Browsable(false)]
        public List<IdRef> STATE_TRANSITION_REFS { get; set; }

        [XmlIgnore, DefaultValue(AddressingType.PHYSICAL)]
        public AddressingType Addressing { get; set; }

        /// <summary>
        /// These resolved lists start empty and buildRefs appends to them.
        /// </summary>
        [XmlIgnore]
        public List<FunctClass> FunctClassRefs { get; private set; } = new List<FunctClass>();

        [XmlIgnore]
        public ParamContainer RequestRef { get; private set; }

        [XmlIgnore]
        public List<ParamContainer> PosResponseRefs { get; private set; } = new List<ParamContainer>();

        [XmlIgnore]
        public List<ParamContainer> NegResponseRefs { get; private set; } = new List<ParamContainer>();

        [XmlIgnore]
        public List<NamedDescId> PreConditionStatesRefs { get; private set; } = new List<NamedDescId>();

        [XmlIgnore]
        public List<StateTransitionContainer> StateTransitionRefs { get; private set; } = new List<StateTransitionContainer>();

        /// <summary>
        /// Set by initData; byte.MaxValue means no usable value was found.
        /// </summary>
        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public byte SID { get; private set; }

        [XmlIgnore, TypeConverter(typeof(TCHexType))]
        public byte Subfunction { get; private set; }

        /// <summary>
        /// Null unless initData saw a service ID of 0x22 or 0x2E.
        /// </summary>
        [XmlIgnore]
        public List<IdentifierRecord> Identifiers { get; private set; }

        [XmlIgnore]
        public List<ParamDataInfo> ResponseParamInfo { get { return mResponseParamInfo; } }

        [XmlIgnore]
        public List<ParamDataInfo> RequestParamInfo { get { return mRequestParamInfo; } }

        #endregion Properties

        #region Methods

        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);

            if (!string.IsNullOrEmpty(SHORT_NAME))
            {
                // Empty names are not registered, and a later service with the same name replaces
                // the earlier entry. EcuVariant.buildRefs looks services up here to drop
                // NOT_INHERITED_DIAG_COMMS.
                odx.mDiagCommSNDict[SHORT_NAME] = this;
            }
        }

        /// <summary>
        /// Each reference list may be absent in the XML and is then skipped. A reference that does
        /// not resolve is reported through onFailedRefMessage and left out, so a resolved list can
        /// be shorter than its raw one.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            if (FUNCT_CLASS_REFS != null)
            {
                foreach (var reference in FUNCT_CLASS_REFS)
                {
                    var refValue = odx.getValue<FunctClass>(reference);
                    if (refValue != null)
                    {
                        FunctClassRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }

            if (POS_RESPONSE_REFS != null)
            {
                foreach (var reference in POS_RESPONSE_REFS)
                {
                    var refValue = odx.getValue<ParamContainer>(reference);
                    if (refValue != null)
                    {
                        PosResponseRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }

            if (NEG_RESPONSE_REFS != null)
            {
                foreach (var reference in NEG_RESPONSE_REFS)
                {
                    var refValue = odx.getValue<ParamContainer>(reference);
                    if (refValue != null)
                    {
                        NegResponseRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }

            if (PRE_CONDITION_STATE_REFS != null)
            {
                foreach (var reference in PRE_CONDITION_STATE_REFS)
                {
                    var refValue = odx.getValue<NamedDescId>(reference);
                    if (refValue != null)
                    {
                        PreConditionStatesRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }

            if (STATE_TRANSITION_REFS != null)
            {
                foreach (var reference in STATE_TRANSITION_REFS)
                {
                    var refValue = odx.getValue<StateTransitionContainer>(reference);
                    if (refValue != null)
                    {
                        StateTransitionRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }

            // A message is sent only when a reference was given but did not resolve; a service
            // with no REQUEST_REF gets no failure report.
            RequestRef = odx.getValue<ParamContainer>(REQUEST_REF);
            if (RequestRef == null && REQUEST_REF != null)
            {
                odx.onFailedRefMessage(this, REQUEST_REF);
                return;
            }
        }

        /// <summary>
        /// Walks a parameter container depth-first and appends a ParamDataInfo for each value
        /// parameter whose data object is a plain DataObjectProp. Each entry gets its dotted path
        /// and the byte offset of its enclosing structures. byteOffset is passed by reference, so
        /// nested calls shift the same running offset the caller sees. Other parameter kinds, and
        /// value parameters with other data object kinds, add nothing.
        /// </summary>
        private static void initParams(ParamContainer pc, IList<ParamDataInfo> paramInfo, ref int byteOffset, string prefix = null)
        {
            if (pc.PARAMS == null) return;
            foreach (var pb in pc.PARAMS)
            {
                switch (pb)
                {
                    case ParTableStruct pts:
                        {
                            // This shift is not taken back, so it stays for every later parameter
                            // in this walk, including those the caller handles after this
                            // container returns.
                            byteOffset += (int)pts.BYTE_POSITION;
                            continue;
                        }
                    case ParValue pv:
                        {
                            // With prefix Req and a parameter whose text is Speed, the path is
                            // Req.Speed; at the top level it is just the parameter's text.
                            var path = (prefix != null ? prefix + "." : string.Empty) +
                                pb.ToString();
                            switch (pv.DopRef)
                            {
                                case Structure s:
                                    {
                                        // The structure's byte position is added for its own
                                        // parameters and taken off again for later siblings.
                                        byteOffset += (int)pv.BYTE_POSITION;
                                        // Example: a structure at byte position 3, reached with
                                        // offset 0, gives its children offset 3, and the offset is
                                        // 0 again for the next sibling.
                                        initParams(s, paramInfo, ref byteOffset, path);
                                        byteOffset -= (int)pv.BYTE_POSITION;
                                        continue;
                                    }
                                case DataObjectProp dop:
                                    {
                                        // The stored offset is the start of the enclosing
                                        // structures and does not include this parameter's own
                                        // BYTE_POSITION, which stays on pv.
                                        var param = new ParamDataInfo(path, pv, byteOffset);
                                        paramInfo.Add(param);
                                        continue;
                                    }
                            }
                            continue;
                        }
                }
            }
        }

        /// <summary>
        /// Must follow buildRefs, since it reads RequestRef and PosResponseRefs. The response list
        /// is built before the request constants are read because identifier records created below
        /// share mResponseParamInfo.
        /// </summary>
        void IInitData.initData(ODXRoot odx)
        {
            if (RequestRef != null)
            {
                var byteOffset = 0;
                initParams(RequestRef, mRequestParamInfo, ref byteOffset);
            }

            // poffset outlives the response walk: any shift left there by table structures becomes
            // the start offset for the table rows handled below.
            var poffset = 0;
            if (PosResponseRefs.Count > 0)
            {
                // Only the first positive response is flattened; any further ones are not used
                // here.
                initParams(PosResponseRefs[0], mResponseParamInfo, ref poffset);
            }

            const byte INVALID_BYTE = byte.MaxValue;
            // 0xFF marks a missing or unreadable value; it stays if no matching constant is found
            // or if a conversion overflows.
            Subfunction = SID = INVALID_BYTE;

            if (RequestRef?.PARAMS != null)
            {
                foreach (var param in RequestRef.PARAMS)
                {
                    if (param is ParBaseDef pbd)
                    {
                        // Only parameters at byte positions 0 to 2 take part. Position 0 gives the
                        // service ID, and the later two may carry a subfunction or a 16-bit
                        // identifier.
                        switch (pbd.BYTE_POSITION)
                        {
                            case 0:
                            case 1:
                            case 2:
                                switch (param)
                                {
                                    case ParCodedConst pcc:
                                        {
                                            if (pcc.BYTE_POSITION == 0)
                                            {
                                                try
                                                {
                                                    // An overflow here is swallowed without a message,
                                                    // leaving SID at 0xFF and Identifiers null.
                                                    SID = Convert.ToByte(pcc.CODED_VALUE);
                                                    // Identifiers is created only for SIDs 0x22 and
                                                    // 0x2E, so identifiers from later parameters are
                                                    // collected only for those services.
                                                    if (SID == 0x22 || SID == 0x2E) Identifiers = new List<IdentifierRecord>();
                                                }
                                                catch (OverflowException) { }
                                                continue;
                                            }
                                            else if ((pcc.DIAG_CODED_TYPE as DiagCodedTypeStd)?.BIT_LENGTH == 0x8)
                                            {
                                                // An 8-bit constant after position 0 is taken as the
                                                // subfunction; if several match, the last one wins.
                                                try
                                                {
                                                    Subfunction = Convert.ToByte(pcc.CODED_VALUE);
                                                    continue;
                                                }
                                                catch (OverflowException)
                                                {
                                                    // Unlike the SID case, an overflowing subfunction is
                                                    // reported, and Subfunction keeps 0xFF or its
                                                    // earlier value.
                                                    odx.onParserMessage(new ParserEventArgs(pcc, MessageType.Error,
                                                        $"Invalid Subfunction ({pcc.CODED_VALUE})."));
                                                }
                                            }
                                            else if ((pcc.DIAG_CODED_TYPE as DiagCodedTypeStd)?.BIT_LENGTH == 0x10)
                                            {
                                                try
                                                {
                                                    // A 16-bit constant is a single identifier. Its
                                                    // record takes the service's text as name and shares
                                                    // the whole positive response parameter list.
                                                    var id = Convert.ToUInt16(pcc.CODED_VALUE);
                                                    // Identifiers is null unless SID was 0x22 or 0x2E
                                                    // earlier in the parameter order; then nothing is
                                                    // added.
                                                    Identifiers?.Add(new IdentifierRecord(id, ToString(), mResponseParamInfo));
                                                    continue;
                                                }
                                                catch (OverflowException)
                                                {
                                                    odx.onParserMessage(new ParserEventArgs(pcc, MessageType.Error,
                                                        $"Invalid Identifier ({pcc.CODED_VALUE})."));
                                                }
                                            }
                                            continue;
                                        }
                                    // A table key yields one identifier per table row instead.
                                    case ParTableKey ptk:
                                        {
                                            if (ptk.TableRef.ROWS != null && Identifiers != null)
                                            {
                                                // Each table row starts at poffset with its own
                                                // copy of the offset.
                                                foreach (var row in ptk.TableRef.ROWS)
                                                {
                                                    var offset = poffset;
                                                    // KEY is parsed as a decimal ushort, so 256 is
                                                    // accepted while a hex form such as 0x100 fails and
                                                    // is reported.
                                                    if (row.STRUCTURE_REF != null && ushort.TryParse(row.KEY, out ushort id))
                                                    {
                                                        var record = new List<ParamDataInfo>();
                                                        // Each row's structure is flattened into its own
                                                        // list rather than into the service's response list.
                                                        initParams(row.StructureRef, record, ref offset);
                                                        Identifiers.Add(new IdentifierRecord(id, row.ToString(), record));
                                                    }
                                                    else
                                                    {
                                                        // Also reached when a row has no structure
                                                        // reference, so that case is reported with the same
                                                        // text.
                                                        odx.onParserMessage(new ParserEventArgs(ptk,
                                                            MessageType.Error, "Failed to read Identifier (" + row.KEY + ")."));
                                                    }
                                                }
                                            }
                                            continue;
                                        }
                                }
                                continue;
                        }
                        continue;
                    }
                }
            }
        } // end-method

        #endregion Methods

    } // end-class
} // end-namespace
