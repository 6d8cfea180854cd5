/*
 * Chooses or creates the device this installation registers as, then registers it with the server
 * and sends exclusions plus the serial number and computer UUID. The constructor can finish on its
 * own: with no known devices it registers one named after the machine, and with a device limit of
 * one it registers the first listed device; on success it sets NotNeeded and skips the UI setup.
 * Otherwise the radio buttons, the device list and the name box all update _selectedDevice,
 * FillSelectedDevice shows it, and btnNext_Click registers it.
 */
using Common;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Common.Util.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DrariZo.SetupWizard
{
    public partial class SelectDeviceControl : UserControl
    {        
        /// <summary>
        /// Becomes true only when the constructor registered a device by itself, leaving the page
        /// nothing to ask.
        /// </summary>
        public bool NotNeeded = false;
        /// <summary>
        /// This delegate hides System.EventHandler inside the class; its bool is true when an
        /// existing device was chosen rather than a new one.
        /// </summary>
        public delegate void EventHandler(bool showRestore);
        public event EventHandler BtnNextClick;

        /// <summary>
        /// Static, so all instances share it and each constructor replaces it; IsFirstInstallation
        /// reads it.
        /// </summary>
        static List<DeviceInfo> _deviceInfoList = new List<DeviceInfo>();
        /// <summary>
        /// The device Next will register; null means nothing valid is chosen and Next refuses.
        /// </summary>
        DeviceInfo _selectedDevice = null;

        public SelectDeviceControl()
        {
            InitializeComponent();

            _deviceInfoList = Configuration.Values.UserDevices;
            // No known devices: register one named after the machine without asking.
            if (_deviceInfoList == null || _deviceInfoList.Count == 0)
            {
                //no devices in configuralionXml and complete installtion without device selection
                _selectedDevice = new DeviceInfo() { Name = WindowsUserManager.FullMachineName };
                if (Communication.CommunicationManager.RegisterDevice(_selectedDevice))
                {
                    Communication.CommunicationManager.SendExclusions();
                    Communication.CommunicationManager.Server.SendSerialNumbers(
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.SerialNumber,
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.ComputerUUID);
                    // The early return leaves the list and labels unfilled, so the caller has to
                    // check NotNeeded.
                    NotNeeded = true;
                    return;
                }
                else
                {
                    // On failure the constructor goes on to build the normal page, so the user can
                    // still add a device by hand.
                    CommonEvents.FireCommonDialog(
                        Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardServerError"), CommonEvents.DialogType.Error);
                }
            }
            else if (Configuration.Values.MaxDevicesCount == 1)
            {
                // With a limit of one device there is nothing to choose, so the first listed
                // device is reused.
                _selectedDevice = _deviceInfoList[0];
                if (Communication.CommunicationManager.RegisterDevice(_selectedDevice))
                {
                    Communication.CommunicationManager.SendExclusions();
                    Communication.CommunicationManager.Server.SendSerialNumbers(
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.SerialNumber,
                        Configuration.CurrentUserConfiguration.PersonalAccountSettings.ComputerUUID);
                    NotNeeded = true;
                    return;
                }
                else
                {
                    CommonEvents.FireCommonDialog(
                        Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardServerError"), CommonEvents.DialogType.Error);
                }
            }

            tbDeviceInUse.Text = string.Format(
                Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardDevicesInUse"), Configuration.Values.UsedDeviceCount, Configuration.Values.MaxDevicesCount);
            // A maximum of zero or less counts as unlimited. Example: 3 used of 5 shows the name
            // box and enables adding; 5 of 5 hides it and shows the licence message.
            if (Configuration.Values.UsedDeviceCount < Configuration.Values.MaxDevicesCount || Configuration.Values.MaxDevicesCount <= 0)
            {
                tbNewDeviceName.Visibility = Visibility.Visible;
                tbNewDeviceNameTitle.Visibility = Visibility.Visible;
                tbLicenseDoesNotAllowCreateNewDevices.Visibility = Visibility.Collapsed;
                rbAddNewDevice.IsEnabled = true;
            }
            else
            {
                tbNewDeviceName.Visibility = Visibility.Collapsed;
                tbNewDeviceNameTitle.Visibility = Visibility.Collapsed;
                tbLicenseDoesNotAllowCreateNewDevices.Visibility = Visibility.Visible;
                rbAddNewDevice.IsEnabled = false;
            }

            // An empty but non-null list, left after a failed automatic registration, also lands
            // here and shows no items.
            if (_deviceInfoList != null)
            {
                // The device the configuration reports as current is preselected if its Id is in
                // the list.
                _selectedDevice = Configuration.Values.TryGetCurrentDevice();
                foreach (DeviceInfo dev in _deviceInfoList)
                {
                    lvDevices.Items.Add(CreateListViewItem(dev.Id, dev.Name));
                    if (_selectedDevice != null && dev.Id.Equals(_selectedDevice.Id))
                    {
                        // The item was just appended, so its index is Count - 1.
                        lvDevices.SelectedIndex = lvDevices.Items.Count - 1;
                        FillSelectedDevice();
                    }
                }
                rbChooseDevice.IsChecked = true;
            }
            else
            {
                // No list at all: choosing is impossible, so the page starts in add-new mode.
                rbChooseDevice.Content = Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardDevicesNotFound");
                rbChooseDevice.IsEnabled = false;
                rbAddNewDevice.IsChecked = true;
            }
        }

        /// <summary>
        /// True when the configuration had no devices; since the list is static, it reflects the
        /// most recently constructed instance.
        /// </summary>
        public bool IsFirstInstallation()
        {
            return (_deviceInfoList == null || _deviceInfoList.Count == 0);
        }

        /// <summary>
        /// Copies _selectedDevice into the detail fields; with no selection it blanks them and
        /// shows the no-device image.
        /// </summary>
        private void FillSelectedDevice()
        {
            if (_selectedDevice == null)
            {
                tbDeviceName.Text = tbComputerName.Text = tbSerialNumber.Text = tbComputerUUID.Text = tbDeviceType.Text = string.Empty;
                imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/NoDevices.png",
                        UriKind.RelativeOrAbsolute));
            }
            else
            {
                tbLabelComputerName.Text = "Computer name:";
                tbLabelDeviceName.Text = "Device name:";
                tbLabelSerialNumber.Text = "Serial number:";
                tbLabelComputerUUID.Text = "Computer UUID:";
                tbDeviceName.Text = _selectedDevice.Name;
                tbComputerName.Text = _selectedDevice.ComputerName;
                tbSerialNumber.Text = _selectedDevice.SerialNumber;
                tbComputerUUID.Text = _selectedDevice.ComputerUUID;
                DeviceType type = _selectedDevice.DeviceType;
                // SetImage may overwrite this text, as it does for the AD type.
                tbDeviceType.Text = type.ToString();
                SetImage(type);
            }
        }

        private ListViewItem CreateListViewItem(string tag, string content)
        {
            // The Tag keeps the device Id so lvDevices_SelectionChanged can map the item back to
            // its DeviceInfo.
            return new ListViewItem() { Tag = tag, Content = content, Style = (Style)FindResource("NormalListBoxItem") };
        }

        /// <summary>
        /// Also called directly with null arguments by rbAddNewDevice_Checked; the arguments are
        /// never read.
        /// </summary>
        private void tbNewDeviceName_KeyUp(object sender, KeyEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(tbNewDeviceName.Text) )
            {
                // Deselection comes first, so any selection-change handling that clears
                // _selectedDevice runs before the new device is set below.
                foreach (ListBoxItem lbItem in lvDevices.Items)                {
                    lbItem.IsSelected = false;
                }
                _selectedDevice = new DeviceInfo() { Name = tbNewDeviceName.Text };
                _selectedDevice.UpdateFields();
            }
            else
            {
                // A blank or whitespace-only name leaves nothing selected.
                _selectedDevice = null;
            }
            FillSelectedDevice();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Every exit path enables the button again, so it stays disabled only while one
            // attempt runs.
            btnNext.IsEnabled = false;

            // Refuses when nothing is chosen, or when the list has no selection and the name box
            // is blank after trimming.
            if (_selectedDevice == null || (lvDevices.SelectedItems.Count == 0 && tbNewDeviceName.Text.Trim() == ""))
            {
                CommonEvents.FireCommonDialog(Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardRegisterDeviceEmpty"), CommonEvents.DialogType.Error);
                btnNext.IsEnabled = true;
                return;
            }

            // Applies only in add-new mode: a name that matches an existing one, ignoring case
            // under the current culture, is refused, so "Office-PC" clashes with "office-pc".
            if (_deviceInfoList != null && _deviceInfoList.Any(x => string.Equals(x.Name, _selectedDevice.Name, StringComparison.CurrentCultureIgnoreCase)) && rbAddNewDevice.IsChecked == true)
            {
                CommonEvents.FireCommonDialog(Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardRegisterDeviceNameError"), CommonEvents.DialogType.Error);
                btnNext.IsEnabled = true;
                return;
            }

            // On failure the page stays open with an error, so the user can retry with the same
            // choice.
            if (Communication.CommunicationManager.RegisterDevice(_selectedDevice))
            {
                Communication.CommunicationManager.SendExclusions();
                Communication.CommunicationManager.Server.SendSerialNumbers(
                    Configuration.CurrentUserConfiguration.PersonalAccountSettings.SerialNumber,
                    Configuration.CurrentUserConfiguration.PersonalAccountSettings.ComputerUUID
                    );
                BtnNextClick(rbChooseDevice.IsChecked == true);
            }
            else
            {
                CommonEvents.FireCommonDialog(Common.Localization.DictionaryHelper.TryGetDictionaryLine("WizardServerError"), CommonEvents.DialogType.Error);
            }
            btnNext.IsEnabled = true;
        }

        /// <summary>
        /// Shows the logo for the device type; a type outside the switch leaves the previous image
        /// in place.
        /// </summary>
        private void SetImage(DeviceType dt)
        {
            imgDevice.Visibility = Visibility.Visible;
            switch (dt)
            {
                case DeviceType.AD:
                    tbDeviceType.Text = "Active Directory";
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/AD.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.Windows:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Windows.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.WindowsPhone:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/WindowsPhone.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.MacBook:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/MacOS.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.iPhone:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/iOS.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.Android:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Android.png", UriKind.RelativeOrAbsolute));
                    break;
                case DeviceType.Ubuntu:
                    imgDevice.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Linux.png", UriKind.RelativeOrAbsolute));
                    break;
            }
        }

        /// <summary>
        /// Choose mode locks the name box and rebuilds _selectedDevice from the current list
        /// selection.
        /// </summary>
        private void rbChooseDevice_Checked(object sender, RoutedEventArgs e)
        {
            tbNewDeviceName.IsEnabled = false;
            lvDevices.IsEnabled = true;
            lvDevices_SelectionChanged(null, null);
        }

        private void rbAddNewDevice_Checked(object sender, RoutedEventArgs e)
        {
            tbNewDeviceName.IsEnabled = true;
            // The box is prefilled with the machine name and the key handler is run, so
            // _selectedDevice becomes a new device at once.
            tbNewDeviceName.Text = WindowsUserManager.FullMachineName;
            tbNewDeviceName_KeyUp(null, null);
            lvDevices.IsEnabled = false;
        }

        private void lvDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem lbItem = lvDevices.SelectedItem as ListBoxItem;

            if (lbItem != null && lbItem.Tag != null)
            {
                var tagId = lbItem.Tag.ToString();
                // If no device has that Id, FirstOrDefault returns null and the details are
                // blanked.
                _selectedDevice = _deviceInfoList.FirstOrDefault(d => d.Id == tagId);
            }
            else
            {
                _selectedDevice = null;
            }
            FillSelectedDevice();
        }
    }
}
