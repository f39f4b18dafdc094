using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BloodLauncher.Tests
{
    // Accounts: Microsoft sign-in through the sign-in stand-in (stubs/), sessions for Play, local accounts.
    public class AuthTests
    {
        static async Task<Account> SignIn()
        {
            // The helper adds the account only when the list lacks it. A repeated sign-in must not
            // leave two entries.
            AuthResult result = await Auth.SignInAsync(Disk.State.Accounts, _ => { }, CancellationToken.None);
            if (!Disk.State.Accounts.Contains(result.Account)) Disk.State.Accounts.Add(result.Account);
            // Saving here puts the active account into launcher.json, which the redaction check
            // below reads.
            Disk.State.AccountId = result.Account.Id; Disk.Save();
            return result.Account;
        }

        [Fact]
        public async Task SignInSavesAMicrosoftAccountOnceWithItsCredentialOutsideLauncherJson()
        {
            string root = Home.Fresh(); Disk.State.Settings.MicrosoftClientId = Guid.NewGuid().ToString();
            Account account = await SignIn();
            Assert.Equal("microsoft", account.Kind);
            Assert.Matches("^[a-f0-9]{32}$", account.Uuid);
            Assert.NotEmpty(account.Name);
            Assert.True(File.Exists(Path.Combine(root, "accounts", account.Id + ".bin")));
            // Every token the sign-in saw is registered with Log.Secret, so redacting launcher.json must change nothing.
            string json = File.ReadAllText(Path.Combine(root, "launcher.json"));
            Assert.Equal(json, Log.Redact(json));
            // A second sign-in must return the same Account instance, not a copy. Single confirms
            // no duplicate was stored.
            Assert.Same(account, await SignIn());
            Assert.Single(Disk.State.Accounts);
        }

        [Fact]
        public async Task SignInStopsWithoutAClientIdAndSavesNothingWhenCanceled()
        {
            string root = Home.Fresh();
            // A fresh home has no client ID, so sign-in must fail with a message naming the
            // Settings field.
            var missing = await Assert.ThrowsAsync<IOException>(() => Auth.SignInAsync(Disk.State.Accounts, _ => { }, CancellationToken.None));
            Assert.Contains("client) ID in Settings", missing.Message);
            Disk.State.Settings.MicrosoftClientId = Guid.NewGuid().ToString();
            using (var cts = new CancellationTokenSource())
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Auth.SignInAsync(Disk.State.Accounts, _ => cts.Cancel(), cts.Token));
            Assert.Empty(Disk.State.Accounts);
            Assert.False(Directory.Exists(Path.Combine(root, "accounts")));
        }

        [Fact]
        public async Task ForGivesLocalAndMicrosoftSessionsUntilTheCredentialIsRemoved()
        {
            Home.Fresh(); Disk.State.Settings.MicrosoftClientId = Guid.NewGuid().ToString();
            Session local = await Auth.For(Disk.AddLocal("Steve"), CancellationToken.None);
            Assert.False(local.Official);
            // The local session uses the same UUID Disk.OfflineUuid gives for "Steve" and is not
            // marked official.
            Assert.Equal("5627dd98e6be3c21b8a8e92344183641", local.Uuid);
            Account account = await SignIn();
            Session official = await Auth.For(account, CancellationToken.None);
            Assert.True(official.Official);
            Assert.Equal(account.Uuid, official.Uuid);
            Assert.NotEmpty(official.Token);
            Assert.NotEmpty(official.Xuid);
            // A second request for the same account must still yield a token.
            Assert.NotEmpty((await Auth.For(account, CancellationToken.None)).Token);
            Auth.Remove(account);
            // Once the credential is removed, a session can no longer be made and the message asks
            // to sign in again.
            Assert.Contains("Sign in again", (await Assert.ThrowsAsync<IOException>(() => Auth.For(account, CancellationToken.None))).Message);
        }

        [Fact]
        public void SignInThatFailsWhileAGameRunsKeepsStopGame()
        {
            Home.Fresh(); Disk.State.Settings.HideLauncher = false;
            Profile p = Disk.NewProfile("Blood 26.2", "26.2", "fabric");
            using (var form = new MainForm(Program.Options(new[] { "--page", "accounts" })))
            using (var dismiss = new System.Windows.Forms.Timer { Interval = 100 })
            using (var game = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // Every 100 ms the timer closes each form other than the main one, so a dialog
                // opened by the sign-in cannot block the test.
                dismiss.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close(); };
                form.Show(); dismiss.Start();
                // Private members are reached by name through reflection, so renaming them in
                // MainForm breaks this test at run time.
                typeof(MainForm).GetMethod("AttachProcess", flags).Invoke(form, new object[] { game, p });
                // No client ID: the sign-in stops with its message (closed by the timer) and ends its job.
                typeof(MainForm).GetMethod("MicrosoftSignIn", flags).Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.Null(typeof(MainForm).GetField("jobCts", flags).GetValue(form));
                // The job is cleared but the game is still attached, so the cancel button must
                // stay visible as Stop game.
                Assert.True(((Control)typeof(MainForm).GetField("cancelButton", flags).GetValue(form)).Visible);
                Assert.Equal("settings", typeof(MainForm).GetField("currentPage", flags).GetValue(form));
                // Disposing a Process does not end it, so the game is killed explicitly.
                game.Kill();
            }
        }

        [Fact]
        public void AddLocalRefusesNamesOutsideTheRuleAndGivesTheOfflineUuid()
        {
            Home.Fresh();
            // The names are too short, 17 characters, with a space, with a dash, and empty. The
            // message must contain "3–16" with an en dash.
            foreach (string name in new[] { "ab", "SeventeenLetters1", "two words", "dash-name", "" })
                Assert.Contains("3–16", Assert.Throws<IOException>(() => Disk.AddLocal(name)).Message);
            Account a = Disk.AddLocal("Alex_16");
            Assert.Equal(Disk.OfflineUuid("Alex_16"), a.Uuid);
            // The offline UUID depends on letter case.
            Assert.NotEqual(Disk.OfflineUuid("alex_16"), a.Uuid);
            Assert.Equal(a.Id, Disk.State.AccountId);
        }
    }
}
