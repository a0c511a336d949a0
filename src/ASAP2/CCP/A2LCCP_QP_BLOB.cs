/*
 * Holds the DAQ list that belongs to a measurement source: the DAQ number by position, then
 * keyword-tagged options such as the ODT count, CAN id, supported rasters, exclusive entries and
 * first PID. After loading, the transport-layer node reads DAQNo and Rasters to pair each source's
 * DAQ list with an event channel. The copy constructor lets a source be duplicated together with
 * this child.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// The DAQ list of a SOURCE: DAQ number, then optional keywords.
    /// </summary>
    public sealed class A2LCCP_QP_BLOB : A2LCCP_NODE
    {
        private const string A2LC_EXCLUSIVE = "EXCLUSIVE";
        private const string A2LC_REDUCTION_ALLOWED = "REDUCTION_ALLOWED";

        internal A2LCCP_QP_BLOB(int startLine) : base(startLine) { }

        /// <summary>
        /// Copy (public, so the SOURCE copy can clone it).
        /// </summary>
        public A2LCCP_QP_BLOB(A2LCCP_QP_BLOB src, A2LNODE parent) : base(src, parent)
        {
            DAQNo = src.DAQNo;
            Length = src.Length;
            CANIdVariable = src.CANIdVariable;
            CANId = src.CANId;
            // The lists are copied into new instances, so the clone and the original can be
            // changed independently; the scalar properties are plain value copies.
            Rasters = new List<byte>(src.Rasters);
            Exclusive = new List<short>(src.Exclusive);
            ReductionAllowed = src.ReductionAllowed;
            FirstPID = src.FirstPID;
        }

        [XmlAttribute, Category("Data")]
        public ushort DAQNo { get; set; }

        /// <summary>
        /// Number of ODTs of the DAQ list.
        /// </summary>
        [XmlAttribute, Category("Data")]
        public ushort Length { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool CANIdVariable { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint CANId { get; set; }

        /// <summary>
        /// The event channels (RASTER numbers) this DAQ list supports.
        /// </summary>
        [Category("Data")]
        public List<byte> Rasters { get; set; } = [];

        [Category("Data")]
        public List<short> Exclusive { get; set; } = [];

        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool ReductionAllowed { get; set; }

        [XmlAttribute, Category("Data")]
        public byte FirstPID { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            DAQNo = (ushort)parameterList[p++].parse2IntVal();
            // The flag keywords CAN_ID_VARIABLE and REDUCTION_ALLOWED consume only themselves; the
            // other keywords also consume the next token. RASTER and EXCLUSIVE append each time
            // they appear, whereas a repeated LENGTH or FIRST_PID keeps the last value. Unknown
            // tokens are skipped one by one.
            while (p < parameterList.Count)
                switch (parameterList[p++])
                {
                    case A2LC_LENGTH: Length = (ushort)parameterList[p++].parse2IntVal(); break;
                    case A2LC_CAN_ID_VARIABLE: CANIdVariable = true; break;
                    case A2LC_CAN_ID_FIXED: CANId = (uint)parameterList[p++].parse2IntVal(); break;
                    case A2LC_RASTER: Rasters.Add((byte)parameterList[p++].parse2IntVal()); break;
                    case A2LC_EXCLUSIVE: Exclusive.Add((short)parameterList[p++].parse2IntVal()); break;
                    case A2LC_REDUCTION_ALLOWED: ReductionAllowed = true; break;
                    case A2LC_FIRST_PID: FirstPID = (byte)parameterList[p++].parse2IntVal(); break;
                }
            return true;
        }
    }
}
