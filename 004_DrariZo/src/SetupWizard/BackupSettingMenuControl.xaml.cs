/*
 * Wizard menu page with three actions: continue, change backup settings or restore settings, each
 * passed to the owner through its event. The settings button and its text are hidden for view-only
 * users, and the restore group appears only when the constructor is asked for it. Continuing first
 * refreshes the network-drive list stored in the user configuration.
 */
using Common;
using Common.Systems;
using Common.Util;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DrariZo.SetupWizard
{
    public partial class BackupSettingMenuControl : UserControl
    {        
        public event System.EventHandler btnNextClick;
        public event System.EventHandler ChangeBackupSettingsButtonClick;
        public event System.EventHandler RestoreSettingsButtonClick;

        public BackupSettingMenuControl(bool showRestoreButton)
        {
            InitializeComponent();
            tbSettings.Visibility = btnSettings.Visibility = Configuration.CurrentUserConfiguration.PersonalSettings.UserRights == UserSettings.AccessRight.ViewOnly ? Visibility.Collapsed : Visibility.Visible;
            gRestore.Visibility = showRestoreButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            BtnNext.IsEnabled = false; //To eliminate registration from two instances at the same time.
            // The drive list is saved into the configuration before btnNextClick fires, so the
            // next wizard step sees the current drive mappings.
            List<NetworkDrive> networkDrives = NetworkDriveStaticClass.GetNetworkDrives();
            Configuration.CurrentUserConfiguration.Extensions.UpdateNetworkDriveXml(networkDrives);

            btnNextClick(this, e);
            BtnNext.IsEnabled = true;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (ChangeBackupSettingsButtonClick != null)
                ChangeBackupSettingsButtonClick(sender, e);
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (RestoreSettingsButtonClick != null)
            {
                // The restore button stays disabled for the whole synchronous handler call and is
                // enabled again once it returns.
                this.btnRestore.IsEnabled = false;
                RestoreSettingsButtonClick(sender, e);
                this.btnRestore.IsEnabled = true;
            }
        }
    }
}
