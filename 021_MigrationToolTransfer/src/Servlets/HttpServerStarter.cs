/*
 * Hosts one HTTP listener on every local address at port 3999 and routes each request by exact
 * path to the servlets registered for that path. The singleton is built on first access to
 * Instance, and its constructor already starts the server, so registering handlers is what makes a
 * path answer. Handlers for a path run in registration order until one sets IsHandled. An
 * unhandled exception becomes status 500, and a path with no handler is left unhandled here.
 */
using System;
using System.Net;
using MigrationTool.Transfer.HttpServer;
using System.Collections.Generic;
using NLog;
using DataMigration.Utilities;

namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// HTTP server starter - to start a HTTP server in the host to provide resource downloading.
    /// </summary>
    public class HttpServerStarter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Default port number of HTTP server
        /// </summary>
        public const int DefaultPort = 3999;

        /// <summary>
        /// Path of downloading
        /// </summary>
        internal const string DownloadPath = "/download";

        /// <summary>
        /// Path of files list
        /// </summary>
        internal const string ListPath = "/list";

        private static HttpServerStarter instance;
        private Server server;
        private HttpServerStatus status;

        /// <summary>
        /// Maps a request path to its servlets in registration order; the same servlet may be added
        /// more than once.
        /// </summary>
        private readonly IDictionary<string, List<HttpServlet>> handlerDictionary;

        private HttpServerStarter()
        {
            Port = DefaultPort;

            handlerDictionary = new Dictionary<string, List<HttpServlet>>();

            // Port is read once here, so setting Port later doesn't move the listener.
            server = new Server(new IPEndPoint(IPAddress.Any, Port));
            server.RequestReceived += (sender, context) =>
            {
                try
                {
                    Logger.Trace("RequestReceived: {0}", context.Request.RawUrl);

                    var path = context.Request.Path;

                    if (handlerDictionary.ContainsKey(path))
                    {
                        foreach (var handler in handlerDictionary[path])
                        {
                            // The check runs before each handler, so once one sets IsHandled the
                            // rest are skipped.
                            if (context.IsHandled) return;

                            handler.ProcessRequest(context);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "RequestReceived: Caught unexpected :{0}", ex.Message);
                    context.Response.StatusCode = 500;
                }
            };
            server.Start();
        }

        /// <summary>
        /// Singleton instance of the HTTP server starter
        /// </summary>
        public static HttpServerStarter Instance
        {
            get { return instance ?? (instance = new HttpServerStarter()); }
        }

        internal UInt16 Port { get; set; }

        internal HttpServerStatus Status
        {
            get { return status; }
            set
            {
                // Only a change is stored and logged.
                if (value == status) return;

                status = value;
                Logger.Trace("Status: {0}", status);
            }
        }

        internal void RegisterHandler(HttpServlet handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            if (!handlerDictionary.ContainsKey(handler.Path))
            {
                handlerDictionary.Add(handler.Path, new List<HttpServlet>());
            }
            handlerDictionary[handler.Path].Add(handler);
        }

        internal void UnregisterHandler(HttpServlet handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            // Removing from a path never registered does nothing, and an empty list stays in the
            // dictionary after a path's last handler is removed.
            if (!handlerDictionary.ContainsKey(handler.Path))
            {
                return;
            }

            try
            {
                handlerDictionary[handler.Path].Remove(handler);
            }
            catch (Exception)
            {
                //Disregard
            }
        }

        /// <summary>
        /// Start HTTP server to be ready for downloading
        /// </summary>
        public void Start()
        {
            // The constructor has already called server.Start; this call sets Status to Running
            // first.
            Status = HttpServerStatus.Running;
            server.Start();
        }

        /// <summary>
        /// Stop HTTP server
        /// </summary>
        public void Stop()
        {
            // Status reads Stopped only after server.Stop returns.
            server.Stop();
            Status = HttpServerStatus.Stopped;
        }
    }
}
