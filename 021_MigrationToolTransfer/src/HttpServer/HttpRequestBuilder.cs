/*
 * Turns one accepted TCP connection into an HttpRequest. Build first copies the request line and
 * headers off the network stream into memory, then parses them in a fixed order: endpoints, the
 * request line, then each header, with each header parser filling a typed property of the request.
 * The request line must be parsed before the headers because ParseHost joins the Host value with
 * the RawUrl that the request line sets. When Content-Length is positive, the body is then read
 * from the same network stream, which ReadHead leaves at the first body byte. Malformed input
 * surfaces as HttpParseException carrying the status code to answer with.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MigrationTool.Transfer.HttpServer
{
    internal static class HttpRequestBuilder
    {
        /// <summary>
        /// Checks the protocol token of the request line, accepting forms such as "HTTP/1.0" and
        /// "HTTP/1.1"; ParseRequestLine then parses the text after the first five characters as a
        /// Version.
        /// </summary>
        private static readonly Regex ProtocolRegex = new Regex(@"^HTTP/\d+.\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Splits a media type into type (group 1), subtype (group 2) and one optional parameter
        /// whose name and value are groups 4 and 5; for "text/plain; charset=utf-8", group 1 is
        /// "text" and group 5 is "utf-8".
        /// </summary>
        private static readonly Regex MediaTypeRegex = new Regex(@"^([^ ]+)/([^ ;]+)(;[ ]*([^ ]+)=([^ ]+))?$", RegexOptions.Compiled);

        /// <summary>
        /// The returned request keeps the client's network stream as UnderlyingStream, and the
        /// response later writes to that same stream.
        /// </summary>
        internal static HttpRequest Build(TcpClient client)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            var request = new HttpRequest();
            try
            {
                // GetStream throws ObjectDisposedException on a closed client and
                // InvalidOperationException on an unconnected one; both are rethrown as
                // ArgumentException naming the client parameter.
                request.UnderlyingStream = client.GetStream();
            }
            catch (ObjectDisposedException ex)
            {
                throw new ArgumentException("The client has been closed.", "client", ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new ArgumentException("The client is not connected to a remote host.", "client", ex);
            }
            if (!request.UnderlyingStream.CanRead)
                throw new ArgumentException("The underlying stream of client does not support reading.", "client");
            // The parsers read only this in-memory copy of the head, so StreamReader's read-ahead
            // buffering cannot consume body bytes that ReadContent needs from the network stream.
            var reader = new StreamReader(new MemoryStream(ReadHead(request.UnderlyingStream)), Encoding.UTF8);
            ParseIPEndPoint(client, request);
            ParseRequestLine(reader, request);
            ParseHeaders(reader, request);
            // A missing, zero or negative Content-Length skips the body, so InputStream keeps
            // whatever value HttpRequest gives it.
            if (request.ContentLength64 > 0)
                ReadContent(request.UnderlyingStream, request);
            return request;
        }

        // Reads the request line and headers a byte at a time up to the empty line that ends them,
        // so the body's first bytes stay in the stream for ReadContent.
        private static byte[] ReadHead(Stream stream)
        {
            var head = new MemoryStream();
            // lineLength counts the characters of the current line other than CR, so a line
            // holding only CR LF, or only LF, has length zero.
            int value, lineLength = 0;
            while ((value = stream.ReadByte()) != -1)
            {
                head.WriteByte((byte)value);
                if (value == '\n')
                {
                    // For "GET / HTTP/1.0\r\n\r\n", the first LF resets the count from 14 to 0,
                    // the next CR is not counted, and the second LF finds 0 and stops; the final
                    // CR LF is kept in the returned bytes.
                    if (lineLength == 0)
                        break;
                    lineLength = 0;
                }
                else if (value != '\r')
                    lineLength++;
            }
            // If the stream ends before a blank line, the bytes read so far are returned; an empty
            // array makes ParseRequestLine answer 400.
            return head.ToArray();
        }

        /// <summary>
        /// Only IP endpoints are copied; any other endpoint type leaves the request's endpoint
        /// properties unchanged.
        /// </summary>
        private static void ParseIPEndPoint(TcpClient client, HttpRequest request)
        {
            var localEndPoint = client.Client.LocalEndPoint as IPEndPoint;
            if (localEndPoint != null)
                request.LocalEndPoint = localEndPoint;
            var remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            if (remoteEndPoint != null)
                request.RemoteEndPoint = remoteEndPoint;
        }

        private static void ParseRequestLine(StreamReader reader, HttpRequest request)
        {
            if (reader.BaseStream == null)
                throw new ArgumentException("The underlying stream is null.", "reader");
            if (!reader.BaseStream.CanRead)
                throw new ArgumentException("The underlying stream could not be read.", "reader");
            var requestLine = reader.ReadLine();
            if (string.IsNullOrEmpty(requestLine))
                throw new HttpParseException(HttpStatusCode.BadRequest, "The request line is empty.");
            // Splitting on single spaces means a double space, or a space inside the target,
            // yields more than three parts and is answered with 400.
            var split = requestLine.Split(' ');
            if (split.Length != 3)
                throw new HttpParseException(HttpStatusCode.BadRequest, "The request line is invalid.");
            try
            {
                // Method names are matched against HttpMethod case-insensitively, so "get" is
                // accepted; a name the enum lacks is answered with 501 rather than 400.
                request.HttpMethod = (HttpMethod)Enum.Parse(typeof(HttpMethod), split[0], true);
            }
            catch (ArgumentException ex)
            {
                throw new HttpParseException(HttpStatusCode.NotImplemented, "The method is unrecognized.", ex);
            }
            // For "/files?id=7&x=1", RawUrl keeps the whole target, Path becomes "/files", and the
            // text after the first '?' goes to ParseQueryString.
            if (Uri.IsWellFormedUriString(split[1], UriKind.RelativeOrAbsolute))
            {
                request.RawUrl = split[1];
                var index = split[1].IndexOf("?", StringComparison.InvariantCulture);
                if (index == -1)
                {
                    request.Path = split[1];
                }
                else
                {
                    request.Path = split[1].Substring(0, index);
                    // A trailing '?' with nothing after it passes an empty string, which gives a
                    // null QueryString.
                    request.QueryString = ParseQueryString(split[1].Substring(index + 1));
                }
            }
            else
            {
                throw new HttpParseException(HttpStatusCode.BadRequest, "The request URI is invalid.");
            }
            if (ProtocolRegex.Match(split[2]).Success)
            {
                // Substring(5) drops "HTTP/", so "HTTP/1.0" becomes Version 1.0.
                var version = new Version(split[2].Substring(5));
                // A version equal to the request's current ProtocolVersion is kept as it is; apart
                // from that, only 1.0 is accepted, and any other version is answered with 505.
                if (request.ProtocolVersion == version)
                    return;
                if (version == new Version(1, 0))
                {
                    request.ProtocolVersion = version;
                }
                else
                {
                    throw new HttpParseException(HttpStatusCode.HttpVersionNotSupported, "The protocol version is unsupported.");
                }
            }
            else
            {
                throw new HttpParseException(HttpStatusCode.HttpVersionNotSupported, "The protocol identifier is unknown.");
            }
        }

        /// <summary>
        /// Returns null, not an empty collection, for a null or empty string. Each '&amp;' part is
        /// split at its first '=' only, so "a=1&amp;b&amp;c=x%3Dy" gives a="1", b="" and c="x=y";
        /// values are unescaped but names are not. A repeated name is added again, and
        /// NameValueCollection joins such values with commas on lookup.
        /// </summary>
        public static NameValueCollection ParseQueryString(String queries)
        {
            if (string.IsNullOrEmpty(queries))
                return null;
            var nameValueCollection = new NameValueCollection();
            foreach (var collection in queries.Split('&').Select(query => query.Split(new[] { '=' }, 2)))
            {
                nameValueCollection.Add(collection[0], (collection.Length == 2) ? Uri.UnescapeDataString(collection[1]) : string.Empty);
            }
            return nameValueCollection;
        }

        private static void ParseHeaders(StreamReader reader, HttpRequest request)
        {
            if (reader.BaseStream == null)
                throw new ArgumentException("The underlying stream is null.", "reader");
            if (!reader.BaseStream.CanRead)
                throw new ArgumentException("The underlying stream could not be read.", "reader");
            string input;
            // Stops at the first empty line or at the end of the in-memory head, so only lines
            // that ReadHead captured are parsed.
            while (reader.BaseStream.CanRead && !string.IsNullOrEmpty(input = reader.ReadLine()))
            {
                ParseHeader(input, request);
            }
        }

        private static void ParseHeader(string headerline, HttpRequest request)
        {
            // Splits at the first colon, so "Host: localhost:8080" gives the name "Host" and the
            // value "localhost:8080"; the value is trimmed but the name is not.
            var index = headerline.IndexOf(":", StringComparison.InvariantCulture);
            if (index == -1)
                throw new HttpParseException(HttpStatusCode.BadRequest, "The header line doesn't have a delimiter.");
            var name = headerline.Substring(0, index);
            var value = headerline.Substring(index + 1).Trim();
            // A name is added to Headers only while it has no non-empty value there, so later
            // duplicates are left out of Headers; the switch below still runs for every
            // occurrence, so the typed property ends up with the last value.
            if (string.IsNullOrEmpty(request.Headers.Get(name)))
                request.Headers.Add(name, value);
            // Names are matched case-insensitively; headers not listed here are kept only in
            // Headers.
            switch (name.ToLowerInvariant())
            {
                case "accept":
                    ParseAccept(value, request);
                    return;
                case "connection":
                    ParseConnection(value, request);
                    return;
                case "content-length":
                    ParseContentLength(value, request);
                    return;
                case "content-type":
                    ParseContentType(value, request);
                    return;
                case "cookie":
                    ParseCookie(value, request);
                    return;
                case "host":
                    ParseHost(value, request);
                    return;
                case "referer":
                    ParseReferer(value, request);
                    return;
                case "user-agent":
                    ParseUserAgent(value, request);
                    return;
            }
        }

        #region Header-Specific Parsing Methods

        private static void ParseAccept(string header, HttpRequest request)
        {
            request.AcceptTypes = header.Split(',');
        }

        private static void ParseConnection(string header, HttpRequest request)
        {
            // Only the exact values keep-alive and close, in any letter case, change KeepAlive;
            // anything else, such as a list of tokens, leaves it as it was.
            var str = header.ToLowerInvariant();
            switch (str)
            {
                case "keep-alive":
                    request.KeepAlive = true;
                    return;
                case "close":
                    request.KeepAlive = false;
                    return;
            }
        }

        private static void ParseContentLength(string header, HttpRequest request)
        {
            try
            {
                // long.Parse accepts a leading sign, so a negative length passes here; Build then
                // skips the body because it reads only positive lengths.
                request.ContentLength64 = long.Parse(header);
            }
            catch (Exception ex)
            {
                throw new HttpParseException(HttpStatusCode.BadRequest, "The header line Content-Length was unable to parse.", ex);
            }
        }

        private static void ParseContentType(string header, HttpRequest request)
        {
            request.ContentType = header;
            // ContentType always holds the raw header value; a charset is looked for only when a
            // parameter is present.
            if (!header.Contains(";"))
                return;
            var match = MediaTypeRegex.Match(header);
            // Values the pattern rejects, such as two parameters separated by "; ", leave
            // ContentEncoding unchanged.
            if (!match.Success || match.Groups.Count != 6)
                return;
            var str = match.Groups[1].Value;
            var s = match.Groups[5].Value;
            // Only a text type sets ContentEncoding, using the parameter value as an encoding
            // name; Encoding.GetEncoding throws ArgumentException for a name it does not know.
            if (str.ToLowerInvariant() == "text")
                request.ContentEncoding = Encoding.GetEncoding(s);
        }

        private static void ParseCookie(string header, HttpRequest request)
        {
            request.CookieString = header;
        }

        private static void ParseHost(string header, HttpRequest request)
        {
            var uriString = new StringBuilder(Uri.UriSchemeHttp).Append(Uri.SchemeDelimiter).Append(header).Append(request.RawUrl).ToString();
            try
            {
                request.Url = new Uri(uriString);
            }
            catch (Exception ex)
            {
                throw new HttpParseException(HttpStatusCode.BadRequest, "The header line Host was invalid.", ex);
            }
        }

        private static void ParseReferer(string header, HttpRequest request)
        {
            try
            {
                // The Uri(string) constructor needs an absolute URI, so a relative Referer is
                // answered with 400.
                request.UrlReferrer = new Uri(header);
            }
            catch (Exception ex)
            {
                throw new HttpParseException(HttpStatusCode.BadRequest, "The header line Referrer was invalid.", ex);
            }
        }

        private static void ParseUserAgent(string header, HttpRequest request)
        {
            request.UserAgent = header;
        }

        #endregion

        private static void ReadContent(Stream stream, HttpRequest request)
        {
            try
            {
                // Convert.ToInt32 throws OverflowException above int.MaxValue, which the catch
                // below turns into a 400, so the body must fit in one byte array.
                var capacity = Convert.ToInt32(request.ContentLength64);
                var memoryStream = new MemoryStream(capacity);
                var binaryReader = new BinaryReader(stream);
                var buffer = new byte[capacity];
                var total = 0;
                int count;
                // Read may return fewer bytes than asked, so the loop keeps filling the rest of
                // the buffer until the full length arrives or the stream reports no more data.
                while (total < capacity && (count = binaryReader.Read(buffer, total, capacity - total)) > 0)
                    total += count;
                // A body shorter than Content-Length leaves InputStream unassigned.
                if (total == capacity)
                {
                    memoryStream.Write(buffer, 0, capacity);
                    request.InputStream = memoryStream;
                }
            }
            catch (Exception ex)
            {
                throw new HttpParseException(HttpStatusCode.BadRequest, "Unable to read the body", ex);
            }
        }
    }
}
