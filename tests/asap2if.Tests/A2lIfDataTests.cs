/*
 * Parses one inline A2L text and checks the XCP, CCP and KWP2000 interface data the module yields,
 * as well as the address mapping that the memory segment's IF_DATA feeds. The parser reads a path,
 * so the text is first written to a temporary file. It is parsed once, on first use, and every
 * test reads that one module through Module. The tests only read the module, except one that
 * copies a CAN node and clears the copy's children to show that the shared original keeps its own.
 * Expected values are traced from the keywords in the text, so a change to the text means
 * retracing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.KWP;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;
using Xunit;

namespace bravelia.Tests
{
    public class A2lIfDataTests
    {
        /// <summary>
        /// A single module holds every block under test. It has one memory segment carrying XCP,
        /// CCP and KWP2000 address mappings, and a measurement with KWP blobs. It also has
        /// module-level XCP data with a common protocol layer, DAQ, PAG, PGM and five transport
        /// media, a CCP block, and two KWP2000 transport blobs in differing layouts. Each doubled
        /// quote in the verbatim string is one quote in the A2L, so a pair of them is an empty
        /// description.
        /// </summary>
        private const string A2L = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
/begin MODULE M """"
/begin MOD_PAR """"
  /begin MEMORY_SEGMENT Cal """" DATA FLASH INTERN 0x10000 0x1000 -1 -1 -1 -1 -1
    /begin IF_DATA XCP
      /begin SEGMENT 0 2 0 0 0
        /begin CHECKSUM XCP_ADD_44 MAX_BLOCK_SIZE 0xFFFF /end CHECKSUM
        /begin PAGE 0 ECU_ACCESS_WITH_XCP_ONLY XCP_READ_ACCESS_WITH_ECU_ONLY XCP_WRITE_ACCESS_NOT_ALLOWED /end PAGE
        /begin ADDRESS_MAPPING 0x10000 0x80010000 0x1000 /end ADDRESS_MAPPING
      /end SEGMENT
    /end IF_DATA
    /begin IF_DATA ASAP1B_CCP ADDRESS_MAPPING 0x10000 0x90000 0x1000 /end IF_DATA
    /begin IF_DATA ASAP1B_KWP2000 ADDRESS_MAPPING 0x10000 0x30000 0x800 /end IF_DATA
  /end MEMORY_SEGMENT
/end MOD_PAR
/begin MEASUREMENT m1 """" UWORD NO_COMPU_METHOD 0 0 0 65535 ECU_ADDRESS 0x10020
  /begin IF_DATA ASAP1B_KWP2000 KP_BLOB 0x10020 EXTERN 2 DP_BLOB 0x10024 4 /end IF_DATA
/end MEASUREMENT
/begin IF_DATA XCP
  /begin PROTOCOL_LAYER 0x0100 2000 2000 0 0 0 0 0 8 8 BYTE_ORDER_MSB_LAST ADDRESS_GRANULARITY_BYTE
    OPTIONAL_CMD GET_COMM_MODE_INFO COMMUNICATION_MODE_SUPPORTED BLOCK SLAVE MASTER 8 2
    SEED_AND_KEY_EXTERNAL_FUNCTION ""sk.dll""
  /end PROTOCOL_LAYER
  /begin DAQ DYNAMIC 4 2 0 OPTIMISATION_TYPE_DEFAULT ADDRESS_EXTENSION_FREE IDENTIFICATION_FIELD_TYPE_RELATIVE_BYTE
    GRANULARITY_ODT_ENTRY_SIZE_DAQ_BYTE 8 OVERLOAD_INDICATION_PID PRESCALER_SUPPORTED
    /begin TIMESTAMP_SUPPORTED 1 SIZE_DWORD UNIT_1US TIMESTAMP_FIXED /end TIMESTAMP_SUPPORTED
    /begin DAQ_LIST 0 DAQ_LIST_TYPE DAQ MAX_ODT 4 MAX_ODT_ENTRIES 7 EVENT_FIXED 1 /end DAQ_LIST
    /begin EVENT ""10ms"" ""10ms"" 0 DAQ 2 10 6 0 /end EVENT
    /begin EVENT ""100ms"" ""100ms"" 1 DAQ 1 100 6 0 /end EVENT
  /end DAQ
  /begin PAG 1 FREEZE_SUPPORTED /end PAG
  /begin PGM PGM_MODE_ABSOLUTE 2 8
    /begin SECTOR ""S0"" 0 0x0 0x8000 0 0 0 /end SECTOR
    /begin SECTOR ""S1"" 1 0x8000 0x8000 1 1 0 /end SECTOR
  /end PGM
  /begin XCP_ON_UDP_IP 0x0100 5555 ADDRESS ""127.0.0.1"" /end XCP_ON_UDP_IP
  /begin XCP_ON_TCP_IP 0x0100 5556 HOST_NAME ""localhost""
    /begin PROTOCOL_LAYER 0x0100 1000 1000 0 0 0 0 0 8 16 OPTIONAL_CMD DOWNLOAD_NEXT BYTE_ORDER_MSB_FIRST /end PROTOCOL_LAYER
  /end XCP_ON_TCP_IP
  /begin XCP_ON_CAN 0x0100 CAN_ID_MASTER 0x7E0 CAN_ID_SLAVE 0x7E1 BAUDRATE 500000
    /begin CAN_FD MAX_DLC 64 CAN_FD_DATA_TRANSFER_BAUDRATE 2000000 /end CAN_FD
  /end XCP_ON_CAN
  /begin XCP_ON_SxI 0x0100 115200 ASYNCH_FULL_DUPLEX_MODE PARITY_EVEN ONE_STOP_BIT HEADER_LEN_CTR_WORD CHECKSUM_BYTE /end XCP_ON_SxI
  /begin XCP_ON_USB 0x0100 0x1234 0x5678 0 HEADER_LEN_FILL_WORD
    /begin DAQ_LIST_USB_ENDPOINT 0 FIXED_IN 0x81 /end DAQ_LIST_USB_ENDPOINT
  /end XCP_ON_USB
/end IF_DATA
/begin IF_DATA ASAP1B_CCP
  /begin SOURCE ""10ms"" 4 1 /begin QP_BLOB 0 LENGTH 8 CAN_ID_FIXED 0x602 FIRST_PID 0 RASTER 1 /end QP_BLOB /end SOURCE
  /begin SOURCE ""none"" 5 1 /begin QP_BLOB 1 LENGTH 4 CAN_ID_FIXED 0x603 RASTER 7 /end QP_BLOB /end SOURCE
  /begin RASTER ""1ms"" ""1ms"" 0 3 1 /end RASTER
  /begin RASTER ""10ms"" ""10ms"" 1 4 1 /end RASTER
  /begin SEED_KEY ""cal.dll"" ""daq.dll"" ""pgm.dll"" /end SEED_KEY
  /begin CHECKSUM ""chk.dll"" /end CHECKSUM
  /begin TP_BLOB 0x201 0x205 0x600 0x601 0x39 1 BAUDRATE 500000 DAQ_MODE BURST OPTIONAL_CMD 0x11 OPTIONAL_CMD 0x19
    /begin DEFINED_PAGES 1 ""Reference"" 0 0x10000 0x1000 FLASH /end DEFINED_PAGES
    /begin DEFINED_PAGES 2 ""Working"" 0 0x20000 0x1000 RAM RAM_INIT_BY_ECU /end DEFINED_PAGES
  /end TP_BLOB
/end IF_DATA
/begin IF_DATA ASAP1B_KWP2000 /begin TP_BLOB 0x100 16 241 Stimulation_5Baud MSB_FIRST 1 0x0 BAUD_DEF 10400 0x81 0 /end TP_BLOB /end IF_DATA
/begin IF_DATA ASAP1B_KWP2000 /begin TP_BLOB 0x200 VDA_1996 MSB_LAST K_LINE WuP 0x10 0xF1 /end TP_BLOB /end IF_DATA
/end MODULE
/end PROJECT
";

        /// <summary>
        /// Lazy with its default thread-safety mode runs the factory once even when several tests
        /// ask at the same time, so the text is parsed once per run; the Guid in the file name
        /// keeps separate runs apart.
        /// </summary>
        private static readonly Lazy<A2LMODULE> mModule = new Lazy<A2LMODULE>(() =>
        {
            string path = Path.Combine(Path.GetTempPath(), "a2lifdata_" + Guid.NewGuid().ToString("N") + ".a2l");
            File.WriteAllText(path, A2L);
            try
            {
                var parser = new A2LParser();
                // The finally block deletes the file whether parsing returns or throws.
                parser.parse(path);
                return parser.Project.getNode<A2LMODULE>(false);
            }
            finally { File.Delete(path); }
        });

        private static A2LMODULE Module => mModule.Value;

        [Fact]
        public void XcpInterfacesAndSettings()
        {
            // The media come back in text order (UDP, TCP, CAN, SxI, USB), and the casts below
            // rely on these positions.
            var media = Module.getXCPInterfaces();
            Assert.Equal(new[] { typeof(A2LXCP_ON_UDP_IP), typeof(A2LXCP_ON_TCP_IP), typeof(A2LXCP_ON_CAN), typeof(A2LXCP_ON_SxI), typeof(A2LXCP_ON_USB) },
                media.Select(x => x.GetType()));

            var udp = (A2LXCP_ON_UDP_IP)media[0];
            Assert.Equal(("127.0.0.1", 5555), (udp.Host, udp.Port));
            var tcp = (A2LXCP_ON_TCP_IP)media[1];
            Assert.Equal(("localhost", 5556), (tcp.HostName, tcp.Port));
            var can = (A2LXCP_ON_CAN)media[2];
            // CAN_ID_MASTER lands in CANIDCmd and CAN_ID_SLAVE in CANIDResp.
            Assert.Equal((0x7E0u, 0x7E1u, 500000u), (can.CANIDCmd, can.CANIDResp, can.Baudrate));
            var fd = can.getNode<A2LXCP_CAN_FD>(false);
            Assert.Equal((64, 2000000u), (fd.MaxDLC, fd.DataTransferBaudrate));
            // a copy has its own child list
            new A2LXCP_ON_CAN(can).Childs.Clear();
            // Clearing the copy's list must leave the original's CAN_FD child reachable, which
            // holds only if the copy does not share the list.
            Assert.Same(fd, can.getNode<A2LXCP_CAN_FD>(false));
            var sxi = (A2LXCP_ON_SxI)media[3];
            Assert.Equal((115200u, ParityType.EVEN, XCP_HEADER_LEN.CTR_WORD, ChecksumSxI.CHECKSUM_BYTE),
                (sxi.Baudrate, sxi.DuplexMode.Parity, sxi.HeaderLen, sxi.Checksum));
            var usb = (A2LXCP_ON_USB)media[4];
            Assert.Equal((0x1234, 0x5678, XCP_HEADER_LEN.FILL_WORD), (usb.VendorId, usb.ProductId, usb.HeaderLen));
            // FIXED_IN carries the endpoint number
            Assert.Equal((XCP_ENDPOINT.IN, 0x81), (usb.getNode<A2LXCP_DAQ_LIST_USB_ENDPOINT>(false).EPType, usb.getNode<A2LXCP_DAQ_LIST_USB_ENDPOINT>(false).EPNo));

            // getSettings gathers what applies to one medium. For UDP the common PROTOCOL_LAYER
            // applies, and the checksum is the CHECKSUM in the memory segment's XCP SEGMENT, the
            // only one in the text.
            udp.getSettings(out var pl, out var checksum, out var pag, out var daq, out var pgm);
            Assert.Equal((8, BYTEORDER_TYPE.MSB_LAST, "sk.dll"), (pl.MaxDTO, pl.ByteOrder, pl.SeedAndKeyExternalFunction));
            // COMMUNICATION_MODE_SUPPORTED BLOCK SLAVE MASTER 8 2 gives both block flags combined,
            // a maximum block size of 8 and a minimum separation time of 2.
            Assert.Equal((XCP_BLOCK_MODE.SLAVE | XCP_BLOCK_MODE.MASTER, 8, 2), (pl.CommModesSupported.CommMode, pl.CommModesSupported.MaxBS, pl.CommModesSupported.MinST));
            Assert.Equal((ChecksumType.ADD_44, 0xFFFFu), (checksum.CheckSum, checksum.MaxBlockSize));
            // PAG 1 FREEZE_SUPPORTED and PGM PGM_MODE_ABSOLUTE 2 8 map field by field onto these
            // values.
            Assert.Equal((1, PAGProperties.FreezeSupported), (pag.MaxSegments, pag.Properties));
            Assert.Equal((XCP_PGM_MODE.ABSOLUTE, 2, 8), (pgm.Mode, pgm.MaxSectors, pgm.MaxCTO));
            // Sector addresses keep text order: S0 at 0x0, S1 at 0x8000.
            Assert.Equal(new uint[] { 0, 0x8000 }, pgm.getNodeList<A2LXCP_SECTOR>().Select(x => x.Address));
            // IDENTIFICATION_FIELD_TYPE_RELATIVE_BYTE maps to the BYTE id field.
            Assert.Equal((XCP_DAQ_MODE.DYNAMIC, XCP_ID_FIELD_TYPE.BYTE, XCP_OVERLOAD_IND.PID), (daq.Mode, daq.IDField, daq.OverloadInd));
            var ts = daq.getNode<A2LXCP_TIMESTAMP_SUPPORTED>(false);
            Assert.Equal((XCP_TIMESTAMP_SIZE.DWORD, XCP_TIMESTAMP_RESOLUTION._1US, true), (ts.Size, ts.Resolution, ts.IsFixed));
            // the fixed list goes to event 1, event 0 gets two dynamic lists numbered after it
            Assert.Equal(new ushort[] { 0, 1, 2 }, daq.DAQAndEvtMap.Keys);
            // Traced: fixed list 0 is bound to channel 1 by EVENT_FIXED 1, and that channel allows
            // one list. Channel 0, the 10ms event, allows two lists, so it receives lists 1 and 2.
            Assert.Equal(new ushort[] { 1, 0, 0 }, daq.DAQAndEvtMap.Values.Select(x => x.Evt.Id));
            // The map holds the parsed DAQ_LIST node itself.
            Assert.Same(daq.getNode<A2LXCP_DAQ_LIST>(false), daq.DAQAndEvtMap[0].DAQList);

            // the protocol layer inside the medium overrides the common one and adds its commands; its byte order is its last keyword
            tcp.getSettings(out pl, out _, out _, out _, out _);
            // MaxDTO 16 and MSB_FIRST come from the TCP layer; that layer has no seed and key
            // function, so sk.dll is taken from the common layer.
            Assert.Equal((16, BYTEORDER_TYPE.MSB_FIRST, "sk.dll"), (pl.MaxDTO, pl.ByteOrder, pl.SeedAndKeyExternalFunction));
            // The optional commands are the union of both layers, so neither list replaces the
            // other.
            Assert.True(pl.OptionalCmds.SetEquals(new[] { "GET_COMM_MODE_INFO", "DOWNLOAD_NEXT" }));

#pragma warning disable CS0618
            var list = new List<A2LXCP_MEDIA>();
            // The ref list is filled with all five media, and the call returns true.
            Assert.True(Module.getXCPSettings(ref list, out var lpl, out var lchk, out var lpag, out var ldaq, out var lpgm));
#pragma warning restore CS0618
            Assert.Equal(5, list.Count);
            // Here the protocol layer is the common one: its first timing is 2000, not the TCP
            // layer's 1000.
            Assert.Equal((ChecksumType.ADD_44, (ushort)2000, 1), (lchk.CheckSum, lpl.Timings[0], lpag.MaxSegments));
            Assert.NotNull(ldaq);
            Assert.NotNull(lpgm);
        }

        [Fact]
        public void CcpInterfacePagesAndRasters()
        {
            // getCCPInterface returns the TP_BLOB of the module-level CCP block.
            var tp = Module.getCCPInterface();
            // In TP_BLOB 0x201 0x205 0x600 0x601 0x39 1, the third and fourth numbers are the CRO
            // and DTO CAN ids and the fifth is the station address. The final 1 gives MSB_FIRST,
            // and BAUDRATE and DAQ_MODE follow as keywords.
            Assert.Equal((0x600u, 0x601u, 0x39, BYTEORDER_TYPE.MSB_FIRST, 500000u, CCP_DAQ_MODE.BURST),
                (tp.CANIdCRO, tp.CANIdDTO, tp.StationAddress, tp.ByteOrder, tp.Baudrate, tp.DAQMode));
            // Each OPTIONAL_CMD adds one code: 0x11 and 0x19 are listed, 0x12 is not.
            Assert.True(tp.OptionalCmds.Contains(0x19) && !tp.OptionalCmds.Contains(0x12));
            // SEED_KEY and CHECKSUM are siblings of TP_BLOB, so they are reached through the
            // enclosing IF_DATA.
            var ifData = tp.getParent<A2LIF_DATA>();
            Assert.Equal(("cal.dll", "pgm.dll"), (ifData.getNode<A2LCCP_SEED_KEY>(false).CalDLL, ifData.getNode<A2LCCP_SEED_KEY>(false).PgmDLL));
            Assert.Equal("chk.dll", ifData.getNode<A2LCCP_CHECKSUM>(false).ChecksumDLL);

            // DAQ 0 runs in raster 1; DAQ 1 names no existing raster and is left out
            var sr = Assert.Single(tp.SourceAndRasterMap);
            // The key is the QP_BLOB's DAQ number 0, and its RASTER 1 matches the 10ms raster with
            // event channel 1. The second source asks for raster 7, which no RASTER defines.
            Assert.Equal((0, "10ms", (byte?)1), (sr.Key, sr.Value.Source.Name, sr.Value.Raster.EvtChnNo));
            var qp = sr.Value.Source.getNode<A2LCCP_QP_BLOB>(false);
            Assert.Equal((8, 0x602u), (qp.Length, qp.CANId));

            // Page 1, Reference, covers 0x10000 to 0x10FFF in address extension 0, so 0x10010
            // falls inside; extension 1 has no page, so the result is null.
            Assert.Equal("Reference", tp.findPage(0, 0x10010).Name);
            Assert.Null(tp.findPage(1, 0x10010));
            Assert.Equal(new[] { "Working" }, tp.getPages(CCP_MEMORY_PAGE_TYPE.kRAM).Select(x => x.Name));
            // computeAddress keeps the offset inside the page. 0x10010 is 0x10 into Reference, so
            // the RAM page gives 0x20000 + 0x10 = 0x20010, and the reverse gives 0x10010. An
            // address already on the requested page stays as it is, and 0x30000, which lies in no
            // page, comes back unchanged.
            Assert.Equal(0x20010u, tp.computeAddress(0, 0x10010, ECUPage.RAM));
            Assert.Equal(0x10010u, tp.computeAddress(0, 0x20010, ECUPage.Flash));
            Assert.Equal(0x10010u, tp.computeAddress(0, 0x10010, ECUPage.Flash));
            Assert.Equal(0x30000u, tp.computeAddress(0, 0x30000, ECUPage.RAM));
            // findCALPage returns the target page and puts the offset inside the page, 0x10 here,
            // into its out value.
            Assert.Equal("Working", tp.findCALPage(0, 0x10010, ECUPage.RAM, out uint offset).Name);
            Assert.Equal(0x10u, offset);
        }

        [Fact]
        public void MapAddressUsesXcpOrCcpMapping()
        {
            // By default the XCP ADDRESS_MAPPING applies: 0x10010 is 0x10 past 0x10000, so it maps
            // to 0x80010000 + 0x10, and revert undoes that.
            Assert.Equal(0x80010010u, Module.RefModPar.mapAddress(0x10010));
            Assert.Equal(0x10010u, Module.RefModPar.mapAddress(0x80010010, revert: true));
            // useXCP false switches to the CCP mapping onto 0x90000, giving 0x90010. 0x20000 lies
            // outside the 0x1000 bytes from 0x10000 and is returned unmapped.
            Assert.Equal(0x90010u, Module.RefModPar.mapAddress(0x10010, useXCP: false));
            Assert.Equal(0x20000u, Module.RefModPar.mapAddress(0x20000, useXCP: false));
        }

        [Fact]
        public void KwpBlobsAndTransportLayouts()
        {
            // enumChildNodes finds the blob although it sits two levels down, inside the
            // measurement's IF_DATA.
            var kp = Assert.Single(Module.enumChildNodes<A2LKWP_KP_BLOB>());
            // KP_BLOB 0x10020 EXTERN 2 gives the address, location and size.
            Assert.Equal((0x10020u, AddressLocation.EXTERN, 2u), (kp.Address, kp.Location, kp.Size));
            Assert.IsType<A2LMEASUREMENT>(kp.Parent.Parent);
            var dp = Assert.Single(Module.enumChildNodes<A2LKWP_DP_BLOB>());
            Assert.Equal((0x10024u, 4u), (dp.Address, dp.Length));
            // Only the memory segment carries a KWP ADDRESS_MAPPING.
            var map = Assert.Single(Module.enumChildNodes<A2LKWP_ADDRESS_MAPPING>());
            Assert.Equal((0x10000u, 0x30000u, 0x800u), (map.BaseAddress, map.MapAddress, map.Length));

            // The transport blobs come in text order: first the numeric layout, then the VDA_1996
            // one.
            var tps = Module.enumChildNodes<A2LKWP_TP_BLOB>().ToList();
            // a decimal ECU address selects the old layout, not a version
            Assert.Equal((KWP_VERSION.NotSet, (ushort)16, (ushort)241, KWP_STIMULATION_MODE._5Baud, BYTEORDER_TYPE.MSB_FIRST, 10400u),
                (tps[0].EVersion, tps[0].ECUAddress, tps[0].TesterAddress, tps[0].StimulationMode, tps[0].ByteOrder, tps[0].BAUD_DEFs.Single().BaudRate));
            // With VDA_1996, the stimulation mode WuP and the tester address 0xF1 are held in the
            // K_LINE part.
            Assert.Equal((KWP_VERSION.VDA_1996, BYTEORDER_TYPE.MSB_LAST, KWP_STIMULATION_MODE._WuP, (ushort)0xF1),
                (tps[1].EVersion, tps[1].ByteOrder, tps[1].K_LINE.StimulationMode, tps[1].K_LINE.TesterAddress));
        }
    }
}
