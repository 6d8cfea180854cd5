/*
 * Confirmation dialog for sending logs: OK passes the user's extra text to
 * CommonEvents.FireSendLogs and closes, while Cancel only closes.
 */
using Common;
using System.Windows;

namespace DrariZo.UserControls.CommonControls
{
    public partial class SendLogConfirmationWindow : Window
    {
        public SendLogConfirmationWindow()
        {
            InitializeComponent();
            Icon = Branding.MainWindowIcon;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            CommonEvents.FireSendLogs(tbAdditionInfo.Text);
            Close();
        }
    }
}
