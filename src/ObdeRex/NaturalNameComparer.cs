using System;
using System.Collections.Generic;

namespace ObdeRex {
    /// <summary>
    /// Orders names as people read them: runs of digits compare as numbers, so render_2 comes
    /// before render_10, and the text between them compares ignoring case. Names that are still
    /// equal, such as img10 and IMG10, fall back to an ordinal comparison so the order is stable.
    /// </summary>
    public sealed class NaturalNameComparer : IComparer<string> {
        public int Compare(string x, string y) {
            if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length) {
                var a = Run(x, ref i);
                var b = Run(y, ref j);
                int result;
                if (char.IsAsciiDigit(a[0]) && char.IsAsciiDigit(b[0])) {
                    // Leading zeros don't change the value, and then the longer run is the larger.
                    a = a.TrimStart('0'); b = b.TrimStart('0');
                    result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                } else {
                    result = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
                }
                if (result != 0) return result;
            }
            // The name that ran out first is a prefix of the other and comes first.
            if (i < x.Length || j < y.Length) return i < x.Length ? 1 : -1;
            return string.CompareOrdinal(x, y);
        }

        /// <summary>Reads the run of digits or of other characters that starts at index.</summary>
        static string Run(string name, ref int index) {
            var start = index;
            var digits = char.IsAsciiDigit(name[index]);
            while (index < name.Length && char.IsAsciiDigit(name[index]) == digits) index++;
            return name.Substring(start, index - start);
        }
    }
}
