/*
 * Scans a profile's mods folder for jar files and reads each fabric.mod.json, including jars
 * nested under META-INF/jars, into LocalMod records. Analyze checks each record's declared depends
 * and breaks against the profile's game version, Java, loader and the ids every installed mod
 * provides. FixAsync drives the repair in order: rescan, disable duplicates, switch or pick a
 * loader, identify top-level files on Modrinth by SHA-1, follow their required dependencies, then
 * repeatedly analyze and install missing ids until a pass installs nothing. One Context per run
 * carries the caches, visited sets and the growing report. Every file change is followed by
 * RefreshScan so later checks see the current folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BloodLauncher
{
    /// <summary>
    /// Holds no mutable static state apart from reading the fixed slug table; everything a run
    /// accumulates lives in the Context that FixAsync creates.
    /// </summary>
    public static class DependencyResolver
    {
        /// <summary>
        /// Maps mod ids to Modrinth project slugs. Lookups ignore case, so "jade" finds "Jade".
        /// Several ids share one slug; for example "cloth_config" and "cloth-config" both give
        /// "cloth-config".
        /// </summary>
        private static readonly Dictionary<string, string> KnownSlugs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "fabric", "fabric-api" }, { "fabric-api", "fabric-api" }, { "cloth-config", "cloth-config" }, { "cloth_config", "cloth-config" },
            { "architectury", "architectury-api" }, { "midnightlib", "midnightlib" }, { "owo", "owo-lib" }, { "owo-lib", "owo-lib" },
            { "yet_another_config_lib_v3", "yacl" }, { "yetanotherconfiglib", "yacl" }, { "bookshelf", "bookshelf-lib" }, { "trinkets", "trinkets" },
            { "geckolib", "geckolib" }, { "playeranimator", "playeranimator" }, { "player-animator", "playeranimator" }, { "pehkui", "pehkui" },
            { "cardinal-components-api", "cardinal-components-api" }, { "sodium", "sodium" }, { "iris", "iris" }, { "lithium", "lithium" },
            { "ferritecore", "ferrite-core" }, { "entity_texture_features", "entity-texture-features" }, { "entity_model_features", "entity-model-features" },
            { "modmenu", "modmenu" }, { "appleskin", "appleskin" }, { "Jade", "Jade" }
        };

        /// <summary>
        /// Returns an empty string for null or unlisted ids. Project turns a blank slug into null
        /// without a request, so FindProject then falls back to the raw id.
        /// </summary>
        public static string KnownSlug(string modId)
        {
            return KnownSlugs.TryGetValue(modId ?? string.Empty, out var slug) ? slug : string.Empty;
        }

        /// <summary>
        /// One id and version that a mod makes available. Each mod yields its own id plus one entry
        /// per extra "provides" id, so dependencies on an alias still match.
        /// </summary>
        private sealed class Provider
        {
            public LocalMod Mod;
            public string Id = string.Empty;
            public string Version = string.Empty;
        }

        /// <summary>
        /// Per-run state shared by every step of FixAsync; it is never reused across runs, so
        /// cached misses and attempted projects reset on each call.
        /// </summary>
        private sealed class Context
        {
            public Profile Profile;
            public Action<string> Progress;
            public CancellationToken Cancellation;
            /// <summary>
            /// Set whenever a network step fails. The run continues on local data after that.
            /// </summary>
            public bool OnlineFailed;
            public DependencyReport Report = new DependencyReport();
            public List<LocalMod> Mods = new List<LocalMod>();
            /// <summary>
            /// Project ids known to be present. Required dependencies on these are skipped, and
            /// "incompatible" declarations against them become problems. Entries are only ever
            /// added.
            /// </summary>
            public readonly HashSet<string> InstalledProjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keyed by the SHA-1 hex sent to version_files; each value is the matching version
            /// object from the response.
            /// </summary>
            public readonly Dictionary<string, object> VersionsByHash = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Caches null results too, so a project that is missing or rejected is not requested
            /// again. Successful results are stored under both the requested slug and the returned
            /// id.
            /// </summary>
            public readonly Dictionary<string, object> ProjectCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Key is "projectId|game|loader". The value is the filtered but unsorted list, because
            /// each caller sorts it against its own constraints.
            /// </summary>
            public readonly Dictionary<string, List<object>> VersionCache = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each version's dependencies are walked at most once, which stops cycles between
            /// projects.
            /// </summary>
            public readonly HashSet<string> VisitedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each project gets one install attempt per run, even when that attempt fails. This is
            /// what bounds the retry loop in FixAsync.
            /// </summary>
            public readonly HashSet<string> Attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public void Say(string text) { Log.Write(text); if (Progress != null) Progress(text); }
        }

        /// <summary>
        /// Normalises a value that is either one string or a list. List elements are converted with
        /// the invariant culture and blank ones are dropped, so ["*", ""] becomes ["*"]. A single
        /// string is kept as is, even when blank.
        /// </summary>
        private static string[] Values(object value)
        {
            if (value is string) return new[] { (string)value };
            return J.Arr(value).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        }

        /// <summary>
        /// Turns an object of id to range(s) into lower-cased keys. If two keys differ only in
        /// case, the later one overwrites the earlier.
        /// </summary>
        private static Dictionary<string, string[]> ReadRanges(object raw)
        {
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in J.Obj(raw)) result[pair.Key.ToLowerInvariant()] = Values(pair.Value);
            return result;
        }

        /// <summary>
        /// Returns null when the declared size is negative or above the limit. It also gives up as
        /// soon as the decompressed bytes would pass the limit, so a wrong size header cannot make
        /// it buffer more than the limit.
        /// </summary>
        private static string ReadEntry(ZipArchiveEntry entry, int limit)
        {
            if (entry.Length < 0 || entry.Length > limit) return null;
            using (var input = entry.Open())
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[16384];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (memory.Length + read > limit) return null;
                    memory.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        /// <summary>
        /// Leaves the caller's stream open. Depth 0 is a file in the mods folder. Nested jars reuse
        /// the outer path and file name and are flagged as embedded, so duplicate checks and
        /// hashing treat them as part of their host file.
        /// </summary>
        private static void ParseJar(Stream stream, string path, string fileName, bool embedded, int depth, List<LocalMod> output)
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var entry = archive.GetEntry("fabric.mod.json");
                if (entry != null)
                {
                    // Capped at 1 MiB. A larger or unreadable entry yields no record, but nested
                    // jars are still scanned.
                    string raw = ReadEntry(entry, 1048576);
                    if (raw != null)
                    {
                        try
                        {
                            // Any parse failure is swallowed. The jar then adds no record of its
                            // own but still falls through to the nested-jar scan.
                            object root = J.Parse(raw);
                            string id = J.S(root, "id", string.Empty).Trim();
                            // The id must start with a letter or digit and be 1 to 128 characters
                            // from letters, digits, '.', '_' and '-'. Any other id drops the whole
                            // record.
                            if (Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$"))
                            {
                                var mod = new LocalMod
                                {
                                    Path = path,
                                    FileName = fileName,
                                    Id = id.ToLowerInvariant(),
                                    Name = J.S(root, "name", id),
                                    Version = J.S(root, "version", string.Empty),
                                    Embedded = embedded
                                };
                                // The environment may be a string or a list, and a missing value
                                // becomes "*". A list is joined with commas, so
                                // ["client","server"] becomes "client,server", which Analyze's
                                // exact "server" test does not flag.
                                string[] env = Values(J.Get(root, "environment"));
                                mod.Environment = env.Length == 0 ? "*" : string.Join(",", env);
                                // Registers the mod's own id with its declared version, so
                                // ProvidedVersions always contains the mod itself.
                                mod.ProvidedVersions[mod.Id] = mod.Version;
                                foreach (object provided in J.Arr(J.Get(root, "provides")))
                                {
                                    // A provides entry may be a plain string, which takes the
                                    // mod's version, or an object with an id and an optional
                                    // version.
                                    string providedId = provided is string ? (string)provided : J.S(provided, "id", string.Empty);
                                    string providedVersion = provided is string ? mod.Version : J.S(provided, "version", mod.Version);
                                    if (!string.IsNullOrWhiteSpace(providedId)) { providedId = providedId.Trim().ToLowerInvariant(); mod.Provides.Add(providedId); mod.ProvidedVersions[providedId] = providedVersion; }
                                }
                                foreach (var pair in ReadRanges(J.Get(root, "depends"))) mod.Depends[pair.Key] = pair.Value;
                                foreach (var pair in ReadRanges(J.Get(root, "breaks"))) mod.Breaks[pair.Key] = pair.Value;
                                output.Add(mod);
                            }
                        }
                        catch { }
                    }
                }
                // Only depths 0, 1 and 2 are parsed, and jars found at depth 2 are not opened
                // further.
                if (depth >= 2) return;
                var nestedJars = 0;
                foreach (var child in archive.Entries)
                {
                    if (!child.FullName.StartsWith("META-INF/jars/", StringComparison.OrdinalIgnoreCase) || !child.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                    // The counter is incremented before the size test, so oversized entries also
                    // count toward the 256-entry cap. Entries above 64 MiB are skipped.
                    if (++nestedJars > 256 || child.Length < 0 || child.Length > 64L * 1048576L) continue;
                    // Each nested jar is copied whole into memory and rewound before being opened
                    // as its own archive. A failure skips only that one jar.
                    try { using (var input = child.Open()) using (var nested = new MemoryStream()) { input.CopyTo(nested); nested.Position = 0; ParseJar(nested, path, fileName, true, depth + 1, output); } }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Files are sorted case-insensitively so results come out in a stable order. More than 500
        /// jars throws IOException, which reaches FixAsync's caller. Files over 1 GiB and jars that
        /// fail to open are skipped without notice.
        /// </summary>
        public static List<LocalMod> Scan(Profile profile)
        {
            var mods = new List<LocalMod>();
            string folder = Path.Combine(Disk.Instance(profile), "mods");
            if (!Directory.Exists(folder)) return mods;
            var files = Directory.GetFiles(folder, "*.jar").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length > 500) throw new IOException("This profile has more than 500 mod files; dependency scanning stopped safely.");
            foreach (string file in files)
            {
                var info = new FileInfo(file);
                if (info.Length > 1024L * 1048576L) continue;
                try { using (var input = File.OpenRead(file)) ParseJar(input, file, info.Name, false, 0, mods); }
                catch { }
            }
            return mods;
        }

        /// <summary>
        /// Flattens mods into provider entries. For example, mod "foo" 1.0 that provides "bar"
        /// yields (foo, 1.0) and (bar, 1.0). The self entry in ProvidedVersions is skipped, so it
        /// is not added twice.
        /// </summary>
        private static List<Provider> Providers(IEnumerable<LocalMod> mods)
        {
            var result = new List<Provider>();
            foreach (var mod in mods)
            {
                result.Add(new Provider { Id = mod.Id, Version = mod.Version, Mod = mod });
                foreach (var provided in mod.ProvidedVersions)
                    if (!string.Equals(provided.Key, mod.Id, StringComparison.OrdinalIgnoreCase)) result.Add(new Provider { Id = provided.Key, Version = provided.Value, Mod = mod });
            }
            return result;
        }

        /// <summary>
        /// An explicit profile loader version wins, then the pinned loader for the game version,
        /// and otherwise an empty string, which callers treat as unknown.
        /// </summary>
        private static string EffectiveLoaderVersion(Profile profile)
        {
            if (!string.IsNullOrWhiteSpace(profile.LoaderVersion)) return profile.LoaderVersion;
            Pin pin;
            return GameInstall.Pins.TryGetValue(profile.Game, out pin) ? pin.Loader : string.Empty;
        }

        /// <summary>
        /// For example ["&gt;=1.20", "1.19.x"] becomes "&gt;=1.20 or 1.19.x"; null or empty becomes
        /// "any version".
        /// </summary>
        private static string FormatRanges(string[] ranges)
        {
            return ranges == null || ranges.Length == 0 ? "any version" : string.Join(" or ", ranges);
        }

        /// <summary>
        /// Reads the profile and global settings and never changes files. Scanned counts only
        /// top-level files. The Missing entries it returns drive FixAsync's install loop.
        /// </summary>
        public static DependencyReport Analyze(Profile profile, List<LocalMod> mods)
        {
            var report = new DependencyReport { Scanned = mods.Count(x => !x.Embedded) };
            if (mods.Count == 0) return report;
            var providers = Providers(mods);
            // Quilt counts as Fabric-compatible here. Any other non-vanilla loader is reported as
            // unable to load the mods.
            bool fabricFamily = profile.Loader == "fabric" || profile.Loader == "quilt";
            if (profile.Loader == "vanilla") report.Problems.Add("Fabric mods are installed in a Vanilla profile; switch this profile to Fabric before launch.");
            else if (!fabricFamily) report.Problems.Add("Fabric mods are installed in a " + profile.Loader + " profile and will not load there.");
            // Only top-level files are grouped, so a library embedded in several mods is not
            // reported as a duplicate.
            foreach (var group in mods.Where(x => !x.Embedded).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
                report.Problems.Add("Duplicate mod ID '" + group.Key + "': " + string.Join(", ", group.Select(x => x.FileName)) + ". Keep only one compatible file.");

            string loaderVersion = EffectiveLoaderVersion(profile);
            foreach (var mod in mods)
            {
                // This is an exact match, so a list such as "client,server" is not treated as
                // server-only.
                if (string.Equals(mod.Environment, "server", StringComparison.OrdinalIgnoreCase)) report.Warnings.Add(mod.Name + " is marked server-only; the client will not load it.");
                foreach (var pair in mod.Depends)
                {
                    // The ids "minecraft", "java" and "fabricloader" are checked against the
                    // profile itself. Every other id is looked up among the installed providers.
                    string dependency = pair.Key.ToLowerInvariant();
                    string[] ranges = pair.Value;
                    if (dependency == "minecraft")
                    {
                        if (!ModVersioning.Satisfies(profile.Game, ranges)) report.Problems.Add(mod.Name + " needs Minecraft " + FormatRanges(ranges) + "; this profile is " + profile.Game + ".");
                        continue;
                    }
                    if (dependency == "java")
                    {
                        // The required Java major number is tested as a version string. For
                        // example, a game needing 21 fails a mod range of "<=17".
                        int java = GameInstall.RequiredJava(profile.Game);
                        if (!ModVersioning.Satisfies(java.ToString(CultureInfo.InvariantCulture), ranges))
                        {
                            string text = mod.Name + " needs Java " + FormatRanges(ranges) + "; this profile normally uses Java " + java + ".";
                            // With no manual Java path this is a problem. With one set, it becomes
                            // a warning, because that runtime is checked at launch.
                            if (string.IsNullOrWhiteSpace(Disk.State.Settings.JavaPath)) report.Problems.Add(text); else report.Warnings.Add(text + " Your manually selected runtime will be checked at launch.");
                        }
                        continue;
                    }
                    if (dependency == "fabricloader")
                    {
                        // A non-Fabric profile is a problem, and an unknown loader version is only
                        // a warning. Otherwise the known version is tested against the ranges.
                        if (!fabricFamily) report.Problems.Add(mod.Name + " needs Fabric Loader " + FormatRanges(ranges) + ".");
                        else if (loaderVersion.Length == 0) report.Warnings.Add(mod.Name + " needs Fabric Loader " + FormatRanges(ranges) + "; the newest compatible loader is selected during setup.");
                        else if (!ModVersioning.Satisfies(loaderVersion, ranges)) report.Problems.Add(mod.Name + " needs Fabric Loader " + FormatRanges(ranges) + "; this profile uses " + loaderVersion + ".");
                        continue;
                    }
                    // A dependency counts as missing when no provider has the id, or when none of
                    // the matching versions fits. Both cases add a Missing entry for FixAsync.
                    var found = providers.Where(x => string.Equals(x.Id, dependency, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (found.Length == 0 || !found.Any(x => ModVersioning.Satisfies(x.Version, ranges)))
                    {
                        report.Missing.Add(new MissingDependency { ModId = dependency, Ranges = ranges, RequiredBy = mod.Name });
                        report.Problems.Add(mod.Name + " requires '" + dependency + "' " + FormatRanges(ranges) + (found.Length == 0 ? ", which is not installed." : "; installed version(s): " + string.Join(", ", found.Select(x => x.Version).Distinct()) + "."));
                    }
                }
                foreach (var pair in mod.Breaks)
                {
                    // A break is reported only when an installed provider, embedded ones included,
                    // has a version inside the declared range.
                    var conflict = providers.Where(x => string.Equals(x.Id, pair.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (conflict.Any(x => ModVersioning.Satisfies(x.Version, pair.Value))) report.Problems.Add(mod.Name + " declares a hard incompatibility with installed '" + pair.Key + "' " + FormatRanges(pair.Value) + ". Remove one of the two mods.");
                }
            }
            // Removes repeated messages, such as the same problem raised by a mod and an embedded
            // copy of it.
            report.Problems = report.Problems.Distinct().ToList();
            report.Warnings = report.Warnings.Distinct().ToList();
            return report;
        }

        /// <summary>
        /// Detects a 404 by its message text. Every other IOException passes through to the caller.
        /// </summary>
        private static bool IsHttp404(IOException error)
        {
            return error != null && error.Message.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns a 404 into null so callers can treat it as "not found". Other failures reach the
        /// caller's catch, which in FixAsync stops all further lookups.
        /// </summary>
        private static async Task<object> TryJson(string url, CancellationToken ct)
        {
            try { return await Net.Json(url, ct).ConfigureAwait(false); }
            catch (IOException error) when (IsHttp404(error)) { return null; }
        }

        /// <summary>
        /// Keeps only versions whose status is "listed", empty or absent. It then orders them:
        /// those meeting every constraint first, then release before beta before the rest, then
        /// newest first. For example, a beta 2.0 inside the range comes before a release 1.0
        /// outside it. Unparsable dates sort last.
        /// </summary>
        private static List<object> SortVersions(IEnumerable<object> versions, List<string[]> constraints)
        {
            Func<object, int> rank = version => { string type = J.S(version, "version_type", "release"); return type == "release" ? 0 : type == "beta" ? 1 : 2; };
            Func<object, DateTimeOffset> date = version => { DateTimeOffset value; return DateTimeOffset.TryParse(J.S(version, "date_published", string.Empty), out value) ? value : DateTimeOffset.MinValue; };
            return versions.Where(version => { string status = J.S(version, "status", "listed"); return status.Length == 0 || status == "listed"; })
                .OrderBy(version => constraints != null && constraints.Count > 0 && !ModVersioning.SatisfiesAll(J.S(version, "version_number", string.Empty), constraints) ? 1 : 0)
                .ThenBy(rank).ThenByDescending(date).ToList();
        }

        /// <summary>
        /// An empty game or loader list counts as no restriction. Quilt profiles look for "fabric"
        /// versions.
        /// </summary>
        private static bool VersionSupports(Context context, object version)
        {
            string[] games = Values(J.Get(version, "game_versions"));
            if (games.Length > 0 && !games.Contains(context.Profile.Game, StringComparer.OrdinalIgnoreCase)) return false;
            string[] loaders = Values(J.Get(version, "loaders"));
            string wanted = context.Profile.Loader == "quilt" ? "fabric" : context.Profile.Loader;
            return loaders.Length == 0 || loaders.Contains(wanted, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A 404 is cached as an empty list. The cached list is sorted again on each call, because
        /// constraints differ between callers.
        /// </summary>
        private static async Task<List<object>> CompatibleVersions(Context context, string projectId, List<string[]> constraints)
        {
            string cacheKey = projectId + "|" + context.Profile.Game + "|" + context.Profile.Loader;
            List<object> all;
            if (!context.VersionCache.TryGetValue(cacheKey, out all))
            {
                string loader = context.Profile.Loader == "quilt" ? "fabric" : context.Profile.Loader;
                // The loader and the game version are each sent as a one-element JSON array, then
                // URL-escaped into the query.
                string url = "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(projectId) + "/version?loaders=" + Uri.EscapeDataString(J.Stringify(new[] { loader })) + "&game_versions=" + Uri.EscapeDataString(J.Stringify(new[] { context.Profile.Game }));
                object raw = await TryJson(url, context.Cancellation).ConfigureAwait(false);
                all = raw == null ? new List<object>() : J.Arr(raw).Where(version => VersionSupports(context, version)).ToList();
                context.VersionCache[cacheKey] = all;
            }
            return SortVersions(all, constraints);
        }

        /// <summary>
        /// A blank slug returns null without a request. Results whose project_type is not "mod", or
        /// that have no id, are rejected and cached as null under the requested key.
        /// </summary>
        private static async Task<object> Project(Context context, string slugOrId)
        {
            if (string.IsNullOrWhiteSpace(slugOrId)) return null;
            object cached;
            if (context.ProjectCache.TryGetValue(slugOrId, out cached)) return cached;
            object value = await TryJson("https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(slugOrId), context.Cancellation).ConfigureAwait(false);
            if (value != null)
            {
                string type = J.S(value, "project_type", string.Empty);
                if (type.Length > 0 && type != "mod") value = null;
                else if (J.S(value, "id", string.Empty).Length == 0) value = null;
            }
            context.ProjectCache[slugOrId] = value;
            if (value != null) context.ProjectCache[J.S(value, "id", string.Empty)] = value;
            return value;
        }

        /// <summary>
        /// Lower-cases the text and strips every character except a to z and 0 to 9. For example,
        /// "Cloth Config" and "cloth-config" both become "clothconfig".
        /// </summary>
        private static string NormalizeName(string value)
        {
            return Regex.Replace((value ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]", string.Empty);
        }

        /// <summary>
        /// Rebuilds the providers from the current Mods on each call, so it sees files downloaded
        /// since the last rescan. One provider must satisfy every constraint set at once.
        /// </summary>
        private static bool ProviderSatisfies(Context context, string modId, List<string[]> constraints)
        {
            return Providers(context.Mods).Any(provider => string.Equals(provider.Id, modId, StringComparison.OrdinalIgnoreCase) && ModVersioning.SatisfiesAll(provider.Version, constraints));
        }

        /// <summary>
        /// Replaces Mods with a fresh scan of the folder and updates the Scanned count.
        /// InstalledProjects is only added to, so entries stay even after a file is removed.
        /// </summary>
        private static void RefreshScan(Context context)
        {
            context.Mods = Scan(context.Profile);
            context.Report.Scanned = context.Mods.Count(x => !x.Embedded);
            foreach (var mod in context.Mods) if (mod.ModrinthProjectId.Length > 0) context.InstalledProjects.Add(mod.ModrinthProjectId);
        }

        /// <summary>
        /// Renames instead of deleting. The UTC tick suffix keeps repeated disables of the same
        /// file name from colliding, and the renamed file no longer has a .jar extension, so Scan
        /// skips it. A path that is already gone is ignored.
        /// </summary>
        private static void DisableFile(Context context, string path, string reason)
        {
            if (!File.Exists(path)) return;
            string target = path + ".disabled-blood-" + DateTime.UtcNow.Ticks;
            File.Move(path, target);
            context.Report.Fixed.Add("Disabled " + Path.GetFileName(path) + " (" + reason + ").");
            context.Say("Disabled incompatible/duplicate mod file: " + Path.GetFileName(path));
        }

        /// <summary>
        /// Each duplicate id keeps one file. Files whose minecraft range accepts the profile game
        /// version, or that have no such range, come first. Ties go to the highest version, then
        /// the newest write time. For example, in a 1.21 profile a 1.21 build with a lower version
        /// number beats a 1.20 build. Every other file in the group is disabled, and the folder is
        /// always rescanned afterwards.
        /// </summary>
        private static void FixDuplicates(Context context)
        {
            foreach (var group in context.Mods.Where(x => !x.Embedded).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).ToList())
            {
                var keep = group.OrderByDescending(mod => { string[] ranges; return !mod.Depends.TryGetValue("minecraft", out ranges) || ModVersioning.Satisfies(context.Profile.Game, ranges); }).ThenByDescending(mod => mod.Version, Comparer<string>.Create(ModVersioning.Compare)).ThenByDescending(mod => File.GetLastWriteTimeUtc(mod.Path)).First();
                foreach (var mod in group.Where(x => !string.Equals(x.Path, keep.Path, StringComparison.OrdinalIgnoreCase))) DisableFile(context, mod.Path, "duplicate '" + group.Key + "'; kept " + keep.FileName);
            }
            RefreshScan(context);
        }

        /// <summary>
        /// First switches a Vanilla profile that holds mods to Fabric. Then, for Fabric profiles
        /// only, it picks a stable loader that meets every mod's fabricloader range when the
        /// current one does not.
        /// </summary>
        private static async Task EnsureLoader(Context context)
        {
            Profile profile = context.Profile;
            if (context.Mods.Count > 0 && profile.Loader == "vanilla")
            {
                Pin pin;
                bool hasPin = GameInstall.Pins.TryGetValue(profile.Game, out pin);
                profile.Loader = "fabric";
                profile.LoaderVersion = hasPin ? pin.Loader : string.Empty;
                // The Blood flag stays on only when a pin exists and either the profile already
                // had it or a "bloodclient" mod is present.
                profile.Blood = hasPin && (profile.Blood || context.Mods.Any(x => x.Id == "bloodclient"));
                Disk.Save();
                string plan = Path.Combine(Disk.Instance(profile), ".blood-launch-plan.json");
                // Removes the saved launch plan built for the previous loader setup.
                if (File.Exists(plan)) File.Delete(plan);
                context.Report.LoaderChanged = true;
                context.Report.Fixed.Add("Switched this profile from Vanilla to Fabric because Fabric mods are installed.");
                context.Say("Fabric mods found: profile switched to Fabric" + (profile.LoaderVersion.Length > 0 ? " " + profile.LoaderVersion : string.Empty) + ".");
            }
            if (profile.Loader != "fabric") return;
            // Collects the fabricloader ranges from every record, embedded ones included. The
            // chosen loader must satisfy all of them.
            var constraints = context.Mods.SelectMany(mod => mod.Depends.Where(pair => pair.Key == "fabricloader").Select(pair => pair.Value)).ToList();
            if (constraints.Count == 0) return;
            string current = EffectiveLoaderVersion(profile);
            // Nothing changes when the loader version is unknown or already fits every range.
            if (current.Length == 0 || ModVersioning.SatisfiesAll(current, constraints)) return;
            Pin pinned;
            // A Blood profile whose game version has a pin only gets a warning and keeps its
            // loader.
            bool pinnedProfile = GameInstall.Pins.TryGetValue(profile.Game, out pinned) && profile.Blood;
            if (pinnedProfile)
            {
                context.Report.Warnings.Add("A mod asks for a Fabric Loader outside Blood's pinned/tested range for " + profile.Game + "; the launcher will not silently replace the pinned loader.");
                return;
            }
            try
            {
                object loaders = await Net.Json("https://meta.fabricmc.net/v2/versions/loader/" + Uri.EscapeDataString(profile.Game), context.Cancellation).ConfigureAwait(false);
                // Takes the first entry, in the order the meta service returns them, that has a
                // version, is stable (a missing flag counts as stable) and fits every range. When
                // none qualifies, the profile is left unchanged.
                object loader = J.Arr(loaders).FirstOrDefault(item => { object metadata = J.Get(item, "loader"); string version = J.S(metadata, "version", string.Empty); return version.Length > 0 && J.B(metadata, "stable", true) && ModVersioning.SatisfiesAll(version, constraints); });
                if (loader == null) return;
                profile.LoaderVersion = J.S(J.Get(loader, "loader"), "version", string.Empty);
                Disk.Save();
                string plan = Path.Combine(Disk.Instance(profile), ".blood-launch-plan.json");
                if (File.Exists(plan)) File.Delete(plan);
                context.Report.LoaderChanged = true;
                context.Report.Fixed.Add("Selected Fabric Loader " + profile.LoaderVersion + " to satisfy installed mods.");
                context.Say("Selected compatible Fabric Loader " + profile.LoaderVersion + ".");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { context.OnlineFailed = true; context.Report.Warnings.Add("Could not check Fabric Loader versions online: " + error.Message); }
        }

        /// <summary>
        /// Hashes one record per top-level file, since embedded records share their host's path.
        /// All distinct hashes go in a single POST. Hashing runs outside the try, so a hashing
        /// error propagates out of FixAsync.
        /// </summary>
        private static async Task IdentifyLocalMods(Context context)
        {
            var local = context.Mods.Where(x => !x.Embedded).GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
            if (local.Count == 0) return;
            foreach (var mod in local) mod.Sha1 = Disk.Hash(mod.Path, "SHA1");
            try
            {
                var raw = await Net.PostJson("https://api.modrinth.com/v2/version_files", new Dictionary<string, object> { { "hashes", local.Select(x => x.Sha1).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() }, { "algorithm", "sha1" } }, context.Cancellation).ConfigureAwait(false);
                foreach (var pair in J.Obj(raw)) context.VersionsByHash[pair.Key] = pair.Value;
                // Copies the matched project and version ids onto every record with the same path,
                // embedded ones included, and adds each project to InstalledProjects.
                foreach (var mod in context.Mods) { var file = local.FirstOrDefault(x => string.Equals(x.Path, mod.Path, StringComparison.OrdinalIgnoreCase)); object version; if (file != null && context.VersionsByHash.TryGetValue(file.Sha1, out version)) { mod.Sha1 = file.Sha1; mod.ModrinthProjectId = J.S(version, "project_id", string.Empty); mod.ModrinthVersionId = J.S(version, "id", string.Empty); if (mod.ModrinthProjectId.Length > 0) context.InstalledProjects.Add(mod.ModrinthProjectId); } }
                int identified = local.Count(x => x.ModrinthProjectId.Length > 0);
                if (identified > 0) context.Say("Identified " + identified + " installed mod file(s) on Modrinth by hash; checking their declared dependencies…");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { context.OnlineFailed = true; context.Report.Warnings.Add("Modrinth file identification was unavailable, so only local JAR metadata could be checked: " + error.Message); }
        }

        /// <summary>
        /// Walks a Modrinth version's declared dependencies. Depth is capped at 8 and each version
        /// id is visited once. Each install passes the current depth on, and InstallProjectVersion
        /// calls back with depth + 1.
        /// </summary>
        private static async Task EnsureModrinthDependencies(Context context, object version, int depth)
        {
            string id = J.S(version, "id", string.Empty);
            if (depth > 8 || id.Length == 0 || !context.VisitedVersions.Add(id)) return;
            foreach (object dependency in J.Arr(J.Get(version, "dependencies")))
            {
                string type = J.S(dependency, "dependency_type", string.Empty);
                string project = J.S(dependency, "project_id", string.Empty);
                string versionId = J.S(dependency, "version_id", string.Empty);
                if (type == "incompatible")
                {
                    // An "incompatible" dependency only adds a problem, and only when that project
                    // is already installed. Nothing is removed.
                    if (project.Length > 0 && context.InstalledProjects.Contains(project)) context.Report.Problems.Add(J.S(version, "name", "A selected mod") + " is marked incompatible with an installed Modrinth project (" + project + ").");
                    continue;
                }
                if (type != "required") continue;
                // When a dependency gives only a version id, the project is resolved through that
                // version; a 404 leaves the project blank.
                if (project.Length == 0 && versionId.Length > 0) { object exact = await TryJson("https://api.modrinth.com/v2/version/" + Uri.EscapeDataString(versionId), context.Cancellation).ConfigureAwait(false); if (exact != null) project = J.S(exact, "project_id", string.Empty); }
                // A required dependency with no resolvable project is reported as external and
                // skipped.
                if (project.Length == 0) { string file = J.S(dependency, "file_name", string.Empty); context.Report.Warnings.Add("A Modrinth version declares an external dependency" + (file.Length > 0 ? " (" + file + ")" : string.Empty) + " that cannot be downloaded automatically."); continue; }
                if (context.InstalledProjects.Contains(project)) continue;
                await InstallProjectVersion(context, project, versionId, string.Empty, null, "required by " + J.S(version, "name", "a Modrinth mod"), depth, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fabric API on a pinned Blood profile installs only the pinned version and then disables
        /// the other fabric-api jars. Every other id goes through FindProject and the best
        /// compatible version.
        /// </summary>
        private static async Task<bool> InstallMissing(Context context, string modId, List<string[]> constraints, string requiredBy)
        {
            if (modId == "fabric" || modId == "fabric-api")
            {
                Pin pin;
                if (context.Profile.Blood && GameInstall.Pins.TryGetValue(context.Profile.Game, out pin))
                {
                    // When the pin falls outside the requested ranges, the function warns and
                    // installs nothing, so the pin is kept.
                    if (!ModVersioning.SatisfiesAll(pin.Api, constraints)) { context.Report.Warnings.Add(requiredBy + " needs Fabric API outside Blood's pinned " + pin.Api + " for " + context.Profile.Game + "; the pin was not replaced."); return false; }
                    object apiProject = await Project(context, "fabric-api").ConfigureAwait(false);
                    if (apiProject == null) return false;
                    string modFolder = Path.Combine(Disk.Instance(context.Profile), "mods");
                    List<object> versions = await CompatibleVersions(context, J.S(apiProject, "id", string.Empty), constraints).ConfigureAwait(false);
                    // The pin must match version_number exactly among the listed compatible
                    // versions. Otherwise the function returns false without a warning.
                    object pinnedVersion = versions.FirstOrDefault(item => J.S(item, "version_number", string.Empty) == pin.Api);
                    if (pinnedVersion == null) return false;
                    // This snapshot is only used to decide whether to warn that an existing Fabric
                    // API was replaced.
                    string before = Directory.Exists(modFolder) ? string.Join("|", Directory.GetFiles(modFolder, "fabric-api-*.jar")) : string.Empty;
                    // Passes exact so that no other version is chosen when the pinned one has no
                    // usable file.
                    bool ok = await InstallProjectVersion(context, J.S(apiProject, "id", string.Empty), J.S(pinnedVersion, "id", string.Empty), modId, constraints, "Blood's pinned Fabric API", 0, true).ConfigureAwait(false);
                    if (ok)
                    {
                        // The first fabric-api record meeting the ranges is kept. Every other file
                        // matching "fabric-api-*.jar" is then disabled, selected by file name
                        // rather than mod id.
                        string keep = context.Mods.Where(x => x.Id == "fabric-api" && ModVersioning.SatisfiesAll(x.Version, constraints)).Select(x => x.Path).FirstOrDefault() ?? string.Empty;
                        foreach (string old in Directory.GetFiles(modFolder, "fabric-api-*.jar"))
                            if (!string.Equals(old, keep, StringComparison.OrdinalIgnoreCase)) DisableFile(context, old, "not Blood's pinned Fabric API");
                        RefreshScan(context);
                        if (before.Length > 0) context.Report.Warnings.Add("Fabric API was normalised to Blood's tested pin for this profile.");
                    }
                    return ok;
                }
            }
            object project = await FindProject(context, modId).ConfigureAwait(false);
            // No project is installed unless one can be matched exactly; the function warns and
            // returns false.
            if (project == null) { context.Report.Warnings.Add("No exact Modrinth project could be proven for Fabric mod ID '" + modId + "'; nothing was guessed or downloaded."); return false; }
            return await InstallProjectVersion(context, J.S(project, "id", string.Empty), string.Empty, modId, constraints, "required by " + requiredBy, 0, false).ConfigureAwait(false);
        }

        /// <summary>
        /// The order of steps matters. Duplicates are resolved before the loader is chosen, so its
        /// ranges come from the kept files, and files are identified before their Modrinth
        /// dependencies are followed. A null profile throws IOException.
        /// </summary>
        public static async Task<DependencyReport> FixAsync(Profile profile, Action<string> progress, CancellationToken ct)
        {
            if (profile == null) throw new IOException("Select a profile first.");
            var context = new Context { Profile = profile, Progress = progress, Cancellation = ct };
            RefreshScan(context);
            FixDuplicates(context);
            await EnsureLoader(context).ConfigureAwait(false);
            await IdentifyLocalMods(context).ConfigureAwait(false);
            try
            {
                // Follows the declared dependencies of every version matched by hash, before any
                // local metadata gaps are filled.
                foreach (object version in context.VersionsByHash.Values.ToList()) await EnsureModrinthDependencies(context, version, 0).ConfigureAwait(false);
                // Repeats while any install succeeded, since a new jar can declare new
                // dependencies. The loop ends because an install can return true only for a
                // project not yet in Attempted, and there are finitely many projects.
                for (bool again = true; again;)
                {
                    again = false;
                    foreach (var group in Analyze(profile, context.Mods).Missing.GroupBy(x => x.ModId, StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        // Merges the ranges from every mod needing this id. An id that some
                        // installed provider already satisfies on all of them is skipped.
                        var constraints = group.Select(x => x.Ranges).ToList();
                        if (!ProviderSatisfies(context, group.Key, constraints) && await InstallMissing(context, group.Key, constraints, string.Join(", ", group.Select(x => x.RequiredBy).Distinct())).ConfigureAwait(false)) again = true;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { context.OnlineFailed = true; context.Report.Warnings.Add("Modrinth look-ups stopped, so nothing more was downloaded: " + error.Message); }
            // A second duplicate pass covers copies that downloads may have brought in. The final
            // report comes from a fresh Analyze.
            FixDuplicates(context);
            var report = Analyze(profile, context.Mods);
            report.LoaderChanged = context.Report.LoaderChanged;
            report.Fixed.AddRange(context.Report.Fixed);
            // The run's own warnings and problems are placed before the fresh ones, and repeated
            // messages are dropped.
            report.Warnings = context.Report.Warnings.Concat(report.Warnings).Distinct().ToList();
            report.Problems = context.Report.Problems.Concat(report.Problems).Distinct().ToList();
            context.Say("Dependency check finished: " + report.Fixed.Count + " fix(es), " + report.Problems.Count + " problem(s).");
            return report;
        }

        /// <summary>
        /// Tries the known slug, then the raw id as a slug or project id, then a search. A search
        /// result is accepted only when exactly one hit's slug or title normalises to the id; no
        /// match or several matches return null. For example, "yet_another_config_lib_v3" resolves
        /// through its known slug "yacl".
        /// </summary>
        private static async Task<object> FindProject(Context context, string modId)
        {
            object project = await Project(context, KnownSlug(modId)).ConfigureAwait(false) ?? await Project(context, modId).ConfigureAwait(false);
            if (project != null) return project;
            object found = await Packs.SearchProjects(modId, 0, context.Profile.Game, "relevance", "mod", context.Profile.Loader, context.Cancellation).ConfigureAwait(false);
            var hits = J.Arr(J.Get(found, "hits")).Where(hit => NormalizeName(J.S(hit, "slug", string.Empty)) == NormalizeName(modId) || NormalizeName(J.S(hit, "title", string.Empty)) == NormalizeName(modId)).ToList();
            return hits.Count == 1 ? await Project(context, J.S(hits[0], "project_id", string.Empty)).ConfigureAwait(false) : null;
        }

        /// <summary>
        /// Marks the project as attempted before doing anything else, so a failed try is not
        /// repeated.
        /// </summary>
        private static async Task<bool> InstallProjectVersion(Context context, string projectId, string versionId, string modId, List<string[]> constraints, string reason, int depth, bool exact)
        {
            if (projectId.Length == 0 || !context.Attempted.Add(projectId)) return false;
            List<object> versions = await CompatibleVersions(context, projectId, constraints).ConfigureAwait(false);
            // An explicit version id is used only when it appears among the compatible listed
            // versions.
            object version = versions.FirstOrDefault(item => versionId.Length > 0 && J.S(item, "id", string.Empty) == versionId);
            // Without exact, falls back to the first sorted version inside every constraint, or
            // simply the first when there are no constraints. With exact, a missing version leaves
            // no file, which leads to the warning below.
            if (version == null && !exact) version = versions.FirstOrDefault(item => constraints == null || ModVersioning.SatisfiesAll(J.S(item, "version_number", string.Empty), constraints));
            object[] files = J.Arr(J.Get(version, "files")).Where(x => J.S(x, "filename", string.Empty).EndsWith(".jar", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Prefers the jar marked primary, and otherwise the first jar.
            object file = files.FirstOrDefault(x => J.B(x, "primary")) ?? files.FirstOrDefault();
            string name = modId.Length > 0 ? "'" + modId + "'" : "Modrinth project " + projectId;
            if (file == null) { context.Report.Warnings.Add("No Modrinth version of " + name + " (" + reason + ") fits Minecraft " + context.Profile.Game + " / " + context.Profile.Loader + " and the required range; nothing was downloaded."); return false; }
            // Only the file name part of the remote name is used, so any directories in it are
            // dropped before building the target path.
            string path = Disk.Safe(Path.Combine(Disk.Instance(context.Profile), "mods"), Path.GetFileName(J.S(file, "filename", string.Empty)));
            object hashes = J.Get(file, "hashes"); string sha512 = J.S(hashes, "sha512", string.Empty);
            context.Say("Downloading " + Path.GetFileName(path) + " (" + reason + ")…");
            // Checks against the SHA-512 hash when one is given and SHA-1 otherwise, and passes
            // the listed size (0 when absent) along with it.
            await Net.Download(J.S(file, "url", string.Empty), path, sha512.Length > 0 ? sha512 : J.S(hashes, "sha1", string.Empty), sha512.Length > 0 ? "SHA512" : "SHA1", J.N(file, "size", 0), context.Cancellation).ConfigureAwait(false);
            RefreshScan(context);
            // A non-exact download must actually provide the requested id inside the ranges.
            // Otherwise the file is deleted, the folder is rescanned and false is returned. Exact
            // pinned installs skip this check.
            if (!exact && modId.Length > 0 && !ProviderSatisfies(context, modId, constraints))
            {
                File.Delete(path); RefreshScan(context);
                context.Report.Warnings.Add(Path.GetFileName(path) + " does not declare " + name + " in the required range, so it was removed again.");
                return false;
            }
            context.InstalledProjects.Add(projectId);
            context.Report.Fixed.Add("Installed " + Path.GetFileName(path) + " (" + reason + ").");
            // The new version's own dependencies are walked one level deeper, still bounded by the
            // depth cap and by VisitedVersions.
            await EnsureModrinthDependencies(context, version, depth + 1).ConfigureAwait(false);
            return true;
        }
    }
}
