/*
 * Lays out the XCP GET_DAQ_LIST_MODE command as packed bytes after the base command, with the DAQ
 * list number byte-swapped on demand.
 */
using System;
using System.Runtime.InteropServices;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetDAQListMode : CmdBase
    {
        /// <summary>
        /// Places DAQListNo one byte after the base fields in the packed layout.
        /// </summary>
        private byte Reserved;
        private UInt16 DAQListNo;

        internal CmdGetDAQListMode(UInt16 dAQListNo) : base(CommandCode.GET_DAQ_LIST_MODE)
        {
            DAQListNo = dAQListNo;
        }

        public override void changeEndianness()
        {
            DAQListNo = DAQListNo.changeEndianess();
        }
    }
}
