/*
 * Connects user actions to launcher state: switching pages, the opening animation, cancellable
 * background jobs, and redrawing the header, play, profile and account views from Disk.State. Most
 * handlers change Disk.State (the active profile or account id, or its lists), call Disk.Save and
 * then RefreshAll. RefreshAll refills the list controls while the refreshing flag is set, and the
 * selection handlers return early while it is set, so selecting items during a refresh does not
 * write back. jobCts is the shared single-job gate: RunJob and MicrosoftSignIn refuse to start
 * while it is set, and SetBusy, RefreshButtons and CancelClicked read it together with
 * gameProcess.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds a one-row, three-column strip: the given box fills the remaining width, followed
        /// by fixed 88 px Browse and 72 px Open buttons. folder picks a folder dialog over a file
        /// dialog, and java only changes the file filter. Open shows the folder itself in folder
        /// mode, or otherwise the folder that contains the chosen file.
        /// </summary>
        Control PathButtons(TextBox box, bool folder, bool java)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Tag = "transparent"
            };
            // The percent column takes whatever width is left after the two absolute button
            // columns.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            box.Dock = DockStyle.Fill;
            row.Controls.Add(box, 0, 0);
            var b = UiKit.Button("Browse");
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            b.Height = 34;
            b.Click += delegate
            {
                // The folder dialog starts at the current text only when that directory exists,
                // and otherwise gets an empty path.
                if (folder)
                    using (var d = new FolderBrowserDialog { SelectedPath = Directory.Exists(box.Text) ? box.Text : string.Empty })
                    {
                        // The box changes only on OK, so cancelling the dialog keeps the previous
                        // path.
                        if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.SelectedPath;
                    }
                else
                    using (var d = new OpenFileDialog
                    {
                        Filter = java ? "Java executable (java.exe)|java.exe|Executables (*.exe)|*.exe" : "All files (*.*)|*.*",
                        FileName = box.Text
                    })
                    {
                        // FileName is preset from the box, so the file dialog opens on the current
                        // path.
                        if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.FileName;
                    }
            };
            row.Controls.Add(b, 1, 0);
            var o = UiKit.Button("Open");
            o.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            o.Height = 34;
            o.Click += delegate
            {
                // In file mode the parent directory is opened, so "C:\jdk\bin\java.exe" opens
                // "C:\jdk\bin". Nothing opens when the result is blank.
                string t = folder ? box.Text : Path.GetDirectoryName(box.Text);
                if (!string.IsNullOrWhiteSpace(t)) UiKit.OpenFolder(t);
            };
            row.Controls.Add(o, 2, 0);
            return row;
        }

        /// <summary>
        /// Unknown page names fall back to "play". The nav entry whose key matches gets Selected
        /// and is repainted, and the chosen page becomes the only child of contentHost.
        /// </summary>
        void ShowPage(string page)
        {
            if (!pages.ContainsKey(page)) page = "play";
            Control p = pages[page];
            currentPage = page;
            foreach (var item in nav) { item.Value.Selected = item.Key == page; item.Value.Invalidate(); }
            // Clearing before adding keeps one page hosted at a time. WinForms Clear does not
            // dispose the removed page, so it stays in pages for reuse.
            contentHost.Controls.Clear();
            p.Dock = DockStyle.Fill;
            contentHost.Controls.Add(p);
            // Layout-dependent surfaces must be measured after the page has a
            // real width.
            contentHost.PerformLayout();
            // Page-specific loading runs only after the layout pass, so it can measure real sizes.
            // The packs search runs only until packsLoaded is set, and never in fixture runs.
            if (page == "files") RefreshFiles();
            if (page == "play") LayoutHero();
            if (page == "packs" && !packsLoaded && !options.IsFixture) SearchPacks(true);
        }
        /// <summary>
        /// Plays the intro at most once per form. It captures the laid-out form into a bitmap and
        /// places an OpeningOverlay showing that capture on top, and OpeningTick then advances it.
        /// An exception at any step goes straight to FinishOpening.
        /// </summary>
        void StartOpening()
        {
            if (openingPlayed) return;
            openingPlayed = true;
            // Automated runs already deliver a deterministic final state.  Do
            // not allocate a full-window capture or start a timer for them.
            if (Motion.Reduced || !string.IsNullOrEmpty(options.Screenshot) ||
                Width < 40 || Height < 40) return;

            try
            {
                // Layout and paint happen first so the captured image shows the final content
                // rather than an empty frame.
                PerformLayout();
                Refresh();
                Bitmap snapshot = null;
                try
                {
                    // The size is clamped to at least 1 px, although the guard above already
                    // requires 40 px or more.
                    snapshot = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
                    DrawToBitmap(snapshot, new Rectangle(0, 0, snapshot.Width, snapshot.Height));
                }
                catch
                {
                    // A failed capture is discarded, and the overlay is still created with a null
                    // snapshot.
                    if (snapshot != null) snapshot.Dispose();
                    snapshot = null;
                }
                openingProgress = 0;
                // openingProgress is reset before the overlay exists, so the first tick starts the
                // animation from zero.
                openingOverlay = new OpeningOverlay(snapshot, markBitmap);
                Controls.Add(openingOverlay);
                openingOverlay.BringToFront();
                if (openingTimer != null) openingTimer.Start();
            }
            catch { FinishOpening(); }
        }
        /// <summary>
        /// Each tick adds 0.0095. After 105 ticks progress is 0.9975, the last value shown, and
        /// tick 106 reaches 1.007 and finishes. The time this takes depends on the timer interval.
        /// </summary>
        void OpeningTick(object sender, EventArgs e)
        {
            // The overlay is already gone, for example after FinishOpening, so a tick that still
            // arrives just stops the timer.
            if (openingOverlay == null)
            {
                if (openingTimer != null) openingTimer.Stop();
                return;
            }
            openingProgress += 0.0095;
            if (openingProgress >= 1) { FinishOpening(); return; }
            openingOverlay.Progress = (float)openingProgress;
        }
        /// <summary>
        /// Stops the timer, removes and disposes the overlay, and resets progress. The null checks
        /// let it run more than once; later calls only stop the timer and reset progress.
        /// </summary>
        void FinishOpening()
        {
            if (openingTimer != null) openingTimer.Stop();
            if (openingOverlay != null)
            {
                Controls.Remove(openingOverlay);
                openingOverlay.Dispose();
                openingOverlay = null;
            }
            openingProgress = 0;
        }

        /// <summary>
        /// Runs the action straight away when the form has no handle yet or the caller is already
        /// on the UI thread. Otherwise BeginInvoke queues it and returns without waiting. Once
        /// closing is set or the form is disposed, actions are dropped.
        /// </summary>
        void Ui(Action action)
        {
            if (closing || IsDisposed) return;
            if (!IsHandleCreated || !InvokeRequired) action();
            else BeginInvoke(action);
        }
        void SetStatus(string text) { Ui(delegate { statusLabel.Text = text; }); }
        /// <summary>
        /// Writes the text to the log and to the status label. MicrosoftSignIn passes it to
        /// Auth.SignInAsync as the progress callback.
        /// </summary>
        void Progress(string text)
        {
            Log.Write(text);
            SetStatus(text);
        }
        /// <summary>
        /// Runs one cancellable job at a time and returns false at once if another holds jobCts. It
        /// returns true only when the action finishes. A cancellation shows a toast, and any other
        /// exception goes to ShowError. In every case the finally block disposes and clears the
        /// token source, ends the busy state, refreshes all views and clears the taskbar progress.
        /// </summary>
        async Task<bool> RunJob(string title, Func<CancellationToken, Task> action)
        {
            // jobCts is both the token and the lock; MicrosoftSignIn checks the same field.
            if (jobCts != null) return false;
            jobCts = new CancellationTokenSource();
            TaskbarProgress.Normal(Handle);
            SetBusy(true, title);
            try { await action(jobCts.Token); return true; }
            catch (OperationCanceledException)
            {
                SetStatus("Canceled");
                TaskbarProgress.Clear();
                BloodToast.Show(this, title + " canceled.", "Blood launcher", ToastColors.Accent);
                return false;
            }
            catch (Exception ex)
            {
                TaskbarProgress.Error(Handle);
                ShowError(ex);
                return false;
            }
            finally { jobCts.Dispose(); jobCts = null; SetBusy(false, null); RefreshAll(); TaskbarProgress.Clear(); }
        }
        /// <summary>
        /// The bar is a fixed 35 % block, not an animation, while busy. Resetting Style and the
        /// marquee speed on every call undoes the marquee that MicrosoftSignIn turns on.
        /// </summary>
        void SetBusy(bool busy, string title)
        {
            Ui(delegate
            {
                progressBar.Visible = busy;
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = busy ? 35 : 0;
                progressBar.MarqueeAnimationSpeed = 0;
                // Cancel stays visible after a job ends while the game process is still alive,
                // because the same button stops the game.
                cancelButton.Visible = busy || (gameProcess != null && !gameProcess.HasExited);
                // The label follows whether gameProcess is set, not whether it has exited.
                cancelButton.Text = gameProcess != null ? "Stop game" : "Cancel";
                if (busy && title != null) statusLabel.Text = title + "…";
                // layoutStatus is an optional callback that lays out the status area again after
                // visibility changes.
                if (layoutStatus != null) layoutStatus();
                RefreshButtons();
            });
        }
        /// <summary>
        /// Launch is disabled during a job or while the game runs. The label is chosen in priority
        /// order: game process, then job, then the active profile's game, e.g. "Launch 1.21.11".
        /// </summary>
        void RefreshButtons()
        {
            bool busy = jobCts != null || (gameProcess != null && !gameProcess.HasExited);
            if (launchButton != null)
            {
                launchButton.Enabled = !busy;
                var profile = Disk.ActiveProfile;
                launchButton.Text = gameProcess != null ? "GAME RUNNING" : jobCts != null ? "WORKING…" :
                    profile == null ? "LAUNCH GAME" : "Launch " + profile.Game;
            }
        }
        /// <summary>
        /// A live game takes priority. With confirmation the game is killed, and a job running at
        /// the same time is not cancelled by that click. Otherwise the job's token is cancelled,
        /// and RunJob reports it as Canceled.
        /// </summary>
        void CancelClicked(object s, EventArgs e)
        {
            if (gameProcess != null && !gameProcess.HasExited)
            {
                if (BloodMsg.Show(this,
                        "Force-close the running game? Unsaved progress may be lost.",
                        "Stop game", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try { gameProcess.Kill(); }
                    catch (Exception ex) { ShowError(ex); }
                }
                return;
            }
            if (jobCts != null) jobCts.Cancel();
        }
        /// <summary>
        /// Falls back to Disk.ActiveProfile when the list is missing or nothing is selected.
        /// </summary>
        Profile SelectedProfile()
        {
            var item = profileList == null ? null : profileList.SelectedItem as ListItem;
            return item == null ? Disk.ActiveProfile : item.Value as Profile;
        }
        Account SelectedAccount()
        {
            var item = accountList == null ? null : accountList.SelectedItem as ListItem;
            // Falls back to the active account in the same way as SelectedProfile.
            return item == null ? Disk.ActiveAccount : item.Value as Account;
        }
        /// <summary>
        /// Unlike profiles and accounts, packs have no active fallback, so no selection gives null.
        /// </summary>
        PackHit SelectedPack()
        {
            var item = packList == null ? null : packList.SelectedItem as ListItem;
            return item == null ? null : item.Value as PackHit;
        }

        /// <summary>
        /// Redraws every view on the UI thread. The refreshing flag stops re-entry, and it also
        /// makes the selection handlers ignore the SelectedIndex changes made here. The finally
        /// block clears it even when a step throws.
        /// </summary>
        void RefreshAll()
        {
            Ui(delegate
            {
                if (refreshing) return;
                refreshing = true;
                try
                {
                    RefreshHeader();
                    RefreshPlay();
                    RefreshProfiles();
                    RefreshAccounts();
                    RefreshFileProfiles();
                    RefreshButtons();
                    // Both the hero skin and its card follow the ShowAvatar setting; the card may
                    // be absent.
                    heroSkin.Visible = Disk.State.Settings.ShowAvatar;
                    if (heroSkinCard != null) heroSkinCard.Visible = Disk.State.Settings.ShowAvatar;
                }
                finally { refreshing = false; }
            });
        }
        void RefreshHeader()
        {
            var account = Disk.ActiveAccount;
            var profile = Disk.ActiveProfile;
            headerAccount.Text = account == null ? "No account" :
                account.Name + (account.Kind == "microsoft" ? " · Microsoft" : " · Local/offline");
            headerGame.Text = profile == null ? "No profile" : profile.Name + " · Minecraft " + profile.Game + " · " + LoaderText(profile);
        }
        /// <summary>
        /// "vanilla" gives "Vanilla". Fabric with an empty version shows the pinned loader for that
        /// game when one exists. Any other loader gets its first letter capitalized, e.g. "quilt"
        /// with version "0.26" gives "Quilt 0.26". That last branch reads p.Loader[0], so it
        /// expects a non-empty name.
        /// </summary>
        string LoaderText(Profile p)
        {
            if (p.Loader == "vanilla") return "Vanilla";
            // A fabric profile with an empty version and no pin shows just "Fabric ".
            if (p.Loader == "fabric") return "Fabric " + (p.LoaderVersion == string.Empty && GameInstall.Pins.ContainsKey(p.Game) ? GameInstall.Pins[p.Game].Loader : p.LoaderVersion);
            return char.ToUpperInvariant(p.Loader[0]) + p.Loader.Substring(1) + " " + p.LoaderVersion;
        }

        string InterfaceText()
        {
            // Any UiStyle other than "normal" is shown as Blood UI.
            return Disk.State.Settings.UiStyle == "normal" ? "Normal Minecraft" : "Blood UI";
        }
        /// <summary>
        /// Rebuilds the play page: the profile picker, hero texts, install and skin status cards,
        /// launch details, the summary hint and the quick-jump list. Then it swaps the hero skin
        /// bitmap and lays out the hero area. File checks that fail are swallowed so the page still
        /// renders.
        /// </summary>
        void RefreshPlay()
        {
            var profile = Disk.ActiveProfile;
            var account = Disk.ActiveAccount;
            homeProfile.Items.Clear();
            foreach (var p in Disk.State.Profiles)
                homeProfile.Items.Add(new ListItem(p.Name + " · " + p.Game, p));
            // The matching uses object identity against Disk.ActiveProfile, not Id.
            if (profile != null)
                for (int i = 0; i < homeProfile.Items.Count; i++)
                    if (((ListItem)homeProfile.Items[i]).Value == profile) homeProfile.SelectedIndex = i;
            heroName.Text = account == null ? "BLOOD CLIENT" : account.Name.ToUpperInvariant();
            heroMeta.Text = profile == null ? "Create a profile to begin.\r\nFabric Blood builds: 1.21.11 · 26.2 · 26.3" :
                profile.Name + "\r\nMinecraft " + profile.Game + " · " + LoaderText(profile) + (profile.Blood ? " · Blood built in" : string.Empty);
            if (heroIntro != null)
                heroIntro.Text = profile == null ? "Create a Blood Fabric or Vanilla profile. Blood checks the game, Java, loader, hashes and compatible mod dependencies for you." :
                    profile.Name + " is selected. Your profile, Java, loader and local skin are handled by Blood. " +
                    (Disk.State.Settings.AutoDependencies ? "Fabric dependencies are checked automatically before launch." : "Automatic dependency repair is off in Settings.");
            bool preparedPlan = false;
            int mods = 0;
            if (profile != null)
            {
                try
                {
                    // A ready cache is judged only by whether .blood-launch-plan.json exists in
                    // the instance folder.
                    preparedPlan = File.Exists(Path.Combine(Disk.Instance(profile), ".blood-launch-plan.json"));
                    string modDir = Path.Combine(Disk.Instance(profile), "mods");
                    // Only *.jar files directly in mods are counted. An IO error leaves mods at 0
                    // and preparedPlan false.
                    if (Directory.Exists(modDir)) mods = Directory.GetFiles(modDir, "*.jar").Length;
                }
                catch { }
            }
            if (installValue != null) installValue.Text = profile == null ? "No profile" : preparedPlan ? "Verified cache ready" : "Ready to prepare";
            if (installMeta != null) installMeta.Text = profile == null ? "Create a profile to begin." :
                preparedPlan ? "Game libraries, assets and loader were verified previously." : "Game, Java, loader and hashes are installed and verified on Play.";
            bool hasSkin = false;
            // The skin name is resolved through Disk.Safe under the skins root. Any exception
            // counts as no skin.
            if (account != null && account.SkinPath != string.Empty)
                try { hasSkin = File.Exists(Disk.Safe(Path.Combine(Disk.Root, "skins"), account.SkinPath)); } catch { }
            if (skinState != null) skinState.Text = account == null ? "No account" : hasSkin ? "Equipped for Blood" : "No local skin";
            if (skinMeta != null) skinMeta.Text = hasSkin ? account.SkinModel + " · skin only, frozen mid-punch. Local appearance only." :
                "Import a skin in Accounts. The preview shows only that skin, frozen in a punch pose.";
            if (uiStateLabel != null) uiStateLabel.Text = InterfaceText();
            launchDetails.Text = profile == null ? "No profile selected" :
                profile.Name + "\r\n" + profile.Game + " · " + LoaderText(profile) + "\r\nInterface: " + InterfaceText() +
                (profile.Pack == string.Empty ? string.Empty : "\r\n" + profile.Pack);
            if (homeHint != null)
                homeHint.Text = Disk.State.Profiles.Count + " profile(s) · " + Disk.State.Accounts.Count + " account(s) · " +
                    mods + " active mod file(s)\r\nInterface: " + InterfaceText() + " · Dependencies: " +
                    (Disk.State.Settings.AutoDependencies ? "automatic" : "off") + "\r\nCache: " +
                    (preparedPlan ? "verified launch plan found" : "prepared and verified on Play");
            if (jumpList != null)
            {
                // Old rows are removed from index 0 one at a time and disposed, because
                // Controls.Clear would not dispose them.
                while (jumpList.Controls.Count > 0) { var c = jumpList.Controls[0]; jumpList.Controls.Remove(c); c.Dispose(); }
                if (Disk.State.Profiles.Count == 0)
                {
                    var empty = Info("No profiles yet. Create one to jump back in.");
                    empty.AutoSize = false; empty.Height = 42; jumpList.Controls.Add(empty);
                }
                else
                {
                    // Shows the first three profiles in list order; the active one is marked with
                    // ● and highlighted.
                    foreach (var p in Disk.State.Profiles.Take(3))
                    {
                        // item gives each Click handler its own profile reference.
                        var item = p;
                        var row = UiKit.Button((item.Id == Disk.State.ProfileId ? "● " : "▶ ") + item.Name +
                            "  ·  " + item.Game + " " + LoaderText(item), item.Id == Disk.State.ProfileId, false);
                        row.AutoSize = false;
                        row.Height = 42;
                        // Rows follow the panel width minus 8 px but never go below 170 px.
                        row.Width = Math.Max(170, jumpList.ClientSize.Width - 8);
                        row.Margin = new Padding(0, 0, 0, 7);
                        row.AccessibleName = "Play " + item.Name;
                        row.Click += (s2, e2) => { StartLaunch(item); };
                        jumpList.Controls.Add(row);
                    }
                }
            }
            // Swaps the hero bitmap through heroOwnedSkin, so the previous image is disposed.
            SetSkinView(heroSkin, account, ref heroOwnedSkin);
            LayoutHero();
        }
        /// <summary>
        /// Refills the profile list with ● for the active profile and ○ for the rest, and selects
        /// it by Id. An empty Disk.State.ProfileId matches nothing, so no row is selected and the
        /// details show the empty text.
        /// </summary>
        void RefreshProfiles()
        {
            string active = Disk.State.ProfileId;
            profileList.Items.Clear();
            foreach (var p in Disk.State.Profiles)
                profileList.Items.Add(new ListItem((p.Id == active ? "● " : "○ ") + p.Name + "  —  " + p.Game + " " + LoaderText(p), p));
            for (int i = 0; i < profileList.Items.Count; i++)
                if (((Profile)((ListItem)profileList.Items[i]).Value).Id == active) profileList.SelectedIndex = i;
            ShowProfileDetails(Disk.ActiveProfile);
        }
        /// <summary>
        /// A null profile shows the getting-started text. Otherwise it lists game, loader, Blood,
        /// any modpack and the instance path from Disk.Instance.
        /// </summary>
        void ShowProfileDetails(Profile p)
        {
            if (p == null)
            {
                profileDetails.Text = "No profiles yet.\r\n\r\nCreate a Blood Fabric profile for 1.21.11, 26.2 or 26.3, a Vanilla profile for any supported release, or install a Modrinth pack.";
                return;
            }
            profileDetails.Text = p.Name + "\r\n\r\nMinecraft: " + p.Game + " (release)\r\nLoader: " + LoaderText(p) +
                "\r\nBlood 0.12: " + (p.Blood ? "installed automatically" : "not included") + (p.Pack == string.Empty ? string.Empty : "\r\nModpack: " + p.Pack) +
                "\r\n\r\nInstance:\r\n" + Disk.Instance(p) + "\r\n\r\nFirst Play downloads and verifies the game, libraries, assets, Java and loader. A verified profile can then reuse its cache with an existing official/local session.";
        }
        /// <summary>
        /// Works like RefreshProfiles for accounts, marking the active one by AccountId.
        /// </summary>
        void RefreshAccounts()
        {
            string active = Disk.State.AccountId;
            accountList.Items.Clear();
            foreach (var a in Disk.State.Accounts)
                accountList.Items.Add(new ListItem((a.Id == active ? "● " : "○ ") + a.Name + "  ·  " + (a.Kind == "microsoft" ? "Microsoft" : "Local/offline"), a));
            for (int i = 0; i < accountList.Items.Count; i++)
                if (((Account)((ListItem)accountList.Items[i]).Value).Id == active) accountList.SelectedIndex = i;
            ShowAccountDetails(Disk.ActiveAccount);
        }
        /// <summary>
        /// Microsoft and local accounts get different type and security notes. A null account also
        /// clears the account skin preview.
        /// </summary>
        void ShowAccountDetails(Account a)
        {
            if (a == null)
            {
                accountDetails.Text = "No account selected.\r\n\r\nAdd a Microsoft account for authenticated play, or a local/offline name for offline-mode use.";
                SetSkinView(accountSkin, null, ref accountOwnedSkin);
                return;
            }
            accountDetails.Text = a.Name + "\r\n\r\nType: " + (a.Kind == "microsoft" ? "Microsoft / official Minecraft" : "Local/offline — NOT authenticated") +
                "\r\nUUID: " + a.Uuid + "\r\nLocal skin: " + (a.SkinPath == string.Empty ? "none selected" : a.SkinPath) +
                "\r\nSkin model: " + a.SkinModel + "\r\n\r\n" +
                (a.Kind == "microsoft" ? "The encrypted refresh credential is protected for this Windows user. It is never written to launcher.json or logs." :
                "This deterministic offline UUID does not prove ownership. Online-mode servers may reject it; exclusive cosmetics ask for their tier password at Equip in game, for every account type.");
            SetSkinView(accountSkin, a, ref accountOwnedSkin);
        }
        /// <summary>
        /// owned is the bitmap the caller keeps for this view. view.Skin is set to null before the
        /// old bitmap is disposed, so the view never points at a disposed image. On any load
        /// failure the view gets no skin. With no account the model is CLASSIC; otherwise it is the
        /// account's stored model.
        /// </summary>
        void SetSkinView(SkinView view, Account account, ref Bitmap owned)
        {
            if (view == null) return;
            view.Skin = null;
            if (owned != null) owned.Dispose();
            owned = null;
            Bitmap img = null;
            view.Model = account == null ? "CLASSIC" : account.SkinModel;
            if (account != null && account.SkinPath != string.Empty)
                try
                {
                    string f = Disk.Safe(Path.Combine(Disk.Root, "skins"), account.SkinPath);
                    if (File.Exists(f)) { owned = Res.BitmapFromFile(f); img = owned; }
                }
                catch
                {
                    if (owned != null) owned.Dispose();
                    owned = null;
                    img = null;
                }
            view.Skin = img;
            view.Invalidate();
        }
        /// <summary>
        /// Ignored during RefreshAll. A real choice makes that profile active, saves, and redraws
        /// every view.
        /// </summary>
        void HomeProfileChanged(object s, EventArgs e)
        {
            if (refreshing) return;
            var item = homeProfile.SelectedItem as ListItem;
            if (item != null) { Disk.State.ProfileId = ((Profile)item.Value).Id; Disk.Save(); RefreshAll(); }
        }
        /// <summary>
        /// Same write-back as HomeProfileChanged, but for the Profiles page list.
        /// </summary>
        void ProfileSelected(object s, EventArgs e)
        {
            if (refreshing) return;
            Profile p = SelectedProfile();
            if (p != null) { Disk.State.ProfileId = p.Id; Disk.Save(); RefreshAll(); }
        }
        /// <summary>
        /// Makes the selected account active, saves and redraws, unless a refresh is running.
        /// </summary>
        void AccountSelected(object s, EventArgs e)
        {
            if (refreshing) return;
            Account a = SelectedAccount();
            if (a != null) { Disk.State.AccountId = a.Id; Disk.Save(); RefreshAll(); }
        }
        /// <summary>
        /// Resolves the query in this order, stopping at the first hit: a profile whose name, game
        /// or loader text contains it; an account name; an exact page keyword; a file name in the
        /// active profile's mods folder; and finally a Modrinth search. All matching ignores case,
        /// so "fabric" selects the first Fabric profile.
        /// </summary>
        void HeaderSearchSubmitted()
        {
            string query = headerSearch == null ? string.Empty : headerSearch.Text.Trim();
            if (query.Length == 0) { SetStatus("Search profiles, accounts, files or Modrinth"); return; }
            string lq = query.ToLowerInvariant();
            var profile = Disk.State.Profiles.FirstOrDefault(x => x.Name.ToLowerInvariant().Contains(lq) ||
                x.Game.ToLowerInvariant().Contains(lq) || LoaderText(x).ToLowerInvariant().Contains(lq));
            if (profile != null)
            {
                Disk.State.ProfileId = profile.Id; Disk.Save(); RefreshAll(); ShowPage("profiles");
                SetStatus("Profile found: " + profile.Name);
                return;
            }
            var account = Disk.State.Accounts.FirstOrDefault(x => x.Name.ToLowerInvariant().Contains(lq));
            if (account != null)
            {
                Disk.State.AccountId = account.Id; Disk.Save(); RefreshAll(); ShowPage("accounts");
                SetStatus("Account found: " + account.Name);
                return;
            }
            // Only these five words open a page directly, and they must match the whole query.
            if (lq == "console" || lq == "settings" || lq == "accounts" || lq == "profiles" || lq == "files") { ShowPage(lq); return; }
            // Local profile/file names should find the owning file before a
            // remote search is attempted. That lets typing part of a filename
            // highlight the actual file in Profile files.
            Profile active = Disk.ActiveProfile;
            if (active != null)
                try
                {
                    string modDir = Path.Combine(Disk.Instance(active), "mods");
                    // Every file in mods is checked here, not only .jar files. An IO error skips
                    // this step.
                    if (Directory.Exists(modDir) && Directory.GetFiles(modDir).Any(x => Path.GetFileName(x).ToLowerInvariant().Contains(lq)))
                    {
                        ShowPage("files"); RefreshFiles();
                        // Selects the first list entry whose name contains the query.
                        for (int i = 0; i < fileList.Items.Count; i++)
                        {
                            FileEntry f = fileList.Items[i] as FileEntry;
                            if (f != null && f.Name.ToLowerInvariant().Contains(lq)) { fileList.SelectedIndex = i; break; }
                        }
                        SetStatus("Matching profile file found");
                        return;
                    }
                }
                catch { }
            // Index 0 is picked when the text mentions "modpack" or ends in " pack", e.g. "create
            // pack"; anything else gets index 1.
            if (packType != null) packType.SelectedIndex = lq.Contains("modpack") || lq.EndsWith(" pack") ? 0 : 1;
            if (packSearch != null) packSearch.Text = query;
            bool loaded = packsLoaded;
            // Clearing packsLoaded makes ShowPage start a search with the new text on non-fixture
            // runs.
            packsLoaded = false; ShowPage("packs"); if (loaded) SearchPacks(true);
        }
        /// <summary>
        /// Creates a profile from the dialog's name, game and loader. Cancelling does nothing, and
        /// errors from Disk.NewProfile are shown without leaving the dialog undisposed.
        /// </summary>
        void CreateProfile()
        {
            using (var dialog = new ProfileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { Disk.NewProfile(dialog.ProfileName, dialog.Game, dialog.Loader); RefreshAll(); SetStatus("Profile created"); }
                catch (Exception ex) { ShowError(ex); }
            }
        }
        /// <summary>
        /// Removes only the listing; the instance folder is left on disk. If it was active, the
        /// first remaining profile becomes active, or none.
        /// </summary>
        void RemoveProfile(object s, EventArgs e)
        {
            var p = SelectedProfile(); if (p == null) return;
            if (BloodMsg.Show(this, "Remove “" + p.Name + "” from the launcher? Its instance folder and worlds will stay on disk.",
                "Remove profile listing", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Disk.State.Profiles.Remove(p);
            if (Disk.State.ProfileId == p.Id) Disk.State.ProfileId = Disk.State.Profiles.Count > 0 ? Disk.State.Profiles[0].Id : string.Empty;
            Disk.Save(); RefreshAll();
        }
        /// <summary>
        /// Refused while gameProcess is set for this profile. The folder is deleted recursively
        /// before the listing is removed, so a failed delete keeps the profile listed.
        /// </summary>
        void DeleteProfileFiles(object s, EventArgs e)
        {
            var p = SelectedProfile(); if (p == null) return;
            if (gameProcess != null && runningProfileId == p.Id) { ShowError(new IOException("Close the game before deleting its files.")); return; }
            string dir = Disk.Instance(p);
            if (BloodMsg.Show(this, "Permanently delete this profile folder, including worlds and screenshots?\r\n\r\n" + dir,
                "Delete profile files", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Disk.State.Profiles.Remove(p);
                if (Disk.State.ProfileId == p.Id) Disk.State.ProfileId = Disk.State.Profiles.Count > 0 ? Disk.State.Profiles[0].Id : string.Empty;
                Disk.Save(); RefreshAll();
            }
            catch (Exception ex) { ShowError(ex); }
        }
        /// <summary>
        /// A null result means the dialog was cancelled. Disk.AddLocal decides whether the name is
        /// accepted, and its exceptions are shown.
        /// </summary>
        void AddLocal(object s, EventArgs e)
        {
            string value = InputDialog.Show(this, "Add local/offline account",
                "Enter a local display name (3–16 letters, numbers or underscores). This is not Microsoft authentication:", string.Empty);
            if (value == null) return;
            try { Disk.AddLocal(value); RefreshAll(); }
            catch (Exception ex) { ShowError(ex); }
        }
        /// <summary>
        /// Uses the same jobCts gate as RunJob but drives the status area itself, with a marquee
        /// bar. After sign-in, SyncPrompt decides whether the profile is synced and whether changes
        /// are applied. The account is added if absent and made active. The finally block releases
        /// the gate, and SetBusy(false) restores the bar.
        /// </summary>
        async void MicrosoftSignIn(object s, EventArgs e)
        {
            if (jobCts != null) return;
            jobCts = new CancellationTokenSource();
            try
            {
                progressBar.Visible = true; cancelButton.Visible = true; progressBar.Style = ProgressBarStyle.Marquee; if (layoutStatus != null) layoutStatus();
                statusLabel.Text = "Open the pace code, paste it into Microsoft's real sign-in page, then approve access.";
                AuthResult result = await Auth.SignInAsync(Disk.State.Accounts, Progress, jobCts.Token);
                using (var sync = SyncPrompt.Show(this))
                {
                    // Choosing Cancel skips only the sync; the signed-in account is still saved
                    // below.
                    if (sync.Choice != SyncPrompt.Sync.Cancel)
                        await Auth.SyncProfileAsync(result.Account, sync.Choice == SyncPrompt.Sync.Apply, Log.Write);
                }
                if (!Disk.State.Accounts.Contains(result.Account)) Disk.State.Accounts.Add(result.Account);
                Disk.State.AccountId = result.Account.Id;
                Disk.Save();
                RefreshAll();
                SetStatus("Signed in");
                BloodToast.Show(this, "Signed in as " + result.Account.Name + " — no local client files were edited.",
                    "Blood account saved", ToastColors.Mint);
            }
            catch (OperationCanceledException)
            {
                SetStatus("Canceled");
                BloodToast.Show(this, "Sign-in canceled — no account was saved.", "Blood account", ToastColors.GoldDeep);
            }
            catch (Exception ex) { ShowError(ex); if (string.IsNullOrWhiteSpace(Disk.State.Settings.MicrosoftClientId)) ShowPage("settings"); }
            finally { jobCts.Dispose(); jobCts = null; SetBusy(false, null); }
        }
        /// <summary>
        /// Auth.Remove runs first, so an exception there leaves the account listed. The skin file
        /// is deleted only when no other account names the same file.
        /// </summary>
        void DeleteAccount(object s, EventArgs e)
        {
            var a = SelectedAccount(); if (a == null) return;
            if (BloodMsg.Show(this, "Delete “" + a.Name + "” from this launcher? Its encrypted sign-in credential will also be removed.",
                "Delete account", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                Auth.Remove(a);
                // Computed before removal. ImportSkin names files by content hash, so two accounts
                // that import the same PNG share one file.
                bool sharedSkin = a.SkinPath != string.Empty && Disk.State.Accounts.Any(x => x != a && x.SkinPath == a.SkinPath);
                Disk.State.Accounts.Remove(a);
                if (Disk.State.AccountId == a.Id) Disk.State.AccountId = Disk.State.Accounts.Count > 0 ? Disk.State.Accounts[0].Id : string.Empty;
                if (!sharedSkin && a.SkinPath != string.Empty)
                {
                    string skin = Disk.Safe(Path.Combine(Disk.Root, "skins"), a.SkinPath);
                    if (File.Exists(skin)) File.Delete(skin);
                }
                Disk.Save(); RefreshAll();
            }
            catch (Exception ex) { ShowError(ex); }
        }
        /// <summary>
        /// Accepts a PNG of at most 1 MiB (1,048,576 bytes) that is 64×64 or 64×32. It is stored
        /// under skins as its SHA-256 hash plus ".png", so identical imports reuse one file and the
        /// copy is skipped. The model resets to AUTO and the account becomes active.
        /// </summary>
        void ImportSkin(object s, EventArgs e)
        {
            Account a = SelectedAccount();
            if (a == null) { ShowError(new IOException("Select an account first.")); return; }
            using (var d = new OpenFileDialog { Title = "Import a local Minecraft skin", Filter = "PNG skin (*.png)|*.png", CheckFileExists = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var info = new FileInfo(d.FileName);
                    if (info.Length > 1048576) throw new IOException("Choose a PNG skin smaller than 1 MiB.");
                    // Dispose the bitmap before copying so no GDI+ lock is
                    // held on the source file.
                    using (Bitmap skin = Res.BitmapFromFile(d.FileName))
                        if (skin.Width != 64 || (skin.Height != 64 && skin.Height != 32)) throw new IOException("Skin must be 64×64 or legacy 64×32 PNG.");
                    string sha = Disk.Hash(d.FileName, "SHA256");
                    string name = sha + ".png";
                    string dir = Path.Combine(Disk.Root, "skins");
                    Directory.CreateDirectory(dir);
                    string target = Path.Combine(dir, name);
                    if (!File.Exists(target)) File.Copy(d.FileName, target);
                    a.SkinPath = name; a.SkinModel = "AUTO"; Disk.State.AccountId = a.Id;
                    Disk.Save(); RefreshAll(); SetStatus("Local skin imported");
                }
                catch (Exception ex) { ShowError(ex); }
            }
        }
        void CycleSkinModel(object s, EventArgs e)
        {
            Account a = SelectedAccount(); if (a == null) return;
            // Cycles AUTO → SLIM → CLASSIC → AUTO; any other stored value goes to AUTO.
            a.SkinModel = a.SkinModel == "AUTO" ? "SLIM" : a.SkinModel == "SLIM" ? "CLASSIC" : "AUTO";
            Disk.Save(); RefreshAll();
        }
        /// <summary>
        /// Clears only the reference. The file stays under skins, since other accounts may share
        /// it.
        /// </summary>
        void RemoveSkin(object s, EventArgs e)
        {
            Account a = SelectedAccount(); if (a == null) return;
            a.SkinPath = string.Empty; a.SkinModel = "AUTO"; Disk.Save(); RefreshAll();
        }

        /// <summary>
        /// Does nothing during a job. With a live game, the else binds to the inner if: the same
        /// profile opens "home", and a different one is refused. Otherwise the active profile is
        /// launched.
        /// </summary>
        async void LaunchClicked(object s, EventArgs e)
        {
            if (jobCts != null) return;
            if (gameProcess != null && !gameProcess.HasExited)
                if (runningProfileId == Disk.State.ProfileId) { ShowPage("home"); return; }
                else { ShowError(new IOException("Another Minecraft session is already running. Close it first.")); return; }
            Profile profile = Disk.ActiveProfile;
            if (profile == null) { ShowError(new IOException("Create or select a Minecraft profile first.")); return; }
            StartLaunch(profile);
        }
        /// <summary>
        /// Records the process and its profile, then hooks Exited. The HasExited check after
        /// hooking calls GameExited for a process that ended before the handler was attached.
        /// HideLauncher minimizes the form.
        /// </summary>
        void AttachProcess(Process proc, Profile profile)
        {
            gameProcess = proc;
            runningProfileId = profile.Id;
            proc.Exited += GameExited;
            cancelButton.Visible = true; cancelButton.Text = "Stop game";
            if (layoutStatus != null) layoutStatus();
            RefreshButtons();
            if (Disk.State.Settings.HideLauncher) WindowState = FormWindowState.Minimized;
            if (proc.HasExited) GameExited(proc, EventArgs.Empty);
        }
    }
}
