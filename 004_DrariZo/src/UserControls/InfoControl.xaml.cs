/*
 * Dialog content that fills text blocks from the current user configuration with license date,
 * organisation, username, client version and support contacts. Its buttons open an email link, the
 * online help page and a send-log confirmation window. Failures to start the mail or help target
 * are logged, and the help button also shows a warning dialog. The host listens to
 * CloseButtonClick to close the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using DrariZo.UserControls.CommonControls;

namespace DrariZo.UserControls
{
    public partial class InfoControl : DialogContent
    {
        public event EventHandler CloseButtonClick;

        public InfoControl()
        {
            InitializeComponent();
            
            // Support info is requested before the organisation fields below are read from the
            // configuration.
            Communication.CommunicationManager.GetSupportInfo();

            tbLicense.Text = Configuration.CurrentUserConfiguration.PersonalSettings.LicenseValidDate.ToString();
            tbOrganization.Text = Configuration.CurrentUserConfiguration.PersonalSettings.UserOrganisationName;
            tbUsername.Text = Configuration.CurrentUserConfiguration.PersonalSettings.Username;
            tbVersion.Text = Configuration.System.ClientVersion;
            tbOrgName.Text = Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationName;
            tbPhone.Text = Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationPhone;
            tbEmail.Text = Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationEmail;
            // The mailto link is built only when an email is set; otherwise the hyperlink keeps
            // its default target.
            if (Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationEmail != "")
            {
                hyperlink.NavigateUri = new Uri("mailto:" + Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationEmail);
            }
        }

        private void HelpLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the hyperlink's mailto target with the shell; e.Handled is set only on
            // success, so a failure is just logged.
            if (Configuration.CurrentUserConfiguration.PersonalSettings.OrganisationEmail != "")
            {
                try
                {
                    Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()));
                    e.Handled = true;
                }
                catch (Exception exception)
                {
                    LogWriter.LogEntry("Error:Could not open email link, exception: " + exception, LogDetailLevel.Minimal);
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseButtonClick?.Invoke(sender, e);
        }

        private void btHelp_OnClick(object sender, RoutedEventArgs e)
        {
            try
            { 
                Process.Start(new ProcessStartInfo(Branding.OnlineHelp));
                e.Handled = true;
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Error:Could not navigate to online help, exception: " + exception, LogDetailLevel.Minimal);
                
                //Push dialog to user if set up not normal
                Common.CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("ErrorCouldNotNavigateToHelp"),
                    Common.CommonEvents.DialogType.Warning);
            }
        }

        private void btSupport_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally, so this handler blocks until the window closes.
            var control = new SendLogConfirmationWindow();
            control.ShowDialog();
        }
    }
}
