using System.IO;
using System.Reflection;

namespace DropboxInstaller
{
    /// <summary>
    /// The Dropbox client installer the Dropbox download server stand-in serves in the tests:
    /// installs itself as the client, Dropbox.exe in the folder given.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Directory.CreateDirectory(args[0]);
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(args[0], "Dropbox.exe"), true);
        }
    }
}
