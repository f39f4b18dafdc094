/*
 * Builds a dialog with a column of maintenance buttons on the left. Each button runs one task
 * against the active profile and shows its text result in the read-only box on the right. Every
 * button goes through the local Add helper, which allows one task at a time by holding a
 * CancellationTokenSource in busy. Token passes that source's token to the tasks that accept one.
 * Each result replaces the output text, and its first line is logged. Importing calls the changed
 * callback, and closing the form cancels a running task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    /// <summary>
    /// First-class maintenance/diagnostics surface.
    /// </summary>
    public sealed class MaintenanceForm : BloodDialog
    {
        readonly TextBox output;
        readonly Label profileLabel;
        readonly Action changed;
        /// <summary>
        /// Non-null only while a button task runs; it is both the one-at-a-time guard and the
        /// source behind Token and OnFormClosed.
        /// </summary>
        CancellationTokenSource busy;

        public MaintenanceForm(Action changed) : base("Maintenance & updates", new Size(760, 560))
        {
            this.changed = changed;
            profileLabel = UiKit.Label(string.Empty, 9.5f, true, false); profileLabel.AutoSize = false; profileLabel.Location = new Point(20, 18); profileLabel.Size = new Size(720, 24); Body.Controls.Add(profileLabel);
            output = new TextBox { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Location = new Point(248, 56), Size = new Size(492, 484), Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = Palette.Input, ForeColor = Palette.Text, BorderStyle = BorderStyle.None, Tag = "input", AccessibleName = "Maintenance output" };
            Body.Controls.Add(output);
            int y = 56;
            // Each call places a button under the previous one, so buttons appear in the order of
            // the Add calls below.
            void Add(string text, Func<Task<string>> work)
            {
                AddButton(text, ref y, async delegate
                {
                    // A click while any task is running is ignored, not queued.
                    if (busy != null) return;
                    // The local copy lets finally clear busy only if it still holds this run's
                    // source, not one already cleared by OnFormClosed.
                    CancellationTokenSource mine = busy = new CancellationTokenSource();
                    Print(text + " …");
                    string result;
                    // Cancellation becomes a short message and any other exception becomes its
                    // message, so a failing task still reports in the output box.
                    try { result = await work(); }
                    catch (OperationCanceledException) { result = text + " canceled."; }
                    catch (Exception ex) { result = ex.Message; }
                    finally { if (busy == mine) busy = null; mine.Dispose(); }
                    // A null result means the task printed its own output, as the launcher update
                    // check does; the form may also have closed during the await.
                    if (!IsDisposed && result != null) Print(result);
                });
            }
            Add("Verify instance", () => Task.Run(() => string.Join(Environment.NewLine, Maintenance.VerifyInstance(Disk.ActiveProfile))));
            Add("Check modpack update", () => Maintenance.CheckPackUpdateAsync(Disk.ActiveProfile, Token()));
            Add("Back up mods", () => Task.Run(() => "Mods backup created: " + Maintenance.SnapshotMods(Disk.ActiveProfile, "manual")));
            Add("Export profile", async () =>
            {
                Profile p = Disk.ActiveProfile; if (p == null) return "Select a profile first.";
                // The suggested name is the profile name with invalid file-name characters
                // removed, e.g. "My:Pack" becomes "MyPack.zip".
                using (SaveFileDialog d = new SaveFileDialog { Title = "Export profile", Filter = "Profile export (*.zip)|*.zip", FileName = string.Concat(p.Name.Split(Path.GetInvalidFileNameChars())) + ".zip" })
                {
                    // The dialogs run on the UI thread; only the file work moves to Task.Run.
                    if (d.ShowDialog(this) != DialogResult.OK) return "Export canceled.";
                    string file = d.FileName; await Task.Run(() => Maintenance.ExportProfile(p, file)); return "Profile exported: " + file;
                }
            });
            Add("Import profile", async () =>
            {
                using (OpenFileDialog d = new OpenFileDialog { Title = "Import profile", Filter = "Profile export (*.zip)|*.zip" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return "Import canceled.";
                    string file = d.FileName; Profile p = await Task.Run(() => Maintenance.ImportProfile(file));
                    // The label rereads Disk.ActiveProfile, so it shows the profile that is active
                    // after the import.
                    changed?.Invoke(); RefreshProfileLabel(); return "Profile imported and selected: " + p.Name;
                }
            });
            Add("Crash report", () => Task.Run(() => Maintenance.CrashReport(Disk.ActiveProfile, LauncherLogTail())));
            Add("Presence status", () => Task.Run(() => Maintenance.PresenceStatus(Disk.ActiveProfile)));
            Add("Exclusive packs", () => Task.Run(() => Maintenance.ExclusiveState(Disk.ActiveProfile)));
            Add("Repair partial Java downloads", () => Task.Run(() => string.Join(Environment.NewLine, Maintenance.RepairJavaPartials())));
            Add("Check launcher update", async () => { await CheckLauncherUpdate(); return null; });
            RefreshProfileLabel();
        }

        /// <summary>
        /// Buttons are 38 pixels tall and y advances by 46, leaving an 8-pixel gap, e.g. the second
        /// button sits at y 102.
        /// </summary>
        void AddButton(string text, ref int y, Func<Task> action)
        {
            Button b = UiKit.Button(text, false, false);
            b.AutoSize = false; b.Size = new Size(212, 38); b.Location = new Point(20, y);
            b.Click += async delegate { await action(); };
            Body.Controls.Add(b); y += 46;
        }
        /// <summary>
        /// Outside a running task this returns CancellationToken.None, so that call cannot be
        /// canceled.
        /// </summary>
        CancellationToken Token() { return busy != null ? busy.Token : CancellationToken.None; }

        /// <summary>
        /// Without a channel URL it prints the channel status and stops. Otherwise it fetches
        /// update info and reports when nothing newer exists, or else offers the download.
        /// </summary>
        async Task CheckLauncherUpdate()
        {
            string url = Disk.State.Settings.UpdateChannelUrl;
            if (string.IsNullOrWhiteSpace(url)) { Print(UpdateService.ChannelStatus(url)); return; }
            Print("Checking " + url + " …");
            UpdateInfo info = await UpdateService.CheckAsync(url, Token());
            if (!UpdateService.IsNewer(AppInfo.Version, info))
            {
                Print("Launcher is up to date (0.3.0-beta.3). Channel reports " + info.Version + ".");
                return;
            }
            bool done = await OfferUpdateAsync(this, info, Print, Token());
            // Declining the offer stores this version as dismissed and saves the settings.
            if (!done) { Disk.State.Settings.DismissedUpdate = info.Version; Disk.Save(); }
        }

        /// <summary>
        /// Returns false only when the user declines the download; download or verification errors
        /// propagate to the caller. After the download it either starts the installer through the
        /// shell or opens its folder, and returns true in both cases.
        /// </summary>
        internal static async Task<bool> OfferUpdateAsync(IWin32Window owner, UpdateInfo info, Action<string> print, CancellationToken ct)
        {
            // Release notes are inserted only when they are non-empty.
            string body = "Launcher " + info.Version + " is available (you have 0.3.0-beta.3)." +
                          (info.Notes == string.Empty ? string.Empty : "\r\n\r\n" + info.Notes) +
                          "\r\n\r\nDownload it now? The file is used only if its SHA-256 matches the channel.";
            if (BloodMsg.Show(owner, body, "Launcher update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
            { print("Update available but not downloaded: " + info.Version); return false; }
            string installer = await UpdateService.DownloadVerifiedAsync(info, ct);
            print("Verified update downloaded: " + installer);
            if (BloodMsg.Show(owner, "The verified installer is ready. Run it now? Close the launcher first if the installer asks.", "Run installer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            else
                try { UiKit.OpenFolder(Path.GetDirectoryName(installer)); } catch { }
            return true;
        }

        List<string> LauncherLogTail()
        {
            try { string log = Path.Combine(Disk.Root, "launcher.log"); if (File.Exists(log)) return File.ReadAllLines(log).Skip(Math.Max(0, File.ReadAllLines(log).Length - 200)).ToList(); }
            catch { }
            return new List<string>();
        }

        void RefreshProfileLabel()
        {
            Profile p = Disk.ActiveProfile;
            profileLabel.Text = p == null ? "No active profile selected." : "Active profile: " + p.Name + " · Minecraft " + p.Game + " · " + p.Loader;
        }

        /// <summary>
        /// Replaces the output text rather than appending, scrolls back to the top, and logs only
        /// the first line; null prints as empty.
        /// </summary>
        void Print(string text)
        {
            if (output == null) return;
            output.Text = text ?? string.Empty; output.SelectionStart = 0; output.ScrollToCaret();
            Log.Write("Maintenance: " + ((text ?? string.Empty).Split(new[] { Environment.NewLine }, StringSplitOptions.None).FirstOrDefault() ?? string.Empty));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Canceling lets the running task finish with its canceled message; its finally then
            // sees busy no longer matches and only disposes its own source.
            if (busy != null) { try { busy.Cancel(); } catch { } busy.Dispose(); busy = null; }
            base.OnFormClosed(e);
        }
    }
}
