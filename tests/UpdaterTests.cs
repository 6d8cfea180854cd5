/*
 * Runs the updater executable as a separate mono process in two of its modes and checks its side
 * effects plus the lines it appends to the shared updater log. Each test builds a fresh temporary
 * folder and records the log length before the run. It then reads only the text written after that
 * offset, so output from earlier runs cannot satisfy the assertions.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The updater log and the block cache database both live under this folder, so every test
        /// run shares them.
        /// </summary>
        static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NXShield");
        static readonly string UpdaterLog = Path.Combine(DataRoot, "Logs", "Updater.log");

        static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(UpdaterLog));
            return folder;
        }

        static int Run(string exe, string arguments, bool withDisplay)
        {
            // With a display, the run goes through xvfb-run, whose -a option picks a free server
            // number, giving the process an X display without a screen.
            var info = withDisplay
                ? new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\" " + arguments)
                : new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            // MONO_IOMAP=all makes mono tolerate case and path-separator differences in file
            // names.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // A hang fails the test after 120000 ms (two minutes) instead of blocking the
                // suite.
                Assert.True(process.WaitForExit(120000), "the updater did not exit");
                return process.ExitCode;
            }
        }

        static string LogSince(long start)
        {
            // FileShare.ReadWrite lets the log be read even while another process still has it
            // open for writing.
            using (var stream = new FileStream(UpdaterLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // If the log was 500 bytes long before the run, only the text from byte 500 on is
                // returned.
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Returns zero when no log exists yet, so the whole file then counts as written by this
        /// run.
        /// </summary>
        static long LogLength() => File.Exists(UpdaterLog) ? new FileInfo(UpdaterLog).Length : 0;

        [Fact]
        public void ClientModeWaitsForTheLockFileThenStartsTheClientFromItsFolder()
        {
            var folder = NewFolder();
            var app = Path.Combine(folder, "app");
            Directory.CreateDirectory(app);
            // Copies the test output folder so the updater and its dependencies run from the app
            // folder.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            var marker = Path.Combine(folder, "client-started");
            var client = Path.Combine(app, "GarsalixBackupLaptop.exe");
            // Replaces the client exe with a shell script that writes the marker, so the test can
            // tell that it was started.
            File.WriteAllText(client, "#!/bin/sh\necho started > '" + marker + "'\n");
            Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();
            var lockFile = Path.Combine(folder, "update.lock");
            File.WriteAllText(lockFile, "lock");
            var start = LogLength();

            // Deletes the lock three seconds into the run, while the updater is expected to be
            // waiting on it.
            var remover = System.Threading.Tasks.Task.Run(() => { System.Threading.Thread.Sleep(3000); File.Delete(lockFile); });
            Assert.Equal(0, Run(Path.Combine(app, "NXUpdater.exe"), "client \"" + lockFile + "\"", true));
            remover.Wait();

            Assert.True(File.Exists(marker), "the client exe was not started");
            var log = LogSince(start);
            Assert.Contains("Client part. Wait", log);
            Assert.Contains("Update finished start app", log);
        }

        [Fact]
        public void UpdateProgramModeRemovesTheLockFileAndClearsTheBlockCache()
        {
            var folder = NewFolder();
            var source = Path.Combine(folder, "source");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "Release notes.txt"), "new");
            var lockFile = Path.Combine(folder, "update.lock");
            File.WriteAllText(lockFile, "lock");
            var database = Path.Combine(DataRoot, "db", "backupcache.db3");
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            using (var connection = new SQLiteConnection("Data Source = " + database))
            {
                connection.Open();
                // Seeds one row so that clearing the cache can be observed afterwards.
                new SQLiteCommand("create table if not exists cashe (id char(64) primary key, size int, date int); insert or replace into cashe values ('AB', 1, 2);", connection).ExecuteNonQuery();
            }
            var start = LogLength();

            Assert.Equal(0, Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NXUpdater.exe"), "UpdateProgram \"" + source + "\" \"" + lockFile + "\"", false));

            Assert.False(File.Exists(lockFile));
            using (var connection = new SQLiteConnection("Data Source = " + database))
            {
                connection.Open();
                // Zero rows show that the update mode emptied the cache table.
                Assert.Equal(0L, (long)new SQLiteCommand("select count(*) from cashe", connection).ExecuteScalar());
            }
            var log = LogSince(start);
            Assert.Contains("Start to update (v2) from  " + source, log);
            Assert.Contains("Stop service", log);
        }
    }
}
