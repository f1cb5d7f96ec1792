using System;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using dmService.helper;
using NLog;
using DataMigration.Utilities;
using dmService.Model;

namespace dmService
{
    static class Program
    {
        /// <summary>
        /// Held in a static field for the life of the process so the single-instance mutex stays
        /// owned until exit.
        /// </summary>
        private static Mutex mutex; 

        /**
         * The main entry point for the application.
         * 
         * Start service with command line mode if has parameters.
         * Other wise check if service is running, then start it.
         */
        static void Main(string[] args)
        {
            // Any first argument other than "Install" or "Uninstall" falls out of the switch and
            // the process continues into normal service startup below.
            if (args.Length > 0)
            {
                string eventLogSource = "EvritraMigrationAssistant";
                string eventLog = "Application"; 
                string commandLine = args[0];

                switch (commandLine)
                {
                    case "Install":
                        try
                        {
                            SchtasksHelper schtasksHelper = new SchtasksHelper();
                            bool schtaskCreated = schtasksHelper.AddSchtask();
                            if (!schtaskCreated)
                            {
                                LogHelper.LogError(LogHelper.Logger, "Create Schtask failed");
                            }
                            else
                            {
                                // The event-log source is registered only after the scheduled task
                                // was created, so a failed task leaves the source unregistered.
                                if (!EventLog.SourceExists(eventLogSource))
                                {
                                    EventLog.CreateEventSource(eventLogSource, eventLog); //Register Eventlog Source
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            LogHelper.LogError(LogHelper.Logger, e, "Create Schtask Exception:\r\n" + e.Message);
                        }
                        // Install and Uninstall return before the single-instance mutex is taken,
                        // so they can run while the service itself is running.
                        return;
                    case "Uninstall":
                        if (EventLog.SourceExists(eventLogSource))
                        {
                            EventLog.DeleteEventSource(eventLogSource);
                        }
                        return;
                }
            }

            /* check only one instance process run on this machine.*/
            bool createNew;
            // The "Global\" prefix makes the mutex visible across all sessions, so only one
            // instance runs per machine. A second instance gets createNew false and exits without
            // doing anything.
            mutex = new Mutex(true, "Global\\com.evritra.datamigration.dmservice.runonce", out createNew);
            if (createNew)
            {
                //create logger object
                LogHelper.InitiateLogger(LogHelper.Logger, "MaService");
                FileVersionInfo productVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                LogHelper.Logger.Trace("AppVersion:{0}", productVersion.FileVersion);

                s = new ServiceMain();

                if (Environment.UserInteractive)
                {
                    // live debug
                    s.Start();
                    // In interactive mode the process blocks here until exitSem is released. The
                    // semaphore starts at 0 with a maximum of 1, so one Release lets Stop run.
                    // Only the first Ctrl+C is held back for Stop; a second one ends the process.
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        try { exitSem.Release(); e.Cancel = true; } catch (SemaphoreFullException) { }
                    };
                    exitSem.WaitOne();
                    s.Stop();
                }
                else
                {
                    // When started by the Service Control Manager, Run blocks until the service
                    // stops.
                    ServiceBase.Run(new ServiceBase[] { s });
                }
            }
        }

        private static System.Threading.Semaphore exitSem = new System.Threading.Semaphore(0, 1);

        private static ServiceMain s;
    }
}
