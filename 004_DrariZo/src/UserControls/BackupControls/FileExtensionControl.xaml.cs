/*
 * Lets the user choose what the backup includes: extensions grouped by category, custom
 * extensions, and flags for empty files, hidden files, files without extension and network drives.
 * It also covers which external drives are included and which listed file paths are kept. The
 * constructor and AddDataToTextBlock load the working state from
 * CurrentUserConfiguration.Extensions into private fields. The combo box and checkbox handlers
 * edit only those fields. Nothing is written back until the OK button runs
 * ChangeSettingsByExtensions, which parses the custom text, stores the flags, sends the lists on
 * and reloads. A window message hook, installed by DetectUSB, keeps the external drive list in
 * step when a volume is removed.
 */
using Backup;
using Common.FileOperations;
using static Common.Systems.Configuration;
using Common.FileOperations;
using static Common.CommonEvents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop; // HwndSource, HwndSourceHook
using System.Windows.Media;
using Common.Logger;
using DrariZo.UserControls.CommonControls;
using System.Security;
using Common.Util;
using Common.Localization;
using Communication;
using Common;

namespace DrariZo.UserControls.BackupControls
{
    /// <summary>
    /// Interaction logic for FileExtensionControl.xaml
    /// </summary>
    public partial class FileExtensionControl : UserControl
    {
        /// <summary>
        /// Extensions the user has selected, keyed by category tag (the category tags and
        /// "additional"). The checkbox handlers change these lists in place, and the key
        /// "additional" is read without a check, so it must exist.
        /// </summary>
        private Dictionary<string, List<string>> _backupExtensionList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Every extension each category offers, keyed like _backupExtensionList.
        /// FillFirstStackPanel draws one checkbox per entry, and ParseExtension uses it to sort
        /// typed extensions into categories.
        /// </summary>
        private readonly Dictionary<string, List<string>> _backupExtensionListDefault = new Dictionary<string, List<string>>();
        /// <summary>
        /// Selected external drives, one string per drive in the form "serial,day.month.year".
        /// Every reader takes the text before the first comma as the serial.
        /// </summary>
        private List<string> _listExternalhdid = new List<string>();

        private bool _emptyfiles;
        private bool _hiddenfiles;
        private bool _externalhd;
        private bool _emptyextension;
        private bool _networkdrives;

        /// <summary>
        /// Working copy of the listed file paths that stay checked; it starts equal to
        /// _includedFilePathsFull and shrinks or grows as boxes change.
        /// </summary>
        private List<string> _includedFilePaths;
        /// <summary>
        /// Full list of paths read from NotBackupFilePaths, used to restore every entry on a
        /// Ctrl+check.
        /// </summary>
        private List<string> _includedFilePathsFull;
        /// <summary>
        /// Static, so all instances of the control share the current external drive list.
        /// </summary>
        public static List<DiskInfo> listUSBList = new List<DiskInfo>();

        /// <summary>
        /// Device type value found at byte offset 4 of the broadcast header when the changed device
        /// is a volume.
        /// </summary>
        private const int DBT_DEVTYP_VOLUME = 2;

        public static string defaultTag = "";

        const int DbtDevicearrival = 0x8000; // system detected a new device          
        const int DbtDeviceremovecomplete = 0x8004; // device is gone 
        const int WmDevicechange = 0x0219; // device change event
        /// <summary>
        /// Category key that the cbZone handlers use to find the list they edit. It is set whenever
        /// a panel is shown, so those handlers depend on a category having been selected first.
        /// </summary>
        private string _selectedOption = "";

        public FileExtensionControl(string defaultTag = "")
        {
            try
            {
                InitializeComponent();
                // The defaults are loaded on demand when the configuration has none yet, then read
                // again.
                _backupExtensionListDefault = CurrentUserConfiguration.Extensions.DefaultExtensions;
                if (_backupExtensionListDefault.Count == 0)
                {
                    CurrentUserConfiguration.Extensions.LoadCommonExtensionsSettings();
                    _backupExtensionListDefault = CurrentUserConfiguration.Extensions.DefaultExtensions;
                }
                AddDataToTextBlock();
                
                // With no license space left, the external drive entry is hidden from the option
                // combo box.
                if (CurrentUserConfiguration.PersonalSettings.LicenseSpace <= 0)
                {
                    foreach (ComboBoxItem item in cbFileType.Items) //external hdd is visible only when there is enough license space
                    {
                        if (item.Tag.Equals("externalhd"))
                            item.Visibility = Visibility.Collapsed;
                    }
                }
                // Without a requested tag the "picture" entry is preselected. If no item carries
                // the requested tag, FirstOrDefault gives null and no entry is selected.
                if (defaultTag == "")
                    cbFileType.SelectedItem = cbFileType.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == "picture");
                else
                    cbFileType.SelectedItem = cbFileType.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == defaultTag);

                // Splitting on the braces isolates the "0" placeholder. For "Files marked {0}
                // here" the pieces are "Files marked ", "0" and " here". The first and last become
                // grey runs and the "0" becomes a bold red "X".
                foreach (var marginText in DictionaryHelper.TryGetDictionaryLine("FilesMarkedX").Split(new[] { '{', '}' }).ToList())
                {
                    if (marginText != "0")
                    {
                        Run run = new Run(marginText);
                        run.FontWeight = FontWeights.Normal;
                        run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777"));
                        tbDescription.Inlines.Add(run);
                    }
                    else
                    {
                        Run run = new Run("X");
                        run.FontWeight = FontWeights.Bold;
                        run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bf2531"));
                        tbDescription.Inlines.Add(run);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the control is logged and swallowed, so the control
                // may appear partly filled.
                LogWriter.LogEntry(String.Format("Exception in FileExtensionControl: {0}", ex.ToString()), LogDetailLevel.Total);
            }
        }

        /// <summary>
        /// Reloads every working field from the configuration, which discards unsaved edits. It
        /// runs at construction and again after OK, so the view always shows the stored state.
        /// </summary>
        public void AddDataToTextBlock()
        {
            ExtensionsHelper extensionHelper = CurrentUserConfiguration.Extensions;
            _listExternalhdid = extensionHelper.GetExternalHDIds();
            _externalhd = extensionHelper.IsBackupExternalhd;

            _emptyfiles = extensionHelper.IsNeedToBackupEmptyFiles;
            _hiddenfiles = extensionHelper.IsNeedToBackupHiddenFiles;
            _emptyextension = extensionHelper.IsNeedToBackupEmptyExtension;
            _networkdrives = extensionHelper.IsNeedToBackupNetworkDrives;

            _backupExtensionList = extensionHelper.GetExtensionsWithCategory();

            _includedFilePathsFull = extensionHelper.NotBackupFilePaths;
            _includedFilePaths = new List<string>();
            // The working list is a separate copy, so unchecking an entry never shortens the full
            // list used to rebuild TheFilesList.
            _includedFilePaths.AddRange(_includedFilePathsFull);
            TheFilesList = new ObservableCollection<BoolStringClass>();
            foreach (var path in _includedFilePathsFull)
            {
                FileInfo fileInfo = new FileInfo(path);
                // The checkbox shows only the file name, while FullText keeps the whole path.
                // Every entry starts checked, because the working list was just copied from the
                // same source.
                TheFilesList.Add(new BoolStringClass() { TheText = fileInfo.Name, Checked = _includedFilePaths.Contains(path), FullText = path });
            }
            if (_backupExtensionList["additional"].Count > 0)
            {
                // Custom extensions are shown joined by ", ", which ParseExtension splits again on
                // save.
                tbCustom.Text = String.Join(", ", _backupExtensionList["additional"]);
            }
        }

        /// <summary>
        /// Row model for every checkbox list: extension categories, external drives and file paths.
        /// It raises no change notifications, so callers clear and reset DataContext to make
        /// bindings reread it.
        /// </summary>
        public class BoolStringClass
        {
            public string TheText { get; set; }
            public string FullText { get; set; }

            public bool Checked { get; set; }
        }

        /// <summary>
        /// Shared by the extension category panel and the external drive panel; whichever filled it
        /// last is what gets bound.
        /// </summary>
        public ObservableCollection<BoolStringClass> TheList { get; set; }

        public ObservableCollection<BoolStringClass> TheFilesList { get; set; }

        /// <summary>
        /// Builds one checkbox per default extension of the category and checks those found in
        /// list2. The label is uppercased while the match uses the stored text as is. The cbZone
        /// handlers lowercase the checkbox Tag before matching. DataContext is cleared first and
        /// reset at the end, so the new collection is picked up by the bindings.
        /// </summary>
        public void FillFirstStackPanel(List<string> list2, string option)
        {
            this.DataContext = null;
            TheList = new ObservableCollection<BoolStringClass>();
            foreach (string str in _backupExtensionListDefault[option])
            {
                TheList.Add(new BoolStringClass()
                {
                    TheText = str.ToUpper(),
                    Checked = list2.Contains(str)
                });
            }
            this.DataContext = this;
            _selectedOption = option;
        }

        /// <summary>
        /// Collapses every option panel, then shows only the one for the chosen tag. Tags in
        /// ExtensionsCategories other than "additional" share the checkbox list; the rest each have
        /// their own panel.
        /// </summary>
        private void SelectionChanged(string tag)
        {
            spExternalHD.Visibility = Visibility.Collapsed;
            dpCustom.Visibility = Visibility.Collapsed;
            dpList.Visibility = Visibility.Collapsed;
            spEmptyFiles.Visibility = Visibility.Collapsed;
            spHiddenFiles.Visibility = Visibility.Collapsed;
            spEmptyExtension.Visibility = Visibility.Collapsed;
            spNetworkDrives.Visibility = Visibility.Collapsed;
            tbCTRL.Visibility = Visibility.Collapsed;
            tbSeparate.Visibility = Visibility.Collapsed;
            dpFilesList.Visibility = Visibility.Collapsed;

            tbDescription.Visibility = Visibility.Visible;
            // Category lists are edited in place through _selectedOption, so this branch also sets
            // it through FillFirstStackPanel.
            if (!tag.Equals("additional") && ExtensionsHelper.ExtensionsCategories.Contains(tag))
            {
                dpList.Visibility = Visibility.Visible;
                tbCTRL.Visibility = Visibility.Visible;
                FillFirstStackPanel(_backupExtensionList[tag], tag);
            }
            else
            {

                switch (tag)
                {
                    case "externalhd":
                        spExternalHD.Visibility = Visibility.Visible;
                        // The handler is detached while the index is set from code, so showing the
                        // panel does not run the drive prompt in ExternalHD_SelectedIndexChanged.
                        // Index 0 means included: a true flag gives Convert.ToInt32(false) = 0.
                        cbExternalHD.SelectionChanged -= ExternalHD_SelectedIndexChanged;
                        cbExternalHD.SelectedIndex = Convert.ToInt32(!_externalhd);
                        cbExternalHD.SelectionChanged += ExternalHD_SelectedIndexChanged;
                        
                        this.DataContext = null;
                        if (_externalhd)
                        {
                            this.DataContext = null;
                            // The connected external drives are read again each time this panel
                            // opens while the option is on.
                            listUSBList = DiskManager.GetCurrentExternalHD();
                            _listExternalhdid.Select(str => new { str, index = str.IndexOf(",")}).Where(c => c.index > 0).Select(c => c.str.Substring(0, c.index)).ToList();
                            this.DataContext = this;
                        }

                        _selectedOption = "externalhd";
                        tbDescription.Visibility = Visibility.Collapsed;
                        break;
                    case "additional":
                        {
                            dpCustom.Visibility = Visibility.Visible;
                            tbSeparate.Visibility = Visibility.Visible;
                            tbDescription.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case "emptyfiles":
                        spEmptyFiles.Visibility = Visibility.Visible;
                        // Same mapping in each yes/no combo box below: a true flag selects index 0
                        // and a false flag selects index 1.
                        cbEmptyFiles.SelectedIndex = Convert.ToInt32(!_emptyfiles);
                        tbDescription.Visibility = Visibility.Collapsed;
                        break;
                    case "hiddenfiles":
                        spHiddenFiles.Visibility = Visibility.Visible;
                        cbHiddenFiles.SelectedIndex = Convert.ToInt32(!_hiddenfiles);
                        tbDescription.Visibility = Visibility.Collapsed;
                        break;
                    case "emptyextension":
                        spEmptyExtension.Visibility = Visibility.Visible;
                        cbEmptyExtension.SelectedIndex = Convert.ToInt32(!_emptyextension);
                        tbDescription.Visibility = Visibility.Collapsed;
                        break;
                    case "networkdrives":
                        spNetworkDrives.Visibility = Visibility.Visible;
                        cbNetworkDrives.SelectedIndex = Convert.ToInt32(!_networkdrives);
                        ExtensionsHelper extensionHelper = CurrentUserConfiguration.Extensions;
                        tbNetworkUserName.Text = extensionHelper.NetworkUserName;
                        // The stored password is decrypted and shown as plain text in the text box
                        // so it can be edited. It is encrypted again in
                        // ChangeSettingsByExtensions.
                        tbNetworkPassword.Text = Security.ToInsecureString(Security.DecryptSecureString(extensionHelper.NetworkPassword));
                        break;
                    case "deletedFilesPath":
                        dpFilesList.Visibility = Visibility.Visible;
                        tbDescription.Visibility = Visibility.Collapsed;
                        // Clearing and resetting DataContext makes the file list bindings reread
                        // TheFilesList.
                        this.DataContext = null;
                        this.DataContext = this;
                        break;
                }
            }
        }


        private void cbFileType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a Tag are ignored, so selecting them keeps the current panel.
            if (((ComboBoxItem)cbFileType.SelectedItem).Tag != null)
            {
                SelectionChanged(((ComboBoxItem)cbFileType.SelectedItem).Tag.ToString());
            }
        }

        /// <summary>
        /// Adds the drive with this letter to the shared list as removable, looking up its serial
        /// from "X:". It then rebuilds TheList, checking each drive whose serial is among the
        /// stored entries of _listExternalhdid.
        /// </summary>
        public void AddExternalHDOnDisplay(char letter)
        {
            string drLetter = letter + ":";
            string serialNumber = DiskManager.GetSerialNumberFromDriveLetter(drLetter);
            listUSBList.Add(new DiskInfo(DriveType.Removable, drLetter, serialNumber));

            List<string> list2 = new List<string>();
            foreach (string str in _listExternalhdid)
            {
                // Only entries with a serial before a comma count; an entry starting with a comma
                // or with no comma is skipped.
                int ind = str.IndexOf(",");

                if (ind > 0)
                {
                    list2.Add(str.Substring(0, ind));
                }
            }

            this.DataContext = null;
            TheList = new ObservableCollection<BoolStringClass>();

            foreach (DiskInfo di in listUSBList)
            {
                TheList.Add(new BoolStringClass()
                {
                    TheText = di.DiskName + "\\",
                    Checked = list2.Contains(di.SerialNumber)
                });
            }

            this.DataContext = this;
        }

        /// <summary>
        /// Drops the drive with this letter from the shared list and rebuilds TheList like
        /// AddExternalHDOnDisplay does.
        /// </summary>
        public void RemoveExternalHDFromDisplay(char letter)
        {
            string drLetter = letter + ":";
            DiskInfo removed = new DiskInfo();
            foreach (DiskInfo di in listUSBList)
            {
                // The disk name is matched by its ending " X:", so it is expected to end with a
                // space and the drive letter. If several entries match, the last one is taken.
                if (di.DiskName.EndsWith(" " + drLetter))
                {
                    removed = di;
                }
            }

            listUSBList.Remove(removed);

            List<string> list2 = new List<string>();
            foreach (string str in _listExternalhdid)
            {
                int ind = str.IndexOf(",");

                if (ind > 0)
                {
                    list2.Add(str.Substring(0, ind));
                }
            }

            this.DataContext = null;
            TheList = new ObservableCollection<BoolStringClass>();

            foreach (DiskInfo di in listUSBList)
            {
                TheList.Add(new BoolStringClass()
                {
                    TheText = di.DiskName + "\\",
                    Checked = list2.Contains(di.SerialNumber)
                });
            }

            this.DataContext = this;
        }

        /// <summary>
        /// Index 0 turns the external drive option on and index 1 turns it off. Events raised
        /// before the combo box has loaded are ignored, and marking them handled keeps them from
        /// bubbling to cbFileType's handler.
        /// </summary>
        private void ExternalHD_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            ComboBox currentComboBox = (ComboBox)sender;
            if (!currentComboBox.IsLoaded)
                return;

            int sel = currentComboBox.SelectedIndex;
            _selectedOption = "externalhd";

            if (sel == 1)
            {
                this.DataContext = null;
                _externalhd = false;
            }
            else
            {
                _externalhd = true;

                this.DataContext = null;
                listUSBList = DiskManager.GetCurrentExternalHD();

                List<string> currentlisthdids = new List<string>();
                foreach (string str in _listExternalhdid)
                {
                    int ind = str.IndexOf(",");

                    if (ind > 0)
                    {
                        currentlisthdids.Add(str.Substring(0, ind));
                    }
                }

                var extensionHelper = CurrentUserConfiguration.Extensions;
                // The stored drive entries are reloaded from the configuration here, which
                // replaces any unsaved checkbox changes made to _listExternalhdid.
                _listExternalhdid = extensionHelper.GetExternalHDIds();
                List<string> listext = new List<string>();
                if (_listExternalhdid != null && _listExternalhdid.Count > 0)
                {
                    foreach (var item in _listExternalhdid)
                    {
                        // The serial is the text before the first comma, as in the other readers
                        // of this list.
                        listext.Add(item.Split(',')[0]);
                    }
                }
                if (listUSBList != null && listUSBList.Count > 0)
                {
                    foreach (var extenstionItem in listUSBList)
                    {
                        // Each connected drive not yet stored causes a confirmation dialog. Any
                        // result other than false, including null, adds the drive with today's
                        // date as "serial,day.month.year", without zero padding.
                        if (!listext.Contains(extenstionItem.SerialNumber))
                        {
                            string extonstioncontent = (extenstionItem.VolumeLabel + " " + extenstionItem.DiskName + "\\");
                            var resx = new DialogWindow().ShowDialog(string.Format(DictionaryHelper.TryGetDictionaryLine("ExternalDrivePluggedIn"), extonstioncontent), DialogType.Question, false,
                                DictionaryHelper.TryGetDictionaryLine("GeneralOk"),
                                DictionaryHelper.TryGetDictionaryLine("GeneralCancel"));
                            if (!(resx == false))
                            {
                                _listExternalhdid.Add(extenstionItem.SerialNumber + "," + DateTime.Now.Day.ToString() + "." + DateTime.Now.Month.ToString() + "." + DateTime.Now.Year.ToString());
                            }
                        }

                    }
                }

                this.DataContext = this;
            }
        }

        /// <summary>
        /// Index 0 means "yes" and sets the flag. Like the three handlers below, it only changes
        /// the field, which is saved on OK.
        /// </summary>
        private void cbEmptyFiles_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            int sel = ((ComboBox)sender).SelectedIndex;
            _selectedOption = "emptyfiles";
            if (sel == 0)
            {
                _emptyfiles = true;
            }
            else
            {
                _emptyfiles = false;
            }
        }

        private void cbHiddenFiles_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            int sel = ((ComboBox)sender).SelectedIndex;
            _selectedOption = "hiddenfiles";
            if (sel == 0)
            {
                _hiddenfiles = true;
            }
            else
            {
                _hiddenfiles = false;
            }
        }

        private void cbEmptyExtension_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            int sel = ((ComboBox)sender).SelectedIndex;
            _selectedOption = "emptyextension";
            if (sel == 0)
            {
                _emptyextension = true;
            }
            else
            {
                _emptyextension = false;
            }
        }

        private void cbNetworkDrives_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            int sel = ((ComboBox)sender).SelectedIndex;
            _selectedOption = "networkdrives";
            if (sel == 0)
            {
                _networkdrives = true;
            }
            else
            {
                _networkdrives = false;
            }
        }

        /// <summary>
        /// Attaches the window message hook to the application's main window, or detaches it. The
        /// hook is removed before being added so that repeated calls never register it twice.
        /// Failures, for example when the window has no handle yet, are logged and swallowed.
        /// </summary>
        protected void DetectUSB(bool detectOn)
        {
            Window fileExtensionWindow = Application.Current.MainWindow;
            try
            {
                HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(fileExtensionWindow).Handle);
                if (hwndSource != null)
                {
                    if (detectOn)
                    {
                        hwndSource.RemoveHook(HwndHandler);
                        hwndSource.AddHook(HwndHandler);
                    }
                    else
                    {
                        hwndSource.RemoveHook(HwndHandler);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(String.Format("Exception in DetectUSB: {0}", ex.ToString()), LogDetailLevel.Total);
            }
        }

        /// <summary>
        /// Mirrors the leading fields of the Windows volume broadcast record: size, device type at
        /// byte offset 4, a reserved word, and the unit mask with one bit per drive letter.
        /// </summary>
        public struct DEV_BROADCAST_VOLUME
        {
            public int dbcv_size;
            public int dbcv_devicetype;
            public int dbcv_reserved;
            public int dbcv_unitmask;
        }

        /// <summary>
        /// Reacts to WM_DEVICECHANGE. The device type at offset 4 is read before the whole
        /// structure, so only volume notifications are marshalled. A removal drops that drive from
        /// the displayed list. handled stays false, so the window and other hooks still see every
        /// message.
        /// </summary>
        IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WmDevicechange)
            {
                switch ((int)wparam)
                {
                    case DbtDevicearrival:
                        if (Marshal.ReadInt32(lparam, 4) == DBT_DEVTYP_VOLUME)
                        {
                            DEV_BROADCAST_VOLUME vol = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(lparam, typeof(DEV_BROADCAST_VOLUME));
                            char driveLetter = DriveMaskToLetter(vol.dbcv_unitmask);
                        }
                        break;
                    case DbtDeviceremovecomplete:
                        if (Marshal.ReadInt32(lparam, 4) == DBT_DEVTYP_VOLUME)
                        {
                            DEV_BROADCAST_VOLUME vol = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(lparam, typeof(DEV_BROADCAST_VOLUME));
                            char driveLetter = DriveMaskToLetter(vol.dbcv_unitmask);
                            RemoveExternalHDFromDisplay(driveLetter);
                        }
                        break;
                }
            }
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Gives the letter of the highest set bit in the mask. bit starts at mask / 2, so mask 1
        /// gives pos 0 ('A'). For mask 4 (0b100), bit goes 2, then 1, then 0, giving pos 2 ('C').
        /// Positions past 'Z' yield '?'.
        /// </summary>
        private static char DriveMaskToLetter(int mask)
        {
            int pos = 0;
            int bit = mask / 2;

            while (bit != 0)
            {
                bit = bit / 2;
                pos++;
            }

            if (pos >= "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)
                return '?';

            return "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[pos];
        }

        /// <summary>
        /// Used for a Ctrl+check: replaces the category's selection with all of its defaults and
        /// redraws the checkboxes.
        /// </summary>
        private void CheckAll(ref List<string> list, List<string> defaultList, string option)
        {
            list.Clear();
            list.AddRange(defaultList);
            FillFirstStackPanel(list, option);
        }

        /// <summary>
        /// Used for a Ctrl+uncheck: empties the category's selection and redraws the checkboxes
        /// with none checked.
        /// </summary>
        private void UnCheckAll(ref List<string> list, List<string> defaultList, string option)
        {
            list.Clear();
            FillFirstStackPanel(list, option);
        }

        /// <summary>
        /// Holding Ctrl while checking one box selects the whole category. Otherwise the lowercased
        /// Tag is added once, and a duplicate is never stored.
        /// </summary>
        private void cbZone_Checked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString().ToLower();
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // The list is fetched, refilled in place and then stored back under the same key.
                List<string> tempList = _backupExtensionList[_selectedOption];
                CheckAll(ref tempList, _backupExtensionListDefault[_selectedOption], _selectedOption);
                _backupExtensionList[_selectedOption] = tempList;
            }
            else
            {
                if (!_backupExtensionList[_selectedOption].Contains(checkBoxContent))
                {
                    _backupExtensionList[_selectedOption].Add(checkBoxContent);
                }
            }
        }

        /// <summary>
        /// Holding Ctrl while unchecking one box clears the whole category. Otherwise the
        /// lowercased Tag is removed if present.
        /// </summary>
        private void cbZone_UnChecked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString().ToLower();
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                List<string> tempList = _backupExtensionList[_selectedOption];
                UnCheckAll(ref tempList, _backupExtensionListDefault[_selectedOption], _selectedOption);
                _backupExtensionList[_selectedOption] = tempList;
            }
            else
            {
                if (_backupExtensionList[_selectedOption].Contains(checkBoxContent))
                {
                    _backupExtensionList[_selectedOption].Remove(checkBoxContent);
                }
            }
        }

        /// <summary>
        /// Takes the drive part after the last space of the lowercased Tag and drops the backslash,
        /// so "usb e:\" becomes "e:". It then looks up the serial. The drive is added with today's
        /// date only if the serial is non-empty and not yet stored.
        /// </summary>
        private void cbZoneHD_Checked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString().ToLower();
            string serialNumber = DiskManager.GetSerialNumberFromDriveLetter(checkBoxContent.Substring(checkBoxContent.LastIndexOf(' ') + 1).Replace("\\", ""));

            List<string> list2 = new List<string>();
            foreach (string str in _listExternalhdid)
            {
                int ind = str.IndexOf(",");
                if (ind > 0)
                {
                    list2.Add(str.Substring(0, ind));
                }
            }

            if (list2.IndexOf(serialNumber) == -1 && serialNumber != "")
            {
                _listExternalhdid.Add(serialNumber + "," + DateTime.Now.Day.ToString() + "." + DateTime.Now.Month.ToString() + "." + DateTime.Now.Year.ToString());
            }
        }

        private void cbZoneHD_UnChecked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString().ToLower();
            string serialNumber = DiskManager.GetSerialNumberFromDriveLetter(checkBoxContent.Substring(checkBoxContent.LastIndexOf(' ') + 1).Replace("\\", ""));
            List<string> list2 = new List<string>();
            foreach (string str in _listExternalhdid)
            {
                int ind = str.IndexOf(",");

                if (ind > 0)
                {
                    list2.Add(str.Substring(0, ind));
                }
            }
            // The position found among the parsed serials is removed from _listExternalhdid. The
            // two match while every stored entry has a serial before its comma.
            int indexOf = list2.IndexOf(serialNumber);
            if (indexOf != -1)
            {
                _listExternalhdid.RemoveAt(indexOf);
            }
        }

        /// <summary>
        /// Tag holds the full path, compared case-sensitively. With Ctrl held, all paths are
        /// restored and every row is marked checked; DataContext is reset because the rows raise no
        /// change notifications.
        /// </summary>
        private void cbFileZone_Checked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString();
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _includedFilePaths.Clear();
                _includedFilePaths.AddRange(_includedFilePathsFull);
                this.DataContext = null;
                foreach (BoolStringClass boolString in TheFilesList)
                {
                    boolString.Checked = true;
                }
                this.DataContext = this;
            }
            else
            {
                if (!_includedFilePaths.Contains(checkBoxContent))
                {
                    _includedFilePaths.Add(checkBoxContent);
                }
            }
        }

        /// <summary>
        /// With Ctrl held, the working path list is emptied and every row is unchecked. Otherwise
        /// only this path is removed.
        /// </summary>
        private void cbFileZone_UnChecked(object sender, RoutedEventArgs e)
        {
            string checkBoxContent = ((CheckBox)sender).Tag.ToString();
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _includedFilePaths.Clear();
                this.DataContext = null;
                foreach (BoolStringClass boolString in TheFilesList)
                {
                    boolString.Checked = false;
                }
                this.DataContext = this;
            }
            else
            {
                if (_includedFilePaths.Contains(checkBoxContent))
                {
                    _includedFilePaths.Remove(checkBoxContent);
                }
            }
        }

        /// <summary>
        /// Return if the string contains not usable chars
        /// </summary>
        public static bool StringHasInvalidChars(string path)
        {
            // Null or empty input counts as having no invalid characters.
            if (string.IsNullOrEmpty(path))
                return false;
            var invalidPathChars = Path.GetInvalidPathChars();
            return !(path.IndexOfAny(invalidPathChars) < 0);
        }

        #region ExtensionLogic

        /// <summary>
        /// Rebuilds only the "additional" list from the typed text; category lists are only added
        /// to, never cleared. Text is lowercased and split on comma, semicolon or newline, then
        /// each piece is trimmed. A piece must start with '.', have at least one more character and
        /// contain no invalid path characters. For ".JPG; .xyz, doc": ".jpg" joins the first
        /// default category listing it, if any; ".xyz" goes to "additional"; "doc" is dropped for
        /// lacking a dot.
        /// </summary>
        public void ParseExtension(string text)
        {
            _backupExtensionList["additional"].Clear();
            if (string.IsNullOrEmpty(text))
                return;
            string[] exts = text.ToLower().Split(new char[3]
            {
                ',',
                ';',
                '\n'
            }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < exts.Length; ++index)
            {
                string theExt = exts[index].Trim();
                if (!StringHasInvalidChars(theExt) && theExt[0] == '.' && theExt.Length > 1)
                {
                    var anyTimesFound = false;
                    // Categories are searched in dictionary order and the search stops at the
                    // first category containing the extension, so an extension is added to at most
                    // one category.
                    foreach (KeyValuePair<string, List<string>> keyValuePair in _backupExtensionListDefault)
                    {
                        if (keyValuePair.Value.Contains(theExt, StringComparer.OrdinalIgnoreCase))
                        {
                            anyTimesFound = true;
                            var checkExts = _backupExtensionList[keyValuePair.Key];
                            if (checkExts != null && !checkExts.Contains(theExt, StringComparer.OrdinalIgnoreCase))
                                checkExts.Add(theExt);
                            break;
                        }
                    }
                    if (!anyTimesFound)
                        _backupExtensionList["additional"].Add(theExt);
                }
            }
        }

        /// <summary>
        /// Saves the working state. Parsing runs first, so recognised typed extensions reach their
        /// categories before the lists are sent. Network credentials are stored only while network
        /// drives are on. With external drives off, the drive list is emptied before sending. The
        /// final reload makes the view match what was stored.
        /// </summary>
        private void ChangeSettingsByExtensions()
        {
            ParseExtension(tbCustom.Text);
            ExtensionsHelper extensionHelper = CurrentUserConfiguration.Extensions;
            extensionHelper.IsNeedToBackupEmptyFiles = _emptyfiles;
            extensionHelper.IsNeedToBackupHiddenFiles = _hiddenfiles;
            extensionHelper.IsNeedToBackupEmptyExtension = _emptyextension;
            extensionHelper.IsNeedToBackupNetworkDrives = _networkdrives;
            if (_networkdrives)
            {
                extensionHelper.NetworkUserName = tbNetworkUserName.Text;
                SecureString password = Security.ToSecureString(tbNetworkPassword.Text);
                extensionHelper.NetworkPassword = Security.EncryptSecureString(password);
            }


            extensionHelper.IsBackupExternalhd = _externalhd;
            if (!_externalhd)
                _listExternalhdid.Clear();
            CommunicationManager.ApplyNewBackupExtensionSettings(_listExternalhdid, _backupExtensionList, _includedFilePaths, _externalhd);
            ScanSystemStaticClass.RunNewsDevicesAnync(CurrentUserConfiguration);
            AddDataToTextBlock();
        }


        /// <summary>
        /// Raised after the button clicks; OK saves first, while Cancel writes nothing.
        /// </summary>
        public event EventHandler CancelButtonClick;
        public event EventHandler OKButtonClick;

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            if (CancelButtonClick != null)
            {
                CancelButtonClick(sender, e);
            }
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            // Settings are saved before subscribers hear about OK, so they see the new
            // configuration.
            ChangeSettingsByExtensions();
            if (OKButtonClick != null)
            {
                OKButtonClick(sender, e);
            }
        }
        #endregion
    }
}
