/*
 * Launches the app: loads disk state, shows any load error and exits with 1, otherwise runs the
 * main form with parsed command-line options and returns 0.
 */
using System;
using System.Windows.Forms;

namespace BloodLauncher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try { Disk.Load(); }
            catch (Exception e) { BloodMsg.Show(null, e.Message, "Blood Client Launcher", MessageBoxButtons.OK, MessageBoxIcon.Hand); return 1; }
            Application.Run(new MainForm(Options(args)));
            return 0;
        }

        public static ProgramOptions Options(string[] args)
        {
            var options = new ProgramOptions();
            // Stopping at i + 1 < Length keeps args[++i] in range, so a final flag with no value
            // after it is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--page") options.Page = args[++i].ToLowerInvariant();
                else if (args[i] == "--screenshot") options.Screenshot = System.IO.Path.GetFullPath(args[++i]);
                else if (args[i] == "--fixture") options.Fixture = args[++i];
            }
            return options;
        }
    }
}
