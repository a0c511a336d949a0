using bravelia.Helpers;
using System;
using System.ComponentModel;
using System.Linq;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Property grid converter of a reference to a UNIT by name.
	/// </summary>
	public sealed class TCUnitRef : StringConverter { }

	/// <summary>
	/// Property grid converter of a reference to a MEASUREMENT by name.
	/// </summary>
	public sealed class TCMeasurementRef : StringConverter { }

	/// <summary>
	/// Property grid converter of a reference to a TYPEDEF_* by name.
	/// </summary>
	public sealed class TCTypedefRef : StringConverter { }

	/// <summary>
	/// Property grid converter of a reference to a COMPU_METHOD by name.
	/// </summary>
	public sealed class TCConversionRef : StringConverter { }

	/// <summary>
	/// Property grid converter of a reference to a TRANSFORMER by name.
	/// </summary>
	public sealed class TCTransformerRef : StringConverter { }

	/// <summary>
	/// Property grid converter of a format string ("%length.layout").
	/// </summary>
	public sealed class TCFormatRef : StringConverter { }

	/// <summary>
	/// Byte order without the NOT_SET value.
	/// </summary>
	public sealed class TCByteOrder : EnumConverter
	{
		public TCByteOrder() : base(typeof(BYTEORDER_TYPE)) { }

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			=> new StandardValuesCollection(base.GetStandardValues(context).Cast<BYTEORDER_TYPE>().Where(x => x != BYTEORDER_TYPE.NOT_SET).ToArray());
	}

	/// <summary>
	/// Byte order including NOT_SET (take the value from MOD_COMMON).
	/// </summary>
	public sealed class TCByteOrderWithNotSet : EnumConverter
	{
		public TCByteOrderWithNotSet() : base(typeof(BYTEORDER_TYPE)) { }
	}
}
