/*
 * Runs a setup wizard inside one window by swapping a single control at a time in GridControls,
 * with each step's button event wired to the handler that builds the next step. The default path
 * is login, then device selection (skipped when not needed), then the backup settings menu, then
 * the finish screen, which raises LoginFinished; when multi-user support is on and the current
 * user is in Active Directory, the AD screen leads straight to that finish work instead. The
 * restore screen and its file-selection popup keep their state in fields between steps, while
 * popups are drawn over the window through the gHide overlay and gPopup. Closing the window before
 * the wizard finishes shuts down the whole application.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Common;
using Common.Logger;
using static Common.Systems.Configuration;
using DrariZo.SetupWizard;
using DrariZo.SetupWizard.Controls;
using Common.Util.ActiveDirectory;
using DrariZo.UserControls;
using DrariZo.UserControls.BackupControls;
using DrariZo.UserControls.CommonControls;

namespace DrariZo
{
    /// <summary>
    /// Interaction logic for MainLoginWindow.xaml
    /// </summary>
    public partial class MainLoginWindow
    {
        /// <summary>
        /// Set only by WizardFinishWork; Window_Closing reads it to tell a normal close after the
        /// wizard from the user abandoning it.
        /// </summary>
        private bool isFinished;
        /// <summary>
        /// Raised from WizardFinishWork when the last screen's Next is clicked, whether from the
        /// finish screen or the AD screen.
        /// </summary>
        public event EventHandler LoginFinished;
        private LoginScreenControl _loginControl;
        /// <summary>
        /// Created once and reused, so restore choices made earlier survive going back to the
        /// backup menu and returning.
        /// </summary>
        private RestoreControl _restoreControl;
        /// <summary>
        /// Nulled after the popup closes or confirms, so each opening of the file-selection popup
        /// builds a new control.
        /// </summary>
        private RestoreFileSelectionControl _restoreFileSelectionControl;

        /// <summary>
        /// Appends without clearing GridControls, so it is meant for the empty grid at startup.
        /// </summary>
        public void AddLoginControl()
        {
            _loginControl = new LoginScreenControl();
            _loginControl.btnNextClick += SelectDeviceHandler;
            GridControls.Children.Add(_loginControl);
        }

        /// <summary>
        /// Needs AddLoginControl (directly or through CheckAD) to have run first, otherwise
        /// _loginControl is still null.
        /// </summary>
        public  void CheckWindowsVersion()
        {
            _loginControl.CheckWindowsVersion();
        }

        public MainLoginWindow()
        {
            #region init settings

            // A failure here is only logged, so the window can still open with its branding or
            // version text left unset.
            try
            {
                InitializeComponent();
                logoImg.Source = Branding.LogoImg;
                Icon = Branding.MainWindowIcon;
                Title = Branding.SoftwareName;
                txtVersion.Text = @"v. " + Assembly.GetExecutingAssembly().GetName().Version;

            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Problems on start wizard login window " + ex, LogDetailLevel.High);
            }

            #endregion

        }

        public void CheckAD()
        {
            // Both conditions must hold for the AD screen; otherwise the ordinary login screen is
            // used.
            if (Values.IsMultiUsersSupport && WindowsUserManager.CurrentUserInAD())
            {
                AddADUserControl();
            }
            else
            {
                AddLoginControl();
            }
        }

        public void AddADUserControl()
        {
            var control = new ADUserControl();
            control.btnNextClick += WizardFinishWork;
            GridControls.Children.Clear();
            GridControls.Children.Add(control);
        }

        #region Settings

        /// <summary>
        /// Clears gPopup first, so only one popup is ever shown, and makes gHide visible to cover
        /// the wizard behind it.
        /// </summary>
        private void OpenPopup(Control PopupControl)
        {
            try
            {
                gHide.Visibility = Visibility.Visible;
                gPopup.Children.Clear();
                gPopup.Background = Brushes.White;
                gPopup.Children.Add(PopupControl);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Medium);
            }
        }

        private void ClosePopup()
        {
            // Hidden rather than Collapsed, so the overlay keeps its layout space while invisible.
            gHide.Visibility = Visibility.Hidden;
            gPopup.Children.Clear();
        }

        #endregion

        /// <summary>
        /// Selecting device handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void SelectDeviceHandler(object sender, EventArgs e)
        {
            // Single-device mode skips the selection screen and always offers the restore button.
            if (!Values.IsMultiDevicesSupport)
            {
                BackupControlHandler(true); // Skip selecting screen and continue to the backup screen
                return;
            }

            GridControls.Children.Clear();
            var clickedCtrl = new SelectDeviceControl();
            // When the selection control says it is not needed, the restore button is shown only
            // if this is not a first installation.
            if (clickedCtrl.NotNeeded)
            {
                BackupControlHandler(!clickedCtrl.IsFirstInstallation()); // Skip selecting screen and continue to the backup screen
                return;
            }

            // The control's Next passes its own bool straight to BackupControlHandler to decide
            // whether restore is offered.
            clickedCtrl.BtnNextClick += BackupControlHandler;
            GridControls.Children.Add(clickedCtrl);
        }

        /// <summary>
        /// Backup control handler
        /// </summary>
        /// <param name="showRestoreButton"></param>
        protected void BackupControlHandler(bool showRestoreButton)
        {
            GridControls.Children.Clear();
            // A new menu is built on every visit, so its three events are wired again each time.
            var control = new BackupSettingMenuControl(showRestoreButton);
            control.btnNextClick += FinishWizard;
            control.ChangeBackupSettingsButtonClick += ChangeBackupSettings;
            control.RestoreSettingsButtonClick += RestoreSettingsButtonClick;
            GridControls.Children.Add(control);
        }
        private void RestoreSettingsButtonClick(object sender, EventArgs eventArgs)
        {
            try
            {
                if (GridControls == null)
                {
                    return;
                }

                GridControls.Children.Clear();

                // Events are subscribed only when the control is first created, which stops
                // handlers piling up on repeat visits.
                if (_restoreControl == null)
                {
                    _restoreControl = new RestoreControl(true);
                    _restoreControl.ChangeRestoreFilesAndFoldersButtonClick += ChangeRestoreFilesAndFoldersButtonClick;

                    // Both outcomes return to the backup menu; after a restore has been started
                    // the restore button is no longer offered.
                    _restoreControl.StartRestoreButtonClick += () => BackupControlHandler(false);
                    _restoreControl.CancelRestoreButtonClick += () => BackupControlHandler(true);
                }

                GridControls.Children.Add(_restoreControl);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in main window:" + ex, LogDetailLevel.Medium);
            }
        }

        private void ChangeRestoreFilesAndFoldersButtonClick()
        {
            if (_restoreFileSelectionControl == null)
            {
                _restoreFileSelectionControl = new RestoreFileSelectionControl();
                _restoreFileSelectionControl.CloseButtonClick += RestoreSettingControlOnCloseButtonClick;
                _restoreFileSelectionControl.SelectButtonClick += RestoreSettingControlOnSettingButtonClick;
            }

            // The popup starts from the restore control's current filter rather than an empty one.
            _restoreFileSelectionControl.SetRestoreFilesFilter(_restoreControl.RestoreFilesFilter);
            OpenPopup(_restoreFileSelectionControl);
        }

        private void RestoreSettingControlOnCloseButtonClick(object sender, EventArgs eventArgs)
        {
            ClosePopup();
            _restoreFileSelectionControl = null;
        }

        private void RestoreSettingControlOnSettingButtonClick(object sender, EventArgs eventArgs)
        {
            // Selections are copied into the restore control and its size total recomputed before
            // the popup is discarded.
            _restoreControl.SelectedFiles = _restoreFileSelectionControl.FilesSelected;
            _restoreControl.SelectedFolders = _restoreFileSelectionControl.FoldersSelected;
            _restoreControl.Exceptions = _restoreFileSelectionControl.Exceptions;
            _restoreControl.RestoreFilesFilter = _restoreFileSelectionControl.RestoreFilesFilter;
            _restoreControl.ComputeSizeSelectedFiles();
            
            ClosePopup();

            _restoreFileSelectionControl = null;
        }

        private void ChangeBackupSettings(object sender, EventArgs eventArgs)
        {
            // Each opening builds a fresh settings control; closing it only removes the popup.
            var control = new BackupSettingControl();
            control.CloseButtonClick += BackupSettingControlOnCloseButtonClick;
            OpenPopup(control);
        }
        private void BackupSettingControlOnCloseButtonClick(object sender, EventArgs eventArgs)
        {
            ClosePopup();
        }

        /// <summary>
        /// Wizard finish handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void FinishWizard(object sender, EventArgs e)
        {
            GridControls.Children.Clear();
            var finishControl = new WizardFinishControl();
            finishControl.btnNextClick += WizardFinishWork;
            GridControls.Children.Add(finishControl);
        }

        /// <summary>
        /// Wizard Finish Handler, inform about this event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void WizardFinishWork(object sender, EventArgs e)
        {
            // Set before raising the event so that a handler closing this window does not trigger
            // the application shutdown in Window_Closing.
            isFinished = true;
            LoginFinished(this, e);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!isFinished)
            {
                // Closing before the wizard has finished ends the entire application, not just
                // this window.
                Application.Current.Shutdown();
            }
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private  void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove can throw when the left button is no longer pressed; the error is
                // logged and the drag ignored.
                this.DragMove();
            }
            catch (Exception err)
            {
                LogWriter.LogEntry(
                    string.Format(
                        "Exception in MainLoginWindow.Window_MouseLeftButtonDown: {0}", err.ToString()),
                    LogDetailLevel.High);
            }
        }
    }
}
