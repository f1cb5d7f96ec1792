/*
 * Base for request handlers: each names the Path it serves and processes an HttpContext, and
 * ToString gives the concrete type's name.
 */
using System;

namespace MigrationTool.Transfer.HttpServer
{
    internal abstract class HttpServlet
    {
        internal abstract String Path { get; }

        internal abstract void ProcessRequest(HttpContext context);

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
