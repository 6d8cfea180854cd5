using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Common;
using Common.Systems;
using Common.Util;
using Communication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in backup server (bin/BackupServer.exe) on a free port with an empty store
    /// and points the client at it; the block cache is wiped with the store.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private Process _process;
        private readonly int _port;
        private readonly string _store = Path.Combine(Path.GetTempPath(), "backupserver-" + Guid.NewGuid().ToString("N"));

        public StandInServer()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Start();

            Configuration.System.ContactServer = "127.0.0.1:" + _port;
            Configuration.System.GeneralTransferProtocol = (int)TransferProtocol.Http;
            Configuration.System.InternetPingAddresses = "127.0.0.1";
            // Saved, as the workers load the system settings file again when they start.
            Configuration.System.Save();
            SQLiteHelper.ClearCashe();
            Assert.True(CommunicationManager.Server.Ping());
        }

        /// <summary>
        /// Signs a new user in and registers this computer as a device, as the setup wizard does.
        /// </summary>
        public static void SignIn(string user)
        {
            Assert.Equal(StatusRegisterUser.OK, CommunicationManager.RegisterUser(user, "secret".ToSecureString()));
            Assert.True(CommunicationManager.RegisterDevice(new DeviceInfo { Name = "PC" }));
        }

        /// <summary>
        /// The blocks the server holds, as files of its store.
        /// </summary>
        public string[] Blocks => Directory.GetFiles(Path.Combine(_store, "blocks"), "*", SearchOption.AllDirectories);

        /// <summary>
        /// The folder whose &lt;version&gt;.zip files the server offers as updates.
        /// </summary>
        public string Updates => Directory.CreateDirectory(Path.Combine(_store, "update")).FullName;

        /// <summary>
        /// Starts the server on its port and store, also again after Stop.
        /// </summary>
        public void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin", "BackupServer.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + _port + " \"" + _store + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("listening", _process.StandardOutput.ReadLine());
        }

        public void Stop()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(_store, true);
        }
    }
}
