/*
 * An ODT holds the ordered entries of one PID within its owning DAQ list.
 */
using System.Collections.Generic;
using bravelia.Helpers;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;

namespace bravelia.Comm.XCP
{
    public sealed class ODT
    {
        public List<ODTEntry> ODTEntries { get; } = new List<ODTEntry>();

        public readonly DAQList DAQList;
        public ODT(DAQList daqList, byte pid, bool isFirstPID)
        {
            DAQList = daqList;
            PID = pid;
            IsFirstPID = isFirstPID;
        }

        public bool IsFirstPID { get; }
        public byte PID { get; }

        /// <summary>
        /// Entries keep the order of calls, with the owning DAQ list passed to each.
        /// </summary>
        public void addMeasurement(A2LMEASUREMENT measurement, int arrayOffset, byte size, int dataOffset)
        {
            ODTEntries.Add(new ODTEntry(DAQList, measurement, arrayOffset, dataOffset, size));
        }
    }
}
