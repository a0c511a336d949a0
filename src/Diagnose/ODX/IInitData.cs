namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Third init pass: derives data from the resolved references.
    /// </summary>
    public interface IInitData
    {
        void initData(ODXRoot odx);
    }
}
