using System;

namespace bravelia.Comm.CAN
{
    /// <summary>
    /// A CAN interface the protocol layers send frames to and get frames from. Ids with bit 31
    /// set are extended (29 bit) ids.
    /// </summary>
    public interface ICANProvider
    {
        /// <summary>
        /// Sends data as one frame on id. The provider pads a shorter frame with fillByte: a
        /// classic frame to 8 bytes, a CAN FD frame to the next valid length up to maxFrameLen.
        /// </summary>
        /// <returns>The count of data bytes sent (without padding), 0 if nothing was sent.</returns>
        int sendMsg(uint id, byte[] data, bool classicCAN, int maxFrameLen, byte fillByte);

        /// <summary>
        /// Frames received on id are passed to handler.
        /// </summary>
        void registerClient(uint id, EventHandler<CANEventArgs> handler);

        /// <summary>
        /// Removes handler from every id it was registered for.
        /// </summary>
        void unregisterClient(EventHandler<CANEventArgs> handler);
    }
}
