/*
 * Channel kinds coded 0 to 6, as stored in an MDF channel block.
 */
namespace bravelia.MDF
{
    public enum ChannelType
    {
        Data = 0,
        VariableData = 1,
        Master = 2,
        VirtualMaster = 3,
        Sync = 4,
        MaxLenData = 5,
        VirtualData = 6
    }
}
