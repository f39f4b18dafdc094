using System;
using System.Threading;
using System.Threading.Tasks;

namespace BloodLauncher
{
    public static partial class GameInstall
    {
        public static Task TestJava(string path, int major, CancellationToken ct) { throw new NotImplementedException(); }

        static Task<object> InstallerLoader(Profile p, string javaPath, Action<string> progress, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
