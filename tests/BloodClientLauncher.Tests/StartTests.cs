/*
 * Checks MainForm and the profile store at startup: the seven pages, header search and Ctrl
 * shortcuts, dragging the window by its header title, creating profiles, and refusing a broken
 * launcher.json. Private fields and methods of MainForm are reached by reflection, through Field
 * and GetMethod, so these tests depend on their exact names.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BloodLauncher.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads a private instance field of MainForm by name. A wrong name gives a null FieldInfo,
        /// and GetValue then throws a NullReferenceException.
        /// </summary>
        static object Field(MainForm form, string name) { return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        [Fact]
        public void MainFormBuildsItsSevenPagesOnAFreshHome()
        {
            Home.Fresh();
            // --page settings opens the form on that page.
            using (var form = new MainForm(Program.Options(new[] { "--page", "settings" })))
            {
                var pages = (Dictionary<string, Control>)Field(form, "pages");
                // The expected order is the dictionary's enumeration order, so page order counts.
                Assert.Equal(new[] { "play", "profiles", "accounts", "packs", "files", "console", "settings" }, pages.Keys);
                Assert.Equal("settings", Field(form, "currentPage"));
            }
        }

        [Fact]
        public void HeaderSearchAndShortcutsFindProfilesThenPages()
        {
            Home.Fresh();
            // Of the three profiles, only Beta's game version contains '1.21'.
            Disk.NewProfile("Alpha", "26.2", "fabric"); var beta = Disk.NewProfile("Beta", "1.21.11", "vanilla"); Disk.NewProfile("Gamma", "26.3", "fabric");
            using (var form = new MainForm(new ProgramOptions()))
            {
                var search = (TextBox)Field(form, "headerSearch");
                var submit = typeof(MainForm).GetMethod("HeaderSearchSubmitted", BindingFlags.NonPublic | BindingFlags.Instance);
                // Search tries profiles first: '1.21' selects Beta and opens the profiles page.
                // 'console' matches no profile, so it opens that page instead.
                search.Text = "1.21"; submit.Invoke(form, null);
                Assert.Equal(beta.Id, Disk.State.ProfileId); Assert.Equal("profiles", Field(form, "currentPage"));
                search.Text = "console"; submit.Invoke(form, null);
                Assert.Equal("console", Field(form, "currentPage"));
                // Ctrl+3 goes to the third page, accounts, and ProcessCmdKey returns true because
                // it handled the key.
                var message = new Message(); object[] args = { message, Keys.Control | Keys.D3 };
                Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
                Assert.Equal("accounts", Field(form, "currentPage"));
            }
        }

        [Fact]
        public void DraggingTheHeaderTitleMovesTheWindowWithThePointer()
        {
            Home.Fresh();
            using (var form = new MainForm(new ProgramOptions()))
            {
                // The form is shown and its events are pumped so it has a real location before the
                // drag.
                form.Show(); Application.DoEvents();
                // The title is the header child whose text is 'blood', found next to
                // headerCapsule.
                Control header = ((Control)Field(form, "headerCapsule")).Parent, title = header.Controls.Cast<Control>().First(c => c.Text == "blood");
                Point start = form.Location;
                // The protected mouse handlers are invoked directly: press at (5,5), move to
                // (45,25), release. The pointer moves by (40,20), and the form must move by the
                // same amount.
                foreach (var step in new[] { "OnMouseDown:5:5", "OnMouseMove:45:25", "OnMouseUp:45:25" }.Select(s => s.Split(':')))
                    typeof(Control).GetMethod(step[0], BindingFlags.NonPublic | BindingFlags.Instance).Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, int.Parse(step[1]), int.Parse(step[2]), 0) });
                Assert.Equal(new Point(start.X + 40, start.Y + 20), form.Location);
            }
        }

        [Fact]
        public void NewProfileIsSelectedSavedAndKeepsBloodToPinnedReleases()
        {
            string root = Home.Fresh();
            // The name is trimmed, the profile becomes the selected one, its instance folder
            // exists, and launcher.json is saved.
            var p = Disk.NewProfile("  Blood 26.2  ", "26.2", "fabric");
            Assert.True(p.Blood); Assert.Equal("Blood 26.2", p.Name); Assert.Equal(p.Id, Disk.State.ProfileId);
            Assert.True(Directory.Exists(Disk.Instance(p)));
            Assert.Contains(p.Id, File.ReadAllText(Path.Combine(root, "launcher.json")));
            // 26.1 Fabric and 1.20.1 vanilla are refused, while 26.1 vanilla is accepted with
            // Blood off.
            Assert.Throws<IOException>(() => Disk.NewProfile("x", "26.1", "fabric"));
            Assert.Throws<IOException>(() => Disk.NewProfile("x", "1.20.1", "vanilla"));
            Assert.False(Disk.NewProfile("x", "26.1", "vanilla").Blood);
        }

        [Fact]
        public void LoadRefusesABrokenLauncherJsonAndLeavesItUnchanged()
        {
            string root = Home.Fresh(), file = Path.Combine(root, "launcher.json");
            // A truncated launcher.json that cannot be parsed.
            File.WriteAllText(file, "{\"Schema\":1,\"Settings\":");
            // Load throws instead of replacing the broken file. The message says NOT overwritten,
            // and the file keeps its exact contents.
            var error = Assert.Throws<IOException>(() => Disk.Load());
            Assert.Contains("NOT overwritten", error.Message);
            Assert.Equal("{\"Schema\":1,\"Settings\":", File.ReadAllText(file));
        }
    }
}
