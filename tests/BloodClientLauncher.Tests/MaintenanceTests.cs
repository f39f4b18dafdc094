/*
 * Covers the launcher's upkeep paths: exporting and importing a profile as a zip, checking and
 * downloading updates from a channel, ordering version strings, clamping saved settings, redacting
 * secrets, and showing log lines on the console page. The import tests check both what gets copied
 * and that a refused archive leaves no profile and no instance folder behind. The update test
 * fetches channel files through UpdateService. The console test reads MainForm's private
 * consoleBox by reflection.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BloodLauncher.Tests
{
    public class MaintenanceTests
    {
        /// <summary>
        /// Parent folders are created first, so deep paths such as saves/w/level.dat can be written
        /// into a fresh instance.
        /// </summary>
        static void Put(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

        /// <summary>
        /// Mods, config and options.txt survive the round trip, while the saves folder does not
        /// come back.
        /// </summary>
        [Fact]
        public void ExportThenImportRoundTripsAProfile()
        {
            string root = Home.Fresh();
            Profile p = Disk.NewProfile("Round trip", "26.2", "fabric"); string src = Disk.Instance(p);
            Put(Path.Combine(src, "mods", "a.jar"), "jar"); Put(Path.Combine(src, "config", "bloodclient", "settings.json"), "{\"values\":{}}");
            Put(Path.Combine(src, "options.txt"), "fov:90"); Put(Path.Combine(src, "saves", "w", "level.dat"), "world");
            string zip = Path.Combine(root, "export.zip");
            Maintenance.ExportProfile(p, zip);
            // Import creates a new profile with its own ID rather than reusing the exported one,
            // and makes it the selected profile.
            Profile q = Maintenance.ImportProfile(zip); string dst = Disk.Instance(q);
            Assert.NotEqual(p.Id, q.Id); Assert.Equal(q.Id, Disk.State.ProfileId);
            Assert.Equal(new[] { "Round trip", "26.2", "fabric" }, new[] { q.Name, q.Game, q.Loader });
            Assert.Equal("jar", File.ReadAllText(Path.Combine(dst, "mods", "a.jar")));
            Assert.Equal("{\"values\":{}}", File.ReadAllText(Path.Combine(dst, "config", "bloodclient", "settings.json")));
            Assert.Equal("fov:90", File.ReadAllText(Path.Combine(dst, "options.txt")));
            Assert.False(Directory.Exists(Path.Combine(dst, "saves")));
        }

        /// <summary>
        /// Each case adds one bad entry to an otherwise valid archive: either a folder import does
        /// not accept, or a path that climbs out with '..'.
        /// </summary>
        [Theory]
        [InlineData("saves/w/level.dat", "Unexpected file")]
        [InlineData("mods/../../escape.jar", "Unsafe archive path")]
        public void ImportRefusesAFileOutsideItsFoldersAndKeepsNothing(string entry, string message)
        {
            string root = Home.Fresh(), zip = Path.Combine(root, "bad.zip");
            // The bad entry comes after a valid mod, so the checks below also show that the valid
            // file was not kept.
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var e in new[] { new[] { "blood-profile.json", "{\"format\":\"blood-profile-v1\",\"name\":\"Bad\",\"game\":\"26.2\",\"loader\":\"fabric\"}" }, new[] { "mods/ok.jar", "jar" }, new[] { entry, "x" } })
                    using (var w = new StreamWriter(z.CreateEntry(e[0]).Open(), new UTF8Encoding(false))) w.Write(e[1]);
            Assert.Contains(message, Assert.Throws<IOException>(() => Maintenance.ImportProfile(zip)).Message);
            // A refusal rolls back fully: no profile, no instance folder, and nothing written
            // above the home by the '..' entry.
            Assert.Empty(Disk.State.Profiles);
            Assert.Empty(Directory.GetDirectories(Disk.Data("instances")));
            Assert.False(File.Exists(Path.Combine(root, "escape.jar")));
        }

        [Fact]
        public async Task UpdateChannelGivesAnInstallerThatIsKeptOnlyWhenItsHashMatches()
        {
            Home.Fresh(); const string channel = "https://raw.githubusercontent.com/blood-client/launcher/main/channel/";
            UpdateInfo info = await UpdateService.CheckAsync(channel + "latest.json", CancellationToken.None);
            // The channel's latest.json must offer something newer than 0.3.0-beta.3.
            Assert.True(UpdateService.IsNewer("0.3.0-beta.3", info));
            string file = await UpdateService.DownloadVerifiedAsync(info, CancellationToken.None);
            // The kept file's SHA-256 must equal the hash the channel announced.
            Assert.Equal(info.Sha256, Disk.Hash(file, "SHA256"));
            // The file is deleted and the expected hash is changed so it differs from the
            // download, and the same download must now be refused.
            File.Delete(file); info.Sha256 = new string('0', 64);
            Assert.Contains("hash verification failed", (await Assert.ThrowsAsync<IOException>(() => UpdateService.DownloadVerifiedAsync(info, CancellationToken.None))).Message);
            // A failed check leaves the download folder empty, so no unverified installer stays on
            // disk.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)));
            // The beta channel offers nothing newer than 0.3.0-beta.3.
            Assert.False(UpdateService.IsNewer("0.3.0-beta.3", await UpdateService.CheckAsync(channel + "beta.json", CancellationToken.None)));
        }

        [Fact]
        public void VersionOrderAndDismissedVersionDecideTheUpdatePrompt()
        {
            // Listed in ascending order: alpha < beta < rc, and label numbers compare as numbers
            // (beta.3 < beta.10). A leading 'v' is ignored, and a release sorts above its
            // pre-releases.
            string[] ordered = { "0.3.0-alpha.9", "0.3.0-beta.3", "v0.3.0-beta.10", "0.3.0-rc.1", "0.3.0", "0.3.1", "1.0" };
            for (int i = 0; i + 1 < ordered.Length; i++) { Assert.Equal(-1, VersionCompare.Compare(ordered[i], ordered[i + 1])); Assert.Equal(1, VersionCompare.Compare(ordered[i + 1], ordered[i])); }
            // Missing trailing zeros and build metadata do not change the order, so 1.0 equals
            // 1.0.0+build.7.
            Assert.Equal(0, VersionCompare.Compare("1.0", "1.0.0+build.7"));
            UpdateInfo next = new UpdateInfo { Version = "0.3.0" };
            // A prompt appears only for a strictly newer version that is not the dismissed one.
            // The dismissed value matches after trimming spaces, and dismissing 0.3.0 does not
            // hide 0.3.1.
            Assert.True(UpdateService.ShouldPrompt("0.3.0-beta.3", next, ""));
            Assert.False(UpdateService.ShouldPrompt("0.3.0-beta.3", next, " 0.3.0 "));
            Assert.True(UpdateService.ShouldPrompt("0.3.0-beta.3", new UpdateInfo { Version = "0.3.1" }, "0.3.0"));
            Assert.False(UpdateService.ShouldPrompt("0.3.0-beta.3", new UpdateInfo { Version = "0.3.0-beta.3" }, ""));
            Assert.False(UpdateService.ShouldPrompt("0.3.0-beta.3", new UpdateInfo { Version = "0.3.0-beta.2" }, ""));
        }

        [Fact]
        public void ValidateClampsSettingsAndDropsUnsafeValues()
        {
            Home.Fresh(); Settings s = Disk.State.Settings;
            // Every value here is out of range or rejected: memory above the cap, zero downloads,
            // a window too narrow and too tall, an unknown style, a plain-http channel, and a
            // dismissed version with extra text.
            s.MemoryMb = 99999; s.Downloads = 0; s.Width = 100; s.Height = 99999; s.UiStyle = "neon"; s.UpdateChannelUrl = "http://raw.githubusercontent.com/x/latest.json"; s.DismissedUpdate = "1.0; rm";
            Disk.Validate();
            // Each value is clamped to its nearest bound: 99999 MB falls to 16384, 0 downloads
            // rises to 1, width 100 rises to 854, and height 99999 falls to 4320.
            Assert.Equal(new[] { 16384, 1, 854, 4320 }, new[] { s.MemoryMb, s.Downloads, s.Width, s.Height });
            // Rejected strings are cleared, and the unknown style goes back to blood.
            Assert.Equal(new[] { "blood", "", "" }, new[] { s.UiStyle, s.UpdateChannelUrl, s.DismissedUpdate });
            // An https channel and a well-formed pre-release version are kept as given.
            s.UpdateChannelUrl = "https://raw.githubusercontent.com/x/latest.json"; s.DismissedUpdate = "0.3.1-rc.1"; Disk.Validate();
            Assert.Equal(new[] { "https://raw.githubusercontent.com/x/latest.json", "0.3.1-rc.1" }, new[] { s.UpdateChannelUrl, s.DismissedUpdate });
            // A relative data root is not repaired but refused with an IOException.
            s.DataRoot = "relative/data";
            Assert.Throws<IOException>(() => Disk.Validate());
        }

        [Fact]
        public void RedactHidesTokensInEveryFormAndRegisteredSecrets()
        {
            // Registering a secret makes Redact hide that exact text anywhere, in addition to the
            // token patterns it already knows.
            Log.Secret("s3cr3t-session");
            Assert.Equal("--accessToken [redacted] x", Log.Redact("--accessToken eyJabc x"));
            // Token values inside JSON are replaced inside their quotes, whether or not a space
            // follows the colon.
            Assert.Equal("{\"access_token\":\"[redacted]\",\"refresh_token\": \"[redacted]\"}", Log.Redact("{\"access_token\":\"a.b\",\"refresh_token\": \"M.c\"}"));
            Assert.Equal("identityToken=[redacted] user [redacted]", Log.Redact("identityToken=XBL3.0 user s3cr3t-session"));
            // Over-long input is cut to 8192 characters, so a 9000-character line shrinks.
            Assert.Equal(8192, Log.Redact(new string('a', 9000)).Length);
        }

        [Fact]
        public void ConsoleShowsLogLinesLiveAndRedacted()
        {
            // The console page is opened first and the line is logged afterwards, so the text must
            // reach the box through the live log feed.
            Home.Fresh(); Log.Secret("s3cr3t-session");
            using (var form = new MainForm(Program.Options(new[] { "--page", "console" })))
            {
                Log.Write("Starting with --accessToken s3cr3t-session");
                var box = (TextBox)typeof(MainForm).GetField("consoleBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Contains("Starting with --accessToken [redacted]", box.Text);
                // The secret must be absent from both the on-screen text and launcher.log, so the
                // line is also redacted before it is written to the file.
                Assert.DoesNotContain("s3cr3t", box.Text + File.ReadAllText(Path.Combine(Disk.Root, "launcher.log")));
            }
        }
    }
}
