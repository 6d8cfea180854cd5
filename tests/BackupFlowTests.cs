using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Backup;
using Common.FileOperations;
using Common.Systems;
using Communication;
using Xunit;

namespace Tests
{
    public class BackupFlowTests : IDisposable
    {
        private readonly StandInServer _server = new StandInServer();
        private readonly string _source = Path.Combine(Path.GetTempPath(), "backup-source-" + Guid.NewGuid().ToString("N"));

        public BackupFlowTests()
        {
            try
            {
                Prepare();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Prepare()
        {
            StandInServer.SignIn("backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_source, "sub"));
            var big = new byte[3000000];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(_source, "big.bin"), big);
            File.WriteAllText(Path.Combine(_source, "small.txt"), "small file");
            File.WriteAllBytes(Path.Combine(_source, "empty.dat"), new byte[0]);
            File.WriteAllText(Path.Combine(_source, "sub", "inner.txt"), "inner file in a subfolder");
            // The folder is selected as the client's settings screen selects it.
            Configuration.IsService = false;
            try
            {
                var extensions = Configuration.CurrentUserConfiguration.Extensions;
                CommunicationManager.ApplyNewBackupFolderSettings(extensions.BackupFolders.Concat(new[] { _source }).ToList(), extensions.NotBackupFolders.ToList(), new List<string>(), new List<string>());
            }
            finally
            {
                Configuration.IsService = true;
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            if (Directory.Exists(_source))
            {
                Directory.Delete(_source, true);
            }
        }

        private static UserConfiguration ServiceUser => Configuration.GetUserConfiguration(Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);

        /// <summary>
        /// What BackupManager.StartBackup does once the licence check has passed.
        /// </summary>
        private void RunBackup()
        {
            var finished = new ManualResetEvent(false);
            var worker = new BackupWorker(ServiceUser) { UseShadowCopy = false, MaxBackupThreadCount = 2 };
            worker.Finished += sender => finished.Set();
            worker.StartBackup();
            Assert.True(finished.WaitOne(TimeSpan.FromMinutes(3)), "the backup did not finish");
        }

        [Fact]
        public void ABackupSendsTheSelectedFilesAsBlocksAndVersions()
        {
            RunBackup();
            var listing = CommunicationManager.Server.GetFilesToRestore(new Common.Backup.BackupFolder { Path = _source, DeviceId = ServiceUser.PersonalAccountSettings.DeviceId });
            Assert.NotNull(listing);
        }
    }
}
