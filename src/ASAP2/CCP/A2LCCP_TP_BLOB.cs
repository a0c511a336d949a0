using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// CCP transport layer: versions, CRO and DTO ids, station address and byte order by
    /// position, then optional keywords; CAN_PARAM, CHECKSUM_PARAM and DEFINED_PAGES are child
    /// blocks. After loading, the DAQ lists of the sibling SOURCE nodes are mapped to their RASTER.
    /// </summary>
    public sealed class A2LCCP_TP_BLOB : A2LCCP_NODE, IBuildAfterLoad
    {
        private const string A2LC_BYTES_ONLY = "BYTES_ONLY";
        private const string A2LC_STORE_SUPPORTED = "STORE_SUPPORTED";

        internal A2LCCP_TP_BLOB(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public ushort Version { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public ushort BlobVersion { get; set; }

        /// <summary>
        /// CAN id of the command receive object (master to slave).
        /// </summary>
        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint CANIdCRO { get; set; }

        /// <summary>
        /// CAN id of the data transmission object (slave to master).
        /// </summary>
        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint CANIdDTO { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public ushort StationAddress { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCByteOrder))]
        public BYTEORDER_TYPE ByteOrder { get; set; }

        [XmlAttribute, Category("Data")]
        public uint Baudrate { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(typeof(byte), "0")]
        public byte SamplePoint { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_SAMPLE_RATE SampleRate { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(typeof(byte), "0")]
        public byte BTLCycles { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(typeof(byte), "0")]
        public byte SJW { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_SYNC_EDGE SyncEdge { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_DAQ_MODE DAQMode { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool BytesOnly { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool ResumeSupported { get; set; }

        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool StoreSupported { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_DAQ_UNIT Consistency { get; set; }

        [XmlAttribute, Category("Data")]
        public CCP_DAQ_UNIT AddressExtension { get; set; }

        /// <summary>
        /// Command codes of the optional commands the slave supports.
        /// </summary>
        [Category("Data"), ReadOnly(true)]
        public ICollection<byte> OptionalCmds { get; } = new HashSet<byte>();

        /// <summary>
        /// DAQ list number (QP_BLOB) to its SOURCE and the RASTER (event channel) it runs in.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public SortedDictionary<ushort, SourceAndRaster> SourceAndRasterMap { get; } = new SortedDictionary<ushort, SourceAndRaster>();

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Version = (ushort)parameterList[p++].parse2IntVal();
            BlobVersion = (ushort)parameterList[p++].parse2IntVal();
            CANIdCRO = (uint)parameterList[p++].parse2IntVal();
            CANIdDTO = (uint)parameterList[p++].parse2IntVal();
            StationAddress = (ushort)parameterList[p++].parse2IntVal();
            // 1 = high byte first, 2 = low byte first
            ByteOrder = parameterList[p++].parse2IntVal() == 1 ? BYTEORDER_TYPE.MSB_FIRST : BYTEORDER_TYPE.MSB_LAST;
            while (p < parameterList.Count)
                switch (parameterList[p++])
                {
                    case A2LC_BAUDRATE: Baudrate = (uint)parameterList[p++].parse2IntVal(); break;
                    case A2LC_SAMPLE_POINT: SamplePoint = (byte)parameterList[p++].parse2IntVal(); break;
                    case A2LC_SAMPLE_RATE: SampleRate = parameterList[p++].parseEnum<CCP_SAMPLE_RATE>(parser, this); break;
                    case A2LC_BTL_CYCLES: BTLCycles = (byte)parameterList[p++].parse2IntVal(); break;
                    case A2LC_SJW: SJW = (byte)parameterList[p++].parse2IntVal(); break;
                    case A2LC_SYNC_EDGE: SyncEdge = parameterList[p++].parseEnum<CCP_SYNC_EDGE>(parser, this); break;
                    case A2LC_DAQ_MODE: DAQMode = parameterList[p++].parseEnum<CCP_DAQ_MODE>(parser, this); break;
                    case A2LC_BYTES_ONLY: BytesOnly = true; break;
                    case A2LC_RESUME_SUPPORTED: ResumeSupported = true; break;
                    case A2LC_STORE_SUPPORTED: StoreSupported = true; break;
                    case A2LC_CONSISTENCY: Consistency = parameterList[p++].parseEnum<CCP_DAQ_UNIT>(parser, this); break;
                    case A2LC_AdrExt: AddressExtension = parameterList[p++].parseEnum<CCP_DAQ_UNIT>(parser, this); break;
                    case A2LC_OPTIONAL_CMD: OptionalCmds.Add((byte)parameterList[p++].parse2IntVal()); break;
                }
            return true;
        }

        /// <summary>
        /// Maps each SOURCE's DAQ list to the first RASTER whose event channel the QP_BLOB lists;
        /// a DAQ list without such a raster is left out.
        /// </summary>
        void IBuildAfterLoad.execute(A2LParser parser)
        {
            SourceAndRasterMap.Clear();
            var rasters = Parent.getNodeList<A2LCCP_RASTER>();
            foreach (var source in Parent.getNodeList<A2LCCP_SOURCE>())
            {
                var qpBlob = source.getNode<A2LCCP_QP_BLOB>(false);
                var raster = qpBlob?.Rasters.Select(no => rasters.FirstOrDefault(x => x.EvtChnNo == no)).FirstOrDefault(x => x != null);
                if (raster != null)
                    SourceAndRasterMap[qpBlob.DAQNo] = new SourceAndRaster(source, raster);
            }
        }

        /// <summary>
        /// The defined page holding the address of the given extension, or null.
        /// </summary>
        public A2LCCP_DEFINED_PAGES findPage(byte ext, uint addr)
        {
            return getNodeList<A2LCCP_DEFINED_PAGES>().FirstOrDefault(x => x.contains(ext, addr));
        }

        /// <summary>
        /// The defined pages having any of the mask's type flags, in file order.
        /// </summary>
        public List<A2LCCP_DEFINED_PAGES> getPages(CCP_MEMORY_PAGE_TYPE mask)
        {
            return getNodeList<A2LCCP_DEFINED_PAGES>().Where(x => (x.PageType & mask) != 0).ToList();
        }

        /// <summary>
        /// Returns the first page of the requested kind (RAM or else flash/ROM/EEPROM) that is
        /// large enough for the address's offset in its own page; offset is 0 when the address
        /// lies in no page.
        /// </summary>
        public A2LCCP_DEFINED_PAGES findCALPage(byte ext, uint addr, ECUPage page, out uint offset)
        {
            var found = findPage(ext, addr);
            uint ofs = offset = found != null ? addr - found.Address : 0;
            return getPages(page == ECUPage.RAM ? CCP_MEMORY_PAGE_TYPE.kRAM : CCP_MEMORY_PAGE_TYPE.kProgram)
                .FirstOrDefault(x => ofs < x.Length);
        }

        /// <summary>
        /// Translates an address of a page of the other kind into the same offset of the page of
        /// the given kind; an address in no page or already in a page of that kind is returned as is.
        /// </summary>
        public uint computeAddress(byte ext, uint addr, ECUPage page)
        {
            var found = findPage(ext, addr);
            if (found == null || ((found.PageType & CCP_MEMORY_PAGE_TYPE.kRAM) != 0) == (page == ECUPage.RAM))
                return addr;
            var dst = findCALPage(ext, addr, page, out uint offset);
            return dst != null ? dst.Address + offset : addr;
        }

        public override string ToString() => $"CCPonCAN, IDs[CRO=0x{CANIdCRO:X}, DTO=0x{CANIdDTO:X}], Station 0x{StationAddress:X4}, {Baudrate} Bit/s";
    }
}
