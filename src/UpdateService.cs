using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BloodLauncher
{
    /// <summary>
    /// The release channel's entry for this build (version, installer URL, hash).
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version = string.Empty;
        public string Url = string.Empty;
        public string Sha256 = string.Empty;
        public string Notes = string.Empty;
    }

    /// <summary>
    /// Verified-update plumbing: fetch the channel, compare versions, and
    /// download an installer that is checked against its channel SHA-256.
    /// If no update channel is configured the check returns null.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>Parse the channel's latest.json-style object for this build.</summary>
        public static UpdateInfo ParseChannel(string json)
        {
            object root = J.Parse(json ?? string.Empty);
            UpdateInfo info = new UpdateInfo
            {
                Version = J.S(root, "version", string.Empty),
                Url = J.S(root, "url", string.Empty),
                Sha256 = J.S(root, "sha256", string.Empty).ToLowerInvariant(),
                Notes = J.S(root, "notes", string.Empty)
            };
            // The hash was lowercased above, so an uppercase hex digest from the channel still
            // passes; anything other than exactly 64 hex digits, or an empty version or URL,
            // rejects the whole response.
            if (info.Version == string.Empty || info.Url == string.Empty ||
                !Regex.IsMatch(info.Sha256, "^[a-f0-9]{64}$"))
                throw new IOException("The update channel response is missing a version, download URL or SHA-256.");
            Net.Check(info.Url);
            return info;
        }

        public static bool IsNewer(string current, UpdateInfo info)
        {
            // Only a strictly greater version counts, so an equal version is never offered.
            return info != null && VersionCompare.Compare(info.Version, current) > 0;
        }

        /// <summary>
        /// Whether a found update should be offered. Once the user has dismissed a particular
        /// version, that same version is not offered again; a *different*, newer version still
        /// surfaces.
        /// </summary>
        public static bool ShouldPrompt(string current, UpdateInfo info, string dismissed)
        {
            // A null dismissed value counts as empty, so every newer version prompts; the
            // dismissed value is trimmed and compared case-insensitively.
            return info != null && IsNewer(current, info)
                   && !string.Equals(info.Version, (dismissed ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Null when there is no channel yet: the caller shows a "not configured" note.</summary>
        public static async Task<UpdateInfo> CheckAsync(string channelUrl, CancellationToken ct)
        {
            // A blank channel gives null instead of an error, matching the "not configured" text
            // in ChannelStatus.
            if (string.IsNullOrWhiteSpace(channelUrl)) return null;
            Net.Check(channelUrl);
            string json = await Net.Text(channelUrl, ct).ConfigureAwait(false);
            return ParseChannel(json);
        }

        /// <summary>
        /// Downloads the installer into data/cache/updates and returns its path; the download
        /// is checked against the channel hash.
        /// </summary>
        public static async Task<string> DownloadVerifiedAsync(UpdateInfo info, CancellationToken ct)
        {
            if (info == null) throw new IOException("No update is available.");
            // Only the last segment of the URL path is kept, so the installer is written straight
            // into the updates folder.
            string name = Path.GetFileName(new Uri(info.Url).LocalPath);
            // A URL ending in '/' gives an empty name, so it falls back to the fixed installer
            // name.
            if (name == string.Empty || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                name = "BloodClientLauncher-Setup.exe";
            string dest = Disk.Data("cache", "updates", name);
            await Net.Download(info.Url, dest, info.Sha256, "SHA256", 0, ct).ConfigureAwait(false);
            return dest;
        }

        /// <summary>Status text for the Settings page: configured/not, and the effective URL.</summary>
        public static string ChannelStatus(string channelUrl)
        {
            if (string.IsNullOrWhiteSpace(channelUrl))
                return "No update channel is configured. Add an HTTPS JSON channel URL in " +
                       "Settings > Accounts & advanced to enable verified update checks.";
            return "Update channel: " + channelUrl;
        }
    }
}
