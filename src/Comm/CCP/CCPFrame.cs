/*
 * Represents one CCP message carried on CAN, tagged with its bus and CAN ID, and classifies it
 * from its leading bytes as a master command, a slave response, an error or event, or DAQ data.
 * Address, Ctr and getTypeStr feed toString, which fills the same eight columns for CSV rows and
 * for clipboard text. The static helpers marshal a class with fixed layout to and from a byte
 * array, and keep any bytes past the type's size as a separate array.
 */
using System;
using bravelia.Comm.CAN;
using System.Runtime.InteropServices;
using bravelia.Logging;

namespace bravelia.Comm.CCP
{
    public sealed class CCPFrame : Frame
    {
        public const int ResponseIndex = 0;
        /// <summary>
        /// CSV row columns are time, bus, address, length, counter, type, payload and ASCII, with
        /// the text columns quoted; the quote character is this format's notAllowedChar.
        /// </summary>
        private const string mCSVFormat = "{0};\"{1}\";\"{2}\";{3};{4};\"{5}\";\"{6}\";\"{7}\"";
        /// <summary>
        /// Same eight columns as the CSV row, separated by tabs and not quoted.
        /// </summary>
        private const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}";
        public string BusID;

        public CCPFrame( ref string busID, uint canID, byte[] data, bool isMasterFrame )
                    : base( isMasterFrame )
        {
            BusID = busID;
            ID = canID;
            Data = data;
        }

        public string Address => string.Format( "{0} {1}", getRWIndicator(), CANProvider.toCANIDString( ID ) );

        public int Len => Data.Length;

        public uint ID { get; private set; }

        /// <summary>
        /// A slave frame is DAQ data when its first byte, the PID, is below the EV code. Master
        /// frames and empty payloads never count as DAQ.
        /// </summary>
        public bool IsDAQ => !IsMasterFrame && Data.Length > 0 && Data[0] < (byte)PIDSlaveMaster.EV;

        /// <summary>
        /// Only a slave frame that starts with ERR and has a nonzero result byte after it counts as
        /// an error, so at least two bytes are needed.
        /// </summary>
        public bool IsError => !IsMasterFrame && Data.Length > 1 && Data[0] == (byte)PIDSlaveMaster.ERR && Data[1] != 0;

        /// <summary>
        /// The counter is byte 2 of a slave response, after the PID and result byte, or byte 1 of a
        /// master command. It is empty for DAQ frames and for payloads too short to hold it.
        /// </summary>
        public string Ctr
        {
            get
            {
                if ( !IsDAQ )
                {
                    if ( !IsMasterFrame )
                    {
                        return Data.Length > 2 ? Data[2].ToString() : string.Empty;
                    }
                    else
                    {
                        return Data.Length > 1 ? Data[1].ToString() : string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Master frames are named by the CommandCode of byte 0. Slave frames that start with ERR
        /// or EV show the PID followed by byte 1 read as a CmdResult in parentheses. Every other
        /// slave frame is labelled DAQ.
        /// </summary>
        public string getTypeStr()
        {
            string result = string.Empty;
            if ( IsMasterFrame )
            {
                result = ( (CommandCode)Data[0] ).ToString();
            }
            else
            {
                PIDSlaveMaster pid = (PIDSlaveMaster)Data[0];
                if ( pid == PIDSlaveMaster.ERR || pid == PIDSlaveMaster.EV )
                {
                    result = string.Format( "{0}({1})", pid, (CmdResult)Data[1] );
                }
                else
                {
                    result = "DAQ";
                }
            }
            return result;
        }

        public override string toCSV()
        {
            return toString( mCSVFormat, '"' );
        }

        public override string toClipboard()
        {
            return toString( mClpFormat, '\t' );
        }

        /// <summary>
        /// Both export formats share this column order; notAllowedChar is the format's quote or
        /// separator character, which is passed to getDataASCIIStr.
        /// </summary>
        private string toString( string format, char notAllowedChar )
        {
            return string.Format( format, getTimeStr(), BusID, Address, Data.Length, Ctr, getTypeStr(), getDataStr(), getDataASCIIStr( notAllowedChar ) );
        }

        public int getRawFrameLength()
        {
            return CANFrame.getRawFrameLength( ID, Data );
        }

        /// <summary>
        /// Any bytes past the type's size are discarded.
        /// </summary>
        public static bool convertToReference<T>( byte[] data, out T result ) where T : class, new()
        {
            return convertToReference( data, out result, out var _ );
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf(T) bytes into unmanaged memory and marshals them into a
        /// new T. For example, a 6-byte layout read from 8 bytes yields 2 bytes in additionalData,
        /// while exactly 6 bytes leave it null. A shorter array makes Marshal.Copy throw, so the
        /// method returns false with result null. The unmanaged block is freed in every case.
        /// </summary>
        public static bool convertToReference<T>( byte[] data, out T result, out byte[] additionalData ) where T : class, new()
        {
            result = default;
            additionalData = null;
            IntPtr Ptr = IntPtr.Zero;
            try
            {
                Type type = typeof( T );
                int typeSize = Marshal.SizeOf( type );
                Ptr = Marshal.AllocHGlobal( typeSize );
                Marshal.Copy( data, 0, Ptr, typeSize );
                result = (T)Marshal.PtrToStructure( Ptr, type );
                int extraBytes = data.Length - typeSize;
                if ( extraBytes > 0 )
                {
                    additionalData = new byte[extraBytes];
                    Buffer.BlockCopy( data, typeSize, additionalData, 0, extraBytes );
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if ( Ptr != IntPtr.Zero )
                {
                    Marshal.FreeHGlobal( Ptr );
                }
            }
        }

        public static byte[] toByteArray<T>( T objectToSend ) where T : class
        {
            return toByteArray( objectToSend, null );
        }

        /// <summary>
        /// This is the reverse of convertToReference: the marshalled bytes of objectToSend come
        /// first, followed by a copy of additionalData when one is given, so the length is the type
        /// size plus the extra length.
        /// </summary>
        public static byte[] toByteArray<T>( T objectToSend, byte[] additionalData )
           where T : class
        {
            IntPtr Ptr = IntPtr.Zero;
            int typeSize = (ushort)Marshal.SizeOf( typeof( T ) );
            int additionalBytes = additionalData != null ? additionalData.Length : 0;
            byte[] data = new byte[typeSize + additionalBytes];
            try
            {
                Ptr = Marshal.AllocHGlobal( typeSize );
                Marshal.StructureToPtr( objectToSend, Ptr, true );
                Marshal.Copy( Ptr, data, 0, typeSize );
                if ( additionalData != null )
                {
                    Buffer.BlockCopy( additionalData, 0, data, typeSize, additionalBytes );
                }
            }
            finally
            {
                if ( Ptr != IntPtr.Zero )
                {
                    Marshal.FreeHGlobal( Ptr );
                }
            }
            return data;
        }
    }
}
