/*
 * Runs user registration with the server on a worker thread as soon as the page is built, and
 * shows the result; on success it raises btnNextClick to move the wizard on.
 */
using System.Windows.Controls;
using System.Threading;

namespace DrariZo.SetupWizard
{
    public partial class ADUserControl : UserControl
    {
        public event System.EventHandler btnNextClick;
        public ADUserControl()
        {
            InitializeComponent();
            tbTitle.Text = "Welcome to Garsalix Backup ";
            Thread thread = new Thread(RegisterADUser);
            thread.Start();
        }

        private void RegisterADUser()
        {
            if (Communication.CommunicationManager.RegisterAdUser())
            {
                // The UI updates and the event are queued to the UI thread, since controls can't
                // be touched from the worker; btnNextClick is read only when that queued code
                // runs.
                Dispatcher.BeginInvoke(() =>
                {
                    tbMessage.Text = "Registration is done";
                    btnNextClick(null, null);
                });
            }
            else
            {
                Dispatcher.BeginInvoke(() =>
                {
                    tbMessage.Text = "Registration is failed";
                });
            }
        }
    }
}
