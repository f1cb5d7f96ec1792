/*
 * Runs the HTTP listener. Start opens a TcpListener on EndPoint and accepts clients
 * asynchronously; each accepted client is handled on a thread-pool thread while the accept is
 * started again at once. For each client an HttpContext is built and RequestReceived subscribers
 * can handle it; the resulting response, or an error response for a parse failure, is then written
 * and the connection closed. Stop ends the listener, which makes the pending accept fail and ends
 * the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;

namespace MigrationTool.Transfer.HttpServer
{
    public class Server
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created by Start and null until then.
        /// </summary>
        private TcpListener listener;

        public Server(IPEndPoint endpoint)
        {
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");
            EndPoint = endpoint;
        }

        /// <summary>
        /// Read by Start when it creates the listener, so a change takes effect only at the next
        /// Start.
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        #region Public Events

        /// <summary>
        /// Raised on a thread-pool thread once for each parsed request.
        /// </summary>
        public event EventHandler<HttpContext> RequestReceived;

        #endregion

        #region Start Server

        public void Start()
        {
            try
            {
                listener = new TcpListener(EndPoint);
                listener.Start();
                // Async waiting
                listener.BeginAcceptTcpClient(new AsyncCallback(AcceptTcpClient), listener);
            }
            catch (Exception ex)
            {
                // A failure here, such as the port already being in use, is not thrown: it is
                // reported by sending the port number through the MVVM Light messenger under this
                // token and by logging.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(EndPoint.Port, "TCPListenerPortOccupiedToken");
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "An error ocurr when Starting http server: {0}", ex.Message);
            }
        }

        private void AcceptTcpClient(IAsyncResult asyncResult)
        {
            // Callbacks whose state is not a TcpListener are ignored and do not start another
            // accept.
            if (!(asyncResult.AsyncState is TcpListener tcpListener))
                return;
            try
            {
                var tcpClient = tcpListener.EndAcceptTcpClient(asyncResult);
                // Handling runs on the thread pool so that a slow transfer does not hold up
                // accepting the next client.
                ThreadPool.QueueUserWorkItem(tc =>
                {
                    HttpResponse response;
                    try
                    {
                        var context = new HttpContext(tcpClient);
                        if (RequestReceived != null)
                        {
                            // 2 Do callback
                            RequestReceived(this, context);
                            // A request that no handler claimed and whose status is still 200 is
                            // answered with 403; a non-200 status set by a handler is kept.
                            if (!context.IsHandled && context.Response.StatusCode == (int)HttpStatusCode.OK)
                                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        }
                        response = context.Response;
                    }
                    catch (HttpParseException ex)
                    {
                        DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "QueueUserWorkItem: Caught parsing exception with return code {0}：{1}", ex.ReturnCode, ex.Message);
                        // A parse failure is answered with the status code carried by the
                        // exception.
                        response = new HttpResponse(ex.ReturnCode);
                    }
                    catch (Exception ex)
                    {
                        DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "QueueUserWorkItem: Caught unexpected :{0}", ex.Message);
                        // Any other failure closes the connection without a reply.
                        tcpClient.Close();
                        return;
                    }
                    if (response != null)
                    {
                        WriteResponse(response);
                    }
                    // 3 Close the client
                    tcpClient.Close();
                }, tcpClient);
            }
            catch
            {
                // 在程序退出时，会抛出SocketException异常
                // Ignore all exceptions, because the listener will stop
            }
            finally
            {
                // 3 Calls this method just before the callback code finished executing
                try
                {
                    tcpListener.BeginAcceptTcpClient(AcceptTcpClient, tcpListener);
                }
                catch
                {
                    // The listener has been stopped, so no further clients are accepted
                }
            }
        }

        #endregion

        #region Send Response

        private void WriteResponse(HttpResponse response)
        {
            try
            {
                var stream = response.UnderlyingStream;
                if (stream == null)
                    throw new ArgumentException("The underlying stream of response is null.", "response");
                if (!stream.CanWrite)
                    throw new ArgumentException("The underlying stream of response cannot be written.", "response");
                // UTF8Encoding(false) writes no byte order mark, so the status line is the first
                // thing sent; HTTP requires CRLF line endings.
                var encoding = new UTF8Encoding(false);
                using (var sw = new StreamWriter(stream, encoding) { NewLine = "\r\n", AutoFlush = true })
                {
                    // 4 Send responses
                    HttpResponseWriter.WriteStatusLine(sw, response);
                    HttpResponseWriter.WriteHeaders(sw, response);
                    // TransferBegan runs after the headers are flushed and before any content is
                    // sent.
                    if (response.TransferBegan != null)
                        response.TransferBegan(response);
                    // 如果不为空，说明不是仅仅获取文件信息，则继续写出内容
                    if (response.ContentLength64 != -1)
                    {
                        HttpResponseWriter.WriteContent(response);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while writing are only logged, and the caller closes the connection
                // either way.
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "WriteResponse: Caught unexpected :{0}", ex.Message);
                Thread.Sleep(10);
            }

            // 5 Release resources
            if (response.TransferEnded != null)
            {
                try
                {
                    // TransferEnded runs whether or not the write succeeded; an exception from it
                    // is logged and not passed on.
                    response.TransferEnded(response);
                }
                catch (Exception ex)
                {
                    DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "WriteResponse: TransferEnded: Caught unexpected :{0}", ex.Message);
                }
            }
        }

        #endregion

        #region Shutdown

        public void Stop()
        {
            try
            {
                // If Start has not run, listener is null; the resulting exception is caught and
                // logged below.
                listener.Stop();
            }
            // Calls in AcceptTcpClient will fire.
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "An error ocurr when stopping http server: {0}", ex.Message);
            }
        }

        #endregion
    }
}
