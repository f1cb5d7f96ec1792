/*
 * Stand-in for the maker's update server. It serves the files of one folder (the update
 * information XML and the packages it names) at the address the updater's Updater resource
 * names on this machine, answering GET and HEAD, until it is stopped. Given a TOKEN, it is the
 * Dropbox download server's stand-in too: it refuses (403) a request whose query's "token" is not it.
 *   mono UpdateServer.exe FOLDER [PREFIX [TOKEN]]   (PREFIX defaults to http://127.0.0.1:39990/update/)
 */
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = args[0];
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:39990/update/");
            listener.Start();
            Console.WriteLine("LISTENING");
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                using (HttpListenerResponse response = context.Response)
                {
                    if (args.Length > 2 && context.Request.QueryString["token"] != args[2])
                    {
                        response.StatusCode = 403;
                        continue;
                    }
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    byte[] content = File.ReadAllBytes(path);
                    response.ContentLength64 = content.Length;
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        response.OutputStream.Write(content, 0, content.Length);
                    }
                }
            }
        }
    }
}
