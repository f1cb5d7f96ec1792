/*
 * Posts form-encoded parameters over HTTP and records how the latest post ended, so the Is*
 * queries can read it afterwards. PostSynchronously clears the four state fields, may redirect the
 * host, writes the body, and hands any response to Read, which stores the status code and whether
 * the body was empty. A failure with no response sets internetError, and any other exception sets
 * exception; both paths return null. The fields hold only the most recent call's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using DataMigration.Utilities.Helper;

namespace EvvoVik.WebRequest
{
    /// <summary>
    /// HTTP POST of form parameters to the ID and UKI services; the outcome of the last request is
    /// kept for the Is* queries. When the "IDServiceAddress" setting (RegisterHelper) names an
    /// address, requests go there with the URL's path and query (the loopback stand-in).
    /// </summary>
    public class WebRequestAgent : IWebRequestAgent
    {
        private bool internetError;
        private bool connectionFailed;
        private bool exception;
        private HttpStatusCode statusCode;

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public string PostSynchronously(string url, Dictionary<string, string> postParameters)
        {
            // Reset so that flags from an earlier call never leak into this one's Is* answers.
            internetError = connectionFailed = exception = false;
            statusCode = 0;
            string address = RegisterHelper.Instance.ReadKey("IDServiceAddress", "");
            if (!string.IsNullOrEmpty(address))
            {
                url = address.TrimEnd('/') + new Uri(url).PathAndQuery;
            }
            try
            {
                var request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Each key and value is percent-escaped and the pairs are joined with '&', so
                // {a:"b c"} becomes "a=b%20c". A null map sends an empty body, and a null value
                // sends "a=".
                byte[] body = Encoding.UTF8.GetBytes(string.Join("&", (postParameters ?? new Dictionary<string, string>())
                    .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // HttpWebRequest throws for non-success statuses but still carries the response,
                // so its body and status are read here like a normal reply.
                using (response)
                {
                    return Read(response);
                }
            }
            catch (WebException)
            {
                // There is no response at all, such as when name resolution or the connection
                // fails.
                internetError = true;
            }
            catch (Exception)
            {
                exception = true;
            }
            return null;
        }

        private string Read(HttpWebResponse response)
        {
            statusCode = response.StatusCode;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                // An empty body counts as a failed connection even when the status was OK.
                connectionFailed = string.IsNullOrEmpty(text);
                return text;
            }
        }

        public bool IsInternetError()
        {
            return internetError;
        }

        public bool IsHttpStatusError()
        {
            // Zero means no response arrived, so that case is not reported as a status error.
            return statusCode != 0 && statusCode != HttpStatusCode.OK;
        }

        public bool IsHttpConnectionFailed()
        {
            return connectionFailed;
        }

        public bool IsException()
        {
            return exception;
        }

        public bool IsOk()
        {
            return statusCode == HttpStatusCode.OK;
        }

        public HttpStatusCode GetStatusCode()
        {
            return statusCode;
        }
    }
}

