using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace bravelia.ASAP2.Helpers
{
    /// <summary>
    /// Characteristics that share one refresh unit and rate (MAX_REFRESH): their merged memory
    /// ranges and the time of their last refresh.
    /// </summary>
    public sealed class AdaptiveState
    {
        private readonly List<A2LRECORD_LAYOUT_REF> mCharacteristics = new List<A2LRECORD_LAYOUT_REF>();
        private MemoryRangeList mMemoryRanges = new MemoryRangeList();

        /// <summary>
        /// TimeBase.ElapsedTicks of the last refresh.
        /// </summary>
        public long LastElapsedTicks { get; set; }

        /// <summary>
        /// The memory ranges of all added characteristics, touching and overlapping ones merged.
        /// </summary>
        public IEnumerable<MemoryRange> MemoryRanges => mMemoryRanges;

        /// <summary>
        /// Adds the characteristic's memory range.
        /// </summary>
        public void add(A2LCHARACTERISTIC characteristic)
        {
            mCharacteristics.Add(characteristic);
            mMemoryRanges = A2LMODULE.getMemoryRanges(new List<A2LRECORD_LAYOUT_REF>(mCharacteristics));
        }

        /// <summary>
        /// True when rate refresh units have passed between LastElapsedTicks and ticks
        /// (TimeBase.ElapsedTicks). Units without a time period never need a refresh.
        /// </summary>
        public bool isUpdateRequired(ScalingUnits unit, int rate, long ticks)
        {
            double seconds;
            if (unit >= ScalingUnits.UNIT_1 && unit <= ScalingUnits.UNIT_10_TO_THE_7_TH)
                seconds = Math.Pow(10, (int)unit) / 1e6;
            else if (unit == ScalingUnits.UNIT_1_MINUTE)
                seconds = 60;
            else if (unit == ScalingUnits.UNIT_1_HOUR)
                seconds = 3600;
            else if (unit == ScalingUnits.UNIT_1_DAY)
                seconds = 86400;
            else
                return false;
            return ticks - LastElapsedTicks >= rate * seconds * Stopwatch.Frequency;
        }
    }
}
