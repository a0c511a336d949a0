namespace bravelia.ASAP2.Values;

using bravelia.ASAP2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Base of the files that keep characteristic values outside a data file (CDF): the values read
/// back and the ones skipped on the way.
/// </summary>
public abstract class DataConservation
{
    #region enclosed types

    /// <summary>
    /// Why a value of a file was skipped. XAxisInvalid, YAxisInvalid and ZAxisInvalid must stay
    /// consecutive (an axis index is added to XAxisInvalid).
    /// </summary>
    public enum ErrorType
    {
        Format,
        NotFound,
        NotSupported,
        XAxisInvalid,
        YAxisInvalid,
        ZAxisInvalid,
    }

    /// <summary>
    /// A value of the file that was not taken.
    /// </summary>
    public sealed class SkippedValue
    {
        public SkippedValue(string name, ErrorType error)
        {
            Name = name;
            Error = error;
        }

        public string Name { get; }

        public ErrorType Error { get; }

        public override string ToString() => $"{Name}: {Error}";
    }

    #endregion
    #region properties

    public List<SkippedValue> SkippedValues { get; } = new();

    public List<ICharValue> Values { get; } = new();

    #endregion
    #region methods

    /// <summary>
    /// Opens a file of values for the module; the format follows the file extension.
    /// </summary>
    public static DataConservation open(string path, A2LMODULE module)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".cdfx" or ".cdf" or ".xml" => CDFFile.open(path, module),
            _ => throw new NotSupportedException(path),
        };

    /// <summary>
    /// The axis descriptions of a characteristic with axes (null for all other objects) and per
    /// axis whether its number of points is fixed (no NO_AXIS_PTS in the record layout).
    /// </summary>
    protected static void getAxisDescription(A2LRECORD_LAYOUT_REF layoutRef, out A2LAXIS_DESCR[] axisDescs, out bool[] axisFlags)
    {
        axisDescs = null;
        axisFlags = null;
        if (layoutRef is not A2LCHARACTERISTIC characteristic || characteristic.CharType < CHAR_TYPE.CURVE)
            return;
        axisDescs = characteristic.getNodeList<A2LAXIS_DESCR>(false).ToArray();
        axisFlags = new bool[axisDescs.Length];
        for (int i = 0; i < axisDescs.Length; i++)
            axisFlags[i] = CharacteristicValue.getFixedAxisPoints(characteristic, i) >= 0;
    }

    /// <summary>
    /// The number of points found for an axis if the axis takes it, else 0: a fixed axis takes
    /// exactly its number of points, a variable one 1 up to its maximum.
    /// </summary>
    protected static int checkAxis(A2LAXIS_DESCR[] axisDescs, bool[] axisFlags, int axisIndex, int size)
    {
        if (axisDescs == null || axisIndex >= axisDescs.Length || size <= 0)
            return 0;
        var characteristic = (A2LCHARACTERISTIC)axisDescs[axisIndex].Parent;
        if (axisFlags[axisIndex])
            return size == CharacteristicValue.getFixedAxisPoints(characteristic, axisIndex) ? size : 0;
        return size <= axisDescs[axisIndex].MaxAxisPoints ? size : 0;
    }

    /// <summary>
    /// The description of an export: the given text, followed by the module it comes from and
    /// the module's EPK.
    /// </summary>
    protected static string buildDescription(A2LMODULE module, string description)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(description))
            sb.Append(description).Append('\n');
        sb.Append("Module: ").Append(module.Name);
        var epk = module.RefModPar?.EPK;
        if (!string.IsNullOrEmpty(epk))
            sb.Append(", EPK: ").Append(epk);
        return sb.ToString();
    }

    #endregion
}
