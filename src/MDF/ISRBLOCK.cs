/*
 * Sample reduction block: the reduced sample count and the time interval length.
 */
namespace bravelia.MDF
{
    public interface ISRBLOCK : IMDFBlock
    {
        ulong NrOfRedSamples { get; }
        double LenOfTimeInt { get; }
    }

}
