/*
 * Groups the launcher's maintenance actions for a Profile, nearly all of them working inside the
 * folder that Disk.Instance returns for that profile. VerifyInstance and RepairJavaPartials return
 * lists of findings, while CheckPackUpdateAsync, PresenceStatus and ExclusiveState each return one
 * user-facing sentence. SnapshotMods, ExportProfile and ImportProfile copy mods and settings into
 * backups, out to a zip or back in, and throw IOException when a count or size cap is crossed.
 * ImportProfile is the only method here that adds a profile to Disk.State and saves it;
 * CrashReport reads that state and uses Tail to cut logs down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BloodLauncher
{
    public static class Maintenance
    {
        /// <summary>
        /// Builds a checklist in which every line starts with OK, WARN or FAIL padded to six
        /// characters, so lines align; it stops early only when there is no profile or no instance
        /// folder, since every later check lives under that folder.
        /// </summary>
        public static List<string> VerifyInstance(Profile profile)
        {
            var findings = new List<string>();
            if (profile == null)
            {
                findings.Add("FAIL  No profile is selected.");
                return findings;
            }
            string instance = Disk.Instance(profile);
            findings.Add((Directory.Exists(instance) ? "OK    Instance folder exists: " : "FAIL  Instance folder is missing: ") + instance);
            // The found/missing line is already added above, so returning here still leaves one
            // FAIL explaining why nothing else was checked.
            if (!Directory.Exists(instance)) return findings;
            string mods = Path.Combine(instance, "mods");
            int total = 0, unreadable = 0;
            if (Directory.Exists(mods))
            {
                // Only top-level *.jar files count; each is opened as a zip, so 10 jars with one
                // that throws on open gives a FAIL line for it and "9/10"; an archive with zero
                // entries is also counted as unreadable, but gets no line of its own.
                foreach (string jar in Directory.GetFiles(mods, "*.jar"))
                {
                    total++;
                    try
                    {
                        using (ZipArchive zip = ZipFile.OpenRead(jar))
                        {
                            if (zip.Entries.Count == 0) unreadable++;
                        }
                    }
                    catch
                    {
                        unreadable++;
                        findings.Add("FAIL  Unreadable mod JAR: " + Path.GetFileName(jar));
                    }
                }
            }
            // Still added when the mods folder is absent, reporting "0/0".
            findings.Add("OK    Mod JARs readable: " + (total - unreadable) + "/" + total);
            // The bundled-JAR check applies only to Blood profiles on the fabric loader whose game
            // version has a pin; the file name embeds the game version, so Game "1.21.1" looks for
            // bloodclient-0.12.0-alpha.7+mc1.21.1.jar.
            if (profile.Blood && profile.Loader == "fabric" && GameInstall.Pins.ContainsKey(profile.Game))
            {
                string bloodJar = Path.Combine(mods, "bloodclient-0.12.0-alpha.7+mc" + profile.Game + ".jar");
                findings.Add(File.Exists(bloodJar) ? "OK    Bundled Blood 0.12.0-alpha.7 JAR is installed." : "WARN  Blood 0.12.0-alpha.7 JAR is not installed yet; it is copied and hash-verified on Play.");
            }
            string settings = Path.Combine(instance, "config", "bloodclient", "settings.json");
            if (File.Exists(settings))
            {
                // Any exception from reading the file or from J.Parse becomes a FAIL line carrying
                // its message, instead of aborting the whole check.
                try { J.Parse(File.ReadAllText(settings)); findings.Add("OK    Blood settings.json parses."); }
                catch (Exception ex) { findings.Add("FAIL  Blood settings.json does not parse: " + ex.Message); }
            }
            else findings.Add("WARN  Blood settings.json has not been created yet (first launch writes it).");
            string planFile = Path.Combine(instance, ".blood-launch-plan.json");
            findings.Add(File.Exists(planFile) ? "OK    Verified launch-plan cache exists." : "WARN  No launch-plan cache yet; Play will install and verify first.");
            // A non-blank manual Java path takes precedence: when one is set, only that file's
            // existence is checked and the automatic runtime folder is ignored.
            string configuredJava = Disk.State.Settings.JavaPath;
            if (!string.IsNullOrWhiteSpace(configuredJava)) findings.Add((File.Exists(configuredJava) ? "OK    Manual Java executable exists: " : "FAIL  Manual Java executable is missing: ") + configuredJava);
            else
            {
                int needed = GameInstall.RequiredJava(profile.Game);
                string runtime = Disk.Data("runtimes", "java-" + needed);
                // java.exe is searched for at any depth under runtimes/java-N, so a runtime
                // unpacked into a nested folder still counts as present.
                bool present = Directory.Exists(runtime) && Directory.GetFiles(runtime, "java.exe", SearchOption.AllDirectories).Length > 0;
                findings.Add(present ? "OK    Automatic Java " + needed + " runtime is installed." : "WARN  Automatic Java " + needed + " runtime is not downloaded yet; Play/Test Java fetches the verified Azul build.");
            }
            // Disk space is best effort: DriveInfo throws for roots it cannot handle, such as a
            // network share path, and the catch then leaves out the space line.
            try
            {
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(instance))).AvailableFreeSpace;
                // Anything above 1 GiB is OK; MiB comes from integer division, so 3,221,225,472
                // free bytes prints "3072 MiB", and a reported 0 adds no line at all.
                if (free > 0) findings.Add((free > 1024L * 1024L * 1024L ? "OK    Free disk space: " : "WARN  Low free disk space: ") + (free / (1024 * 1024)) + " MiB");
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Only profiles carrying both a pack project id and a pack version id can be checked. The
        /// first element of the fetched list is taken as the newest, and ids are compared rather
        /// than version numbers; exceptions and cancellation from Packs.Versions are not caught
        /// here.
        /// </summary>
        public static async Task<string> CheckPackUpdateAsync(Profile profile, CancellationToken ct)
        {
            if (profile == null) return "Select a profile first.";
            if (string.IsNullOrEmpty(profile.PackProjectId) || string.IsNullOrEmpty(profile.PackVersionId))
                return "This profile was not installed from a tracked Modrinth pack version, so there is nothing to check. Packs installed by this launcher from Modrinth are tracked automatically.";
            object all = await Packs.Versions(profile.PackProjectId, ct).ConfigureAwait(false);
            object[] versions = J.Arr(all);
            if (versions.Length == 0) return "Modrinth returned no versions for this pack.";
            object latest = versions[0];
            string latestId = J.S(latest, "id", string.Empty);
            if (latestId == profile.PackVersionId) return "Modpack is up to date (" + J.S(latest, "version_number", "installed version") + ").";
            // Separates "outdated" from "installed version withdrawn", which only changes the
            // wording of the message.
            bool installedListed = versions.Any(v => J.S(v, "id", string.Empty) == profile.PackVersionId);
            return "A newer pack version is available: " + J.S(latest, "version_number", "newer version") + (installedListed ? string.Empty : " (the installed version is no longer listed)") + ". Install it from Modpacks; your current profile is kept and a mods backup is taken before mod installs.";
        }

        /// <summary>
        /// Copies the profile's top-level mod JARs into backups/&lt;profile
        /// id&gt;/&lt;stamp&gt;-&lt;reason&gt;/mods, writes manifest.json beside them and returns
        /// that backup folder's path.
        /// </summary>
        public static string SnapshotMods(Profile profile, string reason)
        {
            if (profile == null) throw new IOException("Select a profile first.");
            string mods = Path.Combine(Disk.Instance(profile), "mods");
            // Every character outside letters, digits, underscore and hyphen becomes a hyphen, so
            // "pre update!" turns into "pre-update-"; a null reason becomes "manual", and an empty
            // one is caught by the next line.
            string safeReason = Regex.Replace(reason ?? "manual", @"[^A-Za-z0-9_-]", "-");
            if (safeReason == string.Empty) safeReason = "manual";
            // Local time to the second, so folders sort by creation time when listed by name.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string backup = Disk.Data("backups", profile.Id, stamp + "-" + safeReason);
            Directory.CreateDirectory(Path.Combine(backup, "mods"));
            var manifest = new List<object>();
            long total = 0;
            int fileCount = 0;
            if (Directory.Exists(mods))
            {
                foreach (string file in Directory.GetFiles(mods, "*.jar"))
                {
                    var info = new FileInfo(file);
                    total += info.Length; fileCount++;
                    // Running totals are checked before the file that crosses a cap is copied, so
                    // the 2001st JAR throws while the 2000 already copied stay in the backup
                    // folder without a manifest.
                    if (fileCount > 2000 || total > 1024L * 1024L * 1024L) throw new IOException("Mods backup exceeds the 1 GiB / 2000-file safety bound.");
                    File.Copy(file, Path.Combine(backup, "mods", info.Name));
                    // Each manifest record holds the name, size and SHA-256 of the source JAR, so
                    // the copies can later be checked against it.
                    manifest.Add(new Dictionary<string, object> { { "name", info.Name }, { "size", info.Length }, { "sha256", Disk.Hash(file, "SHA256") } });
                }
            }
            var meta = new Dictionary<string, object>
            {
                { "created", DateTime.Now.ToString("s") },
                { "profile", profile.Name },
                { "game", profile.Game },
                { "loader", profile.Loader },
                { "reason", safeReason },
                { "launcher", AppInfo.Version },
                { "files", manifest }
            };
            // The manifest is written only after the copy loop finishes, so a backup folder from
            // this method that lacks manifest.json came from a snapshot that threw partway.
            Disk.Atomic(Path.Combine(backup, "manifest.json"), J.Stringify(meta));
            Log.Write("Mods backup created (" + fileCount + " file(s)): " + backup);
            return backup;
        }

        /// <summary>
        /// The zip holds blood-profile.json plus mods/, config/ and resourcepacks/ trees and
        /// options.txt, which is the only layout ImportProfile accepts.
        /// </summary>
        public static void ExportProfile(Profile profile, string destinationZip)
        {
            if (profile == null) throw new IOException("Select a profile first.");
            // ZipFile.Open in Create mode refuses an existing file, so an old export at the same
            // path is deleted first.
            if (File.Exists(destinationZip)) File.Delete(destinationZip);
            string instance = Disk.Instance(profile);
            using (ZipArchive zip = ZipFile.Open(destinationZip, ZipArchiveMode.Create))
            {
                // The "format" value is the marker ImportProfile requires; the other keys become
                // the fields of the imported profile.
                var meta = new Dictionary<string, object>
                {
                    { "format", "blood-profile-v1" },
                    { "name", profile.Name },
                    { "game", profile.Game },
                    { "loader", profile.Loader },
                    { "loaderVersion", profile.LoaderVersion },
                    { "blood", profile.Blood },
                    { "pack", profile.Pack },
                    { "packProjectId", profile.PackProjectId },
                    { "packVersionId", profile.PackVersionId },
                    { "exportedBy", AppInfo.Version }
                };
                // Written before any tree, so the metadata is the first entry in the archive.
                WriteEntry(zip, "blood-profile.json", J.Stringify(meta));
                AddTree(zip, Path.Combine(instance, "mods"), "mods");
                AddTree(zip, Path.Combine(instance, "config"), "config");
                AddTree(zip, Path.Combine(instance, "resourcepacks"), "resourcepacks");
                string options = Path.Combine(instance, "options.txt");
                // options.txt is the only single file taken from the instance root; other root
                // files are left out.
                if (File.Exists(options)) zip.CreateEntryFromFile(options, "options.txt");
            }
            Log.Write("Profile exported: " + destinationZip);
        }

        /// <summary>
        /// Writes text as UTF-8 without a byte-order mark; disposing the writer closes the entry
        /// stream, which must happen before the next entry is created, since a ZipArchive in Create
        /// mode allows only one open entry at a time.
        /// </summary>
        private static void WriteEntry(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name);
            using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false))) w.Write(text);
        }

        /// <summary>
        /// A missing folder adds nothing. Files of any name at any depth are added, and any single
        /// file over 512 MiB stops the export with an IOException.
        /// </summary>
        private static void AddTree(ZipArchive zip, string folder, string prefix)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (new FileInfo(file).Length > 512L * 1024L * 1024L) throw new IOException("Profile export contains a file larger than 512 MiB: " + file);
                // The folder part is cut off and separators become '/', so
                // C:\i\config\blood\a.json under folder C:\i\config with prefix "config" becomes
                // "config/blood/a.json".
                string name = prefix + file.Substring(folder.Length).Replace(Path.DirectorySeparatorChar, '/');
                zip.CreateEntryFromFile(file, name);
            }
        }

        /// <summary>
        /// Checks the archive's metadata and contents, extracts them into a new profile's folder,
        /// and only then registers and saves that profile.
        /// </summary>
        public static Profile ImportProfile(string zipPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // The entry count is checked before anything is read or extracted.
                if (zip.Entries.Count > 20000) throw new IOException("Profile archive has too many entries.");
                ZipArchiveEntry meta = zip.GetEntry("blood-profile.json");
                // Length is the entry's uncompressed size, capping the metadata at 64 KiB before
                // it is read into memory.
                if (meta == null || meta.Length > 65536) throw new IOException("Missing or oversized blood-profile.json.");
                object info;
                using (var reader = new StreamReader(meta.Open())) info = J.Parse(reader.ReadToEnd());
                if (J.S(info, "format", string.Empty) != "blood-profile-v1") throw new IOException("Unsupported profile export format.");
                // A missing loader defaults to "fabric"; a missing game version falls through to
                // the release check below and is rejected there.
                string game = J.S(info, "game", string.Empty), loader = J.S(info, "loader", "fabric");
                if (!GameInstall.Releases.Contains(game)) throw new IOException("This profile needs unsupported Minecraft " + game + ".");
                if (!new[] { "vanilla", "fabric", "quilt", "forge", "neoforge" }.Contains(loader)) throw new IOException("Unknown profile loader in export.");
                // A fresh Guid is used as the Id, so an import never reuses the exported profile's
                // identity; Blood defaults to true only when the loader is fabric.
                var profile = new Profile
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = Disk.CleanName(J.S(info, "name", "Imported profile")),
                    Game = game,
                    Loader = loader,
                    LoaderVersion = J.S(info, "loaderVersion", string.Empty),
                    Blood = J.B(info, "blood", loader == "fabric"),
                    Pack = J.S(info, "pack", string.Empty),
                    PackProjectId = J.S(info, "packProjectId", string.Empty),
                    PackVersionId = J.S(info, "packVersionId", string.Empty)
                };
                string destination = Disk.Instance(profile);
                Directory.CreateDirectory(destination);
                long total = 0;
                try
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Skips the metadata, already read above, and entries ending in "/", which
                        // mark directories created on demand below.
                        if (entry.FullName == "blood-profile.json" || entry.FullName.EndsWith("/")) continue;
                        // Anything outside the export layout (mods/, config/, resourcepacks/,
                        // options.txt) aborts the import instead of being skipped.
                        if (!(entry.FullName.StartsWith("mods/") || entry.FullName.StartsWith("config/") || entry.FullName.StartsWith("resourcepacks/") || entry.FullName == "options.txt")) throw new IOException("Unexpected file in profile export: " + entry.FullName);
                        total += entry.Length;
                        // Sums declared uncompressed sizes and stops once they pass 2 GiB, before
                        // the entry that crosses the bound is written.
                        if (total > 2147483648L) throw new IOException("Profile export exceeds the 2 GiB safety bound.");
                        // The target path comes from Disk.Safe given the instance folder and the
                        // entry name, rather than from combining the two directly.
                        string target = Disk.Safe(destination, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream input = entry.Open())
                        using (FileStream output = File.Create(target))
                            input.CopyTo(output);
                    }
                }
                catch
                {
                    // Any failure removes the half-filled folder and rethrows; Disk.State has not
                    // been touched yet, so no profile entry is left behind.
                    try { Directory.Delete(destination, true); } catch { }
                    throw;
                }
                // The imported profile is added and made the selected profile, then the state is
                // saved.
                Disk.State.Profiles.Add(profile);
                Disk.State.ProfileId = profile.Id;
                Disk.Save();
                Log.Write("Profile imported: " + profile.Name);
                return profile;
            }
        }

        /// <summary>
        /// Assembles a plain-text report: a header with system and profile facts, the tail of the
        /// game's newest crash report or latest.log, and the last 200 launcher log lines, with
        /// everything passed through Log.Redact.
        /// </summary>
        public static string CrashReport(Profile profile, IEnumerable<string> recentLog)
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("Blood Client Launcher 0.3.0-beta.3 · Blood 0.12.0-alpha.7");
            report.AppendLine("Generated: " + DateTime.Now.ToString("s") + " · " + Disk.WindowsName() + " (" + Disk.WindowsVersion() + ") · 64-bit OS: " + Environment.Is64BitOperatingSystem);
            if (profile != null) report.AppendLine("Profile: " + profile.Name + " · Minecraft " + profile.Game + " · " + profile.Loader + (profile.Pack == string.Empty ? string.Empty : " · " + profile.Pack));
            report.AppendLine("Accounts: " + Disk.State.Accounts.Count + " · Profiles: " + Disk.State.Profiles.Count + " · Memory MiB: " + Disk.State.Settings.MemoryMb);
            string reportPath = null;
            if (profile != null)
            {
                string instance = Disk.Instance(profile);
                string crashDir = Path.Combine(instance, "crash-reports");
                // Picks the crash report with the latest write time; latest.log is used only when
                // no crash report exists.
                if (Directory.Exists(crashDir)) reportPath = Directory.GetFiles(crashDir, "*.txt").OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc).FirstOrDefault();
                if (reportPath == null)
                {
                    string latest = Path.Combine(instance, "logs", "latest.log");
                    if (File.Exists(latest)) reportPath = latest;
                }
            }
            if (reportPath != null)
            {
                // Tail keeps at most the last 400 lines and 65536 characters of that file.
                report.AppendLine("\r\nLatest game crash/log (" + reportPath + "):\r\n" + Tail(reportPath, 400, 65536));
            }
            else
            {
                report.AppendLine("\r\nNo game crash report or latest.log was found for this profile.");
            }
            if (recentLog != null)
            {
                report.AppendLine("\r\nRecent launcher log (redacted):");
                // recentLog is enumerated twice, once to count and once to skip, so it must give
                // the same lines on each pass; only the last 200 are kept.
                foreach (string line in recentLog.Skip(Math.Max(0, recentLog.Count() - 200))) report.AppendLine(Log.Redact(line));
            }
            // The whole report is redacted once more, covering the header and the game log tail,
            // which were not redacted line by line.
            return Log.Redact(report.ToString());
        }

        /// <summary>
        /// Returns the last maxLines lines, then trims the start so at most maxChars characters
        /// remain.
        /// </summary>
        public static string Tail(string path, int maxLines, int maxChars)
        {
            var read = new List<string>();
            // ReadWrite and Delete sharing let this read a log that the game may still be writing
            // or rotating.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) for (string line; (line = reader.ReadLine()) != null;) read.Add(line);
            string[] lines = read.ToArray();
            string joined = string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - maxLines)).ToArray());
            if (joined.Length > maxChars) joined = joined.Substring(joined.Length - maxChars);
            return joined;
        }

        /// <summary>
        /// Reports one of four states from the profile's presence.json: not configured, no
        /// endpoint, enabled or saved but disabled, or unreadable.
        /// </summary>
        public static string PresenceStatus(Profile profile)
        {
            if (profile == null) return "Blood presence: select a Blood profile to see its status.";
            string settings = Path.Combine(Disk.Instance(profile), "config", "bloodclient", "presence.json");
            if (!File.Exists(settings)) return "Blood presence: not configured in this profile yet. In game, open Blood Settings > Presence on a hosted HTTPS service you trust. No public endpoint is preconfigured.";
            try
            {
                object values = J.Parse(File.ReadAllText(settings));
                string endpoint = J.S(values, "endpoint", string.Empty);
                bool consent = J.B(values, "consent", false);
                // An empty endpoint means disabled whatever the consent flag says.
                if (endpoint == string.Empty) return "Blood presence: disabled (no endpoint saved in this profile).";
                return "Blood presence: " + (consent ? "enabled" : "saved but disabled") + " · host " + endpoint + " · Blood-to-Blood badges, cosmetics and equipped skins sync only between Blood clients using this same host.";
            }
            catch (Exception ex) { return "Blood presence: its settings file could not be read (" + ex.Message + ")."; }
        }

        /// <summary>
        /// Maps exclusive cosmetic names to their tier; lookups ignore case.
        /// </summary>
        public static readonly Dictionary<string, string> ExclusivePacks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Bloody Crown", "Owner" }, { "Blood Pagoda Cape", "Owner" }, { "Blood Mage Staff", "Owner" }, { "Bear Hood & Poncho", "Co-Owner" }, { "Ruby Waist Sword", "Co-Owner" }, { "Jeweled Gold Crown", "Co-Owner" } };

        /// <summary>
        /// Lists which exclusive designs the profile's settings have equipped, naming each with its
        /// tier.
        /// </summary>
        public static string ExclusiveState(Profile profile)
        {
            if (profile == null) return "Exclusive packs: select a Blood profile to see equipped exclusives.";
            string settings = Path.Combine(Disk.Instance(profile), "config", "bloodclient", "settings.json");
            if (!File.Exists(settings)) return "Exclusive packs: Owner (Bloody Crown, Blood Pagoda Cape, Blood Mage Staff) and Co-Owner (Bear Hood & Poncho, Ruby Waist Sword, Jeweled Gold Crown) unlock with a password at Equip in game. None equipped yet in this profile.";
            try
            {
                // Slot values are read from the "values" object inside settings.json; any read or
                // parse error is turned into the message in the catch below.
                object values = J.Get(J.Parse(File.ReadAllText(settings)), "values");
                var equipped = new List<string>();
                // Only these four cosmetic slots are checked, and a slot counts only when its name
                // is a key of ExclusivePacks.
                foreach (string key in new[] { "cosmetic_hat", "cosmetic_cape", "cosmetic_accessory", "cosmetic_outfit" })
                {
                    string name = J.S(values, key, string.Empty), tier;
                    if (name != string.Empty && ExclusivePacks.TryGetValue(name, out tier)) equipped.Add(name + " (" + tier + ")");
                }
                return equipped.Count == 0 ? "Exclusive packs: none equipped in this profile. In game, open Cosmetics and press Password & Equip on an Owner/Co-Owner design; the launcher never asks for or stores those passwords." : "Exclusive packs equipped in this profile: " + string.Join(", ", equipped.ToArray()) + ". Passwords are entered only in game at Equip; the launcher never stores them.";
            }
            catch (Exception ex) { return "Exclusive packs: Blood settings could not be read (" + ex.Message + ")."; }
        }

        /// <summary>
        /// Deletes leftover *.part files and *.stage folders at any depth under the runtimes and
        /// cache data folders, and returns a single summary line.
        /// </summary>
        public static List<string> RepairJavaPartials()
        {
            var findings = new List<string>();
            int removed = 0;
            foreach (string root in new[] { "runtimes", "cache" })
            {
                string folder = Disk.Data(root);
                if (!Directory.Exists(folder)) continue;
                foreach (string part in Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories))
                {
                    // A file or folder that cannot be deleted is skipped silently and not counted
                    // in removed.
                    try { File.Delete(part); removed++; } catch { }
                }
                foreach (string stage in Directory.GetDirectories(folder, "*.stage", SearchOption.AllDirectories))
                {
                    try { Directory.Delete(stage, true); removed++; } catch { }
                }
            }
            // The count covers files and folders together, so two .part files and one .stage
            // folder report 3.
            findings.Add(removed > 0 ? "Removed " + removed + " partial runtime/download item(s). The next Play re-downloads and verifies clean copies." : "No partial runtime or download files were found. Verified runtimes are kept; use Test Java to probe a runtime.");
            return findings;
        }
    }
}
