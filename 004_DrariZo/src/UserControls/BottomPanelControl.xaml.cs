/*
 * Keeps the bottom status bar in line with the shared ProgressSituation in
 * CurrentUserConfiguration and lets the user start or pause work from its toggle button. The
 * constructor subscribes to CommonEvents, paints the current state at once and starts a restore if
 * a restore list is waiting. The status handler keeps a snapshot of connection, service, license
 * and last-backup values, and redraws progress only when one of them changes. UpdateProgress drops
 * rapid non-Idle updates and switches on the status on the UI thread. The Info, status and
 * failed-files clicks are passed on to the host through public events.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Backup;
using Common;
using Common.Backup;
using Common.Localization;
using Common.Logger;
using static Common.Systems.Configuration;
using Communication;

namespace DrariZo.UserControls
{
    public partial class BottomPanelControl
    {
        /// <summary>
        /// These three events carry the original click's sender and args. Each one is raised only
        /// when it has at least one subscriber.
        /// </summary>
        public event EventHandler InfoButtonClick;
        public event EventHandler ProgramStatusButtonClick;
        public event EventHandler OpenFailedFiles;

        /// <summary>
        /// The following five fields hold the values seen on the last status refresh.
        /// CommonEventsOnProgramStatusChanged compares them so it can skip a progress redraw when
        /// none has changed.
        /// </summary>
        private ConnectionState _clientServerState;
        private ConnectionState _serviceServerState;
        private bool _serviceState = true;
        private DateTime _lastBackupDate;
        /// <summary>
        /// Starting at MinValue means the first UpdateProgress call is never throttled.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;
        private bool _licenseState;

        /// <summary>
        /// Width of the progress bar at 100%. For example, 50% gives 380.
        /// </summary>
        private const long ProgressWidth = 760;
        /// <summary>
        /// Set when the user asks to pause. While it is true, Running and RunningRestore updates
        /// return early so the pause message is not overwritten. Idle, Paused or a new start clears
        /// it.
        /// </summary>
        private bool _processTryPause;

        public BottomPanelControl()
        {
            InitializeComponent();

            CommonEvents.UpdateProgress += UpdateProgress;
            CommonEvents.LanguageChanged += CommonEventsOnChangeLanguage;
            CommonEvents.ProgramStatusChanged += CommonEventsOnProgramStatusChanged;

            // Draws the status icon now instead of waiting for the first ProgramStatusChanged
            // event.
            CommonEventsOnProgramStatusChanged();

            UpdateProgress(CurrentUserConfiguration.ProgressSituation);

            // start restore if needed
            var fileName = CurrentUserConfiguration.FileHandler.RestoreListFileName;

            // A restore list file that exists and is not empty means a restore is pending, so it
            // starts as soon as the control is built. A zero-length file is ignored.
            if (File.Exists(fileName) && new FileInfo(fileName).Length != 0)
            {
                RestoreManager.StartRestore(null);
            }
        }

        /// <summary>
        /// When idle, the start/stop toggle is hidden if backup timing is Permanent or the server,
        /// service or license-space check fails. While work is running or paused it is always
        /// shown.
        /// </summary>
        private void SetMainButton(bool isIdle)
        {
            if (isIdle)
            {
                if (CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                    Common.Util.BackupTimingType.Permanent || !SystemStatusHelper.ServerState || !SystemStatusHelper.ServiceState ||
                    !SystemStatusHelper.LicenseSpaceState)
                {
                    tbStartStop.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tbStartStop.Visibility = Visibility.Visible;
                }
            }
            else
            {
                tbStartStop.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Always sets the status icon. Ok gets the check image, and Idle, NoBackup and Stopped get
        /// the warning image. Any other status keeps the empty BitmapImage created at 83. After
        /// that it refreshes progress only if the last backup time, either connection state, the
        /// service state or the combined license flag differs from the stored snapshot, and then
        /// updates the snapshot.
        /// </summary>
        private void CommonEventsOnProgramStatusChanged()
        {
            try
            {
                // Only queueing onto the dispatcher is inside this try. An exception thrown later
                // inside the queued action is not caught by this catch block.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var state = SystemStatusHelper.ProgramStatus;
                    var bitmapImage = new BitmapImage();
                    switch (state)
                    {
                        case SystemStatusHelper.ProgramStatusEnum.Ok:
                            bitmapImage = new BitmapImage(new Uri("/Resources/Images/backup_icon_check.png", UriKind.Relative));
                            break;

                        case SystemStatusHelper.ProgramStatusEnum.Idle:
                        case SystemStatusHelper.ProgramStatusEnum.NoBackup:
                        case SystemStatusHelper.ProgramStatusEnum.Stopped:
                            bitmapImage = new BitmapImage(new Uri("/Resources/Images/warning.png", UriKind.Relative));
                            break;
                    }

                    imgState.Source = bitmapImage;

                    // The license flag counts as true only when the space check and time check
                    // pass and the license is not inactive. It is compared in the same form as it
                    // is stored at 114.
                    if (CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime == _lastBackupDate &&
                        Common.Systems.Configuration.ConnectionStatus.ServiceState == _serviceServerState &&
                        Common.Systems.Configuration.ConnectionStatus.ClientState == _clientServerState && SystemStatusHelper.ServiceState == _serviceState
                        && _licenseState == (SystemStatusHelper.LicenseSpaceState && SystemStatusHelper.LicenseTimeState && !SystemStatusHelper.LicenseInactive))
                    {
                        return;
                    }

                    // Refreshes progress before storing the new snapshot values.
                    UpdateProgress(CurrentUserConfiguration.ProgressSituation);


                    _serviceServerState = Common.Systems.Configuration.ConnectionStatus.ServiceState;
                    _clientServerState = Common.Systems.Configuration.ConnectionStatus.ClientState;
                    _serviceState = SystemStatusHelper.ServiceState;
                    _lastBackupDate = CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime;
                    _licenseState = SystemStatusHelper.LicenseSpaceState && SystemStatusHelper.LicenseTimeState && !SystemStatusHelper.LicenseInactive;
                }));
            }
            catch (Exception err)
            {
                LogWriter.LogEntry("Error in main window:" + err, LogDetailLevel.Detailed);
            }
        }

        private void CommonEventsOnChangeLanguage()
        {
            // We are using Sleep(1000) to wait until the translation finishes
            System.Threading.Thread.Sleep(1000);
            CommonEventsOnProgramStatusChanged();
            // With no argument, UpdateProgress reads the current situation from configuration. It
            // is still subject to the one-second throttle.
            UpdateProgress();
        }

        /// <summary>
        /// Shows the detailed progress lines. tbProgress is cleared here and filled again later by
        /// UpdateProgressBar. tbStatusText is left unchanged.
        /// </summary>
        private void SetCurrentStatusMessages(string operationName, string statusText, string progressRemainig)
        {
            tbOperationName.Visibility = Visibility.Visible;
            tbProgress.Visibility = Visibility.Visible;
            tbFilesCount.Visibility = Visibility.Visible;
            tbProgressRemainig.Visibility = Visibility.Visible;
            tbProgressRemainigTime.Visibility = Visibility.Visible;

            tbOperationName.Text = operationName;
            tbProgress.Text = string.Empty;
            tbFilesCount.Text = statusText;
            tbProgressRemainig.Text = progressRemainig;
        }

        /// <summary>
        /// Hides the detailed lines and shows one status text. An inactive license takes priority
        /// over an expired one. Both cases hide the start/stop toggle and replace the given text
        /// with the license message.
        /// </summary>
        private void SetCurrentStatusMessages(string statusText)
        {
            tbOperationName.Visibility = Visibility.Collapsed;
            tbProgress.Visibility = Visibility.Collapsed;
            tbFilesCount.Visibility = Visibility.Collapsed;
            tbProgressRemainig.Visibility = Visibility.Collapsed;
            tbProgressRemainigTime.Visibility = Visibility.Collapsed;

            if (SystemStatusHelper.LicenseInactive)
            {
                tbStartStop.Visibility = Visibility.Collapsed;
                tbStatusText.Text = DictionaryHelper.TryGetDictionaryLine("LicenseInactive");
            }
            else if (!SystemStatusHelper.LicenseTimeState)
            {
                tbStartStop.Visibility = Visibility.Collapsed;
                tbStatusText.Text = DictionaryHelper.TryGetDictionaryLine("LicenseIsNotValid");
            }
            else
            {
                tbStatusText.Text = statusText;
            }

            tbProgressRemainig.Text = string.Empty;
        }

        /// <summary>
        /// Updates other than Idle are throttled to at most one per second, and throttled calls are
        /// dropped rather than queued. A null situation falls back to the current configuration value.
        /// </summary>
        private void UpdateProgress(ProgressSituation situation = null)
        {
            try
            {
                // Example: an update at 10:00:00.0 followed by a Running update at 10:00:00.6
                // drops the second call. An Idle update at that moment still passes, so the
                // finished state is never lost. If both the argument and the configuration value
                // are null, the null status is treated as non-Idle.
                if (DateTime.Now < _lastUpdate.AddSeconds(1) &&
                    (situation ?? CurrentUserConfiguration.ProgressSituation)?.Status != ProgressSituation.ServiceStatus.Idle)
                {
                    return;
                }

                // The time is stored before dispatching, so the throttle counts updates that have
                // been queued, not ones already drawn.
                _lastUpdate = DateTime.Now;

                if (situation == null)
                {
                    situation = CurrentUserConfiguration.ProgressSituation;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    switch (situation.Status)
                    {
                        case ProgressSituation.ServiceStatus.Idle:
                            // Idle resets the bar to zero and clears the pause request. It then
                            // shows the general program status message, which the finished-action
                            // cases below may replace.
                            gProgress.Width = 0;
                            _processTryPause = false;
                            SetMainButton(true);
                            bSkipFile.Visibility = bCancel.Visibility = Visibility.Collapsed;
                            tbStartStop.IsChecked = false;

                            SetCurrentStatusMessages(SystemStatusHelper.ProgramStatusMessage);

                            switch (situation.Action)
                            {
                                case ProgressSituation.ProgressActions.BackupFinished:
                                    {
                                        // A backup counts as successful only with zero failed
                                        // files. After saving, the status-changed event reaches
                                        // this control's own handler too, and the new last-backup
                                        // time triggers a redraw there.
                                        CurrentUserConfiguration.PersonalSettings.LastBackupIsSuccess =
                                            situation.FailedFilesCount == 0;
                                        CurrentUserConfiguration.PersonalSettings.SaveBackup();
                                        CommonEvents.FireProgramStatusChanged();
                                        CommonEvents.FireUpdateStat();

                                        break;
                                    }
                                case ProgressSituation.ProgressActions.RestoreFinished:
                                    {
                                        var txt = DictionaryHelper.TryGetDictionaryLine("BottomPanelRestoreFinished");
                                        SetCurrentStatusMessages(txt);

                                        break;
                                    }
                                case ProgressSituation.ProgressActions.RestoreCanceled:
                                    {
                                        var txt = DictionaryHelper.TryGetDictionaryLine("BottomPanelRestoreCanceled");
                                        SetCurrentStatusMessages(txt);
                                        break;
                                    }
                            }

                            break;
                        case ProgressSituation.ServiceStatus.Running:
                            // A pause was requested, so running updates are ignored until Paused
                            // or Idle arrives.
                            if (_processTryPause)
                            {
                                return;
                            }

                            SetMainButton(false);
                            tbStartStop.IsChecked = true;
                            (bSkipFile.Visibility, bCancel.Visibility) = (Visibility.Hidden, Visibility.Hidden);

                            // BackupOperation shows only the preparing message. Any other action
                            // shows the file progress lines and redraws the bar.
                            if (situation.Action == ProgressSituation.ProgressActions.BackupOperation)
                            {
                                SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("BottomPanelBackupPrepare"));
                            }
                            else
                            {
                                if (!_processTryPause)
                                {
                                    SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("BottomPanelBackuping"),
                                        DictionaryHelper.TryGetDictionaryLine("BottomPanelFiles"),
                                        tbProgressRemainig.Text);

                                    UpdateProgressBar();
                                }
                            }

                            break;
                        case ProgressSituation.ServiceStatus.RunningRestore:

                            if (_processTryPause)
                            {
                                return;
                            }

                            SetMainButton(false);
                            tbStartStop.IsChecked = true;
                            // During a restore, Cancel is shown. A negative left margin equal to
                            // its rendered width shifts it left by its own width.
                            bCancel.Visibility = Visibility.Visible;
                            bCancel.Margin = new Thickness(-bCancel.ActualWidth, 0, 0, 0);


                            if (situation.Action == ProgressSituation.ProgressActions.RestoreOperation)
                            {
                                SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("BottomPanelRestoreStart"));
                            }
                            else
                            {
                                if (!_processTryPause)
                                {
                                    SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("BottomPanelRestore"),
                                        DictionaryHelper.TryGetDictionaryLine("BottomPanelFiles"), string.Empty);

                                    UpdateProgressBar();
                                }
                            }

                            break;

                        // Paused is the confirmation of a pause request, so the flag is cleared.
                        // Later Running updates are then drawn again.
                        case ProgressSituation.ServiceStatus.Paused:
                            SetMainButton(false);
                            tbStartStop.IsChecked = false;
                            _processTryPause = false;
                            (bSkipFile.Visibility,bCancel.Visibility) = (Visibility.Hidden, Visibility.Hidden);

                            SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("OnPause"));
                            break;
                    }
                }));
            }
            catch (Exception err)
            {
                LogWriter.LogEntry($"Exception in BottomPanelCtrl.UpdateProgress: {err.ToString()}", LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Checked means start. A non-empty restore list file makes it start a restore instead of a
        /// backup. For a backup, the shared status is set to Running only if
        /// CommunicationManager.StartBackup returns true.
        /// </summary>
        private void tbStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (this.tbStartStop.IsChecked == true)
            {
                var fileName = CurrentUserConfiguration.FileHandler.RestoreListFileName;
                _processTryPause = false;

                // we should start restore
                if (File.Exists(fileName) && new FileInfo(fileName).Length != 0)
                {
                    RestoreManager.StartRestore(null);
                }
                else
                {
                    // we can start backup
                    if (CommunicationManager.StartBackup())
                    {
                        CurrentUserConfiguration.ProgressSituation.Status = ProgressSituation.ServiceStatus.Running;
                    }
                }
            }
            else
            {
                // Unchecked means pause. The flag is set first so progress updates arriving
                // meanwhile are ignored. If ProgressSituation is null, nothing else happens. A
                // running backup is paused through CommunicationManager and a restore through
                // RestoreManager. The ProcessIsBreake message then replaces any text set at 337.
                _processTryPause = true;
                if (CurrentUserConfiguration.ProgressSituation != null)
                {
                    if (CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.Running)
                    {
                        if (CurrentUserConfiguration.ProgressSituation.IsServiceIdle)
                        {
                            tbStatusText.Text = DictionaryHelper.TryGetDictionaryLine("Finished");
                        }

                        CommunicationManager.OnPause();
                    }

                    if (CurrentUserConfiguration.ProgressSituation.Status ==
                        ProgressSituation.ServiceStatus.RunningRestore)
                    {
                        RestoreManager.Pause();
                    }

                    SetCurrentStatusMessages(DictionaryHelper.TryGetDictionaryLine("ProcessIsBreake"));
                    tbStartStop.IsChecked = false;
                }
            }
        }

        private void SkipFile_Click(object sender, RoutedEventArgs e)
        {
            CommunicationManager.SkipFileRestore();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            RestoreManager.Cancel();
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            if (InfoButtonClick != null)
            {
                InfoButtonClick(sender, e);
            }
        }

        private void BtnState_OnClick(object sender, RoutedEventArgs e)
        {
            if (ProgramStatusButtonClick != null)
            {
                ProgramStatusButtonClick(sender, e);
            }
        }

        private void OpenFailed_OnClick(object sender, RoutedEventArgs e)
        {
            if (OpenFailedFiles != null)
            {
                OpenFailedFiles(sender, e);
            }
        }

        /// <summary>
        /// Reads the situation from configuration, not the one UpdateProgress switched on. Example:
        /// 300 of 1000 gives 0.3 and a width of 228. Anything below 4% gets a fixed 30.4, which is
        /// 4% of 760, so the bar never looks empty.
        /// </summary>
        private void UpdateProgressBar()
        {
            try
            {
                tbProgressRemainigTime.Visibility = Visibility.Collapsed;
                tbProgressRemainig.Text = DictionaryHelper.TryGetDictionaryLine("CheckingFileChanges");

                var situation = CurrentUserConfiguration.ProgressSituation;

                // With ProgressTotal at zero, a positive value divides to Infinity, which is
                // clamped to 1. Zero over zero gives NaN, which fails both comparisons below and
                // is assigned as it is.
                double percentage = ((double)(situation.ProgressValue) / situation.ProgressTotal);

                // we might be moving file, then its retrieved size can be bigger than tota file size
                if (percentage > 1)
                {
                    percentage = 1;
                }

                if (percentage < 0.04)
                {
                    gProgress.Width = 30.4;
                }
                else
                {
                    gProgress.Width = (percentage * ProgressWidth);
                }


                tbProgress.Text =
                    $" {Common.Util.Functions.FormatSize2(situation.ProgressValue)}/{Common.Util.Functions.FormatSize2(situation.ProgressTotal)}";

                // Shows the absolute value of OverallTotal. For example, -120 shows as 120, and
                // 60000 or more shows as the text "> 60000".
                tbStatusText.Text = Math.Abs(situation.OverallTotal) < 60000 ? Math.Abs(situation.OverallTotal).ToString() : "> 60000";
            }
            catch (Exception err)
            {
                LogWriter.LogEntry("Error: in UpdateProgressBar: " + err, LogDetailLevel.Quite);
            }
        }
    }
}
