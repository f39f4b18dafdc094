/*
 * Builds three pages of the main form: the home page with its hero area and launch card, the
 * profiles page and the accounts page. BuildPlay creates the hero's children at fixed starting
 * spots and stores most of them in form fields. LayoutHero, run on every hero resize, then
 * re-places and re-sizes them, and hides the right-hand status column when the hero is too small.
 * Buttons on all three pages hand off to form methods such as ShowPage, CreateProfile, StartLaunch
 * and the account handlers. BuildProfiles and BuildAccounts wrap their grids in PageShell, while
 * BuildPlay returns its own panel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a one-column page whose top row (68%) holds the hero and whose bottom row (32%)
        /// holds the three home cards. It assigns the fields that LayoutHero and the other handlers
        /// read, such as hero, heroSkinCard, launchCard, the status cards and launchButton.
        /// </summary>
        private Control BuildPlay()
        {
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Palette.Bg, Padding = new Padding(14, 14, 14, 12), Tag = "bg" };
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 32));

            // The resize hook is attached before heroSkinCard exists. Any resize fired during
            // construction is harmless, because LayoutHero returns early while heroSkinCard is
            // null.
            hero = new HeroPanel { Dock = DockStyle.Fill, Scene = sceneBitmap };
            hero.Resize += delegate { LayoutHero(); };

            // The chip is not kept in a field; LayoutHero finds it among hero.Controls by this
            // Name, so renaming it breaks its layout.
            var chip = new RoundedPanel { Kind = "glass", Radius = 16, Name = "heroChip", Tag = "glass" };
            Label chipTitle = UiKit.DisplayLabel("CURRENT PROFILE", 7.5f, true);
            chipTitle.ForeColor = Palette.AccentSoft;
            chipTitle.Tag = "accentSoft";
            chipTitle.Location = new Point(14, 10);
            chip.Controls.Add(chipTitle);
            heroMeta = Info("Create a profile to begin");
            heroMeta.Location = new Point(14, 31);
            // Dock is cleared so the explicit Location and Size hold; a docked control would be
            // sized by its parent instead. LayoutHero later replaces this width with chipWidth -
            // 28.
            heroMeta.Size = new Size(274, 36); heroMeta.Dock = DockStyle.None;
            chip.Controls.Add(heroMeta); hero.Controls.Add(chip);

            heroReady1 = UiKit.DisplayLabel("Ready to", 30, true);
            // This location and the one for heroReady2 are only starting values; LayoutHero moves
            // the two lines to y 98 and 139.
            heroReady1.Location = new Point(34, 92); hero.Controls.Add(heroReady1);
            heroReady2 = UiKit.DisplayLabel("jump back in?", 30, true);
            heroReady2.ForeColor = Palette.Accent; heroReady2.Tag = "accent"; heroReady2.Location = new Point(34, 133);
            hero.Controls.Add(heroReady2);
            // LayoutHero resets these bounds to y 194 and a width clamped between 300 and 438.
            heroIntro = Info("Your selected profile,Java,loader, local skin and dependencies are checked before launch.");
            heroIntro.Location = new Point(36, 188); heroIntro.Size = new Size(430, 54); heroIntro.Dock = DockStyle.None;
            hero.Controls.Add(heroIntro);

            // The skin card, name plate, skin view and button get no bounds here; all of their
            // geometry comes from LayoutHero.
            heroSkinCard = new RoundedPanel { Kind = "glass", Radius = 24, Tag = "glass" };
            heroNamePlate = new RoundedPanel { Kind = "input", Radius = 17, Tag = "input" };
            heroName = UiKit.DisplayLabel("BLOOD CLIENT", 13, true);
            heroName.AutoSize = false; heroName.Dock = DockStyle.Fill; heroName.TextAlign = ContentAlignment.MiddleCenter;
            heroNamePlate.Controls.Add(heroName); heroSkinCard.Controls.Add(heroNamePlate);
            heroSkin = new SkinView();
            heroSkinCard.Controls.Add(heroSkin);
            heroSkinButton = UiKit.Button("LOCAL SKIN", true);
            heroSkinButton.AutoSize = false;
            heroSkinButton.Font = Res.UiFont(8, FontWeight.ExtraBold);
            // The skin button opens the accounts page, where the skin import, model and remove
            // actions are.
            heroSkinButton.Click += delegate { ShowPage("accounts"); };
            heroSkinCard.Controls.Add(heroSkinButton);
            hero.Controls.Add(heroSkinCard);

            // The install, skin and UI status cards each get only inner label positions here.
            // Their outer bounds, their visibility and their label widths are all set by
            // LayoutHero.
            installCardPanel = new RoundedPanel { Kind = "glass", Radius = 20, Tag = "glass" };
            Label installTitle = UiKit.DisplayLabel("INSTALLATION", 7.5f, true);
            installTitle.ForeColor = Palette.Success; installTitle.Location = new Point(16, 13);
            installCardPanel.Controls.Add(installTitle);
            installValue = UiKit.DisplayLabel("Profile selected", 13, true);
            installValue.AutoSize = false; installValue.Location = new Point(16, 34);
            installValue.Size = new Size(252, 24);
            installCardPanel.Controls.Add(installValue);
            installMeta = Info("Game,loader,Java and hashes are checked on Play.");
            installMeta.Location = new Point(16, 62); installMeta.Size = new Size(252, 36);
            installMeta.Dock = DockStyle.None; installCardPanel.Controls.Add(installMeta);
            hero.Controls.Add(installCardPanel);

            skinCardPanel = new RoundedPanel { Kind = "glass", Radius = 20, Tag = "glass" };
            Label skinTitle = UiKit.DisplayLabel("LOCAL SKIN", 7.5f, true);
            skinTitle.ForeColor = Palette.AccentSoft; skinTitle.Tag = "accentSoft"; skinTitle.Location = new Point(16, 12);
            skinCardPanel.Controls.Add(skinTitle);
            skinState = UiKit.DisplayLabel("No local skin", 12, true);
            skinState.AutoSize = false; skinState.Location = new Point(16, 33); skinState.Size = new Size(252, 23);
            skinCardPanel.Controls.Add(skinState);
            skinMeta = Info("Skin-only preview, frozen mid-punch. Changes only what you see locally.");
            skinMeta.Location = new Point(16, 59); skinMeta.Size = new Size(252, 38);
            skinMeta.Dock = DockStyle.None; skinCardPanel.Controls.Add(skinMeta);
            hero.Controls.Add(skinCardPanel);

            uiCardPanel = new RoundedPanel { Kind = "glass", Radius = 20, Tag = "glass" };
            Label uiTitle = UiKit.DisplayLabel("MINECRAFT INTERFACE", 7.5f, true);
            uiTitle.ForeColor = Palette.AccentSoft; uiTitle.Tag = "accentSoft"; uiTitle.Location = new Point(16, 11);
            uiCardPanel.Controls.Add(uiTitle);
            uiStateLabel = UiKit.DisplayLabel("Blood UI", 12, true);
            uiStateLabel.AutoSize = false; uiStateLabel.Location = new Point(16, 32); uiStateLabel.Size = new Size(252, 23);
            uiCardPanel.Controls.Add(uiStateLabel);
            Label uiMeta = Info("Change it here in Settings or inside Blood Settings.");
            uiMeta.Location = new Point(16, 57); uiMeta.Size = new Size(252, 30); uiMeta.Dock = DockStyle.None;
            uiCardPanel.Controls.Add(uiMeta);
            hero.Controls.Add(uiCardPanel);

            // The orb holding the logo sits under the status cards, and LayoutHero shows or hides
            // it together with them.
            heroOrb = new RoundedPanel { Kind = "glass", Radius = 38, Tag = "glass" };
            PictureBox logo = new PictureBox
            {
                Image = markBitmap,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Location = new Point(12, 9), Size = new Size(52, 54),
                AccessibleName = "Blood Drop Cube"
            };
            heroOrb.Controls.Add(logo); hero.Controls.Add(heroOrb);

            // Inside the launch card, a three-column grid places the launch button (54%), a 13 px
            // divider and a right column (46%). That right column stacks the details label (fills
            // the space), the profile combo (30 px) and the button row (38 px).
            launchCard = new RoundedPanel { Kind = "glass", Radius = 22, Padding = new Padding(12), Tag = "glass" };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Tag = "transparent" };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 13)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            launchButton = UiKit.Button("LAUNCH GAME", true);
            launchButton.Dock = DockStyle.Fill; launchButton.AutoSize = false; launchButton.Margin = new Padding(0, 0, 2, 0);
            launchButton.Font = Res.DisplayFont(16, true);
            launchButton.Click += LaunchClicked;
            grid.Controls.Add(launchButton, 0, 0);
            grid.Controls.Add(UiKit.Divider("glass", true), 1, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Tag = "transparent", Padding = new Padding(4, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            launchDetails = Info("No profile selected"); right.Controls.Add(launchDetails, 0, 0);
            // Changing the combo runs HomeProfileChanged.
            homeProfile = UiKit.Combo(); homeProfile.Dock = DockStyle.Fill; homeProfile.SelectedIndexChanged += HomeProfileChanged;
            right.Controls.Add(homeProfile, 0, 1);
            Button addProfile = UiKit.Button("+ Profile", false);
            addProfile.AutoSize = false; addProfile.MinimumSize = new Size(80, 30);
            addProfile.Size = new Size(96, 30); addProfile.Padding = new Padding(6, 3, 6, 3);
            addProfile.Click += delegate { CreateProfile(); };
            Button accounts = UiKit.Button("Accounts", false);
            accounts.AutoSize = false; accounts.MinimumSize = new Size(80, 30);
            accounts.Size = new Size(96, 30); accounts.Padding = new Padding(6, 3, 6, 3);
            accounts.Click += delegate { ShowPage("accounts"); };
            right.Controls.Add(Flow(new Control[] { addProfile, accounts }), 0, 2);
            grid.Controls.Add(right, 2, 0);
            launchCard.Controls.Add(grid); hero.Controls.Add(launchCard);

            // Each BringToFront moves a control to the top of the z-order, so after this sequence
            // heroOrb is topmost, followed by the UI, skin and install cards, heroSkinCard, the
            // chip and launchCard. The text labels stay beneath all of them where they overlap.
            launchCard.BringToFront(); chip.BringToFront();
            heroSkinCard.BringToFront();
            installCardPanel.BringToFront(); skinCardPanel.BringToFront(); uiCardPanel.BringToFront(); heroOrb.BringToFront();
            page.Controls.Add(hero, 0, 0);

            // The bottom row splits 34/33/33 into news, "Jump back in" and library status cards.
            TableLayoutPanel homeGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Palette.Bg, Padding = new Padding(0, 12, 0, 0), Tag = "bg" };
            homeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            homeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            homeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            TableLayoutPanel newsStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Tag = "transparent" };
            newsStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            newsStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            newsStack.Controls.Add(Info("Blood 0.12 alpha.7 keeps the FPS performance engine and /bloodperf diagnostics, and removes the bugged Shield Banner Studio. Exclusive packs, spider cosmetics, the Blood/Normal UI switch and frozen skin-only punch preview remain built in."), 0, 0);
            Button viewNews = UiKit.Button("View changes", true);
            viewNews.AutoSize = false; viewNews.Dock = DockStyle.Fill; viewNews.Margin = new Padding(0);
            // Besides switching to the console page, this puts a short summary of the release into
            // the status text.
            viewNews.Click += delegate { ShowPage("console"); SetStatus("Blood 0.12 alpha.7: FPS performance engine, /bloodperf diagnostics, password exclusive packs, presence sync and automatic dependencies."); };
            newsStack.Controls.Add(viewNews, 0, 1);
            Panel newsPanel = UiKit.Card("What's new · Blood 0.12", newsStack);
            newsPanel.Margin = new Padding(0, 0, 10, 0); homeGrid.Controls.Add(newsPanel, 0, 0);
            // The list stacks top-down without wrapping or scrolling.
            jumpList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, BackColor = Color.Transparent, Tag = "transparent", Padding = new Padding(0, 2, 0, 0) };
            // On resize, every current child is widened to the client width minus 8, but never
            // below 160. For example, a client width of 300 gives 292, while 100 gives 160.
            // Children added later keep their own width until the next resize.
            jumpList.Resize += delegate { foreach (Control c in jumpList.Controls) c.Width = Math.Max(160, jumpList.ClientSize.Width - 8); };
            Panel jumpPanel = UiKit.Card("Jump back in", jumpList); jumpPanel.Margin = new Padding(0, 0, 10, 0);
            homeGrid.Controls.Add(jumpPanel, 1, 0);
            TableLayoutPanel homeStats = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Tag = "transparent" };
            homeStats.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); homeStats.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            // homeHint starts as placeholder text in the library status card.
            homeHint = Info("Library status appears here."); homeStats.Controls.Add(homeHint, 0, 0);
            Button browse = UiKit.Button("Browse mods & packs", true);
            browse.AutoSize = false; browse.Dock = DockStyle.Fill; browse.Margin = new Padding(0);
            browse.Click += delegate { ShowPage("packs"); };
            homeStats.Controls.Add(browse, 0, 1);
            Panel statsPanel = UiKit.Card("Library status", homeStats); statsPanel.Margin = new Padding(0);
            homeGrid.Controls.Add(statsPanel, 2, 0);
            page.Controls.Add(homeGrid, 0, 1);
            return page;
        }

        /// <summary>
        /// Places every hero child from the hero's current width and height. It does nothing until
        /// hero exists, has a positive width and heroSkinCard is built. Worked at 1200×500:
        /// chipWidth 302, intro width 438, launch card at y 338 with width 535, skin card at x 642
        /// with width 228 and height 472, and the status column at x 886 is visible.
        /// </summary>
        private void LayoutHero()
        {
            if (hero == null || hero.Width <= 0 || heroSkinCard == null) return;
            int width = hero.Width, height = hero.Height;
            // The chip narrows from 302 to 252 below a hero width of 900.
            int chipWidth = width < 900 ? 252 : 302;
            // The chip is located by its Name because no field refers to it.
            foreach (Control c in hero.Controls) if (c.Name == "heroChip") c.SetBounds(14, 14, chipWidth, 76);
            if (heroMeta != null) heroMeta.Size = new Size(chipWidth - 28, 36);
            if (heroReady1 != null) heroReady1.Location = new Point(34, 98);
            if (heroReady2 != null) heroReady2.Location = new Point(34, 139);
            // The intro width is half the hero width minus 84, clamped to 300–438. For example, a
            // width of 700 gives 266, which is raised to 300.
            if (heroIntro != null) heroIntro.SetBounds(36, 194, Math.Max(300, Math.Min(438, width / 2 - 84)), 54);
            // The launch card is 146 high and sits 16 px above the bottom edge. The floor of 258
            // keeps it below the intro, which ends at 248. With a height of 350, the card would
            // sit at 188, so the floor moves it to 258.
            int bottomHeight = 146, launchY = Math.Max(258, height - bottomHeight - 16);
            // The launch card is the hero width minus 54, clamped to 450–535. A width of 480 still
            // yields 450, which can extend past the hero's right edge.
            int launchW = Math.Max(450, Math.Min(535, width - 54));
            if (launchCard != null) launchCard.SetBounds(20, launchY, launchW, bottomHeight);

            // At 1030 px and wider the layout switches to the "rich" form with the status column,
            // and the skin card widens from 204 to 228.
            bool richPanels = width >= 1030;
            int skinWidth = richPanels ? 228 : 204;
            // In rich mode the skin card ends 16 px left of the status column (statusX = width -
            // 314); at 1200 this gives 1200 - 314 - 228 - 16 = 642. Otherwise it sits 26 px from
            // the right edge but never left of 492, so at 900 it lands at 670.
            int skinX = richPanels ? width - 314 - skinWidth - 16 : Math.Max(492, width - skinWidth - 26);
            // The skin card spans the hero height minus 28, with a minimum of 250.
            int skinHeight = Math.Max(250, height - 28);
            heroSkinCard.SetBounds(skinX, 14, skinWidth, skinHeight);
            // Inside the card, the name plate takes y 10–48 and the skin view starts at y 54. The
            // skin view's height leaves 108 px for the plate and button, and the button sits 46 px
            // above the card bottom. Each of these has a floor, so small cards can overlap.
            heroNamePlate.SetBounds(12, 10, Math.Max(80, skinWidth - 24), 38);
            heroSkin.SetBounds(9, 54, Math.Max(80, skinWidth - 18), Math.Max(120, skinHeight - 108));
            heroSkinButton.SetBounds(38, Math.Max(180, skinHeight - 46), Math.Max(90, skinWidth - 76), 34);

            // The status cards and orb need both the rich width and a height of at least 350. The
            // cards stack at y 16, 126 and 232, and the orb ends at 408.
            bool showStatusCards = richPanels && height >= 350;
            int statusW = 288, statusX = width - 314, orbSize = 76;
            if (installCardPanel != null) { installCardPanel.Visible = showStatusCards; installCardPanel.SetBounds(statusX, 16, statusW, 102); }
            if (skinCardPanel != null) { skinCardPanel.Visible = showStatusCards; skinCardPanel.SetBounds(statusX, 126, statusW, 98); }
            if (uiCardPanel != null) { uiCardPanel.Visible = showStatusCards; uiCardPanel.SetBounds(statusX, 232, statusW, 90); }
            // The orb is centred in the 288 px column: (288 - 76) / 2 = 106 px in from statusX.
            if (heroOrb != null) { heroOrb.Visible = showStatusCards; heroOrb.SetBounds(statusX + (statusW - orbSize) / 2, 332, orbSize, orbSize); }
            // The inner labels get the card width minus 32 (256 px), which matches their 16 px
            // left offset with an equal right margin.
            if (installValue != null) installValue.Size = new Size(statusW - 32, 24);
            if (installMeta != null) installMeta.Size = new Size(statusW - 32, 36);
            if (skinState != null) skinState.Size = new Size(statusW - 32, 23);
            if (skinMeta != null) skinMeta.Size = new Size(statusW - 32, 38);
            if (uiStateLabel != null) uiStateLabel.Size = new Size(statusW - 32, 23);
        }

        /// <summary>
        /// Builds a 42/58 split with the profile list on the left. The right column stacks the
        /// selected-profile card (fills), the action buttons (82 px) and an explanatory note (48
        /// px).
        /// </summary>
        private Control BuildProfiles()
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Tag = "transparent" };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            // Both a double-click here and the Play button pass SelectedProfile() straight to
            // StartLaunch.
            profileList = StyledList(); profileList.SelectedIndexChanged += ProfileSelected; profileList.DoubleClick += delegate { StartLaunch(SelectedProfile()); };
            grid.Controls.Add(UiKit.Card("Your profiles", SlimList(profileList)), 0, 0);

            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Tag = "transparent", Padding = new Padding(10, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            profileDetails = Info("No profiles yet.");
            right.Controls.Add(UiKit.Card("Selected profile", profileDetails), 0, 0);

            Button create = UiKit.Button("Create", true);
            create.Click += delegate { CreateProfile(); };
            Button play = UiKit.Button("Play", false);
            play.Click += delegate { StartLaunch(SelectedProfile()); };
            Button files = UiKit.Button("Files", false);
            files.Click += delegate { ShowPage("files"); };
            Button open = UiKit.Button("Open", false);
            // Open does nothing when SelectedProfile returns null; otherwise it opens the
            // profile's instance folder from Disk.Instance.
            open.Click += delegate {
                Profile p = SelectedProfile();
                if (p != null) UiKit.OpenFolder(Disk.Instance(p));
            };
            Button remove = UiKit.Button("Remove", false);
            remove.Click += RemoveProfile;
            // The extra true argument on Delete, as on "Delete account", is the only difference
            // from the other secondary buttons.
            Button deleteFiles = UiKit.Button("Delete", false, true);
            deleteFiles.Click += DeleteProfileFiles;
            right.Controls.Add(Flow(new Control[] {
                create, play, files, open, remove, deleteFiles
            }), 0, 1);
            right.Controls.Add(Info("“Remove listing” keeps the instance folder on disk. “Delete files” permanently deletes that profile’s worlds, mods and screenshots."), 0, 2);
            grid.Controls.Add(right, 1, 0);
            return PageShell("Your Profiles", "Blood Fabric, Vanilla and imported Modrinth profiles · releases 1.21.11–26.3", grid);
        }

        /// <summary>
        /// Builds a 38/62 split with the account list on the left. The right side is a two-column
        /// grid: a fixed 190 px skin card beside the account details, then an 86 px action row and
        /// a 54 px caution note.
        /// </summary>
        private Control BuildAccounts()
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Tag = "transparent" };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            accountList = StyledList(); accountList.SelectedIndexChanged += AccountSelected;
            grid.Controls.Add(UiKit.Card("Your accounts", SlimList(accountList)), 0, 0);

            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent, Tag = "transparent", Padding = new Padding(10, 0, 0, 0) };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 86)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            // Unlike the hero's SkinView, this one is docked to fill its card and has Backdrop
            // set.
            accountSkin = new SkinView { Dock = DockStyle.Fill, Backdrop = true };
            right.Controls.Add(UiKit.Card("Local skin", accountSkin), 0, 0);
            accountDetails = Info("No account selected.");
            right.Controls.Add(UiKit.Card("Account details", accountDetails), 1, 0);

            Button addLocal = UiKit.Button("Add local", false); addLocal.Click += AddLocal;
            Button microsoft = UiKit.Button("Microsoft sign-in", true); microsoft.Click += MicrosoftSignIn;
            Button importSkin = UiKit.Button("Import skin", false); importSkin.Click += ImportSkin;
            Button model = UiKit.Button("Skin model", false); model.Click += CycleSkinModel;
            Button removeSkin = UiKit.Button("Remove skin", false); removeSkin.Click += RemoveSkin;
            Button del = UiKit.Button("Delete account", false, true); del.Click += DeleteAccount;
            // The action row and the caution label each span both columns, so they run under the
            // skin and details cards together.
            FlowLayoutPanel actions = Flow(new Control[] { addLocal, microsoft, importSkin, model, removeSkin, del });
            right.Controls.Add(actions, 0, 1); right.SetColumnSpan(actions, 2);
            Label caution = Info("Local/offline names are not authenticated, may be rejected by online-mode servers, and never unlock owner-only Blood cosmetics. Local skins change only what you see in Blood Fabric profiles.");
            right.Controls.Add(caution, 0, 2); right.SetColumnSpan(caution, 2);
            grid.Controls.Add(right, 1, 0);
            return PageShell("Your Accounts", "Official Microsoft accounts and clearly labelled local/offline profiles", grid);
        }
    }
}
