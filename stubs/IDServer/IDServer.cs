/*
 * Stand-in for the ID sign-in service and its user key info store (the cloud pairing store the old
 * PC posts its pin code, addresses and status to, for the new PC to read). It answers, over plain
 * HTTP on this machine, the paths the account library (018) posts to, at the address its
 * "IDServiceAddress" setting names:
 *   /authen/1.2/tgt/user/get   sign-in of an account listed in the data file (else USS-0103 / USS-0101)
 *   /authen/1.2/st/get         service ticket for a ticket it gave out (else USS-0120)
 *   /ukiinter/1.0/get          the user's id and profile for a service ticket (else USS-0540)
 *   [/interserver]/authen/1.2/clientlogout   forgets the ticket (else USS-0540)
 *   /userkeyinfo/1.1/get|set, /userAppdata/1.1/set   the user's app data (HTTP 401 for an unknown ticket)
 * and, for the Dropbox agent stand-in (stubs/DropboxAPI, its "DropboxAccountAddress" setting being
 * PREFIX + "dropbox/"), the Dropbox account service's sign-in and sign-up (form email, password, app):
 *   /dropbox/signin   an account of the data file (or signed up since) with its password: a fresh
 *                     token and the account's uid as "token|uid"; else HTTP 403
 *   /dropbox/signup   a new e-mail becomes an account (in memory) and is signed in ("token|uid"); a
 *                     known one HTTP 409, none HTTP 400
 * State is kept in memory until it is stopped.
 *   mono IDServer.exe ACCOUNTS-FILE [PREFIX]   (PREFIX defaults to http://127.0.0.1:39992/)
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IDServer
{
    internal static class Program
    {
        private static readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> dropboxPasswords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> tickets = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<JObject>> appData = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private static long sourceAppId;

        private static void Main(string[] args)
        {
            foreach (string line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Split(new[] { ' ' }, 2);
                passwords[parts[0]] = parts[1];
                dropboxPasswords[parts[0]] = parts[1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:39992/");
            listener.Start();
            Console.WriteLine("LISTENING");
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (HttpListenerResponse response = context.Response)
                {
                    NameValueCollection form;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    }
                    NameValueCollection query = context.Request.QueryString;
                    int status = 200;
                    string body = Answer(context.Request.Url.AbsolutePath, query, form, ref status);
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    response.StatusCode = status;
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
        }

        private static string Error(string code)
        {
            return "<Error><Code>" + code + "</Code></Error>";
        }

        private static string Issue(string account)
        {
            string ticket = Guid.NewGuid().ToString("N");
            tickets[ticket] = account;
            return ticket;
        }

        private static string Answer(string path, NameValueCollection query, NameValueCollection form, ref int status)
        {
            string account;
            switch (path)
            {
                case "/authen/1.2/tgt/user/get":
                    string name = query["email"] ?? query["msisdn"] ?? "";
                    string password;
                    if (!passwords.TryGetValue(name, out password))
                    {
                        return Error("USS-0103");
                    }
                    if (password != form["password"])
                    {
                        return Error("USS-0101");
                    }
                    return "<LoginResponse><TicketInfo><Value>" + Issue(name) + "</Value><TTL>3600</TTL><Userid>"
                        + UserId(name) + "</Userid><Username>" + name + "</Username></TicketInfo></LoginResponse>";
                case "/authen/1.2/st/get":
                    if (!tickets.TryGetValue(query["lpsutgt"] ?? "", out account))
                    {
                        return Error("USS-0120");
                    }
                    return "<TicketInfos><TicketInfo><Value>" + Issue(account) + "</Value><TTL>3600</TTL></TicketInfo></TicketInfos>";
                case "/ukiinter/1.0/get":
                    if (!tickets.TryGetValue(form["lpsust"] ?? "", out account))
                    {
                        return Error("USS-0540");
                    }
                    return "<userkeyinfo><uid>" + UserId(account) + "</uid><oneuser><firstname></firstname><lastname></lastname></oneuser></userkeyinfo>";
                case "/dropbox/signin":
                    string dropboxPassword;
                    if (!dropboxPasswords.TryGetValue(form["email"] ?? "", out dropboxPassword) || dropboxPassword != form["password"])
                    {
                        status = 403;
                        return "Wrong e-mail or password.";
                    }
                    return Guid.NewGuid().ToString("N") + "|" + UserId(form["email"]);
                case "/dropbox/signup":
                    if (string.IsNullOrEmpty(form["email"]))
                    {
                        status = 400;
                        return "No e-mail.";
                    }
                    if (dropboxPasswords.ContainsKey(form["email"]))
                    {
                        status = 409;
                        return "This e-mail already has an account.";
                    }
                    dropboxPasswords[form["email"]] = form["password"] ?? "";
                    return Guid.NewGuid().ToString("N") + "|" + UserId(form["email"]);
                case "/authen/1.2/clientlogout":
                case "/interserver/authen/1.2/clientlogout":
                    return tickets.Remove(form["lpsust"] ?? form["lpsutgt"] ?? "") ? "" : Error("USS-0540");
            }
            if (!tickets.TryGetValue(form["lpsust"] ?? "", out account))
            {
                status = 401;
                return "{\"code\":540,\"message\":\"invalid st\"}";
            }
            List<JObject> list;
            if (!appData.TryGetValue(account, out list))
            {
                appData[account] = list = new List<JObject>();
            }
            switch (path)
            {
                case "/userkeyinfo/1.1/get":
                    return new JObject { ["lidId"] = UserId(account), ["lidEmail"] = account, ["appDataList"] = new JArray(list), ["code"] = 0 }.ToString(Formatting.None);
                case "/userkeyinfo/1.1/set":
                    return "{\"code\":0}";
                case "/userAppdata/1.1/set":
                    foreach (JObject item in JArray.Parse(form["info"]))
                    {
                        list.RemoveAll(o => (string)o["key"] == (string)item["key"]);
                        item["lidId"] = UserId(account);
                        item["sourceAppId"] = (++sourceAppId).ToString();
                        list.Add(item);
                    }
                    return "{\"code\":0}";
            }
            status = 404;
            return "";
        }

        private static string UserId(string account)
        {
            return ((uint)account.ToLowerInvariant().GetHashCode()).ToString();
        }
    }
}
