/*
 * Serves the paired device's encrypted download requests. The caller must come from the target
 * device's address while the context is CONNECTED, and the "file" parameter is decrypted with the
 * context's AES key into the real query. The item comes from GetFileInfo or is a fixed speed-test
 * item. Raw requests get the whole item or one byte range through a SecureStream from
 * ManageOutputStream, and thumbnail requests get PNG images. Handlers hooked in ServeFile move the
 * file, its directories and its root from Pending to Transferring to Transferred or Error, and
 * ManageItemsStatusWith marks earlier session files done from a resume position.
 */
using System;
using MigrationTool.Transfer.HttpServer;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MigrationTool.Transfer.Core;
using NLog;
using DataMigration.Utilities;
using System.Drawing.Imaging;
using MigrationTool.Transfer.Helper;
using System.IO;
using System.Net;
using MigrationTool.Transfer.Security;
using System.Text;
using Evritra.Security.KeyAgreement;
using MigrationTool.Transfer.IO;

namespace MigrationTool.Transfer.Servlets
{
    internal class DownloadServlet : HttpServlet
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Thumbnail width and height passed to ThumbnailHelper: Small for kind "3", Large for kind
        /// "1", and Medium for a zero dimension in kind "2" and for the default case.
        /// </summary>
        internal const int SmallThumbnailSize = 32;

        internal const int MediumThumbnailSize = 96;

        internal const int LargeThumbnailSize = 256;

        /// <summary>
        /// Matches HttpServerStarter.DownloadPath; once registered, the starter hands this servlet
        /// every request whose path equals this value.
        /// </summary>
        internal override String Path
        {
            get { return "/download"; }
        }

        /// <summary>
        /// The context which handler is related
        /// </summary>
        internal CoreContext Context { get; set; }

        /// <summary>
        /// Steps run in this order: address check, decryption of the "file" parameter, device ID
        /// check, item lookup, on-disk checks, resume bookkeeping, then the per-type response. Any
        /// early return leaves context.IsHandled false, so the starter's loop offers the same
        /// request to the next handler registered on "/download".
        /// </summary>
        internal override void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var response = context.Response;

            // Security check
            if (!IsSecure(context))
            {
                // Forbidden is returned before any parameter is read, so nothing is decrypted for
                // a caller that isn't the connected target device.
                Logger.Warn("ProcessRequest: The request was coming from an unknown source and handler returned Forbidden.");
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                return;
            }

            // The outer query carries one "file" parameter whose value is Base64 of the encrypted
            // inner query string.
            NameValueCollection queries = context.Request.QueryString;

            //is query param empty
            if (queries == null)
            {
                Logger.Warn("ProcessRequest: no request parameter.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            string queryString = queries["file"];
            if (String.IsNullOrEmpty(queryString))
            {
                Logger.Warn("ProcessRequest: request param is null or empty.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            //get encrypt key - aeskey
            if (Context.EncryptKey == null)
            {
                Logger.Warn("ProcessRequest: The encrypt key is null or empty.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }
            // The context holds the key as a secure string that is expected to be Base64 once
            // unwrapped; a null key and a null unwrapped string both answer 400.
            String encryptKey = Context.EncryptKey.ToUnsecureString();
            if (encryptKey == null)
            {
                Logger.Warn("ProcessRequest: The encrypt key is null or empty.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }
            // This AESCTR instance decrypts the request here and is later handed to ServeFile,
            // where SecureStream uses it for the response body.
            var aesEncryptor = new AESCTR(Convert.FromBase64String(encryptKey));
            // The plain key string reaches DestroyPlainString only after Convert.FromBase64String
            // has produced the key bytes for AESCTR.
            SecureStringHelper.DestroyPlainString(encryptKey);

            // decrypt
            try
            {
                // Invalid Base64 or a failing decryption lands in the catch and answers 400. The
                // output buffer is as long as the ciphertext, since a counter mode yields output
                // of the input's length.
                var qbyte = Convert.FromBase64String(queryString);
                var buff = new byte[qbyte.Length];
                aesEncryptor.Decrypt(qbyte, 0, qbyte.Length, buff, 0);
                queryString = Encoding.UTF8.GetString(buff);
            }
            catch(Exception e)
            {
                Logger.Warn(e, "ProcessRequest: key is invalid.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            // Encoding.UTF8.GetString replaces invalid bytes rather than throwing, so a wrong key
            // usually still leaves a non-empty string here; the deviceid check below is what turns
            // it away.
            if (String.IsNullOrEmpty(queryString))
            {
                Logger.Warn("ProcessRequest: request param is null or empty.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            // Every parameter read from here on comes from the decrypted text, not from the URL.
            queries = HttpRequestBuilder.ParseQueryString(queryString);

            //is query param empty
            if (queries == null)
            {
                Logger.Warn("ProcessRequest: no request parameter.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            // Contract verification
            string deviceid = queries["deviceid"];
            // The ID must equal the context's target device ID exactly, using C#'s ordinal string
            // comparison; a missing or empty ID answers 400.
            if (String.IsNullOrEmpty(deviceid) || deviceid != Context.TargetDevice.ID)
            {
                Logger.Warn("ProcessRequest: key is invalid, or the parameter is incorrect.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            // Metadata type
            string metadataType = queries["metadatatype"];
            // metadatatype is only logged and checked for presence; nothing below uses its value.
            Logger.Trace("ProcessRequest: Metadata type: {0}", metadataType);

            // Metadata unique id
            string metadataId = queries["metadataid"];
            Logger.Trace("ProcessRequest: Metadata id: {0}", metadataId);

            // File transfer type
            string fileType = queries["filetype"]?.ToLowerInvariant();
            // Lower-casing above makes "RAW" and "raw" select the same case of the switch.
            Logger.Trace("ProcessRequest: File type: {0}", fileType);

            // position is optional. When it parses as a long, it is treated as a count of session
            // bytes already received; see ManageItemsStatusWith.
            string position = queries["position"];
            Logger.Trace("ProcessRequest: Position: {0}", position);

            // Check the request form
            if (String.IsNullOrEmpty(metadataType) ||
                String.IsNullOrEmpty(metadataId) ||
                String.IsNullOrEmpty(fileType))
            {
                Logger.Warn("ProcessRequest: Either metadata type, metadata ID or file type is null or empty, and handler returned BadRequest.");
                response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            CoreFileInfo fileItem;
            // metadataid "0" skips the lookup and builds a speed-test item. Its Length of 20971520
            // bytes is what a raw response without Range reports as ContentLength64, and
            // ManageOutputStream serves it from a RandomLoopStream rather than a file.
            if (metadataId.Equals("0")) // speedtest
            {
                fileItem = new CoreFileInfo("SpeedTest"){Type = DMigration.NamedPipeProtocol.CoreItemType.SpeedTest};
                fileItem.Length = 20971520;
            }
            else
            {
                // Get file/message information from context
                fileItem = GetFileInfo(queries);
            }

            // GetFileInfo returns null when there is no context, no item with the record id, or no
            // child with the metadataid in a matching directory.
            if(fileItem == null)
            {
                Logger.Warn("file item not found in current context");
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            bool isexpired = false;
            // Memory-compressed items and the speed test have no file on disk to check, so only
            // real files go through the existence, occupancy and modification checks.
            if (fileItem.CompressionStrategy != CompressionStrategy.Outgoing_CompressToMemory && fileItem.Type != DMigration.NamedPipeProtocol.CoreItemType.SpeedTest)
            {
                var fileInfo = fileItem.FileInfo;
                if (fileInfo != null)
                {
                    if (!fileInfo.Exists)
                    {
                        Logger.Warn("File not found:{0}", fileItem.FullName);
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        return;
                    }

                    // An occupied file answers status 418, which keeps it apart from the 404 for a
                    // missing file.
                    if (fileInfo.IsOccupied)
                    {
                        Logger.Warn("File is occupied by other thread:{0}", fileItem.FullName);
                        response.StatusCode = 418;
                        return;
                    }

                    // When the file has changed since the item was recorded, the stored time and
                    // length are refreshed, so ContentLength64 and the response range are computed
                    // from the current length.
                    if (fileInfo.LastWriteTimeUtc != fileItem.LastWriteTime)
                    {
                        fileItem.LastWriteTime = fileInfo.LastWriteTimeUtc;
                        fileItem.Length = fileInfo.Length;
                        isexpired = true;
                    }
                }
            }

            //  The header may contain "Range" information. Process the header properly.
            long start;
            // Progress bookkeeping runs before the response is built and for every file type; a
            // position of 0 or an unparsable value changes nothing.
            if (position != null && long.TryParse(position, out start))
            {
                ManageItemsStatusWith(fileItem.Session, start);
            }

            switch (fileType)
            {
                // download Raw file content
                case "raw":
                    {
                        // These headers are sent only for raw requests and only when the on-disk
                        // file changed, giving the device the new length and the modification time
                        // as a UTC file time.
                        if (isexpired)
                        {
                            response.Headers.Add("DmFileLength", fileItem.Length.ToString());
                            response.Headers.Add("DmModifyTime", fileItem.LastWriteTime.ToFileTimeUtc().ToString());
                        }
                            
                        // Without a Range header the whole item is sent with 200. A parsable,
                        // non-empty range gets 206 with Content-Range and the range's length. Any
                        // other Range value gets 416, and no stream is attached.
                        var range = request.Headers.Get("Range");
                        if (range == null)
                        {
                            response.ContentLength64 = fileItem.Length;
                            ServeFile(response, fileItem, aesEncryptor);
                            // The status is set after ServeFile, and the TransferEnded handler
                            // hooked there reads StatusCode; only 206 takes the partial-content
                            // end path.
                            response.StatusCode = (int)HttpStatusCode.OK;
                        }
                        else if (HttpRange.TryParse(range, out var requestRange) && !HttpRange.IsEmpty(requestRange))
                        {
                            // The response range is computed from the requested range and the
                            // item's current length. Its Begin becomes the seek offset in
                            // ServeFile and its Length the content length.
                            var responseRange = HttpRange.GetResponseRangeBy(requestRange, fileItem.Length);
                            Logger.Trace("ProcessRequest: Range: {0}", responseRange);

                            response.Headers.Add(HttpResponseHeader.AcceptRanges, "bytes");

                            response.Headers.Add(HttpResponseHeader.ContentRange, responseRange.GetContentRangeString(fileItem.Length));
                            response.ContentLength64 = responseRange.Length;
                            ServeFile(response, fileItem, aesEncryptor, responseRange.Begin);
                            response.StatusCode = (int)HttpStatusCode.PartialContent;
                        }
                        else
                        {
                            response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                        }
                        break;
                    }
                // So far it only support for image thumbnails. 
                case "thumbnail":
                    {
                        // A non-image item or a missing kind falls through to a 96x96 thumbnail;
                        // only images honour kind.
                        string thumbnailKind = queries["kind"];
                        if (fileItem.IsImage && !String.IsNullOrEmpty(thumbnailKind))
                        {
                            switch (thumbnailKind)
                            {
                                // Kind "1" is always 256x256, whatever width or height the query
                                // carries.
                                case "1":   //medialThumbnailKind
                                    ServeThumbnail(response, fileItem, LargeThumbnailSize, LargeThumbnailSize);
                                    break;
                                // Kind "2" takes width and height from the query. Both must parse
                                // as integers or the answer is 400, and a zero in either is
                                // replaced by 96; for example, width=0&height=150 gives 96x150.
                                case "2":   //InternalMediaThumbNailKind
                                    int width, height;
                                    if (Int32.TryParse(queries["width"], out width)
                                        && Int32.TryParse(queries["height"], out height))
                                    {
                                        if (width == 0) width = MediumThumbnailSize;
                                        if (height == 0) height = MediumThumbnailSize;
                                        ServeThumbnail(response, fileItem, width, height);
                                        break;
                                    }
                                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                                    break;
                                // Kind "3" is always 32x32.
                                case "3":   //PictureThumbNailKind
                                    ServeThumbnail(response, fileItem, SmallThumbnailSize, SmallThumbnailSize);
                                    break;
                                default:
                                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                                    break;
                            }
                        }
                        else
                        {
                            ServeThumbnail(response, fileItem, MediumThumbnailSize, MediumThumbnailSize);
                        }

                        break;
                    }

                default:
                    {
                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                        Logger.Warn("ProcessRequest: Unknown file type {0}.", fileType);
                        break;
                    }
            }

            // This line is reached on every path through the switch, including 400 and 416
            // answers, so the starter stops offering the request to other handlers.
            context.IsHandled = true;
            context.Handler = this;
        }

        /// <summary>
        /// Compares the string form of the caller's IP exactly with the target device's
        /// RemoteAddress, and also requires the context status to be CONNECTED; both must hold.
        /// </summary>
        internal virtual bool IsSecure(HttpContext context)
        {
            var httpClientIP = context.Request.RemoteEndPoint.Address.ToString();
            var commandChannelIP = Context.TargetDevice.RemoteAddress;

            // http client ip and command channel ip should be same (same machine)
            // and the device status should be in connected status
            if (httpClientIP.Equals(commandChannelIP) && Context.Status == DMigration.NamedPipeProtocol.CoreContextStatus.CONNECTED)
            {
                return true;
            }
            else
            {
                Logger.Debug("http client ip:{0}, command channel ip:{1}, context status:{2}", httpClientIP, commandChannelIP, Context.Status.ToString());
                return false;
            }
        }

        /// <summary>
        /// The record id comes from "recordid", then "collection_share_id", then "msgid", and the
        /// first non-empty one wins. A compression item with that id is returned directly.
        /// Otherwise the top item's session is searched: a file top item is returned itself, and a
        /// directory yields its child whose ID is the "metadataid" parameter.
        /// </summary>
        internal virtual CoreFileInfo GetFileInfo(NameValueCollection queries)
        {
            if (Context == null)
            {
                return null;
            }

            string recordId = queries["recordid"];
            if (String.IsNullOrEmpty(recordId))
            {
                recordId = queries["collection_share_id"];
            }
            if (String.IsNullOrEmpty(recordId))
            {
                recordId = queries["msgid"];
            }

            // If all three parameters are empty, the empty or null id is still passed to both
            // lookups.
            var item = Context.OutGoingSessionHelper.GetCompressionItemByID(recordId);
            if (item != null)
            {
                return item as CoreFileInfo;
            }

            item = Context.OutGoingSessionHelper.GetTopItemByID(recordId);
            if (item == null)
            {
                return null;
            }

            CoreFileInfo result = null;
            var session = item.Session;
            if (session == null || session.ItemsCount == 0)
            {
                return null;
            }
            // break only leaves the switch, so when several top items share the id, the last one's
            // result is returned; a match of any other type leaves result unchanged.
            var sendItems = session.TopItems.Where(sendItem => { return sendItem.ID == recordId; });
            foreach (var sendItem in sendItems)
            {
                switch (sendItem.Type)
                {
                    case DMigration.NamedPipeProtocol.CoreItemType.File:
                    {
                        result = sendItem as CoreFileInfo;
                        break;
                    }
                    case DMigration.NamedPipeProtocol.CoreItemType.Directory:
                    {
                        var sendDirectory = sendItem as CoreDirectoryInfo;
                        if (sendDirectory != null)
                        {
                            string metadataId = queries["metadataid"];
                            result = sendDirectory.GetChildByID(metadataId);
                        }
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Treats transferred as a byte count over the session's files in order and marks each file
        /// whose running total fits within it as Transferred. With lengths 100, 200 and 300,
        /// position 300 marks the first two: 100 &lt; 300, then 300 == 300 stops the loop. Position
        /// 250 marks the first, because the walk stops as soon as a total passes the position. A
        /// position beyond the sum marks all files.
        /// </summary>
        private void ManageItemsStatusWith(CoreSession session, long transferred)
        {
            // Zero means nothing has been received yet, and without a session there are no files
            // to walk.
            if (transferred == 0 || session == null)
            {
                return;
            }

            long totalsizeforcalculate = 0;
            var transferrdfilelist = new List<CoreFileInfo>();
            var allfiles = session.Files;
            foreach(var file in allfiles)
            {
                totalsizeforcalculate += file.Length;
                if(totalsizeforcalculate < transferred)
                {
                    transferrdfilelist.Add(file);
                }
                else if(totalsizeforcalculate == transferred)
                {
                    transferrdfilelist.Add(file);
                    break;
                }
                else
                {
                    break;
                }
            }
            // Files are marked only after the walk ends.
            transferrdfilelist.ForEach(file =>
            {
                file.BytesTransferred = file.Length;
                file.Status = CoreItemStatus.Transferred;
            });
        }

        /// <summary>
        /// Serve the thumbnail of the file
        /// </summary>
        private void ServeThumbnail(HttpResponse response, CoreFileInfo file, int width = 96, int height = 96)
        {
            // Any exception from ThumbnailHelper or from writing the image answers 500, and a null
            // bitmap also answers 500 without writing anything.
            try
            {
                ImageFormat format = ImageFormat.Png;

                using (var bitmap = ThumbnailHelper.GetThumbnailBitmap(file.FullName, width, height))
                {
                    if (bitmap == null)
                    {
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        return;
                    }

                    // The PNG goes straight into the response's OutputStream, which is then
                    // rewound and measured for ContentLength64, so that stream must support
                    // Position and Length.
                    bitmap.Save(response.OutputStream, format);
                    response.OutputStream.Position = 0;
                    response.ContentLength64 = response.OutputStream.Length;
                    response.ContentType = HttpMimeType.GetMimeType(format);
                    response.StatusCode = (int)HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "ServeThumbnail: Caught unexpected :{0}", ex.Message);
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }

        /// <summary>
        /// Doesn't write the body itself. It attaches ManageOutputStream's encrypted stream to the
        /// response, seeks it to offset for range requests, and subscribes handlers that track
        /// progress and status while the response is sent. ShareType is set to Send for every item,
        /// the speed test included.
        /// </summary>
        private void ServeFile(HttpResponse response, CoreFileInfo file, AESCTR aesEncryptor, long offset = 0)
        {
            if (file == null) throw new ArgumentNullException("file");

            // For speed test feedback, treats as Send too.
            file.ShareType = CoreShareType.Send;

            if (response != null)
            {
                // When ManageOutputStream returns null, OutputStream stays null, the seek is
                // skipped, and BytesTransferred is not reset to offset.
                response.OutputStream = ManageOutputStream(file, aesEncryptor);
                if (response.OutputStream != null && response.OutputStream.CanSeek)
                {
                    // Seeking to the range's Begin and setting BytesTransferred to it makes later
                    // increments accumulate from the offset. A range that runs to the end can then
                    // reach Length, which the end handlers compare against.
                    response.OutputStream.Seek(offset, SeekOrigin.Begin);
                    file.BytesTransferred = offset;
                }

                // Each handler checks file.Context first, so an item without a context gets no
                // status tracking.
                response.TransferBegan += r =>
                {
                    if (file.Context == null) return;
                    ManageTransferBegan(file, r);
                };

                // Each reported value is added to BytesTransferred, treating it as an increment
                // rather than a total.
                response.ContentTransferredChanged = (transferred =>
                {
                    if (file.Context == null)
                    {
                        return;
                    }

                    var newValue = file.BytesTransferred + transferred;
                    file.BytesTransferred = newValue;
                });

                response.TransferEnded += r =>
                {
                    if (file.Context == null) return;
                    ManageTransferEnded(file, r);

                    // After the status update, the whole session is removed from the outgoing
                    // helper once its status is past Running in enum order.
                    if (file.Session != null && file.Session.Status > CoreItemStatus.Running)
                        file.Context.OutGoingSessionHelper.Remove(file.Session);
                };

                response.ContentType = HttpMimeType.GetMimeType(file.FullName);
            }

            // Runs after the handlers are hooked. A Pending status is what lets a partial-content
            // begin start tracking, while an item already Transferring keeps its begin time.
            if (file.Status == CoreItemStatus.NotTransfer)
                file.Status = CoreItemStatus.Pending;
        }

        /// <summary>
        /// Chooses the source by item. A memory-compressed item is copied out of
        /// MemoryStreamBufferHelper's buffer keyed by FullName, the speed test reads a
        /// RandomLoopStream, and any other item opens its file for reading. Each source is wrapped
        /// in a SecureStream with the request's AESCTR. A file that can't be opened raises its error,
        /// and the method returns null when FullName is null.
        /// </summary>
        private Stream ManageOutputStream(CoreFileInfo file, AESCTR aesEncryptor)
        {   
            if (file.CompressionStrategy == CompressionStrategy.Outgoing_CompressToMemory)
            {
                // A missing buffer throws here. ProcessRequest doesn't catch it, so the starter's
                // handler loop answers 500.
                var memoryStream = MemoryStreamBufferHelper.Instance.QueryBuffer(file.FullName);
                if (memoryStream == null)
                {
                    throw new ArgumentNullException("source");
                }
                // Copying into a fresh MemoryStream gives this request a stream of its own for the
                // range seek. The shared buffer is rewound first so the copy starts from its first
                // byte.
                var ms = new MemoryStream();

                // reset all read pointer to beginning
                memoryStream.Position = 0;

                StreamExtension.CopyTo(memoryStream, ms);
                var secureStream = new SecureStream(ms, aesEncryptor);

                if (!secureStream.CanRead)
                {
                    LogHelper.LogError(LogHelper.Logger, "-----------memory stream can't be read:{0}", file.FullName);
                }
                return secureStream;
            }
            else if (file.Type == DMigration.NamedPipeProtocol.CoreItemType.SpeedTest)
            {
                var secureStream = new SecureStream(new RandomLoopStream(1024 * 1024 * 10), aesEncryptor);

                if (!secureStream.CanRead)
                {
                    LogHelper.LogError(LogHelper.Logger, "-----------memory stream can't be read:{0}", file.FullName);
                }
                return secureStream;
            }
            else if (file.FullName != null)
            {
                Stream stream = null;
                try
                {
                    // FileShare.ReadWrite lets the file open while another process has it open for
                    // writing; an open failure is logged at trace level and raised, so the
                    // starter's handler loop answers 500 rather than 200 with no body.
                    stream = CoreLongPathHelper.Instance.GetFileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (Exception ex)
                {
                    Logger.Trace("ManageOutputStream got exception:{0}", ex.Message);
                    throw;
                }
                if (stream != null)
                    return new SecureStream(stream, aesEncryptor);
            }

            return null;
        }

        /// <summary>
        /// The begin path is chosen by the response's IsPartialContent flag, while the end path is
        /// chosen by the 206 status code.
        /// </summary>
        private void ManageTransferBegan(CoreFileInfo file, HttpResponse response)
        {
            if (response.IsPartialContent)
            {
                ManagePartialContentTransferBegan(file);
            }
            else
            {
                ManageTransferBegan(file);
            }
        }

        /// <summary>
        /// A range request starts tracking only while the item is still Pending, so later ranges of
        /// the same file keep the first begin time.
        /// </summary>
        private void ManagePartialContentTransferBegan(CoreFileInfo file)
        {
            if (file.Status == CoreItemStatus.Pending)
            {
                ManageTransferBegan(file);
            }
        }

        /// <summary>
        /// Marks the file Transferring and walks its parents up to the root, moving each
        /// still-Pending directory to Transferring with the same timestamp. The transfer timer
        /// starts on the root, or on the file itself when it has no parent.
        /// </summary>
        private void ManageTransferBegan(CoreFileInfo file)
        {
            var now = DateTime.Now;

            file.Status = CoreItemStatus.Transferring;

            file.TransferBeginTime = now;


            var currentDirectory = file.Parent;
            if (currentDirectory != null)
            {
                var root = file.Root;
                // The loop stops on reaching root, so the root gets its own check afterwards.
                while (currentDirectory != root)
                {
                    if (currentDirectory.Status == CoreItemStatus.Pending)
                    {
                        currentDirectory.Status = CoreItemStatus.Transferring;
                        currentDirectory.TransferBeginTime = now;
                    }

                    currentDirectory = currentDirectory.Parent;
                }

                if (root.Status == CoreItemStatus.Pending)
                {
                    root.Status = CoreItemStatus.Transferring;
                    root.TransferBeginTime = now;
                    Logger.Trace("ManageTransferBegan: Status: {0}: {1}", root.Status, root);
                }

                TransferTimerHelper.InitTransferTimer(root);
            }
            else
            {
                TransferTimerHelper.InitTransferTimer(file);
            }

            Logger.Trace("ManageTransferBegan: Status: {0}: {1}", file.Status, file);
        }

        private void ManageTransferEnded(CoreFileInfo file, HttpResponse response)
        {
            if (response.StatusCode == (int)HttpStatusCode.PartialContent)
            {
                ManagePartialContentTransferEnded(file);
            }
            else
            {
                ManageTransferEnded(file);
            }
        }

        /// <summary>
        /// Only a range that completes the file changes anything. With BytesTransferred equal to
        /// Length, the file becomes Transferred, and each parent and the root get an end time when
        /// IsTransferred reports them done. An incomplete range leaves status and times as they
        /// are, so it is never marked Error.
        /// </summary>
        private void ManagePartialContentTransferEnded(CoreFileInfo file)
        {
            var now = DateTime.Now;
            if (file.BytesTransferred == file.Length)
            {
                file.Status = CoreItemStatus.Transferred;
                Logger.Trace("ManageTransferEnded: Status: {0}: {1}", file.Status, file);

                file.TransferEndTime = now;


                var currentDirectory = file.Parent;
                if (currentDirectory != null)
                {
                    var root = file.Root;
                    while (currentDirectory != root)
                    {
                        if (currentDirectory.IsTransferred())
                        {
                            currentDirectory.TransferEndTime = now;
                        }

                        currentDirectory = currentDirectory.Parent;
                    }

                    if (root.IsTransferred())
                    {
                        root.TransferEndTime = now;
                        Logger.Trace("ManageTransferBegan: Status: {0}: {1}", root.Status, root);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the partial path, an incomplete full transfer sets Error unless the item was
        /// Canceled, and the end time is stamped either way; for example, Length 1000 with
        /// BytesTransferred 600 gives Error.
        /// </summary>
        private void ManageTransferEnded(CoreFileInfo file)
        {
            var now = DateTime.Now;
            if (file.BytesTransferred == file.Length)
            {
                file.Status = CoreItemStatus.Transferred;
            }
            else if (file.Status != CoreItemStatus.Canceled)
            {
                file.Status = CoreItemStatus.Error;
            }
            Logger.Trace("ManageTransferEnded: Status: {0}: {1}", file.Status, file);

            file.TransferEndTime = now;
            var currentDirectory = file.Parent;
            if (currentDirectory != null)
            {
                var root = file.Root;
                while (currentDirectory != root)
                {
                    if (currentDirectory.IsTransferred())
                    {
                        currentDirectory.TransferEndTime = now;
                    }
                    currentDirectory = currentDirectory.Parent;
                }

                if (root.IsTransferred())
                {
                    root.TransferEndTime = now;
                    Logger.Trace("ManageTransferBegan: Status: {0}: {1}", root.Status, root);
                }
            }
        }
    }
}
