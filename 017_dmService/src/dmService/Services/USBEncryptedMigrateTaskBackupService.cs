/*
 * Keeps an encrypted SQLite record of a USB migration session. The record has a header table and a
 * per-file content table, stored in a database under the program data folder and copied to or from
 * a ".lma" folder inside the task folder on the drive. Each public *Async method packs its
 * arguments into a dictionary or object and queues it with a handler. One background worker then
 * runs the handlers one at a time, in arrival order, and reports results through callbacks. Init
 * must have run before any handler that touches the database: it supplies the connection string,
 * CryptoKey and dbKey that every read and write depends on. File status updates are buffered and
 * written in batches, and finishing or aborting a transfer flushes what is left.
 */
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using dmService.USBEncryption;
using dmService.USBEncryption.Interface;
using dmService.USBEncryption.Model;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Security;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;

namespace dmService.Services
{
    using MigrationTool.Transfer.Helper;

    /// <summary>
    /// Process-wide singleton. The queued handlers share the connection string, keys and update
    /// buffer without locks, because the single worker thread runs them one after another.
    /// </summary>
    public class USBEncryptedMigrateTaskBackupService
    {
        /// <summary>
        /// Holds Tuple&lt;object, Action&lt;object&gt;&gt; pairs of argument and handler. The
        /// synchronized wrapper matters because callers enqueue from their own threads while the
        /// worker dequeues.
        /// </summary>
        private Queue taskQueue;
        /// <summary>
        /// The only consumer of taskQueue. Because there is just one, two handlers never touch the
        /// machine database at the same time.
        /// </summary>
        private BackgroundWorker TaskWorker = new BackgroundWorker();
        /// <summary>
        /// Auto-reset signal that wakes the worker. If Set is called while the worker is busy, the
        /// signal stays set, so the next WaitOne returns at once and the new item is not left
        /// waiting.
        /// </summary>
        private readonly AutoResetEvent taskSignal = new AutoResetEvent(false);
        /// <summary>
        /// Stays empty until Init succeeds. After that it carries the plain password, which SQLite
        /// uses to open the encrypted machine database.
        /// </summary>
        private string machineDatabaseConnectString = string.Empty;
        private string usbDatabaseConnectString = string.Empty;
        /// <summary>
        /// Buffer of pending status updates: UpdateTaskItemStatus adds dictionaries to it and
        /// BatchUpdate drains them. Its entries outlive single handler calls, so an update can sit
        /// here until a later flush.
        /// </summary>
        private Queue fileItemsToUpdate = Queue.Synchronized(new Queue());
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily by Instance. Creating it starts the worker thread, so the first access to
        /// Instance already has a live queue.
        /// </summary>
        private static USBEncryptedMigrateTaskBackupService _instance = null;
        private static readonly object syncObj = new object();
        /// <summary>
        /// Derived from the password in Init. It encrypts every text column before storage (ids,
        /// names, paths, segment lists, user folder, USB name, verify code) and decrypts them on
        /// reading. A different password gives a key that cannot read the stored values.
        /// </summary>
        public SymmetricKey CryptoKey;
        /// <summary>
        /// Full path of the session database under PublicData's program data folder. It is set once
        /// in the constructor and never changes.
        /// </summary>
        private string machineDatabasePath = string.Empty;
        private static readonly string machineDatabaseFileName = @"USBEncryptedMigrateTaskSessionHeader";
        private static readonly string usbDatabaseFileName = @"USBEncryptedMigrateTaskSessionContent";
        /// <summary>
        /// A SecureString copy of the password, kept so LoadSessionContentByTaskFolder can open the
        /// content database on the drive with it.
        /// </summary>
        private SecureString dbKey;
        /// <summary>
        /// Known text stored in encrypted form in every header row. VerifyPassword decrypts it with
        /// a key derived from a candidate password and compares the result with this value.
        /// </summary>
        private static readonly string PasswordVerifyCode = @"ced5de47-1127-4923-95df-7b0df68ece1d";
        /// <summary>
        /// UpdateTaskItemStatus flushes once the buffer holds more than this many entries, which
        /// means at 21. BatchUpdate's loop runs from 0 to batchLength inclusive, so one call takes
        /// up to 21 entries and drains exactly such a buffer.
        /// </summary>
        private static readonly int batchLength = 20;
        public static USBEncryptedMigrateTaskBackupService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from
                // building two instances and two workers.
                if (_instance == null)
                {
                    lock (syncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBEncryptedMigrateTaskBackupService();
                        }
                    }
                }
                return _instance;
            }
        }

        public enum SessionType
        {
            OldPCtoUSB = 0,
            USBtoNewPC = 1,
        }

        /// <summary>
        /// Starts the worker before Init can have been called. Work may be queued at any time, but
        /// handlers that read or write the database only succeed if Init has already run when they
        /// execute.
        /// </summary>
        private USBEncryptedMigrateTaskBackupService()
        {
            this.machineDatabasePath = Path.Combine(PublicData.Instance.PCMProgramDataPath, machineDatabaseFileName);
            taskQueue = Queue.Synchronized(new Queue());
            TaskWorker.DoWork += TaskWorker_DoWork;
            TaskWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns false for a null or empty password and then leaves the existing connection
        /// string and keys as they were. The plain copy of the password is wiped whether or not it
        /// was used.
        /// </summary>
        public bool Init(SecureString str)
        {
            bool result = false;
            if (str != null)
            {
                string key = str.GetPlainStringFromSecureString();
                if (!string.IsNullOrEmpty(key))
                {
                    // The same password serves as the SQLite database password and, in the next
                    // lines, as key material for CryptoKey and dbKey.
                    this.machineDatabaseConnectString = string.Format("Data Source ={0}; Version = 3; Password ={1}; ", machineDatabasePath, key);
                    // VerifyPassword builds a SymmetricKey with the same arguments, so a matching
                    // password reproduces this key exactly.
                    this.CryptoKey = new SymmetricKey(key, @"LDM_9D1C1645-88B4-4961-89E6-438D4915DD97", 16);
                    this.dbKey = key.GetSecureStringFromPlaintring(true, false);
                    result = true;
                }

                key.DestroyPlainString();
            }

            return result;
        }

        /// <summary>
        /// Drains the queue completely and then sleeps on taskSignal. Each handler runs inside its
        /// own try/catch, so an exception is logged and the loop moves on. Queue items that are not
        /// the expected tuple type are dropped without a log entry.
        /// </summary>
        private void TaskWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as BackgroundWorker;

            while (!bw.CancellationPending)
            {
                while (this.taskQueue.Count > 0)
                {
                    Tuple<object, Action<object>> tuple = this.taskQueue.Dequeue() as Tuple<object, Action<object>>;
                    if (tuple != null)
                    {
                        try
                        {
                            Action<object> action = tuple.Item2;
                            object data = tuple.Item1;
                            action(data);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("USBMigrateTaskBackupService::TaskWorker_DoWork: {0}", ex.Message);
                        }
                    }
                }

                // Checking cancellation again here keeps the worker from blocking on WaitOne after
                // a stop has been requested.
                if (!bw.CancellationPending)
                {
                    this.taskSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// The callback receives true when the machine database file exists. That file's existence
        /// is the only test this class uses for an unfinished session.
        /// </summary>
        public void CheckIfExistUnfinishedTaskAsync(Action<bool> action)
        {
            Logger.Debug("task queue length:{0}", this.taskQueue.Count);
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(action, this.CheckIfExistUnfinishedTask));
            this.taskSignal.Set();
        }

        /// <summary>
        /// The callback runs through BeginInvoke, so it executes on a thread-pool thread and the
        /// worker does not wait for it.
        /// </summary>
        private void CheckIfExistUnfinishedTask(object obj)
        {
            Action<bool> action = obj as Action<bool>;
            if (action != null)
            {
                if (CoreLongPathHelper.Instance.FileExists(this.machineDatabasePath))
                {
                    action.BeginInvoke(true, null, null);
                }
                else
                {
                    action.BeginInvoke(false, null, null);
                }
            }
        }

        /// <summary>
        /// Queues UpdateUSBName. The optional callback receives the outcome; when it is null, the
        /// caller gets no result.
        /// </summary>
        public void UpdateUSBNameAsync(string sessionID, string usbName, Action<bool> callback = null)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["sessionID"] = sessionID;
            dicParam["usbName"] = usbName;
            dicParam["callback"] = callback;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.UpdateUSBName));
            this.taskSignal.Set();
        }

        /// <summary>
        /// 更新Session状态中的USB存储名称
        /// </summary>
        private void UpdateUSBName(object obj)
        {
            // The callback receives false without touching the database when either argument is
            // empty or the dictionary is missing.
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            var sessionID = string.Empty;
            var usbName = string.Empty;
            Action<bool> callback = null;
            var result = false;

            if (dicParam != null)
            {
                sessionID = (string)dicParam["sessionID"];
                usbName = (string)dicParam["usbName"];
                callback = (Action<bool>)dicParam["callback"];
                if (string.IsNullOrEmpty(usbName) || string.IsNullOrEmpty(sessionID))
                {
                    Logger.Error("USBMigrateTaskBackupService::CheckIfExistMatchedUnfinishedTaskOnUSBDevice params illegal");
                }
                else
                {
                    result = this.UpdateDBUSBName(sessionID, usbName);
                }
            }
            if (callback != null)
            {
                callback.BeginInvoke(result, null, null);
            }
        }

        /// <summary>
        /// Rewrites the encrypted USB name in the header row. The where clause compares against the
        /// encrypted form of the session id, so it finds the row only if encrypting the same id
        /// gives the same text it gave when SaveTask wrote the row.
        /// </summary>
        private bool UpdateDBUSBName(string sessionId, string usbName)
        {
            bool result = false;

            var sql = "update tb_session_header set USBName = @usbName where SessionID = @sessionId";
            var dbConnection = new SQLiteConnection(this.machineDatabaseConnectString);
            var sqliteCmd = new SQLiteCommand(sql, dbConnection);
            try
            {
                sqliteCmd.Parameters.AddWithValue("@usbName", Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(usbName), this.CryptoKey)));
                sqliteCmd.Parameters.AddWithValue("@sessionId", Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(sessionId), this.CryptoKey)));
                dbConnection.Open();
                sqliteCmd.ExecuteNonQuery();
                // The affected-row count is not checked, so the result is true whenever the
                // statement runs, even when no row matched.
                result = true;
            }
            catch (Exception ex)
            {
                // Failures such as a missing file or a wrong password are logged at Debug level
                // and give false.
                Logger.Debug("try read backup session failed:{0}", ex.Message);
            }
            finally
            {
                sqliteCmd.Dispose();
                dbConnection.Close();
            }

            return result;
        }
        /// <summary>
        /// Queues LoadTaskItems. The task folder is passed along, but the handler reads only the
        /// machine database.
        /// </summary>
        public void LoadTaskItemsAsync(string sessionId, string taskFolder, Action<List<FileItem>> callBack)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["sessionId"] = sessionId;
            dicParam["taskFolder"] = taskFolder;
            dicParam["callBack"] = callBack;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.LoadTaskItems));
            this.taskSignal.Set();
        }
        /// <summary>
        /// Reads the content rows for one session from the machine database, decrypts the text
        /// columns and casts the integer columns to their enums. The list is not cleared when an
        /// exception occurs, so the callback may receive the rows read before it. A missing
        /// database file gives an empty list.
        /// </summary>
        private void LoadTaskItems(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            var sessionId = string.Empty;
            var task_folder = string.Empty;
            Action<List<FileItem>> callBack = null;
            var unFinishedTasks = new List<FileItem>();

            if (dicParam != null)
            {
                sessionId = (string)dicParam["sessionId"];
                task_folder = (string)dicParam["taskFolder"];
                callBack = (Action<List<FileItem>>)dicParam["callBack"];
                if (!string.IsNullOrEmpty(sessionId) || callBack != null)
                {
                    try
                    {
                        if (File.Exists(this.machineDatabasePath))
                        {
                            // Columns are named explicitly, so the reader indexes follow this list
                            // rather than the table order: LastWriteTime is index 8 here even
                            // though the table declares CategoryType before it.
                            var sql = "select SessionID,ID,Name,SourcePath,Size,FileStatus,ErrorType,Type, LastWriteTime, CategoryType, DstPath from tb_session_content where SessionID = @SessionId";
                            var dbConnection = new SQLiteConnection(this.machineDatabaseConnectString);
                            var sqliteCmd = new SQLiteCommand(sql, dbConnection);
                            // The session id is bound encrypted, as it is stored.
                            sqliteCmd.Parameters.AddWithValue("@SessionId", Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(sessionId), this.CryptoKey)));
                            dbConnection.Open();

                            SQLiteDataReader reader = sqliteCmd.ExecuteReader();
                            while (reader.Read())
                            {
                                // The FileItem is built with a null argument and then filled field
                                // by field from the row.
                                FileItem unfinishedItem = new FileItem(null);

                                unfinishedItem.SessionId = Encoding.UTF8.GetString(CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(0)), this.CryptoKey));
                                unfinishedItem.ID = Encoding.UTF8.GetString(CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(1)), this.CryptoKey));
                                unfinishedItem.Name = Encoding.UTF8.GetString(CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(2)), this.CryptoKey));
                                unfinishedItem.SrcPath = Encoding.UTF8.GetString(CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(3)), this.CryptoKey));

                                unfinishedItem.Size = reader.GetInt64(4);
                                unfinishedItem.FileStatus = (USBFileStatus)reader.GetInt64(5);
                                unfinishedItem.ErrorType = (USBFileErrorType)reader.GetInt64(6);
                                unfinishedItem.Type = (CoreItemType)reader.GetInt64(7);

                                // LastWriteTime is stored as text in the "yyyy-MM-dd HH:mm:ss.fff"
                                // format written by AppendSessionContent, and GetDateTime parses
                                // it back into a DateTime.
                                unfinishedItem.LastWriteTime = reader.GetDateTime(8);
                                unfinishedItem.CategoryType = (CoreCategoryType)reader.GetInt64(9);
                                unfinishedItem.DstPath = Encoding.UTF8.GetString(CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(10)), this.CryptoKey));

                                unFinishedTasks.Add(unfinishedItem);
                            }

                            sqliteCmd.Dispose();
                            dbConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("USBMigrateTaskBackupService::LoadTaskItems got exception: {0}", ex.Message);
                    }
                }
            }

            if (callBack != null)
            {
                callBack.BeginInvoke(unFinishedTasks, null, null);
            }
        }

        /// <summary>
        /// Queues LoadSessionContentByTaskFolder. The callback receives the decrypted items and the
        /// user folder.
        /// </summary>
        public void LoadSessionContentByTaskFolderAsync(string taskFolder, Action<List<IEncryptedFileItem>, string> callback)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["taskFolder"] = taskFolder;
            dicParam["callback"] = callback;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.LoadSessionContentByTaskFolder));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Reads every row of the content database on the drive and decrypts each one, using dbKey
        /// to open the file and CryptoKey for the fields. It also returns the user folder from the
        /// first header row. Missing folders or files give an empty list and an empty user folder;
        /// a read that fails (a wrong key, a locked file, a bad row) gives an empty list too.
        /// </summary>
        public void LoadSessionContentByTaskFolder(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            var task_folder = string.Empty;
            Action<List<IEncryptedFileItem>, string> callback = null;
            var unFinishedTasks = new List<IEncryptedFileItem>();
            var userFolder = string.Empty;

            if (dicParam != null)
            {
                task_folder = (string)dicParam["taskFolder"];
                callback = (Action<List<IEncryptedFileItem>, string>)dicParam["callback"];
                if (!string.IsNullOrEmpty(task_folder) && callback != null && Directory.Exists(task_folder))
                {
                    // This is the same .lma path that SaveTask, SyncDBtoUSB, SyncUSBDBtoMachine
                    // and IsPasswordCorrect use for the drive's database file.
                    var dbFilePath = Path.Combine(task_folder, ".lma\\" + usbDatabaseFileName);

                    try
                    {
                        if (File.Exists(dbFilePath))
                        {
                            // The password comes from dbKey, which Init sets. It must match the
                            // password the drive's database was created with.
                            string connStr = string.Format("Data Source ={0}; Version = 3; Password ={1}; ", dbFilePath, dbKey.GetPlainStringFromSecureString());

                            var getUserFolderSql = "select UserFolder from tb_session_header limit 1";
                            var loadItemsSql = "select SessionID,ID,Name,SourcePath,Size,FileStatus,ErrorType,Type, LastWriteTime, CategoryType, DstPath, SegmentList from tb_session_content";
                            var dbConnection = new SQLiteConnection(connStr);
                            var sqliteCmd = new SQLiteCommand(loadItemsSql, dbConnection);
                            var getUserFolderCmd = new SQLiteCommand(getUserFolderSql, dbConnection);

                            dbConnection.Open();

                            var reader = sqliteCmd.ExecuteReader();
                            while (reader.Read())
                            {
                                var sessionIdBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(0)), this.CryptoKey);
                                var sessionId = Encoding.UTF8.GetString(sessionIdBytes);
                                var idBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(1)), this.CryptoKey);
                                var id = Encoding.UTF8.GetString(idBytes);
                                var nameBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(2)), this.CryptoKey);
                                var name = Encoding.UTF8.GetString(nameBytes);
                                var srcPathBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(3)), this.CryptoKey);
                                var srcPath = Encoding.UTF8.GetString(srcPathBytes);
                                var dstPathBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(10)), this.CryptoKey);
                                var dstPath = Encoding.UTF8.GetString(dstPathBytes);
                                // SegmentList holds the item's FileSegment list as JSON, encrypted
                                // and Base64 encoded. AppendSessionContent and BatchUpdate write
                                // it that way, and here it is decoded in the reverse order.
                                var segmentListBytes = CryptoHelper.Decrypt(Convert.FromBase64String(reader.GetString(11)), this.CryptoKey);
                                var segmentList = JsonConvert.DeserializeObject<List<FileSegment>>(Encoding.UTF8.GetString(segmentListBytes));

                                EncryptedFileItem unfinishedItem = new EncryptedFileItem(new FileItem(null) {
                                    SessionId = sessionId,
                                    ID = id,
                                    Name = name,
                                    SrcPath = srcPath,
                                    Size = reader.GetInt64(4),
                                    FileStatus = (USBFileStatus)reader.GetInt64(5),
                                    ErrorType = (USBFileErrorType)reader.GetInt64(6),
                                    Type = (CoreItemType)reader.GetInt64(7),
                                    LastWriteTime = reader.GetDateTime(8),
                                    CategoryType = (CoreCategoryType)reader.GetInt64(9),
                                    DstPath = dstPath
                                }, segmentList);

                                unFinishedTasks.Add(unfinishedItem);
                            }

                            // Only the first header row is read. SaveTask writes one header row
                            // per database, after first deleting the old machine database.
                            var userFolderReader = getUserFolderCmd.ExecuteReader();

                            if (userFolderReader.Read())
                            {
                                var userFolderBytes = CryptoHelper.Decrypt(Convert.FromBase64String(userFolderReader.GetString(0)), this.CryptoKey);
                                userFolder = Encoding.UTF8.GetString(userFolderBytes);
                            }

                            getUserFolderCmd.Dispose();
                            sqliteCmd.Dispose();
                            dbConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        unFinishedTasks.Clear();
                        Logger.Error("USBMigrateTaskBackupService::LoadSessionContentByTaskFolder got exception: {0}", ex.Message);
                    }
                }
            }

            if (callback != null)
            {
                // The list and the user folder go to the callback through BeginInvoke, so the
                // worker continues without waiting for the callback to finish.
                callback.BeginInvoke(unFinishedTasks, userFolder, null, null);
            }
        }

        /// <summary>
        /// Queues SyncUSBDBtoMachine, which copies the drive's database over the machine database.
        /// </summary>
        public void SyncUSBDBtoMachineAsync(string taskFolder, Action<bool> callback)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["taskFolder"] = taskFolder;
            dicParam["callback"] = callback;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.SyncUSBDBtoMachine));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Replaces the machine database with a copy of the drive's database. The old file is
        /// deleted first because File.Copy without the overwrite flag throws when the target
        /// exists. If the source is missing, the machine copy is already gone and the callback
        /// receives false. Unlike most handlers, this one invokes the callback synchronously on the
        /// worker, so a slow callback holds up the queue.
        /// </summary>
        private void SyncUSBDBtoMachine(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;
            
            var task_folder = string.Empty;
            Action<bool> callback = null;

            // A missing dictionary returns without any callback, because the callback is stored
            // inside that dictionary.
            if (dicParam == null)
            {
                Logger.Error("SyncUSBDBtoMachine|dicparam cannot be null");
                return;
            }

            task_folder = dicParam["taskFolder"] as string;
            callback = dicParam["callback"] as Action<bool>;
            if (string.IsNullOrEmpty(task_folder))
            {
                if (callback != null)
                {
                    callback.Invoke(false);
                }
                return;
            }

            // Path of the content database on the drive. It is the source of the copy and stays
            // untouched.
            var srcDBFile = Path.Combine(task_folder, @".lma\" + usbDatabaseFileName);

            if (File.Exists(this.machineDatabasePath))
            {
                try
                {
                    // A delete that fails, for example because a pooled connection still holds the
                    // file, ends the sync with false before any copy is attempted.
                    File.Delete(this.machineDatabasePath);
                }
                catch (Exception)
                {
                    Logger.Error("got exception when delete machine db file");

                    if (callback != null)
                    {
                        callback.Invoke(false);
                    }
                    return;
                }
            }

            if (File.Exists(srcDBFile))
            {
                try
                {
                    File.Copy(srcDBFile, this.machineDatabasePath);

                    if (callback != null)
                    {
                        callback.Invoke(true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("got exception when copying db file to machine: {0}", ex.Message);

                    if (callback != null)
                    {
                        callback.Invoke(false);
                    }
                }
            }
            else if (callback != null)
            {
                callback.Invoke(false);
            }
        }

        /// <summary>
        /// Queues SyncDBtoUSB, the mirror of SyncUSBDBtoMachine with source and target swapped.
        /// </summary>
        public void SyncDBtoUSBAsync(string taskFolder, Action<bool> callback)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["taskFolder"] = taskFolder;
            dicParam["callback"] = callback;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.SyncDBtoUSB));
            this.taskSignal.Set();
        }

        // 同步本地的数据库到u盘中去
        private void SyncDBtoUSB(object obj)
        {
            // The result goes to the callback synchronously on the worker thread: true only when
            // the copy completes.
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            var task_folder = string.Empty;
            Action<bool> callback = null;

            if (dicParam == null)
            {
                Logger.Error("SyncDBtoUSB cannot be null");
                return;
            }

            task_folder = dicParam["taskFolder"] as string;
            callback = dicParam["callback"] as Action<bool>;
            if (string.IsNullOrEmpty(task_folder))
            {
                if (callback != null)
                {
                    callback.Invoke(false);
                }
                return;
            }

            // The target is the content database on the drive. An existing copy is deleted first
            // so File.Copy can create the file again.
            var tarDBFile = Path.Combine(task_folder, @".lma\" + usbDatabaseFileName);

            if (File.Exists(tarDBFile))
            {
                try
                {
                    File.Delete(tarDBFile);
                }
                catch (Exception)
                {
                    Logger.Error("got exception when delete db file");

                    if (callback != null)
                    {
                        callback.Invoke(false);
                    }
                    return;
                }
            }

            // When there is no machine database, the drive's old copy has already been deleted and
            // nothing replaces it, and the callback receives false.
            if (File.Exists(this.machineDatabasePath))
            {
                try
                {
                    File.Copy(this.machineDatabasePath, tarDBFile);

                    if (callback != null)
                    {
                        callback.Invoke(true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("got exception when copying db file to usb: {0}", ex.Message);

                    if (callback != null)
                    {
                        callback.Invoke(false);
                    }
                }
            }
            else if (callback != null)
            {
                callback.Invoke(false);
            }
        }

        /// <summary>
        /// Queues IsPasswordCorrect. The password travels as a plain string inside the dictionary
        /// until the handler runs.
        /// </summary>
        public void IsPasswordCorrectAsync(string password, string taskFolder, Action<bool> callback)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["password"] = password;
            dicParam["taskFolder"] = taskFolder;
            dicParam["callback"] = callback;
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.IsPasswordCorrect));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Checks that the arguments are present and that the drive's database file exists, then
        /// hands off to VerifyPassword. Each outcome goes to the callback synchronously on the
        /// worker.
        /// </summary>
        private void IsPasswordCorrect(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            var password = string.Empty;
            var task_folder = string.Empty;
            Action<bool> callback = null;
            
            if (dicParam == null)
            {
                Logger.Error("IsPasswordCorrect| dicparam cannot be null");
                if (callback != null)
                {
                    callback.Invoke(false);
                }
                return;
            }

            password = dicParam["password"] as string;
            task_folder = dicParam["taskFolder"] as string;
            callback = dicParam["callback"] as Action<bool>;

            // An empty password or task folder fails without opening any file.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(task_folder))
            {
                Logger.Error("IsPasswordCorrect| password and taskFolder cannot be null");
                if (callback != null)
                {
                    callback.Invoke(false);
                }
                return;
            }

            var dbFilePath = Path.Combine(task_folder, @".lma\" + usbDatabaseFileName);
            if (!File.Exists(dbFilePath))
            {
                Logger.Error("IsPasswordCorrect| DB file is not exist");
                if (callback != null)
                {
                    callback.Invoke(false);
                }
                return;
            }
            
            if (this.VerifyPassword(password, dbFilePath))
            {
                if (callback != null)
                {
                    callback.Invoke(true);
                }
            }
            else
            {
                if (callback != null)
                {
                    callback.Invoke(false);
                }
            }

            // Wipes the plain password string after the callback has run.
            password.DestroyPlainString();
        }

        /// <summary>
        /// A password passes two tests. First, the drive's encrypted SQLite file must open with it,
        /// because a wrong password makes Open or the query throw. Second, the stored verify code
        /// must decrypt under the key derived from the password into the known text. Any exception,
        /// an empty header, or text that does not match gives false.
        /// </summary>
        private bool VerifyPassword(string password, string dbFilePath)
        {
            var isPasswordCorrect = false;

            var passwordVerifyCode = string.Empty;

            try
            {
                if (File.Exists(dbFilePath))
                {
                    // The connection string carries the candidate password, not the one set by
                    // Init, so this check works before Init or with a different password.
                    string connStr = string.Format("Data Source ={0}; Version = 3; Password ={1};", dbFilePath, password);
                    var sql = "select PasswordVerifyCode from tb_session_header limit 1";
                    var dbConnection = new SQLiteConnection(connStr);
                    var sqliteCmd = new SQLiteCommand(sql, dbConnection);
                    dbConnection.Open();
                    SQLiteDataReader readers = sqliteCmd.ExecuteReader();
                    if (readers.Read())
                    {
                        passwordVerifyCode = readers.GetString(0);
                    }

                    sqliteCmd.Dispose();
                    dbConnection.Close();
                }

                // An empty header table leaves passwordVerifyCode empty, which gives false without
                // any decryption.
                if (!string.IsNullOrEmpty(passwordVerifyCode))
                {
                    // These are the same arguments Init uses for CryptoKey. If the password is
                    // right, symKey equals the key that encrypted the code in SaveTask.
                    var symKey = new SymmetricKey(password, @"LDM_9D1C1645-88B4-4961-89E6-438D4915DD97", 16);
                    var codeBytes = CryptoHelper.Decrypt(Convert.FromBase64String(passwordVerifyCode), symKey);
                    var text = Encoding.UTF8.GetString(codeBytes);

                    // A wrong key either throws inside Decrypt, which the catch turns into false,
                    // or produces other text that fails this comparison.
                    if (!string.IsNullOrEmpty(text) && text == USBEncryptedMigrateTaskBackupService.PasswordVerifyCode)
                    {
                        isPasswordCorrect = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log message names LoadTaskItems, but the failure came from password
                // verification.
                Logger.Error("USBMigrateTaskBackupService::LoadTaskItems got exception: {0}", ex.Message);
            }

            return isPasswordCorrect;
        }

        /// <summary>
        /// Returns whether the request was queued, not whether it was saved; the save result comes
        /// later through the callback. An empty fileList passes this check, but SaveTask then
        /// rejects it and the callback receives false.
        /// </summary>
        public bool SaveTaskAsync(List<IEncryptedFileItem> fileList, string taskFolder, string sessionId, USBTransferMode mode, string usbName, string userFolder, Action<bool> callback = null)
        {
            var ret = false;
            if (fileList != null && !string.IsNullOrEmpty(taskFolder) && !string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(usbName) && !string.IsNullOrEmpty(userFolder))
            {
                Dictionary<string, object> dicParam = new Dictionary<string, object>();
                dicParam["fileList"] = fileList;
                dicParam["taskFolder"] = taskFolder;
                dicParam["sessionId"] = sessionId;
                dicParam["callback"] = callback;
                dicParam["USBTransferMode"] = mode;
                dicParam["usbName"] = usbName;
                dicParam["userFolder"] = userFolder;

                this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.SaveTask));
                this.taskSignal.Set();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Writes a new session into the machine database. In both OldPC modes it deletes any
        /// existing machine database and then creates the tables, the content rows with their
        /// unique index, and finally the header row. For any other mode nothing is written, yet the
        /// callback still receives true. The drive receives this data only later, through
        /// SyncDBtoUSB.
        /// </summary>
        private void SaveTask(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            List<IEncryptedFileItem> fileList = null;
            var task_folder = string.Empty;
            var sessionId = string.Empty;
            var usbName = string.Empty;
            var userFolder = string.Empty;
            Action<bool> callback = null;
            USBTransferMode mode = default(USBTransferMode);
            bool isSavedSucceed = false;

            if (dicParam != null)
            {
                fileList = (List<IEncryptedFileItem>)dicParam["fileList"];
                task_folder = (string)dicParam["taskFolder"];
                sessionId = (string)dicParam["sessionId"];
                callback = (Action<bool>)dicParam["callback"];
                mode = (USBTransferMode)dicParam["USBTransferMode"];
                usbName = (string)dicParam["usbName"];
                userFolder = (string)dicParam["userFolder"];
                if (fileList == null || fileList.Count <= 0)
                {
                    Logger.Error("fileList cannot be null or empty");
                }
                else if (!string.IsNullOrEmpty(task_folder) && !string.IsNullOrEmpty(sessionId))
                {
                    // A missing task folder is only logged. Directory.CreateDirectory below builds
                    // the whole path, so the folder and its .lma subfolder are created anyway.
                    if (!Directory.Exists(task_folder))
                    {
                        Logger.Error("taskFolder does not exist");
                    }

                    var dbFolder = Path.Combine(task_folder, @".lma");
                    var dbFilePath = Path.Combine(task_folder, @".lma\" + usbDatabaseFileName);

                    try
                    {
                        if (!Directory.Exists(dbFolder))
                        {
                            Directory.CreateDirectory(dbFolder);
                        }

                        // Only a backup from the old PC deletes the drive's database file, because
                        // the new session replaces it. MigrateFromOldPC leaves that file in place.
                        if (mode == USBTransferMode.BackupFromOldPC)
                        {
                            // delete usb dbfile if exist
                            if (File.Exists(dbFilePath))
                            {
                                File.Delete(dbFilePath);
                            }
                        }

                        // Deleting the machine database is what makes the plain CREATE TABLE
                        // statements below work: they have no IF NOT EXISTS, so an existing table
                        // would throw and the save would report false.
                        if (File.Exists(this.machineDatabasePath))
                        {
                            if (mode == USBTransferMode.BackupFromOldPC || mode == USBTransferMode.MigrateFromOldPC)
                            {
                                // delete machine dbfile if exist
                                File.Delete(this.machineDatabasePath);
                            }
                        }
                        var encryptedSessionId = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(sessionId), this.CryptoKey));
                        var encryptedUserFolder = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(userFolder), this.CryptoKey));
                        var encryptedUsbName = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(usbName), this.CryptoKey));
                        // The verify code is encrypted with CryptoKey, the same key VerifyPassword
                        // later rebuilds from the password.
                        var encryptedPasswordVerifyCode = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(USBEncryptedMigrateTaskBackupService.PasswordVerifyCode), this.CryptoKey));

                        if (mode == USBTransferMode.BackupFromOldPC || mode == USBTransferMode.MigrateFromOldPC)
                        {
                            var createDBSql = @"insert into tb_session_header (SessionID, SessionType, USBName, UserFolder, PasswordVerifyCode) values (@sessionId, @sessionType, @usbName, @userFolder, @passwordVerifyCode)";
                            // SQLite creates the database file when this connection opens, using
                            // the password from the connection string.
                            using (var dbConnection = new SQLiteConnection(this.machineDatabaseConnectString))
                            {
                                dbConnection.Open();
                                // Order matters: the content table must exist before
                                // AppendSessionContent inserts into it, and the header is written
                                // last. If any step throws, the using block closes the connection
                                // and the catch reports false.
                                this.CreateSessionHeaderTable(dbConnection);
                                this.CreateSessionContentTable(dbConnection);
                                this.AppendSessionContent(dbConnection, fileList, sessionId);

                                using (SQLiteCommand createDBCmd = new SQLiteCommand(createDBSql, dbConnection))
                                {
                                    createDBCmd.Parameters.AddWithValue("@sessionId", encryptedSessionId);
                                    // The SessionType column stores the USBTransferMode value as
                                    // an integer.
                                    createDBCmd.Parameters.AddWithValue("@sessionType", (int)mode);
                                    createDBCmd.Parameters.AddWithValue("@usbName", encryptedUsbName);
                                    createDBCmd.Parameters.AddWithValue("@userFolder", encryptedUserFolder);
                                    createDBCmd.Parameters.AddWithValue("@passwordVerifyCode", encryptedPasswordVerifyCode);
                                    createDBCmd.ExecuteNonQuery();
                                }
                            }
                        }
                        isSavedSucceed = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("USBMigrateTaskBackupService::SaveTask got exception:{0}", ex.Message);
                    }
                }
            }

            if (callback != null)
            {
                callback.BeginInvoke(isSavedSucceed, null, null);
            }
        }

        /// <summary>
        /// Queues one status update. It is not written at once: it waits in fileItemsToUpdate until
        /// a batch is flushed, and only then does its callback run.
        /// </summary>
        public void UpdateTaskItemStatusAsync(IEncryptedFileItem fileItem, string sessionId, string taskFolder, Action<bool> callback = null)
        {
            Dictionary<string, object> dicParam = new Dictionary<string, object>();
            dicParam["fileItem"] = fileItem;
            dicParam["sessionId"] = sessionId;
            dicParam["taskFolder"] = taskFolder;
            dicParam["callback"] = callback;

            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(dicParam, this.UpdateTaskItemStatus));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Adds the update to the buffer and flushes when the buffer exceeds batchLength, which is
        /// at the 21st entry. For example, 20 waiting updates stay unwritten until one more arrives
        /// or until OnFinishedTransfer or RenameAbortedTaskFolder flushes them.
        /// </summary>
        private void UpdateTaskItemStatus(object obj)
        {
            Dictionary<string, object> dicParam = obj as Dictionary<string, object>;

            if (dicParam != null)
            {
                fileItemsToUpdate.Enqueue(dicParam);
                if (fileItemsToUpdate.Count > batchLength)
                {
                    BatchUpdate();
                }
            }
        }

        /// <summary>
        /// Takes up to 21 buffered updates and writes them to the machine database inside one
        /// transaction, finding each row by its encrypted ID. An entry with a missing item, session
        /// id or folder stops the loop, so it and every later entry are reported false while the
        /// earlier ones are committed and reported true. For example, if the 5th of 21 entries
        /// lacks a session id, entries 1 to 4 get true and 5 to 21 get false. An entry whose folder
        /// no longer exists is skipped and reported false.
        /// </summary>
        private void BatchUpdate()
        {
            var tempList = new List<Dictionary<string, object>>();
            var updated = new List<Dictionary<string, object>>();
            try
            {
                for (int i = 0; i <= batchLength && fileItemsToUpdate.Count > 0; i++)
                {
                    var dicParam = fileItemsToUpdate.Dequeue() as Dictionary<string, object>;
                    if (dicParam != null)
                    {
                        tempList.Add(dicParam);
                    }

                }
                using (var dbConnection = new SQLiteConnection(this.machineDatabaseConnectString))
                {
                    // If Init has not run, the connection string is empty and Open throws. The
                    // catch then reports false to every dequeued entry.
                    dbConnection.Open();

                    // update db file
                    var transaction = dbConnection.BeginTransaction();

                    foreach (var dicParam in tempList)
                    {
                        var fileItem = (IEncryptedFileItem)dicParam["fileItem"];
                        var sessionId = (string)dicParam["sessionId"];
                        // The session id and folder are used only for validation; the update
                        // statement matches on the item ID alone.
                        var task_folder = (string)dicParam["taskFolder"];
                        var callback = (Action<bool>)dicParam["callback"];

                        if (fileItem == null || string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(task_folder))
                        {
                            Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus param illegal");
                            break;
                        }

                        if (!Directory.Exists(task_folder))
                        {
                            Logger.Debug("USBMigrateTaskBackupService::UpdateTaskItemStatus task folder does not exist : {0}", task_folder);
                            Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus task folder does not exist");
                            continue;
                        }

                        var text = JsonConvert.SerializeObject(fileItem.Segments);
                        var encryptedSegmentList = string.Empty;
                        encryptedSegmentList = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(text), this.CryptoKey));
                        // Matching on the encrypted ID relies on the unique index that
                        // AppendSessionContent builds on ID, so each update touches at most one
                        // row.
                        var encryptedItemId = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(fileItem.OriginalItem.ID), this.CryptoKey));
                        var updateFileStatusSql = "update tb_session_content set ErrorType = @errorType, FileStatus = @fileStatus, SegmentList = @segmentList where ID = @item_id";

                        using (var sqliteCmd = new SQLiteCommand(updateFileStatusSql, dbConnection))
                        {
                            sqliteCmd.Parameters.AddWithValue("@errorType", fileItem.OriginalItem.ErrorType);
                            sqliteCmd.Parameters.AddWithValue("@fileStatus", fileItem.OriginalItem.FileStatus);
                            sqliteCmd.Parameters.AddWithValue("@segmentList", encryptedSegmentList);
                            sqliteCmd.Parameters.AddWithValue("@item_id", encryptedItemId);
                            sqliteCmd.ExecuteNonQuery();
                        }
                        updated.Add(dicParam);
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                updated.Clear();
                Logger.Error("USBMigrateTaskBackupService::UpdateTaskItemStatus got exception: {0}", ex.Message);
            }
            // Each update's callback hears whether its row was written; the batch is one
            // transaction, so after an exception none was.
            tempList.ForEach(dicParam => ((Action<bool>)dicParam["callback"])?.BeginInvoke(updated.Contains(dicParam), null, null));
        }

        /// <summary>
        /// Queues a flush of the remaining buffered updates followed by the callback. Queue order
        /// guarantees that every earlier UpdateTaskItemStatusAsync call has reached the buffer
        /// before this flush runs.
        /// </summary>
        public void OnFinishedTransferAsync(Action callback)
        {
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(callback, this.OnFinishedTransfer));
            this.taskSignal.Set();
        }

        /// <summary>
        /// BatchUpdate runs even when the buffer is empty, and the callback runs after it, so the
        /// callback sees every earlier update either written or reported.
        /// </summary>
        private void OnFinishedTransfer(object obj)
        {
            Action callback = obj as Action;
            BatchUpdate();
            if (callback == null)
            {
                return;
            }
            callback.BeginInvoke(null, null);
        }

        /// <summary>
        /// Queues RenameAbortedTaskFolder for a task folder left by an interrupted transfer.
        /// </summary>
        public void RenameAbortedTaskFolderAsync(string taskFolder)
        {
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(taskFolder, this.RenameAbortedTaskFolder));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Flushes buffered updates first, because BatchUpdate skips entries whose task folder no
        /// longer exists and the move below would make the old path disappear. Then it moves the
        /// folder to the root of its drive under a name built from
        /// "Incomplete_encrypted_backup_at_" and the current local time, making up to 10 attempts.
        /// For example, a folder anywhere on drive E: ends up directly under E:\ with a
        /// yyyy-MM-dd_HH-mm-ss suffix.
        /// </summary>
        private void RenameAbortedTaskFolder(object obj)
        {
            BatchUpdate();
            var task_folder = obj as string;
            if (!string.IsNullOrEmpty(task_folder))
            {
                bool renamed = false;
                for (int i = 0; i < 10 && !renamed; i++)
                {
                    try
                    {
                        if (Directory.Exists(task_folder))
                        {
                            // Each attempt builds a new timestamp. Retries follow each other
                            // without a pause, so they usually fall within the same second and
                            // reuse the same name.
                            var newName = Path.Combine(Directory.GetDirectoryRoot(task_folder), string.Format(@"Incomplete_encrypted_backup_at_{0}", DateTime.Now.ToString(@"yyyy-MM-dd_HH-mm-ss")));

                            Directory.Move(task_folder, newName);

                            renamed = true;
                        }
                        else
                        {
                            // A folder that no longer exists ends the loop without a rename or an
                            // error log.
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        renamed = false;
                        Logger.Error("got exception when renaming taskfolder:{0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Queues RemoveMachineDB, so the delete happens after every earlier queued handler.
        /// </summary>
        public void RemoveMachineDBAsync()
        {
            this.taskQueue.Enqueue(new Tuple<object, Action<object>>(null, this.RemoveMachineDB));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Deletes the machine database with up to three attempts and a one-second pause after each
        /// failure. After the third failure only the log records it.
        /// </summary>
        public void RemoveMachineDB(object obj)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Closing pooled connections releases any handle on the file that would
                    // otherwise make File.Delete fail.
                    SQLiteConnection.ClearAllPools();
                    if (CoreLongPathHelper.Instance.FileExists(this.machineDatabasePath))
                    {
                        File.Delete(this.machineDatabasePath);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("exception when Cleaning USBMigrateTaskBackupService: {0}", e.Message);
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
          
        }

        /// <summary>
        /// Creates the header table in a new database. SessionID is the primary key, so a session
        /// id can appear only once in the header.
        /// </summary>
        private void CreateSessionHeaderTable(SQLiteConnection dbConnection)
        {
            string sql = @"CREATE TABLE `tb_session_header` (`SessionID`	TEXT NOT NULL,`SessionType`	INTEGER NOT NULL,`USBName`	TEXT NOT NULL,`UserFolder`	TEXT NOT NULL,`PasswordVerifyCode`	TEXT NOT NULL,PRIMARY KEY(`SessionID`)) ";
            this.ExecuteSql(sql, dbConnection);
        }

        private void CreateSessionContentTable(SQLiteConnection dbConnection)
        {
            // Creates the content table. The primary key covers SessionID and ID together, and
            // LastWriteTime is stored as TEXT in the format AppendSessionContent writes.
            string sql = @"CREATE TABLE `tb_session_content` (`SessionID`	TEXT NOT NULL,`ID`	TEXT NOT NULL,`Name`	TEXT NOT NULL,`SourcePath`	TEXT NOT NULL,`Size`	INTEGER NOT NULL,`FileStatus`	INTEGER NOT NULL,`ErrorType`	INTEGER NOT NULL,`Type`	INTEGER NOT NULL,`CategoryType`	INTEGER NOT NULL,`LastWriteTime`	TEXT NOT NULL,`DstPath`	TEXT NOT NULL,`SegmentList`	TEXT NOT NULL,PRIMARY KEY(`SessionID`,`ID`)) ";
            this.ExecuteSql(sql, dbConnection);
        }

        /// <summary>
        /// Inserts one encrypted row per non-null item inside a single transaction, then creates a
        /// unique index on ID. An insert that violates the key throws before Commit, so the
        /// exception reaches SaveTask's catch and the save reports false.
        /// </summary>
        private void AppendSessionContent(SQLiteConnection dbConnection, List<IEncryptedFileItem> fileList, string sessionId)
        {
            var insertSessionContentTransaction = dbConnection.BeginTransaction();
            var insertCmdSql = @"insert into tb_session_content (SessionID , ID, Name, SourcePath, Size, FileStatus, ErrorType,Type, LastWriteTime, CategoryType, DstPath, SegmentList) values (@sessionId , @id, @name, @sourcePath, @size, @FileStatus, @errorType, @type, @lastWriteTime, @categoryType, @dstPath, @SegmentList)";

            foreach (IEncryptedFileItem item in fileList)
            {
                if (item != null)
                {
                    // Every row stores the encrypted session id, which is how LoadTaskItems and
                    // UpdateDBUSBName can find rows by comparing against the encrypted form.
                    var encryptedSessionId = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(sessionId), this.CryptoKey));
                    var encryptedItemId = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(item.OriginalItem.ID), this.CryptoKey));
                    var encryptedName = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(item.OriginalItem.Name), this.CryptoKey));
                    var encryptedSrcPath = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(item.OriginalItem.SrcPath), this.CryptoKey));
                    var encryptedDstPath = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(item.OriginalItem.DstPath), this.CryptoKey));
                    var text = JsonConvert.SerializeObject(item.Segments);
                    var encryptedSegmentList = string.Empty;
                    encryptedSegmentList = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(text), this.CryptoKey));
                    SQLiteCommand sqliteCmd = new SQLiteCommand(insertCmdSql, dbConnection);

                    sqliteCmd.Parameters.AddWithValue("@sessionId", encryptedSessionId);
                    sqliteCmd.Parameters.AddWithValue("@id", encryptedItemId);
                    sqliteCmd.Parameters.AddWithValue("@name", encryptedName);
                    sqliteCmd.Parameters.AddWithValue("@sourcePath", encryptedSrcPath);
                    sqliteCmd.Parameters.AddWithValue("@size", item.OriginalItem.Size);
                    // Enums are stored as integers, and the readers cast them back with GetInt64.
                    sqliteCmd.Parameters.AddWithValue("@FileStatus", (int)item.OriginalItem.FileStatus);
                    sqliteCmd.Parameters.AddWithValue("@errorType", (int)item.OriginalItem.ErrorType);
                    sqliteCmd.Parameters.AddWithValue("@type", (int)item.OriginalItem.Type);
                    // Millisecond precision with no time zone; readers parse the value back with
                    // GetDateTime.
                    sqliteCmd.Parameters.AddWithValue("@lastWriteTime", item.OriginalItem.LastWriteTime.ToString(@"yyyy-MM-dd HH:mm:ss.fff"));
                    sqliteCmd.Parameters.AddWithValue("@categoryType", (int)item.OriginalItem.CategoryType);
                    sqliteCmd.Parameters.AddWithValue("@dstPath", encryptedDstPath);
                    sqliteCmd.Parameters.AddWithValue("@SegmentList", encryptedSegmentList);

                    sqliteCmd.ExecuteNonQuery();

                    sqliteCmd.Dispose();
                }
            }

            insertSessionContentTransaction.Commit();


            // The index is created only after the rows are committed. BatchUpdate relies on it
            // when it finds a row by its encrypted ID alone.
            var createUniqueIndexSql = @"CREATE UNIQUE INDEX `tb_session_content_id_index` ON `tb_session_content`(`ID` DESC)";

            this.ExecuteSql(createUniqueIndexSql, dbConnection);
        }

        /// <summary>
        /// Runs a statement that returns no rows. Any exception passes up to the caller, which is
        /// SaveTask's catch on every path shown.
        /// </summary>
        private void ExecuteSql(string sql, SQLiteConnection dbConnection)
        {
            SQLiteCommand sqliteCmd = new SQLiteCommand(sql, dbConnection);
            sqliteCmd.ExecuteNonQuery();
            sqliteCmd.Dispose();
        }
    }
}
