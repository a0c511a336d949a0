/*
 * Defines a CCP DAQ list, which is either a bare placeholder on event 0 or a full list with its
 * event channel, CAN ID, first PID, maximum ODT count and fixed base settings.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.CCP;

namespace bravelia.Comm.CCP
{
    internal sealed class DAQListCCP: DAQList
    {
        internal DAQListCCP( ushort daqNo ) : base( daqNo, 0 ) { }

        internal DAQListCCP(
            ushort daqNo,
            ushort evtNo,
            uint canID,
            byte firstPID,
            byte maxODT,
            string timeCycle ) 
            : base( daqNo, evtNo, 8, maxODT, 7, 1, 1, timeCycle )
        {
            CANId = canID;
            FirstPID = firstPID;
        }
    }
}
