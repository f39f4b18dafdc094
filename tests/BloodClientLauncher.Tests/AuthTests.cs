using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BloodLauncher.Tests
{
    // Accounts: Microsoft sign-in through the sign-in stand-in (stubs/), sessions for Play, local accounts.
    public class AuthTests
    {
        static async Task<Account> SignIn()
        {
            AuthResult result = await Auth.SignInAsync(Disk.State.Accounts, _ => { }, CancellationToken.None);
            if (!Disk.State.Accounts.Contains(result.Account)) Disk.State.Accounts.Add(result.Account);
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
            Assert.Same(account, await SignIn());
            Assert.Single(Disk.State.Accounts);
        }

        [Fact]
        public async Task SignInStopsWithoutAClientIdAndSavesNothingWhenCanceled()
        {
            string root = Home.Fresh();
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
            Assert.Equal("5627dd98e6be3c21b8a8e92344183641", local.Uuid);
            Account account = await SignIn();
            Session official = await Auth.For(account, CancellationToken.None);
            Assert.True(official.Official);
            Assert.Equal(account.Uuid, official.Uuid);
            Assert.NotEmpty(official.Token);
            Assert.NotEmpty(official.Xuid);
            Assert.NotEmpty((await Auth.For(account, CancellationToken.None)).Token);
            Auth.Remove(account);
            Assert.Contains("Sign in again", (await Assert.ThrowsAsync<IOException>(() => Auth.For(account, CancellationToken.None))).Message);
        }

        [Fact]
        public void AddLocalRefusesNamesOutsideTheRuleAndGivesTheOfflineUuid()
        {
            Home.Fresh();
            foreach (string name in new[] { "ab", "SeventeenLetters1", "two words", "dash-name", "" })
                Assert.Contains("3–16", Assert.Throws<IOException>(() => Disk.AddLocal(name)).Message);
            Account a = Disk.AddLocal("Alex_16");
            Assert.Equal(Disk.OfflineUuid("Alex_16"), a.Uuid);
            Assert.NotEqual(Disk.OfflineUuid("alex_16"), a.Uuid);
            Assert.Equal(a.Id, Disk.State.AccountId);
        }
    }
}
