/*
 * Implements an XCP-over-serial transport. SxIProvider appends the configured checksum and
 * optional SYNC/ESC framing to outgoing messages and hands received bytes to an XCPReceiveBuffer.
 * SerialPortProvider supplies the port: open creates it and starts a background task that polls it
 * and raises SxIDataReceived with each chunk read. A ReaderWriterLockSlim guards the port
 * reference; the write lock is taken only to replace or dispose the port, and read locks cover
 * reading, writing and status checks. close sets a ManualResetEvent that stops the receive loop
 * and waits for the task before the port is disposed.
 */
using System;
using bravelia.ASAP2.XCP;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System.Collections.Generic;
using System.IO.Ports;

namespace bravelia.Comm.XCP.SxI
{
    public sealed class SxIEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the bytes of one read pass in a fresh array sized to the number of bytes read.
        /// </summary>
        public readonly byte[] Data;
        public SxIEventArgs( byte[] data )
        {
            Data = data;
        }
    }

    public sealed class SerialPortProvider : SxIProvider
    {
        private SerialPort mSerialPort;

        private readonly Handshake mHandshake;
        private readonly int mTimeout;
        
        private System.Threading.Tasks.Task mReceiveTask;
        private readonly System.Threading.ReaderWriterLockSlim mSync = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
        private readonly System.Threading.ManualResetEvent mCancelEvent = new System.Threading.ManualResetEvent(false);
       
        public SerialPortProvider( string port, A2LXCP_ON_SxI sxI, Handshake handshake, int timeout = 100 ): base( port, sxI )
        {
            mHandshake = handshake;
            mTimeout = timeout;
        }

        /// <summary>
        /// The order matters: the loop is cancelled and awaited first, so it is no longer reading
        /// when the port is disposed under the write lock. The cancel event stays set until the
        /// next open resets it.
        /// </summary>
        public override void close()
        {
            try
            {
                mCancelEvent.Set();
                mReceiveTask?.Wait();
                mReceiveTask?.Dispose();
                mReceiveTask = null;
                mSync.EnterWriteLock();
                mSerialPort?.Dispose();
                mSerialPort = null;
            }
            finally
            {
                mSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns false when no port exists or the port cannot be queried.
        /// </summary>
        public override bool isAvailable()
        {
            try
            {
                mSync.EnterReadLock();
                return mSerialPort?.IsOpen ?? false;
            }
            catch
            {
                return false;
            }
            finally
            {
                mSync.ExitReadLock();
            }
        }

        public override bool open()
        {
            // A receive task of an earlier open is stopped first, so only one loop reads the port.
            close();
            try
            {
                mSync.EnterWriteLock();
                mSerialPort?.Dispose();
                mSerialPort = createSerialPort( SxI, Port, mTimeout, mHandshake );
                // The cancel flag is cleared before the task starts; otherwise the new loop would
                // exit at once.
                mCancelEvent.Reset();
                mReceiveTask = System.Threading.Tasks.Task.Factory.StartNew( receiveThread );
                return true;
            }
            catch
            {
                // When the port fails to open, no receive task has been started, nothing stays
                // allocated, and open reports false.
                mSerialPort?.Dispose();
                mSerialPort = null;
                return false;
            }
            finally
            {
                mSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// base.Dispose closes the port and stops the loop before the event the loop polls is
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mCancelEvent?.Dispose();
        }
        
        /// <summary>
        /// Clears the partial-frame state of the receive buffer and both port buffers; any
        /// exception from the port is ignored.
        /// </summary>
        public override void reset()
        {
            try
            {
                mSync.EnterReadLock();
                base.reset();
                mSerialPort?.DiscardInBuffer();
                mSerialPort?.DiscardOutBuffer();
            }
            catch
            {
            }
            finally
            {
                mSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Each pass takes a read lock and drains whatever the port holds into the reused 64 KiB
        /// buffer until the buffer is full or the port is empty. The lock is released before the
        /// event is raised, so handlers never run under it. An exception from the port ends the
        /// pass with the bytes read so far.
        /// </summary>
        private void receiveThread()
        {
            byte[] buffer = new byte[65536];
            while ( !mCancelEvent.WaitOne( 0 ) )
            {
                int readOffset = 0;
                try
                {
                    mSync.EnterReadLock();
                    while ( readOffset < buffer.Length && mSerialPort.BytesToRead > 0 )
                    {
                        int read = mSerialPort.Read( buffer, readOffset, buffer.Length - readOffset );
                        readOffset += read;
                    }
                }
                catch 
                {  
                }
                finally
                {
                    mSync.ExitReadLock();
                }

                if ( readOffset > 0 )
                {
                    // The scratch buffer is reused on the next pass, so handlers get their own
                    // copy of exactly readOffset bytes.
                    byte[] result = new byte[readOffset];
                    Buffer.BlockCopy( buffer, 0, result, 0, readOffset );
                    onSxIReceived( result );
                }
                else
                {
                    // On an idle pass, a 1 ms pause keeps the loop from spinning.
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Waits for earlier output to drain, polling every 1 ms for up to mTimeout ms (100 by
        /// default), then writes the whole array and returns its length. It returns 0 on timeout,
        /// on a closed port or on any exception, so callers can compare the result with the array
        /// length.
        /// </summary>
        public override int send( byte[] data )
        {
            try
            {
                mSync.EnterReadLock();
                if ( mSerialPort.IsOpen )
                {
                    int endTime = Environment.TickCount + mTimeout;
                    while ( mSerialPort.BytesToWrite > 0 )
                    {
                        if ( Environment.TickCount >= endTime )
                        {
                            return 0;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep( 1 );
                        }
                    }
                    mSerialPort.Write( data, 0, data.Length );
                    return data.Length;
                }
            }
            catch 
            {
            }
            finally
            {
                mSync.ExitReadLock();
            }
            return 0;
        }

        /// <summary>
        /// Maps the A2L duplex settings onto the port: NONE and EVEN parity map directly and any
        /// other value becomes Odd; ONE_STOP_BIT gives one stop bit and anything else two. Without
        /// DuplexMode the port uses no parity and one stop bit, and data bits are always 8. The
        /// port is opened and both of its buffers are emptied before it is returned, so bytes from
        /// before the open are not read.
        /// </summary>
        public static SerialPort createSerialPort( A2LXCP_ON_SxI sxi, string comPort, int timeout, Handshake handshake )
        {
            Parity parity = Parity.None;
            StopBits stopBits = StopBits.One;
            if ( sxi.DuplexMode != null )
            {
                parity = sxi.DuplexMode.Parity == ParityType.NONE ? Parity.None :
                         sxi.DuplexMode.Parity == ParityType.EVEN ? Parity.Even : Parity.Odd;
                stopBits = sxi.DuplexMode.StopBits == StopBitsType.ONE_STOP_BIT ? StopBits.One : StopBits.Two;
            }

            SerialPort sPort = new SerialPort( comPort, (int)sxi.Baudrate, parity, 8, stopBits )
            {
                ReadBufferSize = 65536,
                WriteBufferSize = 65536,
                ReadTimeout = timeout,
                WriteTimeout = timeout,
                Handshake = handshake
            };
            sPort.Open();
            sPort.DiscardInBuffer();
            sPort.DiscardOutBuffer();
            return sPort;
        }
    }

    public abstract class SxIProvider : ISxIProvider, IDisposable
    {
        /// <summary>
        /// This is null when the SxI node has no framing configuration, and then outgoing messages
        /// are sent without SYNC/ESC bytes.
        /// </summary>
        private readonly A2LXCP_FRAMING mFramingCfg;
        /// <summary>
        /// Keeps partial frames between calls; it takes its header length, checksum and framing
        /// from the same SxI node.
        /// </summary>
        private readonly XCPReceiveBuffer mReceivedBuffer;

        public readonly A2LXCP_ON_SxI SxI;
        public string Port { get; }

        public event EventHandler<SxIEventArgs> SxIDataReceived;

        public abstract bool isAvailable();
        public abstract bool open();
        public abstract int send( byte[] data );
        public abstract void close();

        protected SxIProvider( string port, A2LXCP_ON_SxI sxI )
        {
            SxI = sxI;
            Port = port;
            mFramingCfg = sxI.getNode<A2LXCP_FRAMING>( false );
            mReceivedBuffer = new XCPReceiveBuffer( sxI );
        }

        public virtual void reset()
        {
            mReceivedBuffer.reset();
        }

        bool ISxIProvider.getFrameFromData( XCPType type, string source, byte[] data, out XCPFrame frame )
        {
            return mReceivedBuffer.getFrameFromData( type, source, data, out frame );
        }

        /// <summary>
        /// The checksum is added before framing, so checksum bytes get escaped too. For example,
        /// with framing, payload [A, SYNC, B] plus a byte checksum C is sent as [SYNC, A, ESC,
        /// SYNC, B, C], and C also gets an ESC in front if it equals SYNC or ESC. With framing the
        /// result is the original payload length on a complete send and 0 otherwise; without
        /// framing it is send's own count, which includes the checksum bytes.
        /// </summary>
        int ISxIProvider.sendMsg( byte[] data )
        {
            List<byte> newData = addChecksum( data );
            if ( mFramingCfg == null )
            {
                return send( newData.ToArray() );
            }
            /* add framing if used */
            List<byte> framedList = new List<byte> { mFramingCfg.SYNC };
            foreach ( byte b in newData )
            {
                if ( b == mFramingCfg.SYNC || b == mFramingCfg.ESC )
                {
                    framedList.Add( mFramingCfg.ESC );
                }
                framedList.Add( b );
            }
            byte[] framedData = framedList.ToArray();
            if ( send( framedData ) != framedData.Length )
            {
                return 0;
            }
            return data.Length;
        }

        /// <summary>
        /// CHECKSUM_BYTE appends one byte of the ADD_11 sum. CHECKSUM_WORD appends the ADD_12 sum
        /// as two bytes with the low byte first, swapping on big-endian hosts so the wire order
        /// does not depend on the machine. Any other setting appends nothing.
        /// </summary>
        private List<byte> addChecksum( byte[] data )
        {
            List<byte> result = new List<byte>( data );
            switch ( SxI.Checksum )
            {
                case ChecksumSxI.CHECKSUM_BYTE:
                    byte part;
                    byte resByte = (byte)Checksum.buildChecksum( ChecksumType.ADD_11, data, 0, data.Length, out part );
                    result.Add( resByte );
                    break;
                case ChecksumSxI.CHECKSUM_WORD:
                    ushort resWord = (ushort)Checksum.buildChecksum( ChecksumType.ADD_12, data, 0, data.Length, out part );
                    if ( !BitConverter.IsLittleEndian )
                    {
                        resWord = resWord.changeEndianess();
                    }
                    result.AddRange( BitConverter.GetBytes( resWord ) );
                    break;
            }
            return result;
        }

        /// <summary>
        /// SerialPortProvider calls this from its receive task, so handlers run on that task's
        /// thread.
        /// </summary>
        protected internal void onSxIReceived( byte[] buffer )
        {
            SxIDataReceived?.Invoke( this, new SxIEventArgs( buffer ) );
        }

        /// <summary>
        /// Disposing goes through the abstract close, so derived classes release their port.
        /// </summary>
        public virtual void Dispose()
        {
            close();
        }
    }
}
