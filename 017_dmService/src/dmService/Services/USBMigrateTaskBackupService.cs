/*
 * Keeps a USB migration task's file list, per-file status and session header in SQLite, so an
 * interrupted migration can be found and resumed. The private constructor of the lazily created
 * singleton starts one BackgroundWorker. That worker drains a synchronized queue of (argument,
 * handler) tuples. Each public ...Async method packs its arguments into one object, enqueues it
 * with its private handler and sets an AutoResetEvent to wake the worker. Queued handlers
 * therefore run one at a time, and they report results by starting the caller's callback with
 * BeginInvoke instead of returning them. SaveTask writes the machine database under the program
 * data path and, in PortableMigration mode, copies it into the task folder's ".lma" folder, which
 * LoadSessionContentByTaskFolder later reads.
 */
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using MigrationTool.Transfer.Channels.UnsecureProtocol;

namespace dmService.Services
{
    using MigrationTool.Transfer.Helper;

    public class USBMigrateTaskBackupService
    {
        public enum SessionType
        {
            OldPCtoUSB = 0,
            USBtoNewPC = 1
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static USBMigrateTaskBackupService _instance = null;
        private static readonly object syncObj = new Object();
        /// <summary>
        /// The first access creates the service under syncObj. The second null check inside the
        /// lock stops two threads that both saw null from building two services, each of which
        /// would start its own worker thread.
        /// </summary>
        public static USBMigrateTaskBackupService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBMigrateTaskBackupService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Full path of the machine-side database: the fixed file name, with no extension, under
        /// PublicData's program data folder, set once in the constructor.
        /// </summary>
        private string machineDatabasePath = string.Empty;
        private static readonly string machineDatabaseFileName = "USBMigrateTaskSessionHeader";
        /// <summary>
        /// File name of the database copy kept on the USB side at
        /// taskFolder\.lma\USBMigrateTaskSessionContent, written by SaveTask and read by
        /// LoadSessionContentByTaskFolder.
        /// </summary>
        private static readonly string usbDatabaseFileName = "USBMigrateTaskSessionContent";

        private BackgroundWorker TaskWorker = new BackgroundWorker();
        /// <summary>
        /// Auto-reset, so one Set releases one WaitOne. A Set that arrives while the worker is busy
        /// stays signaled, so the next WaitOne returns at once and the queue is checked again; no
        /// request is left waiting.
        /// </summary>
        private readonly AutoResetEvent taskSignal = new AutoResetEvent(false);
        /// <summary>
        /// Holds Tuple&lt;object, Action&lt;object&gt;&gt; items, where Item1 is the argument and
        /// Item2 the handler. It is wrapped with Queue.Synchronized because callers enqueue from
        /// their own threads while the worker dequeues.
        /// </summary>
        private Queue taskQueue;

        private string machineDatabaseConnectString = string.Empty;
        private string usbDatabaseConnectString = string.Empty;

        private USBMigrateTaskBackupService()
        {
            // PublicData.Instance.PCMProgramDataPath must already be usable when Instance is first
            // read, because the path is fixed here for the life of the singleton.
            machineDatabasePath = Path.Combine(DataMigration.Model.PublicData.Instance.PCMProgramDataPath, machineDatabaseFileName);
            machineDatabaseConnectString = string.Format(@"Data Source={0};Version=3;", machineDatabasePath);

            taskQueue = Queue.Synchronized(new Queue());

            TaskWorker.DoWork += TaskWorker_DoWork;
            // The worker starts as soon as the singleton exists, so requests queued right after
            // Instance is first read are processed without any separate start call.
            TaskWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The worker loop runs every queued handler in order, then blocks on taskSignal until the
        /// next enqueue. An item that is not the expected tuple type is dequeued and dropped. If a
        /// handler throws, only the message is logged and the loop goes on with the next item, but
        /// that handler's callback is not called.
        /// </summary>
        private void TaskWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            while (!worker.CancellationPending)
            {
                // Only this loop dequeues, so a positive Count guarantees the following Dequeue
                // finds an item.
                while (taskQueue.Count > 0)
                {
                    var task = taskQueue.Dequeue() as Tuple<object, Action<object>>;
                    if (task != null)
                    {
                        try
                        {
                            Action<object> action = task.Item2;
                            object obj = task.Item1;
                            action(obj);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("USBMigrateTaskBackupService::TaskWorker_DoWork: {0}", ex.Message);
                        }
                    }
                }
                // The cancellation check is repeated so the loop does not block on the event after
                // a cancel request.
                if (!worker.CancellationPending)
                {
                    taskSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// The callback receives (sessionId, mode, usbName). An empty sessionId with mode
        /// PortableMigration means no unfinished session was found.
        /// </summary>
        public void CheckIfExistUnfinishedTaskAsync(Action<string, TransferMode, string> action)
        {
            Logger.Debug("task queue length:{0}", taskQueue.Count);
            // The callback itself is the queued argument, and the handler casts it back.
            taskQueue.Enqueue(new Tuple<object, Action<object>>(action, CheckIfExistUnfinishedTask));
            taskSignal.Set();
        }

        /// <summary>
        /// If the argument is not the expected delegate type, nothing is done and no callback runs.
        /// </summary>
        private void CheckIfExistUnfinishedTask(object obj)
        {
            var callBack = obj as Action<string, TransferMode, string>;
            if (callBack != null)
            {
                string sessionId = string.Empty;
                TransferMode mode = TransferMode.PortableMigration;
                string usbName = string.Empty;

                // When the machine database file is missing, the defaults are reported without
                // opening a connection, which could otherwise create an empty database file.
                if(!CoreLongPathHelper.Instance.FileExists(machineDatabasePath))
                {
                    callBack.BeginInvoke(sessionId, mode, usbName, null, null);
                    return;
                }
                GetUnfinishedSessionId(out sessionId, out mode, out usbName);
                callBack.BeginInvoke(sessionId, mode, usbName, null, null);
                
            }
        }

        /// <summary>
        /// Reads the first header row only ("limit 1", no ordering). SaveTask rebuilds the file
        /// with a single header row, so that row is the current session. Any failure is logged, and
        /// the outputs keep their defaults or the values read before the failure. For example, if
        /// column 1 fails, sessionId is already set but mode stays PortableMigration.
        /// </summary>
        private void GetUnfinishedSessionId(out string sessionId, out TransferMode mode, out string usbName)
        {
            Logger.Trace("GetUnfinishedSessionId entered");
            sessionId = string.Empty;
            mode = TransferMode.PortableMigration;
            usbName = string.Empty;

            // select tb_session_header item
            string queryContentSQL = "select SessionID,SessionType,USBName from tb_session_header limit 1";
            using (SQLiteConnection dbConnection = new SQLiteConnection(machineDatabaseConnectString))
            {
                using (var command = new SQLiteCommand(queryContentSQL, dbConnection))
                {
                    try
                    {
                        dbConnection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            try
                            {
                                if (reader.Read())
                                {
                                    sessionId = reader.GetString(0);
                                    // SessionType holds the integer SaveTask wrote from (int)mode,
                                    // and it is cast here to TransferMode.
                                    mode = (TransferMode)(reader.GetInt64(1));
                                    usbName = reader.GetString(2);
                                }
                            }
                            catch (Exception readException)
                            {
                                Logger.Error("got exception when reading session header: {0}", readException.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("try read backup session failed:{0}", ex.Message);
                    }
                }
            }
            Logger.Trace("GetUnfinishedSessionId leave");
        }

        public void UpdateUSBNameAsync(string sessionID, string usbName, Action<bool> callback = null)
        {
            Dictionary<string, object> taskParameters = new Dictionary<string, object>();
            taskParameters["sessionID"] = sessionID;
            taskParameters["usbName"] = usbName;
            taskParameters["callback"] = callback;

            taskQueue.Enqueue(new Tuple<object, Action<object>>(taskParameters, UpdateUSBName));
            taskSignal.Set();
        }

        /// <summary>
        /// Reports false when the parameters are missing or when the session ID or name is null or
        /// empty. The callback, if given, is started in every case, including on failure.
        /// </summary>
        private void UpdateUSBName(object obj)
        {
            var taskParameters = obj as Dictionary<string, object>;
            string sessionID = string.Empty;
            string usbName = string.Empty;
            Action<bool> callback = null;
            bool result = false;
            if (taskParameters != null)
            {
                sessionID = (string)taskParameters["sessionID"];
                usbName = (string)taskParameters["usbName"];
                callback = (Action<bool>)taskParameters["callback"];

                if (string.IsNullOrEmpty(usbName) || string.IsNullOrEmpty(sessionID))
                {
                    // illegal params
                    Logger.Error("USBMigrateTaskBackupService::CheckIfExistMatchedUnfinishedTaskOnUSBDevice params illegal");
                }
                else
                {
                    result = UpdateDBUSBName(sessionID, usbName);
                }
            }
            if (null != callback)
            {
                callback.BeginInvoke(result, null, null);
            }
            return;
        }

        /// <summary>
        /// Returns true once ExecuteNonQuery completes, even when no header row has the given
        /// session ID, because the affected-row count is not checked. Any exception gives false.
        /// </summary>
        private bool UpdateDBUSBName(string sessionId, string usbName)
        {
            bool result = false;
            // update tb_session_header item
            string insertContentSQL = "update tb_session_header set USBName = @usbName where SessionID = @sessionId";
            using (SQLiteConnection dbConnection = new SQLiteConnection(machineDatabaseConnectString))
            {
                using (var command = new SQLiteCommand(insertContentSQL, dbConnection))
                {
                    try
                    {
                        command.Parameters.AddWithValue("@usbName", usbName);
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        dbConnection.Open();
                        command.ExecuteNonQuery();

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("try read backup session failed:{0}", ex.Message);
                    }
                }
            }
            return result;
        }

        public void LoadTaskItemsAsync(string sessionId, string taskFolder, Action<List<FileItem>> callBack)
        {
            Dictionary<string, object> taskParameters = new Dictionary<string, object>();
            taskParameters["sessionId"] = sessionId;
            taskParameters["taskFolder"] = taskFolder;
            taskParameters["callBack"] = callBack;

            taskQueue.Enqueue(new Tuple<object, Action<object>>(taskParameters, LoadTaskItems));
            taskSignal.Set();
        }

        /// <summary>
        /// Reads every tb_session_content row of one session from the machine database into
        /// FileItems. A missing database file gives an empty list.
        /// </summary>
        private void LoadTaskItems(object obj)
        {
            var taskParameters = obj as Dictionary<string, object>;
            string sessionId = string.Empty;
            string taskFolder = string.Empty;
            Action<List<FileItem>> callBack = null;
            List<FileItem> lFileItem = new List<FileItem>();
            if (taskParameters != null)
            {
                sessionId = (string)taskParameters["sessionId"];
                taskFolder = (string)taskParameters["taskFolder"];
                callBack = (Action<List<FileItem>>)taskParameters["callBack"];
                if (!string.IsNullOrEmpty(sessionId) || null != callBack)
                {
                    try
                    {
                        string backupDBPath = machineDatabasePath;
                        // The check uses File.Exists here, while the other handlers use
                        // CoreLongPathHelper.
                        if (File.Exists(backupDBPath))
                        {
                            {
                                // read tb_session_content
                                string queryContentSQL = "select SessionID,ID,Name,SourcePath,Size,FileStatus,ErrorType,Type, LastWriteTime, CategoryType, DstPath from tb_session_content where SessionID = @SessionId";

                                using (SQLiteConnection dbConnection = new SQLiteConnection(machineDatabaseConnectString))
                                {
                                    using (var command = new SQLiteCommand(queryContentSQL, dbConnection))
                                    {
                                        command.Parameters.AddWithValue("@SessionId", sessionId);
                                        dbConnection.Open();
                                        using (var reader = command.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                FileItem fileItem = new FileItem(null);
                                                fileItem.SessionId = reader.GetString(0);
                                                fileItem.ID = reader.GetString(1);
                                                fileItem.Name = reader.GetString(2);
                                                fileItem.SrcPath = reader.GetString(3);
                                                fileItem.Size = reader.GetInt64(4);
                                                fileItem.FileStatus = (USBFileStatus)reader.GetInt64(5);
                                                fileItem.ErrorType = (USBFileErrorType)reader.GetInt64(6);
                                                fileItem.Type = (CoreItemType)reader.GetInt64(7);
                                                // The index follows the SELECT list, not the table
                                                // layout. In the table CategoryType comes before
                                                // LastWriteTime, but here LastWriteTime is column 8
                                                // and CategoryType column 9. The text was written by
                                                // AppendSessionContent as "yyyy-MM-dd HH:mm:ss.fff".
                                                fileItem.LastWriteTime = reader.GetDateTime(8);
                                                fileItem.CategoryType = (CoreCategoryType)reader.GetInt64(9);
                                                fileItem.DstPath = reader.GetString(10);
                                                // A completed item counts as fully transferred. For
                                                // example, with Size 4096 its TransferredSize
                                                // becomes 4096, so progress totals include it. Other
                                                // items keep the value set by the FileItem
                                                // constructor.
                                                if(fileItem.FileStatus == USBFileStatus.Completed)
                                                {
                                                    fileItem.TransferredSize = fileItem.Size;
                                                }
                                                lFileItem.Add(fileItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The list is not cleared here, so items read before an exception are
                        // still passed to the callback.
                        Logger.Error("USBMigrateTaskBackupService::LoadTaskItems got exception: {0}", ex.Message);
                    }

                }
            }
            if (null != callBack)
            {
                callBack.BeginInvoke(lFileItem, null, null);
            }
        }
        public void LoadSessionContentByTaskFolderAsync(string taskFolder, Action<List<FileItem>, string> callback)
        {
            Dictionary<string, object> taskParameters = new Dictionary<string, object>();
            taskParameters["taskFolder"] = taskFolder;
            taskParameters["callback"] = callback;

            taskQueue.Enqueue(new Tuple<object, Action<object>>(taskParameters, LoadSessionContentByTaskFolder));
            taskSignal.Set();
        }

        /// <summary>
        /// Reads the USB-side copy under taskFolder\.lma with no session filter, and returns every
        /// content row plus the UserFolder value of the first header row. That value is what the
        /// callback receives as its second argument. The method is public, so it can also be called
        /// directly and bypass the worker queue.
        /// </summary>
        public void LoadSessionContentByTaskFolder(object obj)
        {
            var taskParameters = obj as Dictionary<string, object>;
            string taskFolder = string.Empty;
            Action<List<FileItem>, string> callBack = null;
            List<FileItem> lFileItem = new List<FileItem>();
            string usbName = string.Empty;
            if (taskParameters != null)
            {
                taskFolder = (string)taskParameters["taskFolder"];
                callBack = (Action<List<FileItem>, string>)taskParameters["callback"];
                // It needs a non-empty folder, a callback and an existing directory. Otherwise the
                // callback, if any, receives an empty list and an empty string.
                if (!string.IsNullOrEmpty(taskFolder) && null != callBack && Directory.Exists(taskFolder))
                {
                    string backupDBPath = Path.Combine(taskFolder, ".lma\\" + usbDatabaseFileName);
                    if (File.Exists(backupDBPath))
                    {
                        // A separate connection string is used because this database lives on the
                        // USB side, not at machineDatabasePath.
                        string usbConnectString = string.Format(@"Data Source ={0}; Version = 3;", backupDBPath);
                        string querySessionHeaderSQL = "select UserFolder from tb_session_header limit 1";
                        string queryContentSQL = "select SessionID,ID,Name,SourcePath,Size,FileStatus,ErrorType,Type, LastWriteTime, CategoryType, DstPath from tb_session_content";
                        // A database error (a locked file, a bad row) is logged and the callback
                        // gets an empty list.
                        try
                        {
                            using (SQLiteConnection dbConnection = new SQLiteConnection(usbConnectString))
                            {
                                using (var sessionContentCommand = new SQLiteCommand(queryContentSQL, dbConnection))
                                {
                                    using (var sessionHeaderCommand = new SQLiteCommand(querySessionHeaderSQL, dbConnection))
                                        {
                                        dbConnection.Open();
                                        using (var reader = sessionContentCommand.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                FileItem fileItem = new FileItem(null);
                                                fileItem.SessionId = reader.GetString(0);
                                                fileItem.ID = reader.GetString(1);
                                                fileItem.Name = reader.GetString(2);
                                                fileItem.SrcPath = reader.GetString(3);
                                                fileItem.Size = reader.GetInt64(4);
                                                fileItem.FileStatus = (USBFileStatus)reader.GetInt64(5);
                                                fileItem.ErrorType = (USBFileErrorType)reader.GetInt64(6);
                                                fileItem.Type = (CoreItemType)reader.GetInt64(7);
                                                fileItem.LastWriteTime = reader.GetDateTime(8);
                                                fileItem.CategoryType = (CoreCategoryType)reader.GetInt64(9);
                                                fileItem.DstPath = reader.GetString(10);
                                                lFileItem.Add(fileItem);
                                            }
                                        }

                                        // The header is read only after all content rows succeed.
                                        // A failure in the content read leaves the second callback
                                        // argument empty.
                                        using (var usbFile = sessionHeaderCommand.ExecuteReader())
                                        if(usbFile.Read())
                                        {
                                            usbName = usbFile.GetString(0);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            lFileItem.Clear();
                            Logger.Error("USBMigrateTaskBackupService::LoadSessionContentByTaskFolder got exception: {0}", ex.Message);
                        }
                    }
                }
            }
            if (null != callBack)
            {
                callBack.BeginInvoke(lFileItem, usbName, null, null);
            }
        }

        public void SaveTaskAsync(List<FileItem> fileList, string taskFolder, string sessionId, USBTransferMode mode, string usbName, string userFolder, Action<bool> callback = null)
        {
            Dictionary<string, object> taskParameters = new Dictionary<string, object>();
            taskParameters["fileList"] = fileList;
            taskParameters["taskFolder"] = taskFolder;
            taskParameters["sessionId"] = sessionId;
            taskParameters["callback"] = callback;
            taskParameters["USBTransferMode"] = mode;
            taskParameters["usbName"] = usbName;
            taskParameters["userFolder"] = userFolder;

            taskQueue.Enqueue(new Tuple<object, Action<object>>(taskParameters, SaveTask));
            taskSignal.Set();
        }

        /// <summary>
        /// The work depends on mode. PortableMigration deletes both the USB copy and the machine
        /// database, rebuilds the machine database, then copies it to .lma.
        /// PortableMigrationPCToUSB rebuilds only the machine database. Any other mode, such as the
        /// PortableMigrationUSBToPC default, only makes sure .lma exists and still reports true.
        /// </summary>
        private void SaveTask(object obj)
        {
            var taskParameters = obj as Dictionary<string, object>;
            List<FileItem> fileList = null;
            string taskFolder = string.Empty;
            string sessionId = string.Empty;
            string usbName = string.Empty;
            string userFolder = string.Empty;
            Action<bool> callback = null;
            USBTransferMode mode = USBTransferMode.PortableMigrationUSBToPC;
            bool result = true;
            if (taskParameters == null)
            {
                result = false;
            }
            else
            {
                fileList = (List<FileItem>)taskParameters["fileList"];
                taskFolder = (string)taskParameters["taskFolder"];
                sessionId = (string)taskParameters["sessionId"];
                callback = (Action<bool>)taskParameters["callback"];
                mode = (USBTransferMode)taskParameters["USBTransferMode"];
                usbName = (string)taskParameters["usbName"];
                userFolder = (string)taskParameters["userFolder"];

                // An empty or null list, or an empty folder or session ID, reports false before
                // any file is touched.
                if (fileList == null || fileList.Count <= 0)
                {
                    Logger.Error("fileList cannot be null or empty");
                    result = false;
                }
                else if (string.IsNullOrEmpty(taskFolder) || string.IsNullOrEmpty(sessionId))
                {
                    result = false;
                }
                else
                {
                    // A missing task folder is only logged. Directory.CreateDirectory below
                    // creates it together with .lma.
                    if(!Directory.Exists(taskFolder))
                    {
                        Logger.Error("taskFolder does not exist");
                    }

                    string lmaFolder = Path.Combine(taskFolder, ".lma");
                    string usbDatabasePath = Path.Combine(taskFolder, ".lma\\" + usbDatabaseFileName);
                    try
                    {
                        if (!Directory.Exists(lmaFolder))
                        {
                            Directory.CreateDirectory(lmaFolder);
                        }
                        // The old USB copy is removed first, because File.Copy further down does
                        // not overwrite and would throw if the target existed.
                        if (mode == USBTransferMode.PortableMigration && File.Exists(usbDatabasePath))
                        {
                            File.Delete(usbDatabasePath);
                        }
                        if(File.Exists(machineDatabasePath))
                        {
                            // The machine database is removed before rebuilding. The CREATE TABLE
                            // statements have no IF NOT EXISTS, and a leftover header row would
                            // otherwise stay beside the new one.
                            if(mode == USBTransferMode.PortableMigration || mode== USBTransferMode.PortableMigrationPCToUSB)
                            {
                                File.Delete(machineDatabasePath);
                            }
                        }
                        if(mode == USBTransferMode.PortableMigration || mode == USBTransferMode.PortableMigrationPCToUSB)
                        {
                            string insertHeaderSQL = "insert into tb_session_header (SessionID, SessionType, USBName, UserFolder) values (@sessionId, @sessionType, @usbName, @userFolder)";
                            // Opening the connection creates a new database file at
                            // machineDatabasePath.
                            using (SQLiteConnection dbConnection = new SQLiteConnection(machineDatabaseConnectString))
                            {
                                dbConnection.Open();
                                // Tables are created first, then all content rows in one
                                // transaction, and the header row is inserted last.
                                // GetUnfinishedSessionId reports a session only once this whole
                                // sequence has succeeded.
                                CreateSessionHeaderTable(dbConnection);
                                CreateSessionContentTable(dbConnection);
                                // save migration task, pc to usb
                                AppendSessionContent(dbConnection, fileList, sessionId);
                                using (var command = new SQLiteCommand(insertHeaderSQL, dbConnection))
                                {
                                    command.Parameters.AddWithValue("@sessionId", sessionId);
                                    // The stored SessionType is the USBTransferMode value, which
                                    // GetUnfinishedSessionId later casts to TransferMode.
                                    command.Parameters.AddWithValue("@sessionType", (int)mode);
                                    command.Parameters.AddWithValue("@usbName", usbName);
                                    command.Parameters.AddWithValue("@userFolder", userFolder);
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        // The copy runs after the using block has disposed the connection. Only
                        // PortableMigration copies the database to the USB side.
                        if(mode == USBTransferMode.PortableMigration && File.Exists(machineDatabasePath))
                        {
                            try
                            {
                                File.Copy(machineDatabasePath, usbDatabasePath);
                            }
                            catch (Exception ex)
                            {
                                // A failed copy reports false but leaves the rebuilt machine
                                // database in place.
                                result = false;
                                Logger.Error("got exception when copying db file to usb: {0}", ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure reports false. The tables or rows written before the
                        // exception stay in the machine database file.
                        result = false;
                        Logger.Warn("USBMigrateTaskBackupService::SaveTask got exception:{0}", ex.Message);
                    }
                }
            }
            if (null != callback)
            {
                callback.BeginInvoke(result, null, null);
            }
            return;
        }

        public void UpdateTaskItemStatusAsync(FileItem fileItem, string sessionId, string taskFolder, Action<bool> callback = null)
        {
            Dictionary<string, object> taskParameters = new Dictionary<string, object>();
            taskParameters["fileItem"] = fileItem;
            taskParameters["sessionId"] = sessionId;
            taskParameters["taskFolder"] = taskFolder;
            taskParameters["callback"] = callback;

            taskQueue.Enqueue(new Tuple<object, Action<object>>(taskParameters, UpdateTaskItemStatus));
            taskSignal.Set();
        }

        /// <summary>
        /// Updates the status of one item in the machine database. The task folder must exist even
        /// though the database updated is not inside it.
        /// </summary>
        private void UpdateTaskItemStatus(object obj)
        {
            var taskParameters = obj as Dictionary<string, object>;
            FileItem fileItem = null;
            string sessionId = string.Empty;
            string taskFolder = string.Empty;
            Action<bool> callback = null;
            bool result = true;
            if (taskParameters == null)
            {
                result = false;
            }
            else
            {
                fileItem = (FileItem)taskParameters["fileItem"];
                sessionId = (string)taskParameters["sessionId"];
                taskFolder = (string)taskParameters["taskFolder"];
                callback = (Action<bool>)taskParameters["callback"];

                if (null == fileItem || string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(taskFolder))
                {
                    Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus param illegal");
                    result = false;
                }
                else if(!Directory.Exists(taskFolder))
                {
                    Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus task folder does not exist");
                    result = false;
                }
                else
                {
                    try
                    {
                        // Rows are matched by ID alone, so the same ID under another SessionID is
                        // updated too. sessionId is only checked for being non-empty. The result
                        // stays true when no row matches.
                        string updateContentSQL = "update tb_session_content set ErrorType = @errorType, FileStatus = @fileStatus where ID = @item_id";
                        using (SQLiteConnection dbConnection = new SQLiteConnection(machineDatabaseConnectString))
                        {
                            using (var command = new SQLiteCommand(updateContentSQL, dbConnection))
                            {
                                command.Parameters.AddWithValue("@errorType", fileItem.ErrorType);
                                command.Parameters.AddWithValue("@fileStatus", fileItem.FileStatus);
                                command.Parameters.AddWithValue("@item_id", fileItem.ID);
                                dbConnection.Open();
                                command.ExecuteNonQuery();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        result = false;
                        Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus got exception: {0}", ex.Message);
                    }
                }
            }
            if (null != callback)
            {
                callback.BeginInvoke(result, null, null);
            }
            return;
        }

        /// <summary>
        /// The queued argument is null, and no callback reports the outcome.
        /// </summary>
        public void RemoveMachineDBAsync()
        {
            taskQueue.Enqueue(new Tuple<object, Action<object>>(null, RemoveMachineDB));
            taskSignal.Set();
        }

        /// <summary>
        /// Tries up to three times to delete the machine database, one second apart. The last
        /// failure is only logged. Because the sleep also follows the third failed attempt, a file
        /// that stays locked costs about three seconds.
        /// </summary>
        public void RemoveMachineDB(object obj)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Pooled SQLite connections can keep the file open, so clearing all pools
                    // first lets File.Delete succeed.
                    SQLiteConnection.ClearAllPools();
                    if (CoreLongPathHelper.Instance.FileExists(machineDatabasePath))
                    {
                        File.Delete(machineDatabasePath);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("exception when Cleaning USBMigrateTaskBackupService: {0}", ex.Message);
                }
                Thread.Sleep(1000);
            }
        }

        private void CreateSessionHeaderTable(SQLiteConnection dbConnection)
        {
            // There is no IF NOT EXISTS, so this throws if the table already exists, which is why
            // SaveTask deletes the file before calling it.
            string sql = "CREATE TABLE `tb_session_header` (`SessionID`\tTEXT NOT NULL,`SessionType`\tINTEGER NOT NULL,`USBName`\tTEXT NOT NULL,`UserFolder`\tTEXT NOT NULL,PRIMARY KEY(`SessionID`)) ";
            ExecuteSql(sql, dbConnection);
        }

        private void CreateSessionContentTable(SQLiteConnection dbConnection)
        {
            // The primary key is (SessionID, ID). Two items with the same ID in one file list make
            // the second insert throw, and SaveTask then reports false.
            string sql = "CREATE TABLE `tb_session_content` (`SessionID`\tTEXT NOT NULL,`ID`\tTEXT NOT NULL,`Name`\tTEXT NOT NULL,`SourcePath`\tTEXT NOT NULL,`Size`\tINTEGER NOT NULL,`FileStatus`\tINTEGER NOT NULL,`ErrorType`\tINTEGER NOT NULL,`Type`\tINTEGER NOT NULL,`CategoryType`\tINTEGER NOT NULL,`LastWriteTime`\tTEXT NOT NULL,`DstPath`\tTEXT NOT NULL,PRIMARY KEY(`SessionID`,`ID`)) ";
            ExecuteSql(sql, dbConnection);
        }

        /// <summary>
        /// Inserts every non-null item under the given sessionId inside one transaction on an
        /// already open connection. If an insert throws, Commit is not reached and the exception
        /// propagates to SaveTask's catch.
        /// </summary>
        private void AppendSessionContent(SQLiteConnection dbConnection, List<FileItem> fileList, string sessionId)
        {
            SQLiteTransaction trans = dbConnection.BeginTransaction();
            string insertSessionContentSQL = "insert into tb_session_content (SessionID , ID, Name, SourcePath, Size, FileStatus, ErrorType,Type, LastWriteTime, CategoryType, DstPath) values (@sessionId , @id, @name, @sourcePath, @size, @FileStatus, @errorType, @type, @lastWriteTime, @categoryType, @dstPath)";
            foreach (FileItem item in fileList)
            {
                if (null != item)
                {
                    using (SQLiteCommand command = new SQLiteCommand(insertSessionContentSQL, dbConnection))
                    {
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.Parameters.AddWithValue("@id", item.ID);
                        command.Parameters.AddWithValue("@name", item.Name);
                        command.Parameters.AddWithValue("@sourcePath", item.SrcPath);
                        command.Parameters.AddWithValue("@size", item.Size);
                        command.Parameters.AddWithValue("@FileStatus", (int)item.FileStatus);
                        command.Parameters.AddWithValue("@errorType", (int)item.ErrorType);
                        command.Parameters.AddWithValue("@type", (int)item.Type);
                        // Milliseconds are kept in a fixed text form, which the readers parse back
                        // with GetDateTime.
                        command.Parameters.AddWithValue("@lastWriteTime", item.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        command.Parameters.AddWithValue("@categoryType", (int)item.CategoryType);
                        command.Parameters.AddWithValue("@dstPath", item.DstPath);

                        command.ExecuteNonQuery();
                    }
                }
            }
            // Commit the transaction
            trans.Commit();
        }

        /// <summary>
        /// The connection must already be open, because this method does not open it.
        /// </summary>
        private void ExecuteSql(string sql, SQLiteConnection dbConnection)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
