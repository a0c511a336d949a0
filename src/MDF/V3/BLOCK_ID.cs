namespace bravelia.MDF.V3
{
    /// <summary>
    /// Two-character block ids; the member name is the id written.
    /// </summary>
    public enum BLOCK_ID
    {
        HD, DG, CG, CN, CC, CE, CD, TX, TR, SR, ID, PR
    }
}
