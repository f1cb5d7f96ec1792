/*
 * Holds the state of one connection with a remote device: the command channel, a status value,
 * incoming and outgoing session lists, and the HTTP servlets that serve downloads to the peer.
 * Assigning CommandChannel attaches a fault handler that drives Status, and the Status setter runs
 * the teardown each status needs, so most behaviour flows from those two setters. On a fault the
 * context moves to CommandChannelDisconnected. The initiating side then asks for channel recovery,
 * while the other side starts a one-shot timer that escalates to CommandChannelRequiredCompare if
 * no new channel arrives. Events let outside code see received item lists, commands, disk-full
 * conditions and status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Timers;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Servlets;
using Timer = System.Timers.Timer;
using GalaSoft.MvvmLight.Messaging;

namespace MigrationTool.Transfer.Core
{
    public class CoreContext
    {
        private CoreContextStatus status;

        private CommandChannel commandchannel;
        
        private DownloadServlet downloadHandler;

        private BrowseDownloadServlet browseDownloadHandler;

        /// <summary>
        /// Read by the command channel's fault handler: while true, a non-initiating side skips the
        /// delayed disconnect.
        /// </summary>
        public bool IsTransferring;

        public bool IsNetworkAvailable = true;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Each context has its own timer; a newer DelayedDisconnect call stops the earlier timer
        /// before replacing the reference.
        /// </summary>
        Timer delayedDisconnectTimer = null;

        public CoreContext()
        {
            OutGoingSessionHelper = new CoreSessionListHelper();
            IncomingSessionsHelper = new CoreSessionListHelper();
            HttpServer = HttpServerStarter.Instance;
            DownloadManager = DownloadManager.Instance;
            // Points the download manager back at this context. RegisterHandlers must run after
            // HttpServer is assigned because it registers the servlet there.
            DownloadManager.Context = this;
            RegisterHandlers();
        }

        /// <summary>
        /// Null until a command channel has been assigned. After that the key comes from the
        /// current channel, so replacing the channel changes the key.
        /// </summary>
        public SecureString EncryptKey
        {
            get
            {
                if (commandchannel == null)
                {
                    return null;
                }
                return commandchannel.EncryptKey;
            }
        }

        /// <summary>
        /// Only the download servlet is registered at construction; the browse servlet is added
        /// later through IsRemoteViewAllowed.
        /// </summary>
        private void RegisterHandlers()
        {
            downloadHandler = new DownloadServlet {Context = this};
            HttpServer.RegisterHandler(downloadHandler);
        }

        /// <summary>
        /// Called from the Status setter on teardown statuses. It also switches remote view off,
        /// which unregisters the browse servlet if one was created.
        /// </summary>
        internal void UnregisterHandlers()
        {
            HttpServer.UnregisterHandler(downloadHandler);
            IsRemoteViewAllowed = false;
        }

        public bool IsConnectionInitiator { get; set; }

        public bool IsRemoteViewAllowed
        {
            get { return browseDownloadHandler != null && browseDownloadHandler.AllowRemoteView; }
            // Setting true creates the browse servlet on first use and registers it with the HTTP
            // server on every true assignment. Setting false before any true does nothing.
            internal set
            {
                if (value)
                {
                    if (browseDownloadHandler == null)
                    {
                        browseDownloadHandler = new BrowseDownloadServlet {Context = this};
                    }
                    browseDownloadHandler.AllowRemoteView = true;
                    HttpServer.RegisterHandler(browseDownloadHandler);
                }
                else
                {
                    if (browseDownloadHandler != null)
                    {
                        HttpServer.UnregisterHandler(browseDownloadHandler);
                        browseDownloadHandler.AllowRemoteView = false;
                    }
                }
            }
        }

        public CoreDevice TargetDevice { get; internal set; }

        public CoreSessionListHelper IncomingSessionsHelper { get; private set; }
        public CoreSessionListHelper OutGoingSessionHelper { get; private set; }

        public CommandChannel CommandChannel
        {
            get { return commandchannel; }
            // Rejects null and ignores reassignment of the current channel. It closes the previous
            // channel only when the new one comes from the same remote IP address; a channel from
            // a different address replaces the reference without closing the old one.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (Equals(commandchannel, value))
                {
                    return;
                }
                if (commandchannel != null && !Equals(commandchannel, value)
                    && commandchannel.RemoteIPEndPoint.Address.Equals(value.RemoteIPEndPoint.Address))
                {
                    // The old handler is detached before Close so that closing the replaced
                    // channel cannot run the fault handler and change this context's Status.
                    commandchannel.Faulted = null;
                    commandchannel.Close();
                }
                // A new channel after a fault counts as a reconnection. The status changes before
                // the field is replaced, so ContextStatusChanged handlers still see the old
                // channel through CommandChannel.
                if (Status == CoreContextStatus.CommandChannelDisconnected)
                {
                    Status = CoreContextStatus.CommandChannelConnected;
                }

                commandchannel = value;
                // Statuses that already mean teardown or failure are left alone. A fault during
                // transfer-channel setup becomes TransferChannelConnectFailed, which the Status
                // setter tears down. Any other status becomes CommandChannelDisconnected.
                commandchannel.Faulted = (sender, args) =>
                {
                    if (Status == CoreContextStatus.CommandChannelRequiredCompare ||
                        Status == CoreContextStatus.CommandChannelRequiredDisconnect ||
                        Status == CoreContextStatus.Failed)
                    {
                        return;
                    }
                    else if (Status == CoreContextStatus.TransferChannelConnecting)
                    {
                        Status = CoreContextStatus.TransferChannelConnectFailed;
                        return;
                    }
                    Status = CoreContextStatus.CommandChannelDisconnected;
                    // The initiating side notifies the download manager and broadcasts a MVVM
                    // Light message under the token RecoverCommandChannelToken so a listener can
                    // reopen the channel. The other side, if idle, waits 15000 ms (15 s) for the
                    // peer to reconnect.
                    if (IsConnectionInitiator)
                    {
                        DownloadManager.OnCommandChanelBreaked();
                        Messenger.Default.Send<CoreContext>(this, "RecoverCommandChannelToken");
                    }
                    else
                    {
                        if (!IsTransferring)
                        {
                            DelayedDisconnect(15000);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Starts a one-shot timer. After interval milliseconds the context moves to
        /// CommandChannelRequiredCompare, but only if it is still CommandChannelDisconnected. A
        /// channel assigned in the meantime sets CommandChannelConnected, so the escalation then
        /// does nothing.
        /// </summary>
        private void DelayedDisconnect(double interval)
        {
            if (delayedDisconnectTimer != null)
            {
                delayedDisconnectTimer.Stop();
                delayedDisconnectTimer.Dispose();
            }
            delayedDisconnectTimer = new Timer(interval);
            // System.Timers.Timer raises Elapsed on a thread-pool thread when no
            // SynchronizingObject is set, so this Status change and its handlers run off the
            // caller's thread.
            delayedDisconnectTimer.Elapsed += (o, eventArgs) =>
            {
                if (Status == CoreContextStatus.CommandChannelDisconnected)
                {
                    Status = CoreContextStatus.CommandChannelRequiredCompare;
                }
            };
            delayedDisconnectTimer.AutoReset = false;
            delayedDisconnectTimer.Enabled = true;
        }

        public HttpServerStarter HttpServer { get; set; }
        public DownloadManager DownloadManager { get; private set; }
        public CoreContextStatus Status
        {
            get { return status; }
            // Assigning the current value does nothing: no log, no event and no teardown.
            // Otherwise the value is logged and stored and ContextStatusChanged fires. Only then
            // does the teardown for the new status run, so handlers see the new status before
            // registrations are removed.
            set
            {
                if (status == value)
                {
                    return;
                }
                LogHelper.LogInfo("Status changed from {0} to {1}", status, value);
                status = value;
                if (ContextStatusChanged != null)
                {
                    ContextStatusChanged.Invoke(this, status);
                }

                // Refused, transfer-connect failure and required-disconnect mark the channel as
                // manually disconnected and remove both message and HTTP registrations.
                // Disconnected drops only the message registration and keeps the servlets.
                // RequiredCompare and Failed remove both registrations without touching the
                // channel's flag.
                switch (status)
                {
                    case CoreContextStatus.CommandChannelRefused:
                    case CoreContextStatus.TransferChannelConnectFailed:
                    case CoreContextStatus.CommandChannelRequiredDisconnect:
                        // Dereferences commandchannel, so these three statuses must only be set
                        // after a channel has been assigned.
                        commandchannel.ManualDisconnect = true;
                        MessageProcessor.UnregisterUnsecure(this);
                        UnregisterHandlers();
                        break;

                        //network to be lost, will retry later.
                    case CoreContextStatus.CommandChannelDisconnected:
                        MessageProcessor.UnregisterUnsecure(this);
                        break;
                    case CoreContextStatus.CommandChannelRequiredCompare:
                        MessageProcessor.UnregisterUnsecure(this);
                        UnregisterHandlers();
                        break;
                    case CoreContextStatus.Failed:
                        MessageProcessor.UnregisterUnsecure(this);
                        UnregisterHandlers();
                        break;
                }
            }
        }

        public bool IsSecured { get; set; }

        public bool IsRecovery { get; set; }


        public event Action<CoreContext, string, IEnumerable<CoreItemInfo>> ItemListReceived;

        public event Action<CoreFileInfo> BeforeTransferSpecialFileItem;

        public event Action<string> OnDiskFullEvent;

        /// <summary>
        /// 状态有更改时，触发
        /// </summary>
        public event Action<CoreContext, CoreContextStatus> ContextStatusChanged;

        public event Action<CoreContext, string, int, string> CmdReceived;

        /// <summary>
        /// Null until a command channel is assigned.
        /// </summary>
        public IPEndPoint LocalIPEndPoint
        {
            get
            {
                if (CommandChannel == null)
                {
                    return null;
                }
                return CommandChannel.LocalIPEndPoint;
            }
        }

        internal void FireItemListReceivedEvent(string sessionID, IEnumerable<CoreItemInfo> topItems)
        {
            if (ItemListReceived != null)
            {
                ItemListReceived.Invoke(this, sessionID, topItems);
            }
        }

        internal void FireBeforeTransferSpecialFileItemEvent(CoreFileInfo fileItem)
        {
            if (BeforeTransferSpecialFileItem != null)
            {
                BeforeTransferSpecialFileItem.Invoke(fileItem);
            }
        }

        internal void FireDiskFullEvent(CoreFileInfo fileItem)
        {
            // Reports the root of the file's path, not the file. For example, a file at
            // D:\Backup\a.txt yields D:\.
            string rootPath = System.IO.Path.GetPathRoot(fileItem.FullName);
            OnDiskFullEvent?.Invoke(rootPath);
        }

        internal void CmdReceivedEvent(string messageid, int cmd, string param)
        {
            if (CmdReceived!=null)
            {
                CmdReceived.Invoke(this, messageid, cmd, param);
            }
        }
        /// <summary>
        /// 恢复过程中，创建收取消息的Session
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="coreItemList"></param>
        public void CreateRecoverFolderMessageSession(string sessionId, IEnumerable<CoreItemInfo> coreItemList)
        {
            // coreItemList is enumerated twice, once by Count and once by the loop, so it must
            // yield the same items each time. Listeners get ItemListReceived before the session is
            // added to IncomingSessionsHelper.
            CoreSession session = new CoreSession(this, sessionId, coreItemList.Count());

            foreach (var coreItemInfo in coreItemList)
            {
                session.AddTopItem(coreItemInfo);
            }
            FireItemListReceivedEvent(session.ID, session.TopItems);
            IncomingSessionsHelper.Add(session);
        }

        public void CreateRetryFolderMessageSession(IList<CoreItemInfo> coreItemList)
        {
            // The session ID is taken from the first item's session, so the list must not be
            // empty, since First throws on an empty list. All items are placed under that one ID.
            string sessionID = coreItemList.First().Session.ID;

            CoreSession session = new CoreSession(this, sessionID, coreItemList.Count());
            foreach (var coreItemInfo in coreItemList)
            {
                session.AddTopItem(coreItemInfo);
            }
            // Unlike the recover path, no ItemListReceived event is raised. The session is
            // registered before command 33 is sent to the peer with the session ID.
            IncomingSessionsHelper.Add(session);

            CoreManager.Instance.SendCmd(this, 33, sessionID, null, null);
        }

        /// <summary>
        /// Each delegate backs one of the properties below. An unset delegate makes its property
        /// log an error and return true.
        /// </summary>
        public Func<bool> IsCustomizeDelegate { get; set; }
        public Func<bool> IsSystemFolderFilesChosenDelegate { get; set; }
        public Func<bool> IsRecentFilesChosenDelegate { get; set; }
        public Func<bool> IsCustomFilesChosenDelegate { get; set; }
        public Func<bool> IsSystemSettingsChosenDelegate { get; set; }
        /// <summary>
        /// Is current app select Customize button or Fast button. True--Customize
        /// </summary>
        public bool IsCustomizeMigration
        {
            // With no delegate the migration is treated as customized.
            get
            {
                if (IsCustomizeDelegate == null)
                {
                    Logger.Error("Error: CheckCustomize was not set");
                    return true;
                }
                return IsCustomizeDelegate();
            }
        }

        /// <summary>
        /// Is app has chosen SystemFolderFiles when use Fast button. TRUE--chosen
        /// </summary>
        public bool SystemFolderFilesChosenInFastMigration
        {
            get
            {
                if (IsSystemFolderFilesChosenDelegate == null)
                {
                    Logger.Error("Error: CheckCustomize was not set");
                    return true;
                }
                return IsSystemFolderFilesChosenDelegate();
            }
        }

        /// <summary>
        /// Is app has chosen Recent when use Fast button. TRUE--chosen
        /// </summary>
        public bool RecentFilesChosenInFastMigration
        {
            get
            {
                if (IsRecentFilesChosenDelegate == null)
                {
                    Logger.Error("Error: CheckCustomize was not set");
                    return true;
                }
                return IsRecentFilesChosenDelegate();
            }
        }

        /// <summary>
        /// Is app has chosen recent when use Custom button. TRUE--chosen
        /// </summary>
        public bool FilesChosenInCustomMigration
        {
            get
            {
                if (IsCustomFilesChosenDelegate == null)
                {
                    Logger.Error("Error: CheckCustomize was not set");
                    return true;
                }
                return IsCustomFilesChosenDelegate();
            }
        }

        /// <summary>
        /// Is app has chosen SystemSettings when use Fast button. TRUE--chosen
        /// </summary>
        public bool SystemSettingsChosenInFastMigration
        {
            get
            {
                if (IsSystemSettingsChosenDelegate == null)
                {
                    Logger.Error("Error: CheckCustomize was not set");
                    return true;
                }
                return IsSystemSettingsChosenDelegate();
            }
        }
    }
}
