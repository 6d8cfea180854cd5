/*
 * Runs the backup service as a separate mono-service process and tests it end to end, with this
 * test process acting as its client and a local BackupServer as the server. ServiceClient is the
 * class fixture: it starts StandInServer, signs in, and turns Configuration.IsService off, and it
 * restores the system settings file when the class is done. Each test creates a ServiceProcess,
 * which copies bin into a temp folder, writes the settings file the service reads, launches the
 * service and waits until the client has joined it. Tests then drive CommunicationManager or a
 * second WCF channel with a Recorder and check the service's log or callbacks. Disposing a
 * ServiceProcess closes the client's connections, stops the service and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Common;
using Common.FileOperations;
using Common.Systems;
using Communication;
using Communication.WCF;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This process as the client, signed in at the stand-in server.
    /// </summary>
    public sealed class ServiceClient : IDisposable
    {
        private readonly StandInServer _server;
        public readonly string Address;
        /// <summary>
        /// A field initializer runs before the constructor body, so this captures the settings file
        /// before StandInServer saves its own. Null means there was no file, and Dispose then
        /// deletes the file instead of rewriting it.
        /// </summary>
        private readonly string _savedSettings = File.Exists(FileHandler.SystemSettingsFileName) ? File.ReadAllText(FileHandler.SystemSettingsFileName) : null;

        public ServiceClient()
        {
            // This process's log stays the service log that it began with and other tests read.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Common.Logger.LogWriter).TypeHandle);
            // Set before StandInServer is constructed, because that constructor saves settings and
            // pings through CommunicationManager; Dispose sets it back to true.
            Configuration.IsService = false;
            _server = new StandInServer();
            Address = Configuration.System.ContactServer;
            StandInServer.SignIn("service");
        }

        public void Dispose()
        {
            // Undone in the reverse order of the constructor: the flag first, then the server,
            // then the settings file.
            Configuration.IsService = true;
            _server.Dispose();
            if (_savedSettings == null)
                File.Delete(FileHandler.SystemSettingsFileName);
            else
                File.WriteAllText(FileHandler.SystemSettingsFileName, _savedSettings);
        }
    }

    /// <summary>
    /// bin/NXBackupService.exe run from a copy of bin/ as mono-service runs it, its system settings
    /// file pointing at a server as a user's would, and CommunicationManager started as the client
    /// starts it. Ready once the client has joined the service. Stopping the client's connections
    /// must not hang on the channel's Close.
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each instance its own folder, and so its own lock file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        private readonly string _lock;
        /// <summary>
        /// The byte length of the client's log before launch. Log skips this much, so WaitForLog
        /// cannot match entries written by earlier tests.
        /// </summary>
        private readonly long _logStart;
        private readonly DateTime _started = DateTime.Now;

        /// <summary>
        /// prepare may change the copied folder before launch. Pass clientRunning as true when
        /// CommunicationManager is already started; only the join is then awaited.
        /// </summary>
        public ServiceProcess(string contactServer, Action<string> prepare = null, bool clientRunning = false)
        {
            Directory.CreateDirectory(Folder);
            // The client's folder for its backup lists, as a client that has run before has it.
            Directory.CreateDirectory(Configuration.CurrentUserConfiguration.FileHandler.BackupFolder);
            // Copies the bin folder two levels above the test assembly; the fresh folder means
            // File.Copy never meets an existing file.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            prepare?.Invoke(Folder);
            // Overwrites the shared settings file that the service reads. ServiceClient.Dispose
            // later restores what was there before the tests.
            File.WriteAllText(FileHandler.SystemSettingsFileName, "<SystemSettings><Connecting><ContactServer>" + contactServer +
                "</ContactServer><GeneralTransferProtocol>1</GeneralTransferProtocol><InternetPingAddresses>127.0.0.1</InternetPingAddresses></Connecting></SystemSettings>");
            _lock = Path.Combine(Folder, "service.lock");
            // Measured before the service starts, so everything the service writes lies past this
            // offset.
            _logStart = LogLength();

            var joined = new ManualResetEventSlim();
            // Subscribed before launch so that an early join is not missed; the finally block
            // removes the handler whatever the outcome.
            CommonEvents.ServerConnectionChangedEventHandler onJoin = () => joined.Set();
            CommonEvents.ServerConnectionChanged += onJoin;
            // -l names the lock file, which receives the service's process id, and -d sets its
            // working directory. The launcher exits once the service runs in the background, so
            // exit code 0 means it started.
            var start = new ProcessStartInfo("mono-service", "-l:" + _lock + " -d:" + Folder + " " + Path.Combine(Folder, "NXBackupService.exe")) { UseShellExecute = false };
            // Makes Mono match paths without regard to case and map backslashes, for Windows-style
            // paths in the service.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            try
            {
                WaitForLog("|Started");
                if (!clientRunning)
                    CommunicationManager.Start();
                // A client still joined to a service that has gone waits out its call's timeout
                // (a minute) before it opens a new channel.
                Assert.True(joined.Wait(90000), "the client did not join the service");
            }
            catch
            {
                // The caller's using block never received this object, so the service and folder
                // are torn down here before rethrowing.
                Dispose();
                throw;
            }
            finally
            {
                CommonEvents.ServerConnectionChanged -= onJoin;
            }
        }

        /// <summary>
        /// Backslashes become slashes so that a Windows-style path from the configuration works on
        /// Unix.
        /// </summary>
        private static string LogFile => Configuration.CurrentUserConfiguration.FileHandler.GetLogFileName(true).Replace('\\', '/');

        /// <summary>
        /// Zero when there is no log yet, so Log then reads every file from its start.
        /// </summary>
        private static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        /// <summary>
        /// The service's log since it started. At its size limit the log is renamed to
        /// servicelogs.nnnn.old and a new one begun, so the files renamed since then come first.
        /// </summary>
        public string Log()
        {
            var text = new StringBuilder();
            var offset = _logStart;
            // Rotated files last written since the start come first, in name order, then the
            // current log. Suppose _logStart is 5000 and one rotation happened: the first 5000
            // bytes of the rotated file are skipped, then the whole new log is read.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(LogFile), "servicelogs.*.old").Where(f => File.GetLastWriteTime(f) >= _started).OrderBy(f => f).Concat(new[] { LogFile }))
            {
                if (!File.Exists(file))
                    continue;
                // Sharing ReadWrite and Delete lets the service keep writing to the file, or
                // rotate it, while it is being read.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Math.Min keeps the seek inside a file shorter than the offset.
                    stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                    text.Append(new StreamReader(stream).ReadToEnd());
                }
                // Only the first file that exists skips the pre-start bytes.
                offset = 0;
            }
            return text.ToString();
        }

        public string WaitForLog(string text, int seconds = 20)
        {
            // Polls every 200 ms until the text appears or the time runs out.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (Log().Contains(text))
                    return Log();
            }
            // The failure message carries the whole log for diagnosis.
            throw new Xunit.Sdk.XunitException("not in the service log: " + text + "\n" + Log());
        }

        public void Stop()
        {
            // A missing lock file means the service is stopped, so Dispose's call after a test's
            // own Stop returns at once.
            if (!File.Exists(_lock))
                return;
            var pid = File.ReadAllText(_lock).Trim();
            // SIGTERM lets mono-service stop the service and remove the lock; if the lock remains
            // after 20 s, SIGKILL follows.
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            for (var end = DateTime.Now.AddSeconds(20); File.Exists(_lock) && DateTime.Now < end; Thread.Sleep(200)) { }
            if (File.Exists(_lock))
                Process.Start("kill", "-KILL " + pid).WaitForExit();
            WaitForLog("|Stopped");
        }

        public void Dispose()
        {
            // Times StopConnections alone; more than 5 s fails the test as a hung channel Close.
            var watch = Stopwatch.StartNew();
            CommunicationManager.StopConnections();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "closing the client's channel hung");
            Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A second client that records the service's callbacks.
    /// </summary>
    internal sealed class Recorder : IClientCallback
    {
        /// <summary>
        /// Locked on every access because callbacks arrive on service threads while WaitFor polls
        /// from the test thread.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        public void Message(string message, string path = null)
        {
            // A path is appended after a space, so a Close callback is recorded as "Close <path>",
            // the form the update test waits for.
            lock (Messages) Messages.Add(message + (path == null ? "" : " " + path));
        }

        public bool ClientIsReady()
        {
            // Recorded so tests can see that the service asked this client; returning true reports
            // it ready.
            Message("ClientIsReady");
            return true;
        }

        public void WaitFor(string message)
        {
            // Waits up to 30 s for an entry exactly equal to message; partial matches do not
            // count.
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            {
                lock (Messages)
                    if (Messages.Contains(message)) return;
            }
            lock (Messages)
                throw new Xunit.Sdk.XunitException("no callback " + message + ", only: " + string.Join("; ", Messages));
        }
    }

    /// <summary>
    /// xUnit creates a single ServiceClient before the first test of this class and disposes it
    /// after the last.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceClient>
    {
        private readonly ServiceClient _client;

        public ServiceTests(ServiceClient client)
        {
            _client = client;
        }

        static UserConfiguration User => Configuration.CurrentUserConfiguration;

        /// <summary>
        /// A second client of the service. Under Mono opening a channel leaves an ambient
        /// transaction on the calling thread, which SQLite connections opened there later join.
        /// </summary>
        static WCFClient OpenChannel(IClientCallback callback)
        {
            var channel = new WCFClient(new InstanceContext(callback));
            channel.Open();
            // Clears the ambient transaction that the Open call leaves on this thread.
            System.Transactions.Transaction.Current = null;
            return channel;
        }

        [Fact]
        public void CheckSituationBringsTheServicesProgressToTheClient()
        {
            using (new ServiceProcess(_client.Address))
            {
                User.ProgressSituation.Pause();
                // Waits up to 10 s for the status the service reports to reach Idle.
                for (var end = DateTime.Now.AddSeconds(10); User.ProgressSituation.Status != ProgressSituation.ServiceStatus.Idle && DateTime.Now < end; Thread.Sleep(200)) { }
                Assert.Equal(ProgressSituation.ServiceStatus.Idle, User.ProgressSituation.Status);
            }
        }

        [Fact]
        public void TheClientJoinsARestartedServiceAgain()
        {
            using (var first = new ServiceProcess(_client.Address))
            {
                // Stops the service while the client is still joined, so the second service only
                // counts as ready once the client rejoins it.
                first.Stop();
                // The second service is ready once the running client has joined it.
                using (new ServiceProcess(_client.Address, clientRunning: true)) { }
            }
        }

        [Fact]
        public void StartBackupReachesBackupManagerWhichRefusesItForTheLicence()
        {
            using (var service = new ServiceProcess(_client.Address))
            {
                // Gives the backup a detected file, the test assembly itself.
                new DetectedFiles().AddFile(typeof(ServiceTests).Assembly.Location);

                // True only shows the request went out; the refusal over the licence shows up only
                // in the log.
                Assert.True(CommunicationManager.StartBackup());

                var log = service.WaitForLog("Cannot start a new backup, the license is inactive");
                Assert.Contains("|Starting backup", log);
            }
        }

        [Fact]
        public void PauseAndCancelReachBackupManagerAndNothingPausedIsNotResumed()
        {
            using (var service = new ServiceProcess(_client.Address))
            {
                CommunicationManager.OnPause();
                CommunicationManager.CancelBackup();
                // Nothing has been paused, so the log must hold no "Resume backup".
                CommunicationManager.ResumeBackup();

                var log = service.WaitForLog("BackupServiceManager.Finished");
                Assert.Contains("BackupServiceManager.Pause", log);
                Assert.Contains("BackupServiceManager.CancelBackup", log);
                Assert.DoesNotContain("Resume backup", log);
                Assert.False(User.PersonalSettings.LastBackupIsSuccess);
            }
        }

        [Fact]
        public void UpdateSettingsReloadsTheServicesSystemSettings()
        {
            using (var service = new ServiceProcess(_client.Address))
            {
                var channel = OpenChannel(new Recorder());
                var settings = File.ReadAllText(FileHandler.SystemSettingsFileName);
                // Appends log detail level 1 to the settings. After the reload the test expects
                // "|Pause" but not the BackupServiceManager.Pause entry.
                File.WriteAllText(FileHandler.SystemSettingsFileName, settings.Replace("</SystemSettings>", "<Log><LogDetailLevel>1</LogDetailLevel></Log></SystemSettings>"));

                Assert.True(channel.UpdateSettings());
                Assert.True(channel.PauseBackup());

                var log = service.WaitForLog("|Pause");
                Assert.DoesNotContain("BackupServiceManager.Pause", log);
                channel.Close();
            }
        }

        [Fact]
        public void JoinRegistersAClientForCallbacksAndLeaveReachesIt()
        {
            using (new ServiceProcess(_client.Address))
            {
                var recorder = new Recorder();
                var channel = OpenChannel(recorder);

                channel.Join();
                // The integer value of ConnectionOk, as the callback reports it.
                recorder.WaitFor("ConnectStatus " + (int)ConnectionState.ConnectionOk);
                recorder.WaitFor("Start");
                channel.Leave();
                recorder.WaitFor("End");
                channel.Close();
            }
        }

        /// <summary>
        /// The service asks the joined clients from its own thread, this process's client and a
        /// second one. The update brings its own updater, which replaces the service's; this
        /// process's client starts the updater beside it (here a script that notes its arguments).
        /// </summary>
        [Fact]
        public void UpdateAvailableAsksTheClientsSendsThemCloseAndStartsTheUpdatersItBrings()
        {
            var marker = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
            var clientMarker = marker + "-client";
            var lockFile = User.FileHandler.UpdateLockFile;
            var update = Path.Combine(Path.GetDirectoryName(lockFile.Replace('\\', '/')), "1.2.3.4");
            var clientUpdater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NXUpdater.exe");
            var outside = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(update);
            Directory.CreateDirectory(outside);
            Script(Path.Combine(outside, "NXUpdater.exe"), "");
            // This updater writes its path and first two arguments to marker, but only if its
            // third argument exists once backslashes are turned into slashes.
            Script(Path.Combine(update, "NXUpdater.exe"), "[ -e \"$(echo \"$3\" | tr '\\\\' /)\" ] && echo \"$0 $1 $2\" > '" + marker + "'");
            // The real client updater is set aside so this process's client starts the script; the
            // finally block puts it back.
            File.Move(clientUpdater, clientUpdater + ".real");
            try
            {
                Script(clientUpdater, "echo \"$2\" > '" + clientMarker + "'");
                // The service's own updater is an empty script, so a marker can only come from the
                // update's updater having replaced it.
                using (var service = new ServiceProcess(_client.Address, folder => Script(Path.Combine(folder, "NXUpdater.exe"), "")))
                {
                    var recorder = new Recorder();
                    var channel = OpenChannel(recorder);
                    channel.Join();
                    // An update from outside the update folder is not taken.
                    CommunicationManager.UpdateAvailable(outside);
                    CommunicationManager.UpdateAvailable(update);

                    recorder.WaitFor("ClientIsReady");
                    recorder.WaitFor("Close " + lockFile);
                    // Waits up to 30 s for both markers. The extra 200 ms lets the echo finish
                    // writing, since the file exists before its text does.
                    for (var end = DateTime.Now.AddSeconds(30); !(File.Exists(marker) && File.Exists(clientMarker)) && DateTime.Now < end; Thread.Sleep(200)) { }
                    Thread.Sleep(200);
                    Assert.Equal(Path.Combine(service.Folder, "NXUpdater.exe") + " UpdateProgram " + update, File.ReadAllText(marker).Trim());
                    Assert.Equal(lockFile, File.ReadAllText(clientMarker).Trim());
                    // The outside update's updater is still in place.
                    Assert.True(File.Exists(Path.Combine(outside, "NXUpdater.exe")));
                    channel.Close();
                }
            }
            finally
            {
                // Restores the real client updater and removes every marker, lock and folder, even
                // when the test fails.
                File.Delete(clientUpdater);
                File.Move(clientUpdater + ".real", clientUpdater);
                File.Delete(marker);
                File.Delete(clientMarker);
                File.Delete(lockFile);
                Directory.Delete(update, true);
                Directory.Delete(outside, true);
            }
        }

        static void Script(string file, string command)
        {
            File.WriteAllText(file, "#!/bin/sh\n" + command + "\n");
            // Without the execute bit the service and the client cannot start the script.
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
        }

        [Fact]
        public void ClientDeletedReachesBackupManagerStopService()
        {
            using (var service = new ServiceProcess(_client.Address))
            {
                // Record.Exception swallows any exception from the call; only the service log is
                // checked.
                Record.Exception(() => CommunicationManager.ClientIsDeleted());

                service.WaitForLog("Backup Manager - StopService");
            }
        }

        [Fact]
        public void StartBackupWhileTheServiceCannotReachTheServerIsTriedTenTimesThenGivenUp()
        {
            // Takes a free port and then releases it, so nothing listens at that address.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var nothingThere = "127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var service = new ServiceProcess(nothingThere))
            {
                // Waits up to 20 s for the service to report that it cannot reach the server.
                for (var end = DateTime.Now.AddSeconds(20); Configuration.ConnectionStatus.ServiceState != ConnectionState.NoConnectionToServer && DateTime.Now < end; Thread.Sleep(200)) { }
                Assert.Equal(ConnectionState.NoConnectionToServer, Configuration.ConnectionStatus.ServiceState);
                new DetectedFiles().AddFile(typeof(ServiceTests).Assembly.Location);

                Assert.True(CommunicationManager.StartBackup());

                var log = service.WaitForLog("Cannot start a new backup (not idle), not trying again.", 30);
                // Splitting on the retry line yields one more piece than it has occurrences, so
                // this asserts exactly ten retries.
                Assert.Equal(10, log.Split(new[] { "Wait a small while (1s) and try a again." }, StringSplitOptions.None).Length - 1);
                Assert.DoesNotContain("|Starting backup", log);
            }
        }
    }
}
