namespace bravelia.Comm.CAN
{
    /// <summary>
    /// Base of CAN interfaces, with the id formatting all protocols share.
    /// </summary>
    public abstract class CANProvider
    {
        /// <summary>
        /// Hex text of an id, e.g. "0x7E0"; an extended id gets 8 digits and an "x" suffix.
        /// </summary>
        public static string toCANIDString(uint id)
        {
            return (id & CANFrame.ExtendedIdFlag) != 0
                ? $"0x{id & ~CANFrame.ExtendedIdFlag:X8}x"
                : $"0x{id:X3}";
        }

        public static string toCANIDPairString(uint cmdId, uint rspId)
        {
            return toCANIDString(cmdId) + "/" + toCANIDString(rspId);
        }
    }
}
