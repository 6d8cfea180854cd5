/*
 * Entry point that installs or uninstalls the service when started from a console, or runs it when
 * launched by the service controller. Install and uninstall go through ManagedInstallerClass with
 * a log file named from the assembly, a local install-state folder and the assembly's own path.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;
using Common.FileOperations;

namespace NXBackupService
{
    static class Program
    {
        static void Main(string[] args)
        {
            EventLog.WriteEntry("NXBackupService", "Service main started", EventLogEntryType.Information);
            try
            {

                // UserInteractive is false when the service controller launches the process, so
                // the else branch runs the service.
                if (Environment.UserInteractive)
                {
                    EventLog.WriteEntry("NXBackupService", "User interactive mode (install/uninstall)", EventLogEntryType.Information);
                    // Arguments are joined with no separator before matching, so --install
                    // together with another argument matches neither case and the program exits
                    // without doing anything.
                    string parameter = string.Concat(args);
                    switch (parameter)
                    {
                        case "--install":
                            ManagedInstallerClass.InstallHelper(new[] {
                                "/LogFile=" + FileHandler.GetServiceInstallLogPath(Assembly.GetExecutingAssembly().GetName().Name),
                                "/InstallStateDir=" + FileHandler.GarsalixLocalPath,
                                Assembly.GetExecutingAssembly().Location });
                            break;
                        case "--uninstall":
                            // The leading /u switches InstallHelper to uninstall with the same log
                            // and state settings.
                            ManagedInstallerClass.InstallHelper(new[] { "/u",
                                "/LogFile="+FileHandler.GetServiceInstallLogPath(Assembly.GetExecutingAssembly().GetName().Name),
                                "/InstallStateDir=" + FileHandler.GarsalixLocalPath,
                                Assembly.GetExecutingAssembly().Location});
                            break;
                    }
                }
                else
                {
                    EventLog.WriteEntry("NXBackupService", "Launching service", EventLogEntryType.Information);
                    // Blocks until the service stops.
                    ServiceBase.Run(new NXBackupService());
                }

            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NXBackupService", "Exception in starting service: " + exception, EventLogEntryType.Error);
            }
        }
    }
}
