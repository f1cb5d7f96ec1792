using System.Reflection;
using System.Windows;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using MigrationPipe;

namespace DataMigration
{
    /// <summary>
    /// The client's start: the pipe to the background service, a fresh session, then the main
    /// window (which shows the welcome page first).
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            LogHelper.LogInfo("MigrationAssistant starting");
            PublicData.Instance.namedPipeClient = new NamedPipeByteClient(GlobalConstant.PipeName);
            PublicData.Instance.CurrentSession = new ClientSession();
            // The client connects on its first message: its version, which the service keeps.
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.Data_MigrateAssisantVersion,
                Assembly.GetExecutingAssembly().GetName().Version.ToString());

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
