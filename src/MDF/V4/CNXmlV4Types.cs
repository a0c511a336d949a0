/*
 * Model classes for the XML held in MDF 4 comments, which XmlSerializer maps onto elements and
 * attributes. HDcomment, FHcomment, SIcomment and CNcomment each keep one static serializer for
 * their own type. Each parses through XmlBase.deserialize, which yields null on failure, and
 * writes through XmlBase.serialize. Shared content lives in CommentBase, which holds the TX text
 * and a common_properties tree, and for SI and CN comments also in the names list of BaseNames.
 * DefaultValue attributes let the serializer leave out members still at their default.
 */
namespace bravelia.MDF.V4
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Xml;
	using System.Xml.Serialization;

	using bravelia.ASAP2;
	using bravelia.ASAP2.Helpers;
	using bravelia.Helpers;

	public sealed class AddressType
	{
		/// <summary>
		/// The element text holds the address; byte_count is an attribute, left out when it is
		/// zero.
		/// </summary>
		[XmlText]
		public string Address;
		[XmlAttribute]
		[DefaultValue(0)]
		public int byte_count;
	}

	/// <summary>
	/// Shared shape of the name-like elements: text content plus a ci attribute. The four
	/// subclasses let the serializer tell the element names apart.
	/// </summary>
	public abstract class NamesBase
	{
		[XmlText]
		public string Text;
		[XmlAttribute]
		[DefaultValue(0)]
		public int ci;
	}

	public sealed class NamesType : NamesBase { }

	public sealed class DisplayType : NamesBase { }

	public sealed class VendorType : NamesBase { }

	public sealed class DescType : NamesBase { }

	public sealed class RasterType
	{
		[XmlText]
		public double value;
		[XmlAttribute]
		[DefaultValue(0d)]
		public double min;
		[XmlAttribute]
		[DefaultValue(0d)]
		public double max;
		[XmlAttribute]
		[DefaultValue(null)]
		public string unit;
		[XmlAttribute]
		[DefaultValue(null)]
		public string unit_ref;
	}

	public abstract class EBase
	{
		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public string desc;
	}

	/// <summary>
	/// A single property value; type defaults to "string" and ro to false, and neither is written
	/// while it has that value.
	/// </summary>
	public sealed class EType : EBase
	{
		[XmlText]
		public string Text;

		[XmlAttribute]
		[DefaultValue(0)]
		public int ci;
		[XmlAttribute]
		[DefaultValue("string")]
		public string type;
		[XmlAttribute]
		[DefaultValue(false)]
		public bool ro;
		[XmlAttribute]
		[DefaultValue(null)]
		public string unit;
		[XmlAttribute]
		[DefaultValue(null)]
		public string unit_ref;
	}

	/// <summary>
	/// A nested group of properties. SubNodes holds e and tree children inline, in document order,
	/// and can nest to any depth.
	/// </summary>
	public sealed class TreeType : EBase
	{
		[XmlElement("e", typeof(EType))]
		[XmlElement("tree", typeof(TreeType))]
		[DefaultValue(null)]
		public List<EBase> SubNodes;
	}

	public abstract class CommentBase : XmlBase
	{
		[XmlArray]
		[XmlArrayItem("e", typeof(EType))]
		[XmlArrayItem("tree", typeof(TreeType))]
		[DefaultValue(null)]
		public List<EBase> common_properties = null;

		/// <summary>
		/// The comment's plain text, read and written as a TX element.
		/// </summary>
		public string TX = string.Empty;
	}

	public sealed class HDcomment : CommentBase
	{
		[DefaultValue(null)]
		public string time_source;

		/// <summary>
		/// Building an XmlSerializer is costly, so one instance per type is kept and reused.
		/// </summary>
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(HDcomment));

		internal static HDcomment create(string s) => deserialize<HDcomment>(_serializer, s);

		protected internal override string serialize() => serialize(_serializer);
	}


	public sealed class FHcomment : CommentBase
	{
		public string tool_id = string.Empty;
		public string tool_vendor = string.Empty;
		public string tool_version = string.Empty;
		public string user_name = string.Empty;

		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(FHcomment));

		internal static FHcomment create(string s) => deserialize<FHcomment>(_serializer, s);

		protected internal override string serialize() => serialize(_serializer);
		
	}


	public abstract class BaseNames : CommentBase
	{
		/// <summary>
		/// The element name of each item selects the class it is read into.
		/// </summary>
		[XmlArray]
		[XmlArrayItem("name", typeof(NamesType))]
		[XmlArrayItem("display", typeof(DisplayType))]
		[XmlArrayItem("vendor", typeof(VendorType))]
		[XmlArrayItem("description", typeof(DescType))]
		[DefaultValue(null)]
		public List<NamesBase> names;
	}


	public sealed class SIcomment : BaseNames
	{
		[XmlElement("path", typeof(NamesType))]
		[DefaultValue(null)]
		public NamesBase path;
		[XmlElement("bus", typeof(NamesType))]
		[DefaultValue(null)]
		public NamesBase bus;
		[DefaultValue(null)]
		public string protocol;

		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(SIcomment));

		internal static SIcomment create(string s) => deserialize<SIcomment>(_serializer, s);

		protected internal override string serialize() => serialize(_serializer);
	}

	public sealed class CNcomment : BaseNames
	{
		[DefaultValue(null)]
		public RasterType raster;
		[DefaultValue(null)]
		public string linker_name;
		[DefaultValue(null)]
		public AddressType linker_address;
		/// <summary>
		/// Left out of the XML while it is NotSet.
		/// </summary>
		[DefaultValue(MONOTONY_TYPE.NotSet)]
		public MONOTONY_TYPE axis_monotony;

		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(CNcomment));

		internal static CNcomment create(string s) => deserialize<CNcomment>(_serializer, s);

		protected internal override string serialize() => serialize(_serializer);
	}
}
