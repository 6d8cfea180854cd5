/*
 * Registers the program as an automatically started service running under LocalSystem, and starts
 * it once installation finishes. The constructor adds a process installer and a service installer
 * to Installers, which the install run uses to create the service entry. Event-log entries mark
 * the constructor and the commit phases.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace NXBackupService
{
    /// <summary>
    /// RunInstaller(true) is what lets the installer tooling find and run this class in the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class NXBackupServiceInstaller : Installer
    {
        public NXBackupServiceInstaller()
        {
            EventLog.WriteEntry("NXService", "Install started", EventLogEntryType.Information);
            Committed += NXBackupServiceInstaller_Committed;
            Committing += NXBackupServiceInstaller_Committing;

            // LocalSystem needs no credentials, hence the null user name and password.
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem,
                Username = null,
                Password = null
            };

            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                DisplayName = "Garsalix Service",
                Description = "Garsalix Shield Service for Backup, Archive, etc",
                StartType = System.ServiceProcess.ServiceStartMode.Automatic,
                ServiceName = "NXService"
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
            EventLog.WriteEntry("NXService", "Install constructor ended", EventLogEntryType.Information);
        }

        private void NXBackupServiceInstaller_Committing(object sender, InstallEventArgs e)
        {
            EventLog.WriteEntry("NXService", "Committing", EventLogEntryType.Information);
        }

        private void NXBackupServiceInstaller_Committed(object sender, InstallEventArgs e)
        {
            EventLog.WriteEntry("NXService", "Committed", EventLogEntryType.Information);
        }

        /// <summary>
        /// base.Install creates the service entry first, so the controller below can find
        /// NXService; a failure to start is written to the event log and not rethrown, so
        /// installation still succeeds.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);

            ServiceController sc = new ServiceController("NXService");

            try
            {
                sc.Start();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("NXService", "Exception in starting service:" + e, EventLogEntryType.Error);
            }
        }
    }
}
