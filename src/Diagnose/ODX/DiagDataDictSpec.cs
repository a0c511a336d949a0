/*
 * Models elements of an ODX diagnostic data dictionary read with XmlSerializer, links their raw
 * references to loaded objects, and decodes response bytes into physical values. Each type with
 * references implements buildRefs, which looks up its raw ref in the ODXRoot after deserialization
 * and reports any ref that was given but not found. DiagDataDictSpec flattens the lists of each
 * deserialized DiagDataDictionarySpec, and of a parent spec, into one set of lists. ParamDataInfo
 * fixes a parameter's coding when constructed; its toPhysical later cuts the parameter's bytes out
 * of a response, extracts its bits, converts them by data type and applies the compu method.
 * IdentifierRecord runs that step for each of its parameters over one buffer.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Carries a structure reference for a Mux; Case adds the limits, so the same buildRefs
    /// resolves references for both the default case and ordinary cases.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DefaultCase : IBuildReferences
    {
        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }

        [XmlElement("STRUCTURE-REF")]
        [Browsable(false)]
        public IdRef STRUCTURE_REF { get; set; }

        /// <summary>
        /// Not filled by deserialization; stays null until buildRefs runs.
        /// </summary>
        [XmlIgnore]
        public Structure StructureRef { get; set; }

        /// <summary>
        /// An error is reported only when a STRUCTURE-REF element was present but did not resolve;
        /// an absent element leaves StructureRef null without a message.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            StructureRef = odx.getValue<Structure>(STRUCTURE_REF, true);

            if (StructureRef == null && STRUCTURE_REF != null)
                odx.onFailedRefMessage(this,STRUCTURE_REF, MessageType.Error);
        }        
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Case : DefaultCase
    {
        /// <summary>
        /// Limits stay raw strings; nothing in this code parses or compares them.
        /// </summary>
        [XmlElement("LOWER-LIMIT")]
        public string LOWER_LIMIT { get; set; }

        [XmlElement("UPPER-LIMIT")]
        public string UPPER_LIMIT { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class SwitchKey : IBuildReferences
    {
        [XmlElement("BYTE-POSITION")]
        public byte BYTE_POSITION { get; set; }

        [XmlElement("DATA-OBJECT-PROP-REF")]
        [Browsable(false)]
        public IdRef DATA_OBJECT_PROP_REF { get; set; }

        /// <summary>
        /// Typed as the Id base, so whatever Id the ref resolves to is accepted.
        /// </summary>
        [XmlIgnore]
        public Id DataObjectPropRef { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            DataObjectPropRef = odx.getValue<Id>(DATA_OBJECT_PROP_REF, true);

            if (DataObjectPropRef == null && DATA_OBJECT_PROP_REF != null)
                odx.onFailedRefMessage(this,DATA_OBJECT_PROP_REF, MessageType.Error);

        }   
    }

    /// <summary>
    /// Has no buildRefs of its own; its switch key and each case resolve their own references.
    /// </summary>
    public sealed class Mux : NamedDescId
    {
        [XmlElement("BYTE-POSITION")]
        public byte BYTE_POSITION { get; set; }

        [XmlElement("SWITCH-KEY")]
        public SwitchKey SWITCH_KEY { get; set; }

        [XmlElement("DEFAULT-CASE")]
        public DefaultCase DEFAULT_CASE { get; set; }

        [XmlArrayItem("CASE")]
        public Case[] CASES { get; set; }

    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class TableRow : NamedId, IBuildReferences
    {
        /// <summary>
        /// Without an XmlElement attribute, XmlSerializer reads this from an element named KEY.
        /// </summary>
        public string KEY { get; set; }

        [XmlElement("STRUCTURE-REF")]
        [Browsable(false)]
        public IdRef STRUCTURE_REF {get;set;}

        [XmlIgnore]
        public Structure StructureRef { get; set; }  

        public void buildRefs(ODXRoot odx)
        {
            StructureRef = odx.getValue<Structure>(STRUCTURE_REF, true);

            if (StructureRef == null && STRUCTURE_REF != null)
                odx.onFailedRefMessage(this,STRUCTURE_REF, MessageType.Error);
        }   
    }

    /// <summary>
    /// Only the key reference is resolved here; each TableRow in ROWS resolves its own structure.
    /// </summary>
    public sealed class Table : NamedId, IBuildReferences
    {
        [XmlElement("KEY-DOP-REF")]
        [Browsable(false)]
        public IdRef KEY_DOP_REF {get;set;}

        [XmlElement("TABLE-ROW")]
        public TableRow[] ROWS {get;set;}

        [XmlIgnore]
        public Id KeyDopRef { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            KeyDopRef = odx.getValue<Id>(KEY_DOP_REF, true);

            if (KeyDopRef == null && KEY_DOP_REF != null)
                odx.onFailedRefMessage(this,KEY_DOP_REF, MessageType.Error);
        }
    }

    public sealed class EnvDataDesc : NamedId, IBuildReferences
    {   
        [XmlElement("PARAM-SNREF")]
        [Browsable(false)]
        public SnRef PARAM_SNREF {get;set;}

        [XmlArray("ENV-DATAS")]
        [XmlArrayItem("ENV-DATA")]
        public List<EnvDataParamContainer> ENV_DATAS { get; set; }

        [XmlArray("ENV-DATA-REFS")]
        [XmlArrayItem("ENV-DATA-REF")]
        [Browsable(false)]
        public List<IdRef> ENV_DATA_REFS { get; set; }

        [XmlIgnore]
        public ParBase ParamRef { get; set; }

        [XmlIgnore]
        public List<EnvDataParamContainer> EnvDataRefs { get; private set; } = new List<EnvDataParamContainer>();

        /// <summary>
        /// The short-name lookup goes through mParamSNDict rather than getValue, and a miss is
        /// reported only as Information; when PARAM_SNREF or its SHORT_NAME is null, ParamRef is
        /// left unchanged. Resolved ENV-DATA-REF entries are appended to EnvDataRefs without
        /// clearing it first, and each unresolved one is skipped and reported as an error, so
        /// EnvDataRefs can be shorter than ENV_DATA_REFS. Containers listed inline in ENV_DATAS are
        /// not added to it.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            if(PARAM_SNREF != null && PARAM_SNREF.SHORT_NAME != null)
            {
                ParamRef = odx.mParamSNDict.TryGetValue(PARAM_SNREF.SHORT_NAME, out ParBase param) ? param : null;
                if (ParamRef == null)   
                    odx.onFailedRefMessage(this,PARAM_SNREF, MessageType.Information);
            }
            if (ENV_DATA_REFS != null)
            {
                foreach (var edr in ENV_DATA_REFS)
                {
                    var ref_ = odx.getValue<EnvDataParamContainer>(edr, true);
                    if(ref_ != null)
                        EnvDataRefs.Add(ref_);

                    else odx.onFailedRefMessage(this,edr, MessageType.Error);
                    
                }
                
            }                
        }  
    }

    /// <summary>
    /// Flat lists that never start out null, so readers can enumerate them without checks.
    /// </summary>
    public sealed class DiagDataDictSpec
    {
        public readonly List<DtcDop> DtcDops = new List<DtcDop>();
        public readonly List<EnvDataDesc> EnvDataDescs = new List<EnvDataDesc>();
        public readonly List<DataObjectProp> DataObjectProps = new List<DataObjectProp>();
        public readonly List<Structure> Structures = new List<Structure>();
        public readonly List<EndOfPDUField> EndOfPDUFields = new List<EndOfPDUField>();
        public readonly List<Mux> Muxs = new List<Mux>();
        public readonly List<DynamicLengthField> DynamicLengthFields = new List<DynamicLengthField>();
        public readonly List<Table> Tables = new List<Table>();
        public readonly UnitSpecs UnitSpec = new UnitSpecs();

        /// <summary>
        /// A null spec and each null list are skipped. Entries are appended with no duplicate
        /// check, so adding the same spec twice doubles its entries.
        /// </summary>
        internal void Add(DiagDataDictionarySpec ddds)
        {
            if (ddds == null) return;

            if (ddds.DTC_DOPS != null) DtcDops.AddRange(ddds.DTC_DOPS);
            if (ddds.ENV_DATA_DESCS != null) EnvDataDescs.AddRange(ddds.ENV_DATA_DESCS);
            if (ddds.DATA_OBJECT_PROPS != null) DataObjectProps.AddRange(ddds.DATA_OBJECT_PROPS);
            if (ddds.STRUCTURES != null) Structures.AddRange(ddds.STRUCTURES);
            if (ddds.END_OF_PDU_FIELDS != null) EndOfPDUFields.AddRange(ddds.END_OF_PDU_FIELDS);
            if (ddds.MUXS != null) Muxs.AddRange(ddds.MUXS);
            if (ddds.DYNAMIC_LENGTH_FIELDS != null) DynamicLengthFields.AddRange(ddds.DYNAMIC_LENGTH_FIELDS);
            if (ddds.TABLES != null) Tables.AddRange(ddds.TABLES);
            if (ddds.UNIT_SPEC != null)
            {
                if (ddds.UNIT_SPEC.UNITS != null) UnitSpec.Units.AddRange(ddds.UNIT_SPEC.UNITS);
                if (ddds.UNIT_SPEC.PHYSICAL_DIMENSIONS != null) UnitSpec.PhysicalDimensions.AddRange(ddds.UNIT_SPEC.PHYSICAL_DIMENSIONS);
            }
        }

        /// <summary>
        /// The parent's entries go after the ones already held, so in every list this spec's own
        /// entries come first. The parent must not be null, since its lists are read directly.
        /// </summary>
        internal void Add(DiagDataDictSpec parent)
        {
            DtcDops.AddRange(parent.DtcDops);
            EnvDataDescs.AddRange(parent.EnvDataDescs);
            DataObjectProps.AddRange(parent.DataObjectProps);
            Structures.AddRange(parent.Structures);
            EndOfPDUFields.AddRange(parent.EndOfPDUFields);
            Muxs.AddRange(parent.Muxs);
            DynamicLengthFields.AddRange(parent.DynamicLengthFields);
            Tables.AddRange(parent.Tables);
            UnitSpec.Units.AddRange(parent.UnitSpec.Units);
            UnitSpec.PhysicalDimensions.AddRange(parent.UnitSpec.PhysicalDimensions);
        }
    }


    public sealed class DiagDataDictionarySpec
    {
        [XmlArray("DTC-DOPS")]
        [XmlArrayItem("DTC-DOP")]
        public List<DtcDop> DTC_DOPS { get; set; }

        [XmlArray("ENV-DATA-DESCS")]
        [XmlArrayItem("ENV-DATA-DESC")]
        public List<EnvDataDesc> ENV_DATA_DESCS { get; set; }

        [XmlArray("ENV-DATAS")]
        [XmlArrayItem("ENV-DATA")]
        public List<EnvDataParamContainer> ENV_DATAS { get; set; }

        [XmlArray("DATA-OBJECT-PROPS")]
        [XmlArrayItem("DATA-OBJECT-PROP")]
        public List<DataObjectProp> DATA_OBJECT_PROPS { get; set; }

        /// <summary>
        /// With only XmlArrayItem given, the wrapper element is named after the property,
        /// STRUCTURES; the same holds for MUXS and TABLES.
        /// </summary>
        [XmlArrayItem("STRUCTURE")]
        public List<Structure> STRUCTURES { get; set; }

        [XmlArray("END-OF-PDU-FIELDS")]
        [XmlArrayItem("END-OF-PDU-FIELD")]
        public List<EndOfPDUField> END_OF_PDU_FIELDS { get; set; }

        [XmlArrayItem("MUX")]
        public List<Mux> MUXS { get; set; }

        [XmlArray("DYNAMIC-LENGTH-FIELDS")]
        [XmlArrayItem("DYNAMIC-LENGTH-FIELD")]
        public List<DynamicLengthField> DYNAMIC_LENGTH_FIELDS { get; set; }

        [XmlElement("UNIT-SPEC")]
        public UnitSpec UNIT_SPEC { get; set; }

        [XmlArrayItem("TABLE")]
        public List<Table> TABLES { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ParamDataInfo
    {
        public string Name { get; }
        /// <summary>
        /// Empty when DopRef is not a DataObjectProp or has no unit.
        /// </summary>
        public string Unit => (ParValue.DopRef as DataObjectProp)?.UnitRef?.ToString() ?? string.Empty;
        /// <summary>
        /// Applied after the shift in toPhysical to keep only the field's bits.
        /// </summary>
        public readonly ulong Bitmask;
        /// <summary>
        /// Set only for standard coded types; false otherwise.
        /// </summary>
        public readonly bool ChangeEndianess;

        public BaseDataType DataType { get; }
        public ParValue ParValue { get; }
        public int BitLength { get; }
        public int ByteLength => BitLength.getByteLenFromBitLen();
        public int ByteOffset { get; }
        /// <summary>
        /// Null until toPhysical stores a result, and left unchanged by a call that returns early.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// pv.DopRef must be a DataObjectProp with a DIAG_CODED_TYPE, or the lines below throw
        /// NullReferenceException. Only standard and min-max coded types set BitLength; for any
        /// other coded type BitLength and Bitmask stay 0.
        /// </summary>
        internal ParamDataInfo(string name, ParValue pv, int byteOffset)
        {
            Name = name;
            ParValue = pv;
            ByteOffset = byteOffset;

            var dop = pv.DopRef as DataObjectProp;
            var type = dop.DIAG_CODED_TYPE.BASE_DATA_TYPE;

            switch(dop.DIAG_CODED_TYPE)
            {
                case DiagCodedTypeStd doct:

                    // The raw value is read most significant byte first, so only low-high data
                    // is swapped.
                    ChangeEndianess = !doct.IS_HIGHLOW_BYTE_ORDER;
                    BitLength = (int)doct.BIT_LENGTH;
                    Bitmask = BitLength.buildBitmask();
                    int byteLen = BitLength.getByteLenFromBitLen();
                    // Types above A_INT64 map to 0, which matches no case, so their declared type
                    // is kept.
                    switch (type <= BaseDataType.A_INT64 ? byteLen : 0)
                    {
                        case 1:
                            // For 1- and 2-byte widths a declared integer type is replaced. An even
                            // underlying enum value picks the unsigned variant and an odd one the
                            // signed. Other widths and types keep the declared type.
                            type = ((int)type % 2 == 0) ? BaseDataType.A_UINT8 : BaseDataType.A_INT8;
                            break;
                        case 2:
                            type = ((int)type % 2 == 0) ? BaseDataType.A_UINT16 : BaseDataType.A_INT16;
                            break;
                    }

                    break;

                case DiagCodedTypeMinMax dmm:
                    // Min-max types get a bit length from their maximum byte count, but Bitmask is
                    // not built and stays 0.
                    BitLength = dmm.MAX_LENGTH * 8;
                    break;
            }            

            DataType = type;            
        }          

        internal void toPhysical(byte[] data)
        {
            // BYTE_POSITION counts from 1 relative to ByteOffset: ByteOffset 2 and BYTE_POSITION 3
            // give offset 4.
            long offset = ByteOffset + ParValue.BYTE_POSITION - 1;
            // The field spans the bytes holding BIT_POSITION and BitLength bits above it.
            int byteLen = ((int)ParValue.BIT_POSITION + BitLength).getByteLenFromBitLen();
            // Too little data leaves Value as it was instead of throwing.
            if (data.Length - offset < byteLen)
                return;

            byte[] sub = new byte[byteLen];
            Buffer.BlockCopy(data, (int)offset, sub, 0, byteLen);

            switch(DataType)
            {
                // Strings are decoded from every copied byte, with no bit shift, mask or compu
                // method.
                case BaseDataType.A_ASCIISTRING: Value = Encoding.ASCII.GetString(sub);return;
                case BaseDataType.A_UTF8STRING: Value = Encoding.UTF8.GetString(sub); return;
                case BaseDataType.A_UNICODE2STRING: Value = Encoding.Unicode.GetString(sub); return;
            }

            // BigInteger reads its bytes least significant first, so reversing makes the first
            // response byte the most significant. Masking with the non-negative Bitmask also
            // removes the negative sign BigInteger gives when that byte's top bit is set.
            System.Numerics.BigInteger bi = new System.Numerics.BigInteger(Enumerable.Reverse(sub).ToArray());
            // BIT_POSITION counts from the least significant bit, so the shift drops the bits
            // below the field. With BIT_POSITION 4 and BitLength 12, 0x1234 shifts to 0x123, and
            // the 12-bit mask keeps 0x123.
            int shift = (int)ParValue.BIT_POSITION;
            bi >>= shift;
            bi &= Bitmask;

            double? numVal;

            switch(DataType)
            {
                // ToByteArray yields the shortest little-endian form, reversed here to most
                // significant first; it can add a leading 0x00 byte (0x80 gives 00-80) or drop
                // leading zero bytes.
                case BaseDataType.A_BYTEFIELD:
                    var bytes = new List<byte>(bi.ToByteArray());
                    bytes.Reverse();
                    Value = bytes.ToArray();
                    return;

                case BaseDataType.A_UINT8: numVal = (byte)bi; break;
                // Reinterprets the byte as signed: 0xFF gives -1.
                case BaseDataType.A_INT8: numVal = (sbyte)(byte)bi; break;
                case BaseDataType.A_UINT16:
                case BaseDataType.A_INT16:
                    ushort shortVal = (ushort)bi;
                    if (ChangeEndianess)
                        shortVal = shortVal.changeEndianess();
                    // For A_INT16 the bits are reinterpreted as signed, so 0xFFFE gives -2.
                    numVal = (DataType == BaseDataType.A_INT16) ? (short)shortVal : shortVal;
                    break;

                case BaseDataType.A_UINT32:
                case BaseDataType.A_INT32:
                    uint intVal = (uint)bi;
                    if (ChangeEndianess)
                        intVal = intVal.changeEndianess();
                    numVal = (DataType == BaseDataType.A_INT32) ? (int)intVal : intVal;
                    break;

                case BaseDataType.A_FLOAT32:
                    uint floatVal = (uint)bi;
                    if (ChangeEndianess)
                        floatVal = floatVal.changeEndianess();
                    // GetBytes and ToSingle use the same machine byte order, so the 32 bits are
                    // reinterpreted unchanged as a float.
                    numVal = BitConverter.ToSingle(BitConverter.GetBytes(floatVal), 0);
                    break;

                case BaseDataType.A_FLOAT64:
                    ulong doubleVal = (ulong)bi;
                    if (ChangeEndianess)
                        doubleVal = doubleVal.changeEndianess();
                    numVal = BitConverter.ToDouble(BitConverter.GetBytes(doubleVal), 0);
                    break;

                // Types without a case here, A_INT64 among them, throw.
                default:
                    throw new NotSupportedException(DataType.ToString());
            }

            // Without a compu method the coded number is the result.
            var compuMethod = (ParValue.DopRef as DataObjectProp)?.COMPU_METHOD;

            if (compuMethod == null)
            {
                Value = numVal;
                return;
            }

            switch (compuMethod.Type)
            {
                case CMCategory.LINEAR:
                case CMCategory.RAT_FUNC:
                    // Only the first scale's rational coefficients are used; if the scales or
                    // coefficients are null, the result is null and Value becomes null.
                    numVal = compuMethod.COMPU_INTERNAL_TO_PHYS.COMPU_SCALES?[0]?.COMPU_RATIONAL_COEFFS?.toPhysical(numVal.Value);
                    Value = numVal;
                    break;

                case CMCategory.TEXTTABLE:
                    // The value falls in the scale whose LOWER-LIMIT..UPPER-LIMIT holds it; a scale
                    // without an UPPER-LIMIT holds its LOWER-LIMIT only.
                    var scale = compuMethod.COMPU_INTERNAL_TO_PHYS.COMPU_SCALES?.FirstOrDefault(s =>
                        s.LowerLimit <= numVal && numVal <= (s.UPPER_LIMITSpecified ? s.UpperLimit : s.LowerLimit));
                    // Stores the matching scale's first COMPU_CONST entry; with scales 0..0 and
                    // 1..1, the value 1 picks the second. If no scale matches, the coded number is
                    // kept.
                    Value = scale != null ? scale.COMPU_CONST[0] : numVal;
                    break;

                case CMCategory.IDENTICAL:
                case CMCategory.SCALE_LINEAR:
                case CMCategory.SCALE_RAT_FUNC:
                case CMCategory.TAB_INTP:
                    // These categories are passed through unconverted.
                    Value = numVal;
                    return;

                default:
                    // Any other category leaves Value as it was before this call.
                    return;
            }             
        }

        /// <summary>
        /// Byte arrays print as hyphen-separated hex pairs, so {0x01, 0xAB} gives "01-AB"; other
        /// values use string interpolation, which formats numbers with the current culture.
        /// </summary>
        public string toStringValue()
        {
            if (Value == null) return string.Empty;

            StringBuilder sb = new StringBuilder();
            switch (Value)
            {
                case byte[] arr:
                    sb.Append(BitConverter.ToString(arr) ?? ""); break;

                default:
                    sb.Append($"{Value}");
                    break;
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Groups decoded parameters under one identifier.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IdentifierRecord
    {
        public string Name { get; }

        [TypeConverter(typeof(TCHexType))]
        public ushort Identifier { get; }

        public List<ParamDataInfo> ResponseParamInfo { get; }

        internal IdentifierRecord(ushort identifier, string name, List<ParamDataInfo> responseParamInfo)
        {
            Identifier = identifier;
            ResponseParamInfo = responseParamInfo;
            Name = name;
        }

        /// <summary>
        /// Every parameter gets the whole response buffer and picks its own bytes by ByteOffset and
        /// BYTE_POSITION, so the order of the list does not affect the results.
        /// </summary>
        public void toPhysical(byte[] data)
        {
            foreach (var rpc in ResponseParamInfo)
                rpc.toPhysical(data);
        }

        /// <summary>
        /// Uppercase hex without padding: 0x0F prints as "F".
        /// </summary>
        public override string ToString() => $"{Identifier:X}";
    }
}
