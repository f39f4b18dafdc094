/*
 * Plain data holders for a dependency check. LocalMod keeps what is known about one mod file: its
 * location, its identity fields, and the ids it provides, depends on and breaks. MissingDependency
 * names one needed mod id, the mod that requires it, and its ranges. DependencyReport gathers the
 * scan count, a loader-change flag and the messages from a check, and Summary turns them into the
 * text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed class LocalMod
    {
        public bool Embedded;
        public string Path = string.Empty;
        public string FileName = string.Empty;
        /// <summary>
        /// Environment starts as "*" while every other identity field starts empty.
        /// </summary>
        public string Id = string.Empty, Name = string.Empty, Version = string.Empty, Environment = "*", Sha1 = string.Empty, ModrinthProjectId=string.Empty, ModrinthVersionId=string.Empty;
        public readonly List<string> Provides = new List<string>();
        /// <summary>
        /// These maps use case-insensitive keys, so mod ids that differ only in case share one
        /// entry.
        /// </summary>
        public readonly Dictionary<string, string> ProvidedVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string[]> Depends = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string[]> Breaks = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class MissingDependency
    {
        public string ModId = string.Empty;
        public string RequiredBy = string.Empty;
        public string[] Ranges = new string[0];
    }

    public sealed class DependencyReport
    {
        public int Scanned;
        public bool LoaderChanged;
        public List<string> Fixed = new List<string>();
        public List<string> Problems = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<MissingDependency> Missing = new List<MissingDependency>();

        /// <summary>
        /// Fixed lists up to 12 entries as given, without removing duplicates, while Warnings (8)
        /// and Problems (12) have duplicates removed first. The overflow line counts raw Problems,
        /// duplicates included, so 15 problems add "…and 3 more".
        /// </summary>
        public string Summary()
        {
            var lines = new List<string>();
            lines.Add("Dependency check: " + Scanned + " mod file(s) scanned; " + Fixed.Count + " fix(es) applied; " + Problems.Count + " unresolved problem(s).");
            foreach (var f in Fixed.Take(12)) lines.Add("✓ " + f);
            foreach (var w in Warnings.Distinct().Take(8)) lines.Add("• " + w);
            foreach (var p in Problems.Distinct().Take(12)) lines.Add("✕ " + p);
            if (Problems.Count > 12) lines.Add("…and " + (Problems.Count - 12) + " more. See Console for the full log.");
            return string.Join(Environment.NewLine, lines);
        }
    }
}
