using System.Collections.Generic;

namespace BloodLauncher
{
    // A release's pinned Fabric Loader and Fabric API for Blood profiles.
    public sealed class Pin
    {
        /// <summary>
        /// Api is matched exactly against the Modrinth version_number; Loader is used when a
        /// profile leaves its version empty.
        /// </summary>
        public string Loader = string.Empty, Api = string.Empty, Sha = string.Empty;
    }

    // The verified launch plan, cached as .blood-launch-plan.json in the instance folder.
    public sealed class LaunchPlan
    {
        /// <summary>
        /// Fingerprint must equal GameInstall.Fingerprint for the profile, or the cached plan is
        /// ignored.
        /// </summary>
        public string Fingerprint = string.Empty, Game = string.Empty, Main = string.Empty, Assets = string.Empty;
        public int Java;
        public List<string> Classpath = new List<string>();
        public List<string> Jvm = new List<string>();
        public List<string> Args = new List<string>();
    }
}
