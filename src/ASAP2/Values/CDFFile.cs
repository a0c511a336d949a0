/*
 * Reads and writes calibration values as XML documents that follow the MSRSW structure and a
 * version 2.1 DTD. The save overloads turn characteristics of an A2L project into value objects
 * and pass them to the core save, which builds an object tree and serializes it through one shared
 * XmlSerializer. Opening runs the other way: each deserialized SWINSTANCE is matched by name
 * against the project's characteristic dictionary, and its nested values are flattened and
 * reshaped into arrays whose sizes come from the axis checks. Instances that cannot be used go
 * into SkippedValues with a reason, and good ones go into Values.
 */
namespace bravelia.ASAP2.Values;

using bravelia.ASAP2;
using bravelia.ASAP2.Values.CDF;
using bravelia.Helpers;
using bravelia.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Holds the values and skipped entries of one loaded document; the static save methods never
/// create an instance of it.
/// </summary>
public sealed class CDFFile : DataConservation
{
    #region internal

    internal const string V = "V";
    internal const string VG = "VG";
    internal const string VT = "VT";

    #endregion

    #region private

    /// <summary>
    /// The next three constants are passed to WriteDocType as the DOCTYPE root name, public
    /// identifier and system identifier.
    /// </summary>
    const string mDTDName = "MSRSW";
    const string mDTDPublicName = "-//ASAM//DTD CALIBRATION DATA FORMAT:V2.1:LAI:IAI:XML//EN";
    const string mDTD = "cdf_v2.1.0.sl.dtd";
    /// <summary>
    /// Category given to every SWCSCOLLECTION built from an A2L function.
    /// </summary>
    const string mStrFeature = "FEATURE";

    /// <summary>
    /// Created once and reused for both serialization and deserialization, because building an
    /// XmlSerializer for a type is costly.
    /// </summary>
    static readonly XmlSerializer mSerializer = new(typeof(MSRSW));
    static readonly ILog mLogger = LogManager.GetLogger(typeof(CDFFile));
    #endregion

    #region Save

    /// <summary>
    /// Exports every entry of the project's characteristic dictionary and all of the project's
    /// functions. Unlike the next overload, it passes the description on without calling
    /// buildDescription. It returns the core save's result.
    /// </summary>
    public static int save(string a2LSource, IDataFile dataFile, A2LMODULE module, string path, string? description, bool addParameterDesc)
    {
        var charDict = module.getParent<A2LPROJECT>().CharDict;
        var values = new List<ICharValue>(charDict.Count);
        foreach (var layoutRef in charDict.Values)
            values.Add(CharacteristicValue.createValue(dataFile, layoutRef));
        var functions = ((A2LPROJECT)module.Parent).FuncDict.Values.Cast<A2LFUNCTION>();
        return save(path, description, a2LSource, dataFile.SourceFilename, values, functions, addParameterDesc);
    }

    /// <summary>
    /// Exports only the given characteristics. Functions are exported only when exportFunctions is
    /// true; otherwise null is passed, which also stops feature references from being written.
    /// </summary>
    public static int save(string a2LSource, IDataFile dataFile, A2LMODULE module, string path, string? description, IEnumerable<A2LCHARACTERISTIC> characteristics, bool exportFunctions, bool addParameterDesc)
    {
        var values = new List<ICharValue>(characteristics.Count());
        foreach (var characteristic in characteristics)
            values.Add(CharacteristicValue.createValue(dataFile, characteristic));
        var functions = exportFunctions ? ((A2LPROJECT)module.Parent).FuncDict.Values.Cast<A2LFUNCTION>() : null;
        description = buildDescription(module, description);
        return save(path, description, a2LSource, dataFile.SourceFilename, values, functions, addParameterDesc);
    }

    /// <summary>
    /// Returns values.Count on success, even though entries that are not A2LCHARACTERISTIC or whose
    /// first element is NaN produce no instance. Any exception, including an I/O failure while
    /// writing, is caught and turned into -1.
    /// </summary>
    public static int save(string path, string? description, string a2LSource, string dataSource, IList<ICharValue> values, IEnumerable<A2LFUNCTION>? functions, bool addParameterDesc)
    {
        try
        {
            MSRSW msrsw = new("CDF", Extensions.AppName, Extensions.AppVersion?.ToString(), description);

            SWINSTANCESPEC spec = new();
            List<SWCSCOLLECTION>? swCsCollections = null;
            // A null functions argument leaves swCsCollections null, and it also disables
            // SWFEATUREREF further down.
            if (functions != null)
            {
                swCsCollections = new List<SWCSCOLLECTION>();
                foreach (var function in functions)
                    swCsCollections.Add(new(mStrFeature, function.Name));
            }

            List<SWINSTANCE> instances = new();
            SWINSTANCE? swInstance = null;

            // A `continue` inside the switch below jumps to the next value, so that characteristic
            // is left out of the document.
            foreach (ICharValue value in values)
            {
                A2LRECORD_LAYOUT_REF layoutRef = value.Characteristic;
                // Turns one number into its written form: for TAB_VERB conversions it becomes the
                // verbal table text, otherwise the double is kept as is.
                object toValue(double srcValue, CONVERSION_TYPE type)
                    => type switch
                    {
                        CONVERSION_TYPE.TAB_VERB => layoutRef.toStringValue(srcValue),
                        _ => srcValue,
                    };

                // Only characteristics become instances; other record-layout references in the
                // list are passed over without output.
                if (layoutRef is A2LCHARACTERISTIC characteristic)
                {
                    SWVALUECONT swValueCont = new();
                    if (!string.IsNullOrEmpty(value.Unit))
                        swValueCont.UNITDISPLAYNAME = value.Unit;

                    swInstance = new(name: layoutRef.Name, category: value.CharType.ToString(), swValueCont);
                    if (addParameterDesc && !string.IsNullOrEmpty(layoutRef.Description))
                        swInstance.LONGNAME = layoutRef.Description;
                    if (functions != null)
                    {
                        A2LFUNCTION? function = layoutRef.getDefCharacteristicFunction();
                        if (function != null)
                            swInstance.SWFEATUREREF = function.Name;
                    }

                    // The axis descriptions are gathered before the switch so that the axis
                    // containers can be built after the values, in the same order.
                    List<A2LAXIS_DESCR> axisDescs = characteristic.getNodeList<A2LAXIS_DESCR>(false);

                    switch (value.CharType)
                    {
                        case CHAR_TYPE.VALUE:
                            // A NaN scalar counts as having no value, and it is skipped rather
                            // than written.
                            if (value.Value is double && double.IsNaN((double)value.Value))
                                continue;

                            if (layoutRef.RefCompuMethod!.ConversionType == CONVERSION_TYPE.TAB_VERB)
                                swValueCont.Vs = [layoutRef.toStringValue((double)value.Value)];
                            else
                                swValueCont.Vs = [value.Value];
                            break;
                        case CHAR_TYPE.ASCII:
                            // An ASCII value stores the declared element count as its array size
                            // and the text as one cleaned string.
                            swValueCont.SWARRAYSIZE = [characteristic.getNumberOfElements()];
                            swValueCont.Vs = [toXMLString((string)value.Value)];
                            break;
                        case CHAR_TYPE.VAL_BLK:
                            // For arrays, only the first element is checked for NaN, and that
                            // decides whether the whole block is skipped.
                            if (value.Value is double[] && double.IsNaN(((double[])value.Value)[0]))
                                continue;

                            {
                                // The count comes from the characteristic and not from the array
                                // length, so a source array shorter than the count throws, and the
                                // outer catch then returns -1.
                                int count = characteristic.getNumberOfElements();
                                swValueCont.SWARRAYSIZE = new int[] { count };
                                object[] o1 = new object[count];
                                for (int i = 0; i < count; i++)
                                {
                                    double srcValue = ((double[])value.Value)[i];
                                    o1[i] = toValue(srcValue, layoutRef.RefCompuMethod.ConversionType);
                                }
                                swValueCont.Vs = o1;
                            }
                            break;
                        case CHAR_TYPE.CURVE:
                            if (value.Value is double[] && double.IsNaN(((double[])value.Value)[0]))
                                continue;

                            {
                                var srcValue = (double[])value.Value;
                                var o1 = new object[srcValue.Length];
                                for (int i = 0; i < srcValue.Length; i++)
                                {
                                    var svalue = srcValue[i];
                                    o1[i] = toValue(svalue, layoutRef.RefCompuMethod.ConversionType);
                                }
                                swValueCont.Vs = o1;
                            }
                            break;
                        // Maps are written column by column. Each VG holds the GetLength(0) values
                        // for one j and is labelled with the j-th value of axis 1. A 3×2 map
                        // becomes 2 groups of 3 values each.
                        case CHAR_TYPE.MAP:
                            if (value.Value is double[,] && double.IsNaN(((double[,])value.Value)[0, 0]))
                                continue;

                            {
                                double[,] srcValue = (double[,])value.Value;
                                List<VG> o1 = new();
                                for (int j = 0; j < srcValue.GetLength(1); j++)
                                {
                                    object[] o2 = new object[srcValue.GetLength(0)];
                                    for (int i = 0; i < o2.Length; i++)
                                    {
                                        var svalue = srcValue[i, j];
                                        o2[i] = toValue(svalue, layoutRef.RefCompuMethod.ConversionType);
                                    }
                                    o1.Add(new VG(value.AxisValue![1][j].ToString(), o2));
                                }
                                swValueCont.Vs = o1.ToArray();
                            }
                            break;
                        // Cuboids nest one more level. Each outer VG is labelled with the index k
                        // and holds the per-j groups of the map layout. A 2×2×3 cuboid gives 3
                        // outer groups, each with 2 inner groups of 2 values.
                        case CHAR_TYPE.CUBOID:
                            if (value.Value is double[,,] && double.IsNaN(((double[,,])value.Value)[0, 0, 0]))
                                continue;

                            {
                                double[,,] srcValue = (double[,,])value.Value;
                                List<VG> o1 = new();
                                for (int k = 0; k < srcValue.GetLength(2); k++)
                                {
                                    List<VG> o2 = new();
                                    for (int j = 0; j < srcValue.GetLength(1); j++)
                                    {
                                        object[] o3 = new object[srcValue.GetLength(0)];
                                        for (int i = 0; i < o3.Length; i++)
                                        {
                                            var svalue = srcValue[i, j, k];
                                            o3[i] = toValue(svalue, layoutRef.RefCompuMethod.ConversionType);
                                        }
                                        o2.Add(new VG(value.AxisValue![1][j].ToString(), o3));
                                    }
                                    o1.Add(new VG(k.ToString(), o2.ToArray()));
                                }
                                swValueCont.Vs = o1.ToArray();
                            }
                            break;
                    }

                    if (axisDescs.Count > 0)
                    {
                        // Axis containers are matched to value.AxisValue by position, so axis i of
                        // the description list must be axis i of the value.
                        SWAXISCONT[] o1 = new SWAXISCONT[axisDescs.Count];
                        for (int i = 0; i < axisDescs.Count; i++)
                        {
                            A2LAXIS_DESCR axisDesc = axisDescs[i];
                            o1[i] = new()
                            {
                                CATEGORY = axisDesc.AxisType.ToString()
                            };
                            SWAXISCONT swAxisCont = o1[i];
                            A2LCOMPU_METHOD compuMethod = axisDesc.RefCompuMethod;
                            var srcValue = value.AxisValue![i];
                            object[] o2 = new object[srcValue.Length];
                            for (int j = 0; j < srcValue.Length; j++)
                                o2[j] = compuMethod.ConversionType == CONVERSION_TYPE.TAB_VERB ? value.toSingleValue(j, -1, i, raw: true) : srcValue[j];

                            if (!string.IsNullOrEmpty(value.UnitAxis![0]))
                                swAxisCont.UNITDISPLAYNAME = value.UnitAxis[i];
                            swAxisCont.Vs = o2;
                        }
                        swInstance.SWAXISCONTS = o1.ToArray();
                    }
                    instances.Add(swInstance);
                }
            }

            // The tree origin records the A2L source and the data file the values came from.
            SWINSTANCETREEORIGIN treeOrigin = new(a2LSource, dataSource);
            // All instances go under a single tree, which sits in a single SWSYSTEM.
            SWINSTANCETREE rootTree = new(shortname: "sepp", "NO_VCD", treeOrigin, swCsCollections, instances);
            spec.SWINSTANCETREEs = new() { rootTree };
            SWSYSTEM system = new(spec);
            msrsw.SWSYSTEMS = new() { system };

            using XmlTextWriter xtw = new(path, Encoding.UTF8);
            // The output is indented with one tab per level.
            xtw.Formatting = Formatting.Indented;
            xtw.IndentChar = '\t';
            xtw.Indentation = 1;

            XmlSerializerNamespaces ns = new();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root.
            ns.Add("", "");

            xtw.WriteStartDocument();
            // The DOCTYPE has to be written before serialization starts, because the serializer
            // writes the root element right away.
            xtw.WriteDocType(mDTDName, mDTDPublicName, mDTD, null);

            mSerializer.Serialize(xtw, msrsw, ns);

            // The count is returned only after Serialize has finished; the writer is disposed when
            // the try block ends.
            return values.Count;
        }
        catch
        {
            return -1;
        }
    }

    #endregion

    #region Open

    /// <summary>
    /// Opens the file read-only and lets others read it too; the stream is closed once parsing
    /// returns.
    /// </summary>
    public static new DataConservation? open(string path, A2LMODULE module)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return open(file, module);
    }

    /// <summary>
    /// Returns null only when deserialization yields no root object. An exception outside the
    /// per-instance handling is logged, and the partly filled object is still returned.
    /// </summary>
    public static new DataConservation? open(Stream stream, A2LMODULE module)
    {
        CDFFile dataFile = new();

        try
        {
            MSRSW? msrsw = deserialize(stream);
            if (msrsw is null)
                return null;
            var instances = msrsw.getInstances();
            var charDict = module.getParent<A2LPROJECT>().CharDict;
            ICharValue value = null!;

            // Instances are walked from last to first, and each one either adds one entry to
            // Values or adds a reason to SkippedValues.
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                SWINSTANCE instance = instances[i];
                // A missing value container or an empty value list is a format problem, which is
                // reported before the name lookup.
                if (instance.SWVALUECONT == null || instance.SWVALUECONT.Vs?.Length == 0)
                {
                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.Format));
                    continue;
                }

                if (!charDict.TryGetValue(instance.SHORTNAME, out A2LRECORD_LAYOUT_REF? layoutRef))
                {
                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.NotFound));
                    continue;
                }

                // Gives the axis descriptions and flags that checkAxis and getAxisValues use
                // later.
                getAxisDescription(layoutRef, out A2LAXIS_DESCR?[] axisDescs, out bool[] axisFlags);

                // Any exception for one instance, such as a failed cast, a missing referenced
                // instance or too few values, is logged as Format and parsing goes on with the
                // next instance.
                try // catch probably invalid formats
                {
                    // When there are no axis descriptions this stays null, and the curve, map and
                    // cuboid cases then throw when they index it, which ends in the Format catch.
                    var axisActualSizes = axisDescs == null ? null : new int[axisDescs.Length];
                    A2LCOMPU_VTAB? vTab = layoutRef.RefCompuMethod!.RefCompuTab as A2LCOMPU_VTAB;
                    A2LCOMPU_VTAB_RANGE? rTab = layoutRef.RefCompuMethod.RefCompuTab as A2LCOMPU_VTAB_RANGE;
                    int axisIndex = 0;
                    // References that are not characteristics, such as axis point definitions, are
                    // read as value blocks.
                    switch (layoutRef is A2LCHARACTERISTIC characteristic ? characteristic.CharType : CHAR_TYPE.VAL_BLK)
                    {
                        case CHAR_TYPE.VALUE:
                            {
                                value = new SingleValue(layoutRef)
                                {
                                    Value = parseValue(instance.SWVALUECONT.Vs![0], vTab, rTab)
                                };
                            }
                            break;
                        case CHAR_TYPE.ASCII:
                            {
                                value = new ASCIIValue(layoutRef)
                                {
                                    Value = (string)instance.SWVALUECONT.Vs![0]
                                };
                            }
                            break;
                        case CHAR_TYPE.VAL_BLK:
                            {
                                value = new ValBlkValue(layoutRef);
                                var values = new List<double>();
                                getBlockValues(instance.SWVALUECONT.Vs!, vTab, rTab, values);
                                // The block is capped at the declared element count, or at
                                // MaxAxisPoints for axis points. The cap is doubled when the
                                // record layout has NoRescaleX. For example, a cap of 8 with 10
                                // values read keeps the first 8, and 5 values read keeps all 5.
                                int maxValues = layoutRef is A2LAXIS_PTS axisPts ? axisPts.MaxAxisPoints : ((A2LCHARACTERISTIC)layoutRef).getNumberOfElements();
                                if (layoutRef.RefRecordLayout?.NoRescaleX != null)
                                    maxValues *= 2;
                                setBlockValues(values, value, maxValues);
                            }
                            break;
                        case CHAR_TYPE.CURVE:
                            {
                                // checkAxis returns the usable size of axis 0 for the given value
                                // count, and 0 means the curve is rejected. The size is stored in
                                // axisActualSizes for the length check in getAxisValues.
                                if ((axisActualSizes![axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, instance.SWVALUECONT.Vs!.Length)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.XAxisInvalid));
                                    continue;
                                }

                                value = new CurveValue(layoutRef);
                                var values = new List<double>();
                                getBlockValues(instance.SWVALUECONT.Vs!, vTab, rTab, values);
                                setBlockValues(values, value, values.Count);
                                value.Value = values.ToArray();
                            }
                            break;
                        case CHAR_TYPE.MAP:
                            {
                                // This mirrors the save layout. The X size is the length of the
                                // first group, and the Y size is the number of groups.
                                if ((axisActualSizes![axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, (instance.SWVALUECONT.Vs![0] as VG)?.Vs!.Length ?? 0)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.XAxisInvalid));
                                    continue;
                                }

                                axisIndex++;

                                if ((axisActualSizes[axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, instance.SWVALUECONT.Vs?.Length ?? 0)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.YAxisInvalid));
                                    continue;
                                }

                                value = new MapValue(layoutRef);
                                var values = new List<double>();
                                getBlockValues(instance.SWVALUECONT.Vs!, vTab, rTab, values);
                                setBlockValues(values, value, axisActualSizes);
                            }
                            break;
                        case CHAR_TYPE.CUBOID:
                            {
                                // Sizes are read from the innermost level outwards: X from the
                                // first group of the first group, Y from the first outer group,
                                // and Z from the number of outer groups.
                                if ((axisActualSizes![axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, ((instance.SWVALUECONT.Vs![0] as VG)!.Vs![0] as VG)!.Vs?.Length ?? 0)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.XAxisInvalid));
                                    continue;
                                }

                                axisIndex++;

                                if ((axisActualSizes[axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, (instance.SWVALUECONT.Vs![0] as VG)?.Vs!.Length ?? 0)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.YAxisInvalid));
                                    continue;
                                }

                                axisIndex++;

                                if ((axisActualSizes[axisIndex] = checkAxis(axisDescs, axisFlags, axisIndex, instance.SWVALUECONT.Vs?.Length ?? 0)) == 0)
                                {
                                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.ZAxisInvalid));
                                    continue;
                                }

                                value = new CuboidValue(layoutRef);

                                var values = new List<double>();
                                getBlockValues(instance.SWVALUECONT.Vs!, vTab, rTab, values);
                                // With three axis sizes, setBlockValues fills a three-dimensional
                                // array in the same order that getBlockValues flattened it.
                                setBlockValues(values, value, axisActualSizes);
                            }
                            break;
                        default:
                            dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.NotSupported));
                            continue;
                    }

                    int axisCheckRes;
                    // getAxisValues returns -1 when every axis is valid. Otherwise it returns the
                    // index of the failing axis, which offsets the XAxisInvalid error code.
                    if (-1 != (axisCheckRes = getAxisValues(instances, axisDescs, axisActualSizes, instance.SWAXISCONTS, value)))
                    {
                        dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.XAxisInvalid + axisCheckRes));
                        continue;
                    }

                    dataFile.Values.Add(value);
                }
                catch
                {
                    dataFile.SkippedValues.Add(new(instance.SHORTNAME, ErrorType.Format));
                }
            }
        }
        catch (Exception ex)
        {
            mLogger.Fatal(ex);
        }
        return dataFile;
    }

    /// <summary>
    /// Flattens nested VG groups depth-first into dstValues and parses each leaf. For example,
    /// groups [1,2] and [3,4] give 1,2,3,4. A null array adds nothing.
    /// </summary>
    static void getBlockValues(object[] vs, A2LCOMPU_VTAB? vTab, A2LCOMPU_VTAB_RANGE? rTab, IList<double> dstValues)
    {
        if (vs == null)
            return;

        for (int i = 0; i < vs.Length; i++)
        {
            object value = vs[i];
            if (value is VG vg)
                getBlockValues(vg.Vs!, vTab, rTab, dstValues);
            else
                dstValues.Add(parseValue(value, vTab, rTab));
        }
    }

    /// <summary>
    /// Stores at most maxValues elements and drops the rest. A shorter list is stored unchanged.
    /// </summary>
    static void setBlockValues(IList<double> values, ICharValue value, int maxValues)
        => value.Value = maxValues < values.Count ? values.Take(maxValues).ToArray() : values.ToArray();

    /// <summary>
    /// Rebuilds a 2- to 5-dimensional array with the first dimension varying fastest. With sizes
    /// [3,2], the values a..f go to [0,0]=a, [1,0]=b, [2,0]=c, [0,1]=d, and so on. Other counts,
    /// null among them, leave value.Value unchanged. Too few values throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    static void setBlockValues(IList<double> values, ICharValue value, IList<int>? axisSizes)
    {
        int i = 0;
        switch (axisSizes?.Count)
        {
            case 2:
                {
                    var mat = new double[axisSizes[0], axisSizes[1]];
                    for (int j = 0; j < axisSizes[1]; j++)
                        for (int k = 0; k < axisSizes[0]; k++)
                            mat[k, j] = values[i++];
                    value.Value = mat;
                }
                break;
            case 3:
                {
                    var mat = new double[axisSizes[0], axisSizes[1], axisSizes[2]];
                    for (int l = 0; l < axisSizes[2]; l++)
                        for (int j = 0; j < axisSizes[1]; j++)
                            for (int k = 0; k < axisSizes[0]; k++)
                                mat[k, j, l] = values[i++];
                    value.Value = mat;
                }
                break;
            case 4:
                {
                    var mat = new double[axisSizes[0], axisSizes[1], axisSizes[2], axisSizes[3]];
                    for (int m = 0; m < axisSizes[3]; m++)
                        for (int l = 0; l < axisSizes[2]; l++)
                            for (int j = 0; j < axisSizes[1]; j++)
                                for (int k = 0; k < axisSizes[0]; k++)
                                    mat[k, j, l, m] = values[i++];
                    value.Value = mat;
                }
                break;
            case 5:
                {
                    var mat = new double[axisSizes[0], axisSizes[1], axisSizes[2], axisSizes[3], axisSizes[4]];
                    for (int n = 0; n < axisSizes[4]; n++)
                        for (int m = 0; m < axisSizes[3]; m++)
                            for (int l = 0; l < axisSizes[2]; l++)
                                for (int j = 0; j < axisSizes[1]; j++)
                                    for (int k = 0; k < axisSizes[0]; k++)
                                        mat[k, j, l, m, n] = values[i++];
                    value.Value = mat;
                }
                break;
        }
    }

    /// <summary>
    /// Fills value.AxisValue one axis at a time and pairs axisConts[i] with axisDescs[i] by
    /// position. A null description array means there are no axes, which counts as success.
    /// </summary>
    static int getAxisValues(IEnumerable<SWINSTANCE> instances, A2LAXIS_DESCR?[]? axisDescs, int[]? axisSizes, SWAXISCONT[] axisConts, ICharValue value)
    {
        if (axisDescs == null)
            return -1;
        value.AxisValue = new double[axisDescs.Length][];
        for (int i = 0; i < axisDescs.Length; i++)
        {
            SWAXISCONT axisCont = axisConts[i];
            A2LAXIS_DESCR axisDesc = axisDescs[i]!;
            A2LCOMPU_VTAB? vTab = axisDesc.RefCompuMethod!.RefCompuTab as A2LCOMPU_VTAB;
            A2LCOMPU_VTAB_RANGE? rTab = axisDesc.RefCompuMethod.RefCompuTab as A2LCOMPU_VTAB_RANGE;
            // An axis container without inline values must get its points from another instance
            // named by SWINSTANCEREF. First throws when that name is absent.
            if (axisCont.Vs == null)
            {
                switch (axisDesc.AxisType)
                {
                    case AXIS_TYPE.COM_AXIS:
                    case AXIS_TYPE.RES_AXIS:
                        {
                            var instance = instances.First(x => x.SHORTNAME == axisCont.SWINSTANCEREF);
                            var values = new List<double>();
                            // Shared and rescale axes take the referenced instance's value
                            // container.
                            getBlockValues(instance.SWVALUECONT!.Vs!, vTab, rTab, values);
                            value.AxisValue[i] = values.ToArray();
                        }
                        break;
                    case AXIS_TYPE.CURVE_AXIS:
                        {
                            var instance = instances.First(x => x.SHORTNAME == axisCont.SWINSTANCEREF);
                            var values = new List<double>();
                            // Curve axes take the first axis container of the referenced curve
                            // instance.
                            getBlockValues(instance.SWAXISCONTS![0].Vs!, vTab, rTab, values);
                            value.AxisValue[i] = values.ToArray();
                        }
                        break;
                    // A standard axis has to carry inline values, so an empty one fails at this
                    // index. Other axis types without values leave AxisValue[i] null.
                    case AXIS_TYPE.STD_AXIS: return i;
                }
            }
            else
            {
                // Inline axis values must match the size found for the data exactly. For example,
                // 5 points against a data width of 4 fails at this index.
                if (axisCont.Vs.Length != axisSizes![i])
                    return i;
                var values = new List<double>();
                getBlockValues(axisCont.Vs, vTab, rTab, values);
                value.AxisValue[i] = values.ToArray();
            }
        }
        return -1;
    }

    /// <summary>
    /// Strings are turned into raw numbers through the verbal table or the range table when one is
    /// present. Anything else must be a boxed double. On failure, "true" and "false" become 1 and 0
    /// and everything else becomes NaN, which a later save treats as no value.
    /// </summary>
    static double parseValue(object source, A2LCOMPU_VTAB? vTab, A2LCOMPU_VTAB_RANGE? rTab)
    {
        string? xml_value = source as string;
        try
        {
            return vTab != null && xml_value != null ? vTab.toRaw(xml_value) : rTab != null && xml_value != null ? rTab.toRaw(xml_value) : (double)source;
        }
        catch
        {
            return xml_value == "true" ? 1 : xml_value == "false" ? 0 : double.NaN;
        }
    }

    /// <summary>
    /// Replaces each control character with '?'. For example, "ab\tc" becomes "ab?c".
    /// </summary>
    static object toXMLString(string text)
    {
        StringBuilder sb = new();
        for (int i = 0; i < text.Length; ++i)
        {
            char c = text[i];
            sb.Append(char.IsControl(c) ? '?' : c);
        }
        return sb.ToString();
    }

    static MSRSW? deserialize(Stream stream)
    {
        // The DOCTYPE written on save is ignored when reading, so the DTD file does not have to be
        // present.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore
        };
        using XmlReader reader = XmlReader.Create(stream, settings);
        return (MSRSW?)mSerializer.Deserialize(reader);
    }

    #endregion
}
