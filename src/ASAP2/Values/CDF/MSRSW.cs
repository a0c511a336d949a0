namespace bravelia.ASAP2.Values.CDF;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

// The elements of the MSRSW DTD of CDF 2.1 (cdf_v2.1.0.sl.dtd) that CDFFile reads and writes.
// Elements not listed here are ignored when a file is read.

/// <summary>
/// Root of a CDF file.
/// </summary>
[XmlRoot(nameof(MSRSW))]
public sealed class MSRSW
{
    const string mCategory = "CDF21";

    public MSRSW() { }

    /// <summary>
    /// The file is written by tool (in toolVersion); the description goes into the revision's
    /// modification.
    /// </summary>
    public MSRSW(string shortName, string tool, string toolVersion, string description)
    {
        SHORTNAME = shortName;
        CATEGORY = mCategory;
        var revision = new DOCREVISION { DATE = DateTime.Now.ToString("s"), TOOLVERSION = $"{tool} {toolVersion}".Trim() };
        if (!string.IsNullOrEmpty(description))
            revision.MODIFICATIONS = new() { new MODIFICATION { CHANGE = description } };
        ADMINDATA = new ADMINDATA { DOCREVISIONS = new() { revision } };
    }

    [XmlElement("SHORT-NAME")]
    public string SHORTNAME { get; set; }

    [XmlElement("CATEGORY")]
    public string CATEGORY { get; set; }

    [XmlElement("ADMIN-DATA")]
    public ADMINDATA ADMINDATA { get; set; }

    [XmlArray("SW-SYSTEMS"), XmlArrayItem("SW-SYSTEM")]
    public List<SWSYSTEM> SWSYSTEMS { get; set; }

    /// <summary>
    /// The instances of all instance trees of all systems, in document order.
    /// </summary>
    public List<SWINSTANCE> getInstances()
        => (SWSYSTEMS ?? new())
        .SelectMany(x => x.SWINSTANCESPEC?.SWINSTANCETREEs ?? new())
        .SelectMany(x => x.SWINSTANCEs ?? new())
        .ToList();
}

public sealed class ADMINDATA
{
    [XmlArray("DOC-REVISIONS"), XmlArrayItem("DOC-REVISION")]
    public List<DOCREVISION> DOCREVISIONS { get; set; }
}

public sealed class DOCREVISION
{
    [XmlElement("DATE")]
    public string DATE { get; set; }

    [XmlElement("TOOL-VERSION")]
    public string TOOLVERSION { get; set; }

    [XmlArray("MODIFICATIONS"), XmlArrayItem("MODIFICATION")]
    public List<MODIFICATION> MODIFICATIONS { get; set; }
}

public sealed class MODIFICATION
{
    [XmlElement("CHANGE")]
    public string CHANGE { get; set; }
}

public sealed class SWSYSTEM
{
    public SWSYSTEM() { }

    public SWSYSTEM(SWINSTANCESPEC spec) => SWINSTANCESPEC = spec;

    [XmlElement("SHORT-NAME")]
    public string SHORTNAME { get; set; }

    [XmlElement("SW-INSTANCE-SPEC")]
    public SWINSTANCESPEC SWINSTANCESPEC { get; set; }
}

public sealed class SWINSTANCESPEC
{
    [XmlElement("SW-INSTANCE-TREE")]
    public List<SWINSTANCETREE> SWINSTANCETREEs { get; set; }
}

public sealed class SWINSTANCETREE
{
    public SWINSTANCETREE() { }

    public SWINSTANCETREE(string shortname, string category, SWINSTANCETREEORIGIN origin, List<SWCSCOLLECTION> collections, List<SWINSTANCE> instances)
    {
        SHORTNAME = shortname;
        CATEGORY = category;
        SWINSTANCETREEORIGIN = origin;
        SWCSCOLLECTIONS = collections;
        SWINSTANCEs = instances;
    }

    [XmlElement("SHORT-NAME")]
    public string SHORTNAME { get; set; }

    [XmlElement("CATEGORY")]
    public string CATEGORY { get; set; }

    [XmlElement("SW-INSTANCE-TREE-ORIGIN")]
    public SWINSTANCETREEORIGIN SWINSTANCETREEORIGIN { get; set; }

    [XmlArray("SW-CS-COLLECTIONS"), XmlArrayItem("SW-CS-COLLECTION")]
    public List<SWCSCOLLECTION> SWCSCOLLECTIONS { get; set; }

    [XmlElement("SW-INSTANCE")]
    public List<SWINSTANCE> SWINSTANCEs { get; set; }
}

/// <summary>
/// The files the values come from: the A2L file and the data file.
/// </summary>
public sealed class SWINSTANCETREEORIGIN
{
    public SWINSTANCETREEORIGIN() { }

    public SWINSTANCETREEORIGIN(string symbolicFile, string dataFile)
    {
        SYMBOLICFILE = symbolicFile;
        DATAFILE = dataFile;
    }

    [XmlElement("SYMBOLIC-FILE")]
    public string SYMBOLICFILE { get; set; }

    [XmlElement("DATA-FILE")]
    public string DATAFILE { get; set; }
}

public sealed class SWCSCOLLECTION
{
    public SWCSCOLLECTION() { }

    public SWCSCOLLECTION(string category, string featureRef)
    {
        CATEGORY = category;
        SWFEATUREREF = featureRef;
    }

    [XmlElement("CATEGORY")]
    public string CATEGORY { get; set; }

    [XmlElement("SW-FEATURE-REF")]
    public string SWFEATUREREF { get; set; }
}

public sealed class SWINSTANCE
{
    public SWINSTANCE() { }

    public SWINSTANCE(string name, string category, SWVALUECONT valueCont)
    {
        SHORTNAME = name;
        CATEGORY = category;
        SWVALUECONT = valueCont;
    }

    [XmlElement("SHORT-NAME")]
    public string SHORTNAME { get; set; }

    [XmlElement("LONG-NAME")]
    public string LONGNAME { get; set; }

    [XmlElement("CATEGORY")]
    public string CATEGORY { get; set; }

    [XmlElement("SW-FEATURE-REF")]
    public string SWFEATUREREF { get; set; }

    [XmlElement("SW-VALUE-CONT")]
    public SWVALUECONT SWVALUECONT { get; set; }

    [XmlArray("SW-AXIS-CONTS"), XmlArrayItem("SW-AXIS-CONT")]
    public SWAXISCONT[] SWAXISCONTS { get; set; }
}

public sealed class SWVALUECONT
{
    [XmlElement("UNIT-DISPLAY-NAME")]
    public string UNITDISPLAYNAME { get; set; }

    [XmlArray("SW-ARRAYSIZE"), XmlArrayItem(CDFFile.V)]
    public int[] SWARRAYSIZE { get; set; }

    /// <summary>
    /// The physical values: V (number), VT (text) and VG (group).
    /// </summary>
    [XmlArray("SW-VALUES-PHYS")]
    [XmlArrayItem(CDFFile.V, typeof(double)), XmlArrayItem(CDFFile.VT, typeof(string)), XmlArrayItem(CDFFile.VG, typeof(VG))]
    public object[] Vs { get; set; }
}

public sealed class SWAXISCONT
{
    [XmlElement("CATEGORY")]
    public string CATEGORY { get; set; }

    [XmlElement("UNIT-DISPLAY-NAME")]
    public string UNITDISPLAYNAME { get; set; }

    /// <summary>
    /// The instance holding the points of a COM_AXIS, RES_AXIS or CURVE_AXIS without own values.
    /// </summary>
    [XmlElement("SW-INSTANCE-REF")]
    public string SWINSTANCEREF { get; set; }

    [XmlArray("SW-VALUES-PHYS")]
    [XmlArrayItem(CDFFile.V, typeof(double)), XmlArrayItem(CDFFile.VT, typeof(string)), XmlArrayItem(CDFFile.VG, typeof(VG))]
    public object[] Vs { get; set; }
}

/// <summary>
/// A labelled group of values (a row of a map, a layer of a cuboid).
/// </summary>
public sealed class VG
{
    public VG() { }

    public VG(string label, object[] vs)
    {
        LABEL = label;
        Vs = vs;
    }

    [XmlElement("LABEL")]
    public string LABEL { get; set; }

    [XmlElement(CDFFile.V, typeof(double)), XmlElement(CDFFile.VT, typeof(string)), XmlElement(CDFFile.VG, typeof(VG))]
    public object[] Vs { get; set; }
}
