using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base class of all named nodes placed at an ECU address (measurements, characteristics,
	/// axis points, blobs and instances).
	/// </summary>
	public abstract class A2LADDRESS : A2LNAMEDNODE, IA2LDescription
	{
		#region constructors

		protected A2LADDRESS(int startLine) : base(startLine) { }

		/// <summary>
		/// A node created from an INSTANCE: takes the instance's name, address and optional
		/// settings and keeps the instance as RefInstance.
		/// </summary>
		protected internal A2LADDRESS(A2LMODULE module, A2LINSTANCE instance) : base(instance.StartLine)
		{
			EndLine = instance.EndLine;
			RefInstance = instance;
			Name = instance.Name;
			mDisplayName = instance.mDisplayName;
			Description = instance.Description;
			Address = instance.Address;
			AddressExtension = instance.AddressExtension;
			SymbolLink = instance.SymbolLink;
			SymbolOffset = instance.SymbolOffset;
			ModelLink = instance.ModelLink;
			MaxRefreshUnit = instance.MaxRefreshUnit;
			MaxRefreshRate = instance.MaxRefreshRate;
			CalibAccess = instance.CalibAccess;
		}
		#endregion

		#region properties

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Description { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCHexType))]
		public uint Address { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(0)]
		public int AddressExtension { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA_LINK), DefaultValue(null)]
		public string SymbolLink { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA_LINK), DefaultValue(0)]
		public int SymbolOffset { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA_LINK), DefaultValue(null)]
		public string ModelLink { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(ScalingUnits.NotSet)]
		public ScalingUnits MaxRefreshUnit { get; set; } = ScalingUnits.NotSet;

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(0)]
		public int MaxRefreshRate { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(CALIBRATION_ACCESS.CALIBRATION)]
		public CALIBRATION_ACCESS CalibAccess { get; set; }

		/// <summary>
		/// The INSTANCE this node was created from, or null for a node read from the file.
		/// </summary>
		[XmlIgnore, Category("Navigation"), ReadOnly(true)]
		public A2LINSTANCE RefInstance { get; private set; }

		[XmlIgnore, Category("Navigation")]
		public override bool IsInstanced => RefInstance != null;
		#endregion

		#region methods

		/// <summary>
		/// Reads the name and the description; subclasses go on at startIndex + 2.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			Name = parameterList[startIndex];
			Description = parameterList[startIndex + 1].unescapeStr();
			return true;
		}

		/// <summary>
		/// The number of bytes the node occupies at Address.
		/// </summary>
		public abstract int getMemorySize();

		/// <summary>
		/// The symbol to look up in a linker map or debug info: SYMBOL_LINK with its offset when
		/// given, else the name with offset 0.
		/// </summary>
		public string getSymbol(out int offset)
		{
			if (!string.IsNullOrEmpty(SymbolLink))
			{
				offset = SymbolOffset;
				return SymbolLink;
			}
			offset = 0;
			return Name;
		}

		public virtual string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);

		/// <summary>
		/// Completes a node created from an instance: sets its type, takes the type definition's
		/// description when the instance has none and attaches the node to the module.
		/// </summary>
		protected void addFromInstance(A2LMODULE module, A2LType type, A2LTYPEDEF typedef)
		{
			Type = type;
			if (string.IsNullOrEmpty(Description))
				Description = typedef.Description;
			module.addChild(this, false);
		}
		#endregion
	}
}
