/*
 * Runs the tray client's startup and lifetime. OnStartup loads configuration and stops early for
 * the SYSTEM account, for a recent update lock file or for a second instance. Otherwise it wires
 * shared events, opens either the login window or the hidden main window, starts WMI watchers for
 * volume insert and eject, builds the tray icon and starts the update timers. A per-user named
 * mutex decides single-instance, and a per-user named pipe lets a second launch ask the first to
 * show its window before quitting. Volume events run on new threads that rescan devices and may
 * prompt, through the dispatcher, to add a drive to backup. A one-minute timer checks status,
 * settings and license before asking for a backup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Backup;
using Common;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using DrariZo.UserControls.CommonControls;
using Communication;
using Application = System.Windows.Application;
using Action = System.Action;
using Common.Util.ActiveDirectory;
using Common.FileOperations;

namespace DrariZo
{
    public partial class App
    {
        /// <summary>
        /// Replaced by a new instance in SetSystemTray, so this initial icon is only used if tray
        /// setup fails; CommonEventsOnChangeLanguage writes to whichever instance the field holds.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Set only on a first run, from the process arguments, and read by FirstRunProcess.
        /// </summary>
        private CommandLinesConfig _commandConfig;
        /// <summary>
        /// Set by StartMainWindow; the login-finished overload relies on it to show the
        /// auto-recovery popup.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Created only on a first run when silent registration fails or the OS is a server
        /// edition; closed once login finishes.
        /// </summary>
        private MainLoginWindow _mainLoginWindow;
        /// <summary>
        /// Stay null if creating them throws, which is why Application_Exit checks each one before
        /// stopping it.
        /// </summary>
        private ManagementEventWatcher _mewUsbInsertEventWatcher;
        private ManagementEventWatcher _mewUsbEjectEventWatcher;

        /// <summary>
        /// The order matters: configuration must be loaded before any CurrentUserConfiguration
        /// read, and first-run arguments are applied before the instance checks. Communication,
        /// events and windows are only set up once this process is known to be the single running
        /// instance. Any exception escaping the steps below is logged and ends the application.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            Branding.Init();

            try
            {
                // Records the thread culture as it was at start, before Branding.SetLanguage runs
                // further down.
                Configuration.SystemCulture = Thread.CurrentThread.CurrentCulture;
                Configuration.IsService = false;
                Configuration.System.Load();
                Configuration.Load();

                // On a first run the command line is parsed and applied here, before the SYSTEM,
                // lock and instance checks run.
                if (Configuration.CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
                {
                    _commandConfig = new CommandLinesConfig(Environment.GetCommandLineArgs());
                    FirstRunProcess();
                }
                // Exits before the mutex or the pipe listener are created, so a SYSTEM-run copy
                // never claims the per-user instance name.
                if (WindowsUserManager.IsSystemUser)
                {
                    LogWriter.LogEntry("App runned with SYSTEM rights. Please run it with user rights.", LogDetailLevel.High);
                    Shutdown();
                    return;
                }
                // The log suffix is only built for configured users, e.g. " Backup timing type =
                // Timed at <time>" when the timing type is Timed.
                var addText = "";
                if (!Configuration.CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
                {
                    addText = string.Format(" Backup timing type = {0}", Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType);
                    if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType == BackupTimingType.Timed)
                        addText += " at " + Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingTime;
                }
                LogWriter.LogEntry(string.Format("Start App.{0}", addText), LogDetailLevel.High);

                // A lock file younger than five minutes stops startup; an older one is deleted
                // inside LockFileIsInUse and startup continues.
                if (LockFileIsInUse(Configuration.CurrentUserConfiguration.FileHandler.UpdateLockFile))
                {
                    LogWriter.LogEntry("Update in progress", LogDetailLevel.High);
                    Shutdown();
                    return;
                }
                // When another instance owns the mutex, CheckApplicationAlreadyRunning has already
                // sent it "Start" and called Shutdown; otherwise it has started the pipe listener.
                if (CheckApplicationAlreadyRunning())
                {
                    LogWriter.LogEntry("OnStartup - app already running", LogDetailLevel.Detailed);
                    Shutdown();
                    return;
                }
                // Reached only by the first instance, so a second launch never starts
                // communication.
                CommunicationManager.Start();

                Updater.UpdateSettingsIfNeeded();

                // Lowers this process's scheduling priority for the rest of its life.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

                // Subscribed before the window branch below, so events raised while the windows
                // are created reach these handlers.
                CommonEvents.ChangeTrayIcon += ChangeTrayIcon;
                CommonEvents.ProgramStatusChanged += CommonEventsOnProgramStatusChanged;
                CommonEvents.ShowDialog += ShowDialog;
                CommonEvents.LanguageChanged += CommonEventsOnChangeLanguage;
                Branding.SetLanguage();

                if (Configuration.CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
                {
                    LogWriter.LogEntry("OnStartup.FirstRun", LogDetailLevel.Detailed);
                    // RegisterSilent is called first in every case; on a server edition its result
                    // is ignored and the login window is used instead.
                    if (CommunicationManager.RegisterSilent() && !WindowsVersion.IsServer)
                    {
                        // On success the first-run steps are done here, and the main window is
                        // opened without a login window ever being created.
                        Functions.DeleteFileIfExists(FileHandler.CommandLineParamsFile);
                        BackupManager.ForceFullBackup();
                        CommonEvents.FireAuthorizeIsOk();
                        Configuration.CurrentUserConfiguration.Status = UserConfiguration.UserStatus.Active;
                        StartMainWindow();
                    }
                    else
                    {
                        // StartMainWindow(object, EventArgs) runs when the login window reports it
                        // has finished; that overload shows the main window and closes this one.
                        _mainLoginWindow = new MainLoginWindow();
                        _mainLoginWindow.LoginFinished += StartMainWindow;
                        _mainLoginWindow.CheckAD();

                        MainWindow = _mainLoginWindow;

                        // A silent install keeps the login window hidden; the tray menu or a
                        // second launch can still show it because it is set as MainWindow.
                        if (Configuration.System.SilentInstall)
                        {
                            MainWindow.Hide();
                        }
                        else
                        {
                            MainWindow.Show();
                        }
                    }
                }
                else
                {
                    LogWriter.LogEntry("OnStartup.SendSerialNumbers", LogDetailLevel.Detailed);
                    // For an already configured user the serial number and computer UUID are sent,
                    // and the main window starts hidden.
                    CommunicationManager.Server.SendSerialNumbers(
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.SerialNumber,
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.ComputerUUID);
                    StartMainWindow();
                }
                LogWriter.LogProxySettings();

                // i records how far watcher setup got, so the log shows which step failed: 1 for
                // the insert watcher, 2 for the eject watcher. A failure here is logged, and
                // startup continues without volume events.
                byte i = 0;
                try
                {
                    i = 1;
                    _mewUsbInsertEventWatcher = new ManagementEventWatcher();
                    // In Win32_VolumeChangeEvent, EventType 2 is a device arrival; the eject
                    // watcher below uses 3, a device removal.
                    WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
                    _mewUsbInsertEventWatcher.EventArrived += UsbWatcher_InsertEvent;
                    _mewUsbInsertEventWatcher.Query = query;
                    _mewUsbInsertEventWatcher.Start();

                    i = 2;
                    _mewUsbEjectEventWatcher = new ManagementEventWatcher();
                    query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3");
                    _mewUsbEjectEventWatcher.EventArrived += UsbWatcher_EjectEvent;
                    _mewUsbEjectEventWatcher.Query = query;
                    _mewUsbEjectEventWatcher.Start();
                    i = 3;
                }
                catch (Exception exc)
                {
                    LogWriter.LogEntry("Error in start watchers for USB Insert & USB Eject events on step " + i.ToString() + ". Exception:" + exc, LogDetailLevel.High);
                    if (exc.InnerException != null)
                    {
                        LogWriter.LogEntry("InnerException " + exc.InnerException, LogDetailLevel.High);
                    }
                }
                
                // Tray setup and the update timers run after the window branch, on both the
                // first-run and the returning-user paths.
                SetSystemTray();
                Updater.StartUpdateTimer();
                Updater.StartUpdateSettingsTimer();
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Error in start app" + exception, LogDetailLevel.Simple);
                Shutdown();
            }
        }
        
        /// <summary>
        /// Runs on a WMI thread. It ignores the event when LicenseSpace is -1 or when
        /// external-drive backup is turned off. The loop stops at the first DriveName property,
        /// even when its value is empty. A value of "E:" becomes "E:\", which is the form
        /// DeviceArrival compares against DiskName.
        /// </summary>
        private void UsbWatcher_InsertEvent(object sender, EventArrivedEventArgs e)
        {
            if (Configuration.CurrentUserConfiguration.PersonalSettings.LicenseSpace == -1)
                return;
            
            if (!Configuration.CurrentUserConfiguration.Extensions.IsBackupExternalhd)
                return;


            foreach (PropertyData property in e.NewEvent.Properties)
            {
                if (property != null && property.Name != null && property.Name.Equals("DriveName"))
                {
                    string driveLetter = (string)property.Value;
                    if (!string.IsNullOrEmpty(driveLetter))
                    {
                      
                        string volumeName = string.Format("{0}\\", driveLetter);

                        // A separate thread is used because DeviceArrival may wait on a modal
                        // dialog through Dispatcher.Invoke.
                        Thread thread = new Thread(() => DeviceArrival(volumeName));
                        thread.Start();
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Eject events carry no drive check; each one triggers a device rescan on its own thread.
        /// </summary>
        private void UsbWatcher_EjectEvent(object sender, EventArrivedEventArgs e)
        {
           Thread thread = new Thread(DeviceRemoval);
           thread.Start();             

        }

        /// <summary>
        /// If listing the external disks throws, the list stays empty and the method returns. It
        /// also returns when no disk's DiskName matches the volume. A drive whose serial number is
        /// not yet known prompts the user on the UI thread. This worker thread waits in
        /// Dispatcher.Invoke until the dialog is answered.
        /// </summary>
        private void DeviceArrival(string diskName)
        {
            try
            {
                if (!string.IsNullOrEmpty(diskName))
                {
                    string usbText;
                    ExtensionsHelper ext = Configuration.CurrentUserConfiguration.Extensions;
                    List<DiskInfo> lstDisks = new List<DiskInfo>();
                    try
                    {
                        lstDisks = DiskManager.GetCurrentExternalHD();
                    }
                    catch (Exception exception)
                    {
                        LogWriter.LogEntry($"Exception in app.DeviceArrival: {exception.ToString()}", LogDetailLevel.Detailed);
                    }

                    if (lstDisks == null || lstDisks.Count == 0)
                        return;

                    DiskInfo diskInfo = lstDisks.Find(x => x.DiskName == diskName);
                    if (diskInfo == null)
                        return;

                    // The ids are fetched before the dialog so the new entry can be appended to
                    // the full, dated list.
                    List<string> listExternalhdid = ext.GetExternalHDIds();
                    // Known drives are matched by serial number alone, ignoring the date suffix,
                    // and go straight to folder detection and a rescan.
                    if (!ext.GetExternalHDIdsWithoutDate().Contains(diskInfo.SerialNumber))
                    {
                        usbText = diskInfo.VolumeLabel + " " + diskInfo.DiskName + "\\";
                        Dispatcher.Invoke(new Action(() =>
                        {
                            DialogWindow dialog = new DialogWindow();
                            if (dialog.ShowDialog(string.Format(DictionaryHelper.TryGetDictionaryLine("ExternalDrivePluggedIn"), usbText), CommonEvents.DialogType.YesNo, false, DictionaryHelper.TryGetDictionaryLine("GeneralOk"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel"))==true)
                            {
                                // New entries are stored as serial number, comma, then
                                // day.month.year from DateTime.Now, with no zero padding.
                                listExternalhdid.Add(diskInfo.SerialNumber + "," + DateTime.Now.Day + "." + DateTime.Now.Month + "." + DateTime.Now.Year);

                                CommunicationManager.ApplyNewBackupExtensionSettingsForExternalDrivesOnly(listExternalhdid, true);
                                // The folder root is built from the serial number plus ":\" rather
                                // than from the drive letter.
                                new DetectedFiles(null).AddFolder(diskInfo.SerialNumber + ":\\", true);
                                ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);

                            } 
                        }));
                    }
                    else
                    {
                        new DetectedFiles(null).AddFolder(diskInfo.SerialNumber + ":\\", true);
                        ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);
                    }
                   
                }
                
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("When external drive was inserted error happens in DeviceArrival method: " + exception, LogDetailLevel.Simple);
            }

        }
        private void DeviceRemoval()
        {
            try
            {
                ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("When external drive was ejected error happens in DeviceRemoval method: " + exception, LogDetailLevel.Simple);
            }
        }


        /// <summary>
        /// Rebuilds the tray menu with texts for the new language, using the same order and
        /// handlers as SetSystemTray. Only the context menu of the current icon is replaced; the
        /// icon itself is kept.
        /// </summary>
        private void CommonEventsOnChangeLanguage()
        {
            var iconMenuOpen = new System.Windows.Forms.MenuItem { Index = 0, Text = DictionaryHelper.TryGetDictionaryLine("GeneralOpen") };
            var iconMenuMinimize = new System.Windows.Forms.MenuItem { Index = 1, Text = DictionaryHelper.TryGetDictionaryLine("GeneralMinimize") };
            var iconMenuClose = new System.Windows.Forms.MenuItem { Index = 2, Text = DictionaryHelper.TryGetDictionaryLine("GeneralShutdown") };

            iconMenuOpen.Click += IconMenuOpen_Click;
            iconMenuMinimize.Click += IconMenuMinimize_Click;
            iconMenuClose.Click += IconMenuClose_Click;

            var notifyMenu = new System.Windows.Forms.ContextMenu();
            notifyMenu.MenuItems.AddRange(new[] { iconMenuOpen, iconMenuMinimize, iconMenuClose });

            _notifyIcon.ContextMenu = notifyMenu;
        }
        /// <summary>
        /// Returns true only for a lock file created less than five minutes ago. For example, a
        /// file created 3 minutes ago returns true, and one created 7 minutes ago is deleted and
        /// false is returned. Any exception, such as a failed delete, is logged and also gives
        /// false.
        /// </summary>
        private bool LockFileIsInUse(string existingLockFile)
        {
            try
            {
                if (File.Exists(existingLockFile))
                {
                    var lockFileInfo = new FileInfo(existingLockFile);
                    var lockCreated = lockFileInfo.CreationTimeUtc;
                    if ((DateTime.UtcNow - lockCreated).TotalMinutes < 5)
                    {
                        return true;
                    }
                    File.Delete(existingLockFile);
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.LockFileIsInUse: {exception.ToString()}", LogDetailLevel.Detailed);
            }
            return false;

        }
        /// <summary>
        /// Appended to the mutex and pipe names, so each Windows user gets a separate instance and
        /// channel.
        /// </summary>
        private static readonly string UserName = Environment.UserName;
        /// <summary>
        /// Runs ReaderThread in the background; WorkerOnRunWorkerCompleted restarts it whenever the
        /// loop ends.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        public delegate void SystemLanguageChangedEventHandler();
        public static event SystemLanguageChangedEventHandler LanguageChanged;
        /// <summary>
        /// Replaced on every loop iteration of ReaderThread.
        /// </summary>
        private NamedPipeServerStream _server;
        /// <summary>
        /// Held for the life of the process and closed in Application_Exit; while it stays open,
        /// later launches by the same user see the name as taken.
        /// </summary>
        private static Mutex _instance;

        /// <summary>
        /// Each pass creates a single-instance, message-mode pipe that grants read and write to the
        /// world SID, then blocks until a client connects. It reads one length-prefixed string.
        /// "Start" shows MainWindow on the UI thread. Any other text breaks the loop, which ends
        /// DoWork, and the completion handler starts the worker again. Disposing the reader also
        /// disposes the pipe, so the next pass can create a pipe with the same name. Exceptions are
        /// logged and the loop continues.
        /// </summary>
        private void ReaderThread(object obj, DoWorkEventArgs args)
        {
            while (true)
            {
                try
                {
                    var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    var psr = new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
                    var ps = new PipeSecurity();
                    ps.AddAccessRule(psr);
                    _server = new NamedPipeServerStream("FD1AF2B4-5751-46E0-8DF5-8AB368CF6645" + UserName,
                                                        PipeDirection.InOut, 1, PipeTransmissionMode.Message,
                                                        PipeOptions.Asynchronous, 0, 0, ps);
                    _server.WaitForConnection();
                    using (var sr = new BinaryReader(_server))
                    {
                        var message = sr.ReadString();
                        if (message == "Start")
                        {
                            Dispatcher.Invoke(new Action(() => MainWindow.Show()));
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry($"Exception in app.ReaderThread: {e.ToString()}", LogDetailLevel.Detailed);
                }
            }
        }

        private int _messageBoxCount;

        /// <summary>
        /// Runs on the calling thread and waits up to 1000 ms for the listener.
        /// BinaryWriter.Write(string) writes a length prefix that matches the reader's ReadString.
        /// If no listener answers in time, the failure is only logged.
        /// </summary>
        private void WriterThread(string command)
        {
            try
            {
                var client = new NamedPipeClientStream("FD1AF2B4-5751-46E0-8DF5-8AB368CF6645" + UserName);
                client.Connect(1000);
                using (var sr = new BinaryWriter(client))
                {
                    sr.Write(command);
                }
                client.Dispose();
            }
            catch (Exception e)
            {
                LogWriter.LogEntry($"Exception in app.WriterThread: {e.ToString()}", LogDetailLevel.Detailed);
            }
        }

        /// <summary>
        /// Starts the pipe listener again after a non-"Start" message has ended its loop.
        /// </summary>
        private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// createdNew is false when a mutex with this name already exists, which is read as another
        /// instance running. UnauthorizedAccessException, where the name exists but cannot be
        /// opened, is also treated as running. Any other exception is logged and treated as not
        /// running.
        /// </summary>
        private static bool IsApplicationAlreadyRunning()
        {
            try
            {
                bool processCreatedBool;
                _instance = new Mutex(false, "DrariZo" + UserName, out processCreatedBool);
                return !processCreatedBool;
            }
            catch (UnauthorizedAccessException exception)
            {
                LogWriter.LogEntry("UnauthorizedAccessException at figuring out whether application is already running: " + exception, LogDetailLevel.Simple);
                return true;
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Exception at figuring out whether application is already running: " + exception, LogDetailLevel.Simple);
            }
            return false;
        }

        /// <summary>
        /// A second instance asks the first to show its window, then shuts itself down. OnStartup
        /// also calls Shutdown and returns when this gives true. The first instance starts the pipe
        /// listener here instead.
        /// </summary>
        private bool CheckApplicationAlreadyRunning()
        {
            if (IsApplicationAlreadyRunning())
            {
                LogWriter.LogEntry("already runned", LogDetailLevel.Detailed);

                WriterThread("Start");
                LogWriter.LogEntry("Set shutdown", LogDetailLevel.Detailed);
                Shutdown();
                return true;
            }
            _worker.DoWork += ReaderThread;
            _worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
            _worker.RunWorkerAsync();
            return false;
        }

        /// <summary>
        /// The cast assumes the tray click arrives as MouseEventArgs; only the left button toggles
        /// the window between hidden and shown, and a shown window is restored from minimized.
        /// </summary>
        private void NotifyIcon_Click(object sender, System.EventArgs e)
        {
            if (MainWindow != null)
            {
                try
                {
                    if (((System.Windows.Forms.MouseEventArgs)e).Button ==
                        System.Windows.Forms.MouseButtons.Left)
                    {
                        if (MainWindow.IsVisible)
                        {
                            MainWindow.Hide();
                        }
                        else
                        {
                            MainWindow.Show();
                            MainWindow.WindowState = WindowState.Normal;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry($"Exception in app.NotifyIcon_Click: {ex.ToString()}", LogDetailLevel.Detailed);
                }
            }
        }

        private void IconMenuOpen_Click(object sender, System.EventArgs e)
        {
            if (MainWindow != null)
            {
                MainWindow.Show();
            }
        }

        private void IconMenuMinimize_Click(object sender, System.EventArgs e)
        {
            if (MainWindow != null)
            {
                MainWindow.Hide();
            }
        }

        /// <summary>
        /// The shutdown is queued on the dispatcher, so this handler returns before the application
        /// starts closing; CommonEvents.Shutdown is routed here too.
        /// </summary>
        private void IconMenuClose_Click(object sender, System.EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => Current.Shutdown()));
        }

        /// <summary>
        /// Colored and any value not listed fall back to the main icon; errors while setting the
        /// icon are logged only.
        /// </summary>
        private void ChangeTrayIcon(SystemTrayIcons icon)
        {
            try
            {
                switch (icon)
                {
                    case SystemTrayIcons.Main:
                    case SystemTrayIcons.Colored:
                        _notifyIcon.Icon = Branding.MainIcon;
                        break;
                    case SystemTrayIcons.Warning:
                        _notifyIcon.Icon = Branding.WarningIcon;
                        break;
                    case SystemTrayIcons.Error:
                        _notifyIcon.Icon = Branding.ErrorIcon;
                        break;
                    default:
                        _notifyIcon.Icon = Branding.MainIcon;
                        break;
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Exception in changing system tray icon: " + exception, LogDetailLevel.Simple);
            }
        }

        /// <summary>
        /// Both LoggedOut and Blocked show the error icon; any status not listed leaves the icon
        /// unchanged.
        /// </summary>
        private void CommonEventsOnProgramStatusChanged()
        {
            switch (SystemStatusHelper.ProgramStatus)
            {
                case SystemStatusHelper.ProgramStatusEnum.LoggedOut:
                    ChangeTrayIcon(SystemTrayIcons.Error);
                    break;
                case SystemStatusHelper.ProgramStatusEnum.Blocked:
                    ChangeTrayIcon(SystemTrayIcons.Error);
                    break;
                case SystemStatusHelper.ProgramStatusEnum.LoginIssue:
                    ChangeTrayIcon(SystemTrayIcons.Warning);
                    break;
                case SystemStatusHelper.ProgramStatusEnum.Ok:
                    ChangeTrayIcon(SystemTrayIcons.Main);
                    break;
            }
        }
        /// <summary>
        /// Replaces the icon created at field initialisation, and also routes CommonEvents.Shutdown
        /// to the same close handler as the menu's shutdown item. Setting Visible to true places
        /// the icon in the tray.
        /// </summary>
        void SetSystemTray()
        {
            try
            {
                LogWriter.LogEntry("Setting system tray.", LogDetailLevel.High);
                var iconMenuOpen = new System.Windows.Forms.MenuItem { Index = 0, Text = DictionaryHelper.TryGetDictionaryLine("GeneralOpen") };
                var iconMenuMinimize = new System.Windows.Forms.MenuItem { Index = 1, Text = DictionaryHelper.TryGetDictionaryLine("GeneralMinimize") };
                var iconMenuClose = new System.Windows.Forms.MenuItem {Index = 2, Text = DictionaryHelper.TryGetDictionaryLine("GeneralShutdown") };

                iconMenuOpen.Click += IconMenuOpen_Click;
                iconMenuMinimize.Click += IconMenuMinimize_Click;
                iconMenuClose.Click += IconMenuClose_Click;
                CommonEvents.Shutdown += IconMenuClose_Click;

                var notifyMenu = new System.Windows.Forms.ContextMenu();
                notifyMenu.MenuItems.AddRange(new[] {iconMenuOpen, iconMenuMinimize, iconMenuClose});

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                                  {
                                      Icon = Branding.MainIcon,
                                      ContextMenu = notifyMenu,
                                      Visible = true,
                                      Text = Branding.SoftwareName
                                  };
                _notifyIcon.Click += NotifyIcon_Click;
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Exception in initializing system tray: " + exception, LogDetailLevel.Simple);
            }
        }

        /// <summary>
        /// Logs the exception object, or "null" when it is not an Exception; the finally block
        /// makes sure shutdown is requested even if logging throws.
        /// </summary>
        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = e.ExceptionObject as Exception;
                if (exception != null)
                {
                    LogWriter.LogEntry("Application was forced to close because of unhandled exception: " + exception, LogDetailLevel.Simple);
                }
                else
                {
                    LogWriter.LogEntry("Application was forced to close because of unhandled exception: null", LogDetailLevel.Simple);
                }
            }
            finally
            {
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Callers on a non-STA thread get the dialog queued asynchronously at ApplicationIdle
        /// priority and do not wait for it; STA callers open it directly.
        /// </summary>
        private void ShowDialog(string message, CommonEvents.DialogType type)
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(()=>OpenMessageBox(message, type)));
            }
            else
            {
                OpenMessageBox(message, type);
            }
        }

        /// <summary>
        /// _messageBoxCount lets only one dialog open at a time; a request made while one is open
        /// is dropped, not queued. Nothing is shown before MainWindow exists. MainWindow is enabled
        /// again once the modal dialog closes.
        /// </summary>
        private void OpenMessageBox(string message, CommonEvents.DialogType type)
        {
            try
            {
                if (_messageBoxCount >= 1) return;

                if (MainWindow != null)
                {
                    _messageBoxCount++;

                    DialogWindow dialog = new DialogWindow();
                    dialog.ShowDialog(message, type);

                    MainWindow.IsEnabled = true;

                    _messageBoxCount--;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in showing dialog, exception: " + ex, LogDetailLevel.Simple);
            }

        }

        /// <summary>
        /// Changes to the system configuration are made between LockLoading and ReleaseLoadLock.
        /// The language, license number, username, one-time password and manual proxy settings come
        /// from the command line. The personal settings are saved before the whole configuration.
        /// </summary>
        private void FirstRunProcess()
        {
            Configuration.System.LockLoading();
            Configuration.System.SilentInstall = _commandConfig.Silent;
            try
            {
                if (_commandConfig != null)
                {
                    if (!string.IsNullOrEmpty(_commandConfig.Language))
                    {
                        Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage = _commandConfig.Language;
                        Branding.SetLanguage();
                    }

                    Configuration.CurrentUserConfiguration.PersonalSettings.LicenseNumber = _commandConfig.LicenseNo;

                    if (!string.IsNullOrEmpty(_commandConfig.Username))
                    {
                        Configuration.CurrentUserConfiguration.PersonalSettings.Username = _commandConfig.Username;
                        // The one-time password is kept only when a username was also given.
                        if (_commandConfig.OneTimePassword.Length > 0)
                        {
                            Configuration.Values.OneTimePass = Security.ToSecureString(_commandConfig.OneTimePassword);
                        }
                    }

                    if (!string.IsNullOrEmpty(_commandConfig.ProxyAddress))
                    {
                        Configuration.System.Proxy = new ProxySettings
                        {
                            CurrentType = ProxySettings.ProxyTypes.Manual,
                            Server = _commandConfig.ProxyAddress,
                            Port = _commandConfig.ProxyPort,
                            Username = _commandConfig.ProxyUser,
                            Password = Security.ToSecureString(_commandConfig.ProxyPassword),
                        };
                    }
                }
                Configuration.System.ReleaseLoadLock();

                Configuration.CurrentUserConfiguration.PersonalSettings.Save();
                Configuration.Save();
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in reading command line inactive -parameter, exception: " + e, LogDetailLevel.Simple);
            }
        }

        /// <summary>
        /// Opens the TrayNotify key under the first of two registry paths that exists, and reads
        /// its IconStreams binary value. Slices of 528 bytes are taken, the first at offset 20 and
        /// each next one 1640 bytes further on. Each slice is run through Transform and checked for
        /// iconName. On the first match, the byte right after that slice is set to 0x02. The value
        /// is written back even when nothing matched.
        /// </summary>
        protected void DoIconAlwaysVisible(string iconName)
        {
            try
            {
                var notifyPath = Registry.CurrentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\TrayNotify", true) ??
                                 Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\TrayNotify", true);
                if (notifyPath == null) return;
                var newValue = (byte[])notifyPath.GetValue("IconStreams");
                var tempName = string.Empty;
                for (var execPath = 20; execPath < newValue.Length; execPath += 1640)
                {
                    for (var i = 0; i < 528; i++)
                    {
                        tempName += Transform(newValue[execPath + i]);
                    }
                    if (tempName.Contains(iconName))
                    {
                        newValue[execPath + 528] = 0x02;
                        break;
                    }
                    tempName = string.Empty;
                }
                notifyPath.SetValue("IconStreams", newValue);
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Error in DoIconAlwaysVisible" + exception, LogDetailLevel.Detailed);
            }
        }

        /// <summary>
        /// Applies ROT13 to ASCII letters and drops zero bytes. 'a' (97) becomes 110, 'n', and 'z'
        /// (122) becomes 109, 'm'. 'N' (78) is above 77, so it becomes 65, 'A'. Digits, punctuation
        /// and other bytes pass through unchanged.
        /// </summary>
        private static string Transform(byte value)
        {
            if (value == 0x00) return "";

            var i = value;
            if (value >= 97 && value <= 122)
            {
                if (value > 109)
                    i -= 13;
                else
                    i += 13;
            }
            else
            {
                if (value < 65) return ((char)i).ToString();
                if (value > 90) return ((char)i).ToString();
                if (value > 77)
                    i -= 13;
                else
                    i += 13;
            }
            return ((char)i).ToString();
        }

        /// <summary>
        /// Three separate try blocks, so a failure in one cleanup step does not skip the others.
        /// ShowDialog is unsubscribed first, so no dialog opens during shutdown. Each watcher is
        /// stopped before its handler is removed and it is disposed.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            LogWriter.LogEntry("Exit", LogDetailLevel.Detailed);
            try
            {
                CommonEvents.ShowDialog -= ShowDialog;

                if (_mewUsbInsertEventWatcher != null)
                {
                    _mewUsbInsertEventWatcher.Stop();
                    _mewUsbInsertEventWatcher.EventArrived -= UsbWatcher_InsertEvent;
                    _mewUsbInsertEventWatcher.Dispose();
                }
                if (_mewUsbEjectEventWatcher != null)
                {
                    _mewUsbEjectEventWatcher.Stop();
                    _mewUsbEjectEventWatcher.EventArrived -= UsbWatcher_EjectEvent;
                    _mewUsbEjectEventWatcher.Dispose();
                }

            }
             catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.Application_Exit: {exception.ToString()}", LogDetailLevel.Detailed);
            }
            try
            {
                // Hiding the icon removes it from the tray as the process exits.
                _notifyIcon.Visible = false;
                _notifyIcon.Click -= NotifyIcon_Click;
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.Application_Exit_: {exception.ToString()}", LogDetailLevel.Detailed);
            }
            try
            {
                // Closes the per-user mutex handle that IsApplicationAlreadyRunning opened.
                _instance.Close();
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.Application_Exit: {exception.ToString()}", LogDetailLevel.Detailed);
            }
        }

        /// <summary>
        /// Kept in a field, so the timer stays referenced for as long as the App instance lives.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// A due time of 0 fires the first tick at once, then every 60000 ms on a thread-pool
        /// thread.
        /// </summary>
        private void SetTimer()
        {
            // Create a timer with 1 minutes interval.
            _timer = new Timer(StartBackupByTimer, null, 0, 60000);
        }
        
        /// <summary>
        /// Each tick rescans devices, restores the main icon when the service is idle and status is
        /// Ok, and stops while a backup or restore is in progress. It forces a full backup after a
        /// month, needs a good connection, and reloads settings at most hourly. It then checks
        /// license space and service state before asking for a backup.
        /// </summary>
        private void StartBackupByTimer(object sender)
        {
            try
            {
                if (Configuration.CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
                {
                    return;
                }
                // Start new files detection.
                ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);

                
                // check if service is working
                if (!BackupManager.IsServiceBackingUp() && _notifyIcon.Icon != Branding.MainIcon &&
                    SystemStatusHelper.ProgramStatus == SystemStatusHelper.ProgramStatusEnum.Ok)
                    ChangeTrayIcon(SystemTrayIcons.Main);                

                // If we are already in progress, we don't need to start backup again (just wait for it to finish)
                if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.InProgress)
                {
                    return;
                }
                if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.RestoreInProgress)
                {
                    return;
                }

                // If last backup is more than one month away, we need to
                // start full backup again
                if (DateTime.Now >
                    Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastFullBackupTime.AddMonths(1))
                {
                    // Forcing a full backup does not end the tick; the checks below still decide
                    // whether a backup is started now.
                    BackupManager.ForceFullBackup();
                }

                //Checking internet connection
                if (!Configuration.ConnectionStatus.IsOK)
                {
                    LogWriter.LogEntry("Connection lost. Can not start backup", LogDetailLevel.Simple);
                    return;
                }

                // Checking settings update
                if ((DateTime.Now - Configuration.Values.LastSettingsUpdateTime).TotalHours > 1) // we should do it at most once an hour
                {
                    LogWriter.LogEntry("Time to load settings", LogDetailLevel.Detailed);
                    Configuration.Values.LastSettingsUpdateTime = DateTime.Now;

                    int licenseSpaceLast = Configuration.CurrentUserConfiguration.PersonalSettings.LicenseSpace;
                    CommunicationManager.LoadSettings(); // load settings and update indicators
                    if (Configuration.CurrentUserConfiguration.PersonalSettings.ClientVersion != Configuration.Values.AssemblyVersion.ToString())
                    {
                         CommunicationManager.SendClientSettings();
                    }
                    // Runs only when LicenseSpace changes from another value to -1 during this
                    // reload. The current extension categories and excluded paths are applied
                    // again with an empty first list and a false flag.
                    if (licenseSpaceLast != -1 && Configuration.CurrentUserConfiguration.PersonalSettings.LicenseSpace == -1)
                    {
                        ExtensionsHelper ext = Configuration.CurrentUserConfiguration.Extensions;
                        Dictionary<string, List<string>> extWithCategory;
                        List<string> notBackupFilePaths;
                        extWithCategory = ext.GetExtensionsWithCategory();
                        notBackupFilePaths = ext.NotBackupFilePaths;
                        CommunicationManager.ApplyNewBackupExtensionSettings(new List<string>(), extWithCategory, notBackupFilePaths, false);
                    }
                }
                
                // check, whether we have enough space for backup
                if (Configuration.Values.LicenseTypeSpaceUsed == -1)
                    return;
                if (!SystemStatusHelper.LicenseSpaceState)
                {
                    LogWriter.LogEntry("License space limit expired. Can not start backup", LogDetailLevel.Simple);
                    return;
                }

                if (!Configuration.Values.ServiceAlive)
                    return;

                // Time to start backup
                if (TimingOptions.LastBackupSkipped(Configuration.CurrentUserConfiguration.PersonalSettings))
                    CommunicationManager.StartBackup();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("ERROR: Exception in checking backup: " + ex, LogDetailLevel.Simple);
            }
        }

        /// <summary>
        /// Deletes the command-line params file, starts the one-minute backup timer, and makes a
        /// new, hidden main window the application's MainWindow. Then it rescans devices. The
        /// window appears later, through the tray, a second launch's "Start" message, or the
        /// login-finished overload.
        /// </summary>
        private void StartMainWindow()
        {
            Functions.DeleteFileIfExists(FileHandler.CommandLineParamsFile);

            SetTimer();
            LogWriter.LogEntry("Open window", LogDetailLevel.Detailed);

            _mainWindow = new MainWindow();
            MainWindow = _mainWindow;
            MainWindow.Hide();
            ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);
        }

        /// <summary>
        /// Used after login. It checks Excel's AutoRecover, which should be on with an interval of
        /// 5, and Word's SaveInterval, which should also be 5. Either mismatch shows the
        /// auto-recovery popup. Each check has its own try block, so a missing Office application
        /// is only logged. Unlike the plain overload, this one shows the main window and closes the
        /// login window.
        /// </summary>
        private void StartMainWindow(object sender, EventArgs e)
        {
            StartMainWindow();


            bool closeEventShow = false;
            try
            {
                // Creates an Excel automation instance only to read its AutoRecover settings.
                var myExcel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                var autoRecover = myExcel.AutoRecover;
                if (autoRecover.Enabled == false || autoRecover.Time != 5)
                {
                    closeEventShow = true;
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.StartMainWindow: {exception.ToString()}", LogDetailLevel.Detailed);
            }

            try
            {
                var myWord = new Microsoft.Office.Interop.Word.ApplicationClass();
                if (myWord.Options.SaveInterval != 5)
                {
                    closeEventShow = true;
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in app.StartMainWindow_: {exception.ToString()}", LogDetailLevel.Detailed);
            }

            if (closeEventShow)
            {
                _mainWindow.ShowAutoRecoveryPopup();
            }

            MainWindow.Show();
            _mainLoginWindow.Close();
        }
    }
}
