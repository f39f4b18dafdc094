/*
 * Checks GameInstall's launch path. One test runs a full launch with JavaPath set to the
 * stubs/java file, then expects the next Prepare to reuse the verified files it installed. The
 * others test the pieces that launch is built from: argument building, parsing extra JVM options,
 * command-line quoting, library rules, and testing a Java runtime. Log.Line is subscribed during
 * the launch, so the test can see what the launcher logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BloodLauncher.Tests
{
    public class PlayTests
    {
        static string StandInJava()
        {
            // Walks up from the test binary folder until a stubs/java file appears. If none
            // exists, the walk reaches the root, where Parent is null and the next dir.FullName
            // throws.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "java"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "java");
        }

        [Fact]
        public async Task LaunchOfABloodFabricProfileStartsTheGameWithPlayerClasspathAndGameDirectory()
        {
            Home.Fresh();
            Disk.State.Settings.JavaPath = StandInJava();
            Disk.AddLocal("Tester");
            Profile p = Disk.NewProfile("Blood 26.2", "26.2", "fabric");
            // Log.Line may fire from other threads, so the list is locked on every add and read.
            // The handler is removed in finally so later tests do not feed it.
            var lines = new List<string>(); Action<string> seen = l => { lock (lines) lines.Add(l); }; Log.Line += seen;
            try
            {
                using (var game = await GameInstall.Launch(p, _ => { }, CancellationToken.None))
                {
                    // The command line must carry the account name, the 26.2 client jar on the
                    // classpath, and the instance folder as game directory.
                    string args = game.StartInfo.Arguments;
                    Assert.Contains("Tester", args);
                    Assert.Contains(Disk.Data("engine", "versions", "26.2", "26.2.jar"), args);
                    Assert.Contains(Disk.Instance(p), args);
                    // The timed wait caps the test at 60 seconds. The untimed WaitForExit after it
                    // lets redirected output finish before the exit code is read.
                    Assert.True(game.WaitForExit(60000)); game.WaitForExit();
                    Assert.Equal(0, game.ExitCode);
                }
                // For a Blood Fabric profile, launching puts the client mod jar into mods.
                Assert.True(File.Exists(Path.Combine(Disk.Instance(p), "mods", "bloodclient-0.12.0-alpha.7+mc26.2.jar")));
                lock (lines) Assert.Contains(lines, l => l.Contains("Tester"));
                // A second Prepare must find every file verified and report the offline cache. Its
                // fingerprint must match the profile's current one.
                var said = new List<string>(); LaunchPlan cached = await GameInstall.Prepare(p, said.Add, CancellationToken.None);
                Assert.Contains("Using verified installed files (offline-ready cache).", said);
                Assert.Equal(GameInstall.Fingerprint(p), cached.Fingerprint); Assert.Contains(Disk.Data("engine", "versions", "26.2", "26.2.jar"), cached.Classpath);
            }
            finally { Log.Line -= seen; }
        }

        [Fact]
        public void BuildArgsFillsPlaceholdersAddsSettingsAndRefusesUnknownOnes()
        {
            Home.Fresh();
            Profile p = Disk.NewProfile("Vanilla", "1.21.11", "vanilla");
            Disk.State.Settings.ExtraJvm = "-XX:+UseG1GC -XX:MaxGCPauseMillis=50"; Disk.State.Settings.MemoryMb = 4096; Disk.State.Settings.Fullscreen = true;
            // The plan fills the placeholders: the classpath entries are joined with the platform
            // path separator, assets_index_name comes from Assets, and game_directory from the
            // instance.
            var plan = new LaunchPlan { Main = "net.minecraft.client.main.Main", Assets = "29", Classpath = { "/l/a.jar", "/v/c.jar" }, Jvm = { "-cp", "${classpath}" }, Args = { "--username", "${auth_player_name}", "--gameDir", "${game_directory}", "--assetIndex", "${assets_index_name}", "--userType", "${user_type}" } };
            var s = new Session { Name = "Steve", Uuid = Disk.OfflineUuid("Steve"), Token = "0" };
            // Order: heap sizes first (-Xms256M, then -Xmx from MemoryMb 4096), then ExtraJvm
            // split on whitespace, then the plan's JVM args, the main class, the game args, and
            // --fullscreen last because Fullscreen is set. The offline session gives user type
            // legacy.
            Assert.Equal(new[] { "-Xms256M", "-Xmx4096M", "-XX:+UseG1GC", "-XX:MaxGCPauseMillis=50", "-cp", "/l/a.jar" + Path.PathSeparator + "/v/c.jar", "net.minecraft.client.main.Main",
                "--username", "Steve", "--gameDir", Disk.Instance(p), "--assetIndex", "29", "--userType", "legacy", "--fullscreen" }, GameInstall.BuildArgs(p, plan, s));
            // An unknown placeholder is refused, and the message names it.
            plan.Args.Add("${quickPlayPath}");
            Assert.Contains("quickPlayPath", Assert.Throws<IOException>(() => GameInstall.BuildArgs(p, plan, s)).Message);
        }

        [Fact]
        public void ExtraQuoteAndAllowedRules()
        {
            Home.Fresh();
            // Whitespace alone gives no options, and tabs separate options like spaces do.
            Assert.Empty(GameInstall.Extra("  "));
            Assert.Equal(new[] { "-XX:+UseG1GC", "-XX:G1ReservePercent=20" }, GameInstall.Extra("-XX:+UseG1GC\t-XX:G1ReservePercent=20"));
            // Refused: a javaagent, a pause time out of range, and a -D system property even when
            // it sits next to an allowed flag.
            foreach (string bad in new[] { "-javaagent:x.jar", "-XX:MaxGCPauseMillis=123456", "-XX:+UseG1GC -Dx=y" }) Assert.Throws<IOException>(() => GameInstall.Extra(bad));

            // Quoting follows Windows command-line rules. Plain text stays bare, an empty string
            // becomes two quotes, and inner quotes get a backslash. A trailing backslash is
            // doubled so it does not escape the closing quote.
            Assert.Equal("plain", GameInstall.Quote("plain"));
            Assert.Equal("\"\"", GameInstall.Quote(""));
            Assert.Equal("\"say \\\"hi\\\"\"", GameInstall.Quote("say \"hi\""));
            Assert.Equal("\"C:\\Program Files\\\\\"", GameInstall.Quote("C:\\Program Files\\"));

            // No rules means allowed. Otherwise the last matching rule decides, and the test host
            // matches the windows OS rule.
            Func<string, bool> allowed = json => GameInstall.Allowed(J.Parse(json));
            Assert.True(allowed("{}"));
            Assert.True(allowed("{\"rules\":[{\"action\":\"allow\",\"os\":{\"name\":\"windows\"}}]}"));
            Assert.False(allowed("{\"rules\":[{\"action\":\"allow\",\"os\":{\"name\":\"osx\"}}]}"));
            Assert.False(allowed("{\"rules\":[{\"action\":\"allow\"},{\"action\":\"disallow\",\"os\":{\"name\":\"windows\"}}]}"));
            // A rule that needs the demo user never matches.
            Assert.False(allowed("{\"rules\":[{\"action\":\"allow\",\"features\":{\"is_demo_user\":true}}]}"));
            string resolution = "{\"rules\":[{\"action\":\"allow\",\"features\":{\"has_custom_resolution\":true}}]}";
            Assert.True(allowed(resolution));
            // has_custom_resolution matches only while not fullscreen, so the same rule flips once
            // Fullscreen is set.
            Disk.State.Settings.Fullscreen = true;
            Assert.False(allowed(resolution));
        }

        [Fact]
        public async Task TestJavaRefusesARuntimeBelowTheRequiredMajorOrOneThatCannotRun()
        {
            // With no override, the program at stubs/java passes a check for 25. Setting
            // JAVA_STUB_VERSION to 8 makes it pass for 8 and fail for 21, and the message gives
            // the major version found and its raw version string. The variable is reset in finally
            // so other tests see the default.
            string java = StandInJava();
            await GameInstall.TestJava(java, 25, CancellationToken.None);
            Environment.SetEnvironmentVariable("JAVA_STUB_VERSION", "8");
            try
            {
                await GameInstall.TestJava(java, 8, CancellationToken.None);
                Assert.Contains("Found Java 8 (version \"1.8.0_471\")", (await Assert.ThrowsAsync<IOException>(() => GameInstall.TestJava(java, 21, CancellationToken.None))).Message);
            }
            finally { Environment.SetEnvironmentVariable("JAVA_STUB_VERSION", null); }
            // A path that does not exist also fails with an IOException.
            await Assert.ThrowsAsync<IOException>(() => GameInstall.TestJava(java + "-missing", 21, CancellationToken.None));
        }
    }
}
