/*
 * Keeps a fixed set of seven frequency-band presets, each a band number and channel range with a
 * name and a display range. The private constructor makes the static fields the only instances,
 * and Equals is not overridden, so regions compare by reference. Of maps band and channel values
 * back to one of the presets.
 */
using System.Collections.Generic;

namespace Velderen.UCR10
{
    /// <summary>The frequency bands the reader can be set to.</summary>
    public sealed class Region
    {
        /// <summary>The readable name.</summary>
        public string Name { get; }
        public int Band { get; }
        public int MinChannel { get; }
        public int MaxChannel { get; }
        /// <summary>The range, as the vendors write it.</summary>
        public string Range { get; }

        private Region(string name, int band, int minChannel, int maxChannel, string range)
        {
            Name = name;
            Band = band;
            MinChannel = minChannel;
            MaxChannel = maxChannel;
            Range = range;
        }

        public static readonly Region US = new Region("US", 2, 0, 49, "902.75–927.25 MHz");
        public static readonly Region India = new Region("India", 4, 0, 9, "865.1–866.9 MHz");
        public static readonly Region EU = new Region("EU", 4, 0, 14, "865.1–867.9 MHz");
        public static readonly Region China = new Region("China", 1, 0, 19, "920.125–924.875 MHz");
        public static readonly Region ChinaLow = new Region("ChinaLow", 8, 0, 19, "840.125–844.875 MHz");
        public static readonly Region Korea = new Region("Korea", 3, 0, 31, "917.1–923.3 MHz");
        public static readonly Region All = new Region("All", 0, 0, 60, "840–960 MHz");

        /// <summary>
        /// Must stay below the fields it lists. Static initializers run in text order, so if this
        /// were declared earlier the array would hold nulls.
        /// </summary>
        public static IReadOnlyList<Region> Values { get; } =
            new Region[] { US, India, EU, China, ChinaLow, Korea, All };

        /// <summary>The region with these band and channels, or null if there is none.</summary>
        public static Region Of(int band, int minChannel, int maxChannel)
        {
            foreach (Region r in Values)
            {
                // All three values must match because band alone is ambiguous: India and EU both
                // use band 4 and differ only in MaxChannel. So Of(4, 0, 14) gives EU and Of(4, 0,
                // 10) gives null.
                if (r.Band == band && r.MinChannel == minChannel && r.MaxChannel == maxChannel)
                {
                    return r;
                }
            }
            return null;
        }

        public override string ToString() { return Name + " (" + Range + ")"; }
    }
}
