/*
 * Holds a sign-in's outcome for the account views: error type, result, login type, and the user
 * name, UKI data and token kept as SecureStrings. The token handler swaps in a refreshed token and
 * restamps its creation time.
 */
using System;
using System.Security;

namespace EvvoVik.View.Container
{
    public class LoginResult
    {
        public EvvoVik.EvritraID.EErrorType Errortype { get; set; }
        public EvritraIDOperationResult Result { get; set; }
        public SecureString SecureUserName { get; set; }
        public SecureString SecureUkiData { get; set; }
        public SecureString SecureToken { get; set; }
        public EvritraAccountUKI.LoginType LoginType { get; set; }
        public int SignType { get; set; }

        /// <summary>
        /// Local-time ticks of the current token, set on construction and again on each refresh.
        /// </summary>
        public long TokenCreated { get; set; }
        public LoginResult()
        {
            TokenCreated = DateTime.Now.Ticks;
        }

        public void UkiServer_FireTokenRefreshEvent(string obj)
        {
            var secureToken = MigrationTool.Transfer.Helper.SecureStringHelper.GetSecureStringFromPlaintring(obj, true, false);
            SecureToken = secureToken;
            TokenCreated = DateTime.Now.Ticks;
        }

    }
}
