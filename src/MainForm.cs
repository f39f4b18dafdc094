/*
 * Builds and wires the borderless main launcher window. The constructor applies theme settings,
 * loads images, creates the shell (header, nav rail, content host, status bar), builds every page
 * and initialises settings, then subscribes to the log and shows the requested page. Pages and nav
 * buttons sit in two dictionaries that share string keys such as "play", so a key picks both a
 * page and its button. The form has no system border, so header controls are wired for dragging
 * and double-click maximize, and a rounded window region is rebuilt on resize and on maximize
 * toggles. The header and status bar are laid out by hand in Resize handlers using fixed pixel
 * offsets.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Drawing.Drawing2D; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
namespace BloodLauncher
{
    public sealed partial class MainForm : Form
    {
        readonly ProgramOptions options;
        /// <summary>
        /// Keyed by the page names assigned in BuildPages; the constructor falls back to "play"
        /// when options.Page is not one of these keys.
        /// </summary>
        readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// Filled by AddNav with the same keys as pages, one entry per key.
        /// </summary>
        readonly Dictionary<string, NavButton> nav = new Dictionary<string, NavButton>();
        Panel contentHost; Label statusLabel; Label headerAccount; Label headerGame; Label headerSearchHint; ProgressBar progressBar; Button cancelButton; Button headerQuickPlay; TextBox headerSearch; Panel headerCapsule; Timer openingTimer; OpeningOverlay openingOverlay;
        double openingProgress; bool openingPlayed; string runningProfileId = string.Empty; string currentPage = "play";
        CancellationTokenSource jobCts; Process gameProcess;
        Bitmap markBitmap, dropBitmap, sceneBitmap, heroOwnedSkin, accountOwnedSkin;
        HeroPanel hero; SkinView heroSkin, accountSkin; Label heroName, heroMeta, launchDetails, homeHint, heroReady1, heroReady2, heroIntro, installValue, installMeta, skinState, skinMeta, uiStateLabel;
        Button launchButton, heroSkinButton;
        Panel heroNamePlate, launchCard, heroSkinCard, installCardPanel, skinCardPanel, uiCardPanel;
        Panel heroOrb;
        FlowLayoutPanel jumpList;
        ComboBox homeProfile, fileProfile, fileKind, packGame, packSort, packType;
        ListBox profileList, accountList, fileList, packList, packVersionList;
        Label profileDetails, accountDetails, packDetails, filePathLabel;
        TextBox packSearch, consoleBox; CheckBox packOptional; Label packPageLabel;
        Label dependencySummary; int packOffset, packTotal; bool packsLoaded; List<PackHit> packHits = new List<PackHit>(); List<object> packVersions = new List<object>();
        TrackBar memorySlider; NumericUpDown memoryBox, downloadsBox, widthBox, heightBox;
        CheckBox fullscreenCheck, hideCheck, reducedCheck, lightCheck, avatarCheck, startupCheck, autoDependencyCheck;
        TextBox dataRootBox, javaPathBox, clientIdBox, extraJvmBox, updateChannelBox; ComboBox javaMajorBox, uiStyleBox;
        bool refreshing, syncingSettings, closing; DeviceCodeDialog deviceDialog;
        /// <summary>
        /// dragStart holds the cursor's offset from the window's top-left corner, captured on mouse
        /// down. layoutStatus is assigned in BuildStatus and kept as a field so the status bar can
        /// be re-laid out outside its own Resize handler.
        /// </summary>
        Point dragStart; bool dragging; Action layoutStatus;
        readonly List<string> logLines = new List<string>();
        public MainForm(ProgramOptions options)
        {
            this.options = options;
            // The theme must be set before any control is built, because controls read Palette
            // colours such as Palette.Bg when they are created.
            Palette.Refresh(Disk.State.Settings.Light); Motion.Reduced = Disk.State.Settings.ReducedMotion;
            Text = "Blood Client Launcher — Beta"; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1280, 760); MinimumSize = new Size(960, 600);
            FormBorderStyle = FormBorderStyle.None; BackColor = Palette.Bg; ForeColor = Palette.Text; Font = Res.Font(9f); KeyPreview = true;
            // Scaling is disabled because the header and status layouts below place controls with
            // fixed pixel coordinates.
            AutoScaleMode = AutoScaleMode.None;
            // A missing or unreadable icon file is ignored, and the form keeps its default icon.
            try { string iconPath = Res.PathFor("BloodLauncher.ico"); if (File.Exists(iconPath)) Icon = new Icon(iconPath); } catch { }
            markBitmap = Res.Bitmap("mark.png"); dropBitmap = Res.Bitmap("drop.png"); sceneBitmap = Res.Bitmap("scene.png");
            // The order matters: BuildShell creates contentHost and the status controls before the
            // pages are built, and InitSettings runs after BuildSettings has created the settings
            // controls. Log.Line is subscribed only after all of these exist.
            BuildShell(); BuildPages(); InitSettings(); Log.Line += OnLogLine;
            // A 16 ms interval gives roughly 60 ticks per second; the timer is created here but
            // not started.
            openingTimer = new Timer { Interval = 16 }; openingTimer.Tick += OpeningTick;
            Resize += (a, b) => { LayoutHero(); UpdateWindowRegion(); };
            // An unknown options.Page falls back to "play" instead of failing the dictionary
            // lookup.
            ShowPage(pages.ContainsKey(options.Page) ? options.Page : "play"); RefreshAll(); if (options.IsFixture) LoadFixturePacks();
        }
        void BuildShell()
        {
            // The root has three rows: a 64 px header, a middle row that takes all remaining
            // height, and a 36 px status bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Palette.Bg, Tag = "bg" };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            root.Controls.Add(BuildHeader(), 0, 0);
            var middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Palette.Bg, Tag = "bg" };
            // The nav rail gets a fixed 104 px column, and the content host fills the rest of the
            // width.
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f)); middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            middle.Controls.Add(BuildNav(), 0, 0);
            contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Palette.Bg, Tag = "bg" }; middle.Controls.Add(contentHost, 1, 0);
            root.Controls.Add(middle, 0, 1);
            root.Controls.Add(BuildStatus(), 0, 2); Controls.Add(root);
        }
        Panel BuildHeader()
        {
            var header = new ChromePanel { Dock = DockStyle.Fill, Edge = "bottom", Tag = "panel" };
            var mark = new PictureBox { Image = markBitmap, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(14, 8), Size = new Size(48, 48), BackColor = Color.Transparent, AccessibleName = "Blood Client Drop Cube logo" }; header.Controls.Add(mark);
            var title = UiKit.DisplayLabel("blood", 19f, true); title.ForeColor = Palette.Accent; title.Tag = "accent"; title.Location = new Point(69, 10); header.Controls.Add(title);
            var client = UiKit.DisplayLabel("client", 19f, true); client.Location = new Point(145, 10); header.Controls.Add(client);
            var beta = UiKit.Label("LAUNCHER  ·  " + AppInfo.DisplayVersion.ToUpperInvariant(), 7.5f, true, true); beta.Location = new Point(71, 41); header.Controls.Add(beta);
            // The capsule holds the quick-play button, search box and "Ctrl K" hint; their final
            // bounds are set in the header's Resize handler.
            headerCapsule = new RoundedPanel { Kind = "panel2", Radius = 22f, Tag = "panel2" };
            headerQuickPlay = UiKit.Button("▶", true); headerQuickPlay.AutoSize = false; headerQuickPlay.Size = new Size(38, 32); headerQuickPlay.MinimumSize = new Size(38, 32); headerQuickPlay.Location = new Point(5, 5); headerQuickPlay.Font = Res.DisplayFont(11f, true); headerQuickPlay.AccessibleName = "Quick play selected profile"; headerQuickPlay.Click += LaunchClicked; headerCapsule.Controls.Add(headerQuickPlay);
            headerSearch = UiKit.TextBox(string.Empty); headerSearch.BorderStyle = BorderStyle.None; headerSearch.BackColor = Palette.Panel2; headerSearch.AccessibleName = "Search profiles, packs and files";
            // SuppressKeyPress swallows the Return key so the single-line box does not process it,
            // and only HeaderSearchSubmitted reacts.
            headerSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; HeaderSearchSubmitted(); } }; headerCapsule.Controls.Add(headerSearch);
            headerSearchHint = UiKit.Label("Ctrl K", 7.5f, true, true); headerSearchHint.AutoSize = false; headerSearchHint.TextAlign = ContentAlignment.MiddleCenter;
            headerCapsule.Controls.Add(headerSearchHint);
            header.Controls.Add(headerCapsule);
            var divider = new DividerLine { Surface = "panel", Vertical = true, Tag = "panel" }; header.Controls.Add(divider);
            // The anchor and size set here are overridden by the SetBounds calls in header.Resize
            // whenever the header resizes.
            headerAccount = UiKit.Label("No account", 8.8f, true); headerAccount.Anchor = AnchorStyles.Top | AnchorStyles.Right; headerAccount.AutoSize = false; headerAccount.Size = new Size(300, 20); headerAccount.TextAlign = ContentAlignment.MiddleRight; header.Controls.Add(headerAccount);
            headerGame = UiKit.Label("No profile", 8f, false, true); headerGame.Anchor = AnchorStyles.Top | AnchorStyles.Right; headerGame.AutoSize = false; headerGame.Size = new Size(300, 18); headerGame.TextAlign = ContentAlignment.MiddleRight; header.Controls.Add(headerGame);
            var min = WindowButton("-", "Minimize"); min.Click += (a, b) => WindowState = FormWindowState.Minimized; header.Controls.Add(min);
            var max = WindowButton("□", "Maximize or restore"); max.Click += (a, b) => ToggleMaximize(); header.Controls.Add(max);
            var close = WindowButton("×", "Close", true); close.Click += (a, b) => Close(); header.Controls.Add(close);
            header.Resize += (a, b) =>
            {
                client.Location = new Point(title.Right + 6, 10); beta.Location = new Point(title.Left + 2, 41);
                close.Location = new Point(header.Width - 50, 14); max.Location = new Point(header.Width - 94, 14); min.Location = new Point(header.Width - 138, 14);
                // Below 1100 px of header width, the account/profile column shrinks from 292 to
                // 218 px.
                int identityWidth = header.Width < 1100 ? 218 : 292;
                // chromeRight is the left edge of the identity labels, leaving 158 px for the
                // window buttons plus the identity column, with a floor of 570. At width 1280:
                // identity 292, chromeRight = max(570, 830) = 830, and capsuleWidth = max(205, 830
                // − 292 − 18) = 520. At width 960: identity 218, chromeRight = 584, and
                // capsuleWidth = 274.
                int chromeRight = Math.Max(570, header.Width - 158 - identityWidth);
                int capsuleLeft = 292; int capsuleWidth = Math.Max(205, chromeRight - capsuleLeft - 18);
                headerCapsule.SetBounds(capsuleLeft, 10, capsuleWidth, 44);
                headerQuickPlay.SetBounds(5, 6, 38, 32);
                // The hint sits at the capsule's right end but never left of x 120, so it stays
                // clear of the quick-play button and the search box start.
                headerSearchHint.SetBounds(Math.Max(120, capsuleWidth - 58), 0, 52, 44);
                // The search box runs from x 50 to 62 px short of the capsule's right edge, for
                // example 408 px wide in a 520 px capsule, and is never narrower than 60 px.
                headerSearch.SetBounds(50, 10, Math.Max(60, capsuleWidth - 112), 24);
                divider.SetBounds(chromeRight - 12, 12, 9, 40);
                headerAccount.SetBounds(chromeRight, 11, identityWidth, 20); headerGame.SetBounds(chromeRight, 34, identityWidth, 18);
            };
            // Clicking these non-interactive header parts drags the window. The search box and
            // quick-play button are left out, so text selection and clicks on them still work.
            AttachDrag(header); AttachDrag(title); AttachDrag(client); AttachDrag(beta); AttachDrag(mark); AttachDrag(headerCapsule); AttachDrag(headerAccount); AttachDrag(headerGame);
            return header;
        }
        /// <summary>
        /// The "×" glyph gets a larger font than the other window buttons.
        /// </summary>
        Button WindowButton(string text, string name, bool danger = false) { var b = UiKit.Button(text, false, danger); b.AccessibleName = name; b.MinimumSize = new Size(36, 34); b.Size = new Size(36, 34); b.Font = Res.DisplayFont(text == "×" ? 13f : 11f, true); b.Padding = new Padding(0); return b; }
        void AttachDrag(Control c)
        {
            // Dragging starts only for a left click in the Normal state. The point is converted to
            // screen coordinates, so the offset from the form's Left and Top is correct whichever
            // child control received the event.
            c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal) { dragging = true; Point p = ((Control)s).PointToScreen(e.Location); dragStart = new Point(p.X - Left, p.Y - Top); } };
            // The window follows the cursor minus the stored offset. With the window at (400,250)
            // and a click at screen (500,300), dragStart is (100,50); moving the cursor to
            // (600,320) puts the window at (500,270).
            c.MouseMove += (s, e) => { if (dragging) { Point p = ((Control)s).PointToScreen(e.Location); Location = new Point(p.X - dragStart.X, p.Y - dragStart.Y); } };
            // MouseUp ends any drag, and a double-click on a drag surface toggles maximize, like a
            // native title bar.
            c.MouseUp += (a, b) => dragging = false; c.MouseDoubleClick += (a, b) => ToggleMaximize();
        }
        void UpdateWindowRegion()
        {
            // Any exception while building the region is swallowed, so the window keeps whichever
            // region it last had.
            try
            {
                // When maximized, the region is detached before it is disposed so the form never
                // points at a disposed region, and the window fills its full rectangle.
                if (WindowState == FormWindowState.Maximized) { if (Region != null) { var r = Region; Region = null; r.Dispose(); } return; }
                // At 4 px or less no region is built, and the previous one stays in place.
                if (Width <= 4 || Height <= 4) return;
                // The old region is disposed only after the new one is assigned; the path is
                // disposed by the using block once the Region has been created from it.
                var old = Region; using (var path = Gfx.Rounded(new RectangleF(0, 0, Width, Height), 18f)) Region = new Region(path); if (old != null) old.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// LayoutHero and UpdateWindowRegion are called directly after the state change, alongside
        /// the form's Resize handler.
        /// </summary>
        void ToggleMaximize() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; LayoutHero(); UpdateWindowRegion(); }
        Panel BuildNav()
        {
            var panel = new ChromePanel { Dock = DockStyle.Fill, Edge = "right", Flat = true, Tag = "panel" };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4, 10, 4, 8), BackColor = Color.Transparent, Tag = "transparent" };
            // The call order sets the top-to-bottom button order, and each key must match a key in
            // BuildPages for ShowPage to find the page.
            AddNav(flow, "play", "PLAY"); AddNav(flow, "profiles", "PROFILES"); AddNav(flow, "accounts", "ACCOUNTS"); AddNav(flow, "packs", "MODPACKS"); AddNav(flow, "files", "FILES"); AddNav(flow, "console", "CONSOLE"); AddNav(flow, "settings", "SETTINGS");
            panel.Controls.Add(flow);
            return panel;
        }
        void AddNav(FlowLayoutPanel flow, string page, string label)
        {
            // The lambda captures this call's page argument, so each button shows its own page.
            var b = new NavButton(page, label); b.Click += (a, e) => ShowPage(page);
            // A repeated key would replace the dictionary entry while both buttons stay in the
            // flow.
            nav[page] = b; flow.Controls.Add(b);
        }
        Panel BuildStatus()
        {
            var panel = new ChromePanel { Dock = DockStyle.Fill, Edge = "top", Tag = "panel" };
            var version = UiKit.Label(AppInfo.DisplayVersion, 8f, false, true); version.AutoSize = false; version.TextAlign = ContentAlignment.MiddleLeft; panel.Controls.Add(version);
            var divider = new DividerLine { Surface = "panel", Vertical = true, Tag = "panel" }; panel.Controls.Add(divider);
            statusLabel = UiKit.Label("Ready", 8.5f, true, true); statusLabel.AutoSize = false; statusLabel.AutoEllipsis = true; statusLabel.TextAlign = ContentAlignment.MiddleLeft; panel.Controls.Add(statusLabel);
            progressBar = new ProgressBar { Style = ProgressBarStyle.Blocks, Value = 0, Visible = false, Tag = "input" }; panel.Controls.Add(progressBar);
            cancelButton = UiKit.Button("Cancel"); cancelButton.MinimumSize = new Size(84, 26); cancelButton.Visible = false; cancelButton.Click += CancelClicked; panel.Controls.Add(cancelButton);
            // Space on the right is reserved only for the controls that are visible; hidden ones
            // are parked as zero-size boxes at the right edge. At w = 1280 with both visible,
            // statusRight = 994, the label is 840 wide, the progress bar starts at 994 and Cancel
            // at 1178. With neither visible, statusRight = 1270 and the label is 1116 wide.
            layoutStatus = delegate
            {
                // The minimum sizes keep the computed bounds positive while the panel is still
                // zero-sized during early layout.
                int w = Math.Max(340, panel.Width); int h = Math.Max(26, panel.Height);
                version.SetBounds(14, 0, 112, h);
                divider.SetBounds(130, 5, 9, Math.Max(8, h - 10));
                int statusRight = w - (cancelButton.Visible ? 108 : 10) - (progressBar.Visible ? 178 : 0);
                statusLabel.SetBounds(148, 0, Math.Max(80, statusRight - 154), h);
                if (progressBar.Visible) progressBar.SetBounds(w - (cancelButton.Visible ? 286 : 188), 5, 170, Math.Max(14, h - 10)); else progressBar.SetBounds(w - 2, 2, 0, 0);
                if (cancelButton.Visible) cancelButton.SetBounds(w - 102, 3, 94, Math.Max(22, h - 6)); else cancelButton.SetBounds(w - 2, 2, 0, 0);
            };
            panel.Resize += (a, b) => layoutStatus();
            layoutStatus(); return panel;
        }
        void BuildPages()
        {
            // These keys are the ones AddNav registers and the constructor looks up in
            // options.Page.
            pages["play"] = BuildPlay(); pages["profiles"] = BuildProfiles(); pages["accounts"] = BuildAccounts(); pages["packs"] = BuildPacks(); pages["files"] = BuildFiles(); pages["console"] = BuildConsole(); pages["settings"] = BuildSettings();
        }
        Control PageShell(string title, string subtitle, Control body)
        {
            // Each page gets a 64 px heading row above a body that fills the remaining height.
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Palette.Bg, Padding = new Padding(24, 18, 24, 20), Tag = "bg" };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var head = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Tag = "transparent" };
            var accent = new RoundedPanel { Kind = "accent", Radius = 2f, Tag = "accent" }; accent.SetBounds(0, 3, 4, 37); head.Controls.Add(accent);
            var t = UiKit.DisplayLabel(title, 23f, true); t.Location = new Point(14, 0); head.Controls.Add(t);
            var s = UiKit.Label(subtitle, 8.8f, false, true); s.Location = new Point(16, 38); head.Controls.Add(s);
            var divider = UiKit.Divider("bg", false); divider.Dock = DockStyle.None; head.Controls.Add(divider);
            // The divider tracks the bottom of the heading area but never rises above y 50, so it
            // stays below the subtitle.
            head.Resize += (a, b) => divider.SetBounds(0, Math.Max(50, head.Height - 7), Math.Max(1, head.Width), 9);
            shell.Controls.Add(head, 0, 0); body.Dock = DockStyle.Fill; shell.Controls.Add(body, 0, 1); return shell;
        }
        FlowLayoutPanel Flow(params Control[] controls)
        {
            var f = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 44, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, BackColor = Color.Transparent, Tag = "transparent", Padding = new Padding(0, 2, 0, 0) };
            // Buttons get no top margin and an 8 px right gap; other controls get a 3 px top
            // margin and a 12 px right gap.
            foreach (var c in controls) { c.Margin = c is Button ? new Padding(0, 0, 8, 7) : new Padding(0, 3, 12, 5); f.Controls.Add(c); }
            return f;
        }
        /// <summary>
        /// IntegralHeight is off so the docked list fills its space exactly, instead of snapping to
        /// a whole number of 25 px rows.
        /// </summary>
        ListBox StyledList() { return new ThemedListBox { Dock = DockStyle.Fill, Font = Res.UiFont(9.2f, FontWeight.Medium), BackColor = Palette.Panel, ForeColor = Palette.Text, BorderStyle = BorderStyle.None, IntegralHeight = false, ItemHeight = 25, HorizontalScrollbar = false, HorizontalExtent = 0, Tag = "input" }; }
        Control SlimList(ListBox list) { return new SlimListHost(list); }
        /// <summary>
        /// AutoSize is off with a nominal 10×10 size, so docking alone decides the label's bounds
        /// and long text wraps inside them.
        /// </summary>
        Label Info(string text = "") { var l = UiKit.Label(text, 9f, false, true); l.Font = Res.UiFont(9f, FontWeight.Regular); l.Dock = DockStyle.Fill; l.AutoSize = false; l.Size = new Size(10, 10); l.Padding = new Padding(1, 2, 2, 0); l.Tag = "muted"; return l; }
    }
}
