/*
 * Themed message box for OK and Cancel answers. It can be shown modally through ShowDialog or
 * without blocking through ShowMessage, and both fill in the same title, message and buttons. Each
 * button click goes to the OkDialog or CancelDialog event if anyone subscribed. Otherwise the
 * click sets DialogResult, but only in modal use. The window closes after every click.
 */
using Common;
using Common.Localization;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DrariZo.UserControls.CommonControls
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow()
        {
            InitializeComponent();
        }
        public event EventHandler OkDialog;
        public event EventHandler CancelDialog;
        /// <summary>
        /// Set by the method that showed the window. The button handlers read it to decide whether
        /// DialogResult may be set.
        /// </summary>
        private bool isModeless;

        /// <summary>
        /// A subscriber to OkDialog replaces the DialogResult assignment. A modal caller with a
        /// subscriber therefore gets false from ShowDialog, since the window closes without a
        /// result.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (OkDialog != null)
                OkDialog(sender, e);
            else if (!isModeless)
                DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Mirrors btnOk_Click: the handler runs, or DialogResult becomes false in modal use, and
        /// the window closes either way.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (CancelDialog != null)
                CancelDialog(sender, e);
            else if (!isModeless)
                DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an unchecked or indeterminate box both read as false.
        /// </summary>
        public bool DontAskMeAgain
        {
            get
            {
                return cbDontAskAgain.IsChecked == true;
            }
        }

        /// <summary>
        /// Blocks until the window closes. It returns the DialogResult set by the buttons, or false
        /// when an event handler took the click.
        /// </summary>
        public bool? ShowDialog(string message, CommonEvents.DialogType type, bool showDontAskMe = false, string okButtonMessage = "", string cancelButonMessage = "")
        {
            Icon = Branding.MainWindowIcon;
            string title = "";
            // A DialogType without a case here leaves the title empty.
            switch (type)
            {
                case CommonEvents.DialogType.Error:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralError");
                    break;
                case CommonEvents.DialogType.Info:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralInfo");
                    break;
                case CommonEvents.DialogType.Warning:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralWarning");
                    break;                
            }
            tbMessage.Text = message;
            tbTitle.Text = title;
            Title = title;

            // An empty text keeps the OK label defined in XAML.
            if (!string.IsNullOrEmpty(okButtonMessage))
                btnOk.Content = okButtonMessage;
            if (showDontAskMe)
                cbDontAskAgain.Visibility = Visibility.Visible;
            else
                cbDontAskAgain.Visibility = Visibility.Collapsed;

            // With no cancel text, the Cancel button is hidden, leaving OK as the only choice.
            if (string.IsNullOrEmpty(cancelButonMessage))
                btnCancel.Visibility = Visibility.Collapsed;
            else
                btnCancel.Content = cancelButonMessage;
            isModeless = false;
            return base.ShowDialog();
        }


        /// <summary>
        /// Returns at once without a result. A caller learns which button was pressed only through
        /// OkDialog or CancelDialog.
        /// </summary>
        public void ShowMessage(string message, CommonEvents.DialogType type, bool showDontAskMe = false, string okButtonMessage = "", string cancelButonMessage = "")
        {
            Icon = Branding.MainWindowIcon;
            string title = "";
            switch (type)
            {
                case CommonEvents.DialogType.Error:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralError");
                    break;
                case CommonEvents.DialogType.Info:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralInfo");
                    break;
                case CommonEvents.DialogType.Warning:
                    title = DictionaryHelper.TryGetDictionaryLine("GeneralWarning");
                    break;
            }
            tbMessage.Text = message;
            tbTitle.Text = title;
            Title = title;

            if (!string.IsNullOrEmpty(okButtonMessage))
                btnOk.Content = okButtonMessage;
            if (showDontAskMe)
                cbDontAskAgain.Visibility = Visibility.Visible;
            else
                cbDontAskAgain.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(cancelButonMessage))
                btnCancel.Visibility = Visibility.Collapsed;
            else
                btnCancel.Content = cancelButonMessage;

            // Setting DialogResult on a window opened with Show throws, so without handlers the
            // buttons only close it.
            isModeless = true;
            Show();
        }


    }
}
