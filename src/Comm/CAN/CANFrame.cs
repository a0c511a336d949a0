namespace bravelia.Comm.CAN
{
    public sealed class CANFrame
    {
        /// <summary>
        /// Bit 31 marks an extended (29 bit) id.
        /// </summary>
        public const uint ExtendedIdFlag = 0x80000000;

        public uint ID { get; }
        public byte[] Data { get; }

        public CANFrame(uint id, byte[] data)
        {
            ID = id;
            Data = data;
        }

        /// <summary>
        /// Bits of the frame on the wire without stuffing bits: 47 bits of frame overhead for a
        /// standard id, 67 for an extended id, plus 8 bits per data byte.
        /// </summary>
        public static int getRawFrameLength(uint id, byte[] data)
        {
            return ((id & ExtendedIdFlag) != 0 ? 67 : 47) + 8 * (data?.Length ?? 0);
        }
    }
}
