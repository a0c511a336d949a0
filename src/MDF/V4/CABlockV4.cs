using System;
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V4;

/// <summary>
/// CA block containing channel array information. - <see cref="CAType">CAType</see>.
/// </summary>
public sealed class CABLOCKV4 : BLOCKBASEV4
{
    #region Private variables

    private CAType type;
    private CATemplate templateType;
    private ushort nDim;
    private CAFlags flags;
    private uint byteOffsetBase;
    private uint invalBitPosBase;
    private ulong dimSize;
    /// <summary>
    /// Stays null after reading, since the constructor never fills axis values or cycle counts.
    /// </summary>
    private double[]? axisValue = null;
    private ulong[]? cycleCount = null;

    #endregion

    #region Constructors

    internal CABLOCKV4(BinaryReader br)
    {
        // Reads the common block header first so the stream sits at the start of the data section;
        // the fields below must be read in exactly this order and width.
        readData(br, out _);

        // Type and template are single bytes, dimension count two bytes, flags, both bases four
        // bytes each, and the dimension size eight bytes, twenty bytes in all.
        type = (CAType)br.ReadByte();
        templateType = (CATemplate)br.ReadByte();
        nDim = br.ReadUInt16();
        flags = (CAFlags)br.ReadUInt32();
        byteOffsetBase = br.ReadUInt32();
        invalBitPosBase = br.ReadUInt32();
        dimSize = br.ReadUInt64();
    }

    #endregion

    #region Properties

    /// <summary>
    /// CA block type.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public CAType Type { get => type; set => type = value; }

    /// <summary>
    /// Template type.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public CATemplate TemplateType { get => templateType; set => templateType = value; }

    /// <summary>
    /// Number of dimensions.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public ushort NDim { get => nDim; set => nDim = value; }

    /// <summary>
    /// CA flags.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public CAFlags Flags { get => flags; set => flags = value; }

    /// <summary>
    /// Base value for dynamic record offset calculation.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public uint ByteOffsetBase { get => byteOffsetBase; set => byteOffsetBase = value; }

    /// <summary>
    /// Base value for invalidation bit offset calculation.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public uint InvalBitPosBase { get => invalBitPosBase; set => invalBitPosBase = value; }

    /// <summary>
    /// Maximum allowed dimension size.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public ulong DimSize { get => dimSize; set => dimSize = value; }

    /// <summary>
    /// Axis values for each dimension.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public double[]? AxisValue { get => axisValue; set => axisValue = value; }

    /// <summary>
    /// Cycle count for each dimension.
    /// </summary>
    [Category("Data")]
    [ReadOnly(true)]
    public ulong[]? CycleCount { get => cycleCount; set => cycleCount = value; }

    #endregion
}
