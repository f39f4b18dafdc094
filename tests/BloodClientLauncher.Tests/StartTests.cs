using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BloodLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormBuildsItsSevenPagesOnAFreshHome()
        {
            Home.Fresh();
            using (var form = new MainForm(Program.Options(new[] { "--page", "settings" })))
            {
                var pages = (Dictionary<string, Control>)typeof(MainForm).GetField("pages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal(new[] { "play", "profiles", "accounts", "packs", "files", "console", "settings" }, pages.Keys);
                Assert.Equal("settings", (string)typeof(MainForm).GetField("currentPage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
            }
        }

        [Fact]
        public void LoadRefusesABrokenLauncherJsonAndLeavesItUnchanged()
        {
            string root = Home.Fresh(), file = Path.Combine(root, "launcher.json");
            File.WriteAllText(file, "{\"Schema\":1,\"Settings\":");
            var error = Assert.Throws<IOException>(() => Disk.Load());
            Assert.Contains("NOT overwritten", error.Message);
            Assert.Equal("{\"Schema\":1,\"Settings\":", File.ReadAllText(file));
        }
    }
}
