/*
 * Keeps a backup of one transfer session in a password-protected SQLite file. The file holds a
 * header row per session and one row per item, with each item's JSON encrypted under a key from
 * InitHelper and stored as Base64. Each public ...Async method wraps its arguments in an
 * AsyncController-derived parameter object, puts it with a handler on a synchronized queue and
 * sets an AutoResetEvent. A single BackgroundWorker loop then drains the queue in order, so all
 * database work runs one task at a time on that thread, and results reach callers through the
 * callbacks they pass in. Init must run first because it fixes the connect string, creates the
 * queue and starts the worker, and InitHelper must run before items are written or read.
 * Item-state updates collect in a shared buffer that the first queued update task flushes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Security;
using NLog;


namespace MigrationTool.Transfer.Services
{
    /// <summary>
    /// Input for LoadBackupSessionContent: the session to read and the callback that receives its
    /// items grouped by header id. Because it is an AsyncController, setting its cancel flag stops
    /// the row loop, and the callback then gets the cancel status and a null dictionary.
    /// </summary>
    class LoadSessionContentParam : AsyncController
    {
        // input param
        public string SessionID { get; set; }

        // callbacks
        public Action<ResultStatus, Dictionary<string, List<ItemContent>>> OnBackupSessionLoadCallback { get; set; }
    }

    /// <summary>
    /// Shape of the JSON stored in session_extra_info. SearchBackupSessionHeader deserializes it
    /// and reports an error status when BackupMessageMap is missing, while the three flags are
    /// copied into BackupSessionInfo as they are.
    /// </summary>
    class SessionHeaderInfo
    {
        public Dictionary<string, FolderMessageContent> BackupMessageMap { get; set; }
        public bool IsCustomizeMigration { get; set; }
        public bool SystemFolderFilesChosenInFastMigration { get; set; }
        public bool RecentFilesChosenInFastMigration { get; set; }
    }

    /// <summary>
    /// Singleton: every queue, buffer, key and connect string lives in the one instance returned by
    /// Instance, so all callers share the same worker thread and database file.
    /// </summary>
    public class TransferSessionBackupService
    {
        static private readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // instance
        static private TransferSessionBackupService instance = new TransferSessionBackupService();

        // background thread management
        private readonly AutoResetEvent taskSignal = new AutoResetEvent(false);
        /// <summary>
        /// Runs TaskHandler. Its CancellationPending flag is also checked inside the append, load
        /// and update loops, so stopping the worker halts those loops between rows.
        /// </summary>
        private BackgroundWorker TaskWorker = new BackgroundWorker() { };
        /// <summary>
        /// Synchronized queue of Tuple&lt;param, handler&gt; entries, created in Init.
        /// ResetDBAsync, CleanSessionAsync and Reset check it for null, but the other ...Async
        /// methods use it directly, so Init has to be called before them.
        /// </summary>
        private Queue taskQueue;

        // update buffer management
        private List<CoreItemInfo> updateActionsBuffer = new List<CoreItemInfo>();
        /// <summary>
        /// Guards only the swap and clear of updateActionsBuffer, so producers can keep adding
        /// while the worker writes a batch it has already taken.
        /// </summary>
        private object updateActionsLock = new object();
#pragma warning disable CS0420
        /// <summary>
        /// Controller attached to every queued item-state update. Cancelling sets cancel on the
        /// current instance and installs a fresh one, so tasks queued earlier hold the cancelled
        /// object and stop, while tasks queued later get the new one. It is volatile so each thread
        /// reads the latest reference.
        /// </summary>
        private volatile AsyncController updateActionsShareController = new AsyncController() { };
#pragma warning restore CS0420

        // Sqlite database file
        private string dbStorePath;
        /// <summary>
        /// Replaced by Init with the real file path and a hashed password. Each database method
        /// opens its own connection from this string.
        /// </summary>
        private string ConnectString { get; set; }
        /// <summary>
        /// Hash of the mark code that seeds cryptoKey in InitHelper.
        /// </summary>
        private string ContentMark { get; set; }

        /// <summary>
        /// Stays null until InitHelper runs, and also stays null if the hash comes back empty. It
        /// is used for every item encrypt and decrypt.
        /// </summary>
        private SymmetricKey cryptoKey = null;

        static public TransferSessionBackupService Instance
        {
            get { return instance; }
        }

        private TransferSessionBackupService()
        {
            // Init overwrites this connect string; among the shown calls, only a PreloadSQLite
            // made before Init opens the database with it.
            this.ConnectString = string.Format("Data Source={0}.tmp;Version=3;Password=1234;", this.dbStorePath);
        }

        /// <summary>
        /// Builds the item content key from a SHA-256 hash of markCode plus a fixed suffix, with
        /// appID and a size of 16 passed to SymmetricKey. The key is built before markCode and the
        /// hash are passed to DestroyPlainString, so the two steps must stay in this order.
        /// </summary>
        public void InitHelper(string markCode, string appID)
        {
            ContentMark = SHA256Helper.GetSHA256Hash(markCode + "MigrationContent");
            this.cryptoKey = String.IsNullOrEmpty(ContentMark) ? null : new SymmetricKey(ContentMark, appID, 16);
            SecureStringHelper.DestroyPlainString(markCode);
            SecureStringHelper.DestroyPlainString(ContentMark);
        }

        /// <summary>
        /// Runs the same probe query as Init and discards the outcome; a failure is only logged
        /// inside TryRead.
        /// </summary>
        public void PreloadSQLite()
        {
            this.TryRead();
        }

        /// <summary>
        /// The order matters: the connect string is set first, then the queue and worker are
        /// started, then the database is probed. A failed probe enqueues ResetDB, which needs the
        /// queue and a running worker. Init returns true on every path, so database health is
        /// reported only through OnDBConnectionResult.
        /// </summary>
        public bool Init(string markCode, string appID, string storePath, Action<bool> OnDBConnectionResult = null)
        {
            string DBPassword = null;
            // The password is derived only from markCode and a fixed suffix, so the same mark code
            // reopens the same file on a later run.
            DBPassword = SHA256Helper.GetSHA256Hash(markCode + "MigrationDB");
            // The database lives in a file named transferSession inside storePath; ResetDB deletes
            // exactly this path.
            this.dbStorePath = System.IO.Path.Combine(storePath, "transferSession");

            this.ConnectString = string.Format("Data Source={0};Version=3;Password={1};", this.dbStorePath, DBPassword);
            SecureStringHelper.DestroyPlainString(DBPassword);

            if (taskQueue == null)
            {
                // Created only once. A second Init keeps the existing queue and any tasks still
                // waiting in it.
                taskQueue = Queue.Synchronized(new Queue());
            }

            // prepare all event handlers
            TaskWorker.DoWork += TaskHandler;

            // start background worker
            if (!TaskWorker.IsBusy)
            {
                // The worker is started only if it is not already running, so calling Init again
                // does not start a second loop.
                TaskWorker.RunWorkerAsync();
            }

            // calling DB asynchronously to avoid potential block
            if (!this.TryRead())
            {
                // The probe fails when the file cannot be opened with this password or lacks the
                // header table. The file is then deleted on the worker thread, but the callback
                // below receives false at once, before that deletion has run.
                this.ResetDBAsync();
                OnDBConnectionResult?.Invoke(false);
            }
            else
            {
                OnDBConnectionResult?.Invoke(true);
            }

            return true;
        }

        /// <summary>
        /// Succeeds when the connection opens and tb_session_header exists, even if the table is
        /// empty, because only running the query matters. Any exception is logged at debug level
        /// and turned into false.
        /// </summary>
        private bool TryRead()
        {
            bool isSuccess = true;
            string commandText = "select * from tb_session_header limit 1";
            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            using (var cmd = new SQLiteCommand(commandText, dbConnection))
            {
                try
                {
                    dbConnection.Open();
                    // The reader is closed immediately because no row is read; only whether the
                    // query runs is tested.
                    cmd.ExecuteReader().Close();
                    isSuccess = true;
                }
                catch (Exception e)
                {
                    isSuccess = false;
                    Logger.Debug("try read backup session failed:{0}", e.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }

            return isSuccess;
        }

        // background callback handlers
        private void TaskHandler(object sender, DoWorkEventArgs e)
        {
            // Tasks run only when this handler is started by a BackgroundWorker after Init has
            // created the queue; otherwise it returns without looping.
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker == null || taskQueue == null)
            {
                return;
            }
            while (!worker.CancellationPending) // keeping polling until get signalled
            {
                while (taskQueue.Count > 0) // this thread will only service the queue till it becomes empty
                {
                    Helper.Tuple<object, Action<object>> taskAction;
                    // Count is checked again under SyncRoot because the loop condition above reads
                    // it outside the lock.
                    lock (taskQueue.SyncRoot)
                    {
                        taskAction = taskQueue.Count > 0 ? taskQueue.Dequeue() as Helper.Tuple<object, Action<object>> : null;
                    }
                    if (taskAction != null)
                    {
                        try
                        {
                            Action<object> currentAction = taskAction.Item2;
                            object actionParam = taskAction.Item1;

                            // do the actual task
                            currentAction(actionParam);
                        }
                        catch (Exception exception)
                        {
                            // A task that throws is logged and the loop moves to the next one. A
                            // handler given the wrong parameter type ends here through its
                            // ArgumentNullException.
                            Logger.Error("An error occur in backup session loop: {0}", exception.Message);
                        }
                    }
                }

                // going into standby mode here to consume the kernel object
                if (!worker.CancellationPending)
                {
                    // The event is auto-reset and every enqueue is followed by Set. A task added
                    // while the queue drains is either picked up by the inner loop or leaves the
                    // event set, so WaitOne returns at once.
                    taskSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// Deletes the database file, making up to 3 attempts 1 second apart. For example, if the
        /// first Delete throws, the error is logged, the thread sleeps 1000 ms and tries again, and
        /// a success breaks out. Tables are not recreated here; the next CleanSessionStorage or
        /// CreateNewSession builds them.
        /// </summary>
        private void ResetDB(object param = null)
        {
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    // Clears the pooled SQLite connections before deleting the file.
                    SQLiteConnection.ClearAllPools();
                    if (CoreLongPathHelper.Instance.FileExists(this.dbStorePath))
                    {
                        File.Delete(this.dbStorePath);
                    }
                }
                catch (Exception excetion)
                {
                    Logger.Error("an error ocurr when reseting backup session db: {0}", excetion.Message);
                    Thread.Sleep(1000);
                    continue;
                }

                break;
            }
        }

        #region DB handling

        // internal
        private void CreateSessionHeaderTable(SQLiteConnection dbConnection)
        {
            // One row per session keyed by session_id. create_time holds the UTC file-time ticks
            // written by SaveSessionHeader.
            const string createstmt = "CREATE TABLE `tb_session_header` (" +
                                       "`session_id`	TEXT NOT NULL," +
                                       "`session_category`	INTEGER NOT NULL," +
                                       "`session_owner`	TEXT NOT NULL," +
                                       "`session_extra_info`	TEXT NOT NULL," +
                                       "`create_time`	INTEGER NOT NULL," +
                                       "PRIMARY KEY(`session_id`)" +
                                       ") ";

            ExecuteSql(createstmt, dbConnection);
        }

        private void DropSessionHeaderTable(SQLiteConnection dbConnection)
        {
            // "if exists" lets this run on a new, empty file without failing.
            const string dropStmt = "drop table if exists tb_session_header";
            ExecuteSql(dropStmt, dbConnection);
        }

        private void CreateSessionContentTable(SQLiteConnection dbConnection)
        {
            // The composite key (session_id, item_id) makes a repeated item path within one
            // session fail on insert. transfer_error_str is nullable: inserts leave it NULL, and
            // updates write an empty string in place of null.
            const string createstmt = "CREATE TABLE `tb_session_content` (" +
                                      "`session_id`	TEXT NOT NULL," +
                                      "`item_id`	TEXT NOT NULL," +
                                      "`item_content`	TEXT NOT NULL," +
                                      "`item_state`	INTEGER NOT NULL," +
                                      "`transfer_error`	INTEGER NOT NULL," +
                                      "`transfer_error_str` TEXT," +
                                      "PRIMARY KEY(`session_id`,`item_id`)" +
                                      ") ";

            ExecuteSql(createstmt, dbConnection);
        }

        private void DropSessionContentTable(SQLiteConnection dbConnection)
        {
            const string dropStmt = "drop table if exists tb_session_content";
            ExecuteSql(dropStmt, dbConnection);
        }

        /// <summary>
        /// Rebuilds both tables empty, dropping content before header and creating header before
        /// content. If any step fails, it falls back to deleting the whole file through ResetDB,
        /// which runs on this same worker thread.
        /// </summary>
        private void CleanSessionStorage(object param)
        {
            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            {
                try
                {
                    dbConnection.Open();
                    this.DropSessionContentTable(dbConnection);
                    this.DropSessionHeaderTable(dbConnection);
                    this.CreateSessionHeaderTable(dbConnection);
                    this.CreateSessionContentTable(dbConnection);
                    dbConnection.Close();
                }
                catch (Exception exception)
                {
                    Logger.Error("an error ocurr when cleaning session storage: {0}", exception.Message);
                    dbConnection.Close();
                    this.ResetDB();
                }
            }
        }

        /// <summary>
        /// Does nothing before Init because there is no queue yet.
        /// </summary>
        public void ResetDBAsync()
        {
            if (taskQueue != null)
            {
                taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(null, ResetDB));
                taskSignal.Set();
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows. Exceptions are not caught here; they reach the
        /// caller's catch block.
        /// </summary>
        private static void ExecuteSql(string sql, SQLiteConnection dbConnection)
        {
            using (var command = new SQLiteCommand(sql, dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Like ResetDBAsync, it is ignored before Init; the tables are emptied only when the
        /// worker reaches this task.
        /// </summary>
        public void CleanSessionAsync()
        {
            if (taskQueue != null)
            {
                taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(null, CleanSessionStorage));
                taskSignal.Set();
            }
        }

        /// <summary>
        /// Inserts the whole batch inside one transaction, using item.Path as item_id and starting
        /// state and error at 0. A cancel of the worker or the controller, checked before each
        /// item, rolls back every row already inserted in this batch. An insert that throws, such
        /// as a repeated path, is logged and the loop moves on to the next item before the final
        /// Commit.
        /// </summary>
        private void AppendSessionContent(SQLiteConnection dbConnection, string sessionId, List<ItemContent> itemList, AsyncController asyncController)
        {
            var backgroundWorker = this.TaskWorker;
            var transaction = dbConnection.BeginTransaction();
            
            foreach (var item in itemList)
            {
                if (backgroundWorker.CancellationPending || asyncController.cancel)
                {
                    transaction.Rollback();
                    return;
                }

                try
                {
                    var dbItemContent = JsonHelper.ToJson(item);
                    // Each item is turned into JSON, then UTF-8 bytes, then encrypted with
                    // cryptoKey, then Base64. LoadBackupSessionContent reverses these steps in the
                    // opposite order.
                    dbItemContent = Convert.ToBase64String(CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(dbItemContent), cryptoKey));
                    var commandText = "insert into tb_session_content (session_id , item_id, item_content, item_state, transfer_error) values (@session_id , @item_id, @item_content, @item_state, @transfer_error)";

                    using (var cmd = new SQLiteCommand(commandText, dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@session_id", sessionId);
                        cmd.Parameters.AddWithValue("@item_id", item.Path);
                        cmd.Parameters.AddWithValue("@item_content", dbItemContent);
                        cmd.Parameters.AddWithValue("@item_state", 0);
                        cmd.Parameters.AddWithValue("@transfer_error", 0);

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error("an error ocurr when saving backup item: {0}", exception.Message);
                }
            }

            transaction.Commit();
        }

        /// <summary>
        /// Worker entry for an append task. A parameter of another type throws, and TaskHandler
        /// logs it; open or insert errors are logged here and the file is kept.
        /// </summary>
        private void AppendSessionContent(object param)
        {
            var action = param as AppendContentActionParam;
            if (action == null)
            {
                throw new ArgumentNullException();
            }

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            {
                try
                {
                    dbConnection.Open();
                    this.AppendSessionContent(dbConnection, action.SessionID, action.ItemList, action);
                }
                catch (Exception exception)
                {
                    Logger.Error("an error ocurr when appending session content: {0}", exception.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Each item is converted with ToBackupContent(folderMessageId) into a new list, so adding
        /// or removing entries in itemList after this call does not change the batch. A null
        /// itemList gives an empty batch, which still opens and commits an empty transaction. The
        /// returned object is the task's controller: set cancel on it to roll the batch back before
        /// commit.
        /// </summary>
        public AsyncController AppendSessionContentAsync(string sessionId, string folderMessageId, List<ItemContent> itemList)
        {
            var combinedItemList = new List<ItemContent>();

            if (itemList != null)
            {
                foreach (var item in itemList)
                {
                    combinedItemList.Add(item.ToBackupContent(folderMessageId));
                }
            }

            var appendAction = new AppendContentActionParam()
            {
                SessionID = sessionId,
                ItemList = combinedItemList,
            };

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(appendAction, this.AppendSessionContent));
            this.taskSignal.Set();

            return appendAction;
        }

        /// <summary>
        /// Writes the header row; create_time is DateTime.Now converted to UTC file time, counted
        /// in 100-nanosecond units from 1601. An existing session_id breaks the primary key, and
        /// the exception goes to the caller.
        /// </summary>
        private void SaveSessionHeader(SQLiteConnection dbConnection, CreateNewSessionActionParam createSessionParam)
        {
            long ticks = DateTime.Now.ToFileTimeUtc();
            var sqlCommand = new SQLiteCommand("insert into tb_session_header (session_id, session_category, session_owner, session_extra_info, create_time) values(@session_id, @session_category, @session_owner, @session_extra_info, @create_time)");
            sqlCommand.Parameters.AddWithValue("@session_id", createSessionParam.SessionID);
            sqlCommand.Parameters.AddWithValue("@session_category", (int)createSessionParam.RecoverCategory);
            sqlCommand.Parameters.AddWithValue("@session_owner", createSessionParam.SessionAccount);
            sqlCommand.Parameters.AddWithValue("@session_extra_info", createSessionParam.ExtraInfo);
            sqlCommand.Parameters.AddWithValue("@create_time", ticks);
            sqlCommand.Connection = dbConnection;
            sqlCommand.ExecuteNonQuery();
            sqlCommand.Dispose();
        }

        /// <summary>
        /// Worker entry for a header-only save. Unlike CreateNewSession, a failure here is only
        /// logged and the database file is kept.
        /// </summary>
        private void SaveSessionHeader(object param)
        {
            var action = param as CreateNewSessionActionParam;
            if (action == null)
            {
                throw new ArgumentNullException();
            }

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            {
                try
                {
                    dbConnection.Open();
                    this.SaveSessionHeader(dbConnection, action);
                    Logger.Trace("Transfer Session Was backup successfully.");

                }
                catch (Exception exception)
                {
                    Logger.Error("an error ocurr when saving session header: {0}", exception.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Adds a header row to the existing tables without clearing them. ItemList is null because
        /// no content is written by this task.
        /// </summary>
        public AsyncController SaveSessionHeaderAsync(string account, string sessionId, string extraInfo, RecoverCategory recoverCategory = RecoverCategory.SYSTEM_TRANSFER)
        {
            var createSessionAction = new CreateNewSessionActionParam();
            createSessionAction.SessionAccount = account;
            createSessionAction.SessionID = sessionId;
            createSessionAction.ExtraInfo = extraInfo;
            createSessionAction.RecoverCategory = recoverCategory;
            createSessionAction.ItemList = null;

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(createSessionAction, this.SaveSessionHeader));
            this.taskSignal.Set();

            return createSessionAction;
        }

        /// <summary>
        /// Replaces whatever the store holds with one session: it drops and recreates both tables,
        /// inserts the items, then writes the header. A cancel during the item insert rolls back
        /// only the items, and the header row is still saved afterwards. Any exception, such as a
        /// null ItemList, deletes the file through ResetDB.
        /// </summary>
        private void CreateNewSession(object param)
        {
            var action = param as CreateNewSessionActionParam;
            if (action == null)
            {
                throw new ArgumentNullException();
            }

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            {
                try
                {
                    dbConnection.Open();
                    this.DropSessionContentTable(dbConnection);
                    this.DropSessionHeaderTable(dbConnection);
                    this.CreateSessionContentTable(dbConnection);
                    this.CreateSessionHeaderTable(dbConnection);
                    this.AppendSessionContent(dbConnection, action.SessionID, action.ItemList, action);

                    this.SaveSessionHeader(dbConnection, action);
                    dbConnection.Close();
                }
                catch (Exception exception)
                {
                    Logger.Error("an error ocurr when creating new session: {0}", exception.Message);
                    dbConnection.Close();
                    this.ResetDB();
                }
            }
        }

        /// <summary>
        /// RecoverCategory is not set here, so the header stores that field's default value;
        /// SaveSessionHeaderAsync is the path that takes a category.
        /// </summary>
        public AsyncController CreateNewSessionAsync(string account, string sessionId, string extraInfo, List<ItemContent> itemList)
        {
            var createSessionAction = new CreateNewSessionActionParam();
            createSessionAction.SessionAccount = account;
            createSessionAction.SessionID = sessionId;
            createSessionAction.ExtraInfo = extraInfo;
            createSessionAction.ItemList = itemList;

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(createSessionAction, this.CreateNewSession));
            this.taskSignal.Set();

            return createSessionAction;
        }

        /// <summary>
        /// Finds one session that has at least one content row through an inner join with limit 1,
        /// so a header with no items counts as no session. The callback receives null info with
        /// success when nothing matches, or error when the extra-info JSON lacks BackupMessageMap
        /// or any step throws. In the error case the info object may be partly filled.
        /// </summary>
        private void SearchBackupSessionHeader(object param)
        {
            var action = param as SearchSessionParam;
            if (action == null || action.OnBackupSessionFoundCallback == null)
            {
                Logger.Error("Exception: ArgumentNullException in SearchBackupSession");
                throw new ArgumentNullException();
            }

            var loadResult = ResultStatus.success;
            var queryString = string.Format("select a.session_id, a.session_owner, a.session_category, a.session_extra_info " +
                                            "from tb_session_header a, tb_session_content b " +
                                            "where a.session_id = b.session_id limit 1");
            BackupSessionInfo backupSessionContent = new BackupSessionInfo();

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            using (var queryCommand = new SQLiteCommand(queryString, dbConnection))
            {
                try
                {
                    dbConnection.Open();
                    using (var reader = queryCommand.ExecuteReader())
                    {
                        try
                        {
                            if (reader.Read())
                            {
                                backupSessionContent.SessionId = reader.GetString(0);
                                backupSessionContent.SessionOwnner = reader.GetString(1);
                                backupSessionContent.RecoverCategory = (RecoverCategory)reader.GetInt32(2);
                                var backupMessageMap = JsonHelper.FromJson<SessionHeaderInfo>(reader.GetString(3));
                                if (backupMessageMap == null || backupMessageMap.BackupMessageMap == null)
                                {
                                    loadResult = ResultStatus.error;
                                    Logger.Error("wrong backup session header");
                                }
                                else
                                {
                                    backupSessionContent.IsCustomizeMigration = backupMessageMap.IsCustomizeMigration;
                                    backupSessionContent.RecentFilesChosenInFastMigration = backupMessageMap.RecentFilesChosenInFastMigration;
                                    backupSessionContent.SystemFolderFilesChosenInFastMigration = backupMessageMap.SystemFolderFilesChosenInFastMigration;
                                    // SessionExtraInfo is set to the re-serialized map alone,
                                    // while the three flags parsed from the same JSON are carried
                                    // in their own properties.
                                    backupSessionContent.SessionExtraInfo = JsonHelper.ToJson(backupMessageMap.BackupMessageMap);
                                }
                            }
                            else
                            {
                                backupSessionContent = null;
                            }
                        }
                        catch (Exception exception)
                        {
                            loadResult = ResultStatus.error;
                            Logger.Error("an error ocurr when searching backup session header: {0}", exception.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Open or query failures are logged and the callback receives the error
                    // status.
                    loadResult = ResultStatus.error;
                    Logger.Error("Pos2:an error ocurr when searching backup session header: {0}", exception.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }

            action.OnBackupSessionFoundCallback(loadResult, backupSessionContent);
        }

        /// <summary>
        /// Cancels the current update controller before queuing the search. Any update task already
        /// queued then takes the whole buffer and stops at its first item, so those buffered state
        /// changes are not written.
        /// </summary>
        public void SearchBackupSessionHeaderAsync(Action<ResultStatus, BackupSessionInfo> OnBackupSessionFoundCallBack)
        {
            // cancel last update in the buffer as the last action on headerID
            updateActionsShareController.cancel = true;
            updateActionsShareController = new AsyncController();

            // start next search item actions
            var action = new SearchSessionParam();
            action.OnBackupSessionFoundCallback = OnBackupSessionFoundCallBack;

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(action, this.SearchBackupSessionHeader));
            this.taskSignal.Set();
        }

        /// <summary>
        /// Reads every content row of the session and reverses the Base64 and encryption steps,
        /// grouping the items by HeaderId. For example, rows with header ids A, A and B give {A: 2
        /// items, B: 1 item}. The state and error columns override whatever the JSON held, and rows
        /// whose JSON parses to null are skipped. A bad row, cancellation or any error makes the
        /// callback get a null dictionary with an error or cancel status.
        /// </summary>
        private void LoadBackupSessionContent(object param)
        {
            var action = param as LoadSessionContentParam;
            if (action == null || action.SessionID == null || action.OnBackupSessionLoadCallback == null)
            {
                throw new ArgumentNullException();
            }

            var loadResult = ResultStatus.success;
            var queryString = "select item_id,item_content,item_state,transfer_error,transfer_error_str " +
                              "from tb_session_content where session_id = @session_id";
            var sessionContent = new Dictionary<string, List<ItemContent>>();

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            using (var queryCommand = new SQLiteCommand(queryString, dbConnection))
            {
                queryCommand.Parameters.AddWithValue("@session_id", action.SessionID);
                try
                {
                    dbConnection.Open();
                    using (var reader = queryCommand.ExecuteReader())
                    {
                        try
                        {
                            while (reader.Read())
                            {
                                // Checked before each row, so cancelling stops the load without
                                // decrypting the rows that remain.
                                if (this.TaskWorker.CancellationPending || action.cancel)
                                {
                                    loadResult = ResultStatus.cancel;
                                    sessionContent = null;
                                    break;
                                }

                                var encryptedItemContent = Convert.FromBase64String(reader.GetString(1));
                                var decryptedItemContent = CryptoHelper.Decrypt(encryptedItemContent, this.cryptoKey);
                                var jsonStr = Encoding.UTF8.GetString(decryptedItemContent);
                                var backupItem = JsonHelper.FromJson<ItemContentForBackup>(jsonStr);
                                if (backupItem != null)
                                {
                                    backupItem.Status = (CoreItemStatus)reader.GetInt32(2);
                                    backupItem.TransferError = (DMigration.NamedPipeProtocol.CoreTransferErrorType)(reader.GetInt32(3));

                                    // A NULL column reads as DBNull, which "as string" turns into
                                    // null. An empty string written by an update is also mapped to
                                    // null, so both mean no error text.
                                    var errStr = reader.GetValue(4) as string;
                                    backupItem.TransferErrorStr = string.IsNullOrEmpty(errStr) ? null : errStr;

                                    List<ItemContent> headerList;
                                    if (!sessionContent.ContainsKey(backupItem.HeaderId))
                                    {
                                        headerList = new List<ItemContent>();
                                        sessionContent[backupItem.HeaderId] = headerList;
                                    }
                                    else
                                    {
                                        headerList = sessionContent[backupItem.HeaderId];
                                    }

                                    headerList.Add(backupItem);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            loadResult = ResultStatus.error;
                            sessionContent = null;
                            Logger.Error("an error ocurr when loading backup session content: {0}", exception.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    loadResult = ResultStatus.error;
                    sessionContent = null;
                    Logger.Error("an error ocurr when loading backup session content: {0}", exception.Message);
                }
                finally
                {
                    dbConnection.Close();
                }
            }

            action.OnBackupSessionLoadCallback(loadResult, sessionContent);
        }

        public AsyncController LoadBackupSessionContentAsync(string sessionId,
            Action<ResultStatus, Dictionary<string, List<ItemContent>>> OnBackupSessionLoadCallback)
        {
            var action = new LoadSessionContentParam();
            action.SessionID = sessionId;

            action.OnBackupSessionLoadCallback = OnBackupSessionLoadCallback;

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(action, this.LoadBackupSessionContent));
            this.taskSignal.Set();

            return action;
        }

        /// <summary>
        /// Takes the whole buffer and puts a new list in its place under the lock. For example,
        /// three quick calls leave buffer [a, b, c] and three queued tasks; the first writes a, b
        /// and c, and the other two find Count == 0 and return. Rows are matched by item_id alone,
        /// and each update commits on its own because there is no transaction. A cancel, or an
        /// exception from Open or an update, drops the rest of the taken batch.
        /// </summary>
        private void UpdateSessionItemState(object param)
        {
            var action = param as AsyncController;
            List<CoreItemInfo> buffer;
            lock (this.updateActionsLock)
            {
                if (this.updateActionsBuffer.Count == 0)
                {
                    return;
                }

                buffer = this.updateActionsBuffer;
                this.updateActionsBuffer = new List<CoreItemInfo>();
            }

            using (var dbConnection = new SQLiteConnection(this.ConnectString))
            {
                dbConnection.Open();

                foreach (var updateAction in buffer)
                {
                    if (this.TaskWorker.CancellationPending || action == null)
                    {
                        break;
                    }

                    if (action.cancel)
                    {
                        break;
                    }

                    // single update item action
                    var singleUpdateCommandText = "update tb_session_content set " +
                                                  "item_state = " + "@item_state" + ", " +
                                                  "transfer_error = " + "@transfer_error" + ", " +
                                                  "transfer_error_str = " + "@transfer_error_str" + " " +
                                                  "where " + "item_id = " + "@item_id";

                    using (var cmd = new SQLiteCommand(singleUpdateCommandText, dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@item_state", (int)updateAction.Status);
                        cmd.Parameters.AddWithValue("@transfer_error", (int)updateAction.TransferError);
                        // A null error text is stored as an empty string, which
                        // LoadBackupSessionContent turns back into null.
                        cmd.Parameters.AddWithValue("@transfer_error_str", updateAction.TransferErrorStr == null ? "" : updateAction.TransferErrorStr);
                        cmd.Parameters.AddWithValue("@item_id", updateAction.ID);

                        cmd.ExecuteNonQuery();
                    }
                }

                dbConnection.Close();
            }
        }

        /// <summary>
        /// Returns the shared controller, not a controller for this one item. Cancelling it stops
        /// every pending update that holds this controller, including updates added by other
        /// callers.
        /// </summary>
        public AsyncController UpdateSessionItemStateAsync(CoreItemInfo coreItemInfo)
        {
            lock (this.updateActionsLock)
            {
                this.updateActionsBuffer.Add(coreItemInfo);
            }

            this.taskQueue.Enqueue(new Helper.Tuple<object, Action<object>>(this.updateActionsShareController, this.UpdateSessionItemState));
            this.taskSignal.Set();

            return this.updateActionsShareController;
        }

        #endregion

        /// <summary>
        /// Removes queued tasks that have not started, empties the update buffer and cancels
        /// pending updates, then queues a table rebuild. A task already running keeps going unless
        /// its own controller is cancelled. The clean task is enqueued after Clear, so it survives
        /// this reset.
        /// </summary>
        public void Reset()
        {
            if (this.taskQueue != null)
            {
                this.taskQueue.Clear();
            }

            lock (this.updateActionsLock)
            {
                this.updateActionsBuffer.Clear();
            }

            this.updateActionsShareController.cancel = true;
            this.updateActionsShareController = new AsyncController();
            this.CleanSessionAsync();
        }

        /// <summary>
        /// Only swaps the controller and queues nothing. Items still in the buffer go to the first
        /// update task to run; if that task holds the cancelled controller, it breaks at once and
        /// those items are lost, including ones added after this call.
        /// </summary>
        public void CancelUpdateOperationAsync()
        {
            this.updateActionsShareController.cancel = true;
            this.updateActionsShareController = new AsyncController();
        }
    }
}
