/*
 * Helpers for an HTTP server that sends files. They read a Range header into an HttpRange, fit it
 * to the file's length and write its Content-Range value. They also give status reason phrases,
 * MIME types by extension or image format, and a range on an outgoing request. A parsed range
 * should pass through GetResponseRangeBy before its Length or Content-Range string is used,
 * because open and suffix ranges hold bounds that are not yet real.
 */
using System;
using System.Drawing.Imaging;
using System.Net;
using System.Text.RegularExpressions;

namespace MigrationTool.Transfer.HttpServer
{
    /// <summary>
    /// A byte range "bytes=Begin-End" (End included).
    /// </summary>
    public class HttpRange
    {
        /// <summary>
        /// Only one range matches. A comma-separated list fails, and "bytes=-", with both numbers
        /// empty, is refused by TryParse.
        /// </summary>
        private static readonly Regex RangeRegex = new Regex(@"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)\s*$", RegexOptions.IgnoreCase);

        public long Begin { get; set; }

        public long End { get; set; }

        public long Length
        {
            // End is included, so bytes=0-99 has a Length of 100.
            get { return End - Begin + 1; }
        }

        public static bool IsEmpty(HttpRange range)
        {
            // A resolved range is empty when Begin lies past the file's last byte. For a 100-byte
            // file, bytes=150- resolves to 150-99, whose Length is -50.
            return range == null || range.Length <= 0;
        }

        /// <summary>
        /// Reads "bytes=a-b", "bytes=a-" (to the end, End = -1 until GetResponseRangeBy) or
        /// "bytes=-n" (the last n bytes, Begin = -n).
        /// </summary>
        public static bool TryParse(string value, out HttpRange range)
        {
            range = null;
            Match match = RangeRegex.Match(value ?? string.Empty);
            if (!match.Success || (match.Groups[1].Value.Length == 0 && match.Groups[2].Value.Length == 0))
            {
                return false;
            }
            if (match.Groups[1].Value.Length == 0)
            {
                // "bytes=-300" gives Begin -300. End is left high so that the Math.Min in
                // GetResponseRangeBy picks the file's last byte.
                range = new HttpRange { Begin = -long.Parse(match.Groups[2].Value), End = long.MaxValue - 1 };
            }
            else
            {
                long begin = long.Parse(match.Groups[1].Value);
                // An open end is long.MaxValue - 1 rather than long.MaxValue, so End - Begin + 1
                // cannot overflow even when Begin is 0.
                long end = match.Groups[2].Value.Length == 0 ? long.MaxValue - 1 : long.Parse(match.Groups[2].Value);
                // A reversed range such as bytes=9-5 is refused.
                if (end < begin)
                {
                    return false;
                }
                range = new HttpRange { Begin = begin, End = end };
            }
            return true;
        }

        /// <summary>
        /// The range to send of a file of length bytes: open or too long ends stop at the file's
        /// last byte, a suffix range counts from the end.
        /// </summary>
        public static HttpRange GetResponseRangeBy(HttpRange request, long length)
        {
            // For a 1000-byte file, bytes=-300 starts at 700. bytes=-5000 starts at 0 instead of a
            // negative offset.
            long begin = request.Begin < 0 ? Math.Max(0, length + request.Begin) : request.Begin;
            // For that file, bytes=200- and bytes=200-5000 both end at 999.
            long end = Math.Min(request.End, length - 1);
            return new HttpRange { Begin = begin, End = end };
        }

        public string GetContentRangeString(long length)
        {
            // Gives, for example, "bytes 700-999/1000", with the whole file length after the
            // slash.
            return string.Format("bytes {0}-{1}/{2}", Begin, End, length);
        }

        public override string ToString()
        {
            return string.Format("bytes={0}-{1}", Begin, End);
        }
    }

    public static class HttpReasonPhrase
    {
        public static string GetStatusDescription(int statusCode)
        {
            return GetStatusDescription((HttpStatusCode)statusCode);
        }

        /// <summary>
        /// The reason phrase of a status line: the status name split into words.
        /// </summary>
        public static string GetStatusDescription(HttpStatusCode statusCode)
        {
            // NotFound becomes "Not Found". "OK" has no lower-to-upper boundary and stays as it
            // is.
            string name = statusCode.ToString();
            int number;
            // A code with no enum member prints as its number, such as "599", and so gets an empty
            // phrase.
            if (int.TryParse(name, out number))
            {
                return string.Empty;
            }
            return Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        }
    }

    public static class HttpMimeType
    {
        public static string GetMimeType(string fileName)
        {
            // The extension is lowercased, so "Photo.JPG" gives image/jpeg. A null name, or one
            // with no extension or an unlisted one, gives application/octet-stream.
            switch (System.IO.Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".tif":
                case ".tiff": return "image/tiff";
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                case ".wma": return "audio/x-ms-wma";
                case ".m4a": return "audio/mp4";
                case ".mp4": return "video/mp4";
                case ".avi": return "video/x-msvideo";
                case ".wmv": return "video/x-ms-wmv";
                case ".mov": return "video/quicktime";
                case ".mkv": return "video/x-matroska";
                case ".txt": return "text/plain";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        public static string GetMimeType(ImageFormat format)
        {
            if (format.Equals(ImageFormat.Jpeg)) return "image/jpeg";
            if (format.Equals(ImageFormat.Gif)) return "image/gif";
            if (format.Equals(ImageFormat.Bmp)) return "image/bmp";
            // Any other format, TIFF included, is reported as PNG.
            return "image/png";
        }
    }

    public static class HttpWebRequestExtension
    {
        public static void AddRange(HttpWebRequest request, long begin, long end)
        {
            // The header this writes is "bytes=begin-end" with both ends included, the form
            // HttpRange.TryParse reads.
            request.AddRange(begin, end);
        }
    }
}
