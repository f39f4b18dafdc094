/*
 * Tests Modrinth access through Packs: project search, installing one mod version into a profile,
 * installing a pack version as a tracked profile, and importing a local .mrpack. Version takes the
 * first version a project lists for a game and loader. Entry copies that version's first file into
 * a pack file entry. Mrpack writes a modrinth.index.json plus any overrides into a new archive.
 * Each test checks the files written into the instance and, for refused input, that no profile or
 * instance is left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace BloodLauncher.Tests
{
    // These go to the Modrinth stand-in (stubs/) through https_proxy.
    public class PacksTests
    {
        /// <summary>
        /// A shared token; none of these calls is ever cancelled.
        /// </summary>
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Returns the innermost exception's message, so failures that Wait or Result wrap in an
        /// AggregateException can be matched by their text.
        /// </summary>
        static string Err(Action job) { return Assert.ThrowsAny<Exception>(job).GetBaseException().Message; }

        /// <summary>
        /// Takes element 0 of the version list filtered by Minecraft version and loader.
        /// </summary>
        static object Version(string project, string game, string loader) { return J.Arr(Packs.Versions(project, game, loader, None).Result)[0]; }

        static Dictionary<string, object> Entry(object version, string path, string client)
        {
            // Only the version's first file is used. Its hashes, URL and size are copied as they
            // are, so the entry verifies unless a test overrides them.
            var file = J.Arr(J.Get(version, "files"))[0];
            // env.client tells an import whether the client needs this file; the tests use
            // required, optional and unsupported.
            return new Dictionary<string, object> { { "path", path }, { "hashes", J.Get(file, "hashes") }, { "env", new Dictionary<string, object> { { "client", client } } }, { "downloads", new[] { J.S(file, "url") } }, { "fileSize", J.N(file, "size") } };
        }

        static string Mrpack(string root, string game, object[] files, params string[] entries)
        {
            // A random file name keeps several packs made in one test apart.
            string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".mrpack");
            // The index always names Fabric Loader 0.19.3; only the Minecraft version varies.
            var index = new Dictionary<string, object> { { "game", "minecraft" }, { "files", files }, { "dependencies", new Dictionary<string, object> { { "minecraft", game }, { "fabric-loader", "0.19.3" } } } };
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open())) w.Write(J.Stringify(index));
                // entries must come as path and content pairs, read two at a time.
                for (int i = 0; i < entries.Length; i += 2) using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
            }
            return path;
        }

        [Fact]
        public void SearchProjectsAppliesReleaseFilterTypeLoaderAndSort()
        {
            Home.Fresh();
            // An empty query for 1.21.11 modpacks sorted by downloads must give these two titles
            // in this order.
            var packs = J.Arr(J.Get(Packs.SearchProjects("", 0, "1.21.11", "downloads", "modpack", "", None).Result, "hits"));
            Assert.Equal(new[] { "Forged Nights", "Ironclad Classic" }, packs.Select(h => J.S(h, "title")));
            // An 'entity' query for 26.2 Fabric mods sorted by follows gives two slugs in follow
            // order.
            var mods = J.Arr(J.Get(Packs.SearchProjects("entity", 0, "26.2", "follows", "mod", "fabric", None).Result, "hits"));
            Assert.Equal(new[] { "entity-texture-features", "entity-model-features" }, mods.Select(h => J.S(h, "slug")));
            // 1.8.9 is not an accepted release filter, so the search fails outright.
            Assert.Equal("Unsupported Modrinth release filter.", Err(() => Packs.SearchProjects("", 0, "1.8.9", "downloads", "mod", "", None).Wait()));
        }

        [Fact]
        public void InstallModVersionPutsTheVerifiedJarInModsAndResolvesItsRequirement()
        {
            Home.Fresh();
            var profile = Disk.NewProfile("Mods", "26.2", "fabric"); profile.Blood = false;
            var iris = Version("iris", "26.2", "fabric");
            // Installing the mod version also resolves its requirement, which shows up in Fixed as
            // another installed jar.
            var report = Packs.InstallModVersion(iris, profile, s => { }, None).Result;
            string jar = Path.Combine(Disk.Instance(profile), "mods", J.S(J.Arr(J.Get(iris, "files"))[0], "filename"));
            // The jar is saved under its Modrinth filename, and its SHA-512 matches the hash the
            // version lists.
            Assert.Equal(J.S(J.Get(J.Arr(J.Get(iris, "files"))[0], "hashes"), "sha512"), Disk.Hash(jar, "SHA512"));
            Assert.Empty(report.Problems);
            Assert.Contains(report.Fixed, f => f.StartsWith("Installed sodium-0.9.0+mc26.2.jar"));
            var other = Version("iris", "1.21.11", "fabric");
            // A version built for 1.21.11 is refused for a 26.2 profile, and a null profile is
            // refused with a prompt to select one.
            Assert.Contains("not for Minecraft 26.2", Err(() => Packs.InstallModVersion(other, profile, s => { }, None).Wait()));
            Assert.Contains("Select a profile first", Err(() => Packs.InstallModVersion(iris, null, s => { }, None).Wait()));
        }

        [Fact]
        public void InstallVersionMakesATrackedProfileFromAModrinthPack()
        {
            Home.Fresh();
            // With only a project ID, Versions lists the pack's versions without a game or loader
            // filter.
            var version = J.Arr(Packs.Versions("crimson-fabric", None).Result)[0];
            Packs.InstallVersion(version, "Crimson Fabric", false, s => { }, None).Wait();
            var profile = Disk.ActiveProfile; string root = Disk.Instance(profile);
            // The new profile takes its game, loader and loader version from the pack, and keeps
            // the project and version IDs so it stays tied to that pack.
            Assert.Equal(new[] { "Crimson Fabric", "26.2", "fabric", "0.19.3", "bLdCr1mS", J.S(version, "id") }, new[] { profile.Name, profile.Game, profile.Loader, profile.LoaderVersion, profile.PackProjectId, profile.PackVersionId });
            Assert.False(profile.Blood);
            // An ordinal sort gives the same order on every culture, so the file list compares
            // reliably.
            Assert.Equal(new[] { "cloth-config-23.2.97+fabric.jar", "fabric-api-0.154.2+26.2.jar", "iris-1.11.0+mc26.2.jar", "modmenu-18.0.2.jar", "sodium-0.9.0+mc26.2.jar" }, Directory.GetFiles(Path.Combine(root, "mods")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Contains("renderDistance:12", File.ReadAllText(Path.Combine(root, "options.txt")));
            // Config from the pack is present, and server.properties is not.
            Assert.True(File.Exists(Path.Combine(root, "config", "sodium-options.json")) && !File.Exists(Path.Combine(root, "server.properties")));
            // launcher.json was saved with the new profile in it.
            Assert.Contains(profile.Id, File.ReadAllText(Path.Combine(Disk.Root, "launcher.json")));
        }

        [Fact]
        public void ImportBuildsAProfileAndRefusesEscapingPathsAndBadHashesLeavingNothing()
        {
            string home = Home.Fresh();
            var sodium = Version("sodium", "26.2", "fabric"); var appleskin = Version("appleskin", "26.2", "fabric");
            // The unsupported entry gets a download URL outside Modrinth; an import must skip it
            // rather than fetch it.
            var unsupported = Entry(appleskin, "mods/server-only.jar", "unsupported"); unsupported["downloads"] = new[] { "https://example.com/x.jar" };
            // The pack holds a required, an optional and an unsupported file, plus
            // overrides/options.txt, a config file and client-overrides/options.txt.
            string good = Mrpack(home, "26.2", new object[] { Entry(sodium, "mods/sodium.jar", "required"), Entry(appleskin, "mods/appleskin.jar", "optional"), unsupported },
                "overrides/options.txt", "a", "overrides/config/x.txt", "x", "client-overrides/options.txt", "client");
            // Without optional files only the required jar lands in mods.
            // client-overrides/options.txt is applied over overrides/options.txt, which gives
            // 'client'.
            Packs.Import(good, "Mine (imported)", false, s => { }, None).Wait();
            var profile = Disk.ActiveProfile; string root = Disk.Instance(profile);
            // An imported pack uses the given name for both Name and Pack, and gets an empty
            // project ID.
            Assert.Equal(new[] { "Mine (imported)", "Mine (imported)", "26.2", "fabric", "" }, new[] { profile.Name, profile.Pack, profile.Game, profile.Loader, profile.PackProjectId });
            Assert.Equal(new[] { "sodium.jar" }, Directory.GetFiles(Path.Combine(root, "mods")).Select(Path.GetFileName));
            Assert.Equal("client", File.ReadAllText(Path.Combine(root, "options.txt")));
            Assert.Equal("x", File.ReadAllText(Path.Combine(root, "config", "x.txt")));
            // Importing again with optional files turned on adds the optional jar, in a second
            // profile.
            Packs.Import(good, "With optional", true, s => { }, None).Wait();
            Assert.True(File.Exists(Path.Combine(Disk.Instance(Disk.ActiveProfile), "mods", "appleskin.jar")));

            // A copy of a good entry with its SHA-512 changed, so the download no longer matches
            // it.
            var badHash = Entry(sodium, "mods/sodium.jar", "required"); badHash["hashes"] = new Dictionary<string, object> { { "sha512", new string('0', 128) } };
            // Four packs, each refused for one reason: a file path that climbs out, an override
            // path that climbs out, a bad hash after a good file, and a pack for Minecraft 1.20.1.
            var refused = new Dictionary<string, string> {
                { Mrpack(home, "26.2", new object[] { Entry(sodium, "../../escape.jar", "required") }), "Unsafe archive path" },
                { Mrpack(home, "26.2", new object[] { Entry(sodium, "mods/ok.jar", "required") }, "overrides/../../escape.txt", "x"), "Unsafe archive path" },
                { Mrpack(home, "26.2", new object[] { Entry(appleskin, "mods/a.jar", "required"), badHash }), "hash verification failed" },
                { Mrpack(home, "1.20.1", new object[0]), "for Minecraft 1.20.1" } };
            foreach (var pack in refused)
                Assert.Contains(pack.Value, Err(() => Packs.Import(pack.Key, "Bad", false, s => { }, None).Wait()));
            // Only the two earlier imports remain; the refused packs left no profile and no
            // instance folder.
            Assert.Equal(2, Disk.State.Profiles.Count);
            Assert.Equal(2, Directory.GetDirectories(Disk.Data("instances")).Length);
        }
    }
}
