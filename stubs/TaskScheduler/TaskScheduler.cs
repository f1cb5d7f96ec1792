/*
 * Stand-in for the Windows Task Scheduler's COM interface (the TaskScheduler interop assembly):
 * the members the service's SchtasksHelper calls. Folders and registered tasks are kept as
 * folders and XML files under %LOCALAPPDATA%/TaskScheduler, so a task registered by one run is
 * found by the next. Nothing is started by it: Windows starts such a task on its trigger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// Keeps task folders and definitions on disk under a root that Connect sets, so Connect must
    /// be called before GetFolder. NewTask gives a definition whose trigger and action collections
    /// are the definition itself; RegisterTaskDefinition writes what was gathered into one XML file
    /// per task, and GetTasks lists those files back, sorted by name. The battery settings on
    /// Settings are kept in memory only and are not saved, unlike the Task Scheduler, which stores
    /// them with the task.
    /// </summary>
    public enum _TASK_TRIGGER_TYPE2 { TASK_TRIGGER_EVENT = 0 }

    public enum _TASK_RUNLEVEL { TASK_RUNLEVEL_LUA = 0, TASK_RUNLEVEL_HIGHEST = 1 }

    public enum _TASK_ACTION_TYPE { TASK_ACTION_EXEC = 0 }

    public enum _TASK_CREATION { TASK_CREATE = 2, TASK_CREATE_OR_UPDATE = 6 }

    public enum _TASK_LOGON_TYPE { TASK_LOGON_NONE = 0, TASK_LOGON_GROUP = 4 }

    public interface IRegistrationInfo { string Author { get; set; } string Date { get; set; } }

    public interface ITrigger { }

    public interface IEventTrigger : ITrigger { string Subscription { get; set; } }

    public interface ITriggerCollection { ITrigger Create(_TASK_TRIGGER_TYPE2 type); }

    public interface IPrincipal { _TASK_RUNLEVEL RunLevel { get; set; } string GroupId { get; set; } }

    public interface IAction { }

    public interface IExecAction : IAction { string Path { get; set; } }

    public interface IActionCollection { IAction Create(_TASK_ACTION_TYPE type); }

    public interface ITaskSettings { bool DisallowStartIfOnBatteries { get; set; } bool StopIfGoingOnBatteries { get; set; } }

    public interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo { get; }
        ITriggerCollection Triggers { get; }
        IPrincipal Principal { get; }
        IActionCollection Actions { get; }
        ITaskSettings Settings { get; }
    }

    public interface IRegisteredTask { string Name { get; } }

    /// <summary>
    /// 1-based, as the COM collections are.
    /// </summary>
    public interface IRegisteredTaskCollection { int Count { get; } IRegisteredTask this[object index] { get; } }

    public interface ITaskFolderCollection { int Count { get; } ITaskFolder this[object index] { get; } }

    public interface ITaskFolder
    {
        string Name { get; }
        ITaskFolderCollection GetFolders(int flags);
        ITaskFolder CreateFolder(string subFolderName, object sddl = null);
        IRegisteredTaskCollection GetTasks(int flags);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl = null);
    }

    public class TaskSchedulerClass
    {
        private string root;

        public void Connect(object serverName, object user, object domain, object password)
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
            Directory.CreateDirectory(root);
        }

        public ITaskFolder GetFolder(string path)
        {
            string folder = Path.Combine(root, path.Trim('\\'));
            // A folder that does not exist gives null in this stub. The Task Scheduler's GetFolder
            // fails with a file-not-found error instead.
            return Directory.Exists(folder) ? new TaskFolder(folder) : null;
        }

        public ITaskDefinition NewTask(uint flags)
        {
            return new TaskDefinition();
        }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string folder;

        internal TaskFolder(string folder)
        {
            this.folder = folder;
        }

        public string Name
        {
            get { return Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)); }
        }

        public ITaskFolderCollection GetFolders(int flags)
        {
            return new Collection<ITaskFolder>(Directory.GetDirectories(folder).OrderBy(f => f).Select(f => (ITaskFolder)new TaskFolder(f)).ToList());
        }

        public ITaskFolder CreateFolder(string subFolderName, object sddl = null)
        {
            return new TaskFolder(Directory.CreateDirectory(Path.Combine(folder, subFolderName)).FullName);
        }

        public IRegisteredTaskCollection GetTasks(int flags)
        {
            return new Collection<IRegisteredTask>(Directory.GetFiles(folder, "*.xml").OrderBy(f => f)
                .Select(f => (IRegisteredTask)new RegisteredTask(Path.GetFileNameWithoutExtension(f))).ToList());
        }

        /// <summary>
        /// The flags are ignored and a file of the same name is overwritten, so TASK_CREATE acts
        /// like TASK_CREATE_OR_UPDATE here. The Task Scheduler refuses TASK_CREATE for a task that
        /// already exists.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl = null)
        {
            var task = (TaskDefinition)definition;
            new XElement("Task",
                new XElement("Author", task.RegistrationInfo.Author),
                new XElement("Date", task.RegistrationInfo.Date),
                task.TriggerList.Select(t => new XElement("EventTrigger", t.Subscription)),
                new XElement("RunLevel", task.Principal.RunLevel),
                new XElement("GroupId", task.Principal.GroupId),
                new XElement("LogonType", logonType),
                task.ActionList.Select(a => new XElement("Exec", a.Path))).Save(Path.Combine(folder, path + ".xml"));
            return new RegisteredTask(path);
        }
    }

    internal class Collection<T> : IRegisteredTaskCollection, ITaskFolderCollection
    {
        private readonly List<T> items;

        internal Collection(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        IRegisteredTask IRegisteredTaskCollection.this[object index]
        {
            get { return (IRegisteredTask)items[Convert.ToInt32(index) - 1]; }
        }

        ITaskFolder ITaskFolderCollection.this[object index]
        {
            get { return (ITaskFolder)items[Convert.ToInt32(index) - 1]; }
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        internal RegisteredTask(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    internal class TaskDefinition : ITaskDefinition, ITriggerCollection, IActionCollection
    {
        internal readonly List<EventTrigger> TriggerList = new List<EventTrigger>();
        internal readonly List<ExecAction> ActionList = new List<ExecAction>();

        public IRegistrationInfo RegistrationInfo { get; } = new Info();

        public ITriggerCollection Triggers { get { return this; } }

        public IPrincipal Principal { get; } = new Info();

        public IActionCollection Actions { get { return this; } }

        public ITaskSettings Settings { get; } = new Info();

        public ITrigger Create(_TASK_TRIGGER_TYPE2 type)
        {
            var trigger = new EventTrigger();
            TriggerList.Add(trigger);
            return trigger;
        }

        public IAction Create(_TASK_ACTION_TYPE type)
        {
            var action = new ExecAction();
            ActionList.Add(action);
            return action;
        }
    }

    internal class Info : IRegistrationInfo, IPrincipal, ITaskSettings
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public _TASK_RUNLEVEL RunLevel { get; set; }
        public string GroupId { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
    }

    internal class EventTrigger : IEventTrigger
    {
        public string Subscription { get; set; }
    }

    internal class ExecAction : IExecAction
    {
        public string Path { get; set; }
    }
}
