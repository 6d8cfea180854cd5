/*
 * Connects the pipe-based WCF service contract to the backup manager. Start subscribes handlers to
 * the contract's static events and opens a ServiceHost on its pipe address. Each incoming call
 * then reaches one of the Do methods, which forward to BackupServiceManager, so that property must
 * be set before Start. A faulted host is replaced by a new one on the same address, and Stop
 * unsubscribes handlers and closes the current host.
 */
using Backup;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Common;
using Common.Logger;
using Common.Systems;
using BaseStatus = Common.ProgressSituation.ServiceStatus;
using Common.Util;
using Communication.WCF;

namespace NXBackupService
{
    public static class PipeServerManager
    {
        /// <summary>
        /// Set by Start and replaced by HostOnFaulted; Stop closes whichever host is current.
        /// </summary>
        private static ServiceHost _host;

        public static BackupManager BackupServiceManager { get; set; }

        public static void Start()
        {
            ServiceContract.Backup += DoBackup;
            ServiceContract.Cancel += DoCancel;
            ServiceContract.Pause += DoPause;
            ServiceContract.Resume += DoResume;
            ServiceContract.ThrottlePing += DoThrottlePing;
            ServiceContract.StartUpdate += SystemUpdater.StartUpdate;
            // Handlers are attached before the host opens, so no request can arrive while an event
            // still has no subscriber.
            _host = new ServiceHost(typeof(ServiceContract), new Uri(ServiceContract.Host));
            _host.Faulted += HostOnFaulted;
            _host.AddServiceEndpoint(typeof(IServiceContract), ServiceContract.CreateBinding(), ServiceContract.PipeName);
            _host.Open();
        }

        /// <summary>
        /// A faulted WCF host cannot be reopened, so it is aborted and a new host with the same
        /// address, binding and pipe name takes over; the handler is removed first so the discarded
        /// host keeps no reference back here.
        /// </summary>
        private static void HostOnFaulted(object sender, EventArgs eventArgs)
        {
            _host.Faulted -= HostOnFaulted;
            _host.Abort();
            _host = new ServiceHost(typeof(ServiceContract), new Uri(ServiceContract.Host));
            _host.Faulted += HostOnFaulted;
            _host.AddServiceEndpoint(typeof(IServiceContract), ServiceContract.CreateBinding(), ServiceContract.PipeName);
            _host.Open();
        }

        public static void Stop()
        {
            // A null event field means no handler is attached, so removal is skipped.
            if (ServiceContract.Backup != null)
            {
                ServiceContract.Backup -= DoBackup;
            }

            if (ServiceContract.Cancel != null)
            {
                ServiceContract.Cancel -= DoCancel;
            }

            if (ServiceContract.Pause != null)
            {
                ServiceContract.Pause -= DoPause;
            }

            if (ServiceContract.Resume != null)
            {
                ServiceContract.Resume -= DoResume;
            }

            _host.Close();
        }

        /// <summary>
        /// Queues the work on the thread pool so the pipe call returns without waiting for the
        /// backup or its retries.
        /// </summary>
        private static void DoBackup(string userConfigPath)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartBackup), userConfigPath);
        }

        private static void StartBackup(object state)
        {
            DoBackup(0, state as string);
        }

        /// <summary>
        /// retry counts attempts already made: while the connection status is not OK it sleeps one
        /// second and calls itself with retry + 1, so starting from 0 there are up to eleven checks
        /// and ten seconds of waiting before the request is dropped.
        /// </summary>
        private static void DoBackup(int retry, string userConfigPath)
        {
            try
            {
                if (Configuration.ConnectionStatus.IsCurrentOK)
                {
                    LogWriter.LogEntry("Starting backup", LogDetailLevel.Always);
                    BackupServiceManager.StartBackup(userConfigPath);
                }
                else
                {
                    LogWriter.LogEntry("Service state not idle or backup object not null, not starting new one.");

                    if (retry < 10)
                    {
                        LogWriter.LogEntry("Wait a small while (1s) and try a again.");
                        Thread.Sleep(1000);//wait a little
                        DoBackup(++retry, userConfigPath);
                    }
                    else
                    {
                        if (Configuration.GetUserConfiguration(userConfigPath).ProgressSituation.IsServiceIdle)
                        {
                            LogWriter.LogEntry("Cannot start a new backup (not idle), not trying again.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in NXBackupService DoBackup. Exception: " + e);
            }
        }

        private static void DoCancel(string userConfigPath)
        {
            try
            {
                LogWriter.LogEntry("Cancelling backup", LogDetailLevel.Always);
                BackupServiceManager.Cancel(userConfigPath);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in NXBackupService DoBackup. Exception:" + e);
            }
        }

        private static void DoPause(string userConfigPath)
        {
            try
            {
                LogWriter.LogEntry("Pause", LogDetailLevel.Always);
                BackupServiceManager.Pause(userConfigPath);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in NXBackupService DoPause. Exception:" + e);
            }
        }

        /// <summary>
        /// Resumes only a paused backup, running DoBackup directly on the calling thread, so the
        /// caller may wait through its retries. It returns true whenever the status was Paused,
        /// since DoBackup catches its own errors, and false otherwise or when reading the
        /// configuration throws.
        /// </summary>
        private static bool DoResume(string userConfigPath)
        {
            try
            {
                if (Configuration.GetUserConfiguration(userConfigPath).ProgressSituation.Status == BaseStatus.Paused)
                {
                    LogWriter.LogEntry("Resume backup", LogDetailLevel.Always);
                    DoBackup(0, userConfigPath);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in NXBackupService DoPause. Exception:" + e);
            }

            return false;
        }

        private static void DoThrottlePing()
        {
            LogWriter.LogEntry("Pipe Server Manager - Stop Service");
            // Passes the service name that the installer registers.
            BackupServiceManager.StopService("NXService");
        }

        internal static bool AllClientsIsReadyToUpdate()
        {
            return ServiceContract.AllClientsIsReadyToUpdate();
        }

        internal static void SendCloseClient(string lockFile)
        {
            ServiceContract.Close(lockFile);
        }
    }

}
