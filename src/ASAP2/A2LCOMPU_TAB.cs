using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Conversion table raw -> physical (TAB_INTP, TAB_NOINTP).
	/// </summary>
	public sealed class A2LCOMPU_TAB : A2LCOMPU_TAB_BASE
	{
		internal A2LCOMPU_TAB(int startLine) : base(startLine) { }

		/// <summary>
		/// The value pairs raw -> physical, sorted by the raw value.
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA)]
		public SortedList<double, double> Values { get; } = new SortedList<double, double>();

		/// <summary>
		/// The physical value for raw values outside the table, NaN if not given.
		/// </summary>
		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public double DefaultValueNumeric { get; set; } = double.NaN;

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 3;
			int count = (int)parameterList[i++].parse2IntVal();
			for (int j = 0; j < count; j++)
			{
				double raw = parameterList[i++].parse2DoubleVal(false);
				Values[raw] = parameterList[i++].parse2DoubleVal(false);
			}
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_DefaultValue: DefaultValue = parameterList[i++].unescapeStr(); break;
					case A2LC_DefaultValueNum: DefaultValueNumeric = parameterList[i++].parse2DoubleVal(false); break;
				}
			}
			return true;
		}

		/// <summary>
		/// Interpolated between the pairs (interpolate), else the value of the exact raw key.
		/// A raw value outside the table (or, without interpolation, not in the table) gives
		/// DefaultValueNumeric when set, else the value of the nearest pair.
		/// </summary>
		internal double toPhysical(double raw, bool interpolate)
			=> lookup(Values.Keys, Values.Values, raw, interpolate, DefaultValueNumeric);

		/// <summary>
		/// The inverse of toPhysical over the pairs sorted by their physical value.
		/// </summary>
		internal double toRaw(double phys, bool interpolate)
		{
			var pairs = Values.OrderBy(x => x.Value).ToList();
			return lookup(pairs.Select(x => x.Value).ToList(), pairs.Select(x => x.Key).ToList(), phys, interpolate, double.NaN);
		}

		private static double lookup(IList<double> keys, IList<double> values, double x, bool interpolate, double defaultValue)
		{
			int n = keys.Count;
			if (n == 0)
				return double.IsNaN(defaultValue) ? x : defaultValue;
			for (int j = 0; j < n; j++)
			{
				if (keys[j] == x)
					return values[j];
			}
			bool outside = x < keys[0] || x > keys[n - 1];
			if ((outside || !interpolate) && !double.IsNaN(defaultValue))
				return defaultValue;
			if (x <= keys[0])
				return values[0];
			if (x >= keys[n - 1])
				return values[n - 1];
			int k = 1;
			while (keys[k] < x)
				k++;
			if (interpolate)
				return values[k - 1] + (values[k] - values[k - 1]) * (x - keys[k - 1]) / (keys[k] - keys[k - 1]);
			return x - keys[k - 1] <= keys[k] - x ? values[k - 1] : values[k];
		}
	}

	/// <summary>
	/// Verbal conversion table raw -> text (TAB_VERB).
	/// </summary>
	public sealed class A2LCOMPU_VTAB : A2LCOMPU_TAB_BASE
	{
		internal A2LCOMPU_VTAB(int startLine) : base(startLine) { }

		/// <summary>
		/// The texts of the raw values, sorted by the raw value.
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA)]
		public SortedList<double, string> Verbs { get; } = new SortedList<double, string>();

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 3;
			int count = (int)parameterList[i++].parse2IntVal();
			for (int j = 0; j < count; j++)
			{
				double raw = parameterList[i++].parse2DoubleVal(false);
				Verbs[raw] = parameterList[i++].unescapeStr();
			}
			while (i < parameterList.Count)
			{
				if (parameterList[i++] == A2LC_DefaultValue)
					DefaultValue = parameterList[i++].unescapeStr();
			}
			return true;
		}

		/// <summary>
		/// The text of a raw value, null if the table does not hold it.
		/// </summary>
		public string toStringValue(double raw) => Verbs.TryGetValue(raw, out string text) ? text : null;

		/// <summary>
		/// The raw value of a text; throws ArgumentException for a text the table does not hold.
		/// </summary>
		public double toRaw(string text)
		{
			int idx = Verbs.IndexOfValue(text);
			if (idx < 0)
				throw new ArgumentException($"{text} not defined in {Name}");
			return Verbs.Keys[idx];
		}
	}

	/// <summary>
	/// Verbal conversion table raw range -> text (TAB_VERB with ranges).
	/// </summary>
	public sealed class A2LCOMPU_VTAB_RANGE : A2LCOMPU_TAB_BASE
	{
		internal A2LCOMPU_VTAB_RANGE(int startLine) : base(startLine) { }

		/// <summary>
		/// The raw ranges (both ends included) of the texts, in file order.
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA)]
		public List<KeyValuePair<string, sRange>> Verbs { get; } = new List<KeyValuePair<string, sRange>>();

		/// <summary>
		/// COMPU_VTAB_RANGE has no conversion type parameter: name, description, count.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			Description = parameterList[i++].unescapeStr();
			ConversionType = CONVERSION_TYPE.TAB_VERB;
			int count = (int)parameterList[i++].parse2IntVal();
			for (int j = 0; j < count; j++)
			{
				double min = parameterList[i++].parse2DoubleVal(false);
				double max = parameterList[i++].parse2DoubleVal(false);
				Verbs.Add(new KeyValuePair<string, sRange>(parameterList[i++].unescapeStr(), new sRange { Min = min, Max = max }));
			}
			while (i < parameterList.Count)
			{
				if (parameterList[i++] == A2LC_DefaultValue)
					DefaultValue = parameterList[i++].unescapeStr();
			}
			return true;
		}

		/// <summary>
		/// The text of the first range holding the raw value, null if none does.
		/// </summary>
		public string toStringValue(double raw)
		{
			foreach (var v in Verbs)
			{
				if (raw >= v.Value.Min && raw <= v.Value.Max)
					return v.Key;
			}
			return null;
		}

		/// <summary>
		/// The lower end of the first range of a text; throws ArgumentException for an unknown text.
		/// </summary>
		public double toRaw(string text)
		{
			int idx = Verbs.FindIndex(v => v.Key == text);
			if (idx < 0)
				throw new ArgumentException($"{text} not defined in {Name}");
			return Verbs[idx].Value.Min;
		}
	}
}
