using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed class AuthResult
    {
        public Account Account;
    }

    // Sessions for Play, and Microsoft's device-code sign-in for official accounts.
    public static class Auth
    {
        public static Task<Session> For(Account account, CancellationToken ct)
        {
            if (account == null) throw new IOException("Add and select an account in Accounts first.");
            if (account.Kind == "local") return Task.FromResult(new Session { Name = account.Name, Uuid = account.Uuid, Token = "0", Official = false });
            throw new NotImplementedException();
        }

        public static void Remove(Account account) { throw new NotImplementedException(); }

        public static Task<AuthResult> SignInAsync(List<Account> accounts, Action<string> progress, CancellationToken ct) { throw new NotImplementedException(); }

        public static Task SyncProfileAsync(Account account, bool apply, Action<string> log) { throw new NotImplementedException(); }
    }

    public sealed class SyncPrompt : BloodDialog
    {
        public enum Sync { Apply, Report, Cancel }
        public Sync Choice = Sync.Cancel;
        SyncPrompt() : base("Minecraft profile", new System.Drawing.Size(430, 170)) { }
        public static SyncPrompt Show(IWin32Window owner) { throw new NotImplementedException(); }
    }
}
