/*
 * Declares the contract for sharing with a paired PC and for pulling single files from it.
 * Operations are keyed by the CoreContext that Initialize returns for a device. The Begin methods
 * follow the IAsyncResult pattern with a callback and a state object. Progress, failures and peer
 * requests arrive through the events.
 */
using System;
using System.Collections.Generic;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Interface
{
    /// <summary>
    /// Sharing items with a paired PC: connect, accept or reject, send items and commands, and
    /// the progress of each item.
    /// </summary>
    public interface ISharable
    {
        event Action<CoreContext> PeerRequested;
        event Action<CoreContext> RemoteViewRequested;
        event Action<CoreContext> RemoteViewPhoneCanceled;
        event Action<CoreItemInfo, long> ItemBytesTransferredChanged;
        event Action<CoreItemInfo, CoreItemStatus> ItemStatusChanged;
        event Action<CoreItemInfo, long> ItemTransferRateChanged;
        event Action<int> TCPListenerPortOccupiedReported;
        event Action<int, int> ConnectFailed;
        event Action<long> RetryConnectCountChange;
        event Action ReconnectionStarted;

        CoreContext Initialize(CoreDevice device);
        IAsyncResult BeginConnect(CoreContext context, AsyncCallback callback, object state);
        IAsyncResult BeginDisconnect(CoreContext context, AsyncCallback callback, object state);
        IAsyncResult BeginReject(CoreContext context, AsyncCallback callback, object state);
        /// <summary>
        /// Unlike the Begin methods, accepting runs synchronously and returns nothing; isRecovery
        /// is false unless it is passed.
        /// </summary>
        void AcceptSync(CoreContext context, bool isRecovery = false);
        IAsyncResult BeginSend(CoreContext context, IEnumerable<CoreItemInfo> items, string sessoinId, AsyncCallback callback, object state);
        /// <summary>
        /// Returns a bool at once, even though it also takes a callback and a state object.
        /// </summary>
        bool SendCmd(CoreContext context, int Cmd, string param, AsyncCallback callback, object state);
        void ResetReconnectTimes();
    }

    /// <summary>
    /// One file pulled from the peer.
    /// </summary>
    internal interface IDownloader
    {
        /// <summary>
        /// Both starting and restarting a download take the key as a SecureString.
        /// </summary>
        void BeginDownload(System.Security.SecureString key);
        void EndDownload();
        void Abort();
        void Release();
        void Redownload(System.Security.SecureString key);
        void CancelDownload();
    }
}
