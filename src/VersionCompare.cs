using System;
using System.Text.RegularExpressions;

namespace BloodLauncher
{
    /// <summary>
    /// Semantic-version comparison used by the update channel. Handles a leading "v",
    /// the X.Y.Z core (missing components count as 0), and pre-release / build metadata
    /// (a release outranks any pre-release of the same core; "alpha" &lt; "beta" &lt; "rc").
    /// </summary>
    public static class VersionCompare
    {
        /// <summary>
        /// -1 if a is older than b, 0 if equal, 1 if a is newer. Comparison is semantic, not
        /// numeric-by-string: "1.0" equals "1.0.0". A release outranks any pre-release of the
        /// same core, so "1.0.0" beats both "1.0.0-rc.1" and "1.0.0-alpha.0".
        /// </summary>
        public static int Compare(string a, string b)
        {
            int[] ca = Core(a), cb = Core(b);
            for (int i = 0; i < 3; i++)
                if (ca[i] != cb[i]) return ca[i] < cb[i] ? -1 : 1;
            string pa = Pre(a), pb = Pre(b);
            // Build metadata is ignored on both sides, so "1.0" and "1.0.0+build.7" compare equal
            // here.
            if (pa == string.Empty && pb == string.Empty) return 0;
            if (pa == string.Empty) return 1;  // a is a release, b is a pre-release
            if (pb == string.Empty) return -1; // b is a release, a is a pre-release
            // Both pre-releases. Compare the label first (alpha < beta < rc < any other), then the
            // numeric suffix, and fall back to a plain string compare.
            string[] ta = pa.Split('.'), tb = pb.Split('.');
            int ka = Rank(ta[0]), kb = Rank(tb[0]);
            if (ka != kb) return ka < kb ? -1 : 1;
            // The second dot-separated token is compared as a number, so "beta.10" is newer than
            // "beta.3". A plain string compare would put "10" before "3".
            int na = ta.Length > 1 ? Num(ta[1]) : 0, nb = tb.Length > 1 ? Num(tb[1]) : 0;
            if (na != nb) return na < nb ? -1 : 1;
            return string.Compare(pa, pb, StringComparison.OrdinalIgnoreCase);
        }

        // X.Y.Z core of a version string, with missing components counted as 0.
        private static int[] Core(string v)
        {
            int[] c = new int[3];
            if (v == null) return c;
            // TrimStart removes every leading 'v' or 'V', not just one.
            string s = v.Trim().TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            if (dash >= 0) s = s.Substring(0, dash);
            int plus = s.IndexOf('+');
            if (plus >= 0) s = s.Substring(0, plus);
            string[] p = s.Split('.');
            for (int i = 0; i < Math.Min(3, p.Length); i++) c[i] = Num(p[i]);
            return c;
        }

        // The pre-release tail of a version string (empty when it is a final release):
        // everything after the first '-', before any '+' build metadata.
        private static string Pre(string v)
        {
            if (v == null) return string.Empty;
            // Build metadata is cut before looking for '-', so a dash inside it is not read as a
            // pre-release: "1.0.0+build-7" gives an empty tail.
            string s = v.Trim().Split('+')[0];
            int dash = s.IndexOf('-');
            if (dash < 0) return string.Empty;
            return s.Substring(dash + 1);
        }

        // alpha < beta < rc (case-insensitive); any other pre-release label ranks highest.
        private static int Rank(string s)
        {
            s = (s ?? string.Empty).ToLowerInvariant();
            // Matching is by prefix, so "alpha2" and "betaX" still rank as alpha and beta. "pre"
            // ranks 3, above rc.
            if (s.StartsWith("alpha")) return 0;
            if (s.StartsWith("beta")) return 1;
            if (s.StartsWith("rc")) return 2;
            return 3;
        }

        // The digits in a component ("0", "alpha", "rc1" -> 0, 0, 1).
        private static int Num(string s)
        {
            int n;
            // Every non-digit is dropped before parsing, so "1a2" gives 12. No digits, or a value
            // beyond int range, gives 0.
            return int.TryParse(Regex.Replace(s ?? string.Empty, "[^0-9]", string.Empty), out n) ? n : 0;
        }
    }
}
