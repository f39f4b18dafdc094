using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed class AuthResult
    {
        public Account Account;
    }

    // Sessions for Play, and Microsoft's device-code sign-in for official accounts.
    public static class Auth
    {
        /// <summary>
        /// Login ends with a slash, so endpoint names such as "token" and "devicecode" are appended
        /// directly.
        /// </summary>
        const string Login = "https://login.microsoftonline.com/consumers/oauth2/v2.0/", Scope = "XboxLive.signin offline_access", Services = "https://api.minecraftservices.com/";
        /// <summary>
        /// Filled only by SignInAsync and keyed by Account.Id, so a profile is known only for
        /// accounts signed in during this run; For never fills it.
        /// </summary>
        static readonly Dictionary<string, object> MinecraftProfiles = new Dictionary<string, object>();

        /// <summary>
        /// Local accounts get a placeholder token and no network call. Microsoft accounts trade the
        /// stored refresh token for a fresh game token on every call.
        /// </summary>
        public static async Task<Session> For(Account account, CancellationToken ct)
        {
            if (account == null) throw new IOException("Add and select an account in Accounts first.");
            if (account.Kind == "local") return new Session { Name = account.Name, Uuid = account.Uuid, Token = "0", Official = false };
            string refresh;
            // The credential is DPAPI-protected for the current Windows user. A missing file, a
            // file from another user or a corrupt file all end in the same "sign in again" error.
            try { refresh = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Credential(account)), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { throw new IOException("The Microsoft sign-in for " + account.Name + " is missing or unreadable. Sign in again in Accounts."); }
            Log.Secret(refresh);
            object token = await Send(Login + "token", Fields("grant_type", "refresh_token", "client_id", ClientId(), "refresh_token", refresh, "scope", Scope), null, ct);
            // Microsoft may hand back a rotated refresh token; it replaces the stored one, and the
            // old one stays when none is returned.
            if (J.S(token, "refresh_token") != string.Empty) Store(account, J.S(token, "refresh_token"));
            string[] game = await Minecraft(J.S(token, "access_token"), ct);
            return new Session { Name = account.Name, Uuid = account.Uuid, Token = game[0], Xuid = game[1], Official = true };
        }

        /// <summary>
        /// Credential checks the Id first, so an invalid Id throws before anything is deleted. A
        /// missing file is not an error.
        /// </summary>
        public static void Remove(Account account) { string file = Credential(account); if (File.Exists(file)) File.Delete(file); MinecraftProfiles.Remove(account.Id); }

        public static async Task<AuthResult> SignInAsync(List<Account> accounts, Action<string> progress, CancellationToken ct)
        {
            string client = ClientId();
            object code = await Send(Login + "devicecode", Fields("client_id", client, "scope", Scope), null, ct);
            string device = J.S(code, "device_code"), uri = J.S(code, "verification_uri"); Log.Secret(device);
            progress("Enter the Microsoft sign-in code at " + uri);
            // The code is shown beside the open launcher window; without one (tests) the sign-in just waits.
            Form owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null; DeviceCodeDialog dialog = null;
            // The dialog is created on the UI thread through Invoke because this method may resume
            // on another thread. A form without a handle gets no dialog.
            if (owner != null && owner.IsHandleCreated) owner.Invoke((Action)delegate { dialog = new DeviceCodeDialog(J.S(code, "user_code"), uri); dialog.Show(owner); });
            try
            {
                // The server's polling interval defaults to 5 seconds and is never below 1.
                long interval = Math.Max(1, J.N(code, "interval", 5)); object token;
                while (true)
                {
                    // The wait comes before each poll, including the first. Cancelling throws
                    // here, and the finally block still closes the dialog.
                    await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                    token = await Send(Login + "token", Fields("grant_type", "urn:ietf:params:oauth:grant-type:device_code", "client_id", client, "device_code", device), null, ct);
                    // Send returns only for "authorization_pending" and "slow_down" and throws on
                    // every other error, so an empty error means the token has arrived.
                    string error = J.S(token, "error"); if (error == string.Empty) break;
                    // Each "slow_down" adds 5 seconds for the rest of the polling, as the OAuth
                    // device flow requires.
                    if (error == "slow_down") interval += 5;
                }
                progress("Signing in to Xbox Live and Minecraft");
                string[] game = await Minecraft(J.S(token, "access_token"), ct);
                object profile = await Send(Services + "minecraft/profile", null, game[0], ct);
                // Checked before the account is touched, so a cancelled sign-in changes no entry
                // and stores no credential.
                ct.ThrowIfCancellationRequested();
                // An account already listed keeps its entry and local skin; its credential is replaced.
                Account account = accounts.Find(x => x.Kind == "microsoft" && x.Uuid == J.S(profile, "id")) ?? new Account { Id = Guid.NewGuid().ToString("N"), Kind = "microsoft", Uuid = J.S(profile, "id") };
                account.Name = J.S(profile, "name");
                // Store throws when no refresh token came back; the profile is then not cached.
                Store(account, J.S(token, "refresh_token")); MinecraftProfiles[account.Id] = profile;
                return new AuthResult { Account = account };
            }
            finally { if (dialog != null && !owner.IsDisposed) owner.Invoke((Action)delegate { if (!dialog.IsDisposed) dialog.Close(); }); }
        }

        public static async Task SyncProfileAsync(Account account, bool apply, Action<string> log)
        {
            object profile; if (!MinecraftProfiles.TryGetValue(account.Id, out profile)) throw new IOException("Sign in again to read the Minecraft profile.");
            object skin = J.Arr(J.Get(profile, "skins")).FirstOrDefault(x => J.S(x, "state") == "ACTIVE");
            if (skin == null) { log("Minecraft profile " + account.Name + " has no active skin."); return; }
            // Any variant other than SLIM, in any case, including an empty one, counts as CLASSIC.
            Uri url; string model = J.S(skin, "variant").ToUpperInvariant() == "SLIM" ? "SLIM" : "CLASSIC";
            if (!Uri.TryCreate(J.S(skin, "url"), UriKind.Absolute, out url) || url.Host != "textures.minecraft.net") throw new IOException("The Minecraft profile skin is not on textures.minecraft.net.");
            if (!apply) { log("Minecraft profile skin of " + account.Name + ": " + model + " " + url.AbsolutePath + " (reported only, local skin unchanged)."); return; }
            // Only the path of the reported URL is kept, so its scheme, port and query never reach
            // the request.
            string https = "https://textures.minecraft.net" + url.AbsolutePath; byte[] png;
            try { png = await Net.Client.GetByteArrayAsync(https); } catch (Exception e) { throw Net.TransportError(https, e); }
            // The 1 MiB limit (1048576 bytes) is checked after the whole body is downloaded.
            if (png.Length > 1048576) throw new IOException("The Minecraft profile skin is larger than 1 MiB.");
            // Decoding into a Bitmap rejects bytes that are not an image before the size rule is
            // applied.
            using (var stream = new MemoryStream(png)) using (var bitmap = new Bitmap(stream))
                if (bitmap.Width != 64 || (bitmap.Height != 64 && bitmap.Height != 32)) throw new IOException("Skin must be 64×64 or legacy 64×32 PNG.");
            // The file name is the SHA-256 hex of the bytes, so equal skins share one file and an
            // existing file is not rewritten.
            string name; using (var sha = SHA256.Create()) name = Disk.Hex(sha.ComputeHash(png)) + ".png";
            string target = Path.Combine(Disk.Root, "skins", name);
            if (!File.Exists(target)) Disk.AtomicBytes(target, png);
            // Only the in-memory account changes here; nothing in this method saves it.
            account.SkinPath = name; account.SkinModel = model;
            log("Applied the Minecraft profile skin (" + model + ") as the local skin of " + account.Name + ".");
        }

        static string ClientId()
        {
            string client = Disk.State.Settings.MicrosoftClientId;
            // Thrown before any request, so both sign-in and session refresh stop here when no
            // client ID is set.
            if (string.IsNullOrWhiteSpace(client)) throw new IOException("Microsoft sign-in is implemented but not publisher-configured yet. Add Blood's own approved public application (client) ID in Settings. No borrowed client ID is bundled.");
            return client;
        }

        /// <summary>
        /// The Id becomes a file name, so it is checked before the path is built.
        /// </summary>
        static string Credential(Account account) { Disk.CheckId(account.Id); return Path.Combine(Disk.Root, "accounts", account.Id + ".bin"); }

        static void Store(Account account, string refresh)
        {
            // An empty token is refused rather than stored, because For could never refresh from
            // it.
            if (refresh == string.Empty) throw new IOException("Microsoft sign-in returned no refresh token. Sign in again.");
            Log.Secret(refresh); Disk.AtomicBytes(Credential(account), ProtectedData.Protect(Encoding.UTF8.GetBytes(refresh), null, DataProtectionScope.CurrentUser));
        }

        // Xbox Live → XSTS → Minecraft: the game's access token and the player's xuid.
        static async Task<string[]> Minecraft(string access, CancellationToken ct)
        {
            Log.Secret(access);
            object xbox = await Send("https://user.auth.xboxlive.com/user/authenticate", Json(new Dictionary<string, object> { { "Properties", new Dictionary<string, object> { { "AuthMethod", "RPS" }, { "SiteName", "user.auth.xboxlive.com" }, { "RpsTicket", "d=" + access } } }, { "RelyingParty", "http://auth.xboxlive.com" }, { "TokenType", "JWT" } }), null, ct);
            Log.Secret(J.S(xbox, "Token"));
            object xsts = await Send("https://xsts.auth.xboxlive.com/xsts/authorize", Json(new Dictionary<string, object> { { "Properties", new Dictionary<string, object> { { "SandboxId", "RETAIL" }, { "UserTokens", new[] { J.S(xbox, "Token") } } } }, { "RelyingParty", "rp://api.minecraftservices.com/" }, { "TokenType", "JWT" } }), null, ct);
            // Only the first xui claim is used: "uhs" goes into the identity token and "xid"
            // becomes the session's xuid.
            object claim = J.Arr(J.Get(J.Get(xsts, "DisplayClaims"), "xui")).FirstOrDefault(); Log.Secret(J.S(xsts, "Token"));
            // The identity token has the form "XBL3.0 x=<uhs>;<XSTS token>".
            object game = await Send(Services + "authentication/login_with_xbox", Json(new Dictionary<string, object> { { "identityToken", "XBL3.0 x=" + J.S(claim, "uhs") + ";" + J.S(xsts, "Token") } }), null, ct);
            Log.Secret(J.S(game, "access_token"));
            return new[] { J.S(game, "access_token"), J.S(claim, "xid") };
        }

        /// <summary>
        /// Arguments alternate key and value, e.g. Fields("a","1","b","2") sends a=1&amp;b=2. An
        /// odd count throws on the last key.
        /// </summary>
        static HttpContent Fields(params string[] pairs) { var list = new List<KeyValuePair<string, string>>(); for (int i = 0; i < pairs.Length; i += 2) list.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1])); return new FormUrlEncodedContent(list); }
        static HttpContent Json(object data) { return new StringContent(J.Stringify(data), Encoding.UTF8, "application/json"); }

        // A sign-in request (HTTPS hosts of Microsoft, Xbox and Minecraft); a pending device code comes back to the caller.
        static async Task<object> Send(string url, HttpContent body, string bearer, CancellationToken ct)
        {
            // A null body means GET and any body means POST.
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = body })
            {
                request.Headers.Accept.ParseAdd("application/json");
                if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                HttpResponseMessage response;
                // Cancellation is rethrown unchanged so callers see a cancel, not a transport
                // error.
                try { response = await Net.Client.SendAsync(request, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { throw Net.TransportError(url, e); }
                using (response)
                {
                    // An empty or unparsable body leaves reply null; the status code then supplies
                    // the error text.
                    object reply = null; try { reply = J.Parse(await response.Content.ReadAsStringAsync()); } catch (Exception) { }
                    string error = J.S(reply, "error");
                    // The two pending device-code errors come with an error status but are
                    // returned so the polling loop can continue.
                    if (response.IsSuccessStatusCode || error == "authorization_pending" || error == "slow_down") return reply;
                    // The first non-empty field wins: the OAuth description, the Minecraft
                    // errorMessage, the Xbox XErr, then the bare error code. With none of them it
                    // reads e.g. "HTTP 401".
                    string why = new[] { J.S(reply, "error_description"), J.S(reply, "errorMessage"), J.S(reply, "XErr"), error }.FirstOrDefault(x => x != string.Empty) ?? "HTTP " + (int)response.StatusCode;
                    throw new IOException("Microsoft sign-in failed at " + request.RequestUri.Host + ": " + why);
                }
            }
        }
    }

    /// <summary>
    /// Choice stays Cancel unless a button is clicked, so closing the window counts as Skip.
    /// </summary>
    public sealed class SyncPrompt : BloodDialog
    {
        public enum Sync { Apply, Report, Cancel }
        public Sync Choice = Sync.Cancel;
        SyncPrompt() : base("Minecraft profile", new System.Drawing.Size(430, 170))
        {
            Label label = UiKit.Label("Use the Minecraft profile's active skin as this account's local skin, or only report it in the console? No local client files are edited.", 9f, false, true);
            label.Location = new Point(18, 18); label.AutoSize = false; label.Size = new Size(394, 60);
            Body.Controls.Add(label);
            int x = 18;
            foreach (var pair in new[] { Tuple.Create("Apply skin", Sync.Apply), Tuple.Create("Report only", Sync.Report), Tuple.Create("Skip", Sync.Cancel) })
            {
                Button button = UiKit.Button(pair.Item1, pair.Item2 == Sync.Apply, false);
                // Buttons 122 wide on a 136 step sit at x = 18, 154 and 290; the last ends at 412,
                // inside the 430-wide dialog.
                button.AutoSize = false; button.Size = new Size(122, 38); button.Location = new Point(x, 116); x += 136;
                button.DialogResult = pair.Item2 == Sync.Cancel ? DialogResult.Cancel : DialogResult.OK;
                button.Click += delegate { Choice = pair.Item2; };
                Body.Controls.Add(button);
                // Escape presses Skip.
                if (pair.Item2 == Sync.Cancel) CancelButton = button;
            }
        }
        /// <summary>
        /// Hides Form.Show; it returns after the modal dialog closes so the caller can read Choice.
        /// </summary>
        public static new SyncPrompt Show(IWin32Window owner) { var prompt = new SyncPrompt(); prompt.ShowDialog(owner); return prompt; }
    }
}
