/*
 * Each test starts its own ID server process on a free loopback port and points the account
 * library at it through the IDServiceAddress registry value. The tests then drive sign-in, token
 * refresh, sign-out and the pin-code pairing monitors through the library's asynchronous events,
 * waiting on blocking collections with 30-second timeouts. The server keeps its state only in
 * memory, so tickets and posted data disappear when Dispose kills the process. The last two tests
 * do not use the server: they check the credential store's lookup per user and that a protected
 * key which has been changed reads back empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using CommonModel.Models;
using DataMigration.Utilities.Helper;
using EvvoVik.EvritraAccountUKI;
using EvvoVik.EvritraID;
using EvvoVik.Utils;
using EvvoVik.View.Container;
using Microsoft.Win32;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The account library (018) against the ID service stand-in on this machine (stubs/IDServer,
    /// accounts from its accounts.txt): sign-in, token use, and the pairing store the old PC posts
    /// to and the new PC reads.
    /// </summary>
    public class AccountTests : IDisposable
    {
        private const string Account = "user@example.com";
        private const string Password = "Secret-123";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process server;

        public AccountTests()
        {
            // Binding to port 0 makes the system pick a free port. Stopping the listener releases
            // that port so the server can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string address = "http://127.0.0.1:" + port + "/";
            // RedirectStandardOutput requires UseShellExecute to be false. The address ends in a
            // slash because HttpListener prefixes must.
            server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "IDServer.exe") + " " + Path.Combine(Bin, "accounts.txt") + " " + address) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server has started its listener, so the first request does not
            // reach a port nobody is listening on.
            Assert.Equal("LISTENING", server.StandardOutput.ReadLine());
            Registry.CurrentUser.CreateSubKey(@"Software\Evritra\MigrationAssistant").SetValue("IDServiceAddress", address);
            // Both monitors poll every 200 ms instead of their normal interval, so the pairing
            // test finishes well inside its 30-second waits.
            UkiMonitorOnOldPC.PollInterval = UKIMonitorOnNewPC.PollInterval = TimeSpan.FromMilliseconds(200);
        }

        public void Dispose()
        {
            // Killing the server drops its in-memory tickets and app data, so no test sees a
            // sign-in left over from another test.
            server.Kill();
        }

        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        private static LoginResult SignIn(string name, string password)
        {
            // The handler is attached before LoginAsync, so a login that finishes quickly is still
            // caught. The manager is a shared singleton, so the finally block detaches the handler
            // to stop handlers piling up across tests.
            var finished = new BlockingCollection<LoginResult>();
            Action<LoginResult> handler = finished.Add;
            EvritraIdMgr.GetInstance().LoginFinished += handler;
            try
            {
                EvritraIdMgr.GetInstance().LoginAsync(Secure(name), Secure(password));
                LoginResult result;
                // A login that never finishes fails the test after 30 s instead of hanging it.
                Assert.True(finished.TryTake(out result, 30000));
                return result;
            }
            finally
            {
                EvritraIdMgr.GetInstance().LoginFinished -= handler;
            }
        }

        private static string Plain(SecureString secure)
        {
            // NetworkCredential is used only to turn the SecureString back into a plain string.
            return new NetworkCredential("", secure).Password;
        }

        [Fact]
        public void SignInIsAcceptedOnlyForAListedAccountWithItsPassword()
        {
            // The server answers USS-0101 for a wrong password and USS-0103 for an unknown
            // account. The library reports both as NoAccount and gives no token.
            LoginResult wrong = SignIn(Account, "wrong");
            Assert.Equal(EErrorType.E_ErrorType_NoAccount, wrong.Errortype);
            Assert.Null(wrong.SecureToken);

            LoginResult unknown = SignIn("nobody@example.com", Password);
            Assert.Equal(EErrorType.E_ErrorType_NoAccount, unknown.Errortype);
            Assert.Null(unknown.SecureToken);

            Assert.Equal(EErrorType.E_ErrorType_NoError, SignIn("user+tag@example.com", Password).Errortype);

            LoginResult signedIn = SignIn(Account, Password);
            Assert.Equal(EErrorType.E_ErrorType_NoError, signedIn.Errortype);
            Assert.False(string.IsNullOrEmpty(Plain(signedIn.SecureToken)));
            Assert.False(string.IsNullOrEmpty(Plain(signedIn.SecureUkiData)));
            Assert.Equal(Account, CacheMgr.GetInstance().GetUserName());
        }

        [Fact]
        public void OnlyATokenTheServiceGaveOpensTheAccountDataAndTheSignInRefreshesIt()
        {
            // The server holds no ticket "forged", so it answers 401 and the library gives null
            // data.
            Assert.Null(UKIHelper.GetUKI(LoginType.EvritraID, "forged").GetUKIData());
            // No SSO library is in bin/: its account data is missing, not a crash.
            IUKI sso = UKIHelper.GetUKI(LoginType.EvritraSSO, "token");
            Assert.Null(sso.GetUKIData());
            Assert.False(sso.SetPinCode(new PinCode { Code = "0472" }));
            // GetAuthUST asks for a service ticket with a ticket the server never issued. The
            // server's USS-0120 answer becomes InvalidTGT.
            Assert.Equal(EErrorType.E_ErrorType_InvalidTGT,
                EvritraIdMgr.GetInstance().GetEErrorTypeFromDictionary(EvritraIdMgr.GetInstance().GetAuthUST("forged")));

            LoginResult signedIn = SignIn(Account, Password);
            string first = Plain(signedIn.SecureToken);
            IUKI uki = UKIHelper.GetUKI(signedIn.LoginType, Plain(signedIn.SecureToken));
            Assert.Equal(Account, uki.GetUKIData().lidEmail);

            var refreshed = new List<string>();
            // The first handler records the new token. The second updates signedIn, which the last
            // assertion checks.
            uki.FireTokenRefreshEvent += refreshed.Add;
            uki.FireTokenRefreshEvent += signedIn.UkiServer_FireTokenRefreshEvent;
            Assert.True(uki.RefreshToken());
            Assert.Single(refreshed);
            // The server issues a fresh GUID for every ticket, so a refreshed token never equals
            // the one from sign-in.
            Assert.NotEqual(first, refreshed[0]);
            Assert.Equal(refreshed[0], Plain(signedIn.SecureToken));
            Assert.Equal(Account, uki.GetUKIData().lidEmail);
        }

        [Fact]
        public void ATicketSignedOutIsRefused()
        {
            LoginResult signedIn = SignIn(Account, Password);
            var finished = new BlockingCollection<EErrorType>();
            Action<EErrorType> handler = finished.Add;
            EvritraIdMgr.GetInstance().LogoutFinished += handler;
            try
            {
                EvritraIdMgr.GetInstance().LogoutAsync(signedIn.SecureToken);
                EErrorType result;
                Assert.True(finished.TryTake(out result, 30000));
                Assert.Equal(EErrorType.E_ErrorType_NoError, result);
            }
            finally
            {
                EvritraIdMgr.GetInstance().LogoutFinished -= handler;
            }
            // Sign-out removed the ticket on the server, so the same token no longer opens the
            // account data.
            Assert.Null(UKIHelper.GetUKI(LoginType.EvritraID, Plain(signedIn.SecureToken)).GetUKIData());
        }

        [Fact]
        public void TheNewPCReadsTheAddressesTheOldPCPostsUnderTheSamePinCode()
        {
            LoginResult signedIn = SignIn(Account, Password);
            string token = Plain(signedIn.SecureToken);
            var pin = new PinCode { Code = "0472", UpdatedTime = DateTime.UtcNow.Ticks };

            // The old PC posts this pin and raises UpdatePinCodeEvent once it has done so.
            var oldPC = new UkiMonitorOnOldPC(signedIn.SecureUkiData, UKIHelper.GetUKI(LoginType.EvritraID, token)) { PinCode = pin };
            var posted = new BlockingCollection<PinCode>();
            oldPC.UpdatePinCodeEvent += posted.Add;
            oldPC.Start();
            PinCode shown;
            Assert.True(posted.TryTake(out shown, 30000));
            Assert.Equal("0472", shown.Code);

            var addresses = new BlockingCollection<List<uint>>();
            var newPC = new UKIMonitorOnNewPC(new PinCode { Code = "0472" }, null, UKIHelper.GetUKI(LoginType.EvritraID, token));
            newPC.UpdateIPListEvent += addresses.Add;
            newPC.Start();
            List<uint> list;
            Assert.True(addresses.TryTake(out list, 30000));
            newPC.Cancel();
            var local = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToList();
            Assert.NotEmpty(list);
            // Both monitors run on this machine, so every address the old PC posted must belong to
            // one of its own interfaces.
            Assert.All(list, ip => Assert.Contains(IPAddress.Parse(ip.ToString()), local));

            var wrongPin = new ManualResetEvent(false);
            // A new PC asking with a pin the old PC never posted must get PinErrorEvent, not
            // addresses.
            var otherPC = new UKIMonitorOnNewPC(new PinCode { Code = "9999" }, null, UKIHelper.GetUKI(LoginType.EvritraID, token));
            otherPC.PinErrorEvent += () => wrongPin.Set();
            otherPC.Start();
            Assert.True(wrongPin.WaitOne(30000));
            otherPC.Cancel();
            oldPC.Cancel();

            var status = new UKIAppData { key = "migration_pc_status", value = new PCParingStatus { Status = 1, UpdatedTime = 5 }.ToJson() };
            var cleared = new UKIAppData { key = "migration_pc_status", value = "" };
            // A later entry with the same key but an empty value does not hide the earlier status,
            // so Status stays 1.
            Assert.Equal(1, new EvritraUKIData { appDataList = new List<UKIAppData> { status, cleared } }.GetOnlineStatus().Status);
        }

        [Fact]
        public void TheCredentialStoreGivesTheTokenBackOnlyForItsUser()
        {
            CredentialMgr.SetValueByKey(Account, "TGT|stored");
            // The lookup ignores the case of the user name, but gives nothing for a different
            // user.
            Assert.Equal("TGT|stored", CredentialMgr.GetValueByKey("USER@example.com"));
            Assert.Equal(string.Empty, CredentialMgr.GetValueByKey("nobody@example.com"));
            CredentialMgr.SetValueByKey("nobody@example.com", "TGT|other");
            // Storing a value for another user replaces the first user's value, so the store holds
            // the token of one user only.
            Assert.Equal(string.Empty, CredentialMgr.GetValueByKey(Account));
        }

        [Fact]
        public void AKeyStoredProtectedIsReadBackOnlyWhole()
        {
            RegisterHelper.Instance.WriteKey("BackupSessionKey", ProtectedDataManager.Protect("session-key"));
            byte[] stored = RegisterHelper.Instance.ReadKeyEx("BackupSessionKey", null) as byte[];
            Assert.Equal("session-key", ProtectedDataManager.Unprotect(stored));
            // Flipping the last byte of the protected data makes Unprotect give an empty string
            // rather than throw.
            stored[stored.Length - 1] ^= 0xFF;
            Assert.Equal(string.Empty, ProtectedDataManager.Unprotect(stored));
        }
    }
}
