using System;
using System.Security;
using EvvoVik.EvritraID.SSO;
using MigrationTool.Transfer.Helper;
using NLog;

namespace EvvoVik.EvritraID
{
    /// <summary>
    /// Decides at start how the ID sign-in goes: through SSO (the host's Evritra.Account.SSO.dll,
    /// wrapped by EvritraIDSSOEx) or the regular ID form, and gets or clears the SSO user.
    /// </summary>
    public class EvritraIDEntryCheck
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly EvritraIDEntryCheck mInstance = new EvritraIDEntryCheck();

        public static EvritraIDEntryCheck GetInstance()
        {
            return mInstance;
        }

        /// <summary>
        /// SSO_TokenExists (NoError) when a signed-in SSO user can be read; SSO_InSigning when a
        /// token is there but no user comes with it; SSO_NeedToLogIn when SSO has no token;
        /// SSO_TimeError for a clock the SSO service refuses; NonSSO when SSO is missing or fails.
        /// </summary>
        public EvritraIDEntry Init()
        {
            EvritraIDSSOEx sso = EvritraIDSSOEx.GetInstance();
            if (sso.TokenExists())
            {
                string name, uki, token;
                EvritraIDSSOEx.SSO_Error_Type e = sso.GetUserProfile(out name, out uki, out token);
                return e == EvritraIDSSOEx.SSO_Error_Type.NoError ? EvritraIDEntry.SSO_TokenExists
                    : e == EvritraIDSSOEx.SSO_Error_Type.InvalidTime ? EvritraIDEntry.SSO_TimeError : EvritraIDEntry.SSO_InSigning;
            }
            switch (sso.GetLastSSOError())
            {
                case EvritraIDSSOEx.SSO_Error_Type.TokenNotExist:
                    return EvritraIDEntry.SSO_NeedToLogIn;
                case EvritraIDSSOEx.SSO_Error_Type.InvalidTime:
                    return EvritraIDEntry.SSO_TimeError;
                default:
                    return EvritraIDEntry.NonSSO;
            }
        }

        public bool IsSSOSupported()
        {
            return Init() != EvritraIDEntry.NonSSO;
        }

        public void GetSSOUserProfile(out EvritraIDSSOEx.SSO_Error_Type e, out SecureString userName, out SecureString ukiData, out SecureString token)
        {
            string name, uki, plainToken;
            e = EvritraIDSSOEx.GetInstance().GetUserProfile(out name, out uki, out plainToken);
            userName = SecureStringHelper.GetSecureStringFromPlaintring(name, true, false);
            ukiData = SecureStringHelper.GetSecureStringFromPlaintring(uki, true, false);
            token = SecureStringHelper.GetSecureStringFromPlaintring(plainToken, true, false);
        }

        /// <summary>
        /// Clears the SSO credential; with no SSO library there is nothing to clear.
        /// </summary>
        public void SSOSignOut()
        {
            try
            {
                EvritraIDSSOEx.GetInstance().SignOut(true);
            }
            catch (Exception ex)
            {
                Logger.Info("SSO sign out: " + ex.Message);
            }
        }
    }
}
