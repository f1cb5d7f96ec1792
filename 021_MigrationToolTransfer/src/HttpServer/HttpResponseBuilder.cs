/*
 * Creates the response for a parsed request: it writes to the request's client stream, copies the
 * request's keep-alive choice, which also sets the Connection header, and sends content in 64 KiB
 * blocks.
 */
using System;

namespace MigrationTool.Transfer.HttpServer
{
    internal static class HttpResponseBuilder
    {
        internal static HttpResponse Build(HttpRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            return new HttpResponse
            {
                UnderlyingStream = request.UnderlyingStream,
                KeepAlive = request.KeepAlive,
                BlockSize = 1024 * 64
            };
        }
    }
}
