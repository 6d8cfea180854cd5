/*
 * Shows what the current user's backup configuration leaves out (extension categories, file flags,
 * a size limit, excluded folders) and lets the user open popups that change folder, extension or
 * size settings. AddDataToTextBlock copies configuration values into private fields and rebuilds
 * NotBackupListView from them. Clicking a row routes by its tag to one of three Open*Settings
 * methods, each placing a new child control in gPopup whose OK handler rebuilds the list and
 * closes the popup. The folder OK handler also reconciles attached external drives against the
 * stored drive IDs and rewrites drive and UNC prefixes before handing the lists to
 * CommunicationManager and starting a device scan. The child control fields keep their last
 * instance after the popup closes, and a set folder control is read by later list rebuilds.
 */
using Backup;
using Common.FileOperations;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Communication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DrariZo.UserControls.BackupControls
{
    /// <summary>
    /// Interaction logic for BackupSettingControl.xaml
    /// </summary>
    public partial class BackupSettingControl : UserControl
    {
        /// <summary>
        /// Maps a category name to its extensions. AddDataToTextBlock indexes the keys picture,
        /// video, email, music, diskimages, compressedfiles, backup, temporary, binary and
        /// additional directly, so a dictionary missing any of them throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, List<string>> _backupExtensionList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Flag copied from configuration in AddDataToTextBlock; when false, the matching excluded
        /// row is added to the list.
        /// </summary>
        private bool _externalhd;
        private bool _emptyfiles;
        private bool _hiddenfiles;
        private bool _emptyextension;
        private bool _networkdrives;
        /// <summary>
        /// Maximum file size in bytes from configuration; SizeDisplay and SizeCoefficient are
        /// derived from it, and a value of zero or less adds no size row.
        /// </summary>
        public long Size;
        public long SizeDisplay;
        public string SizeCoefficient;
        /// <summary>
        /// Stored external drive IDs captured when the list is built, later passed unchanged to
        /// ApplyNewBackupFolderSettings.
        /// </summary>
        private List<string> _listExternalhdid = new List<string>();
        /// <summary>
        /// System directories used to sort excluded folders into the system and miscellaneous rows.
        /// </summary>
        private readonly List<string> _listSystemDirectories = new List<string>();

        /// <summary>
        /// Once a folder popup has been opened, AddDataToTextBlock takes excluded folders from this
        /// control instead of from configuration.
        /// </summary>
        public FileSelectionControl _fileSelecionControl;
        public FileExtensionControl _fileExtensionControl;
        public FileSizeControl _fileSizeControl;

        public event EventHandler CloseButtonClick;

        /// <summary>
        /// Runs before the constructor body; ChangeSettingsByFolders_Click refreshes it so drives
        /// attached later are seen.
        /// </summary>
        private List<Common.Util.DiskInfo> UsbList = Common.Util.DiskManager.GetCurrentExternalHD();

        public BackupSettingControl()
        {
            // Exclusions are loaded before the system directories and the list are read from
            // configuration.
            CommunicationManager.LoadExclusions();
            _listSystemDirectories = ExtensionsHelper.GetSysNotBackupDirectories();
            // Must run before AddDataToTextBlock, which fills the NotBackupListView declared in
            // XAML.
            InitializeComponent();
            AddDataToTextBlock(firsttime: true, updateCurrentSettings: false);
        }

        /// <summary>
        /// Hides the close button and left-aligns and greys the title; any exception is logged, not
        /// rethrown.
        /// </summary>
        public void SetViewForWizard()      //For first time runinng
        {
            try
            {
                btnClose.Visibility = Visibility.Collapsed;
                tbMainTitle.HorizontalAlignment = HorizontalAlignment.Left;
                tbMainTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#908b8b"));
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in BackupSettingsCtrl.SetViewForWizard: {0}", e.ToString()), Common.Logger.LogDetailLevel.ERR);
            }
        }

        /// <summary>
        /// The tag picks the popup NotBackupListView_MouseClick opens. FindResource throws if the
        /// NormalListBoxItem style cannot be found.
        /// </summary>
        private ListBoxItem CreateListViewItem(string tag, string content)
        {
            ListBoxItem item = new ListBoxItem();
            item.Tag = tag;
            item.Content = content;
            item.Style = (Style)this.FindResource("NormalListBoxItem");
            item.PreviewMouseLeftButtonDown += NotBackupListView_MouseClick;
            return item;
        }

        /// <summary>
        /// Tag size opens the size popup, systemfolders and miscfolders open the folder popup, and
        /// every other tag (a category, a flag, externalhd or additional) is passed to
        /// FileExtensionControl.
        /// </summary>
        private void NotBackupListView_MouseClick(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListBoxItem;
            if (item?.Tag != null)
            {
                var tag = item.Tag.ToString();
                if (tag == "size") OpenSizeSettings();
                else if (tag == "systemfolders" || tag == "miscfolders") OpenFolderSettings();
                else OpenFileSettings(tag);
            }

            // Every row is deselected afterwards so no row stays highlighted behind the popup.
            foreach (ListBoxItem item1 in NotBackupListView.Items)
                item1.IsSelected = false;
        }

        /// <summary>
        /// Only the call with firsttime true and updateCurrentSettings false reloads the fields;
        /// with updateCurrentSettings true the dictionary is just cleared and the method returns
        /// before touching the list. Every call shown passes true and false.
        /// </summary>
        private void AddDataToTextBlock(bool firsttime, bool updateCurrentSettings)
        {
            ExtensionsHelper ex = Common.Systems.Configuration.CurrentUserConfiguration.Extensions;
            if (firsttime && !updateCurrentSettings)
            {
                _listExternalhdid = ex.GetExternalHDIds();
                _externalhd = ex.IsBackupExternalhd;
                _emptyfiles = ex.IsNeedToBackupEmptyFiles;
                _hiddenfiles = ex.IsNeedToBackupHiddenFiles;
                _emptyextension = ex.IsNeedToBackupEmptyExtension;
                _networkdrives = ex.IsNeedToBackupNetworkDrives;
                Size = ex.MaxSize;
                // 1073741824 bytes is 1 GiB and 1048576 is 1 MiB. Integer division truncates:
                // 524288000 shows 500 MB, 1610612736 shows 1 GB, and anything under 1048576 shows
                // 0 MB.
                if (Size < 1073741824)
                {
                    SizeDisplay = Size / 1048576;
                    SizeCoefficient = "MB";
                }
                else
                {
                    SizeDisplay = Size / 1073741824;
                    SizeCoefficient = "GB";
                }
            }

            // With updateCurrentSettings true the dictionary is left empty here.
            _backupExtensionList.Clear();
            if (!updateCurrentSettings)
            {
                _backupExtensionList = ex.GetExtensionsWithCategory();
            }

            if (updateCurrentSettings) return;

            // Cleared so a rebuild does not duplicate rows; the order of the Add calls below is
            // the display order.
            NotBackupListView.Items.Clear();

            if (_backupExtensionList["picture"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("picture", DictionaryHelper.TryGetDictionaryLine("BackupSetupPicture")));
            }
            if (_backupExtensionList["video"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("video", DictionaryHelper.TryGetDictionaryLine("BackupSetupVideo")));
            }
            if (_backupExtensionList["email"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("email", DictionaryHelper.TryGetDictionaryLine("BackupSetupEmail")));
            }
            if (_backupExtensionList["music"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("music", DictionaryHelper.TryGetDictionaryLine("BackupSetupMusic")));
            }
            // Shown when external drives are not backed up and LicenseSpace is not -1.
            if (!_externalhd && Common.Systems.Configuration.CurrentUserConfiguration.PersonalSettings.LicenseSpace != -1)
            {
                NotBackupListView.Items.Add(CreateListViewItem("externalhd", DictionaryHelper.TryGetDictionaryLine("BackupSetupExternalHD")));
            }
            if (_backupExtensionList["diskimages"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("diskimages", DictionaryHelper.TryGetDictionaryLine("BackupSetupDiskImages")));
            }
            if (_backupExtensionList["compressedfiles"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("compressedfiles", DictionaryHelper.TryGetDictionaryLine("BackupSetupCompressed")));
            }
            if (_backupExtensionList["backup"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("backup", DictionaryHelper.TryGetDictionaryLine("BackupSetupFileTypes")));
            }
            if (_backupExtensionList["temporary"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("temporary", DictionaryHelper.TryGetDictionaryLine("BackupSetupTemporaryFiles")));
            }
            if (_backupExtensionList["binary"].Count > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("binary", DictionaryHelper.TryGetDictionaryLine("BackupSetupBinaries")));
            }
            if (!_emptyfiles)
            {
                NotBackupListView.Items.Add(CreateListViewItem("emptyfiles", DictionaryHelper.TryGetDictionaryLine("BackupSetupEmptyFiles")));
            }
            if (!_hiddenfiles)
            {
                NotBackupListView.Items.Add(CreateListViewItem("hiddenfiles", DictionaryHelper.TryGetDictionaryLine("BackupSetupHiddenFiles")));
            }
            if (!_emptyextension)
            {
                NotBackupListView.Items.Add(CreateListViewItem("emptyextension", DictionaryHelper.TryGetDictionaryLine("BackupSetupEmptyExtension")));
            }
            if (_backupExtensionList["additional"].Count > 0)
            {
                // One row per additional extension, all sharing the tag additional, with text
                // formed as the extension, a dash and a localized suffix.
                foreach (string item in _backupExtensionList["additional"])
                {
                    NotBackupListView.Items.Add(CreateListViewItem("additional", item + "-" + DictionaryHelper.TryGetDictionaryLine("BackupSetupFiles")));
                }
            }
            // Shown only for a positive limit, using the truncated value and unit computed above.
            if (Size > 0)
            {
                NotBackupListView.Items.Add(CreateListViewItem("size", DictionaryHelper.TryGetDictionaryLine("BackupSetupFileLarger") + " " + SizeDisplay.ToString() + " " + SizeCoefficient));
            }

            List<string> selectedFolders = new List<string>();
            // Duplicates from the popup are removed; without a popup the configuration list is
            // used as returned.
            if (_fileSelecionControl != null)
            {
                var nsf = _fileSelecionControl.GetSelectedFolders();
                selectedFolders.AddRange(nsf);
                selectedFolders = selectedFolders.Distinct().ToList();
            }
            else
            {
                selectedFolders = Common.Systems.Configuration
                                .CurrentUserConfiguration.Extensions.NotBackupFolders;
            }

            // The system row appears if any excluded folder is a listed system directory or the
            // root of the drive holding ApplicationData, for example C:\ when that folder is on
            // drive C.
            if (selectedFolders.Intersect(_listSystemDirectories).Any()
                || selectedFolders.Contains(Directory.GetDirectoryRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))))
            {
                NotBackupListView.Items.Add(CreateListViewItem("systemfolders", DictionaryHelper.TryGetDictionaryLine("BackupSetupSystemFolders")));
            }

            // The miscellaneous row appears if any excluded folder is not a listed system
            // directory, so both rows can appear together and a drive root can trigger both.
            if (selectedFolders.Except(_listSystemDirectories).Any())
            {
                NotBackupListView.Items.Add(CreateListViewItem("miscfolders", DictionaryHelper.TryGetDictionaryLine("BackupSetupMiscFolders")));
            }
        }

        /// <summary>
        /// Forwards the original sender and arguments to subscribers, if any.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseButtonClick != null) CloseButtonClick(sender, e);
        }

        /// <summary>
        /// Toggles the add menu between Visible and Hidden.
        /// </summary>
        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            if (dpMenu.Visibility == Visibility.Visible)
                dpMenu.Visibility = Visibility.Hidden;
            else
                dpMenu.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// gHide is shown and gPopup holds at most one child, so opening a popup replaces any
        /// previous one.
        /// </summary>
        private void OpenPopup(Control popupControl)
        {
            gHide.Visibility = Visibility.Visible;
            gPopup.Children.Clear();
            gPopup.Children.Add(popupControl);
        }

        /// <summary>
        /// Unchecks all three toggle buttons.
        /// </summary>
        public void UnCheckedToggleButtons(ToggleButton tb)
        {
            Folder.IsChecked = false;
            FileFilter.IsChecked = false;
            FileSize.IsChecked = false;
        }

        private void OpenFolderSettings()
        {
            UnCheckedToggleButtons(Folder);
            dpMenu.Visibility = Visibility.Hidden;

            this.DataContext = null;

            // A new instance replaces the previous one on every open, and the field then drives
            // later list rebuilds.
            _fileSelecionControl = new FileSelectionControl();
            _fileSelecionControl.CancelButtonClick += ClosePopup;
            _fileSelecionControl.OKButtonClick += ChangeSettingsByFolders_Click;

            gPopup.Width = 370;
            gPopup.Height = 390;
            OpenPopup(_fileSelecionControl);
        }

        private void OpenFileSettings(string tag = "")
        {
            UnCheckedToggleButtons(FileFilter);
            dpMenu.Visibility = Visibility.Hidden;

            // The toolbar path passes an empty tag; a list row passes its own tag.
            _fileExtensionControl = new FileExtensionControl(tag);
            _fileExtensionControl.CancelButtonClick += ClosePopup;
            _fileExtensionControl.OKButtonClick += ChangeSettingsByExtensions_Click;

            gPopup.Width = 400;
            gPopup.Height = 370;
            OpenPopup(_fileExtensionControl);
        }

        private void OpenSizeSettings()
        {
            UnCheckedToggleButtons(FileSize);
            dpMenu.Visibility = Visibility.Hidden;

            _fileSizeControl = new FileSizeControl();
            _fileSizeControl.CancelButtonClick += ClosePopup;
            _fileSizeControl.OKButtonClick += ChangeSettingsBySize_Click;

            gPopup.Width = 280;
            gPopup.Height = 150;
            OpenPopup(_fileSizeControl);
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSettings();
        }

        private void FileFilter_Click(object sender, RoutedEventArgs e)
        {
            OpenFileSettings();
        }

        private void FileSize_Click(object sender, RoutedEventArgs e)
        {
            OpenSizeSettings();
        }

        /// <summary>
        /// Hides the overlay and removes the child; the overload below adapts it to the
        /// EventHandler signature.
        /// </summary>
        private void ClosePopup()
        {
            gHide.Visibility = Visibility.Hidden;
            gPopup.Children.Clear();
        }
        private void ClosePopup(object sender, EventArgs eventArgs)
        {
            ClosePopup();
        }

        /// <summary>
        /// Reconciles external drives, normalizes paths, saves folder settings, rebuilds the list,
        /// then always starts a device scan and closes the popup.
        /// </summary>
        private void ChangeSettingsByFolders_Click(object sender, EventArgs e)
        {
            try
            {
                // Re-read so drives attached or removed while the popup was open are included.
                UsbList = Common.Util.DiskManager.GetCurrentExternalHD();
                List<string> selectedExceptions = _fileSelecionControl.GetExceptions();
                List<string> selectedFolders = _fileSelecionControl.GetSelectedFolders();
                selectedFolders = selectedFolders.Distinct().ToList();

                var extensions = Configuration.CurrentUserConfiguration.Extensions;

                List<string> alreadyBackupUsb = extensions.GetExternalHDIdsWithoutDate();
                // Copy taken before any change so the original IDs reach
                // ApplyNewBackupFolderSettings.
                List<string> saveAlreadyBackupUsb = new List<string>(alreadyBackupUsb);

                List<string> newUsb = new List<string>();
                List<string> removedUsb = new List<string>();

                foreach (Common.Util.DiskInfo disk in UsbList)
                {
                    // For a drive not yet stored: an entry of the form serial,day.month.year (no
                    // zero padding) is queued unless the drive root is selected with no exception
                    // under it, in which case the root is dropped from the folders.
                    if (!alreadyBackupUsb.Contains(disk.SerialNumber))
                    {
                        //kulso, nincs benne a neve sem a kivetelekben
                        if (!selectedFolders.Contains(disk.DiskName) && !selectedExceptions.Any(s => s.StartsWith(disk.DiskName)))
                        {
                            // If neither condition applies, the drive is selected with no
                            // exception and no entry is added.
                            newUsb.Add(disk.SerialNumber + "," + DateTime.Now.Day.ToString() + "."
                                    + DateTime.Now.Month.ToString() + "." + DateTime.Now.Year.ToString());
                        }

                        //kulso, benne van a neve a kivetelekben
                        if (selectedExceptions.Any(s => s.StartsWith(disk.DiskName)))
                        {
                            newUsb.Add(disk.SerialNumber + "," + DateTime.Now.Day.ToString() + "."
                                    + DateTime.Now.Month.ToString() + "." + DateTime.Now.Year.ToString());
                        }

                        if (selectedFolders.Contains(disk.DiskName) && !selectedExceptions.Any(s => s.StartsWith(disk.DiskName)))
                        { 
                            selectedFolders.Remove(disk.DiskName);
                        }
                    }
                    else
                    {
                        // A stored drive whose root is now selected with no exception under it is
                        // queued for removal, and its root is dropped from the folders.
                        if (selectedFolders.Contains(disk.DiskName) && !selectedExceptions.Any(s => s.StartsWith(disk.DiskName)))
                        {
                            removedUsb.Add(disk.SerialNumber);
                            selectedFolders.Remove(disk.DiskName);
                        }
                    }
                    
                }

                if (newUsb.Count > 0 || removedUsb.Count > 0)
                {
                    // Re-read with dates so new entries, which also carry dates, join entries of
                    // the same shape.
                    alreadyBackupUsb = extensions.GetExternalHDIds();
                    if (newUsb.Count > 0)
                    {
                        alreadyBackupUsb.AddRange(newUsb);
                    }

                    if (removedUsb.Count > 0)
                    {
                        foreach (string s in removedUsb)
                        {
                            // Only the first entry whose text begins with the serial plus a comma
                            // is removed for each queued serial.
                            if (alreadyBackupUsb.Any(x => x.StartsWith(s + ",")))
                                alreadyBackupUsb.Remove(alreadyBackupUsb.FirstOrDefault(x => x.StartsWith(s + ",")));
                        }
                    }

                    // The flag is refreshed from configuration and sent with the updated drive
                    // list.
                    _externalhd = extensions.IsBackupExternalhd;
                    CommunicationManager.ApplyNewBackupExtensionSettingsForExternalDrivesOnly(alreadyBackupUsb, _externalhd);
                }

                foreach (Common.Util.DiskInfo disk in UsbList)
                {
                    // Paths starting with a drive name get every occurrence of that name replaced
                    // by the serial plus a colon and backslash; with DiskName E:\ and serial S1,
                    // E:\Docs becomes S1:\Docs.
                    selectedExceptions = selectedExceptions.Select(s => s.StartsWith(disk.DiskName) ? s.Replace(disk.DiskName, disk.SerialNumber + ":\\") : s).ToList();
                    selectedFolders = selectedFolders.Select(s => s.StartsWith(disk.DiskName) ? s.Replace(disk.DiskName, disk.SerialNumber + ":\\") : s).ToList();
                }

                foreach (Common.Util.NetworkDrive drive in Common.Util.NetworkDriveStaticClass.GetNetworkDrives())
                {
                    // A UNC prefix becomes the mapped drive name with backslashes removed; with
                    // UNCPath \\srv\share and DiskName Z:\, \\srv\share\a becomes Z:\a.
                    selectedExceptions = selectedExceptions.Select(s => s.StartsWith(drive.UNCPath) ? s.Replace(drive.UNCPath, drive.DiskName.Replace("\\", "")) : s).ToList();
                    selectedFolders = selectedFolders.Select(s => s.StartsWith(drive.UNCPath) ? s.Replace(drive.UNCPath, drive.DiskName.Replace("\\", "")) : s).ToList();
                }

                // Bare drive names gain a backslash, so Z: becomes Z:\. Replace acts on every
                // colon, but a string ending in one here is normally just a drive name.
                selectedExceptions = selectedExceptions.Select(s => s.EndsWith(":") ? s.Replace(":", ":\\") : s).ToList();
                selectedFolders = selectedFolders.Select(s => s.EndsWith(":") ? s.Replace(":", ":\\") : s).ToList();

                // Both lists are sorted before they are sent.
                selectedExceptions.Sort();
                selectedFolders.Sort();

                CommunicationManager.ApplyNewBackupFolderSettings(selectedExceptions, selectedFolders, _listExternalhdid, saveAlreadyBackupUsb);
                // The rebuild takes folders from the still-set popup control, which returns its
                // own unconverted paths.
                AddDataToTextBlock(firsttime: true, updateCurrentSettings: false);
            }
            catch (Exception ex)
            {
                // Failures are logged only; the scan and close below still run.
                LogWriter.LogEntry(string.Format("Exception in BackupSettingsCtrl.ChangeSettingsByFolders_Click: {0}", ex.ToString()), Common.Logger.LogDetailLevel.ERR);
            }
            
            ScanSystemStaticClass.RunNewsDevicesAnync(Configuration.CurrentUserConfiguration);
            ClosePopup();
        }
        /// <summary>
        /// The extension popup's OK handler rebuilds the list from configuration and closes the
        /// popup.
        /// </summary>
        private void ChangeSettingsByExtensions_Click(object sender, EventArgs e)
        {
            AddDataToTextBlock(firsttime: true, updateCurrentSettings: false);
            ClosePopup();
        }
        /// <summary>
        /// The size popup's OK handler reloads Size and its display values, rebuilds the list and
        /// closes the popup.
        /// </summary>
        private void ChangeSettingsBySize_Click(object sender, EventArgs e)
        {
            AddDataToTextBlock(firsttime: true, updateCurrentSettings: false);
            ClosePopup();
        }
    }
}
