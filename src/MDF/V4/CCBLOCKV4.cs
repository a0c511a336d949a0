/*
 * Reads and writes an MDF version 4 conversion block, which maps raw values to physical values or
 * texts, and applies its numeric conversions. Reading takes the block's links and fixed data, then
 * its type-specific table. It then follows text links for the name, unit, comment and any extra
 * texts. Last, it loads the inverse conversion recursively, sharing one set of visited offsets so
 * a looping chain is rejected. Writing first places the linked blocks after space reserved for
 * this block, then seeks back to fill in the header, links and data. toPhysical uses coefficients
 * cached from Params, so recalcCoeffs must run after Params change.
 */
namespace bravelia.MDF.V4
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using bravelia.Common;
	using bravelia.Helpers;
	using A2L = bravelia.ASAP2.Helpers;

	#endregion

	public sealed class CCBLOCKV4 : BLOCKBASEV4, ICCBLOCK, IMDFComment, IMDFBlock
	{
		#region Private fields

		/// <summary>
		/// File offsets taken from the first four links, in this order: name text, unit text,
		/// comment, inverse conversion.
		/// </summary>
		private long _linkTX, _linkUnit, _linkComment, _linkDefault;
        /// <summary>
        /// Coefficients derived from Params, and the only source toPhysical uses for
        /// ParametricLinear and Rational; recalcCoeffs refreshes them.
        /// </summary>
        private A2L.RationalCoeffs _rationalCoeffs;
		private string _name = string.Empty;
		private readonly string _comment = string.Empty;
		private readonly string _unit = string.Empty;
		private readonly ConversionType _cc_type;
		private readonly byte _cc_precision;
		private ConversionFlags _cc_flags;
		private double _cc_min = double.NaN;
		private double _cc_max = double.NaN;
		private double[] _cc_val;
		/// <summary>
		/// Value count as read from the file; writeBlock recomputes it from the current content
		/// before writing.
		/// </summary>
		private ushort _cc_val_count;
		/// <summary>
		/// Contents depend on the type: Tab and TabInt map double keys to doubles, TextTable maps
		/// double keys to texts, and TextRange maps texts to sRange bounds. As a SortedList, its
		/// keys stay ascending and unique, which TabInt interpolation and the write order rely on.
		/// </summary>
		private SortedList<object, object> _cc_pairs = new SortedList<object, object>();
		private string _cc_defaultText = string.Empty;
		private string _cc_formula = string.Empty;
		/// <summary>
		/// Count of additional links as read; writeBlock writes the count of links it actually
		/// emits instead.
		/// </summary>
		private readonly ushort _refCount;
		/// <summary>
		/// Inverse conversion loaded from the fourth link, or null when that link is zero.
		/// </summary>
		private readonly ICCBLOCK _invCCBlock;

        #endregion

        /// <summary>
        /// Starts a fresh set of visited offsets for this block and its chain of inverse
        /// conversions.
        /// </summary>
        public CCBLOCKV4(BinaryReader br)
            : this(br, new HashSet<long>())
        {
        }

        private CCBLOCKV4(BinaryReader br, HashSet<long> visited)
        {
            // Records this block's offset. Meeting the same offset again means the inverse links
            // form a loop, so reading stops with InvalidDataException instead of recursing without
            // end.
            if (!visited.Add(br.BaseStream.Position))
                throw new InvalidDataException();
            long[] links;
            readData(br, out links);
            // Only the first four links get fields here; further links are type-specific and are
            // used from links[4] on below.
            for (int i = 0; i < links.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        _linkTX = links[i];
                        continue;
                    case 1:
                        _linkUnit = links[i];
                        continue;
                    case 2:
                        _linkComment = links[i];
                        continue;
                    case 3:
                        _linkDefault = links[i];
                        continue;
                }
            }
            byte r = br.ReadByte();
            // A type byte outside 0 to 10 matches no case and leaves the type at the enum's zero
            // value.
            switch (r)
            {
                case 0:
                    _cc_type = ConversionType.None;
                    break;
                case 1:
                    _cc_type = ConversionType.ParametricLinear;
                    break;
                case 2:
                    _cc_type = ConversionType.Rational;
                    break;
                case 3:
                    _cc_type = ConversionType.TextFormula;
                    break;
                case 4:
                    _cc_type = ConversionType.TabInt;
                    break;
                case 5:
                    _cc_type = ConversionType.Tab;
                    break;
                case 6:
                    _cc_type = ConversionType.TabRange;
                    break;
                case 7:
                    _cc_type = ConversionType.TextTable;
                    break;
                case 8:
                    _cc_type = ConversionType.TextRange;
                    break;
                case 9:
                    _cc_type = ConversionType.TextToValue;
                    break;
                case 10:
                    _cc_type = ConversionType.TextToText;
                    break;
            }
            // Fixed data fields follow in file order: precision, flags, additional-link count,
            // value count, then the two limits.
            _cc_precision = br.ReadByte();
			Flags = (ConversionFlags)br.ReadUInt16();
			_refCount = br.ReadUInt16();
			TabSize = br.ReadUInt16();
			// The limit pair takes 16 bytes whether it is valid or not. An unset range is skipped
			// rather than read, which leaves Min and Max as NaN.
			if ((this.Flags & ConversionFlags.LimitRangeValid) > 0) {
				Min = br.ReadDouble();
				Max = br.ReadDouble();
			} else {
				br.BaseStream.Position += 2 * 8;
			}
			int cc_val_count = 0;
			// Tables and texts are read here. ParametricLinear and Rational only set the count;
			// their values are read after the switch.
			switch (ConversionType) {
                case ConversionType.None:
                case ConversionType.TabRange:
                case ConversionType.TextToValue:
                case ConversionType.TextToText:
                    break;
                case ConversionType.ParametricLinear:
                case ConversionType.Rational:
                    cc_val_count = TabSize;
                    break;
                case ConversionType.TextFormula:
					if (links.Length > 4)
						Formula = new TXBLOCKV4(br, links[4]).Text;
                    break;
                case ConversionType.TabInt:
                case ConversionType.Tab:
                    // TabSize counts single doubles, two per pair, so TabSize 6 gives three pairs.
                    // A repeated key overwrites the earlier value.
                    for (int i = 0; i < TabSize / 2; i++)
						KeyValuePairs[br.ReadDouble()] = br.ReadDouble();
                    break;
                case ConversionType.TextTable:
					// Needs at least one text link, and at least one per table key; for example,
					// TabSize 3 needs links.Length of 7 or more.
					if (links.Length - 4 < Math.Max(1, (int)TabSize))
						throw new InvalidDataException();
					double[] tab = new double[TabSize];
					for (int i = 0; i < TabSize; i++)
						tab[i] = br.ReadDouble();
					string[] vals = new string[links.Length - 4];
					for (int i = 0; i < vals.Length; i++)
						vals[i] = new TXBLOCKV4(br, links[i + 4]).Text;
					// Texts pair with keys by position, and the last text becomes the default.
					for (int i = 0; i < TabSize; i++)
						KeyValuePairs[tab[i]] = vals[i];
					DefaultText = vals[vals.Length - 1];
                    break;
                case ConversionType.TextRange:
                    // Each range is a min/max pair, so TabSize 4 gives two ranges; with an odd
                    // TabSize the trailing value is not read.
                    var ranges = new sRange[TabSize / 2];
                    for (int i = 0, j = 0; i + 1 < TabSize; i += 2, j++)
                        ranges[j] = new sRange() { Min = br.ReadDouble(), Max = br.ReadDouble() };
                    // Needs at least one text, and no more texts than ranges plus the default; for
                    // example, two ranges accept five to seven links.
                    if (links.Length <= 4 || links.Length - 5 > ranges.Length)
                        throw new InvalidDataException();
                    vals = new string[links.Length - 4];
                    for (int i = 0; i < vals.Length; i++)
                        vals[i] = new TXBLOCKV4(br, links[i + 4]).Text;
                    // Every text but the last becomes a key for the range at the same index. If
                    // there are fewer texts than ranges, the trailing ranges are dropped.
                    for (int i = 0; i < vals.Length - 1; i++)
                        KeyValuePairs[vals[i]] = ranges[i];
                    DefaultText = vals[vals.Length - 1];
                    break;
                case ConversionType.Polynomial:
				case ConversionType.Exponential:
				case ConversionType.Logarithmic:
				default:
					throw new NotSupportedException(ConversionType.ToString());
            }
			// Reached with the stream still just past the limit fields, since the switch reads
			// nothing for these two types. The helper also hands back the derived coefficients
			// that toPhysical uses.
			if (cc_val_count > 0) Params = ConversionHelper.getParamsVal(br, cc_val_count, out _rationalCoeffs);
            Name = new TXBLOCKV4(br, _linkTX).Text;
			_unit = new TXBLOCKV4(br, _linkUnit).Text;
			_comment = new TXBLOCKV4(br, _linkComment).Text;
			// A zero offset means there is no inverse. Otherwise the inverse is read recursively
			// with the same visited set.
			if (_linkDefault > 0) {
				br.BaseStream.Position = _linkDefault;
				_invCCBlock = new CCBLOCKV4(br, visited);
			}
        }

        /// <summary>
        /// Builds a block for writing. The limit range is flagged valid only when both min and max
        /// are numbers.
        /// </summary>
        public CCBLOCKV4(ConversionType conversionType, string unit, double min = double.NaN, double max = double.NaN)
            : base("CC", 80, 4)
        {
            _cc_type = conversionType;
            _unit = unit;
            if (!Double.IsNaN(min) && !Double.IsNaN(max))
            {
                Flags |= ConversionFlags.LimitRangeValid;
                Min = min;
                Max = max;
            }
        }

		public CCBLOCKV4() { }

        #region Public properties

        [Category("Data")]
        public override string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        [Category("Data")]
        public string Comment { get { return _comment; } }

        [Category("Data")]
        public string Unit { get { return _unit; } }

        [Category("Data")]
        public ConversionType ConversionType { get { return _cc_type; } }

        [Category("Data")]
        public byte Precision { get { return _cc_precision; } }

        [Category("Data")]
        public ConversionFlags Flags { get { return _cc_flags; } private set { _cc_flags = value; } }

        [Category("Data.Limit")]
        public double Min { get { return _cc_min; } set { _cc_min = value; } }

        [Category("Data.Limit")]
        public double Max { get { return _cc_max; } set { _cc_max = value; } }

        [Category("Data")]
        [ReadOnly(true)]
        public ushort TabSize { get { return _cc_val_count; } internal set { _cc_val_count = value; } }

        [Category("Data")]
        public double[] Params { get { return _cc_val; } set { _cc_val = value; } }

        [Category("Data")]
        public SortedList<object, object> KeyValuePairs { get { return _cc_pairs; } set { _cc_pairs = value; } }

        [Category("Data")]
        [ReadOnly(true)]
        public string DefaultText { get { return _cc_defaultText; } set { _cc_defaultText = value; } }

        [Category("Data")]
        [ReadOnly(true)]
        public string Formula { get { return _cc_formula; } set { _cc_formula = value; } }

        [Category("Data")]
        public ushort RefCount { get { return _refCount; } }

        [Category("Data.Link")]
        public ICCBLOCK InvCCBlock { get { return _invCCBlock; } }
        #endregion

        /// <summary>
        /// Writes the block at the current position and returns that start offset, leaving the
        /// stream after the last linked block. Linked blocks are written first, behind the reserved
        /// space, so their offsets are known when the links are filled in.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            // Resets to the fixed 80-byte layout on every write: 24 bytes of header, 32 for the
            // four fixed links and 24 for the fixed data fields.
            TabSize = 0;
            BlockSize = 80;
            mNoLinks = 4;
			List<long> linkList = new List<long>();
			long start = bw.BaseStream.Position;
            bw.BaseStream.Position = start + BlockSize; // write links at end
            // size
            switch (TabSize)
            {
                case 0:
                    switch (this.ConversionType)
                    {
                        case ConversionType.None:
                        case ConversionType.TabRange:
                        case ConversionType.TextToValue:
                        case ConversionType.TextToText:
                            break;
                        case ConversionType.ParametricLinear:
                        case ConversionType.Rational:
                            // For example, four params give TabSize 4 and BlockSize 112.
                            TabSize = (ushort)Params.Length;
                            BlockSize += TabSize * 8;
                            bw.BaseStream.Position = start + BlockSize;
                            break;
                        case ConversionType.TextFormula:
                            // Adds one extra link, for the formula text.
                            BlockSize += 8;
                            bw.BaseStream.Position = start + BlockSize;
                            linkList.Add(new TXBLOCKV4(Formula, false).writeBlock(bw, true));
                            break;
                        case ConversionType.TabInt:
                        case ConversionType.Tab:
                            // Uses two doubles per pair; for example, three pairs give TabSize 6
                            // and BlockSize 128.
                            TabSize = (ushort)(KeyValuePairs.Count * 2);
                            BlockSize += TabSize * 8;
                            bw.BaseStream.Position = start + BlockSize;
                            break;
                        case ConversionType.TextTable:
                            TabSize = (ushort)KeyValuePairs.Count;
							// Per entry, one 8-byte key and one 8-byte text link, plus one
							// default-text link. For example, three entries give BlockSize 80 + 48
							// + 8 = 136 and eight links in all.
							BlockSize += TabSize * 2 * 8 + 8;
                            bw.BaseStream.Position = start + BlockSize;
                            foreach (object v in KeyValuePairs.Values)
                                linkList.Add(new TXBLOCKV4((string)v, false).writeBlock(bw, true));
                            linkList.Add(new TXBLOCKV4(DefaultText, false).writeBlock(bw, true));
							break;
                        case ConversionType.TextRange:
                            // A min/max pair per range, a text per range and the default text.
                            TabSize = (ushort)(KeyValuePairs.Count * 2);
                            // For example, two ranges give TabSize 4 and BlockSize 80 + 32 + 24 =
                            // 136.
                            BlockSize += TabSize * 8 + (KeyValuePairs.Count + 1) * 8;
                            bw.BaseStream.Position = start + BlockSize;
                            // Here the texts are the keys. They are written in key order, the same
                            // order in which their ranges are written below, so each text stays
                            // paired with its range.
                            foreach (object k in KeyValuePairs.Keys)
                                linkList.Add(new TXBLOCKV4(Convert.ToString(k, System.Globalization.CultureInfo.InvariantCulture), false).writeBlock(bw, true));
                            linkList.Add(new TXBLOCKV4(DefaultText, false).writeBlock(bw, true));
                            break;
                        case ConversionType.Polynomial:
						case ConversionType.Exponential:
						case ConversionType.Logarithmic:
						default:
							throw new NotSupportedException(ConversionType.ToString());
					}
                    break;
            }
			// ======= write block ======= //
            if (!String.IsNullOrEmpty(Name))
            {
                _linkTX = new TXBLOCKV4(Name, false).writeBlock(bw, true);
            }
            if (!String.IsNullOrEmpty(Unit))
            {
                _linkUnit = new TXBLOCKV4(Unit, false).writeBlock(bw, true);
            }
            if (!String.IsNullOrEmpty(Comment))
            {
                _linkComment = new TXBLOCKV4(Comment, false).writeBlock(bw, true);
            }
            if (InvCCBlock != null)
            {
                _linkDefault = ((IMDFBlock)InvCCBlock).writeBlock(bw, true);
            }
			// end marks where the next block may go; the stream then returns to start to fill the
			// reserved space.
			long end = bw.BaseStream.Position;
			bw.BaseStream.Position = start;

            // links
            mNoLinks += (ulong)linkList.Count;
            base.writeBlock(bw, true);
            for (uint i = 0; i < mNoLinks; i++)
            {
                switch (i)
                {
                    case 0:
                        bw.Write(_linkTX);
                        break;
                    case 1:
                        bw.Write(_linkUnit);
                        break;
                    case 2:
                        bw.Write(_linkComment);
                        break;
                    case 3:
                        bw.Write(_linkDefault);
                        break;
                    default:
                        // Extra links follow in the order they were added above.
                        bw.Write(linkList[(int)i - 4]);
                        break;
                }
            }

            // data
            byte cc_type = 0;
            // Reverses the byte-to-type mapping used when reading.
            switch (ConversionType)
            {
                case ConversionType.None:
                    cc_type = (byte)0;
                    break;
                case ConversionType.ParametricLinear:
                    cc_type = (byte)1;
                    break;
                case ConversionType.Rational:
                    cc_type = (byte)2;
                    break;
                case ConversionType.TextFormula:
                    cc_type = (byte)3;
                    break;
                case ConversionType.TabInt:
                    cc_type = (byte)4;
                    break;
                case ConversionType.Tab:
                    cc_type = (byte)5;
                    break;
                case ConversionType.TabRange:
                    cc_type = (byte)6;
                    break;
                case ConversionType.TextTable:
                    cc_type = (byte)7;
                    break;
                case ConversionType.TextRange:
                    cc_type = (byte)8;
                    break;
                case ConversionType.TextToValue:
                    cc_type = (byte)9;
                    break;
                case ConversionType.TextToText:
                    cc_type = (byte)10;
                    break;
            }
            bw.Write(cc_type);
            bw.Write(Precision);
            // Limits assigned directly to Min and Max also mark the range valid here.
            if (!Double.IsNaN(Min) && !Double.IsNaN(Max)) Flags |= ConversionFlags.LimitRangeValid;
            bw.Write((UInt16)Flags);
            // The additional-link count comes from the links emitted, not from RefCount.
            bw.Write((UInt16)linkList.Count);
            bw.Write(TabSize);
            if ((Flags & ConversionFlags.LimitRangeValid) > 0) {
                bw.Write(Min);
                bw.Write(Max);
            } else {
                // Keeps the 16-byte limit slot in the layout when there are no limits.
                bw.BaseStream.Position += 2 * 8;
            }
			switch (ConversionType) {
				case ConversionType.ParametricLinear:
				case ConversionType.Rational:
                    foreach (double v in Params)
                        bw.Write(v);
					break;
                case ConversionType.Tab:
				case ConversionType.TabInt:
					for (int i = 0; i < KeyValuePairs.Count; i++) {
						// Keys and values must be doubles for these casts.
						bw.Write((double)KeyValuePairs.Keys[i]);
						bw.Write((double)KeyValuePairs.Values[i]);
					}
					break;
				case ConversionType.TextTable:
					for (int i = 0; i < KeyValuePairs.Count; i++)
                        bw.Write((double)KeyValuePairs.Keys[i]);
					break;
                case ConversionType.TextRange:
                    foreach (sRange r in KeyValuePairs.Values)
                    {
                        bw.Write(r.Min);
                        bw.Write(r.Max);
                    }
                    break;
			}
            // Moves the stream back to just past the last linked block, so the caller can append
            // there.
            bw.BaseStream.Position = end;    // links already written
            return start;
        }

        /// <summary>
        /// The public constructors that take no reader derive no coefficients, so this must run
        /// before toPhysical is used with ParametricLinear or Rational.
        /// </summary>
        void ICCBLOCK.recalcCoeffs()
        {
            _rationalCoeffs = ConversionHelper.Calculate(Params);
        }

		/// <summary>
		/// Returns the raw value unchanged for text conversions, for an empty Tab, and when any
		/// conversion throws.
		/// </summary>
		public double toPhysical(double rawValue, bool useInversed = false)
		{
			// Starts as the raw value, which is returned for the types that do nothing and after
			// any exception.
			double res = rawValue;
			try
			{
				switch (this.ConversionType) {
					case ConversionType.ParametricLinear:
						return ConversionHelper.calcValue(rawValue, _rationalCoeffs, useInversed);
					case ConversionType.Rational:
						// Calls the same helper with the inverse flag negated.
						return ConversionHelper.calcValue(rawValue, _rationalCoeffs, !useInversed);
					case ConversionType.Tab:
						return ConversionHelper.tabValue(rawValue, KeyValuePairs);
					case ConversionType.TabInt:
						double result = res;
						// Interpolates linearly between neighbouring keys. The keys ascend and are
						// distinct, so sE2 - sE1 is positive. With pairs 0→10 and 10→30, raw 5
						// gives 5/10 · 20 + 10 = 20, raw -1 gives 10 and raw 15 gives 30. With a
						// single pair, every raw value gives that pair's value.
						if (KeyValuePairs.Count > 0)
						{
							double val = rawValue;
							double sE1 = (double)KeyValuePairs.Keys[0];
							result = (double)KeyValuePairs.Values[0];
							for (int i = 1; i < KeyValuePairs.Values.Count; i++)
							{
								if (val < sE1)
									return result;
								double sE2 = (double)KeyValuePairs.Keys[i];
								double sP2 = (double)KeyValuePairs.Values[i];
								if (val <= sE2)
									return ((val - sE1) / (sE2 - sE1)) * (sP2 - result) + result;
								sE1 = sE2;
								result = sP2;
							}
						}
						// Above the last key, the last value is kept.
						res = result;
						break;
					case ConversionType.None:
					case ConversionType.TabRange:
					case ConversionType.TextToValue:
					case ConversionType.TextToText:
					case ConversionType.TextFormula:
					case ConversionType.TextTable:
					case ConversionType.TextRange:
						break;
					case ConversionType.Polynomial:
					case ConversionType.Exponential:
					case ConversionType.Logarithmic:
					default:
						throw new NotSupportedException(ConversionType.ToString());

				}
			}
			catch
			{ }
			return res;
		}
	}
}
