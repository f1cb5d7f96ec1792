using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Services;
using MigrationTool.Transfer.Servlets;

namespace DataMigration.Tests
{
    /// <summary>
    /// One PC of the LAN transfer, joined as the service joins the engine:
    ///   old PIN FOLDER          advertises itself, accepts the new PC and sends FOLDER;
    ///   new PIN SAVEPATH DBPATH finds the old PC with PIN, connects and downloads into SAVEPATH;
    ///   new PIN SAVEPATH DBPATH ask  the same, but first asks the old PC for its categories, as the
    ///                                new PC's view model does, and chooses its documents.
    /// It prints what happens, one event a line, and the new PC ends after "DONE".
    /// </summary>
    internal static class Program
    {
        private const string AppId = "LDM_9D1C1645-88B4-4961-89E6-438D4915DD97";

        private static int Main(string[] args)
        {
            LogHelper.InitiateLogger(LogHelper.Logger, "TransferPeer-" + args[0]);
            CoreManager.Instance.SecureShareKeyForDiscovery = args[1].ToSecureString();
            int code = args[0] == "old" ? OldPC(args[2]) : NewPC(args[2], args[3], args.Length > 4);
            // The engine's own threads would keep the process.
            Environment.Exit(code);
            return code;
        }

        private static void Say(string line)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }

        private static int OldPC(string folder)
        {
            CoreManager.Instance.PeerRequested += context =>
            {
                Say("PEER " + context.TargetDevice.Name);
                CoreManager.Instance.AcceptSync(context);
                // As the old PC's view model does: small files travel in packages on request.
                string sessionId = Guid.NewGuid().ToString("N");
                var packer = new OutGoingCompressionHelper(context, sessionId)
                {
                    SendCmd = (cmd, param) => CoreManager.Instance.SendCmd(context, cmd, param, null, null)
                };
                context.CmdReceived += (c, messageId, cmd, param) =>
                {
                    if (cmd == (int)TransferCmd.CompressFileRequest) packer.HandleCompressRequest(param);
                    if (cmd == (int)TransferCmd.CompressFileResponseACK) packer.HandleCompressionResponseAck(param);
                    if (cmd == (int)TransferCmd.CompressionItemRelease) MemoryStreamBufferHelper.Instance.RemoveBuffer(param);
                };
                var items = StringConverterToCoreItemInfo.ConverterToCoreItemInfo(new[] { folder }).ToList();
                CoreManager.Instance.BeginSend(context, items, sessionId, null, null);
                Say("SENT " + items.Sum(item => item.Length));
            };
            LANDiscovery.Instance.Init(AppId, false);
            LANDiscovery.Instance.StartBroadcast();
            LANDiscovery.Instance.StartListen();
            Say("ADVERTISING");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int NewPC(string savePath, string dbPath, bool ask)
        {
            ConfigurationManager.CurrentConfiguration.SavePath = savePath;
            TransferSessionBackupService.Instance.InitHelper("peer", AppId);
            TransferSessionBackupService.Instance.Init("peer", AppId, dbPath, ok => Say("DB " + ok));
            var done = new ManualResetEvent(false);
            int connecting = 0;
            LANDiscovery.Instance.PinCodeError += () => { Say("PINERROR"); done.Set(); };
            LANDiscovery.Instance.DeviceStatusChanged += (device, status) =>
            {
                if (status != CoreDeviceStatus.Online || Interlocked.Exchange(ref connecting, 1) == 1)
                {
                    return;
                }
                Say("FOUND " + device.RemoteAddress);
                CoreContext context = CoreManager.Instance.Initialize(device);
                context.ContextStatusChanged += (c, s) => Say("STATUS " + s);
                // As the new PC's view model does: the answers about packages go to the download manager.
                context.CmdReceived += (c, messageId, cmd, param) =>
                {
                    if (cmd == (int)TransferCmd.CompressFileRequestACK) c.DownloadManager.OnReceivedCompressionRequestAck(param);
                    if (cmd == (int)TransferCmd.CompressFileResponse) c.DownloadManager.OnReceivedCompressionResponse(param);
                    if (ask) Ask(c, cmd, param);
                };
                context.ContextStatusChanged += (c, s) =>
                {
                    if (ask && s == CoreContextStatus.CONNECTED) Send(c, TransferCmd.NewPCScanFiles, null);
                };
                context.ItemListReceived += (c, sessionId, items) =>
                {
                    Say("LIST " + items.Count());
                    c.DownloadManager.OnTransferSessionFinish += session => { Say("DONE"); done.Set(); };
                    c.DownloadManager.CreateTransferSession(items);
                };
                CoreManager.Instance.BeginConnect(context, null, null);
            };
            LANDiscovery.Instance.Init(AppId, true);
            LANDiscovery.Instance.StartListen();
            LANDiscovery.Instance.StartSearch();
            Say("SEARCHING");
            return done.WaitOne(TimeSpan.FromMinutes(3)) ? 0 : 1;
        }

        private static void Send(CoreContext context, TransferCmd cmd, string param)
        {
            CoreManager.Instance.SendCmd(context, (int)cmd, param, null, null);
        }

        /// <summary>
        /// The categories come; the documents are chosen; once the settings are captured too, the
        /// transfer starts, without settings.
        /// </summary>
        private static void Ask(CoreContext context, int cmd, string param)
        {
            switch ((TransferCmd)cmd)
            {
                case TransferCmd.GetRecentFilesInfo:
                    Say("INFO " + param);
                    var documents = JArray.Parse(param).FirstOrDefault(c => (CoreCategoryType)Enum.Parse(typeof(CoreCategoryType), (string)c["type"]) == CoreCategoryType.MyDocument);
                    if (documents != null && (long)documents["childcount"] == 0)
                    {
                        var select = new JObject { ["ID"] = documents["id"], ["Category"] = (int)CoreCategoryType.MyDocument, ["Checked"] = true };
                        Send(context, TransferCmd.FileSelect_Request, select.ToString());
                    }
                    break;
                case TransferCmd.FileSelect_Response:
                    Say("SELECTED " + param);
                    Send(context, TransferCmd.GetSystemSettingsInfo, null);
                    break;
                case TransferCmd.GetSystemSettingsInfoResult:
                    Say("SETTINGS " + param);
                    Send(context, TransferCmd.StartTransfer, "0");
                    break;
            }
        }
    }
}
