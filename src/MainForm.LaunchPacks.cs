/*
 * Runs the form's launch and Modrinth content actions: starting a profile's game, searching mods
 * or modpacks, listing a project's versions, installing a chosen version and importing a pack
 * file. Each action checks its preconditions on the UI thread, then passes the slow work to RunJob
 * with a cancellation token and updates controls only inside Ui. Searching fills packList, loading
 * versions fills packVersionList, and installing reads the selected row of that list, so the three
 * run in that order. SearchingMods() decides for every step whether mods or modpacks are meant.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace BloodLauncher
{
    public sealed partial class MainForm : Form
    {
        /* ---------------------------------- launching ---------------------------------- */

#pragma warning disable CS1998
        async void StartActiveLaunch() { StartLaunch(Disk.ActiveProfile); }
#pragma warning restore CS1998

        async void StartLaunch(Profile? profile)
        {
            // A null gameProcess does not match the property pattern, so only a running job or a
            // live, unexited game blocks a new launch.
            if (jobCts != null || gameProcess is { HasExited: false }) return;
            // Without a profile, profile creation opens instead of a launch.
            if (profile == null) { CreateProfile(); return; }
            if (Disk.ActiveAccount == null) { BloodMsg.Show(this, "Add and select a Microsoft or local/offline account first.", "Account required", MessageBoxButtons.OK, MessageBoxIcon.Information); ShowPage("accounts"); return; }
            // The chosen profile becomes the active one and is saved before the job starts, so the
            // choice persists even if the launch fails.
            Disk.State.ProfileId = profile.Id; Disk.Save(); RefreshAll();
            // The returned process is attached through Ui because AttachProcess touches the form.
            await RunJob("Preparing " + profile.Name, async ct => { var proc = await GameInstall.Launch(profile, Progress, ct); Ui(() => AttachProcess(proc, profile)); });
        }

        /* ---------------------------------- content ---------------------------------- */

        async void SearchPacks(bool reset)
        {
            // Without reset, the current packOffset is kept so paging can reuse it.
            if (reset) packOffset = 0;
            // Control values are copied here so the background lambda never reads controls.
            bool mods = SearchingMods(); string query = packSearch.Text.Trim(); string game = Convert.ToString(packGame.SelectedItem) ?? "", sort = PackSortValue(); int offset = packOffset;
            Profile? active = Disk.ActiveProfile; string modGame = game; string loader = "fabric";
            if (mods)
            {
                // For mods, an empty or "All releases" filter falls back to the active profile's
                // game, or to "26.2" when no profile is active.
                if (string.IsNullOrEmpty(modGame) || modGame == "All releases") modGame = active == null ? "26.2" : active.Game;
                // A vanilla profile searches Fabric mods; any other loader is searched as itself.
                loader = active == null ? "fabric" : (active.Loader == "vanilla" ? "fabric" : active.Loader);
            }
            await RunJob("Searching Modrinth", async ct =>
            {
                object data = mods ? await Packs.SearchProjects(query, offset, modGame, sort, "mod", loader, ct) : await Packs.Search(query, offset, game, sort, ct);
                // total_hits falls back to the number of hits returned when it is missing.
                var hits = J.Arr(J.Get(data, "hits")).Select(x => new PackHit(x!)).ToList(); int total = (int)J.N(data, "total_hits", hits.Count);
                // With offset 20, 10 hits and a total of 57 the label reads "Showing 21–30 of 57";
                // with offset 0 and no hits it reads "Showing 0–0".
                Ui(() => { packHits = hits; packTotal = total; packsLoaded = true; packList.Items.Clear(); foreach (var h in hits) packList.Items.Add(new ListItem(h.Title + "  ·  ↓ " + h.Downloads.ToString("N0"), h)); if (packList.Items.Count > 0) packList.SelectedIndex = 0; packPageLabel.Text = "Showing " + (hits.Count == 0 ? 0 : offset + 1) + "–" + (offset + hits.Count) + " of " + total.ToString("N0") + " client-compatible Modrinth " + (mods ? "mods" : "modpacks") + ". " + (mods ? (active == null ? "Create/select a profile before installing." : "Install target: " + active.Name + " · Minecraft " + active.Game + " · " + LoaderText(active) + ". Required dependencies are then resolved automatically.") : "Installation still checks the selected version's exact game release and loader."); });
            });
        }

        async void LoadPackVersions()
        {
            var pack = SelectedPack(); if (pack == null) return;
            // The placeholder row has a null value, which InstallSelectedPack rejects.
            if (options.IsFixture) { packVersionList.Items.Clear(); packVersionList.Items.Add(new ListItem("Offline preview only — no install in fixture mode", null)); return; }
            bool mods = SearchingMods(); var profile = Disk.ActiveProfile; if (mods && profile == null) { ShowError(new IOException("Create and select a profile before loading mod versions.")); return; }
            await RunJob(mods ? "Loading compatible mod versions" : "Loading pack versions", async ct =>
            {
                // Mod versions are requested for the profile's game and loader; modpack versions
                // are requested without that filter.
                var data = mods ? await Packs.Versions(pack.Id, profile!.Game, profile.Loader, ct) : await Packs.Versions(pack.Id, ct);
                // When no mod version matches, a row with a null value names the missing game and
                // loader.
                Ui(() => { packVersions = J.Arr(data).ToList(); packVersionList.Items.Clear(); foreach (var v in packVersions) { string gv = string.Join(", ", J.Arr(J.Get(v, "game_versions")).Select(Convert.ToString)); string loaders = string.Join(", ", J.Arr(J.Get(v, "loaders")).Select(Convert.ToString)); packVersionList.Items.Add(new ListItem(J.S(v, "version_number", "version") + "  ·  MC " + gv + "  ·  " + loaders, v)); } if (packVersionList.Items.Count > 0) packVersionList.SelectedIndex = 0; else if (mods) packVersionList.Items.Add(new ListItem("No version for Minecraft " + profile!.Game + " / " + LoaderText(profile), null)); });
            });
        }

        async void InstallSelectedPack()
        {
            var pack = SelectedPack(); var item = packVersionList.SelectedItem as ListItem;
            // A null value also covers the placeholder rows added by LoadPackVersions.
            if (pack == null || item == null || item.Value == null) { ShowError(new IOException("Select a project and a loaded version first.")); return; }
            var version = item.Value;
            if (SearchingMods())
            {
                var profile = Disk.ActiveProfile; if (profile == null) { ShowError(new IOException("Create and select a profile before installing a mod.")); return; }
                // Any answer other than Yes cancels the install.
                if (BloodMsg.Show(this, "Install “" + pack.Title + "” into “" + profile.Name + "”?\r\n\r\nBlood verifies the exact Minecraft release, loader and file hash, then automatically scans local Fabric metadata and downloads compatible requirements it can prove. The mod itself is still third-party code.", "Install mod", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                await RunJob("Installing " + pack.Title, async ct =>
                {
                    var report = await Packs.InstallModVersion(version, profile, Progress, ct);
                    // The summary is shown before any problem is thrown, so the label keeps the
                    // full report while the error goes through RunJob.
                    Ui(() => { packPageLabel.Text = report.Summary(); RefreshAll(); if (currentPage == "files") RefreshFiles(); });
                    if (report.Problems.Count > 0) throw new IOException(report.Summary());
                });
                return;
            }
            if (BloodMsg.Show(this, "Install “" + pack.Title + "”? Modpacks can run third-party code inside Minecraft. Blood verifies hashes and blocks unsafe paths, but cannot guarantee a pack is safe.", "Install modpack", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The checkbox is read on the UI thread before the job starts.
            bool optional = packOptional.Checked;
            var ok = await RunJob("Installing " + pack.Title, ct => Packs.InstallVersion(version, pack.Title, optional, Progress, ct));
            // RunJob reports success, and only then are views refreshed and the profiles page
            // shown.
            if (ok) { RefreshAll(); ShowPage("profiles"); }
        }

        async void ImportOfficial()
        {
            // The using declaration disposes the dialog when the method ends.
            using var ofd = new OpenFileDialog { Title = "Choose an official Modrinth .mrpack", Filter = "Modrinth modpacks (*.mrpack)|*.mrpack|ZIP modpacks (*.zip)|*.zip|All files (*.*)|*.*" };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            // The imported title is the file name without extension plus " (imported)", e.g.
            // "pack.mrpack" becomes "pack (imported)".
            string file = ofd.FileName, title = Path.GetFileNameWithoutExtension(file) + " (imported)"; bool optional = packOptional.Checked;
            await RunJob("Importing " + title, ct => Packs.Import(file, title, optional, Progress, ct));
        }
    }
}
