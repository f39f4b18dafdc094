using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BloodLauncher
{
    public static partial class GameInstall
    {
        // Runs `java -version` (printed on stderr) and refuses a runtime older than `major`.
        public static async Task TestJava(string path, int major, CancellationToken ct)
        {
            string text;
            try
            {
                // Both streams are redirected and read together, so a full pipe on either one
                // cannot stall the process.
                using (var proc = Process.Start(new ProcessStartInfo(path, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true }))
                using (ct.Register(() => { try { proc.Kill(); } catch { } }))
                {
                    Task<string> err = proc.StandardError.ReadToEndAsync(), output = proc.StandardOutput.ReadToEndAsync();
                    // Task.Delay(-1, ct) ends only on cancellation, so this waits for both streams
                    // to finish or for ct to fire, and then rethrows the cancel.
                    await Task.WhenAny(Task.WhenAll(err, output), Task.Delay(-1, ct)); ct.ThrowIfCancellationRequested();
                    text = err.Result + "\n" + output.Result;
                }
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException) { throw new IOException("Java could not be started from " + path + ": " + e.Message); }
            // 'version "17.0.2"' captures 17 and 0; 'version "1.8.0_292"' captures 1 and 8.
            Match m = Regex.Match(text, "version \"([0-9]+)(?:\\.([0-9]+))?[^\"]*\"");
            if (!m.Success) throw new IOException(path + " did not report a Java version. Choose a java executable in Settings.");
            // A legacy "1.x" scheme reports its second number, so 1.8 counts as Java 8.
            int found = int.Parse(m.Groups[1].Value); if (found == 1 && m.Groups[2].Success) found = int.Parse(m.Groups[2].Value);
            if (found < major) throw new IOException("Found Java " + found + " (" + m.Value + ") at " + path + ", but Java " + major + " or newer is required. Choose a newer Java in Settings.");
        }

        // Forge/NeoForge: the verified installer jar from the loader's maven; its version.json is the loader profile.
        static async Task<object> InstallerLoader(Profile p, string javaPath, Action<string> progress, CancellationToken ct)
        {
            string v = p.LoaderVersion;
            // The version is placed into the download URL and the cache file name, so it is
            // restricted to characters that cannot add path or URL separators.
            if (!Regex.IsMatch(v, "^[0-9A-Za-z._+-]+$")) throw new IOException("Invalid loader version.");
            // Forge coordinates include the game version; NeoForge ones use only the loader
            // version.
            string url = p.Loader == "neoforge" ? "https://maven.neoforged.net/releases/net/neoforged/neoforge/" + v + "/neoforge-" + v + "-installer.jar"
                : "https://maven.minecraftforge.net/net/minecraftforge/forge/" + p.Game + "-" + v + "/forge-" + p.Game + "-" + v + "-installer.jar";
            progress("Installing " + p.Loader + " " + v + "…");
            string jar = Disk.Data("cache", "loaders", url.Substring(url.LastIndexOf('/') + 1));
            // The .sha1 file may contain "hash filename"; only the first token is kept, lowercased
            // for comparison.
            string sha = (await Net.Text(url + ".sha1", ct)).Trim().Split(' ')[0].ToLowerInvariant();
            // The checksum is always fetched. The cached jar is reused only when its hash matches,
            // otherwise it is downloaded again and checked against the same sha.
            if (!File.Exists(jar) || Disk.Hash(jar, "SHA1") != sha) await Net.Download(url, jar, sha, "SHA1", 0, ct);
            using (ZipArchive z = ZipFile.OpenRead(jar))
            {
                // Only the embedded version.json is read; the installer itself is never executed
                // here.
                ZipArchiveEntry e = z.GetEntry("version.json") ?? throw new IOException("The " + p.Loader + " installer has no version profile.");
                using (var r = new StreamReader(e.Open())) return J.Parse(await r.ReadToEndAsync());
            }
        }
    }
}
