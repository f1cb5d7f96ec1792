/*
 * Stand-in for the Dropbox agent's app credentials (Evritra.DropboxAPI.DropboxAuthManager): the
 * app key and secret the client passes along with a sign-in or sign-up. They are not kept in code:
 * the setting "DropboxAppKeyAndSecret" (RegisterHelper, such as "key|secret") holds them, and with
 * no such setting they are empty.
 * Also declares the agent's namespaces Evritra.DropboxAPI.Log and .Utilitiy, which the client
 * names in usings but takes nothing from; a namespace with no type is not in the assembly, so each
 * holds one internal class with nothing in it.
 */
using DataMigration.Utilities.Helper;

namespace Evritra.DropboxAPI
{
    public class DropboxAuthManager
    {
        private static readonly DropboxAuthManager instance = new DropboxAuthManager();

        public static DropboxAuthManager Instance { get { return instance; } }

        public string GetAppKeyAndSecret()
        {
            return RegisterHelper.Instance.ReadKey("DropboxAppKeyAndSecret", "");
        }
    }
}

namespace Evritra.DropboxAPI.Log
{
    internal static class NamespaceMarker
    {
    }
}

namespace Evritra.DropboxAPI.Utilitiy
{
    internal static class NamespaceMarker
    {
    }
}
