/*
 * Adds Comment text to a block; the channel, group, data-group and header views extend it.
 */
namespace bravelia.MDF
{
    public interface IMDFComment : IMDFBlock
    {
        string Comment { get; }
    }

}
