namespace bravelia.MDF
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Single precision sample point (x = master value, y = channel value).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DataPointF
    {
        public const int Size = 8;

        public float X;
        public float Y;

        public DataPointF(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
