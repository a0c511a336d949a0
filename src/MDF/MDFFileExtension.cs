/*
 * File extensions as bare names without a dot, valued 0 to 3.
 */
namespace bravelia.MDF
{
    public enum MDFFileExtension
    {
        dat,
        mdf,
        mf3,
        mf4
    }

}
