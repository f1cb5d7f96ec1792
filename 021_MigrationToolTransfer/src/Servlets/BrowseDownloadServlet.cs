/*
 * Serves files shared from this PC for download when a setting allows it. IsSecure lets a request
 * through only when AllowRemoteView is on and the DownloadServlet check passes. GetFileInfo
 * resolves the requested file from the query and returns null unless the file exists inside the
 * shared item the request names.
 */
using System;
using MigrationTool.Transfer.Core;
using System.Collections.Specialized;
using System.IO;

namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// 内容为这样的只读文件, 可以在当前的环境本地查看。(即用户未登录情况下，如果选项中允许，仍然可以远程观看)
    /// </summary>
    internal class BrowseDownloadServlet : DownloadServlet
    {
        internal bool AllowRemoteView { get; set; }

        internal override bool IsSecure(HttpServer.HttpContext context)
        {
            return AllowRemoteView && base.IsSecure(context);
        }

        internal override CoreFileInfo GetFileInfo(NameValueCollection queries)
        {
            // A non-empty collection_share_id picks the shared item instead of msgid, and
            // metadataid is used directly as the file path.
            var msgId = queries["msgid"];
            var collectionShareId = queries["collection_share_id"];
            var filePath = queries["metadataid"];
            CoreFileInfo fileInfo = null;
            // Only a file inside the item this PC shares under the request's id is served.
            var sharedItem = Context.OutGoingSessionHelper.GetTopItemByID(String.IsNullOrEmpty(collectionShareId) ? msgId : collectionShareId);
            if (sharedItem != null && CoreLongPathHelper.Instance.FileExists(filePath) && CoreItemManager.IsWithinDirectory(sharedItem.FullName, filePath))
            {
                fileInfo = new CoreFileInfo(filePath, new CoreDirectoryInfo(System.IO.Path.GetDirectoryName(filePath)));
                // Length is taken from the file on disk, and ShareType marks the file as an
                // outgoing share.
                fileInfo.Length = fileInfo.FileInfo.Length;
                fileInfo.ShareType = CoreShareType.Send;
            }
            return fileInfo;
        }
    }
}
