using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using DMigration.NamedPipeProtocol;
using MigrationPipe;

namespace DataMigration.Tests
{
    /// <summary>
    /// One run of the service as the README starts it (mono-service, in the foreground), with a
    /// home, registry, temp folder, lock file and transfer save folder (ALLUSERSPROFILE) of its
    /// own, so that its pipe (a socket in its temp folder) is its own; and the client's end of
    /// that pipe.
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly BlockingCollection<Tuple<int, object>> pushed = new BlockingCollection<Tuple<int, object>>();

        public ServiceProcess(string folder)
        {
            Folder = folder;
            Home = Path.Combine(folder, "home");
            RegistryPath = Path.Combine(folder, "registry");
            string temp = Path.Combine(folder, "tmp");
            Directory.CreateDirectory(temp);
            Client = new NamedPipeByteClient(Path.Combine(temp, "CoreFxPipe_" + GlobalConstant.PipeName));
            Client.OnReceiveMessage += (type, args) => pushed.Add(Tuple.Create(type, args));
        }

        public static readonly string StartCommand = "mono-service --debug --no-daemon -l:{0} " + Path.Combine(Bin, "dmService.exe");

        public ServiceProcess Start(string netns = null)
        {
            Process = Run(netns, string.Format(StartCommand, Path.Combine(Folder, "lock")));
            return this;
        }

        public string Folder { get; }

        public string Home { get; }

        /// <summary>
        /// Mono's registry folder (MONO_REGISTRY_PATH) of the runs.
        /// </summary>
        public string RegistryPath { get; set; }

        public Process Process { get; private set; }

        public NamedPipeByteClient Client { get; }

        /// <summary>
        /// A process with this service's environment (in netns when given).
        /// </summary>
        public Process Run(string netns, string command)
        {
            Directory.CreateDirectory(Home);
            var start = new ProcessStartInfo(netns == null ? "sh" : "ip", (netns == null ? "-c \"exec " : "netns exec " + netns + " ") + command + (netns == null ? "\"" : ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(Folder, "tmp");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["ALLUSERSPROFILE"] = Path.Combine(Folder, "programdata");
            return Process.Start(start);
        }

        /// <summary>
        /// Sends until the service pushes replyType (it may still be starting); its argument.
        /// </summary>
        public string Ask(TransDataType type, string args, TransDataType replyType)
        {
            for (int attempt = 0; attempt < 60; attempt++)
            {
                Client.SendMessage(type, args);
                Tuple<int, object> reply;
                while (pushed.TryTake(out reply, 1000))
                {
                    if (reply.Item1 == (int)replyType)
                    {
                        return reply.Item2?.ToString();
                    }
                }
            }
            throw new TimeoutException(type + " got no " + replyType);
        }

        /// <summary>
        /// The argument of the next push of replyType within the timeout; passed tells of the
        /// pushes before it.
        /// </summary>
        public string WaitFor(TransDataType replyType, int seconds = 60, Action<int> passed = null)
        {
            Tuple<int, object> reply;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (pushed.TryTake(out reply, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (reply.Item1 == (int)replyType)
                {
                    return reply.Item2?.ToString();
                }
                passed?.Invoke(reply.Item1);
            }
            throw new TimeoutException("no " + replyType);
        }

        /// <summary>
        /// As the client does on the old PC: the key, the PIN it shows, then its discovery page.
        /// </summary>
        public ServiceProcess OfferPin(string pin)
        {
            Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            Client.SendMessage(TransDataType.Data_Auth, "shared-key");
            Client.SendMessage(TransDataType.Data_Discovery_PinCode, pin);
            Client.SendMessage(TransDataType.Data_PageStateChanged, "OldPCDiscoveryPage_Show");
            return this;
        }

        /// <summary>
        /// As the client does on the new PC: the PIN and the key (as the old PC's), then the search
        /// (no argument); waits until connected.
        /// </summary>
        public void ConnectWithPin(string pin)
        {
            Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCDiscoveryPage_Show");
            Client.SendMessage(TransDataType.Data_Discovery_PinCode, pin);
            Client.SendMessage(TransDataType.Data_Auth, "shared-key");
            Client.SendMessage(TransDataType.Data_StartSearch);
            while (!WaitFor((TransDataType)(NDCommand.CMD_NameSpace_ConnectStatus + 1)).StartsWith("Connected, "))
            {
            }
        }

        public static void Ip(string arguments)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                ip.WaitForExit();
            }
        }

        /// <summary>
        /// The namespaces prefix+"old"+id and prefix+"new"+id joined as two PCs on one LAN,
        /// net.1 (old) and net.2 (new).
        /// </summary>
        public static void Link(string prefix, string id, string net)
        {
            string oldNs = prefix + "old" + id, newNs = prefix + "new" + id, oldIf = prefix + "o" + id, newIf = prefix + "n" + id;
            Ip("link add " + oldIf + " type veth peer name " + newIf);
            Ip("link set " + oldIf + " netns " + oldNs);
            Ip("link set " + newIf + " netns " + newNs);
            Ip("-n " + oldNs + " addr add " + net + ".1/24 dev " + oldIf);
            Ip("-n " + newNs + " addr add " + net + ".2/24 dev " + newIf);
            Ip("-n " + oldNs + " link set " + oldIf + " up");
            Ip("-n " + newNs + " link set " + newIf + " up");
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit();
            }
        }
    }
}
