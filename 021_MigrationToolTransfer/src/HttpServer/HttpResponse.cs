/*
 * Holds the state of one HTTP reply until Server writes it. Setting ContentLength64, ContentType
 * or KeepAlive also updates the matching entry in Headers, so HttpResponseWriter can emit the
 * header block from Headers alone. Server then sends OutputStream to UnderlyingStream in BlockSize
 * pieces and calls the three callbacks around that transfer.
 */
using System;
using System.IO;
using System.Net;

namespace MigrationTool.Transfer.HttpServer
{
    /// <summary>
    /// Http响应
    /// </summary>
    public class HttpResponse
    {
        #region Fields

        /// <summary>
        /// -1 means no content length, and Server then sends headers only; the constructors set
        /// this field directly, so no Content-Length header exists until the property is set.
        /// </summary>
        private long contentLength64;
        private string contentType;
        private bool keepAlive;
        #endregion
        internal HttpResponse()
        {
            this.contentLength64 = -1L;
            this.Headers = new WebHeaderCollection();
            this.OutputStream = new MemoryStream();
            this.ProtocolVersion = new Version(1, 1);
            this.StatusCode = 200;
        }

        /// <summary>
        /// Used for error replies; it sets the same defaults as the parameterless constructor
        /// except for the status code.
        /// </summary>
        internal HttpResponse(HttpStatusCode statusCode)
        {
            this.contentLength64 = -1L;
            this.Headers = new WebHeaderCollection();
            this.OutputStream = new MemoryStream();
            this.ProtocolVersion = new Version(1, 1);
            this.StatusCode = (int)statusCode;
        }

        public long ContentLength64
        {
            get => contentLength64;
            set
            {
                // -1 is the smallest value allowed.
                if (value < -1L)
                {
                    throw new ArgumentException("value");
                }
                contentLength64 = value;
                // For -1 the header value becomes null, and WriteHeaders skips null or empty
                // values, so no Content-Length line is sent.
                var val = (value == -1L) ? null : value.ToString();
                if (Headers[HttpResponseHeader.ContentLength] == null)
                {
                    Headers.Add(HttpResponseHeader.ContentLength, val);
                    return;
                }
                Headers[HttpResponseHeader.ContentLength] = val;
            }
        }

        public string ContentType
        {
            get => contentType;
            set
            {
                contentType = value;
                if (Headers[HttpResponseHeader.ContentType] == null)
                {
                    Headers.Add(HttpResponseHeader.ContentType, value);
                    return;
                }
                Headers[HttpResponseHeader.ContentType] = value;
            }
        }

        public WebHeaderCollection Headers { get; set; }

        public bool KeepAlive
        {
            get => keepAlive;
            set
            {
                keepAlive = value;
                // false stores null as the Connection value, which WriteHeaders leaves out.
                var val = (value == true) ? "Keep-Alive" : null;
                if (Headers[HttpResponseHeader.Connection] == null)
                {
                    Headers.Add(HttpResponseHeader.Connection, val);
                    return;
                }
                Headers[HttpResponseHeader.Connection] = val;
            }
        }

        /// <summary>
        /// HttpResponseWriter.WriteContent reads ContentLength64 bytes from this stream's current
        /// position and disposes it afterwards.
        /// </summary>
        public Stream OutputStream { get; set; }

        /// <summary>
        /// Size in bytes of each block read from OutputStream and written to the client.
        /// </summary>
        public int BlockSize { get; set; }

        public Version ProtocolVersion { get; set; }

        public int StatusCode { get; set; }

        /// <summary>
        /// The client's network stream, copied from the request.
        /// </summary>
        internal Stream UnderlyingStream { get; set; }

        internal bool IsPartialContent => StatusCode == (int)HttpStatusCode.PartialContent;


        /// <summary>
        /// Occurs when HttpResponse begin to trans output data.
        /// </summary>
        public Action<HttpResponse> TransferBegan { get; set; }

        /// <summary>
        /// Occurs when HttpResponse changed output stream position.
        /// </summary>
        public Action<long> ContentTransferredChanged { get; set; }

        /// <summary>
        /// Occurs when HttpResponse finished output data.
        /// </summary>
        public Action<HttpResponse> TransferEnded { get; set; }
    }
}
