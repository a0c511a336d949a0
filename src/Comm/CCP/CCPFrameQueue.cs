/*
 * Holds the process-wide queue of CCP frames for the log and creates it on first use of Instance.
 * enqueueFrame drops each frame whose category is switched off in the settings, whether DAQ data,
 * master commands or slave responses, where responses mean every non-DAQ slave frame, errors and
 * events included. Every other frame is passed to the base queue.
 */
using bravelia.ASAP2.BUS.XML;
using System;
using bravelia.ASAP2;

namespace bravelia.Comm.CCP
{
    public sealed class CCPFrameQueue : FrameQueue<CCPFrame>
    {
        private static CCPFrameQueue mInstance;
       
        public static CCPFrameQueue Instance => mInstance ?? ( mInstance = new CCPFrameQueue() );

        public override string LogFileName => "CCPLog.csv";

        /// <summary>
        /// The column order matches CCPFrame.toCSV.
        /// </summary>
        public override string LogFileCSVHeader => "Time[s];Source;ID;Len;Ctr;Type;CCP payload;ASCII";

        public void enqueueFrame( CCPFrame frame )
        {
            bool isDAQ = frame.IsDAQ;
            
            if ( !bravelia.ASAP2.Properties.Settings.Default.CCPLogShowDAQ & isDAQ )
            {
                return;
            }

            if ( !bravelia.ASAP2.Properties.Settings.Default.CCPLogShowCMD && frame.IsMasterFrame )
            {
                return;
            }

            if ( !bravelia.ASAP2.Properties.Settings.Default.CCPLogShowRES && !frame.IsMasterFrame && !isDAQ )
            {
                return;
            }

            // Frames that pass the filter are queued as CCP frames.
            addFrame( frame, (ushort)E_TYPE.CCP );
        }
    }
}
