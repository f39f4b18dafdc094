/*
 * Compares version strings and tests them against range expressions. Clean strips a leading "v"
 * before a digit and any "+" build suffix. Parse then splits the rest into numeric core parts and
 * dot-separated pre-release identifiers, returning null when a core part is not purely digits.
 * SatisfiesToken checks one operator token, using wildcard matching or an UpperBound for "~" and
 * "^". Satisfies treats a range's space-separated tokens as all required and its separate ranges
 * as alternatives, while SatisfiesAll requires every range list to pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BloodLauncher
{
    public static class ModVersioning
    {
        private sealed class Parsed
        {
            /// <summary>
            /// Count of core parts written in the input, which UpperBound uses to tell "~1" from
            /// "~1.2".
            /// </summary>
            public int Specified;
            public long[] Core = new long[0];
            public string[] Pre = new string[0];
        }

        private static string Clean(string value)
        {
            value = (value ?? string.Empty).Trim();
            // The "v" is removed only before a digit, so a bare "v" or a word like "version" stays
            // as it is.
            if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase) && value.Length > 1 && char.IsDigit(value[1]))
            {
                value = value.Substring(1);
            }
            int build = value.IndexOf('+');
            if (build >= 0) value = value.Substring(0, build);
            return value;
        }

        private static Parsed Parse(string value)
        {
            value = Clean(value);
            // Only the first hyphen splits, so "1.0-beta-2" has the pre-release text "beta-2".
            int pre = value.IndexOf('-');
            string coreText = pre >= 0 ? value.Substring(0, pre) : value;
            string preText = pre >= 0 ? value.Substring(pre + 1) : string.Empty;
            if (coreText.Length == 0) return null;
            string[] raw = coreText.Split('.');
            long[] core = new long[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                // Empty parts as in "1..2", signs, whitespace and values beyond long range all
                // make the whole version unparseable.
                if (raw[i].Length == 0 || !raw[i].All(char.IsDigit) || !long.TryParse(raw[i], NumberStyles.None, CultureInfo.InvariantCulture, out core[i]))
                {
                    return null;
                }
            }
            return new Parsed { Core = core, Pre = preText.Length == 0 ? new string[0] : preText.Split('.'), Specified = raw.Length };
        }

        private static int CompareParsed(Parsed a, Parsed b)
        {
            // Missing core parts count as zero, so "1.0" and "1.0.0" compare equal.
            int count = Math.Max(a.Core.Length, b.Core.Length);
            for (int i = 0; i < count; i++)
            {
                long av = i < a.Core.Length ? a.Core[i] : 0;
                long bv = i < b.Core.Length ? b.Core[i] : 0;
                if (av != bv) return av.CompareTo(bv);
            }
            // A release outranks its pre-releases, so "1.0.0" is greater than "1.0.0-rc".
            if (a.Pre.Length == 0 && b.Pre.Length == 0) return 0;
            if (a.Pre.Length == 0) return 1;
            if (b.Pre.Length == 0) return -1;
            int preCount = Math.Max(a.Pre.Length, b.Pre.Length);
            for (int i = 0; i < preCount; i++)
            {
                // With an equal prefix the shorter identifier list ranks lower, so "rc" is below
                // "rc.1".
                if (i >= a.Pre.Length) return -1;
                if (i >= b.Pre.Length) return 1;
                long an, bn;
                bool ai = long.TryParse(a.Pre[i], out an), bi = long.TryParse(b.Pre[i], out bn);
                // Identifiers compare numerically only when both parse as numbers, so "2" is below
                // "10" but "2" against "beta" compares as text.
                int part = ai && bi ? an.CompareTo(bn) : string.Compare(a.Pre[i], b.Pre[i], StringComparison.OrdinalIgnoreCase);
                if (part != 0) return part;
            }
            return 0;
        }

        public static int Compare(string left, string right)
        {
            Parsed a = Parse(left), b = Parse(right);
            if (a != null && b != null) return CompareParsed(a, b);
            // If either side is unparseable, the cleaned strings are compared as text instead.
            return string.Compare(Clean(left), Clean(right), StringComparison.OrdinalIgnoreCase);
        }

        private static bool WildcardMatch(string actual, string pattern)
        {
            Parsed a = Parse(actual);
            if (a == null) return false;
            // Pattern parts match by position and the first "x" or "*" accepts the rest, so "1.x"
            // matches "1.5.2" and "1.2" matches "1.2.7".
            string[] parts = Clean(pattern).Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].ToLowerInvariant();
                if (token == "x" || token == "*") return true;
                long n;
                if (!long.TryParse(token, out n)) return false;
                long av = i < a.Core.Length ? a.Core[i] : 0;
                if (av != n) return false;
            }
            return true;
        }

        private static Parsed UpperBound(Parsed value, bool caret)
        {
            // The bound is padded to at least three parts.
            long[] core = new long[Math.Max(3, value.Core.Length)];
            Array.Copy(value.Core, core, value.Core.Length);
            if (!caret)
            {
                // Tilde raises the minor part unless only a major was given: "~1" gives 2.0.0 and
                // "~1.2.3" gives 1.3.0.
                if (value.Specified <= 1) core[0]++;
                else { core[1]++; for (int i = 2; i < core.Length; i++) core[i] = 0; }
            }
            else if (core[0] > 0)
            {
                // Caret raises the first nonzero part among those written: "^1.2.3" gives 2.0.0,
                // "^0.2.3" gives 0.3.0, "^0.0.3" gives 0.0.4, "^0.0" gives 0.1.0 and "^0" gives
                // 1.0.0.
                core[0]++; for (int i = 1; i < core.Length; i++) core[i] = 0;
            }
            else if (value.Specified >= 2 && core[1] > 0)
            {
                core[1]++; for (int i = 2; i < core.Length; i++) core[i] = 0;
            }
            else if (value.Specified >= 3)
            {
                core[2]++; for (int i = 3; i < core.Length; i++) core[i] = 0;
            }
            else if (value.Specified == 2) core[1]++;
            else core[0]++;
            // The bound has no pre-release, so 2.0.0-rc still ranks below 2.0.0 and passes
            // "^1.2.3".
            return new Parsed { Core = core, Specified = core.Length };
        }

        private static bool SatisfiesToken(string actual, string token)
        {
            token = (token ?? string.Empty).Trim();
            if (token.Length == 0 || token == "*") return true;
            string op = string.Empty;
            // Two-character operators come first so ">=1" is not read as ">" followed by "=1".
            foreach (string candidate in new[] { ">=", "<=", ">", "<", "=", "~", "^" })
            {
                if (token.StartsWith(candidate, StringComparison.Ordinal))
                {
                    op = candidate;
                    token = token.Substring(candidate.Length).Trim();
                    break;
                }
            }
            // Text-equal versions pass inclusive operators and fail strict ones, which also lets
            // an unparseable version match itself.
            if (string.Equals(Clean(actual), Clean(token), StringComparison.OrdinalIgnoreCase)) return op.Length == 0 || op == "=" || op == ">=" || op == "<=" || op == "~" || op == "^";
            // Wildcards count only with no operator or "="; with another operator the token fails
            // to parse and the check returns false.
            if (token.IndexOfAny(new[] { 'x', 'X', '*' }) >= 0 && (op.Length == 0 || op == "=")) return WildcardMatch(actual, token);
            Parsed a = Parse(actual), b = Parse(token);
            if (a == null || b == null) return false;
            int compare = CompareParsed(a, b);
            if (op == ">=") return compare >= 0;
            if (op == "<=") return compare <= 0;
            if (op == ">") return compare > 0;
            if (op == "<") return compare < 0;
            if (op == "~") return compare >= 0 && CompareParsed(a, UpperBound(b, false)) < 0;
            if (op == "^") return compare >= 0 && CompareParsed(a, UpperBound(b, true)) < 0;
            return compare == 0;
        }

        public static bool Satisfies(string actual, IEnumerable<string> ranges)
        {
            // A null list or one holding only blank ranges accepts any version.
            if (ranges == null) return true;
            string[] values = ranges.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (values.Length == 0) return true;
            foreach (string range in values)
            {
                // Whitespace after an operator is dropped so ">= 1.0 < 2" becomes the two tokens
                // ">=1.0" and "<2".
                string[] tokens = Regex.Replace(range, @"([<>=~^])\s+", "$1").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0 && tokens.All(token => SatisfiesToken(actual, token))) return true;
            }
            return false;
        }

        public static bool SatisfiesAll(string actual, IEnumerable<string[]> constraints)
        {
            // A null constraint list accepts, and each inner array is checked as one Satisfies
            // call.
            return constraints == null || constraints.All(constraint => Satisfies(actual, constraint));
        }
    }
}
