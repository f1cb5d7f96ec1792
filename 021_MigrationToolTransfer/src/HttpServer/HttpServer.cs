/*
 * Wraps one accepted TCP connection in event arguments that hold its parsed request and a response
 * built from it. Also defines the exception that HTTP parsing throws to carry a status code.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using NLog;
using DataMigration.Utilities;
using System.Security.Cryptography;
using System.Linq;

namespace MigrationTool.Transfer.HttpServer
{
    public class HttpContext : EventArgs
    {
        /// <summary>
        /// Parsing happens in the constructor: the request is read from the client first, then the
        /// response is built from it, so construction fails if either step throws.
        /// </summary>
        public HttpContext(TcpClient client)
        {
            if (client == null)
                throw new ArgumentNullException("client");

            Request = HttpRequestBuilder.Build(client);
            Response = HttpResponseBuilder.Build(Request);
        }

        /// <summary>
        /// Http request from client
        /// </summary>
        public HttpRequest Request { get; private set; }

        /// <summary>
        /// Http response
        /// </summary>
        public HttpResponse Response { get; private set; }

        /// <summary>
        /// Specify if the request is handled by any events.
        /// </summary>
        public bool IsHandled { get; set; }

        internal HttpServlet Handler { get; set; }
    }
    [Serializable()]
    internal class HttpParseException : Exception
    {
        internal HttpParseException()
        { }

        internal HttpParseException(string message)
            : base(message)
        { }

        internal HttpParseException(string message, Exception innerException)
            : base(message, innerException)
        { }

        internal HttpParseException(HttpStatusCode returnCode, string message)
            : this(returnCode, message, null)
        { }

        /// <summary>
        /// Uses the standard reason phrase of the status code as the message.
        /// </summary>
        internal HttpParseException(HttpStatusCode returnCode, System.Exception innerException)
            : this(returnCode, HttpReasonPhrase.GetStatusDescription(returnCode), innerException)
        { }

        internal HttpParseException(HttpStatusCode returnCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ReturnCode = returnCode;
        }

        /// <summary>
        /// Needed for deserializing the exception, since the class is marked Serializable.
        /// </summary>
        internal HttpParseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Set only by the status-code constructors; every other constructor leaves it at the
        /// enum's default value 0.
        /// </summary>
        internal HttpStatusCode ReturnCode { get; private set; }
    }
}
