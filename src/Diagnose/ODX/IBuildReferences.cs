namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Second init pass: resolves the object's references after all IDs are registered.
    /// </summary>
    public interface IBuildReferences
    {
        void buildRefs(ODXRoot odx);
    }
}
