using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace BloodLauncher
{
    /// <summary>
    /// Version strings for the launcher. DisplayVersion repeats Version as a separate literal
    /// rather than deriving from it, so a version bump must edit both.
    /// </summary>
    public static class AppInfo
    {
        public const string Version = "0.3.0-beta.3";
        public const string BloodVersion = "0.12.0-alpha.7";
        public const string DisplayVersion = "v0.3.0-beta.3";
    }

    /// <summary>
    /// Weight choices passed to Res.UiFont. The explicit numbers fix each member's integer value,
    /// so reordering the members does not renumber them.
    /// </summary>
    public enum FontWeight
    {
        Regular = 0,
        Medium = 1,
        SemiBold = 2,
        ExtraBold = 3,
    }

    /// <summary>
    /// Themed replacement for MessageBox.Show with the same parameter shape, so callers can switch
    /// between the two by changing only the class name.
    /// </summary>
    public static class BloodMsg
    {
        /// <summary>
        /// Builds a fresh dialog for each call and disposes it after it closes. The result is the
        /// DialogResult of whichever button closed it. With a null owner the dialog is shown
        /// without a parent window.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string title = "Blood Client Launcher",
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            using (BloodMessageDialog dialog = new BloodMessageDialog(text, title, buttons, icon))
            {
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Its height comes from the measured text before any control exists, so the base size is
        /// fixed for the dialog's lifetime.
        /// </summary>
        private sealed class BloodMessageDialog : BloodDialog
        {
            public BloodMessageDialog(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
                : base(title, new Size(470, EstimateBodyHeight(text)))
            {
                // MessageBoxIcon.Error shares its value with Hand, Warning with Exclamation, and
                // Information with Asterisk. So Error gives "×", Warning gives "!", and
                // Information or None fall through to "i".
                string mark = icon == MessageBoxIcon.Hand ? "×" : icon == MessageBoxIcon.Exclamation ? "!"
                    : icon == MessageBoxIcon.Question ? "?" : "i";
                Color markColor = icon == MessageBoxIcon.Hand ? Palette.Accent : icon == MessageBoxIcon.Exclamation ? Palette.Warning
                    : icon == MessageBoxIcon.Question ? Palette.AccentSoft : Palette.Success;
                RoundedPanel badge = new RoundedPanel { Kind = "panel2", Radius = 17, Tag = "panel2", Location = new Point(20, 20), Size = new Size(46, 46) };
                Label badgeLabel = UiKit.DisplayLabel(mark, 18, true, false);
                badgeLabel.ForeColor = markColor;
                badgeLabel.AutoSize = false;
                badgeLabel.Dock = DockStyle.Fill;
                badgeLabel.TextAlign = ContentAlignment.MiddleCenter;
                badge.Controls.Add(badgeLabel);
                Body.Controls.Add(badge);

                Label message = UiKit.Label(text ?? string.Empty, 9.2f, false, true);
                message.Location = new Point(82, 22);
                message.AutoSize = false;
                // The message fills the space between the badge column and the button row. The
                // Math.Max floors keep it usable if the body is small, at no less than 120 by 44.
                message.Size = new Size(Math.Max(120, BodyWidth - 104), Math.Max(44, BodyHeight - 104));
                message.TextAlign = ContentAlignment.TopLeft;
                Body.Controls.Add(message);

                // Buttons sit 58 px above the body's bottom edge, but never higher than y 74, so
                // they stay below the badge.
                int y = Math.Max(74, BodyHeight - 58);
                // x is the right edge for the next button. AddButton moves it left, so buttons are
                // added right to left and the first one added ends up rightmost.
                int x = BodyWidth - 20;
                Button accept = null; Button cancel = null;
                if (buttons == MessageBoxButtons.YesNo)
                {
                    // Example with YesNo: "No" lands at BodyWidth-124 and "Yes" at BodyWidth-238,
                    // which puts the primary button to the left of the dismissive one.
                    cancel = AddButton("No", DialogResult.No, false, ref x, y);
                    accept = AddButton("Yes", DialogResult.Yes, true, ref x, y);
                }
                else if (buttons == MessageBoxButtons.OKCancel)
                {
                    cancel = AddButton("Cancel", DialogResult.Cancel, false, ref x, y);
                    accept = AddButton("OK", DialogResult.OK, true, ref x, y);
                }
                else if (buttons == MessageBoxButtons.RetryCancel)
                {
                    cancel = AddButton("Cancel", DialogResult.Cancel, false, ref x, y);
                    accept = AddButton("Retry", DialogResult.Retry, true, ref x, y);
                }
                else if (buttons == MessageBoxButtons.YesNoCancel)
                {
                    cancel = AddButton("Cancel", DialogResult.Cancel, false, ref x, y);
                    // The middle "No" button is not stored: Enter maps to Yes and Esc maps to
                    // Cancel.
                    AddButton("No", DialogResult.No, false, ref x, y);
                    accept = AddButton("Yes", DialogResult.Yes, true, ref x, y);
                }
                else
                {
                    accept = AddButton("OK", DialogResult.OK, true, ref x, y);
                    // With a single OK button, Esc also returns OK.
                    cancel = accept;
                }
                AcceptButton = accept;
                CancelButton = cancel;
                // Focus is set on Shown, not in the constructor, because a control cannot take
                // focus until the form is visible.
                Shown += delegate { if (accept != null) accept.Focus(); };
            }

            /// <summary>
            /// Places one fixed-size 104×38 button with its right edge at x, then moves x left by
            /// the width plus a 10 px gap. x is passed by ref because the caller threads it through
            /// each AddButton call.
            /// </summary>
            private Button AddButton(string text, DialogResult result, bool primary, ref int x, int y)
            {
                Button button = UiKit.Button(text, primary, false);
                button.DialogResult = result;
                button.AutoSize = false;
                button.Size = new Size(104, 38);
                x -= button.Width;
                button.Location = new Point(x, y);
                x -= 10;
                Body.Controls.Add(button);
                return button;
            }

            /// <summary>
            /// Estimates the dialog height from the message text. Example: text measuring 80 px
            /// gives 80+118 = 198. Very short text is raised to 168, and 300 px of text gives 418,
            /// which is capped at 360.
            /// </summary>
            private static int EstimateBodyHeight(string text)
            {
                int measured = 52;
                // If the font cannot be created or the text cannot be measured, the default of 52
                // is kept, which gives a height of 170.
                try
                {
                    using (Font font = Res.UiFont(9.2f, FontWeight.Regular))
                    {
                        measured = TextRenderer.MeasureText(text ?? string.Empty, font,
                            new Size(366, 900), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
                    }
                }
                catch { }
                return Math.Max(168, Math.Min(360, measured + 118));
            }
        }
    }

    /// <summary>
    /// Single-line text prompt with OK and Cancel buttons. Enter and Esc map to those buttons.
    /// </summary>
    public sealed class InputDialog : BloodDialog
    {
        private TextBox box;

        public InputDialog(string title, string prompt, string initial = "") : base(title, new Size(430, 170))
        {
            Label label = UiKit.Label(prompt, 9f, false, true);
            label.Location = new Point(18, 18);
            label.AutoSize = false;
            label.Size = new Size(394, 42);
            Body.Controls.Add(label);

            box = UiKit.TextBox(initial);
            box.Location = new Point(18, 66);
            box.Size = new Size(394, 28);
            Body.Controls.Add(box);

            Button ok = UiKit.Button("OK", true, false);
            ok.AutoSize = false;
            ok.Size = new Size(104, 38);
            ok.Location = new Point(194, 116);
            ok.DialogResult = DialogResult.OK;
            Body.Controls.Add(ok);

            Button cancel = UiKit.Button("Cancel", false, false);
            cancel.AutoSize = false;
            cancel.Size = new Size(104, 38);
            cancel.Location = new Point(308, 116);
            cancel.DialogResult = DialogResult.Cancel;
            Body.Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
            // The text box is focused with its text selected, so typing replaces the initial
            // value.
            Shown += delegate { box.Focus(); box.SelectAll(); };
        }

        /// <summary>
        /// Trimmed, so input that is only whitespace reads back as an empty string.
        /// </summary>
        public string Value { get { return box.Text.Trim(); } }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed, and the trimmed text when OK is
        /// pressed. This lets callers tell a cancel apart from an empty entry.
        /// </summary>
        public static string Show(IWin32Window owner, string title, string prompt, string initial = "")
        {
            using (InputDialog dialog = new InputDialog(title, prompt, initial))
            {
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Value : null;
            }
        }
    }

    /// <summary>
    /// Collects a new profile's name, release and loader. UpdateNote keeps the loader choice and
    /// the suggested name in step with the selected release.
    /// </summary>
    public sealed class ProfileDialog : BloodDialog
    {
        private TextBox name;
        private ComboBox game;
        private ComboBox loader;
        private Label note;

        public ProfileDialog() : base("Create profile", new Size(470, 310))
        {
            AddLabel("Profile name", 18, 18);
            name = UiKit.TextBox("Blood 26.2");
            name.Location = new Point(18, 43);
            name.Size = new Size(434, 28);
            Body.Controls.Add(name);

            AddLabel("Minecraft release", 18, 86);
            game = UiKit.Combo(new string[] { "26.3", "26.2", "26.1.2", "26.1.1", "26.1", "1.21.11" });
            game.Location = new Point(18, 111);
            game.Size = new Size(210, 28);
            game.SelectedItem = "26.2";
            Body.Controls.Add(game);

            AddLabel("Loader", 248, 86);
            loader = UiKit.Combo(new string[] { "Blood + Fabric", "Vanilla" });
            loader.Location = new Point(248, 111);
            loader.Size = new Size(204, 28);
            Body.Controls.Add(loader);

            note = UiKit.Label(string.Empty, 8.5f, false, true);
            note.Location = new Point(18, 154);
            note.AutoSize = false;
            note.Size = new Size(434, 72);
            Body.Controls.Add(note);

            Button create = UiKit.Button("Create", true, false);
            create.AutoSize = false;
            create.Size = new Size(104, 38);
            create.Location = new Point(234, 250);
            create.DialogResult = DialogResult.OK;
            Body.Controls.Add(create);

            Button cancel = UiKit.Button("Cancel", false, false);
            cancel.AutoSize = false;
            cancel.Size = new Size(104, 38);
            cancel.Location = new Point(348, 250);
            cancel.DialogResult = DialogResult.Cancel;
            Body.Controls.Add(cancel);
            AcceptButton = create; CancelButton = cancel;

            game.SelectedIndexChanged += delegate { UpdateNote(); };
            loader.SelectedIndexChanged += delegate { UpdateNote(); };
            // Called once so the note and name match the initial selections before the dialog is
            // shown.
            UpdateNote();
        }

        public string ProfileName { get { return name.Text; } }
        /// <summary>
        /// Convert.ToString returns an empty string when nothing is selected.
        /// </summary>
        public string Game { get { return Convert.ToString(game.SelectedItem); } }
        /// <summary>
        /// Only index 0 means "fabric". Any other index, including -1 for no selection, reports
        /// "vanilla".
        /// </summary>
        public string Loader { get { return loader.SelectedIndex == 0 ? "fabric" : "vanilla"; } }

        private void AddLabel(string text, int x, int y)
        {
            Label label = UiKit.Label(text, 8.5f, true, true);
            label.Location = new Point(x, y);
            Body.Controls.Add(label);
        }

        /// <summary>
        /// Setting loader.SelectedIndex below raises SelectedIndexChanged, which re-enters this
        /// method. With an unpinned release, the nested call writes the Vanilla note and renames
        /// the profile. The outer call then overwrites the note with the fallback explanation and
        /// returns, so the final note is the "created as Vanilla" text.
        /// </summary>
        private void UpdateNote()
        {
            string selected = Game;
            // A release counts as compatible with the first loader only if GameInstall.Pins has an
            // entry for its exact string.
            bool compatible = GameInstall.Pins.ContainsKey(selected);
            if (loader.SelectedIndex == 0 && !compatible)
            {
                loader.SelectedIndex = 1;
                note.Text = "Blood jars are bundled for 1.21.11, 26.2 and 26.3. This release will be created as Vanilla.";
                return;
            }
            note.Text = loader.SelectedIndex == 0
                ? "The matching Blood 0.12 jar and pinned Fabric API install on first Play. For 26.2, Fabric Loader is fixed to 0.19.3."
                : "A clean official game profile. Modpacks can add Fabric, Quilt, Forge or NeoForge through their own metadata.";
            // The name is rewritten only while it still begins with "Blood ". Once it becomes
            // "Minecraft …" or is typed over, later selection changes leave it alone. Example:
            // choosing "26.1" with the first loader switches the loader and renames "Blood 26.2"
            // to "Minecraft 26.1".
            if (name.Text.StartsWith("Blood "))
                name.Text = (loader.SelectedIndex == 0 ? "Blood " : "Minecraft ") + selected;
        }
    }

    /// <summary>
    /// Shows a one-time sign-in code with buttons to copy it and to open the sign-in page in the
    /// browser. The code and URL are stored in fields so the click handlers can read them.
    /// </summary>
    public sealed class DeviceCodeDialog : BloodDialog
    {
        private string uri;
        private string code;

        public DeviceCodeDialog(string code, string uri) : base("Microsoft sign-in", new Size(480, 245))
        {
            this.code = code;
            this.uri = uri;
            // TopMost keeps the dialog above other windows, including the browser the user opens
            // to enter the code.
            TopMost = true;

            Label intro = UiKit.Label("Open the official Microsoft page, sign in with the account that owns Minecraft: Java Edition, and enter this one-time code:", 9f, false, true);
            intro.Location = new Point(20, 18);
            intro.AutoSize = false;
            intro.Size = new Size(440, 54);
            Body.Controls.Add(intro);

            Label codeLabel = UiKit.DisplayLabel(code, 24, true, false);
            codeLabel.Location = new Point(20, 76);
            codeLabel.AutoSize = false;
            codeLabel.Size = new Size(440, 42);
            codeLabel.TextAlign = ContentAlignment.MiddleCenter;
            Body.Controls.Add(codeLabel);

            Button copy = UiKit.Button("Copy code", false, false);
            copy.AutoSize = false; copy.Size = new Size(118, 38); copy.Location = new Point(20, 142);
            copy.Click += delegate { Clipboard.SetText(this.code); };
            Body.Controls.Add(copy);

            Button open = UiKit.Button("Open Microsoft", true, false);
            open.AutoSize = false; open.Size = new Size(152, 38); open.Location = new Point(150, 142);
            open.Click += delegate
            {
                // A failure to open the URL is reported in an error box owned by this dialog
                // instead of escaping the click handler.
                try { UiKit.OpenUrl(this.uri); }
                catch (Exception error) { BloodMsg.Show(this, error.Message, "Microsoft sign-in", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            Body.Controls.Add(open);

            Button close = UiKit.Button("Close", false, false);
            close.AutoSize = false; close.Size = new Size(104, 38); close.Location = new Point(356, 196);
            // This button has no DialogResult. Close() on a modal form leaves ShowDialog returning
            // Cancel.
            close.Click += delegate { Close(); };
            Body.Controls.Add(close);

            Label safety = UiKit.Label("Never enter this code for someone else. Blood Launcher never asks for your password.", 8f, false, true);
            safety.Location = new Point(20, 192);
            safety.AutoSize = false;
            safety.Size = new Size(322, 36);
            Body.Controls.Add(safety);
        }
    }
}
