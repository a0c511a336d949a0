namespace bravelia.ASAP2.Values;

using bravelia.ASAP2;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The value of a characteristic or axis points object with the points of its axes.
/// </summary>
public interface ICharValue
{
    A2LRECORD_LAYOUT_REF Characteristic { get; }

    /// <summary>
    /// VALUE for a characteristic's CHARACTERISTIC type, VAL_BLK for axis points objects.
    /// </summary>
    CHAR_TYPE CharType { get; }

    /// <summary>
    /// The physical values (the raw numbers for verbal tables): VALUE double, ASCII string,
    /// VAL_BLK and CURVE double[], MAP double[x,y], CUBOID double[x,y,z] and so on.
    /// </summary>
    object Value { get; set; }

    /// <summary>
    /// The physical points of each axis (X, Y, Z...); null without axes.
    /// </summary>
    double[][] AxisValue { get; set; }

    string Unit { get; }

    string[] UnitAxis { get; }

    /// <summary>
    /// One value: for y &lt; 0 the point x of the given axis, else the value at x (and y). With
    /// raw the number is taken as raw value and given as the text of its compu method (the
    /// verbal text for verbal tables).
    /// </summary>
    object toSingleValue(int x, int y, int axis, bool raw = false);
}

/// <summary>
/// Reads the value of a characteristic from the memory segments of a data file, through the
/// positions and data types of its record layout.
/// </summary>
public abstract class CharacteristicValue : ICharValue
{
    #region ctor

    protected CharacteristicValue(A2LRECORD_LAYOUT_REF characteristic) => Characteristic = characteristic;

    #endregion
    #region properties

    public A2LRECORD_LAYOUT_REF Characteristic { get; }

    public CHAR_TYPE CharType => Characteristic is A2LCHARACTERISTIC characteristic ? characteristic.CharType : CHAR_TYPE.VAL_BLK;

    public object Value { get; set; }

    public double[][] AxisValue { get; set; }

    public string Unit => Characteristic.Unit;

    public string[] UnitAxis => getAxisDescs(Characteristic).Select(x => x.Unit).ToArray();

    #endregion
    #region methods

    public object toSingleValue(int x, int y, int axis, bool raw = false)
    {
        double value;
        A2LCOMPU_METHOD compuMethod;
        if (y < 0)
        {
            value = AxisValue[axis][x];
            compuMethod = getAxisDescs(Characteristic)[axis].RefCompuMethod;
        }
        else
        {
            value = Value switch
            {
                double d => d,
                double[] a => a[x],
                double[,] m => m[x, y],
                _ => throw new NotSupportedException(CharType.ToString()),
            };
            compuMethod = Characteristic.RefCompuMethod;
        }
        return raw ? compuMethod.toStringValue(value) : value;
    }

    /// <summary>
    /// Reads the value of layoutRef from dataFile. A value that can't be read (no segment holds
    /// it, unsupported layout) is NaN (its first element for blocks, an empty text for ASCII).
    /// </summary>
    public static ICharValue createValue(IDataFile dataFile, A2LRECORD_LAYOUT_REF layoutRef)
    {
        CharacteristicValue value = (layoutRef is A2LCHARACTERISTIC characteristic ? characteristic.CharType : CHAR_TYPE.VAL_BLK) switch
        {
            CHAR_TYPE.VALUE => new SingleValue(layoutRef),
            CHAR_TYPE.ASCII => new ASCIIValue(layoutRef),
            CHAR_TYPE.VAL_BLK => new ValBlkValue(layoutRef),
            CHAR_TYPE.CURVE => new CurveValue(layoutRef),
            CHAR_TYPE.MAP => new MapValue(layoutRef),
            _ => new CuboidValue(layoutRef),
        };
        try
        {
            value.read(dataFile);
        }
        catch
        {
            int dims = getAxisDescs(layoutRef).Count;
            if (dims > 0)
            {
                var nan = Array.CreateInstance(typeof(double), Enumerable.Repeat(1, dims).ToArray());
                nan.SetValue(double.NaN, new int[dims]);
                value.Value = nan;
                value.AxisValue = Enumerable.Repeat(new double[0], dims).ToArray();
            }
            else
                value.Value = value.CharType switch
                {
                    CHAR_TYPE.VALUE => double.NaN,
                    CHAR_TYPE.ASCII => string.Empty,
                    _ => new[] { double.NaN },
                };
        }
        return value;
    }

    void read(IDataFile dataFile)
    {
        if (Characteristic is A2LAXIS_PTS axisPts)
        {
            Value = readAxisPts(dataFile, axisPts);
            return;
        }

        var characteristic = (A2LCHARACTERISTIC)Characteristic;
        var layout = characteristic.RefRecordLayout;
        var axisDescs = getAxisDescs(characteristic);
        var data = readBytes(dataFile, characteristic.Address, characteristic.getSize());
        var byteOrder = characteristic.ByteOrder;
        var compuMethod = characteristic.RefCompuMethod;
        var fnc = layout.FncValues;
        int fncOffset = A2LRECORD_LAYOUT_REF.getOffsetToPosition(fnc.Position, layout, axisDescs, 0);
        int size = fnc.DataType.getSizeInByte();
        double fncValue(int i) => compuMethod.toPhysical(data.getSingleRawValue(fncOffset + i * size, fnc.DataType, byteOrder, characteristic.Bitmask));

        switch (characteristic.CharType)
        {
            case CHAR_TYPE.VALUE:
                Value = fncValue(0);
                return;
            case CHAR_TYPE.ASCII:
                Value = getEncoding(characteristic.Encoding).GetString(data, fncOffset, characteristic.getNumberOfElements() * size).Split('\0')[0];
                return;
            case CHAR_TYPE.VAL_BLK:
                Value = Enumerable.Range(0, characteristic.getNumberOfElements()).Select(fncValue).ToArray();
                return;
        }

        AxisValue = new double[axisDescs.Count][];
        for (int i = 0; i < axisDescs.Count; i++)
        {
            var axisDesc = axisDescs[i];
            AxisValue[i] = axisDesc.AxisType switch
            {
                AXIS_TYPE.STD_AXIS => readAxisPoints(data, layout, axisDescs, 0, i, byteOrder, axisDesc.Deposit, axisDesc.RefCompuMethod),
                AXIS_TYPE.FIX_AXIS => getFixAxis(axisDesc).Select(axisDesc.RefCompuMethod.toPhysical).ToArray(),
                AXIS_TYPE.COM_AXIS => readAxisPts(dataFile, axisDesc.RefAxisPtsRef),
                AXIS_TYPE.CURVE_AXIS => readCurve(dataFile, axisDesc.RefCurveAxisRef),
                _ => throw new NotSupportedException(axisDesc.AxisType.ToString()),
            };
        }

        // The values are stored densely for the actual numbers of axis points. COLUMN_DIR holds
        // the values along X at one Y point together (X fastest), ROW_DIR the values along Y.
        var counts = AxisValue.Select(x => x.Length).ToArray();
        var order = Enumerable.Range(0, counts.Length).ToArray();
        switch (fnc.IndexMode)
        {
            case INDEX_MODE.ROW_DIR when counts.Length > 1:
                order[0] = 1;
                order[1] = 0;
                break;
            case INDEX_MODE.ALTERNATE_CURVES:
            case INDEX_MODE.ALTERNATE_WITH_X:
            case INDEX_MODE.ALTERNATE_WITH_Y:
                throw new NotSupportedException(fnc.IndexMode.ToString());
        }
        var values = Array.CreateInstance(typeof(double), counts);
        var idx = new int[counts.Length];
        for (int i = 0; i < values.Length; i++)
        {
            values.SetValue(fncValue(i), idx);
            for (int k = 0; k < order.Length && ++idx[order[k]] == counts[order[k]]; k++)
                idx[order[k]] = 0;
        }
        Value = values;
    }

    static double[] readCurve(IDataFile dataFile, A2LCHARACTERISTIC curve)
    {
        CharacteristicValue value = new CurveValue(curve);
        value.read(dataFile);
        return (double[])value.Value;
    }

    static double[] readAxisPts(IDataFile dataFile, A2LAXIS_PTS axisPts)
        => readAxisPoints(readBytes(dataFile, axisPts.Address, axisPts.getSize()), axisPts.RefRecordLayout, null, axisPts.MaxAxisPoints,
            0, axisPts.ByteOrder, axisPts.Deposit, axisPts.RefCompuMethod);

    /// <summary>
    /// The physical points of axis axisIdx in a record: their number from NO_AXIS_PTS (else the
    /// fixed number), the points from AXIS_PTS.
    /// </summary>
    static double[] readAxisPoints(byte[] data, A2LRECORD_LAYOUT layout, IList<A2LAXIS_DESCR> axisDescs, int maxAxisPts, int axisIdx,
        BYTEORDER_TYPE byteOrder, DEPOSIT_TYPE deposit, A2LCOMPU_METHOD compuMethod)
    {
        var noAxisPts = layout.NoAxisPts[axisIdx];
        int count = noAxisPts != null
            ? (int)data.getSingleRawValue(A2LRECORD_LAYOUT_REF.getOffsetToPosition(noAxisPts.Position, layout, axisDescs, maxAxisPts), noAxisPts.DataType, byteOrder, ulong.MaxValue)
            : getFixedAxisPoints(layout, axisIdx, axisDescs?[axisIdx].MaxAxisPoints ?? maxAxisPts);
        var pts = layout.AxisPts[axisIdx];
        int offset = A2LRECORD_LAYOUT_REF.getOffsetToPosition(pts.Position, layout, axisDescs, maxAxisPts);
        int size = pts.DataType.getSizeInByte();
        var raw = new double[count];
        for (int i = 0; i < count; i++)
            raw[i] = data.getSingleRawValue(offset + i * size, pts.DataType, byteOrder, ulong.MaxValue)
                + (deposit == DEPOSIT_TYPE.DIFFERENCE && i > 0 ? raw[i - 1] : 0);
        if (pts.IndexOrder == INDEX_ORDER.INDEX_DECR)
            Array.Reverse(raw);
        return raw.Select(compuMethod.toPhysical).ToArray();
    }

    /// <summary>
    /// The fixed number of points of an axis of a characteristic, -1 if it is variable (the
    /// record layout holds NO_AXIS_PTS, or a RES_AXIS / CURVE_AXIS).
    /// </summary>
    internal static int getFixedAxisPoints(A2LCHARACTERISTIC characteristic, int axisIdx)
    {
        var axisDesc = getAxisDescs(characteristic)[axisIdx];
        switch (axisDesc.AxisType)
        {
            case AXIS_TYPE.STD_AXIS:
                return getFixedAxisPoints(characteristic.RefRecordLayout, axisIdx, axisDesc.MaxAxisPoints);
            case AXIS_TYPE.FIX_AXIS:
                return getFixAxis(axisDesc).Length;
            case AXIS_TYPE.COM_AXIS:
                var axisPts = axisDesc.RefAxisPtsRef;
                return getFixedAxisPoints(axisPts.RefRecordLayout, 0, axisPts.MaxAxisPoints);
            default:
                return -1;
        }
    }

    static int getFixedAxisPoints(A2LRECORD_LAYOUT layout, int axisIdx, int maxAxisPts)
        => layout.NoAxisPts[axisIdx] != null ? -1 : layout.FixNoAxisPts[axisIdx] >= 0 ? layout.FixNoAxisPts[axisIdx] : maxAxisPts;

    /// <summary>
    /// The raw points of a FIX_AXIS: FIX_AXIS_PAR (offset + i * 2^shift), FIX_AXIS_PAR_DIST
    /// (offset + i * distance) or FIX_AXIS_PAR_LIST.
    /// </summary>
    static double[] getFixAxis(A2LAXIS_DESCR axisDesc)
    {
        if (axisDesc.FixAxisPar is { } par)
            return Enumerable.Range(0, par.Numberapo).Select(i => par.Offset + i * Math.Pow(2, par.Shift)).ToArray();
        if (axisDesc.FixAxisParDist is { } dist)
            return Enumerable.Range(0, dist.Numberapo).Select(i => dist.Offset + i * dist.Distance).ToArray();
        return axisDesc.getNode<A2LFIX_AXIS_PAR_LIST>(false).AxisPtsValues.ToArray();
    }

    static List<A2LAXIS_DESCR> getAxisDescs(A2LRECORD_LAYOUT_REF layoutRef)
        => layoutRef is A2LCHARACTERISTIC characteristic ? characteristic.getNodeList<A2LAXIS_DESCR>(false) : new();

    static byte[] readBytes(IDataFile dataFile, uint address, int len)
        => (dataFile.findMemSeg(address, len) ?? throw new ArgumentOutOfRangeException(nameof(address))).getDataBytes(address, (uint)len);

    static Encoding getEncoding(EncodingType encoding) => encoding switch
    {
        EncodingType.UTF8 => Encoding.UTF8,
        EncodingType.UTF16 => Encoding.Unicode,
        EncodingType.UTF32 => Encoding.UTF32,
        _ => Encoding.ASCII,
    };

    #endregion
}

public sealed class SingleValue : CharacteristicValue
{
    public SingleValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}

public sealed class ASCIIValue : CharacteristicValue
{
    public ASCIIValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}

public sealed class ValBlkValue : CharacteristicValue
{
    public ValBlkValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}

public sealed class CurveValue : CharacteristicValue
{
    public CurveValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}

public sealed class MapValue : CharacteristicValue
{
    public MapValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}

/// <summary>
/// A CUBOID (also CUBE_4 and CUBE_5 when read from a data file).
/// </summary>
public sealed class CuboidValue : CharacteristicValue
{
    public CuboidValue(A2LRECORD_LAYOUT_REF characteristic) : base(characteristic) { }
}
