using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V4
{
    public sealed class SIBLOCKV4 : BLOCKBASEV4, IMDFComment
    {
        private string name;
        // in FILEINFO:          /// the full path and name of the file as found during measurement (or during the most recent overwrite). See serial parameter FILE_NAME in CANape.
        // in TARGETINFO:        /// the name of the measured element, if available (for example, the symbolic representation of the module name). See the serial parameter MODULE_NAME in CANape.
        // in MODULEINFO:        /// the path of the measured element, if available (for example, a complete module path, including directory path). See the serial parameter MODULE_PATH in CANape.
        // in SIGNALINFO:        /// the source name as configured in the CANape Configuration or by user VBA scripts (XCP message)
        // in PASSIVEBUSINFO:    /// The device name as configured in CANape Configuration ("CAN Xcp Controller" = "Diag")
        
        private string path = string.Empty;
        // in FILEINFO:          /// this field is only present for customer-specific versions of the software or for special variants
        // in TARGETINFO:        /// not applicable
        // in MODULEINFO:        /// used for "integration code" (for example, cascaded MDF can contain signal with the same name; module info contains the "master MDF name")
        // in SIGNALINFO:        /// EAN/MAC/path string representing the object (as configured in Configuration or in XCP)
        // in PASSIVEBUSINFO:    /// EAN/MAC/path string representing the CAN IO ("00:00:00:00:CanIO:CAN1:Slot 3:Chip 0:Controller 0:Channel 131")

        private string comment = string.Empty;
        private SourceType source;
        private BusType bus;
        private SourceFlags flags;

        /// <summary>
        /// The source block has three links: name, path and comment. Three flag bytes follow the
        /// links, and the text blocks are read only after those bytes, because reading them moves
        /// the stream.
        /// </summary>
        internal SIBLOCKV4(BinaryReader br)
        {
            readData(br, out long[] links);
            long nameLink = 0, pathLink = 0, commentLink = 0;
            // Links past index 2 are ignored, and missing links stay 0.
            for (int n = 0; n < links.Length; n++)
            {
                long link = links[n];
                switch (n)
                {
                    case 0: nameLink = link; break;
                    case 1: pathLink = link; break;
                    case 2: commentLink = link; break;
                }
            }
            Source = (SourceType)br.ReadByte();
            Bus = (BusType)br.ReadByte();
            Flags = (SourceFlags)br.ReadByte();
            Name = new TXBLOCKV4(br, nameLink).Text;
            Path = new TXBLOCKV4(br, pathLink).Text;
            Comment = new TXBLOCKV4(br, commentLink).Text;
        }

        internal SIBLOCKV4(SourceType type, BusType bus = BusType.NONE, string name = null, string path = null, string comment = null, SourceFlags flags = SourceFlags.None)
            : base(MDFKeywordsV4.SI, (uint)Length.SIBlock, (int)LinksLength.SIBlock)
        {
            Source = type;
            Name = name;
            Path = path;
            Comment = comment;
            Bus = bus;
            Flags = flags;
        }

        ///<summary>Name of the measuring object to which acquisition refers (based on the TX block)</summary>
        [Category("Data")]
        [DefaultValue("")]
        public override string Name { get => name; protected set => name = value; }
        
        /// <summary>
        /// − if this field is empty and the referred source element is a CAN or LIN or FlexRay bus: the name of the physical bus on which the acquisition has been performed in the sense of MSRHDF. Example: "Powertrain CAN"<br/>
        /// − in case of passive monitoring of a CAN (passiveCAN) or LIN (passiveLIN) or FlexRay (passiveFlexRay)-bus: the path (see definition below) of the CAN/LIN/FlexRay bus<br/>
        /// − if this field is empty and the referred source element is a module: The path of the module, including file name. Example: "D:\project\main.c"<br/>
        /// - if the source type is a BUS (CAN, LIN, FlexRay, ..., PassiveBUS), the bus number:<br/>
        /// &nbsp;&nbsp;&nbsp;&nbsp;1: CAN1 = CAN Channel # 1, CAN2 = CAN Channel # 2, ... , LIN1 = LIN Channel # 1, ..., PassiveCAN1 = PassiveCAN Channel # 1, ...<br/>
        /// &nbsp;&nbsp;&nbsp;&nbsp;2: internal numbering depending on the XCP IO plug-in: e.g., Utility ='x' for USB, 'y' for CAN/LIN
        /// </summary>
        [Category("Data")]
        [DefaultValue("")]
        public string Path { get => path; set => path = value; }

        [Category("Data")]
        [DefaultValue("")]
        public string Comment { get => comment; set => comment = value; }

        /// <summary>
        /// Type of source:<br/>
        /// OTHER (0): None of the following types.<br/>
        /// = ECU: An ECU.<br/>
        /// = CALIBRATION: A calibration tool.<br/>
        /// = BUS: A bus.<br/>
        /// = I/O: An external physical I/O signal.
        /// </summary>
        [Category("Data")]
        [DefaultValue(SourceType.OTHER)]
        public SourceType Source { get => source; set => source = value; }

        /// <summary>
        /// Bus Type:<br/>
        /// NONE (0): Not available.<br/>
        /// OTHER (1): None of the types listed below.<br/>
        /// CAN (2): Controller Area Network (CAN).<br/>
        /// LIN (3): Local Interconnect Network (LIN)<br/>
        /// MOST (4): Media Oriented Systems Transport (MOST).<br/>
        /// FlexRay (5): FlexRay Bus<br/>
        /// K_Line (6): K-line (e.g. ISO 9141, Keyword protocol 2000)
        /// </summary>
        [Category("Data")]
        [DefaultValue(BusType.NONE)]
        public BusType Bus { get => bus; set => bus = value; }

        [Category("Data")]
        [DefaultValue(SourceFlags.None)]
        public SourceFlags Flags { get => flags; set => flags = value; }

        /// <summary>
        /// The header space is reserved first and the text blocks are written after it. Once their
        /// offsets are known, the writer seeks back to fill in the header and then returns to the
        /// end. The return value is the start of this block.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long o = bw.BaseStream.Position;
            bw.BaseStream.Position += BlockSize;
            
            long node = 0;
            long path = 0;
            long comment = 0;
            // Empty or null strings get no text block, and their link is written as 0.
            if (!string.IsNullOrEmpty(Name)) node = new TXBLOCKV4(Name).writeBlock(bw);
            if (!string.IsNullOrEmpty(Path)) path = new TXBLOCKV4(Path).writeBlock(bw);
            if (!string.IsNullOrEmpty(Comment)) comment = new TXBLOCKV4(Comment).writeBlock(bw);

            long end = bw.BaseStream.Position;

            bw.BaseStream.Position = o;
            base.writeBlock(bw);
            // The trailing comments give byte offsets within the link and data area.
            bw.Write(node);             // 0
            bw.Write(path);            // 8
            bw.Write(comment);          // 16
            bw.Write((byte)Source);      // 24
            bw.Write((byte)Bus);      // 25
            bw.Write((byte)Flags);     // 26
            // The reserved byte and uint pad the data section to the fixed SI block length.
            bw.Write((byte)0/*reserved*/);
            bw.Write((uint)0/*reserved2*/);
            bw.BaseStream.Position = end;
            return o;
        }
    }
}
