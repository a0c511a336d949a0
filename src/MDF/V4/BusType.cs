/*
 * Bus kinds coded 0 to 8, where NONE is 0 and OTHER is 1.
 */
namespace bravelia.MDF.V4
{
    public enum BusType
    {
        NONE = 0,
        OTHER = 1,
        CAN = 2,
        LIN = 3,
        MOST = 4,
        FLEXRAY = 5,
        K_LINE = 6,
        ETHERNET = 7,
        USB = 8
    }

}
