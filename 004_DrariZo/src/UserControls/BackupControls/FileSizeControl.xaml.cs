/*
 * Lets the user set a maximum file size for backup, held in bytes in Size and shown as a whole
 * number of MB or GB in SizeDisplay. The constructor reads the limit from the current user
 * configuration, and CbLimit_OnClick enables the inputs and fills the numeric field. Edits arrive
 * through the static NumericControl.ChangeSize event and the unit combo box, and each edit
 * recomputes Size. OK sends Size through CommunicationManager before raising OKButtonClick; Cancel
 * only raises its event.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Common;
using Communication;
using DrariZo.UserControls.CommonControls;

namespace DrariZo.UserControls.BackupControls
{
    /// <summary>
    /// Interaction logic for FileSizeControl.xaml
    /// </summary>
    public partial class FileSizeControl : UserControl
    {
        /// <summary>
        /// Limit in bytes; it is -1 when the limit checkbox is off.
        /// </summary>
        public long Size;
        /// <summary>
        /// Size divided by the chosen unit, truncated toward zero by integer division.
        /// </summary>
        public long SizeDisplay;
        public long CompareSize;

        public FileSizeControl()
        {
            InitializeComponent();
            AddDataToTextBlock();
            // SizeValue and SizeCoefficient are read by bindings once DataContext is set to this
            // control; the combo index follows the unit, 0 for MB and 1 for GB.
            SizeValue = SizeDisplay.ToString();
            if (SizeCoefficient=="MB")
            {
                cbSizeCoefficient.SelectedIndex = 0;
            }
            if (SizeCoefficient=="GB")
            {
                cbSizeCoefficient.SelectedIndex = 1;
            }
            DataContext = this;
            NumericControl.ChangeSize += ChangeFileSize;
        }
        
        public event EventHandler CancelButtonClick;
        public event EventHandler OKButtonClick;

        public string SizeValue { get; set; }
        public string SizeCoefficient { get; set; }

        public void AddDataToTextBlock()
        {
            // CbLimit_OnClick resets Size from configuration, or to -1 when no limit is set,
            // before the display value is derived.
            CompareSize = Size = Common.Systems.Configuration.CurrentUserConfiguration.Extensions.MaxSize;
            cbLimit.IsChecked = Size > 0;
            CbLimit_OnClick(null, null);

            if (Size < Constants.GB)
            {
                SizeDisplay = Size / Constants.MB;
                SizeCoefficient = "MB";
            }
            else
            {
                SizeDisplay = Size / Constants.GB;
                SizeCoefficient = "GB";
            }
        }
        public void ChangeFileSize(string size)
        {
            // Convert.ToInt32 throws on text that is not a whole number; the number is then scaled
            // by the unit selected in the combo box.
            SizeDisplay = Convert.ToInt32(size);
            if (cbSizeCoefficient.SelectedIndex==0)
            {
                Size = SizeDisplay * Constants.MB;
            }
            else
            {
                Size = SizeDisplay * Constants.GB;
            }
        }

        private void cbSizeCoefficient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching the unit keeps the displayed number and rescales the bytes, so 5 MB
            // becomes 5 GB rather than being converted.
            if (cbSizeCoefficient.SelectedIndex==0)
            {
                Size = SizeDisplay * Constants.MB;
                SizeCoefficient = "MB";
            }
            if (cbSizeCoefficient.SelectedIndex==1)
            {
                Size = SizeDisplay * Constants.GB;
                SizeCoefficient = "GB";
            }
        }
        private void ChangeSettingsBySize()
        {
            // The limit is applied only here, on OK. Afterwards the display is reloaded from
            // configuration unless a full backup is flagged as needed.
            CommunicationManager.ApplyNewBackupSizeSettings(Size);
            if (!Common.Systems.Configuration.CurrentUserConfiguration.PersonalSettings.IsFullBackupNeed)
            {
                AddDataToTextBlock();
            }
        }

        /// <summary>
        /// Called when buton "Cancel" is clicked
        /// </summary>
        /// <param name="sender">Button Cancel</param>
        /// <param name="e"></param>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            if (CancelButtonClick != null)
            {
                CancelButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Called when buton "Ok" is clicked
        /// </summary>
        /// <param name="sender">Button OK</param>
        /// <param name="e"></param>
        protected void btnOK_Click(object sender, EventArgs e)
        {
            ChangeSettingsBySize();
            if (OKButtonClick != null)
            {
                OKButtonClick(sender, e);
            }
        }

        private void CbLimit_OnClick(object sender, RoutedEventArgs e)
        {
            cbSizeCoefficient.IsEnabled = ccValue.IsEnabled = cbLimit.IsChecked == true;
            // When checked, the stored limit is used if it is positive, otherwise a fixed default
            // byte count. When unchecked, Size is -1 and the numeric field keeps its old value.
            // Either way, a value typed but not yet applied is discarded.
            Size = cbLimit.IsChecked == true ? (Common.Systems.Configuration.CurrentUserConfiguration.Extensions.MaxSize > 0 ? Common.Systems.Configuration.CurrentUserConfiguration.Extensions.MaxSize : 5368709120) : -1;
            if (Size > 0)
            {
                if (Size < Constants.GB)
                {
                    SizeDisplay = Size / Constants.MB;
                    SizeCoefficient = "MB";
                }
                else
                {
                    SizeDisplay = Size / Constants.GB;
                    SizeCoefficient = "GB";
                }
                ccValue.Value = (int)SizeDisplay;
            }
           
        }
    }
}
