/*
 * Turns on Office autosave from a user control: the OK handler sets Excel and Word autosave
 * intervals through COM automation and PowerPoint's interval through per-version registry keys,
 * then raises CloseButtonClick. Close and Cancel only raise that event, so the host decides how
 * the control goes away.
 */
namespace DrariZo.UserControls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Common.Logger;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Interop.Word;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for AutoRecoverOfficeControl.xaml
    /// </summary>
    public partial class AutoRecoverOfficeControl : UserControl
    {
        /// <summary>
        /// Raised by every button handler with the button's own sender and event arguments, and
        /// only after the OK settings have been applied.
        /// </summary>
        public event EventHandler CloseButtonClick;

        public AutoRecoverOfficeControl()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseButtonClick != null)
            {
                CloseButtonClick(sender, e);
            }
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            if (CloseButtonClick != null)
            {
                CloseButtonClick(sender, e);
            }
        }

        private void btOK_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each application sits in its own try block, so a failure in one is logged and
                // the others are still set.
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                if (excel != null)
                {
                    excel.AutoRecover.Enabled = true;
                    excel.AutoRecover.Time = 5;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error:Could not autorcover Excel, exception: " + ex, LogDetailLevel.Errors);
            }

            try
            {
                Microsoft.Office.Interop.Word.Application word = new Microsoft.Office.Interop.Word.ApplicationClass();
                if (word != null)
                {
                    // Word has no AutoRecover object here; its save interval is set through
                    // Options instead.
                    word.Options.SaveInterval = 5;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error:Could not autorcover Word, exception: " + ex, LogDetailLevel.Errors);
            }

            try
            {
				List<string> versions = new List<string>()
				{
				    "15.0", // 2013
				    "14.0",	// 2010
				    "13.0",
				    "12.0",	// 2007
				    "11.0"	// 2003
				};

				foreach (var version in versions)
				{
				    // Opened writable so SetValue can succeed; versions without this key return
				    // null and are skipped.
				    RegistryKey key = Registry.CurrentUser.OpenSubKey(@"software\microsoft\office\" + version + @"\powerpoint\options", true);
				    if (key != null)
				    {
				        SetAutoRecoverForPowerPoint(key);
				    }
				}
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error:Could not autorcover PowerPoint, exception: " + ex, LogDetailLevel.Errors);
            }

            if (CloseButtonClick != null)
            {
                CloseButtonClick(sender, e);
            }
        }

        protected static void SetAutoRecoverForPowerPoint(RegistryKey key)
        {            
            var value = key.GetValue("FrequencyToSaveAutoRecoveryInfo");
            // The stored value is compared as text, so a DWORD 5 matches "5" and is left alone,
            // while 10 or a missing value is rewritten as DWORD 5.
            if (value == null || (value != null && value.ToString() != "5"))
            {
                key.SetValue("FrequencyToSaveAutoRecoveryInfo", 5, RegistryValueKind.DWord);
            }
        }
    }
}
