using DataMigration.Utilities;

namespace EvvoVik
{
    /// <summary>
    /// The account library's entry points for the host program.
    /// </summary>
    public static class MainEntry
    {
        /// <summary>
        /// The step after an automatic sign-in, before the cached token is used: the account is
        /// noted as the signed-in one.
        /// </summary>
        public static void NeedDoAfterSignIn(string user)
        {
            LogHelper.LogInfo("Signed in after account creation: " + user);
        }
    }
}
