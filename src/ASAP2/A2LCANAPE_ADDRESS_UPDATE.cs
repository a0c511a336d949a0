using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static bravelia.ASAP2.CONSTANTS;

namespace bravelia.ASAP2
{
	/// <summary>
	/// The blocks of the CANAPE_ADDRESS_UPDATE IF_DATA, which names the map file symbols a
	/// calibration tool uses to update addresses (parse only).
	/// </summary>
	public static class A2LCANAPE_ADDRESS_UPDATE
	{
		/// <summary>
		/// A map file symbol with an address offset.
		/// </summary>
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public sealed class SymbolRef
		{
			[XmlAttribute]
			public string Symbol { get; set; }

			[XmlAttribute]
			public long Offset { get; set; }

			public override string ToString() => Offset == 0 ? Symbol : $"{Symbol}+{Offset}";

			/// <summary>
			/// Reads a symbol name and the offset that may follow it.
			/// </summary>
			internal static SymbolRef read(List<string> parameterList, ref int i)
			{
				SymbolRef symbolRef = new SymbolRef { Symbol = parameterList[i++] };
				if (i < parameterList.Count && isNumber(parameterList[i]))
					symbolRef.Offset = parameterList[i++].parse2IntVal();
				return symbolRef;
			}

			static bool isNumber(string str) => str.Length > 0 && (char.IsDigit(str[0]) || str[0] == '-' || str[0] == '+');
		}

		/// <summary>
		/// Calibration method with its pointer table in RAM (AUTOSAR_SINGLE_POINTERED or
		/// InCircuit2), the original pointer table and the flash section.
		/// </summary>
		public sealed class CALIBRATION_METHOD : A2LNODE
		{
			internal CALIBRATION_METHOD(int startLine) : base(startLine) { }

			[XmlAttribute, Category(CAT_DATA)]
			public string Method { get; set; }

			[Category(CAT_DATA)]
			public SymbolRef PointerTable { get; set; }

			[Category(CAT_DATA), DefaultValue(null)]
			public SymbolRef OriginalPointerTable { get; set; }

			[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCHexType))]
			public uint FlashSectionStart { get; set; }

			[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCHexType))]
			public uint FlashSectionLength { get; set; }

			internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
			{
				int i = startIndex;
				Method = parameterList[i++];
				PointerTable = SymbolRef.read(parameterList, ref i);
				while (i < parameterList.Count)
				{
					switch (parameterList[i++])
					{
						case A2LC_ORIGINAL_POINTER_TABLE:
							OriginalPointerTable = SymbolRef.read(parameterList, ref i);
							break;
						case A2LC_FLASH_SECTION:
							FlashSectionStart = (uint)parameterList[i++].parse2IntVal();
							FlashSectionLength = (uint)parameterList[i++].parse2IntVal();
							break;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// The symbols of the first and the last address of a range and the XCP address mappings
		/// (source and destination symbol).
		/// </summary>
		public class MAP_SYMBOL : A2LNODE
		{
			internal MAP_SYMBOL(int startLine) : base(startLine) { }

			[Category(CAT_DATA), DefaultValue(null)]
			public SymbolRef First { get; set; }

			[Category(CAT_DATA), DefaultValue(null)]
			public SymbolRef Last { get; set; }

			[XmlIgnore, Category(CAT_DATA)]
			public List<Tuple<string, string>> AddressMappings { get; set; } = [];

			internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
			{
				int i = startIndex;
				while (i < parameterList.Count)
				{
					switch (parameterList[i++])
					{
						case A2LC_FIRST:
							First = SymbolRef.read(parameterList, ref i);
							break;
						case A2LC_LAST:
							Last = SymbolRef.read(parameterList, ref i);
							break;
						case A2LC_ADDRESS_MAPPING_XCP:
							AddressMappings.Add(new Tuple<string, string>(parameterList[i++], parameterList[i++]));
							break;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// MAP_SYMBOL of a named memory segment.
		/// </summary>
		public sealed class MEMORY_SEGMENT : MAP_SYMBOL
		{
			internal MEMORY_SEGMENT(int startLine) : base(startLine) { }

			[XmlAttribute, Category(CAT_DATA)]
			public override string Name { get; set; }

			internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
			{
				Name = parameterList[startIndex];
				return base.onInitFromParameter(parser, ref parameterList, startIndex + 1);
			}
		}
	}
}
