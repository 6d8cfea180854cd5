/*
 * Runs the client's backup and restore workers against a local StandInServer, the way the managers
 * drive them once the licence check has passed. Each test signs in a fresh account, selects a
 * temporary source folder holding a 3,000,000-byte file, a small file, an empty file and a file in
 * a subfolder, and then checks what the server holds or what a restore writes. The RunBackup,
 * Restore and ServerFiles helpers share the server through CommunicationManager.Server and the
 * account through Configuration.CurrentUserConfiguration. Dispose stops the server and deletes the
 * source folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Backup;
using Common.Backup;
using Common.FileOperations;
using Common.Systems;
using Common.Util;
using Communication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The backup and restore jobs, run as the managers run them once the licence check has
    /// passed (the stand-in server grants no licence, so the managers themselves refuse).
    /// </summary>
    public class BackupFlowTests : IDisposable
    {
        /// <summary>
        /// Started per test instance, so every test talks to its own server and the test's Blocks
        /// count starts from zero.
        /// </summary>
        private readonly StandInServer _server = new StandInServer();
        private readonly string _source = Path.Combine(Path.GetTempPath(), "backup-source-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The big file's content is kept so that restores and block checks can be compared byte
        /// for byte against it.
        /// </summary>
        private readonly byte[] _big = new byte[3000000];

        public BackupFlowTests()
        {
            // A throwing constructor leaves no instance for xUnit to dispose, so the catch
            // releases the server and the folder itself and then rethrows.
            try
            {
                // A unique account name keeps one test's files and versions out of another's
                // listings.
                StandInServer.SignIn("backup-" + Guid.NewGuid().ToString("N"));
                // Nothing waits in the backup lists: the service tests leave a file queued there
                // that their licence never lets through, and a backup would send it along.
                var lists = Directory.CreateDirectory(Configuration.CurrentUserConfiguration.FileHandler.BackupFolder);
                foreach (var list in lists.GetFiles("*.list"))
                {
                    list.Delete();
                }
                Directory.CreateDirectory(Path.Combine(_source, "sub"));
                // A fixed seed gives the same content on every run, and the random bytes keep
                // blocks from repeating within the file.
                new Random(7).NextBytes(_big);
                File.WriteAllBytes(Path.Combine(_source, "big.bin"), _big);
                File.WriteAllText(Path.Combine(_source, "small.txt"), "small file");
                File.WriteAllBytes(Path.Combine(_source, "empty.dat"), new byte[0]);
                File.WriteAllText(Path.Combine(_source, "sub", "inner.txt"), "inner file in a subfolder");
            }
            catch
            {
                Dispose();
                throw;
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

        /// <summary>
        /// The configuration the backup service side uses, loaded from the local path the file
        /// handler names. Device ids and error lists are read from it.
        /// </summary>
        private static UserConfiguration ServiceUser => Configuration.GetUserConfiguration(Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);

        /// <summary>
        /// The folders are selected as the client's settings screen selects them.
        /// </summary>
        private static void Select(params string[] folders)
        {
            // Folder settings are applied in client mode. The finally block puts service mode back
            // even when applying throws.
            Configuration.IsService = false;
            try
            {
                var extensions = Configuration.CurrentUserConfiguration.Extensions;
                // Concat adds to the folders already selected rather than replacing them. The
                // remaining three lists go through unchanged or empty.
                CommunicationManager.ApplyNewBackupFolderSettings(extensions.BackupFolders.Concat(folders).ToList(), extensions.NotBackupFolders.ToList(), new List<string>(), new List<string>());
            }
            finally
            {
                Configuration.IsService = true;
            }
        }

        /// <summary>
        /// What BackupManager.StartBackup does once the licence check has passed.
        /// </summary>
        private static void RunBackup()
        {
            // The worker reports completion only through its Finished event, so the event sets a
            // handle that the test thread waits on.
            var finished = new ManualResetEvent(false);
            var worker = new BackupWorker(ServiceUser) { UseShadowCopy = false, MaxBackupThreadCount = 2 };
            worker.Finished += sender => finished.Set();
            worker.StartBackup();
            // The three-minute timeout turns a hung backup into a failed assertion instead of a
            // test run that never ends.
            Assert.True(finished.WaitOne(TimeSpan.FromMinutes(3)), "the backup did not finish");
        }

        /// <summary>
        /// What RestoreManager.ManagerProcess does once the licence check has passed; the files
        /// come back under the target folder by their whole original path.
        /// </summary>
        private string Restore(DateTime date, List<FilesStat> failedFiles = null, string target = null)
        {
            // With no target given, each restore gets its own fresh folder, so earlier restores
            // cannot satisfy later checks.
            target = target ?? Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            var worker = new RestoreWorker(CommunicationManager.Server, Configuration.CurrentUserConfiguration) { FailedFiles = failedFiles ?? new List<FilesStat>() };
            worker.Restore(new RestoreSelections
            {
                SelectedFolders = new List<BackupFolder> { new BackupFolder { Path = _source, Name = Path.GetFileName(_source), DeviceId = ServiceUser.PersonalAccountSettings.DeviceId } },
                SelectedFiles = new List<BackupFile>(),
                RestorePath = target,
                Date = date
            });
            // The paths are joined with plain concatenation because Path.Combine returns the
            // second part alone when it is rooted, and the restore keeps the whole source path
            // under the target.
            return target + _source;
        }

        /// <summary>
        /// Flattens the server's folder tree for the source into one list by popping folders from a
        /// stack and pushing their children. The order of the result is not meaningful, so callers
        /// sort it or use Single.
        /// </summary>
        private List<BackupFile> ServerFiles()
        {
            var folder = CommunicationManager.Server.GetFilesToRestore(new BackupFolder { Path = _source, DeviceId = ServiceUser.PersonalAccountSettings.DeviceId });
            var files = new List<BackupFile>();
            var folders = new Stack<BackupFolder>(new[] { folder });
            while (folders.Count > 0)
            {
                var current = folders.Pop();
                files.AddRange(current.Files);
                foreach (var child in current.Children)
                {
                    folders.Push(child);
                }
            }
            return files;
        }

        /// <summary>
        /// Drops everything below the whole second. For example, 12:00:05.7 becomes 12:00:05,
        /// matching the precision that restored write times come back with.
        /// </summary>
        private static DateTime Seconds(DateTime time) => time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));

        [Fact]
        public void ABackupSendsTheSelectedFilesAsBlocksAndVersions()
        {
            Select(_source);
            RunBackup();

            var files = ServerFiles();
            // inner.txt appears beside the top-level files because ServerFiles flattens the
            // subfolder.
            Assert.Equal(new[] { "big.bin", "empty.dat", "inner.txt", "small.txt" }, files.Select(f => f.Name).OrderBy(n => n));
            // After a single backup, each file has exactly one version.
            Assert.All(files, f => Assert.Single(f.Versions));
            // The big file goes as 256,000-byte blocks; files of 256 bytes or less live inside
            // their version records.
            Assert.Equal(12, _server.Blocks.Length);
            var blocks = new List<FileBlock>();
            // Rebuilds the same blocks from the kept bytes at the same offsets. The last one is
            // cut to the remaining length by Math.Min.
            for (int offset = 0; offset < _big.Length; offset += 256000)
            {
                blocks.Add(new FileBlock(_big, offset, Math.Min(256000, _big.Length - offset), offset));
            }
            // The test expects CheckBlocks to report none of these blocks.
            Assert.Empty(SQLiteHelper.CheckBlocks(blocks));
            Assert.True(File.Exists(Configuration.CurrentUserConfiguration.FileHandler.BackupDetectCsvBackupFileName));
        }

        [Fact]
        public void ARestoreBringsBackTheSameBytesAndTimes()
        {
            // A restore into a folder whose selection finds no files ends.
            Assert.True(System.Threading.Tasks.Task.Run(() => new FileListToRestore().TryToShortTheRestorePath()).Wait(TimeSpan.FromMinutes(1)), "the restore did not end");

            Select(_source);
            RunBackup();

            var restored = Restore(DateTime.Now);
            foreach (var file in new[] { "big.bin", "small.txt", "empty.dat", Path.Combine("sub", "inner.txt") })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(_source, file)), File.ReadAllBytes(Path.Combine(restored, file)));
                // Restored write times are expected to equal the source's time truncated to whole
                // seconds.
                Assert.Equal(Seconds(File.GetLastWriteTime(Path.Combine(_source, file))), File.GetLastWriteTime(Path.Combine(restored, file)));
            }

            // A longer temp file left by a paused restore is cut to the file's length.
            var target = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
            // The leftover temp file must sit exactly where this restore will write big.bin, that
            // is, under target plus the full source path.
            Directory.CreateDirectory(target + _source);
            // The temp file holds the original bytes plus 1,000 zero bytes (3,001,000 in all), so
            // an untrimmed result would fail the equality check.
            File.WriteAllBytes(Path.Combine(target + _source, "big.bin.nxtemp"), _big.Concat(new byte[1000]).ToArray());
            Assert.Equal(_big, File.ReadAllBytes(Path.Combine(Restore(DateTime.Now, target: target), "big.bin")));

            // A single file restored with no restore path goes back to its own place.
            File.Delete(Path.Combine(_source, "small.txt"));
            // No RestorePath is set here, so the file's own original location is the only place it
            // can come back to.
            new RestoreWorker(CommunicationManager.Server, Configuration.CurrentUserConfiguration) { FailedFiles = new List<FilesStat>() }.Restore(new RestoreSelections
            {
                SelectedFolders = new List<BackupFolder>(),
                SelectedFiles = ServerFiles().Where(f => f.Name == "small.txt").ToList(),
                Date = DateTime.Now
            });
            Assert.Equal("small file", File.ReadAllText(Path.Combine(_source, "small.txt")));
        }

        [Fact]
        public void ASecondBackupSendsOnlyNewBlocksAndARestoreChoosesTheVersionForADate()
        {
            Select(_source);
            RunBackup();
            // Taken before the pause, so this time lies after the first version and before the
            // changed one.
            var beforeChange = DateTime.Now;
            // The two-second pause keeps the changed file's write time apart from the first
            // version's, even at whole-second precision.
            Thread.Sleep(2000);
            var changed = (byte[])_big.Clone();
            // Zeroing the first 1,000 bytes alters only the first 256,000-byte block, so the
            // server gains exactly one block: 12 becomes 13.
            Array.Clear(changed, 0, 1000);
            File.WriteAllBytes(Path.Combine(_source, "big.bin"), changed);
            // As the client's folder watcher reports a change.
            new DetectedFiles(ServiceUser).AddFolder(_source);
            RunBackup();
            Assert.Equal(13, _server.Blocks.Length);
            // The changed file keeps its old version beside the new one.
            Assert.Equal(2, ServerFiles().Single(f => f.Name == "big.bin").Versions.Count);

            File.Delete(Path.Combine(_source, "small.txt"));
            new DetectedFiles(ServiceUser).AddFolder(_source);
            RunBackup();
            var files = ServerFiles();
            // A deleted file stays listed on the server with its delete mark. A file that was not
            // deleted stays unmarked.
            Assert.True(files.Single(f => f.Name == "small.txt").ToDelete);
            Assert.False(files.Single(f => f.Name == "empty.dat").ToDelete);

            // A restore dated before the change returns the first version of big.bin, and also
            // small.txt, which was deleted only later.
            var older = Restore(beforeChange);
            Assert.Equal(_big, File.ReadAllBytes(Path.Combine(older, "big.bin")));
            Assert.Equal("small file", File.ReadAllText(Path.Combine(older, "small.txt")));
            var newest = Restore(DateTime.Now);
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(newest, "big.bin")));

            // A folder queued for backup that is gone locally while the server still holds it is
            // marked deleted there.
            Directory.Delete(Path.Combine(_source, "sub"), true);
            // Only the vanished subfolder is queued. inner.txt is expected to be marked as deleted
            // rather than dropped from the listing.
            new DetectedFiles(ServiceUser).AddFolder(Path.Combine(_source, "sub"));
            RunBackup();
            Assert.True(ServerFiles().Single(f => f.Name == "inner.txt").ToDelete);

            // A file that changes again while it is on backup is queued for the next session.
            var changes = new ChangesToBackup();
            var path = Path.Combine(_source, "big.bin");
            // Each StartSession begins a new session. The second one starts while the first entry
            // is still out for backup.
            changes.StartSession();
            changes.AddFileToBackup(new ChangedFile { Path = path, Length = 1 });
            var onBackup = changes.GetNext();
            changes.StartSession();
            changes.AddFileToBackup(new ChangedFile { Path = path, Length = 2 });
            // Removing the entry that was on backup must leave the newer entry for the same path,
            // whose length is 2, in the queue.
            changes.Remove(onBackup);
            Assert.Equal(2, changes.GetNext()?.Length);
        }

        [Fact]
        public void MistakesAreSkippedAndAFileThatFailsIsRecorded()
        {
            // This folder is never created, so the selection holds a path that does not exist.
            var missingFolder = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));
            var vanished = Path.Combine(_source, "vanished.txt");
            File.WriteAllText(vanished, "gone before the upload");
            Select(_source, missingFolder);
            // The file is reported as changed and then deleted, so the backup meets a queued path
            // that no longer exists.
            new DetectedFiles(ServiceUser).AddFile(vanished);
            File.Delete(vanished);
            var locked = Path.Combine(_source, "sub", "inner.txt");
            // FileShare.None keeps inner.txt locked for the whole backup, so the worker cannot
            // read it.
            using (File.Open(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                RunBackup();
            }

            var files = ServerFiles();
            // Neither the locked file nor the vanished file reaches the server. The other three
            // files still do.
            Assert.Equal(new[] { "big.bin", "empty.dat", "small.txt" }, files.Select(f => f.Name).OrderBy(n => n));
            // The log is opened with FileShare.ReadWrite so it can be read while the client may
            // still hold it open.
            using (var log = new StreamReader(new FileStream(ServiceUser.FileHandler.GetLogFileName(true), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.DoesNotContain("Could not find a part of the path '" + missingFolder + "'", log.ReadToEnd());
            }
            // The locked file is the one expected in the error list. Single also fails if it was
            // recorded twice.
            var error = SQLiteHelper.GetErrorList(false, ServiceUser.PersonalSettings, ServiceUser.PersonalAccountSettings).Single(e => e.Path == locked);
            Assert.Equal("Cannot access file", error.Error);
        }

        [Fact]
        public void ARestoreLeftOnDiskGoesOnOnceTheServerIsBack()
        {
            Select(_source);
            RunBackup();
            var target = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            // The list a paused restore leaves, which the client resumes with no selection.
            File.WriteAllText(Configuration.CurrentUserConfiguration.FileHandler.RestoreListFileName, string.Format("{0}|{1}|-1|{2}|{3}\\big.bin|False|\n",
                ServiceUser.PersonalAccountSettings.DeviceId, ServerFiles().Single(f => f.Name == "big.bin").Path, _big.Length, target));
            // The server is stopped before the restore starts, so the worker begins with no server
            // to reach.
            _server.Stop();
            var worker = new RestoreWorker(CommunicationManager.Server, Configuration.CurrentUserConfiguration) { FailedFiles = new List<FilesStat>() };
            // A null selection makes the worker resume from the list file. It runs on a task so
            // the test can restart the server meanwhile.
            var restore = System.Threading.Tasks.Task.Run(() => worker.Restore(null));
            Thread.Sleep(3000);
            _server.Start();
            // The ping confirms that the server is back before the test waits for the restore to
            // finish.
            Assert.True(CommunicationManager.Server.Ping());
            if (!restore.Wait(TimeSpan.FromMinutes(1)))
            {
                // On timeout, Cancel is set so the worker does not keep running after the test
                // fails.
                worker.Cancel = true;
                Assert.Fail("the restore did not go on");
            }
            Assert.Equal(_big, File.ReadAllBytes(Path.Combine(target, "big.bin")));
        }

        [Fact]
        public void ACorruptBlockIsRefusedOnRestore()
        {
            Select(_source);
            RunBackup();
            // The first block file the server stored, which the test then alters on disk.
            var block = _server.Blocks.First();
            var bytes = File.ReadAllBytes(block);
            // Inverting every bit of one byte in the middle of the block changes its content while
            // keeping its length.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(block, bytes);

            var failed = new List<FilesStat>();
            var restored = Restore(DateTime.Now, failed);
            // The file using the bad block is not written and is listed in FailedFiles, while the
            // other files are still restored.
            Assert.False(File.Exists(Path.Combine(restored, "big.bin")));
            Assert.Contains(failed, f => f.FullName.EndsWith("big.bin"));
            Assert.Equal("small file", File.ReadAllText(Path.Combine(restored, "small.txt")));
        }
    }
}
