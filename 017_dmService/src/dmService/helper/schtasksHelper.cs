/*
 * Registers, once, a scheduled task that starts this assembly at the highest run level for the
 * built-in Administrators group whenever a matching Application-log event is written. The
 * constructor connects to the local Task Scheduler. AddSchtask first calls ExistSchtask, which
 * finds or creates the task folder under the root and leaves it in the shared folder field. Only
 * after that does AddSchtask build the definition and register it into that folder.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using TaskScheduler;

namespace dmService.helper
{
    public class SchtasksHelper
    {
        /// <summary>
        /// ExistSchtask sets this as a side effect: first to the root, then to the named subfolder
        /// or a newly created one. AddSchtask registers into whatever it holds, so ExistSchtask
        /// must run first.
        /// </summary>
        private ITaskFolder folder;
        private TaskSchedulerClass ts = new TaskSchedulerClass();
        private string folderName = "Evritra";
        private string taskName = "Evritra MigrationAssistant start event task";

        public SchtasksHelper()
        {
            // All-null arguments connect to the local machine as the current user, and every later
            // call on ts depends on this connection.
            ts.Connect(null, null, null, null);
        }

        /// <summary>
        /// Exist task depands on folder name and task name
        /// </summary>
        private bool ExistSchtask()
        {
            folder = ts.GetFolder(@"\");
            if(folder == null)
            {
                return false;
            }

            ITaskFolderCollection tfc = folder.GetFolders(0);
            if(tfc == null)
            {
                return false;
            }

            bool bHas = false;
            if(tfc.Count > 0)
            {
                // Task Scheduler COM collections are 1-based, so the loop runs from 1 through
                // Count.
                for(int i = 1; i <= tfc.Count; i++)
                {
                    if(tfc[i]?.Name == folderName)
                    {
                        folder = tfc[i];
                        bHas = true;
                        break;
                    }
                }
            }

            if (!bHas)
            {
                // A folder that did not exist cannot hold the task yet, so the method returns
                // false and keeps the new folder for registration.
                folder = folder.CreateFolder(folderName);
                return false;
            }

            if (folder == null)
            {
                return false;
            }

            IRegisteredTaskCollection trc = folder.GetTasks(1);
            if (trc == null || trc.Count < 1)
            {
                return false;
            }

            for (int i = 1; i <= trc.Count; i++)
            {
                if (trc[i]?.Name == taskName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Add a task
        /// </summary>
        public bool AddSchtask()
        {
            if (ExistSchtask())
            {
                return true;
            }

            ITaskDefinition task = ts.NewTask(0);
            if(task == null)
            {
                return false;
            }

            if(task.RegistrationInfo != null)
            {
                task.RegistrationInfo.Author = string.Concat(Environment.UserDomainName, "\\", Environment.UserName);
                task.RegistrationInfo.Date = DateTime.Now.ToString("O");
            }

            if(task.Triggers != null)
            {
                // The trigger fires on Application-log events whose provider name and event ID
                // match the query below.
                IEventTrigger trigger = (IEventTrigger)task.Triggers.Create(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_EVENT);
                //it's the xml format to filter the event, here filter the migrationassistant begin running event.
                trigger.Subscription = @"<QueryList><Query Id=""0"" Path=""Application""><Select Path=""Application"">*[System[Provider[@Name='EvritraMigrationAssistant'] and EventID=0]]</Select></Query></QueryList>";
            }

            if (task.Principal != null)
            {
                task.Principal.RunLevel = _TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST;
                // With the group logon type used at registration, the task runs elevated for the
                // Administrators group and needs no stored account password.
                task.Principal.GroupId = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
            }

            if(task.Actions != null)
            {
                IExecAction action = (IExecAction)task.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
                if(action != null)
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    if (executingAssembly != null)
                    {
                        // The action runs the file of the assembly that contains this code.
                        action.Path = executingAssembly.Location;
                    }
                }
            }

            if (task.Settings != null)
            {
                task.Settings.DisallowStartIfOnBatteries = false;
                task.Settings.StopIfGoingOnBatteries = false;
            }

            // TASK_CREATE only creates a task that does not exist yet, and the ExistSchtask check
            // above makes sure that is the case. Failures surface as exceptions because nothing
            // here catches them.
            folder.RegisterTaskDefinition(taskName, task, (int)_TASK_CREATION.TASK_CREATE, null, null, _TASK_LOGON_TYPE.TASK_LOGON_GROUP);
            return true;
        }
    }
}
