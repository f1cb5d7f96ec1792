/*
 * Stand-in for the Dropbox client agent (Evritra.DropboxAPI.DropboxAgent), which downloads, installs
 * and starts the Dropbox desktop client for a signed-in account. Neither that Windows client nor
 * Dropbox's download service can be had here: the installer comes from a download server on this
 * machine, the address the setting "DropboxDownloadAddress" (RegisterHelper) names, such as the
 * update server stand-in started with a token (http://127.0.0.1:39993/dropbox/DropboxInstaller.exe);
 * with no such setting nothing is downloaded. The token goes along as the query's "token". The
 * installer is run with the install folder (the local application data's Dropbox\Client) as its
 * argument and installs the client there as Dropbox.exe, which LaunchClient starts.
 * A download that is refused or fails leaves the status NotStart, as the callers read a failed
 * install; an installer that cannot run or exits with an error leaves it Failed.
 * Sign-in and sign-up go to the Dropbox account service's stand-in (stubs/IDServer) at the address
 * the setting "DropboxAccountAddress" names (such as http://127.0.0.1:39992/dropbox/); it answers
 * "token|uid" for an account it accepts. With no such setting the network counts as failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using DataMigration.Utilities.Helper;

namespace Evritra.DropboxAPI
{
    public class DropboxAgent
    {
        public enum DropboxInstallStatus
        {
            NotStart = 0,
            Downloading,
            Installing,
            InstallFinished,
            Failed,
            NotAvailable,
            Install_Successed = InstallFinished,
            Install_Failed = Failed,
        }

        public enum SignInErrorType
        {
            Ok = 0,
            NetFailed,
            PasswordError,
            Success = Ok,
            NetError = NetFailed,
        }

        public enum SignUpErrorType
        {
            SignUpSuccess = 0,
            NetFailed,
            AccountExists,
            Success = SignUpSuccess,
            NetError = NetFailed,
        }

        public class SignInResult
        {
            public SignInErrorType Type;
            public string AccessToken;
            public string UserID;
            public string ErrorMessage;
        }

        public class SignUpResult
        {
            public SignUpErrorType Type;
            public string AccessToken;
            public string UserID;
            public string ErrorMessage;
        }

        private static readonly DropboxAgent instance = new DropboxAgent();

        public static DropboxAgent Instance { get { return instance; } }

        private static readonly string ClientFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "Client");

        private DropboxInstallStatus status = DropboxInstallStatus.NotStart;

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            return status;
        }

        /// <summary>Returns when the install has ended; the status tells how.</summary>
        public void DownloadAndInstall(string token)
        {
            string address = RegisterHelper.Instance.ReadKey("DropboxDownloadAddress", "");
            if (string.IsNullOrEmpty(token) || address == "")
                return;
            string installer = Path.Combine(Path.GetTempPath(), "DropboxInstaller.exe");
            status = DropboxInstallStatus.Downloading;
            try
            {
                using (var web = new WebClient())
                {
                    web.DownloadFile(address + "?token=" + Uri.EscapeDataString(token), installer);
                }
            }
            catch (WebException)
            {
                status = DropboxInstallStatus.NotStart;
                return;
            }
            status = DropboxInstallStatus.Installing;
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(installer, "\"" + ClientFolder + "\"") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    status = process.ExitCode == 0 ? DropboxInstallStatus.InstallFinished : DropboxInstallStatus.Failed;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                status = DropboxInstallStatus.Failed;
            }
        }

        /// <summary>Signs the account in on a thread of its own and hands the result to the callback.</summary>
        public void SignInAsync(string email, string password, string appKeyAndSecret, Action<SignInResult> callback)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = new SignInResult { Type = SignInErrorType.NetFailed };
                string answer = PostAccount("signin", email, password, appKeyAndSecret, out HttpStatusCode code, out result.ErrorMessage);
                if (answer != null)
                    SplitToken(answer, out result.AccessToken, out result.UserID);
                result.Type = answer != null ? SignInErrorType.Ok : code == HttpStatusCode.Forbidden ? SignInErrorType.PasswordError : SignInErrorType.NetFailed;
                callback(result);
            });
        }

        /// <summary>Makes the account on a thread of its own and hands the result (signed in) to the callback.</summary>
        public void SignUpAsync(string email, string password, string appKeyAndSecret, Action<SignUpResult> callback)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = new SignUpResult();
                string answer = PostAccount("signup", email, password, appKeyAndSecret, out HttpStatusCode code, out result.ErrorMessage);
                if (answer != null)
                    SplitToken(answer, out result.AccessToken, out result.UserID);
                result.Type = answer != null ? SignUpErrorType.SignUpSuccess : code == HttpStatusCode.Conflict ? SignUpErrorType.AccountExists : SignUpErrorType.NetFailed;
                callback(result);
            });
        }

        private static void SplitToken(string answer, out string token, out string uid)
        {
            string[] parts = answer.Split('|');
            token = parts[0];
            uid = parts.Length > 1 ? parts[1] : "";
        }

        /// <summary>The service's "token|uid", or null with its status code (0 when it cannot be reached).</summary>
        private static string PostAccount(string action, string email, string password, string appKeyAndSecret, out HttpStatusCode code, out string error)
        {
            code = 0;
            error = null;
            string address = RegisterHelper.Instance.ReadKey("DropboxAccountAddress", "");
            if (address == "")
                return null;
            try
            {
                using (var web = new WebClient())
                {
                    var form = new System.Collections.Specialized.NameValueCollection { { "email", email }, { "password", password }, { "app", appKeyAndSecret ?? "" } };
                    return System.Text.Encoding.UTF8.GetString(web.UploadValues(address + action, form));
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response != null)
                {
                    code = response.StatusCode;
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        error = reader.ReadToEnd();
                }
                return null;
            }
        }

        public void LaunchClient()
        {
            string client = Path.Combine(ClientFolder, "Dropbox.exe");
            if (File.Exists(client))
                Process.Start(new ProcessStartInfo(client) { UseShellExecute = false });
        }
    }
}
