extern alias client;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Serialization;
using client::DataMigration.Helper;
using PublicData = client::DataMigration.Model.PublicData;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The client's (MigrationAssistant.exe) logic that needs no WPF, which cannot run here: its
    /// session helper over the pipe and the USB backup key.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void SessionResetAbortsABackupSessionOverThePipeAndStartsAFreshOne()
        {
            string name = "dm.test." + Guid.NewGuid().ToString("N");
            var server = new CommandPipeServer(name);
            var received = new BlockingCollection<Tuple<int, object>>();
            server.OnReceiveMessage += (type, args) => received.Add(Tuple.Create(type, args));
            server.Start();
            try
            {
                PublicData.Instance.namedPipeClient = new NamedPipeByteClient(name);
                var backup = new ClientSession(new BackupSessionInfo());
                PublicData.Instance.CurrentSession = backup;

                backup.Reset();
                Tuple<int, object> message;
                Assert.True(received.TryTake(out message, 5000));
                Assert.Equal((int)TransDataType.BackupSession_UserChooseToRecover, message.Item1);
                Assert.Equal("abort", message.Item2);
                Assert.NotSame(backup, PublicData.Instance.CurrentSession);
                Assert.Null(PublicData.Instance.CurrentSession.BackupSessionInfo);

                // A session without a backup has nothing to abort.
                PublicData.Instance.CurrentSession.Reset();
                Assert.False(received.TryTake(out message, 1000));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void BackupKeyIsRebuiltFromThePasswordAndTheSaltItKeeps()
        {
            Type chooser = typeof(PublicData).Assembly.GetType("DataMigration.ViewModel.USB.USBFileChooseVM");
            object vm = FormatterServices.GetUninitializedObject(chooser);
            MethodInfo generate = chooser.GetMethod("GenerateKey", BindingFlags.Instance | BindingFlags.NonPublic);
            var args = new object[] { "Secret-123", null, null };
            Assert.True((bool)generate.Invoke(vm, args));
            string key = (string)args[1], salt = (string)args[2];
            Assert.Equal(32, Convert.FromBase64String(key).Length);

            // The restore's password dialog derives the key again from the folder's salt.
            Assert.Equal(key, WebRfc2898DeriveBytes.DeriveKey("Secret-123", Convert.FromBase64String(salt)));
            Assert.NotEqual(key, WebRfc2898DeriveBytes.DeriveKey("Secret-124", Convert.FromBase64String(salt)));

            // Each backup gets a salt of its own, so the same password gives another key.
            var second = new object[] { "Secret-123", null, null };
            generate.Invoke(vm, second);
            Assert.NotEqual(salt, second[2]);
            Assert.NotEqual(key, second[1]);
        }
    }
}
