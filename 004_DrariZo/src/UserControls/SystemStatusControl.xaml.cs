/*
 * Fills the system status panel, one icon and message per check, from SystemStatusHelper. Every
 * ProgramStatusChanged event queues UpdateState on the UI thread. The close and open-failed-files
 * clicks are passed on to the host through events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Common;
using Common.Logger;
using Communication;

namespace DrariZo.UserControls
{
    public partial class SystemStatusControl
    {
        public event EventHandler CloseButtonClick;
        public event EventHandler OpenFailedClick;

        /// <summary>
        /// Both images are built once per control and reused for every row.
        /// </summary>
        private readonly BitmapImage errorImage = new BitmapImage(new Uri("/Resources/Images/backup_not_backed_up_icon.png", UriKind.Relative));

        private readonly BitmapImage okImage = new BitmapImage(new Uri("/Resources/Images/backup_icon_check.png", UriKind.Relative));

        public SystemStatusControl()
        {
            // Subscribing before InitializeComponent works because the handler only queues
            // UpdateState, which runs after the named elements exist. Firing the event afterwards
            // fills the panel, and it also notifies every other subscriber.
            CommonEvents.ProgramStatusChanged += CommonEventsOnProgramStatusChanged;
            InitializeComponent();

            CommonEvents.FireProgramStatusChanged();
        }

        private void CommonEventsOnProgramStatusChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateState));
        }

        /// <summary>
        /// Connection and service icons are set for both results. The license space, license time,
        /// last backup, version and other-errors icons are only set to errorImage on failure, so a
        /// passing check leaves the current Source as it is.
        /// </summary>
        private void UpdateState()
        {
            try
            {
                imgConnectionState.Source = SystemStatusHelper.ServerState ? okImage : errorImage;
                tbConnection.Text = SystemStatusHelper.ServerMessage;

                imgServiceState.Source = SystemStatusHelper.ServiceState ? okImage : errorImage;
                tbService.Text = SystemStatusHelper.ServiceMessage;

                // Licenses
                if (!SystemStatusHelper.LicenseSpaceState)
                {
                    imgLicenseSpaceState.Source = errorImage;
                }

                tbLicenseSpace.Text = SystemStatusHelper.LicenseSpaceMessage;


                // An inactive license and an expired one both show the error icon and the inactive
                // message.
                if (SystemStatusHelper.LicenseInactive || !SystemStatusHelper.LicenseTimeState)
                {
                    imgLicense.Source = errorImage;
                    tbLicense.Text = SystemStatusHelper.LicenseIsInactiveMessage;
                }
                else
                {
                    tbLicense.Text = SystemStatusHelper.LicenseIsActiveMessage;
                }


                if (!SystemStatusHelper.LicenseTimeState)
                {
                    imgLicenseTimeState.Source = errorImage;
                }

                tbLicenseTime.Text = SystemStatusHelper.LicenseTimeMessage;

                if (!SystemStatusHelper.LastBackupState)
                {
                    imgLastBackupState.Source = errorImage;
                }

                tbLastBackup.Text = SystemStatusHelper.LastBackupMessage;

                if (!SystemStatusHelper.VersionState)
                {
                    imgVersionState.Source = errorImage;
                }

                tbVersion.Text = SystemStatusHelper.VersionMessage;


                // When the failed-files check fails, the text is hidden and a button to open the
                // list is shown. When it passes, the text is shown and the button is hidden.
                if (!SystemStatusHelper.FailedFilesState)
                {
                    imgFailedFilesState.Source = errorImage;
                    tbFailedFiles.Visibility = Visibility.Collapsed;
                    btnOpenFiled.Visibility = Visibility.Visible;
                }
                else
                {
                    tbFailedFiles.Visibility = Visibility.Visible;
                    tbFailedFiles.Text = SystemStatusHelper.FailedFiles;
                    btnOpenFiled.Visibility = Visibility.Collapsed;
                }

                if (!SystemStatusHelper.OtherErrorsState)
                {
                    imgOtherState.Source = errorImage;
                }

                tbOther.Text = SystemStatusHelper.OtherErrorsMessage;
            }
            catch (Exception err)
            {
                LogWriter.LogEntry($"Exception in SystemStatusCtrl.UpdateState: {err.ToString()}", LogDetailLevel.Important);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseButtonClick != null)
            {
                CloseButtonClick(sender, e);
            }
        }

        private void OpenFiled_OnClick(object sender, RoutedEventArgs e)
        {
            if (OpenFailedClick != null)
            {
                OpenFailedClick(sender, e);
            }
        }
    }
}
