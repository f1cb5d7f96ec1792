using DataMigration.MigrationManager;
using DataMigration.ShareComponent;
using DataMigration.Utilities;
using System;
using System.ServiceProcess;
using System.Threading;

namespace dmService
{
    static class Program
    {
        private static Mutex mutex;
        private static Semaphore exitSem = new Semaphore(0, 1);

        private static ServiceMain s;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            bool createNew = false;
            mutex = new Mutex(true, @"Global\com.evritra.datamigration.dmservice.runonce", out createNew);
            if(createNew)
            {
                LogHelper.InitiateLogger(LogHelper.Logger, "MaService");

                s = new ServiceMain();
                if (Environment.UserInteractive)//Debug within the console
                {
                    s.Start();
                    // Ctrl+C releases the wait so Stop runs; a second Ctrl+C ends the process.
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        try { exitSem.Release(); e.Cancel = true; } catch (SemaphoreFullException) { }
                    };
                    exitSem.WaitOne();
                    s.Stop();
                    return;
                }
                ServiceBase.Run(new ServiceBase[] { s });
            }
        }
    }
}
