using System;
using System.Runtime.InteropServices;

namespace bravelia.Helpers
{
    /// <summary>
    /// ASAP2 data types (the names are the A2L tokens).
    /// </summary>
    public enum DATA_TYPE
    {
        UBYTE,
        SBYTE,
        UWORD,
        SWORD,
        ULONG,
        SLONG,
        A_UINT64,
        A_INT64,
        FLOAT16_IEEE,
        FLOAT32_IEEE,
        FLOAT64_IEEE,
    }

    /// <summary>
    /// ASAP2 byte orders (the names are the A2L tokens); MSB_LAST is Intel, MSB_FIRST Motorola.
    /// </summary>
    public enum BYTEORDER_TYPE
    {
        NOT_SET = 0,
        MSB_LAST,
        MSB_FIRST,
        LITTLE_ENDIAN,
        BIG_ENDIAN,
        MSB_FIRST_MSW_LAST,
        MSB_LAST_MSW_FIRST,
    }

    /// <summary>
    /// Severity of a parser message.
    /// </summary>
    public enum MessageType
    {
        Info,
        Warning,
        Error,
        Information = Info,
    }

    /// <summary>
    /// Value representation: raw (ECU internal) or physical (converted).
    /// </summary>
    public enum ValueObjectFormat
    {
        Raw = 0,
        Physical = 1,
        PHYSICAL = Physical,
    }

    /// <summary>
    /// Constants.
    /// </summary>
    public static class Const
    {
        public const int BITS_PER_BYTE = 8;
    }

    /// <summary>
    /// A message of a parser (A2L, ODX, MDF) about an object.
    /// </summary>
    public class ParserEventArgs : EventArgs
    {
        public ParserEventArgs(object source, MessageType type, string message)
        {
            Source = source;
            Type = type;
            Message = message;
        }

        /// <summary>The object the message is about.</summary>
        public object Source { get; }
        public MessageType Type { get; }
        public string Message { get; }

        public override string ToString() => $"{Type}: {Message}";
    }

    /// <summary>
    /// Progress of a long running operation; the handler may set Cancel to stop it.
    /// </summary>
    public class ProgressArgs : EventArgs
    {
        public ProgressArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A value (Y) at a point in time or on an axis (X).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DataPoint
    {
        /// <summary>Marshalled size in bytes.</summary>
        public const int Size = 16;

        public double X;
        public double Y;

        public DataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => $"{X}; {Y}";
    }
}
