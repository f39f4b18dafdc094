/*
 * Keeps the launcher's persisted state in launcher.json under the per-user local application data
 * folder and offers helpers around it. J wraps JavaScriptSerializer with accessors that return
 * defaults on missing or odd values. Disk.Load reads and checks the file into the static
 * Disk.State, which nearly all other Disk members read, so Load must run before Data, Instance,
 * AddLocal or NewProfile. Save runs Validate and then writes through a temp file, and Safe
 * resolves archive-relative paths under a root. Log redacts each line, appends it to a rotating
 * log file and raises an event.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BloodLauncher
{
    // Small JSON accessors.
    public static class J
    {
        /// <summary>
        /// Each call builds a new serializer with raised size and depth limits, so Parse and
        /// Stringify share no state between calls.
        /// </summary>
        public static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 24000000, RecursionLimit = 128 };
        }
        /// <summary>
        /// Any non-dictionary input, including null or an array, becomes a fresh empty dictionary,
        /// so Get on a missing branch returns null instead of throwing.
        /// </summary>
        public static Dictionary<string, object> Obj(object x)
        {
            return x as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static object Get(object o, string k)
        {
            object v;
            return Obj(o).TryGetValue(k, out v) ? v : null;
        }
        /// <summary>
        /// Only a missing key or a JSON null returns the fallback; any present value, even an empty
        /// string, is converted with invariant culture.
        /// </summary>
        public static string S(object o, string k, string fallback = "")
        {
            object v = Get(o, k);
            return v == null ? fallback : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Goes through the string form, so "12" gives 12, while "12.5" or a value beyond the long
        /// range fails TryParse and returns the fallback.
        /// </summary>
        public static long N(object o, string k, long fallback = 0)
        {
            long v;
            return long.TryParse(S(o, k), out v) ? v : fallback;
        }
        /// <summary>
        /// Convert.ToString(true) yields "True", which bool.TryParse accepts; any other text
        /// returns the fallback.
        /// </summary>
        public static bool B(object o, string k, bool fallback = false)
        {
            bool v;
            return bool.TryParse(S(o, k), out v) ? v : fallback;
        }

        /// <summary>
        /// Accepts either array shape the serializer can hand back; anything else, including null,
        /// becomes an empty array.
        /// </summary>
        public static object[] Arr(object x)
        {
            if (x is object[]) return (object[])x;
            if (x is ArrayList) return ((ArrayList)x).ToArray();
            return new object[0];
        }

        public static object Parse(string s) { return Serializer().DeserializeObject(s); }
        public static string Stringify(object o) { return Serializer().Serialize(o); }
    }
    /// <summary>
    /// Defaults for a new state; Validate clamps the numeric ranges and scrubs the string fields on
    /// every load and save.
    /// </summary>
    public sealed class Settings
    {
        public string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BloodClient", "data");
        public int MemoryMb = 2048;
        public int Downloads = 3;
        public int Width = 1280;
        public int Height = 720;
        public bool HideLauncher = true;
        public bool ShowAvatar = true;
        public bool AutoDependencies = true;
        public bool ReducedMotion;
        public bool Fullscreen;
        public bool Light;
        public string JavaPath = String.Empty;
        public string MicrosoftClientId = String.Empty;
        public string ExtraJvm = String.Empty;
        public string UiStyle = "blood";
        public string UpdateChannelUrl = String.Empty;
        public string DismissedUpdate = String.Empty;
    }
    public sealed class Account
    {
        public string Id = String.Empty;
        public string Name = String.Empty;
        public string Uuid = String.Empty;
        public string Kind = "local";
        public string SkinPath = String.Empty;
        public string SkinModel = "AUTO";
    }
    public sealed class Profile
    {
        public string Id = String.Empty;
        public string Name = String.Empty;
        public string Game = "26.2";
        public string Loader = "fabric";
        public string LoaderVersion = String.Empty;
        public string Pack = String.Empty;
        public string PackProjectId = String.Empty;
        public string PackVersionId = String.Empty;
        public bool Blood = true;
    }
    /// <summary>
    /// Root object serialized to launcher.json; Load refuses any Schema other than 1.
    /// </summary>
    public sealed class State
    {
        public int Schema = 1;
        public Settings Settings = new Settings();
        public List<Account> Accounts = new List<Account>();
        public List<Profile> Profiles = new List<Profile>();
        public string AccountId = String.Empty;
        public string ProfileId = String.Empty;
    }
    public static class Disk
    {
        /// <summary>
        /// launcher.json and launcher.log always live here, while Settings.DataRoot may point
        /// elsewhere for game data.
        /// </summary>
        public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BloodClient");
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfoEx version);
        /// <summary>
        /// Null until Load runs; Save does nothing while it is null.
        /// </summary>
        public static State State;
        public static string App = AppDomain.CurrentDomain.BaseDirectory;
        public static void Atomic(string path, string text) { AtomicBytes(path, new UTF8Encoding(false).GetBytes(text)); }
        /// <summary>
        /// Data goes to a uniquely named sibling temp file first, so a failed write leaves the
        /// current file intact. An existing target is swapped in with File.Replace, whose backup is
        /// then deleted on a best-effort basis. The finally block removes the temp file whenever
        /// Replace or Move did not consume it.
        /// </summary>
        public static void AtomicBytes(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backup = path + ".bak";
            try
            {
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path))
                {
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Replace(tmp, path, backup);
                    try { File.Delete(backup); } catch { }
                }
                else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        /// <summary>
        /// Mirrors the native version structure layout; Size must be filled in before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfoEx
        {
            public uint Size; public uint Major; public uint Minor; public uint Build; public uint Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ServicePack;
            public ushort ServicePackMajor; public ushort ServicePackMinor;
            public ushort SuiteMask; public byte ProductType; public byte Reserved;
        }

        /// <summary>
        /// A return of 0 from RtlGetVersion means success; any other result or an exception falls
        /// back to Environment.OSVersion.
        /// </summary>
        public static Version WindowsVersion()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return Environment.OSVersion.Version;
            try
            {
                OsVersionInfoEx info = new OsVersionInfoEx();
                info.Size = (uint)Marshal.SizeOf(info);
                if (RtlGetVersion(ref info) == 0) return new Version((int)info.Major, (int)info.Minor, (int)info.Build);
            }
            catch { }
            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// Example: 6.1 gives "Windows 7", and 5.1 falls through to "Windows 5.1"; every major
        /// version 10 is shown as "Windows 10/11".
        /// </summary>
        public static string WindowsName()
        {
            Version v = WindowsVersion();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "This operating system";
            if (v.Major == 6 && v.Minor == 1) return "Windows 7";
            if (v.Major == 6 && v.Minor == 2) return "Windows 8";
            if (v.Major == 6 && v.Minor == 3) return "Windows 8.1";
            if (v.Major == 10) return "Windows 10/11";
            return "Windows " + v.Major + "." + v.Minor;
        }
        /// <summary>
        /// A missing file is created with defaults. A file over 1 MiB, a null result, a wrong
        /// schema, a missing list or a failed Validate is rethrown as IOException, and the file on
        /// disk is not rewritten.
        /// </summary>
        public static State Load()
        {
            Directory.CreateDirectory(Root);
            string p = Path.Combine(Root, "launcher.json");
            if (!File.Exists(p)) { State = new State(); Save(); return State; }
            try { string text = File.ReadAllText(p); if (text.Length > 1048576) throw new IOException("Settings file is too large."); State = J.Serializer().Deserialize<State>(text); if (State == null || State.Schema != 1 || State.Settings == null || State.Accounts == null || State.Profiles == null) throw new IOException("Unknown settings schema."); Validate(); return State; }
            catch (Exception e) { throw new IOException("Cannot safely load launcher.json. It was NOT overwritten. Back it up and repair or rename it. " + e.Message); }
        }
        /// <summary>
        /// Throws on bad IDs, unsupported releases, unknown account kinds or a relative DataRoot;
        /// everything else is repaired in place, e.g. MemoryMb 512 becomes 1024 and Downloads 10
        /// becomes 6.
        /// </summary>
        public static void Validate()
        {
            foreach (Profile p in State.Profiles) { CheckId(p.Id); if (!GameInstall.Releases.Contains(p.Game)) throw new IOException("Unsupported profile release."); }
            foreach (Account a in State.Accounts) { CheckId(a.Id); if (a.Kind != "local" && a.Kind != "microsoft") throw new IOException("Unknown account type."); }
            if (!Path.IsPathRooted(State.Settings.DataRoot)) throw new IOException("Game data directory must be absolute.");
            State.Settings.MemoryMb = Math.Max(1024, Math.Min(16384, State.Settings.MemoryMb)); State.Settings.Downloads = Math.Max(1, Math.Min(6, State.Settings.Downloads));
            State.Settings.Width = Math.Max(854, Math.Min(7680, State.Settings.Width)); State.Settings.Height = Math.Max(480, Math.Min(4320, State.Settings.Height));
            State.Settings.UiStyle = State.Settings.UiStyle == "normal" ? "normal" : "blood";
            string channel = (State.Settings.UpdateChannelUrl ?? String.Empty).Trim();
            Uri update; State.Settings.UpdateChannelUrl = channel.Length <= 300 && Uri.TryCreate(channel, UriKind.Absolute, out update) && update.Scheme == "https" && String.IsNullOrEmpty(update.UserInfo) ? channel : String.Empty;
            string dismissed = (State.Settings.DismissedUpdate ?? String.Empty).Trim();
            // Allows at most 40 characters of letters, digits, dots, plus and minus; anything else
            // clears the value.
            State.Settings.DismissedUpdate = dismissed.Length <= 40 && Regex.IsMatch(dismissed, @"^[A-Za-z0-9.+\-]*$") ? dismissed : String.Empty;
        }
        /// <summary>
        /// Validate runs first, so clamped values are what gets written, and a Validate failure
        /// stops the write.
        /// </summary>
        public static void Save() { if (State == null) return; Validate(); Atomic(Path.Combine(Root, "launcher.json"), J.Stringify(State)); }
        /// <summary>
        /// Accepts only 32 lowercase hex characters, the form Guid.ToString("N") produces, which
        /// keeps IDs usable as folder names.
        /// </summary>
        public static void CheckId(string id) { if (id == null || !Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new IOException("Invalid local ID."); }
        public static string Data(params string[] paths) { string r = State.Settings.DataRoot; foreach (string p in paths) r = Path.Combine(r, p); return r; }
        public static string Instance(Profile p) { CheckId(p.Id); return Data("instances", p.Id); }
        /// <summary>
        /// Yields null when no account matches the stored ID, including when AccountId is empty.
        /// </summary>
        public static Account ActiveAccount { get { return State.Accounts.Find(x => x.Id == State.AccountId); } }
        public static Profile ActiveProfile { get { return State.Profiles.Find(x => x.Id == State.ProfileId); } }

        /// <summary>
        /// The relative path must use forward slashes. Backslashes, colons, a leading slash, "." or
        /// ".." segments, segments ending in a dot or space, wildcard or pipe characters and
        /// reserved device names such as "nul.txt" are all rejected. The prefix check appends a
        /// separator, so root "C:\a" does not accept "C:\ab\x". The path is only resolved, never
        /// created.
        /// </summary>
        public static string Safe(string root, string relative)
        {
            if (String.IsNullOrWhiteSpace(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || relative.Split('/').Any(x => x == ".." || x == "." || x.EndsWith(".") || x.EndsWith(" ") || x.IndexOfAny(new[] { '\0', '<', '>', '|', '?', '*' }) >= 0 || Regex.IsMatch(x, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\.)", RegexOptions.IgnoreCase))) throw new IOException("Unsafe archive path.");
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escaped destination.");
            string cursor = Path.GetDirectoryName(full);
            // Walks up from the target's folder until it leaves the root; the root folder itself
            // has no trailing separator, so it fails StartsWith and ends the walk.
            while (!String.IsNullOrEmpty(cursor) && cursor.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                // Windows junctions are not visible as segment suffixes. Inspect every existing parent so a
                // compromised archive cannot redirect a safe-looking path through a junction/reparse point.
                if (Directory.Exists(cursor) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked destination folders are not allowed.");
                cursor = Path.GetDirectoryName(cursor);
            }
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked destination file is not allowed.");
            return full;
        }
        /// <summary>
        /// The algorithm name goes to HashAlgorithm.Create, e.g. "SHA1", and the digest comes back
        /// as lowercase hex with no separators.
        /// </summary>
        public static string Hash(string path, string algorithm) { using (HashAlgorithm h = HashAlgorithm.Create(algorithm)) using (FileStream fs = File.OpenRead(path)) return Hex(h.ComputeHash(fs)); }
        /// <summary>
        /// Reports free space for the drive that holds root.
        /// </summary>
        public static long Space(string root) { return new DriveInfo(root).AvailableFreeSpace; }
        public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Sets the version nibble to 3 and the variant bits as for a name-based UUID per RFC 4122,
        /// then returns 32 hex characters without dashes.
        /// </summary>
        public static string OfflineUuid(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name)); b[6] = (byte)((b[6] & 0x0F) | 0x30); b[8] = (byte)((b[8] & 0x3F) | 0x80);
                return Hex(b);
            }
        }
        /// <summary>
        /// A valid name gets a new random ID, becomes the active account and is saved at once.
        /// </summary>
        public static Account AddLocal(string name)
        {
            if (!Regex.IsMatch(name ?? String.Empty, "^[A-Za-z0-9_]{3,16}$")) throw new IOException("Use 3–16 letters, numbers or underscores.");
            Account a = new Account { Id = Guid.NewGuid().ToString("N"), Name = name, Uuid = OfflineUuid(name), Kind = "local" }; State.Accounts.Add(a); State.AccountId = a.Id; Save(); return a;
        }
        /// <summary>
        /// Only vanilla and fabric pass, and fabric also needs an entry in GameInstall.Pins. Blood
        /// is true only for fabric. The instance folder is created before Save, and the new profile
        /// becomes the active one.
        /// </summary>
        public static Profile NewProfile(string name, string game, string loader)
        {
            if (!GameInstall.Releases.Contains(game)) throw new IOException("Select a supported release.");
            if (loader != "vanilla" && loader != "fabric") throw new IOException("Use a modpack for other loader versions.");
            if (loader == "fabric" && !GameInstall.Pins.ContainsKey(game)) throw new IOException("Blood's Fabric builds are available for 1.21.11, 26.2 and 26.3. Choose Vanilla for this release.");
            Profile p = new Profile { Id = Guid.NewGuid().ToString("N"), Name = CleanName(name), Game = game, Loader = loader, Blood = loader == "fabric" }; State.Profiles.Add(p); State.ProfileId = p.Id; Directory.CreateDirectory(Instance(p)); Save(); return p;
        }
        /// <summary>
        /// Strips control characters and trims; an empty result becomes "Blood profile", and longer
        /// names are cut to 60 characters.
        /// </summary>
        public static string CleanName(string s) { s = Regex.Replace(s ?? String.Empty, @"[\p{Cc}]", String.Empty).Trim(); return s.Length == 0 ? "Blood profile" : s.Substring(0, Math.Min(s.Length, 60)); }
    }
    public static class Log
    {
        public static event Action<string> Line;
        private static readonly object Gate = new object();
        /// <summary>
        /// Every registered value is replaced in all later log lines; entries are never removed.
        /// </summary>
        private static readonly List<string> Secrets = new List<string>();
        public static void Secret(string s) { if (!String.IsNullOrEmpty(s)) lock (Gate) Secrets.Add(s); }
        /// <summary>
        /// Registered secrets are replaced first, then key/value token shapes, e.g.
        /// "access_token":"abc" becomes "access_token":"[redacted]". The result is cut to 8192
        /// characters.
        /// </summary>
        public static string Redact(string s)
        {
            s = s ?? String.Empty; lock (Gate) foreach (var v in Secrets) s = s.Replace(v, "[redacted]");
            s = Regex.Replace(s, @"(?i)(access_token|refresh_token|authorization|identityToken|--accessToken)([\s""':=]+)[^\s""',}]+", "$1$2[redacted]");
            return s.Length > 8192 ? s.Substring(0, 8192) : s;
        }
        /// <summary>
        /// Once the log exceeds 2 MiB it is moved to launcher.log.old, replacing any earlier copy.
        /// A failed append is ignored. Handlers receive the same timestamped, redacted line outside
        /// the lock, read from a local copy of the event.
        /// </summary>
        public static void Write(string s)
        {
            s = DateTime.Now.ToString("HH:mm:ss") + "  " + Redact(s);
            lock (Gate)
            {
                Directory.CreateDirectory(Disk.Root); string file = Path.Combine(Disk.Root, "launcher.log");
                if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024) { string old = file + ".old"; if (File.Exists(old)) File.Delete(old); File.Move(file, old); }
                try { File.AppendAllText(file, s + Environment.NewLine); } catch (IOException) { }
            }
            Action<string> handler = Line;
            if (handler != null) handler(s);
        }
    }
}
