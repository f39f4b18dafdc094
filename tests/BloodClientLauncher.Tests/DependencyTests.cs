/*
 * Checks the Fabric dependency checks end to end. Jar writes minimal mod jars into a profile's
 * mods folder, Scan reads them back, and Analyze turns their fabric.mod.json rules into problems
 * and warnings. FixAsync goes further and downloads any requirement it can match to exactly one
 * Modrinth project. Each test starts from Home.Fresh, so jars and profiles from other tests never
 * leak in. ModVersioning is also checked on its own against a table of range strings.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BloodLauncher.Tests
{
    public class DependencyTests
    {
        // A Fabric mod jar holding only its fabric.mod.json.
        internal static void Jar(Profile profile, string name, string modJson)
        {
            // The mods folder is created first because a fresh instance may not have it yet, and
            // ZipFile.Open in Create mode needs the target directory to exist.
            string path = Path.Combine(Disk.Instance(profile), "mods", name); Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Test JSON is written with single quotes, and every one is swapped for a double quote
            // here, so no value passed in may contain an apostrophe. The UTF8Encoding(false)
            // writer puts no byte-order mark before the JSON.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) using (var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open(), new UTF8Encoding(false))) w.Write(modJson.Replace('\'', '"'));
        }

        /// <summary>
        /// entity_texture_features is required with a version range and gets downloaded, and its
        /// own fabric-api requirement is installed in turn. The bare 'entity' ID cannot be proven
        /// to be one project, so it stays a problem and only adds a warning, with no download.
        /// </summary>
        [Fact]
        public void FixAsyncDownloadsAProvenMissingRequirementAndItsOwnButNeverGuesses()
        {
            Home.Fresh();
            var profile = Disk.NewProfile("Deps", "26.2", "fabric"); profile.Blood = false;
            Jar(profile, "emf-local.jar", "{'id':'entity_model_features','version':'3.1.0','depends':{'entity_texture_features':'>=7.1.0','minecraft':'26.2'}}");
            Jar(profile, "guess.jar", "{'id':'guess','version':'1.0','depends':{'entity':'*'}}");
            // Result blocks until the fix finishes, and the status callback ignores its messages.
            var report = DependencyResolver.FixAsync(profile, s => { }, CancellationToken.None).Result;
            // Problems lists only what remains after fixing: the installed requirement is gone,
            // and the unprovable one is left.
            Assert.Equal(new[] { "guess requires 'entity' *, which is not installed." }, report.Problems);
            Assert.Contains("No exact Modrinth project could be proven for Fabric mod ID 'entity'; nothing was guessed or downloaded.", report.Warnings);
            var mods = DependencyResolver.Scan(profile);
            Assert.Contains(mods, m => m.Id == "entity_texture_features" && m.Version == "7.1.0");
            Assert.Contains(mods, m => m.Id == "fabric-api");
            // Fixed entries follow install order: the direct requirement first, then the
            // requirement it pulled in. That second entry names its requester by display name and
            // version, not by mod ID.
            Assert.Equal(new[] { "Installed entity-texture-features-7.1.0.jar (required by entity_model_features).", "Installed fabric-api-0.155.0+26.2.jar (required by [ETF] Entity Texture Features 7.1.0)." }, report.Fixed);
        }

        /// <summary>
        /// Jar 'a' breaks five rules at once and two jars share ID 'e', so every kind of problem
        /// appears in one report.
        /// </summary>
        [Fact]
        public void AnalyzeReportsMissingWrongVersionRangesBreaksAndDuplicates()
        {
            Home.Fresh();
            var profile = Disk.NewProfile("Rules", "26.2", "fabric");
            Jar(profile, "a.jar", "{'id':'a','name':'Alpha','version':'1.0','depends':{'minecraft':'1.21.x','java':'>=26','fabricloader':'>=0.20','b':'>=2.0','c':'*'},'breaks':{'d':'<2'}}");
            Jar(profile, "b.jar", "{'id':'b','version':'1.5'}");
            Jar(profile, "d.jar", "{'id':'d','version':'1.9'}");
            Jar(profile, "e1.jar", "{'id':'e','version':'1.0'}");
            Jar(profile, "e2.jar", "{'id':'e','version':'1.1'}");
            var report = DependencyResolver.Analyze(profile, DependencyResolver.Scan(profile));
            // Scanned counts jar files, not distinct IDs: five files, with 'e' counted twice.
            Assert.Equal(5, report.Scanned);
            // Only mod-ID requirements land in Missing: 'b' is present but too old and 'c' is
            // absent. The minecraft, java and fabricloader keys show up only as problems.
            Assert.Equal(new[] { "b", "c" }, report.Missing.Select(m => m.ModId).OrderBy(x => x));
            string all = string.Join("\n", report.Problems);
            Assert.Contains("'b' >=2.0; installed version(s): 1.5", all);
            Assert.Contains("'c' *, which is not installed", all);
            // The profile is 26.2 with Fabric Loader 0.19.3 and default Java 25, so 1.21.x, >=26
            // and >=0.20 all fail.
            Assert.Contains("needs Minecraft 1.21.x; this profile is 26.2", all);
            Assert.Contains("needs Java >=26; this profile normally uses Java 25", all);
            Assert.Contains("needs Fabric Loader >=0.20; this profile uses 0.19.3", all);
            // 'd' 1.9 falls inside the breaks range <2.
            Assert.Contains("hard incompatibility with installed 'd' <2", all);
            Assert.Contains("Duplicate mod ID 'e': e1.jar, e2.jar", all);
            // Seven problems: b, c, minecraft, java, loader, the break and the duplicate.
            Assert.Equal(7, report.Problems.Count);
            // With a custom Java path set, the Java range shows up in Warnings marked as checked
            // at launch.
            Disk.State.Settings.JavaPath = "/opt/java/bin/java";
            report = DependencyResolver.Analyze(profile, DependencyResolver.Scan(profile));
            Assert.Contains(report.Warnings, w => w.Contains("needs Java >=26") && w.Contains("checked at launch"));
        }

        [Fact]
        public void ModVersioningRanges()
        {
            // Each row gives an actual version, the ranges it may match (matching any one is
            // enough) and the expected result. ~1.2.3 allows patch changes only, so 1.2.9 passes
            // and 1.3.0 fails. ^ keeps the leftmost nonzero part fixed, so ^1.2.3 takes 1.9.0 but
            // not 2.0.0, and ^0.2.3 takes 0.2.9 but not 0.3.0. A spaced string such as '>=1.0
            // <2.0' needs all of its parts, with or without a space after each operator. A
            // pre-release sorts below its release, so 1.0.0-rc.1 fails >=1.0.0.
            var cases = new (string actual, string[] ranges, bool ok)[] {
                ("1.2.0", new[] { ">=1.2.0" }, true), ("1.1.9", new[] { ">=1.2" }, false),
                ("1.9.9", new[] { "<2" }, true), ("2.0.0", new[] { "<2" }, false),
                ("1.2.9", new[] { "~1.2.3" }, true), ("1.3.0", new[] { "~1.2.3" }, false),
                ("1.9.0", new[] { "^1.2.3" }, true), ("2.0.0", new[] { "^1.2.3" }, false), ("0.2.9", new[] { "^0.2.3" }, true), ("0.3.0", new[] { "^0.2.3" }, false),
                ("1.20.4", new[] { "1.20.x" }, true), ("1.21", new[] { "1.20.x" }, false), ("26.2", new[] { "*" }, true),
                ("1.0.0-beta.2", new[] { ">=1.0.0-beta.1" }, true), ("1.0.0-rc.1", new[] { ">=1.0.0" }, false),
                ("1.21.4", new[] { "1.20.x", "1.21.x" }, true), ("1.22", new[] { "1.20.x", "1.21.x" }, false),
                ("1.5", new[] { ">=1.0 <2.0" }, true), ("2.0", new[] { ">=1.0 <2.0" }, false), ("0.19.3+mc26.2", new[] { ">=0.19.3" }, true), ("1.5", new[] { ">= 1.0 < 2.0" }, true),
            };
            // The message names the failing row, so a broken case can be spotted in the output.
            foreach (var c in cases) Assert.True(ModVersioning.Satisfies(c.actual, c.ranges) == c.ok, c.actual + " vs " + string.Join(" | ", c.ranges));
            // Parts compare as numbers, so 1.10.0 is above 1.9.0, and among pre-release labels
            // alpha comes before beta.
            Assert.True(ModVersioning.Compare("1.10.0", "1.9.0") > 0 && ModVersioning.Compare("1.0.0-alpha", "1.0.0-beta") < 0);
        }
    }
}
