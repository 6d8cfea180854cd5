/*
 * Hosts the program's main screen: one content area (gMainControl) swaps between the dashboard,
 * restore, settings, login and device-selection views, while a separate popup layer (gPopup under
 * the gHide overlay) shows one panel at a time. The constructor subscribes to the bottom panel,
 * dashboard and CommonEvents events, and starts the login flow at once if the client is not
 * authorized. An authorization-needed event cancels running work and replaces the content with a
 * login screen, whose Next button leads through optional device selection back to the dashboard.
 * The restore view and the file-selection popup share _restoreControl and
 * _restoreFileSelectionControl. Closing or minimizing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Backup;
using Common;
using Common.Systems;
using Common.Localization;
using Common.Logger;
using Common.Static;
using Communication;
using DrariZo.SetupWizard;
using DrariZo.SetupWizard.Controls;
using DrariZo.UserControls;
using DrariZo.UserControls.CommonControls;
using Common.FileOperations;
using System.Threading.Tasks;
using DrariZo.UserControls.BackupControls;
namespace DrariZo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Recreated each time the restore tab is checked; the file-selection handlers read and
        /// write it, so they depend on the restore tab having been opened first.
        /// </summary>
        private RestoreControl _restoreControl;
        /// <summary>
        /// Created on the first settings visit and reused afterwards; later visits call
        /// InitSettings instead of rebuilding it.
        /// </summary>
        private SettingsControl _settingsControl;
        /// <summary>
        /// Single instance created with the window and re-added to gMainControl whenever the backup
        /// view returns, so its state persists across tab switches.
        /// </summary>
        private readonly DashboardControl _dashboardControl = new DashboardControl();

        /// <summary>
        /// Captured on the constructing (UI) thread so the settings-load continuation, which runs
        /// on a pool thread, can marshal back to it.
        /// </summary>
        private Dispatcher _dispatcher;

        /// <summary>
        /// Holds the open info window so repeated clicks do not open duplicates; the Closed handler
        /// resets it to null.
        /// </summary>
        private DialogWindowContainer _infoDialog;
        /// <summary>
        /// Holds the open top-files window so later requests reuse it instead of opening another;
        /// reset to null when it closes.
        /// </summary>
        private DialogWindowContainer _topFilesDialog;
        /// <summary>
        /// Kept between popup openings so earlier choices stay selected; the backup and settings
        /// tabs set it to null, so the next restore selection starts with a new control.
        /// </summary>
        private RestoreFileSelectionControl _restoreFileSelectionControl;
        public MainWindow()
        {
            // Any exception here is logged and not rethrown, so the window still opens with
            // whatever steps completed before the failure.
            try
            {
                InitializeComponent();

                _dispatcher = Dispatcher.CurrentDispatcher;
                CommonEvents.LanguageChanged += CommonEventsOnChangeLanguage;
                // Called once directly so tbRestore gets the font size for the current language
                // without waiting for a change event.
                CommonEventsOnChangeLanguage();
                Icon = Branding.MainWindowIcon;
                logoImg.Source = Branding.LogoImg;

                ShowActivated = true;
                _dashboardControl.OpenTopFiles += TopFilesButtonClick;
                bpcBottom.InfoButtonClick += BpcBottomOnInfoButtonClick;
                bpcBottom.ProgramStatusButtonClick += BpcBottomOnProgramStatusButtonClick;
                bpcBottom.OpenFailedFiles += BpcBottomOnOpenFiledFiles;
                CommonEvents.ShowFailedRestoreFiles += CommonEventsOnShowFailedRestoreFiles;
                CommonEvents.AuthorizeIsNeed += CommonEventsOnAuthorizeIsNeed;

                // The dashboard is the default view; if authorization is needed below, the queued
                // login screen clears it and takes its place.
                gMainControl.Children.Add(_dashboardControl);
                // The local handler queues the login screen with BeginInvoke, so it appears only
                // after the constructor has finished and the dashboard was added.
                if (!Configuration.CurrentUserConfiguration.ClientOk)
                {
                    SystemStatusHelper.CommonEventsOnAuthorizeIsNeed();
                    CommonEventsOnAuthorizeIsNeed();
                }
                Title = Branding.SoftwareName;
                LogWriter.LogEntry("Start main window", LogDetailLevel.Full);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Problems on start main window " + e, LogDetailLevel.Full);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        public enum UsbStateChange
        {
            Added,
            Removing,
            Removed
        }

        /// <summary>
        /// Returns the root path of the drive for the lowest set bit among the mask's low 26 bits,
        /// with bit 0 meaning A. Example: mask 4 (binary 100) shifts twice, i becomes 2 and the
        /// result is "C:\". A mask with none of those bits set, such as 0, runs i up to 26 and
        /// yields an empty string.
        /// </summary>
        private string ToUnitName(int mask)
        {
            int i = 0;
            for (; (i < 26) && ((mask & 1) == 0); mask = mask >> 1, ++i)
            {
            }
            if (i < 26)
            {
                return String.Format("{0}:\\", Convert.ToChar(Convert.ToInt32('A') + i));
            }
            return "";
        }

        private void CommonEventsOnChangeLanguage()
        {
            // Russian gets 14-point text on tbRestore and every other language gets 18.
            tbRestore.FontSize = Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage == "ru-RU" ? 14 : 18;
        }

        /// <summary>
        /// A status of RestoreRun calls CommunicationManager.CancelBackup and a status of Restore
        /// calls RestoreManager.Cancel; the cancellation runs synchronously, before the login
        /// screen is queued.
        /// </summary>
        private void CommonEventsOnAuthorizeIsNeed()
        {
            if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.RestoreRun)
                CommunicationManager.CancelBackup();
            if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.Restore)
                RestoreManager.Cancel();
            // The view change goes through the dispatcher so the handler can be raised from any
            // thread. The left menu stays disabled until SelectDeviceControlOnBtnNextClick enables
            // it again, so the user cannot leave the login screen by navigating.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                gMainControl.Children.Clear();
                gLeftMenu.IsEnabled = false;

                var loginScreenControl = new LoginScreenControl();
                loginScreenControl.ReLogin();
                loginScreenControl.btnNextClick += LoginControlOnBtnNextClick;
                gMainControl.Children.Add(loginScreenControl);
            }));

            // Maps the account status to a dictionary key; any other status leaves the message
            // empty and no dialog is shown. Because the login screen is only queued, this dialog
            // may fire before it appears.
            string message = String.Empty;
            switch (Configuration.CurrentUserConfiguration.Status)
            {
                case UserConfiguration.UserStatus.LoginOrPasswordNotMatch:
                    message = "AuthorizeWrongPass";
                    break;
                case UserConfiguration.UserStatus.AccountDeleted:
                    message = "AuthorizeUserDeleted";
                    break;
                case UserConfiguration.UserStatus.ServerAccessError:
                    message = "AuthorizeClientUnavailable";
                    break;
            }
            if (!String.IsNullOrEmpty(message))
                CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine(message), CommonEvents.DialogType.Info);
        }

        /// <summary>
        /// Without multi-device support, device selection is skipped and the dashboard is restored
        /// directly.
        /// </summary>
        private void LoginControlOnBtnNextClick(object sender, EventArgs eventArgs)
        {
            if (!Configuration.Values.IsMultiDevicesSupport)
            {
                SelectDeviceControlOnBtnNextClick(true);
                CommonEvents.FireUpdateStat();
                CommonEvents.FireProgramStatusChanged();
                return;
            }
            
            
            gMainControl.Children.Clear();
            var selectDeviceControl = new SelectDeviceControl();
            // When the selection control reports it is not needed, it is never shown; the
            // dashboard returns at once.
            if (selectDeviceControl.NotNeeded)
            {
                SelectDeviceControlOnBtnNextClick(!selectDeviceControl.IsFirstInstallation());
                return;
            }
            selectDeviceControl.BtnNextClick += SelectDeviceControlOnBtnNextClick;
            gMainControl.Children.Add(selectDeviceControl);
        }

        /// <summary>
        /// Ends the login flow: it enables the left menu disabled by the login screen, refreshes
        /// statistics and program status, and puts the shared dashboard back.
        /// </summary>
        private void SelectDeviceControlOnBtnNextClick(bool showRestoreButton)
        {
            gLeftMenu.IsEnabled = true;
            gMainControl.Children.Clear();
            CommonEvents.FireUpdateStat();
            CommonEvents.FireProgramStatusChanged();
            gMainControl.Children.Add(_dashboardControl);
        }
        
        /// <summary>
        /// A null or empty list is only logged. Otherwise the popup is built inside BeginInvoke,
        /// because this event can be raised off the UI thread.
        /// </summary>
        private void CommonEventsOnShowFailedRestoreFiles(List<FilesStat> failedList)
        {
            if (failedList == null || failedList.Count == 0)
            {
                LogWriter.LogEntry("CommonEventsOnShowFailedRestoreFiles inited, but list empty", LogDetailLevel.Normal);
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var failedFilesContol = new FailedFilesContol();
                failedFilesContol.CloseButtonClick += CloseButtonClick;
                failedFilesContol.ShowFailedRestoreFiles(failedList);
                OpenPopup(failedFilesContol);
            }));
        }

        /// <summary>
        /// Shows failed backup files in the same popup control used for failed restores. It is
        /// wired both to the bottom panel and to the system-status popup's OpenFailedClick, and
        /// replaces whichever popup is open.
        /// </summary>
        private void BpcBottomOnOpenFiledFiles(object sender, EventArgs eventArgs)
        {
            var failedFilesContol = new FailedFilesContol();
            failedFilesContol.CloseButtonClick += CloseButtonClick;
            failedFilesContol.ShowFailedBackupFiles();
            OpenPopup(failedFilesContol);
        }
        /// <summary>
        /// Public so code outside the window can show the auto-recovery panel through the shared
        /// popup layer.
        /// </summary>
        public void ShowAutoRecoveryPopup()
        {
            AutoRecoverOfficeControl autoRecoverOfficeControl = new AutoRecoverOfficeControl();
            autoRecoverOfficeControl.CloseButtonClick += CloseButtonClick;
            OpenPopup(autoRecoverOfficeControl);
        }
        private void BpcBottomOnProgramStatusButtonClick(object sender, EventArgs eventArgs)
        {
            var systemStatusControl = new SystemStatusControl();
            systemStatusControl.CloseButtonClick += CloseButtonClick;
            systemStatusControl.OpenFailedClick += BpcBottomOnOpenFiledFiles;
            OpenPopup(systemStatusControl);
        }

        /// <summary>
        /// If an info window is already loaded the click does nothing, so at most one info window
        /// exists at a time.
        /// </summary>
        private void BpcBottomOnInfoButtonClick(object sender, EventArgs eventArgs)
        {
            if (_infoDialog == null || !_infoDialog.IsLoaded)
            {
                _infoDialog = new DialogWindowContainer { Owner = this, ContentItem = new InfoControl() };
                _infoDialog.Closed += (o, args) => { _infoDialog = null; };
                _infoDialog.Show();
            }
        }

        /// <summary>
        /// Unlike the info window, an existing top-files window is reused and its content reloaded
        /// for the requested type.
        /// </summary>
        private void TopFilesButtonClick(string type)
        {
            if (_topFilesDialog == null || !_topFilesDialog.IsLoaded)
            {
                _topFilesDialog = new DialogWindowContainer { Owner = this, ContentItem = new TopFilesControl() };
                _topFilesDialog.Closed += (o, args) => { _topFilesDialog = null; };
                _topFilesDialog.Show();
            }
            ((TopFilesControl)_topFilesDialog.ContentItem).ShowTopFiles(type);
            // The title is copied after ShowTopFiles so it matches the type just loaded.
            _topFilesDialog.Title = ((TopFilesControl) _topFilesDialog.ContentItem).Title;
        }

        private void CloseButtonClick(object sender, EventArgs eventArgs)
        {
            ClosePopup();
        }

        /// <summary>
        /// Shows the dimming overlay and replaces any current popup, so only one popup is visible
        /// at a time. Failures are logged, not rethrown.
        /// </summary>
        private void OpenPopup(Control popupControl)
        {
            try
            {
                gHide.Visibility = Visibility.Visible;
                gPopup.Children.Clear();
                gPopup.Background = Brushes.Transparent;
                gPopup.Children.Add(popupControl);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Shared close path for every popup: it hides the overlay and removes the popup control.
        /// </summary>
        private void ClosePopup()
        {
            gHide.Visibility = Visibility.Hidden;
            gPopup.Children.Clear();
        }

        /// <summary>
        /// Checked can fire while InitializeComponent is still connecting named elements, before
        /// gMainControl is assigned; the null check covers that case.
        /// </summary>
        private void rbBackup_OnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                _restoreFileSelectionControl = null;
                if (gMainControl == null)
                    return;
                gMainControl.Children.Clear();
                gMainControl.Children.Add(_dashboardControl);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Normal);
            }
        }

        private void rbRestore_OnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (gMainControl == null)
                    return;
                gMainControl.Children.Clear();
                // A new restore control is built on each visit, so earlier restore view state is
                // not kept; its events route file selection and restore start back to this window.
                _restoreControl = new RestoreControl(false);
                _restoreControl.ChangeRestoreFilesAndFoldersButtonClick += ChangeRestoreFilesAndFoldersButtonClick;
                _restoreControl.StartRestoreButtonClick += StartRestoreButtonClick;
                gMainControl.Children.Add(_restoreControl);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Normal);
            }

        }

        /// <summary>
        /// The busy indicator is raised before settings load in the background and cleared on the
        /// UI thread afterwards.
        /// </summary>
        private void rbSettings_OnChecked(object sender, RoutedEventArgs e)
        {
            BusyIndicatorHolder.BusyIndicator.IsBusy = true;
            LogWriter.LogEntry("settings clicked", LogDetailLevel.Full);
            _restoreFileSelectionControl = null;
            if (gMainControl == null)
                return;
            // ContinueWith without options runs whether LoadSettings succeeds or throws. Invoke
            // brings the view update back to the UI thread, and clearing the busy flag after the
            // try/catch means a failure building the view still clears it.
            Task.Factory.StartNew(CommunicationManager.LoadSettings).ContinueWith(r =>
            {
                _dispatcher.Invoke(() =>
                {
                    try
                    {
                        gMainControl.Children.Clear();
                        if (_settingsControl == null)
                        {
                            _settingsControl = new SettingsControl();
                            _settingsControl.ChangeBackupSettingsButtonClick += BackupSettingButtonClick;
                        }
                        else
                        {
                            _settingsControl.InitSettings();
                        }
                        _settingsControl.ModifyPageByConnectionState();
                        
                        gMainControl.Children.Add(_settingsControl);
                        
                    }
                    catch (Exception ex)
                    {
                        LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Normal);
                    }

                    BusyIndicatorHolder.BusyIndicator.IsBusy = false;
                });
            });
        }

        private void BackupSettingButtonClick(object sender, EventArgs eventArgs)
        {
            var backupSettingControl = new BackupSettingControl();
            backupSettingControl.CloseButtonClick += BackupSettingControlOnCloseButtonClick;
            OpenPopup(backupSettingControl);
        }

        private void BackupSettingControlOnCloseButtonClick(object sender, EventArgs eventArgs)
        {
            ClosePopup();
        }

        /// <summary>
        /// The current restore filter is pushed into the selection control each time it opens, so
        /// the popup reflects the restore view's latest filter.
        /// </summary>
        private void ChangeRestoreFilesAndFoldersButtonClick()
        {
            if (_restoreFileSelectionControl == null)
            {
                _restoreFileSelectionControl = new RestoreFileSelectionControl();
                _restoreFileSelectionControl.CloseButtonClick += RestoreSettingControlOnCloseButtonClick;
                _restoreFileSelectionControl.SelectButtonClick += RestoreSettingControlOnSettingButtonClick;
            }
            _restoreFileSelectionControl.SetRestoreFilesFilter(_restoreControl.RestoreFilesFilter);
            OpenPopup(_restoreFileSelectionControl);
        }

        /// <summary>
        /// Checking the backup radio button raises rbBackup_OnChecked, which returns the dashboard
        /// after a restore starts.
        /// </summary>
        private void StartRestoreButtonClick()
        {
            rbBackup.IsChecked = true;
        }

        private void RestoreSettingControlOnCloseButtonClick(object sender, EventArgs eventArgs)
        {
            ClosePopup();
        }

        /// <summary>
        /// Copies the popup's files, folders, exceptions and filter into the restore view, then
        /// recomputes the selected size before closing, so the shown size matches the new
        /// selection.
        /// </summary>
        private void RestoreSettingControlOnSettingButtonClick(object sender, EventArgs eventArgs)
        {
            _restoreControl.SelectedFiles = _restoreFileSelectionControl.FilesSelected;
            _restoreControl.SelectedFolders = _restoreFileSelectionControl.FoldersSelected;
            _restoreControl.Exceptions= _restoreFileSelectionControl.Exceptions;
            _restoreControl.RestoreFilesFilter = _restoreFileSelectionControl.RestoreFilesFilter;
            _restoreControl.ComputeSizeSelectedFiles();
            ClosePopup();
        }

        /// <summary>
        /// DragMove throws if the left button is no longer pressed when it runs; that exception is
        /// logged, not rethrown.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in MainWindow.Window_MouseLeftButtonDown: {0}", ex.ToString()), LogDetailLevel.Full);
            }
        }
        
        
        /// <summary>
        /// The close request is cancelled and the window is only hidden.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Any state other than Normal, including Maximized, hides the window; returning to Normal
        /// shows it again.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }
    }
}
