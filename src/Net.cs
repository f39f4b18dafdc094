/*
 * Fetches text, JSON and files over HTTPS through one shared HttpClient whose handler does not
 * follow redirects, so Response and ResponseRange follow them by hand and run Check on every hop.
 * Text and Json read whole bodies, while Download streams into a .part file, resumes it with a
 * Range request, checks its size and hash, and only then moves it into place. Request failures
 * other than cancellation become IOException with a hint from TransportError. Batch runs download
 * jobs with a cap on how many run at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BloodLauncher
{
    public static class Net
    {
        /// <summary>
        /// Built once when the class is first used, so the process-wide TLS and connection-limit
        /// settings in Create are in place before any request is made.
        /// </summary>
        public static readonly HttpClient Client = Create();
        /// <summary>
        /// When set, Text (and so Json) returns this delegate's result and makes no request at all,
        /// so neither Check nor the network is involved.
        /// </summary>
        public static Func<string, CancellationToken, Task<string>> JsonOverride;

        /// <summary>
        /// Pins TLS 1.2 only for Windows with a major version below 10 and lets the OS choose
        /// everywhere else. Example: (6, true) gives Tls12; (10, true) and (6, false) give
        /// SystemDefault.
        /// </summary>
        public static SecurityProtocolType SecurityProtocolFor(int windowsMajor, bool windows)
        {
            return windows && windowsMajor < 10 ? SecurityProtocolType.Tls12 : SecurityProtocolType.SystemDefault;
        }

        static void ConfigureTls()
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // This runs inside the static initializer, so a failed version lookup or setting falls
            // back to TLS 1.2 instead of stopping the client from being built.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolFor(windows ? Disk.WindowsVersion().Major : 0, windows);
            }
            catch
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        public static IOException TransportError(string url, Exception error)
        {
            // A null or relative URL does not parse as absolute, so the message names "the server"
            // instead of a host.
            Uri uri; string host = Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) ? uri.Host : "the server";
            string text = error == null ? string.Empty : error.ToString();
            // Searches ToString rather than Message so that wording from inner exceptions is
            // matched as well.
            bool tls = text.IndexOf("SSL/TLS secure channel", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("common algorithm", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Authentication failed", StringComparison.OrdinalIgnoreCase) >= 0;
            bool oldWindows = Environment.OSVersion.Platform == PlatformID.Win32NT && Disk.WindowsVersion().Major < 10;
            // TLS failures get an OS-specific hint, older Windows about protocol and cipher
            // support and others about clock, certificates and HTTPS inspection; any other error
            // gets no hint.
            string extra = tls ? (oldWindows ? " On Windows 7/8, Schannel must have TLS 1.2 enabled (KB3140245 and TLS 1.2\\Client DisabledByDefault=0), and some modern CDNs no longer offer Windows 7 cipher suites. Windows 10/11 x64 is the supported launch target." : " Check Windows date/time, Windows updates/root certificates, and antivirus or firewall HTTPS inspection. Certificate validation was not bypassed.") : string.Empty;
            // The original exception is kept as the inner exception.
            return new IOException("HTTPS connection to " + host + " failed: " + (error == null ? "unknown network error" : error.Message) + extra, error);
        }

        static HttpClient Create()
        {
            ConfigureTls(); ServicePointManager.DefaultConnectionLimit = 8;
            // Redirects are turned off so that each new location goes through Check; gzip and
            // deflate bodies are decompressed by the handler.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("BloodClientLauncher/0.3.0-beta.3 (desktop; source included)");
            return c;
        }

        /// <summary>
        /// Host names are matched exactly, ignoring case, so subdomains of these names are not
        /// accepted.
        /// </summary>
        static readonly string[] Hosts = {
            "piston-meta.mojang.com", "piston-data.mojang.com", "launchermeta.mojang.com", "launcher.mojang.com",
            "libraries.minecraft.net", "resources.download.minecraft.net", "api.modrinth.com", "cdn.modrinth.com",
            "meta.fabricmc.net", "maven.fabricmc.net", "meta.quiltmc.org", "maven.quiltmc.org",
            "maven.minecraftforge.net", "maven.neoforged.net", "cdn.azul.com", "api.azul.com",
            "github.com", "raw.githubusercontent.com", "objects.githubusercontent.com", "release-assets.githubusercontent.com", "gitlab.com"
        };
        public static Uri Check(string url)
        {
            // Rejects a URL that is not absolute, not https, carries user info, uses a non-default
            // port, or names a host outside Hosts. Example: an approved host with ":8443" fails
            // the port test. If parsing fails, u is null and the message says "invalid URL".
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort || !Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase))
                throw new IOException("Download host is not approved: " + (u == null ? "invalid URL" : u.Host)); return u;
        }

        public static async Task<HttpResponseMessage> Response(string url, CancellationToken ct)
        {
            // Six requests at most: if the sixth response is still a redirect, the loop ends and
            // throws.
            for (int i = 0; i < 6; i++)
            {
                // Runs on every pass, so a redirect target is approved before it is requested.
                Check(url);
                HttpResponseMessage r;
                // Completes once the headers arrive so the caller can stream the body, and the
                // caller must dispose the response it gets back.
                try { r = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { throw TransportError(url, e); }
                if ((int)r.StatusCode >= 300 && (int)r.StatusCode < 400)
                {
                    if (r.Headers.Location == null) { r.Dispose(); throw new IOException("Missing redirect destination."); }
                    // A relative Location is resolved against the current URL.
                    url = new Uri(new Uri(url), r.Headers.Location).ToString(); r.Dispose();
                    continue;
                }
                // The status is read before disposing so the message can still report it.
                if (!r.IsSuccessStatusCode) { var code = r.StatusCode; r.Dispose(); throw new IOException("Download returned HTTP " + (int)code + " from " + new Uri(url).Host); }
                return r;
            }
            throw new IOException("Too many download redirects.");
        }

        /// <summary>
        /// Buffers the whole body in memory and decodes it as UTF-8, and cancellation is checked on
        /// each read.
        /// </summary>
        public static async Task<string> Text(string url, CancellationToken ct)
        { if (JsonOverride != null) return await JsonOverride(url, ct); using (var r = await Response(url, ct)) using (var s = await r.Content.ReadAsStreamAsync()) using (var m = new MemoryStream()) { byte[] b = new byte[81920]; int n; while ((n = await s.ReadAsync(b, 0, b.Length, ct)) > 0) m.Write(b, 0, n); return Encoding.UTF8.GetString(m.ToArray()); } }
        public static async Task<object> Json(string url, CancellationToken ct) => J.Parse(await Text(url, ct));
        /// <summary>
        /// The body is the serialized data sent as JSON. This call follows no redirects, so a 3xx
        /// reply ends up as a "Request returned HTTP" error.
        /// </summary>
        public static async Task<object> PostJson(string url, object data, CancellationToken ct)
        { using (var c = new StringContent(J.Stringify(data), Encoding.UTF8, "application/json")) { HttpResponseMessage r; try { r = await Client.PostAsync(url, c, ct); } catch (OperationCanceledException) { throw; } catch (Exception e) { throw TransportError(url, e); } if (!r.IsSuccessStatusCode) throw new IOException("Request returned HTTP " + (int)r.StatusCode); return J.Parse(await r.Content.ReadAsStringAsync()); } }

        /// <summary>
        /// Same redirect loop as Response, but when resuming it asks only for the bytes from offset
        /// from onward.
        /// </summary>
        static async Task<HttpResponseMessage> ResponseRange(string url, long from, CancellationToken ct)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Check(url); var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Sends no Range header when from is 0, so a fresh download gets a plain 200.
                if (from > 0) req.Headers.TryAddWithoutValidation("Range", "bytes=" + from + "-");
                HttpResponseMessage r;
                try { r = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { throw TransportError(url, e); }
                int code = (int)r.StatusCode;
                if (code >= 300 && code < 400)
                {
                    if (r.Headers.Location == null) { r.Dispose(); throw new IOException("Missing redirect destination."); }
                    url = new Uri(new Uri(url), r.Headers.Location).ToString(); r.Dispose();
                    continue;
                }
                // 416 means the requested offset cannot be served, so the request is retried from
                // byte 0, and that retry uses up one of the six attempts.
                if (code == 416 && from > 0) { r.Dispose(); from = 0; continue; }
                // Only 200 and 206 get through, and Download tells them apart to choose between
                // appending and rewriting.
                if (code != 200 && code != 206) { var status = r.StatusCode; r.Dispose(); throw new IOException("Download returned HTTP " + (int)status + " from " + new Uri(url).Host); }
                return r;
            }
            throw new IOException("Too many download redirects.");
        }

        public static async Task Download(string url, string path, string hash, string algorithm, long expected, CancellationToken ct)
        {
            const int copyBuffer = 1024 * 1024; long had = 0; var part = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The length of an existing .part is the resume offset, and if it cannot be read the
            // download starts again from 0.
            try { if (File.Exists(part)) had = new FileInfo(part).Length; } catch { had = 0; }
            // A .part longer than the expected size cannot be resumed, so it is thrown away.
            if (expected > 0 && had > expected) { try { File.Delete(part); } catch { } had = 0; }
            using (var r = await ResponseRange(url, had, ct))
            {
                // Appends only when the server answered the range with 206, because a 200 carries
                // the full body. Example: had 400 and a 206 of length 600 give total 1000, and a
                // 200 of length 1000 also gives 1000.
                bool append = had > 0 && (int)r.StatusCode == 206; long total = append ? had + (r.Content.Headers.ContentLength ?? 0) : r.Content.Headers.ContentLength ?? 0;
                if (append && r.Content.Headers.ContentRange != null && had > expected && (!r.Content.Headers.ContentRange.HasLength || r.Content.Headers.ContentRange.Length.GetValueOrDefault(long.MaxValue) <= expected)) { try { File.Delete(part); } catch { } throw new IOException("Incomplete download restarted; retry."); }
                // With a known expected size, a missing Content-Length counts as 0 and fails this
                // check.
                if (expected > 0 && total != expected) { try { File.Delete(part); } catch { } throw new IOException("Downloaded size does not match server response."); }
                // Needs room for the whole expected size plus 100 MiB, even when part of the file
                // is already on disk.
                if (expected > 0 && Disk.Space(Path.GetPathRoot(Path.GetFullPath(path))) < expected + 100L * 1024 * 1024) { try { File.Delete(part); } catch { } throw new IOException("Insufficient disk space for download plus safety reserve."); }
                bool complete = false;
                try
                {
                    // Append continues after the bytes already written, while Create truncates any
                    // old .part.
                    using (var src = await r.Content.ReadAsStreamAsync()) using (var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, copyBuffer, true))
                    {
                        byte[] b = new byte[copyBuffer]; long got = append ? had : 0; int n;
                        while ((n = await src.ReadAsync(b, 0, b.Length, ct)) > 0)
                        {
                            // Throws before writing a chunk that would take the count past the
                            // expected size.
                            if (expected > 0 && got + n > expected) throw new IOException("Downloaded size exceeds server response.");
                            await dst.WriteAsync(b, 0, n, ct); got += n;
                        }
                        if (append && expected > 0 && got < expected) throw new IOException("Incomplete resumed download exceeds server response.");
                    }
                    // Set only after the file stream has closed without error. On failure, the
                    // finally block deletes a newly created .part but keeps an appended one so a
                    // later call can resume it.
                    complete = true;
                }
                finally { if (!complete) { try { if (!append && File.Exists(part)) File.Delete(part); } catch { } } }
            }
            // A null hash skips this check. Otherwise the expected hash is lower-cased before it
            // is compared with the result of Disk.Hash.
            if (hash != null && Disk.Hash(part, algorithm) != hash.ToLowerInvariant()) { try { File.Delete(part); } catch { } throw new IOException("Download hash verification failed."); }
            // File.Move will not overwrite an existing file, so the target is removed first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }

        /// <summary>
        /// Jobs are read one at a time, and each starts on the thread pool once a semaphore slot is
        /// free, so at most max(1, parallel) run together. Each job frees its slot even if it
        /// throws. If waiting is cancelled, jobs already started are awaited, their errors ignored,
        /// and the cancellation rethrown.
        /// </summary>
        public static async Task Batch(IEnumerable<Func<Task>> jobs, int parallel, CancellationToken ct)
        { var tasks = new List<Task>(); using (var semaphore = new SemaphoreSlim(Math.Max(1, parallel))) { foreach (var j in jobs) { try { await semaphore.WaitAsync(ct); } catch (OperationCanceledException) { try { await Task.WhenAll(tasks); } catch { } throw; } async Task work() { try { await j(); } finally { semaphore.Release(); } } tasks.Add(Task.Run(work)); } await Task.WhenAll(tasks); } }
    }
}
