/*
 * Carries the parts of one HTTP request as properties with internal setters, so code in this
 * assembly fills it and other code only reads it. The collections and the protocol version start
 * with values; the other properties stay null, zero or false until they are set.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace MigrationTool.Transfer.HttpServer
{
    public enum HttpMethod
    {
        GET,
        HEAD,
        POST,
        PUT,
        DELETE,
        OPTIONS,
        TRACE,
        CONNECT,
    }

    /// <summary>
    /// One parsed HTTP request, filled by HttpRequestBuilder.
    /// </summary>
    public class HttpRequest
    {
        internal Stream UnderlyingStream { get; set; }

        public IPEndPoint LocalEndPoint { get; internal set; }

        public IPEndPoint RemoteEndPoint { get; internal set; }

        public HttpMethod HttpMethod { get; internal set; }

        public string RawUrl { get; internal set; }

        public string Path { get; internal set; }

        /// <summary>
        /// Starts empty, so a request without a query still reads as an empty collection rather
        /// than null.
        /// </summary>
        public NameValueCollection QueryString { get; internal set; } = new NameValueCollection();

        /// <summary>
        /// HTTP/1.1 unless the request line names 1.0.
        /// </summary>
        public Version ProtocolVersion { get; internal set; } = new Version(1, 1);

        /// <summary>
        /// Get-only and created once, so it is never null; headers are added to it rather than
        /// replacing it.
        /// </summary>
        public NameValueCollection Headers { get; } = new NameValueCollection();

        public string[] AcceptTypes { get; internal set; }

        public bool KeepAlive { get; internal set; }

        public long ContentLength64 { get; internal set; }

        public string ContentType { get; internal set; }

        public Encoding ContentEncoding { get; internal set; }

        public string CookieString { get; internal set; }

        public Uri Url { get; internal set; }

        public Uri UrlReferrer { get; internal set; }

        public string UserAgent { get; internal set; }

        public Stream InputStream { get; internal set; }
    }
}
