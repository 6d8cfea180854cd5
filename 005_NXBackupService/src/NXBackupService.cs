/*
 * Runs the backup program as a Windows service. OnStart loads configuration, reads a -debug
 * argument, starts communication and hands a new BackupManager to PipeServerManager, which opens
 * the named-pipe host that clients call. OnStop disposes that manager through PipeServerManager
 * and then closes the host. An unhandled-exception handler logs the fault and stops the service
 * when the runtime is terminating.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Backup;
using Common.Logger;
using Common.Systems;

namespace NXBackupService
{
    internal sealed class NXBackupService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Kept only to hand over to PipeServerManager; OnStop reaches the manager through
        /// PipeServerManager.BackupServiceManager instead.
        /// </summary>
        private BackupManager _serviceManager;
        public NXBackupService()
        {
            this.ServiceName = "NXBackupService";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                EventLog.WriteEntry("NXService", "Starting at " + DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), EventLogEntryType.Information);
                LogWriter.LogEntry("Starting...", LogDetailLevel.Always);

                // Lowers the priority of the whole process so backup work gives way to foreground
                // programs.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                Configuration.SystemCulture = Thread.CurrentThread.CurrentCulture;
                Configuration.Values.ServiceAlive = true;

                Configuration.System.Load();

                // Runs after Load, so a -debug value from the command line is written after the
                // loaded configuration.
                GetParams();

                LogWriter.LogEntry(string.Format("Version is {0} / {1}", Configuration.System.ClientVersion, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
                    LogDetailLevel.Detailed);

                // Hooked before the communication and pipe hosts start, so exceptions escaping
                // their threads are logged rather than lost.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Communication.CommunicationManager.Start();
                // The manager must exist and be handed over before PipeServerManager.Start,
                // because pipe handlers call it as soon as the host is open.
                _serviceManager = new BackupManager();
                PipeServerManager.BackupServiceManager = _serviceManager;
                PipeServerManager.Start();

                LogWriter.LogProxySettings();

                LogWriter.LogEntry("Started", LogDetailLevel.Always);
            }

            catch (Exception exception)
            {

                EventLog.WriteEntry("NXService", "Exception at starting " + exception.Message, EventLogEntryType.Error);

                LogWriter.LogEntry("Error: Exception in NxBackupService OnStart: " + exception);
                // Rethrowing lets the service controller see the start as failed instead of
                // leaving a half-started service running.
                throw;
            }
        }

        private void GetParams()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Starts at 1 because element 0 of GetCommandLineArgs is the program path.
                for (int index = 1; index < args.Length; ++index)
                {
                    {
                        if (args[index].Equals("-debug", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The value is the argument after -debug; if -debug comes last, the
                            // index runs past the array and the catch below only logs it.
                            Configuration.Values.ServerDebug = args[index + 1];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in NXBackupService.GetParams: {0}", e), LogDetailLevel.Detailed);
            }
        }

        protected override void OnStop()
        {
            LogWriter.LogEntry("Stopping...", LogDetailLevel.Always);

            // The manager is disposed before the host closes.
            PipeServerManager.BackupServiceManager.Dispose();
            PipeServerManager.Stop();

            LogWriter.LogEntry("Stopped", LogDetailLevel.Always);
            EventLog.WriteEntry("NXService", "Stopped at " + DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), EventLogEntryType.Information);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (e.ExceptionObject is Exception exception)
                {
                    LogWriter.LogEntry("Unhandled exception in NxBackupService, exception: " + exception);
                }
                else
                {
                    LogWriter.LogEntry("Unhandled exception in NxBackupService, exception -object null");
                }
            }
            finally
            {
                if (e != null && e.IsTerminating)
                {
                    // ServiceBase.Stop leads to OnStop, so the manager is disposed and the pipe
                    // host closed before the process ends.
                    Stop();
                }
            }
        }
    }
}
