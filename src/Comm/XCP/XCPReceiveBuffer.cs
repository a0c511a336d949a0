/*
 * Reassembles XCP frames from a byte stream that may arrive in arbitrary chunks. Bytes wait in
 * mBuffer until the header's length field shows a complete frame, which is cut out, checked
 * against the optional checksum and returned as an XCPFrame. When the SxI node defines framing,
 * incoming bytes first pass through mFramedBuffer and a SYNC/ESC state machine that strips the
 * control bytes. Both public methods lock mBuffer, so reset and frame extraction never interleave.
 */
using System;
using System.Collections.Generic;
using bravelia.Helpers;
using bravelia.Logging;
using bravelia.ASAP2.XCP;
using bravelia.ASAP2.Helpers;

namespace bravelia.Comm.XCP
{
    public sealed class XCPReceiveBuffer
    {
        /// <summary>
        /// NotInSync drops bytes until a SYNC arrives, InSync passes bytes through, and Escaped
        /// follows an ESC and accepts only SYNC or ESC as the data byte.
        /// </summary>
        private enum FramingState
        {
            NotInSync,
            Escaped,
            InSync
        }
        
        private static readonly ILog mLogger = LogManager.GetLogger( typeof( XCPReceiveBuffer ) );
        private readonly List<byte> mBuffer = new List<byte>();
        private readonly List<byte> mFramedBuffer = new List<byte>();
        /// <summary>
        /// Number of header bytes before the payload, taken from getLenCtrSize.
        /// </summary>
        private readonly int mLenCtrSize;
        /// <summary>
        /// The smallest possible frame is the header, one more byte, and the checksum if one is
        /// configured.
        /// </summary>
        private readonly int mMinBytes;
        /// <summary>
        /// This is zero without a checksum; otherwise it is the checksum setting's integer value,
        /// used as the checksum's byte count.
        /// </summary>
        private readonly int mChkSize;
        private readonly XCP_HEADER_LEN mFrameFmt;
        private readonly XCP_ALIGNMENT mAlignment;
        private readonly ChecksumSxI mChkType;
        private readonly ChecksumType mChkAlgo;
        private readonly A2LXCP_FRAMING mFramingCfg;
        /// <summary>
        /// Fill bytes to skip after the previous frame so that the next header starts on the
        /// alignment boundary.
        /// </summary>
        private int mOffsetBytes;
        private FramingState mFramingState;
        /// <summary>
        /// This flag is set once and never cleared here, so only the first checksum failure is
        /// logged.
        /// </summary>
        private bool mChecksumFailureLogged;

        /// <summary>
        /// Creates a buffer without checksum or framing, so mChkSize stays 0 and mFramingCfg stays
        /// null.
        /// </summary>
        public XCPReceiveBuffer( XCP_HEADER_LEN frameFmt = XCP_HEADER_LEN.CTR_WORD, XCP_ALIGNMENT alignment = XCP_ALIGNMENT._8_BIT )
        {
            mFrameFmt = frameFmt;
            mAlignment = alignment;
            mLenCtrSize = getLenCtrSize( mFrameFmt );
            mMinBytes = mLenCtrSize + 1;
        }

        public XCPReceiveBuffer( A2LXCP_ON_SxI sxI )
        {
            mFrameFmt = sxI.HeaderLen;
            mAlignment = XCP_ALIGNMENT._8_BIT;
            mChkType = sxI.Checksum;
            mFramingCfg = sxI.getNode<A2LXCP_FRAMING>( false );
            mLenCtrSize = getLenCtrSize( mFrameFmt );
            mMinBytes = mLenCtrSize + 1;
            // A setting at or below NoChecksum leaves mChkSize at zero, so no checksum is
            // expected.
            if ( mChkType > ChecksumSxI.NoChecksum )
            {
                mChkSize = (int)mChkType;
                mMinBytes += mChkSize;
                mChkAlgo = mChkType == ChecksumSxI.CHECKSUM_BYTE ? ChecksumType.ADD_11 : ChecksumType.ADD_12;
            }
        }

        /// <summary>
        /// Drops all buffered bytes and any partial frame; framed input then waits for a new SYNC.
        /// </summary>
        public void reset()
        {
            lock ( mBuffer )
            {
                mBuffer.Clear();
                mFramedBuffer.Clear();
                mOffsetBytes = 0;
                mFramingState = FramingState.NotInSync;
            }
        }

        /// <summary>
        /// Tries to cut one frame from mBuffer while the caller holds the lock. The length field is
        /// the first two header bytes read little-endian, or only the first byte for BYTE, CTR_BYTE
        /// and FILL_BYTE headers. For example, a 4-byte CTR_WORD header with length 3 and a byte
        /// checksum needs 3 + 4 + 1 = 8 bytes; with only 6 buffered, the method returns false and
        /// keeps them for the next call.
        /// </summary>
        private bool getFrameFromData( XCPType type, string source, out XCPFrame frame )
        {
            frame = null;
            try
            {
                if ( mBuffer.Count < mMinBytes + mOffsetBytes )
                {
                    return false;
                }

                int initLen = mBuffer.Count - mOffsetBytes;
                byte[] tempData = new byte[initLen];
                mBuffer.CopyTo( mOffsetBytes, tempData, 0, initLen );
                ushort lenData = BitConverter.ToUInt16( tempData, 0 );
                if ( !BitConverter.IsLittleEndian )
                {
                    lenData = lenData.changeEndianess();
                }
                if ( mFrameFmt == XCP_HEADER_LEN.BYTE || mFrameFmt == XCP_HEADER_LEN.CTR_BYTE || mFrameFmt == XCP_HEADER_LEN.FILL_BYTE )
                {
                    lenData = tempData[0];
                }

                // A length too small to form a frame, such as 0 with a WORD header and no checksum
                // (0 + 2 < 3), discards every buffered byte.
                int requiredLen = lenData + mLenCtrSize + mChkSize;
                if ( requiredLen < mMinBytes )
                {
                    mBuffer.Clear();
                    return false;
                }

                if ( tempData.Length < requiredLen )
                {
                    return false;
                }

                // The frame and the fill bytes before it are removed before the checksum test, so
                // a frame with a bad checksum is dropped rather than parsed again.
                mBuffer.RemoveRange( 0, mOffsetBytes + requiredLen );
                if ( mChkType > ChecksumSxI.NoChecksum && !testChksum( tempData, requiredLen ) )
                {
                    string chkError = string.Format( "Unexpected ({0}) checksum for {1}!", mChkType, BitConverter.ToString( tempData, 0, requiredLen ) );
                    if ( !mChecksumFailureLogged )
                    {
                        mChecksumFailureLogged = true;
                        mLogger.Error( chkError );
                    }
                    // A failed frame resets the state machine, which then looks for a new SYNC.
                    mFramingState = FramingState.NotInSync;
                    return false;
                }

                byte[] frameData = tempData;
                // With a checksum, the frame gets only the header and payload, and the checksum
                // bytes are cut off.
                if ( mChkSize > 0 )
                {
                    int checksumStart = requiredLen - mChkSize;
                    frameData = new byte[checksumStart];
                    Buffer.BlockCopy( tempData, 0, frameData, 0, checksumStart );
                }

                frame = new XCPFrame( type, source, frameData, false, mFrameFmt );

                // Only 16-, 32- and 64-bit alignment set mOffsetBytes, to the gap between
                // requiredLen and requiredLen rounded up by alignUp to the alignment value. Other
                // alignments leave the value unchanged.
                switch ( mAlignment )
                {
                    case XCP_ALIGNMENT._16_BIT:
                    case XCP_ALIGNMENT._32_BIT:
                    case XCP_ALIGNMENT._64_BIT:
                        mOffsetBytes = requiredLen.alignUp( (int)mAlignment ) - requiredLen;
                        break;
                }

                return true;
            }
            catch ( Exception ex )
            {
                // Any failure discards the whole buffer state and reports no frame.
                reset();
                mLogger.Error( "caught receive buffer exception", ex );
                return false;
            }
        }

        /// <summary>
        /// Returns at most one frame per call; pass null data to pull further frames from bytes
        /// already buffered.
        /// </summary>
        public bool getFrameFromData( XCPType type, string source, IEnumerable<byte> data, out XCPFrame frame )
        {
            lock ( mBuffer )
            {
                // Without framing, new bytes go straight into mBuffer.
                if ( mFramingCfg == null )
                {
                    if ( data != null )
                    {
                        mBuffer.AddRange( data );
                    }
                    return getFrameFromData( type, source, out frame );
                }

                frame = null;
                int checkedLen = 0;

                if ( data != null )
                {
                    mFramedBuffer.AddRange( data );
                }

                // Each byte is counted in checkedLen whether or not it is kept, so exactly the
                // bytes examined are removed afterwards and the rest wait for the next call.
                foreach ( byte b in mFramedBuffer )
                {
                    checkedLen++;
                    switch ( mFramingState )
                    {
                        case FramingState.NotInSync:
                            if ( b != mFramingCfg.SYNC )
                            {
                                continue;
                            }
                            else
                            {
                                mFramingState = FramingState.InSync;
                            }
                            continue;
                        case FramingState.Escaped:
                            // An escaped SYNC or ESC is kept as data; any other byte after ESC is
                            // dropped and the state machine waits for a new SYNC.
                            if ( b != mFramingCfg.SYNC && b != mFramingCfg.ESC )
                            {
                                mFramingState = FramingState.NotInSync;
                                continue;
                            }
                            else
                            {
                                mFramingState = FramingState.InSync;
                            }
                            break;
                        case FramingState.InSync:
                            // Only ESC is special in this state; every other byte, SYNC included,
                            // is kept as data.
                            if ( b == mFramingCfg.ESC )
                            {
                                mFramingState = FramingState.Escaped;
                                continue;
                            }
                            break;
                    }
                    mBuffer.Add( b );
                    // A frame is tried after every kept byte, so it is returned as soon as its
                    // last byte arrives, and later bytes stay in mFramedBuffer.
                    if ( getFrameFromData( type, source, out frame ) )
                    {
                        // The next frame must start with its own SYNC.
                        mFramingState = FramingState.NotInSync;
                        break;
                    }
                }
                mFramedBuffer.RemoveRange( 0, checkedLen );

                return frame != null;
            }
        }

        /// <summary>
        /// Returns the number of header bytes before the payload: 1 for BYTE, 2 for WORD, CTR_BYTE
        /// and FILL_BYTE, and 4 for CTR_WORD and FILL_WORD. Any other header setting throws, which
        /// makes the constructor fail.
        /// </summary>
        private static int getLenCtrSize( XCP_HEADER_LEN hdrLen )
        {
            switch ( hdrLen )
            {
                default:
                    throw new NotSupportedException( hdrLen.ToString() );
                case XCP_HEADER_LEN.BYTE:
                    return 1;
                case XCP_HEADER_LEN.WORD:
                case XCP_HEADER_LEN.CTR_BYTE:
                case XCP_HEADER_LEN.FILL_BYTE:
                    return 2;
                case XCP_HEADER_LEN.CTR_WORD:
                case XCP_HEADER_LEN.FILL_WORD:
                    return 4;
            }
        }

        /// <summary>
        /// Recomputes the sum over the requiredLen - mChkSize bytes before the checksum. It
        /// compares that sum with the trailing byte, or with the trailing word read little-endian
        /// as addChecksum writes it. Other settings pass without a check.
        /// </summary>
        private bool testChksum( byte[] data, int requiredLen )
        {
            int checkCount = requiredLen - mChkSize;
            switch ( mChkType )
            {
                case ChecksumSxI.CHECKSUM_BYTE:
                    byte part;
                    return data[requiredLen - 1] == (byte)Checksum.buildChecksum( mChkAlgo, data, 0, checkCount, out part );
                case ChecksumSxI.CHECKSUM_WORD:
                    ushort result = BitConverter.ToUInt16( data, requiredLen - 2 );
                    if ( !BitConverter.IsLittleEndian )
                    {
                        result = result.changeEndianess();
                    }
                    return result == (ushort)Checksum.buildChecksum( mChkAlgo, data, 0, checkCount, out part );
            }
            return true;
        }
    }
}
