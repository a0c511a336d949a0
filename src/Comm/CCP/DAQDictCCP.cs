/*
 * Builds one CCP DAQ list per DAQ number from the ASAP2 source and raster map, then lets the base
 * class distribute the measurements over those lists.
 */
using bravelia.ASAP2.CCP;
using bravelia.ASAP2;
using System.Collections.Generic;

namespace bravelia.Comm.CCP
{
    public sealed class DAQDictCCP : DAQDict
    {
        /// <summary>
        /// An inactive source, or one without a QP_BLOB node, still gets a bare entry with its DAQ
        /// number, so each map key yields one list in ascending key order. The return value is
        /// whatever fillDAQLists reports.
        /// </summary>
        internal int configure( SortedDictionary<ushort, SourceAndRaster> sourceAndRasterMap, IList<DAQMeasurement> measurements )
        {
            foreach ( KeyValuePair<ushort, SourceAndRaster> kp in sourceAndRasterMap )
            {
                ushort daqNo = kp.Key;
                A2LCCP_SOURCE source = kp.Value.Source;
                if ( source.Active )
                {
                    A2LCCP_QP_BLOB qpNode = source?.getNode<A2LCCP_QP_BLOB>( false );
                    if ( qpNode != null )
                    {
                        string timeCycle = A2LCCP_NODE.getCycleTime( source.ScalingUnit, source.Rate );
                        Add( new DAQListCCP( daqNo, (ushort)kp.Value.Raster.EvtChnNo, qpNode.CANId, qpNode.FirstPID, (byte)qpNode.Length, timeCycle ) );
                        continue;
                    }
                }
                Add( new DAQListCCP( daqNo ) );
            }
            return fillDAQLists( measurements, true );
        }
    }
}
