/*
 * Runs several MainForm actions as background jobs: copying chosen mod or resource-pack files into
 * the current file folder, repairing mod dependencies for the selected profile, testing a Java
 * runtime, and the startup work after the window appears. Each job body goes to RunJob with a
 * cancellation token, reports through Progress or SetStatus, and signals failure by throwing an
 * IOException. Work on worker threads touches controls only through Ui. OnShown either starts a
 * background update check or, when a screenshot path is set, saves an image of the window and
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed partial class MainForm : Form
    {
        async void ImportMany(string kind)
        {
            var folder = CurrentFileFolder();
            var extension = kind == "mods" ? ".jar" : ".zip";
            var modsKind = kind == "mods";
            // Only mods need a profile, because the dependency step below runs only for mods.
            var profile = modsKind ? FileProfile() : null;
            using (var dialog = new OpenFileDialog{Filter="Blood mods or resource packs|*"+extension,Multiselect=true})
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var files = dialog.FileNames;
                await RunJob("Importing entire mods and asset packs", async ct =>
                {
                    var failures=new List<string>();
                    // Cancellation is checked before each file and sits outside the try, so it
                    // ends the whole job. Any other error is recorded for that one file, and the
                    // loop goes on to the next.
                    await Task.Run(() => { Directory.CreateDirectory(folder); foreach (var source in files)
                            { ct.ThrowIfCancellationRequested(); try { if(!source.EndsWith(extension,StringComparison.OrdinalIgnoreCase)) throw new IOException("Wrong file type"); if ((new FileInfo(source)).Length > 1024L*1024*1024) throw new IOException("Larger than 1 GiB");
                                        // On a name clash the counter starts at 2. With "pack.zip"
                                        // already present, the loop tries "pack (2).zip", then
                                        // "pack (3).zip", until a free name is found.
                                        var name = Path.GetFileName(source); var destination = Disk.Safe(folder,name); int i=1; while(File.Exists(destination)) destination = Disk.Safe(folder, Path.GetFileNameWithoutExtension(name)+" ("+(++i)+")"+Path.GetExtension(name)); File.Copy(source,destination);}catch(Exception ex){failures.Add(Path.GetFileName(source)+": "+ex.Message);} }
                        Ui(RefreshFiles); }, ct);
                    // Dependency problems are thrown before copy failures, so when both occur only
                    // the dependency summary is reported.
                    if (modsKind && profile != null && Disk.State.Settings.AutoDependencies)
                    {
                        var report = await DependencyResolver.FixAsync(profile, Progress, ct);
                        Ui(() => { if (dependencySummary != null) dependencySummary.Text = report.Summary(); RefreshFiles(); RefreshAll(); });
                        if (report.Problems.Count > 0) throw new IOException(report.Summary());
                    }
                    // All files are attempted first; the per-file failures are then joined into
                    // one message, one per line.
                    if(failures.Count>0) throw new IOException(string.Join(Environment.NewLine,failures));
                });
            }
}
        async void FixDependencies()
        {
            var profile = FileProfile();
            // Without a profile the error is shown directly and no job is started.
            if (profile == null) { ShowError(new IOException("Create and select a profile first.")); return; }
            await RunJob("Fixing dependencies for " + profile.Name, async ct =>
            {
                var report = await DependencyResolver.FixAsync(profile, Progress, ct);
                Ui(() => { if (dependencySummary != null) dependencySummary.Text = report.Summary(); RefreshFiles(); RefreshAll(); });
                if (report.Problems.Count > 0) throw new IOException(report.Summary());
            });
        }

        async void ProbeSelectedJava()
        {
            // Both values are read on the UI thread before the job starts.
            var path = javaPathBox.Text.Trim(); int major = Convert.ToInt32(javaMajorBox.SelectedItem);
            // With an empty path the user is asked first, and answering No ends the job quietly.
            // On Yes, a runtime for the selected major version is resolved, then that path is
            // tested.
            await RunJob("Testing Java", async ct =>
            { if(path==string.Empty && BloodMsg.Show(this,"No Java path is selected. Download/find the automatic verified runtime and test it?","Test Java",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return; if(path==string.Empty) path = await GameInstall.Java(major,Progress,ct); await GameInstall.TestJava(path,major,ct); Progress("Java test passed: "+path); });
        }

        protected override async void OnShown(EventArgs e)
        {
            LayoutHero();
            UpdateWindowRegion();
            Log.Write("Blood Client Launcher beta ready. Windows 10/11 are the primary game targets.");
            StartOpening();
            // Screenshot runs skip the update check.
            if (options.Screenshot == string.Empty) _ = AutoCheckUpdateAsync();
            if (options.Screenshot != string.Empty)
            {
                // Gives the window time to paint before it is captured.
                await Task.Delay(800);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(options.Screenshot));
                    using (var bmp=new Bitmap(Math.Max(1,Width),Math.Max(1,Height)))
                    {
                        // On Mono the throw is deliberate, so the catch copies screen pixels at
                        // the window's location instead; any other DrawToBitmap failure takes the
                        // same fallback.
                        try{if(Type.GetType("Mono.Runtime")!=null)throw new NotSupportedException("Mono draws no child controls into DrawToBitmap.");DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));}
                        catch{using (var g=Graphics.FromImage(bmp)){g.CopyFromScreen(Location,Point.Empty,Size);}}
                        bmp.Save(options.Screenshot,ImageFormat.Png);
                    }
                }
                catch(Exception ex){Log.Write("Screenshot fixture failed: "+ex.Message);}
                // Closes the form even when capture failed, because the catch above only logs.
                Close();
            }
        }

        async Task AutoCheckUpdateAsync()
        {
            // Every failure is caught and logged, so the startup check never shows an error.
            try
            {
                var url = Disk.State.Settings.UpdateChannelUrl;
                if (string.IsNullOrWhiteSpace(url))
                    return;

                // Small delay so the launcher window finishes painting first.
                await Task.Delay(2500);
                // The form may have closed during any await, so this check repeats after each one.
                if (IsDisposed)
                    return;

                // Never throw on a subtle download/channel problem during startup.
                var update = await UpdateService.CheckAsync(url, CancellationToken.None);
                if (IsDisposed)
                    return;

                if (!UpdateService.IsNewer(AppInfo.Version, update))
                    return;

                var prompt = UpdateService.ShouldPrompt(
                    AppInfo.Version,
                    update,
                    Disk.State.Settings.DismissedUpdate);
                // When no prompt is due, the status line still announces the update and points to
                // the settings page.
                SetStatus($"Launcher update available: {update.Version}{(prompt ? string.Empty : " — Settings → Maintenance & updates")}");
                if (!prompt)
                    return;

                var accepted = await MaintenanceForm.OfferUpdateAsync(this, update, SetStatus, CancellationToken.None);
                if (IsDisposed)
                    return;

                if (!accepted)
                {
                    // Declining records this version as dismissed and saves it, so ShouldPrompt
                    // receives it on later checks.
                    Disk.State.Settings.DismissedUpdate = update.Version;
                    Disk.Save();
                    SetStatus($"Launcher update available: {update.Version} — Settings → Maintenance & updates");
                }
            }
            catch (Exception ex)
            {
                Log.Write("Automatic update check skipped: " + ex.Message);
            }
}
    }
}
