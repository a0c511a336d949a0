/*
 * Sparse codes: DIM is 2 and VectorCAN is 19; other values have no name.
 */
namespace bravelia.MDF.V3
{
    public enum ExtensionType
    {
        DIM = 2,
        VectorCAN = 19
    }

}
