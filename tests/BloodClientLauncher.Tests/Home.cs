using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BloodLauncher.Tests
{
    // A fresh launcher home (Disk.Root and the game data folder) for each test.
    static class Home
    {
        public static string Fresh()
        {
            // Each test gets a fresh temp folder, and nothing here deletes it.
            string root = Path.Combine(Path.GetTempPath(), "blood-test-" + Guid.NewGuid().ToString("N"));
            // Disk.Root and Disk.State are static, which is why test parallelization is disabled
            // for the assembly.
            Disk.Root = root; Disk.Load();
            Disk.State.Settings.DataRoot = Path.Combine(root, "data"); Disk.Save();
            return root;
        }
    }
}
