/*
 * Backs a WPF settings page that reads the current user and system configuration into its controls
 * and writes each edit back, first to the local configuration and then to the server through
 * CommunicationManager. The constructor calls InitSettings while _isInitialized is true, and every
 * change handler that checks that flag returns early, so filling the controls does not trigger a
 * save. Slider, proxy-field and device-name edits are debounced with two-second System.Timers
 * timers whose elapsed callbacks run off the UI thread; the proxy and device callbacks go back
 * through the Dispatcher before reading controls. Timing, language and alert changes are pushed to
 * the server on a background task through RunSaveAsync, which toggles the shared busy indicator.
 * Connection state and user rights decide which sections are shown, hidden or locked.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Common;
using Common.Localization;
using Common.Logger;
using Common.Static;
using Common.Systems;
using Common.Util;
using Communication;
using Timer = System.Timers.Timer;
using Task = System.Threading.Tasks.Task;

#endregion

namespace DrariZo.UserControls
{
    /// <summary>
    ///     Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl
    {
        /// <summary>
        /// True only while the constructor runs InitSettings; handlers that test it return at once,
        /// so programmatic control setup does not write settings back.
        /// </summary>
        private readonly bool _isInitialized;
        /// <summary>
        /// Dispatcher of the thread that creates the control, set again in the constructor;
        /// OnUserSettingsSaved uses it to get from a pool task back to the UI thread.
        /// </summary>
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private BackupDataSelector _backupDataSelector;
        /// <summary>
        /// Upload limit in bytes per second as shown on the slider, or -1 when the slider is above
        /// 1024*1024 and the limit counts as unlimited.
        /// </summary>
        private int _uploadSpeed;
        /// <summary>
        /// Debounce timer for bandwidth saves; a new instance replaces it on every slider change,
        /// and it is cleared after it fires.
        /// </summary>
        private Timer _bandwithTimer;
        /// <summary>
        /// Fixed text written into the password box when a stored password exists; HasProxyChanged
        /// and SaveProxy treat a box holding exactly this text as an unchanged password.
        /// </summary>
        private const string Pas = "******";
        /// <summary>
        /// Debounce timer for proxy key input; created once, then restarted on each key event.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Debounce timer for device-name key input, used the same way as _timer.
        /// </summary>
        private Timer _timer2;

        /// <summary>
        /// Raised by btnChangeSettings_Click with that button's sender and args.
        /// </summary>
        public event EventHandler ChangeBackupSettingsButtonClick;

        /// <summary>
        /// The device row is hidden when only one device is allowed or multi-device support is off.
        /// The flag is set before InitializeComponent and cleared only after InitSettings has
        /// loaded every value, so handlers attached in XAML do nothing while the controls are
        /// created and filled.
        /// </summary>
        public SettingsControl()
        {
            _isInitialized = true;
            InitializeComponent();

            var singleDevice = (Configuration.Values.MaxDevicesCount == 1 || !Configuration.Values.IsMultiDevicesSupport);
            tDevice.Visibility = tbDevice.Visibility = singleDevice ? Visibility.Collapsed : Visibility.Visible;

            InitSettings();
            _isInitialized = false;
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Subscribing after setup lets a settings save reported through CommonEvents check the
            // connection and show an error on this page.
            CommonEvents.UserSettingsSaved += OnUserSettingsSaved;

            _backupDataSelector = new BackupDataSelector();
        }

        /// <summary>
        /// The work is moved to a pool task and then onto the UI dispatcher at Background priority.
        /// savingResult is not read: the error dialog depends only on the live connection status,
        /// and it appears only while the bad-connection text is not visible, so once
        /// ModifyPageByConnectionState has shown that text, further saves do not show the dialog
        /// again.
        /// </summary>
        private void OnUserSettingsSaved(bool savingResult)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _dispatcher.Invoke(() =>
                    {
                        if (tbBadConnection.Visibility != Visibility.Visible && !Configuration.ConnectionStatus.IsCurrentOK)
                        {
                            CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("SettingsErrorNoConnectionToServer"), CommonEvents.DialogType.Error);
                            ModifyPageByConnectionState();
                        }
                    }, DispatcherPriority.Background);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shows either the settings sections or the bad-connection text: when ClientState is not
        /// Ok every section below is collapsed and tbBadConnection is made visible. The device row
        /// stays collapsed in single-device setups whatever the connection. The read-only lock
        /// icons are shown only for read-only users while the client is connected.
        /// </summary>
        public void ModifyPageByConnectionState()
        {
            tbBadConnection.Visibility = Visibility.Collapsed;
            Visibility vis = Visibility.Visible;
            if (Configuration.ConnectionStatus.ClientState != ConnectionState.Ok)
            {
                vis = Visibility.Collapsed;
                tbBadConnection.Visibility = Visibility.Visible;
            }

            var singleDevice = (Configuration.Values.MaxDevicesCount == 1 || !Configuration.Values.IsMultiDevicesSupport);
            tDevice.Visibility = tbDevice.Visibility = singleDevice ? Visibility.Collapsed : vis;
            tbTiming.Visibility = spTiming.Visibility = vis;
            tbExclusion.Visibility = spExclusion.Visibility = vis;
            tbBandwith.Visibility = spBandwith.Visibility = vis;
            tbAlert.Visibility = spAlert.Visibility = vis;
            if (Configuration.CurrentUserConfiguration.PersonalSettings.UserRights == UserSettings.AccessRight.ReadOnly && Configuration.ConnectionStatus.ClientState == ConnectionState.Ok)
            {
                iBlocked1.Visibility = iBlocked2.Visibility =
                spBlocked.Visibility = Visibility.Visible;
            }
            else
            {
                iBlocked1.Visibility = iBlocked2.Visibility =
                spBlocked.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Loads every control from configuration and then applies user rights. SetItemInTiming
        /// must run before the selection step, which reads cbSelectTiming.ItemsSource as a
        /// List&lt;ComboBoxItem&gt;. All inputs are first enabled and the lock icons hidden, so a
        /// later call resets the page before the read-only case disables them again.
        /// </summary>
        public void InitSettings()
        {
            SetLanguage();
            SetDevice();
            SetItemInTiming();
            LoadBandwith();
            // Selects the item whose IsSelected flag matches the stored timing type, or null if
            // none matches.
            cbSelectTiming.SelectedItem = ((List<ComboBoxItem>)cbSelectTiming.ItemsSource).FirstOrDefault(x => x.IsSelected);
            LoadProxy();

            cbShowAlerts.IsChecked = Configuration.CurrentUserConfiguration.PersonalSettings.ShowAlerts;

            cbSelectTiming.IsEnabled = cbTime.IsEnabled = cbMobileBroadband.IsEnabled = btnSelectExcept.IsEnabled =
                cbLanguage.IsEnabled = tbDevice.IsEnabled = true;
            iBlocked1.Visibility = iBlocked2.Visibility = spBlocked.Visibility = Visibility.Collapsed;

            // Only users with AccessRight.None get the toggle that reveals the settings panel; for
            // everyone else the toggle is hidden and unchecked, so svMainPanel below ends up
            // Hidden.
            if (Configuration.CurrentUserConfiguration.PersonalSettings.UserRights == UserSettings.AccessRight.None)
            {
                tbAdvancedSettingsButton.Visibility = Visibility.Visible;
            }
            else
            {
                if (Configuration.CurrentUserConfiguration.PersonalSettings.UserRights == UserSettings.AccessRight.ReadOnly)
                {
                    // Read-only users lose the timing, broadband, exclusion and device inputs and
                    // see the lock icons; cbLanguage stays enabled.
                    cbSelectTiming.IsEnabled = cbTime.IsEnabled = cbMobileBroadband.IsEnabled = btnSelectExcept.IsEnabled =
                        tbDevice.IsEnabled = false;
                    iBlocked1.Visibility = iBlocked2.Visibility = spBlocked.Visibility = Visibility.Visible;
                }
                tbAdvancedSettingsButton.Visibility = Visibility.Collapsed;
                tbAdvancedSettingsButton.IsChecked = false;
            }

            // Hidden rather than Collapsed keeps the panel's layout space while it is not shown.
            if (tbAdvancedSettingsButton.IsChecked == true)
            {
                svMainPanel.Visibility = Visibility.Visible;
            }
            else
            {
                svMainPanel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Fills cbTime with 24 whole hours, so an item's index equals its hour: index 7 is the 7
        /// o'clock entry, and BackupTimingTime.Hours selects it directly.
        /// cbSelectTiming_SelectionChanged casts each timing item's Tag straight to
        /// BackupTimingType, so the tags 0, 1 and 3 must equal the numeric values of None, Regular
        /// and Daily. Both combos have their SelectionChanged handlers detached while they are
        /// refilled, so rebuilding the lists, also after a language change, saves nothing.
        /// </summary>
        private void SetItemInTiming()
        {
            var dates = new List<DateTime>();
            for (int i = 0; i < 24; i++)
            {
                var dt = new DateTime(1990, 1, 1, i, 0, 0);
                dates.Add(dt);
            }
            // The thread culture is set to the system culture for the hour labels and afterwards
            // to the user's culture, which leaves the thread in the user's culture whatever it was
            // before.
            System.Threading.Thread.CurrentThread.CurrentCulture = Configuration.SystemCulture;
            cbTime.SelectionChanged -= cbTime_SelectionChanged;
            cbTime.ItemsSource = dates.Select(x => x.ToShortTimeString());
            System.Threading.Thread.CurrentThread.CurrentCulture = Configuration.CurrentUserConfiguration.PersonalSettings.UserCulture;

            var lst = new List<ComboBoxItem>();
            lst.Add(new ComboBoxItem
            {
                Content = DictionaryHelper.TryGetDictionaryLine("SettingsTimingOff"),
                Tag = 0,
                IsSelected =
                    Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                    BackupTimingType.None
            });
            lst.Add(new ComboBoxItem
            {
                Content =
                    DictionaryHelper.TryGetDictionaryLine(
                        "SettingsContinuous"),
                Tag = 1,
                IsSelected =
                    Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                    BackupTimingType.Regular
            });
            lst.Add(new ComboBoxItem
            {
                Content = DictionaryHelper.TryGetDictionaryLine("SettingsDaily"),
                Tag = 3,
                IsSelected =
                    Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                    BackupTimingType.Daily
            });

            // For Daily the stored hour picks the item; otherwise the combo points at index 0,
            // midnight. Setting SelectedIndex here does not save because the handler is still
            // detached.
            if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType == BackupTimingType.Daily)
            {
                cbTime.Visibility = Visibility.Visible;
                cbTime.SelectedIndex = Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingTime.Hours;
            }
            else
                cbTime.SelectedIndex = 0;
            cbTime.SelectionChanged += cbTime_SelectionChanged;

            cbSelectTiming.SelectionChanged -= cbSelectTiming_SelectionChanged;
            cbSelectTiming.ItemsSource = lst;
            cbSelectTiming.SelectedItem = lst.FirstOrDefault(x => x.IsSelected);
            cbSelectTiming.SelectionChanged += cbSelectTiming_SelectionChanged;

            // The only-at-set-time option is shown and loaded only for Daily timing.
            if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                BackupTimingType.Daily)
            {
                cbBackupOnlyOnSetTime.Visibility = Visibility.Visible;
                cbBackupOnlyOnSetTime.IsChecked = Configuration.CurrentUserConfiguration.PersonalSettings.BackupOnSetTime;
            }
        }

        /// <summary>
        /// Reads the stored upload limit and passes it through the slider so that the field and the
        /// label are derived from the slider value.
        /// </summary>
        private void LoadBandwith()
        {
            _uploadSpeed = Configuration.System.BandwithUpload;
            SetSliderValue(_uploadSpeed);
        }

        private void SetSliderValue(int speed)
        {
            // Non-positive speeds are replaced by 1048586, which is above the 1024*1024 threshold
            // in SetSpeedAndEstimation: a stored -1 moves the slider to that value and the label
            // to the unlimited text.
            sBandwithUpload.Value = speed > 0 ? speed : 1048586;
            SetSpeedAndEstimation();
        }

        /// <summary>
        /// Reads the slider rather than the field, so it can run after any slider change or
        /// language switch. Values up to 1024*1024 are kept and shown as a formatted size per
        /// second; anything larger becomes -1, which is the value stored for unlimited.
        /// </summary>
        private void SetSpeedAndEstimation()
        {
            _uploadSpeed = (int)sBandwithUpload.Value;

            if (_uploadSpeed > 1024 * 1024)
            {
                _uploadSpeed = -1;
                tbUploadSpeed.Text = DictionaryHelper.TryGetDictionaryLine("TopSettingsGeneralUnlimited");
            }
            else
            {
                tbUploadSpeed.Text = string.Format("{0}/{1}", Functions.FormatSize(_uploadSpeed), DictionaryHelper.TryGetDictionaryLine("Secund"));
            }
        }

        private void sBandwithUpload_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitialized)
            {
                return;
            }

            if (tbUploadSpeed == null)
            {
                return;
            }

            // The new limit goes into Configuration.System at once, but the save to disk and
            // server waits for two seconds without further movement: each change stops the
            // previous timer and starts a new one, so dragging the slider leads to a single save.
            SetSpeedAndEstimation();
            Configuration.System.BandwithUpload = _uploadSpeed;
            if (_bandwithTimer != null)
            {
                _bandwithTimer.Stop();
            }

            _bandwithTimer = new Timer(2000) { AutoReset = false };
            _bandwithTimer.Elapsed += SaveBandwith;
            _bandwithTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer elapses; it saves the connection and user
        /// settings and clears the field so the next change starts a fresh timer.
        /// </summary>
        private void SaveBandwith(object obj, ElapsedEventArgs arg)
        {
            Configuration.System.SaveConnect();
            CommunicationManager.SaveUserSettings(true);
            _bandwithTimer = null;
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            svMainPanel.Visibility = Visibility.Visible;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            svMainPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The item whose Value equals the stored language is selected; KeyValuePair is a struct,
        /// so with no match FirstOrDefault yields a default pair with null key and value rather
        /// than null.
        /// </summary>
        private void SetLanguage()
        {
            cbLanguage.ItemsSource = DictionaryHelper.GetAvalibleLanguageList();
            cbLanguage.SelectedItem = ((Dictionary<string, string>)cbLanguage.ItemsSource)
                .FirstOrDefault(x => x.Value == Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage);
        }

        private void SetDevice()
        {
            tbDevice.Text = Configuration.CurrentUserConfiguration.PersonalSettings.DeviceName;
        }

        /// <summary>
        /// The language is saved locally right away and sent to the server in the background only
        /// when it really differs. The language event, timing list rebuild and speed label refresh
        /// run either way, so reselecting the same language still refreshes the localized texts.
        /// </summary>
        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }

            string language = (string)cbLanguage.SelectedValue;

            if (Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage != language)
            {
                Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage = language;
                Configuration.CurrentUserConfiguration.PersonalSettings.Save();
                RunSaveAsync(() => CommunicationManager.SaveUserSettings(true));
            }

            CommonEvents.FireLanguageChange();
            SetItemInTiming();
            SetSpeedAndEstimation();
        }

        /// <summary>
        /// Validates only in manual mode, in order: server present, port present, port parsing as
        /// Int32. The first failure puts its localized message in tbProxyError and returns false;
        /// this method does not clear the error, SaveProxy does that after a pass.
        /// </summary>
        public bool CheckProxyFields()
        {
            if (rbManualProxy.IsChecked != null && rbManualProxy.IsChecked.Value)
            {
                if (String.IsNullOrEmpty(textBoxProxyServer.Text))
                {
                    tbProxyError.Text = DictionaryHelper.TryGetDictionaryLine("SettingsAdressError");
                    return false;
                }

                if (String.IsNullOrEmpty(textBoxPortProxy.Text))
                {
                    tbProxyError.Text = DictionaryHelper.TryGetDictionaryLine("SettingsPortError");
                    return false;
                }

                int  porNo;

                if (!Int32.TryParse(textBoxPortProxy.Text, out porNo))
                {
                    tbProxyError.Text = DictionaryHelper.TryGetDictionaryLine("SettingsPortNumberError");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies Configuration.System.Proxy into the controls, treating a missing proxy as no
        /// proxy; only manual mode fills the text fields.
        /// </summary>
        private void LoadProxy()
        {
            if (Configuration.System.Proxy == null || Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.None)
            {
                rbNoProxy.IsChecked = true;
                tbProxyUsername.IsEnabled = textBoxProxyServer.IsEnabled = tbProxyPass.IsEnabled = textBoxPortProxy.IsEnabled = cbServerRequiresPass.IsEnabled = false;
                spServerPort.IsEnabled = false;
            }
            else if (Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.Manual)
            {
                rbManualProxy.IsChecked = true;
                textBoxProxyServer.Text = Configuration.System.Proxy.Server;
                textBoxPortProxy.Text = Configuration.System.Proxy.Port;
                cbServerRequiresPass.IsChecked = !String.IsNullOrWhiteSpace(Configuration.System.Proxy.Username);
                tbProxyUsername.Text = Configuration.System.Proxy.Username;

                if (Configuration.System.Proxy.Password != null)
                {
                    // The stored password is not copied into the box: an empty stored password
                    // leaves it empty, and any other shows the fixed mask text.
                    tbProxyPass.Password = Configuration.System.Proxy.Password.Length == 0 ? "" : Pas;
                }

                if (!String.IsNullOrEmpty(Pas))
                {
                    tbProxyPass.Tag = "";
                }

                cbServerRequiresPass.IsEnabled = textBoxPortProxy.IsEnabled = textBoxProxyServer.IsEnabled = true;
                // Credentials are editable only when the requires-password box is checked, which
                // follows whether a username is stored.
                tbProxyUsername.IsEnabled = tbProxyPass.IsEnabled = cbServerRequiresPass.IsChecked == true;
                spServerPort.IsEnabled = true;
            }
            else if (Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.Auto)
            {
                rbAutoProxy.IsChecked = true;
                spServerPort.IsEnabled = false;
            }
        }

        /// <summary>
        /// Compares the controls with the stored proxy: server and username case-insensitively,
        /// port exactly. When a proxy exists, any mode other than manual counts as changed, so
        /// reselecting auto or none still saves; with no stored proxy only manual mode counts as
        /// changed. The password counts as changed when the box has text but nothing is stored, or
        /// when something is stored and the box no longer holds exactly the mask text.
        /// </summary>
        public bool HasProxyChanged()
        {
            ProxySettings proxy = Configuration.System.Proxy;
            if (proxy != null)
            {
                if (rbManualProxy.IsChecked != null && rbManualProxy.IsChecked.Value)
                {
                    if (!proxy.Server.Equals(textBoxProxyServer.Text, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                    if (!proxy.Port.Equals(textBoxPortProxy.Text))
                    {
                        return true;
                    }
                    if (!proxy.Username.Equals(tbProxyUsername.Text, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                    if ((proxy.Password == null && tbProxyPass.Password.Length != 0) ||
                        (proxy.Password != null && !tbProxyPass.Password.Equals(Pas)))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                if (rbManualProxy.IsChecked != null && rbManualProxy.IsChecked.Value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Validates, skips unchanged settings, then applies the chosen mode and pings through a
        /// new CommunicationServer. It returns true when the fields are valid and nothing changed,
        /// or when a manual proxy is saved while ClientState is Ok and ProxySettings.Save succeeds;
        /// every other path logs the settings and returns false.
        /// </summary>
        public bool SaveProxy()
        {
            if (!CheckProxyFields())
            {
                return false;
            }
            tbProxyError.Text = "";

            if (!HasProxyChanged())
            {
                return true;
            }

            var comServer = new CommunicationServer(null);
            if (rbManualProxy.IsChecked != null && rbManualProxy.IsChecked.Value)
            {
                // Reuses the stored proxy settings when present, otherwise starts new ones. The
                // stored password is replaced only when the box holds typed text; the mask or an
                // empty box keeps the old value.
                ProxySettings proxy = Configuration.System.Proxy ?? new ProxySettings();
                proxy.CurrentType = ProxySettings.ProxyTypes.Manual;
                proxy.Username = tbProxyUsername.Text;

                if (!tbProxyPass.Password.Equals(Pas) && !String.IsNullOrEmpty(tbProxyPass.Password))
                {
                    proxy.Password = Security.ToSecureString(tbProxyPass.Password);
                }
                proxy.Server = textBoxProxyServer.Text;
                proxy.Port = textBoxPortProxy.Text;
                Configuration.System.Proxy = proxy;
                Configuration.System.Proxy.ResetProxy();

                // ClientState is read after this ping; the manual proxy is persisted only when it
                // is Ok and ProxySettings.Save reports success.
                comServer.Ping();

                if (Configuration.ConnectionStatus.ClientState == ConnectionState.Ok && ProxySettings.Save(proxy))
                {
                    CommunicationManager.SaveUserSettings(true);
                    Configuration.System.Proxy = proxy;
                    if (proxy.Password != null)
                    {
                        tbProxyPass.Password = Pas;
                    }
                    LogWriter.LogProxySettings();
                    return true;
                }
            }
            else if (rbAutoProxy.IsChecked != null && rbAutoProxy.IsChecked.Value)
            {
                var proxy = new ProxySettings { CurrentType = ProxySettings.ProxyTypes.Auto };
                Configuration.System.Proxy = proxy;

                // In auto and none modes user settings are sent before the ping, and the proxy is
                // saved to file only if ClientState is Ok after it.
                CommunicationManager.SaveUserSettings(true);

                comServer.Ping();

                if (Configuration.ConnectionStatus.ClientState == ConnectionState.Ok)
                {
                    ProxySettings.Save(proxy);
                }
            }
            else if (rbNoProxy.IsChecked != null && rbNoProxy.IsChecked.Value)
            {
                var proxy = new ProxySettings { CurrentType = ProxySettings.ProxyTypes.None };

                Configuration.System.Proxy = proxy;

                CommunicationManager.SaveUserSettings(true);

                comServer.Ping();

                if (Configuration.ConnectionStatus.ClientState == ConnectionState.Ok)
                {
                    ProxySettings.Save(proxy);
                }
            }

            LogWriter.LogProxySettings();
            return false;
        }

        /// <summary>
        /// The radio handlers apply their enable rules and save immediately, but not while the
        /// constructor restores the saved mode.
        /// </summary>
        private void rbNoProxy_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }
            cbServerRequiresPass.IsEnabled = false;
            spProxyCredentials.IsEnabled = false;
            spServerPort.IsEnabled = false;
            SaveProxy();
        }

        private void rbAutoProxy_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }
            cbServerRequiresPass.IsEnabled = false;
            spProxyCredentials.IsEnabled = false;
            spServerPort.IsEnabled = false;
            SaveProxy();
        }

        private void rbManualProxy_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }
            cbServerRequiresPass.IsEnabled = true;
            spProxyCredentials.IsEnabled = true;
            textBoxPortProxy.IsEnabled = true;
            textBoxProxyServer.IsEnabled = true;
            spServerPort.IsEnabled = true;
            SaveProxy();
        }

        /// <summary>
        /// Sends the box text as the new name of this device; the result is always true.
        /// </summary>
        public bool SaveDeviceName()
        {
            CommunicationManager.RenameCurrentDevice(tbDevice.Text);
            return true;
        }

        /// <summary>
        /// Key handler for the proxy fields: refreshes the password placeholder tag and restarts a
        /// two-second countdown, so SaveProxy runs only after typing pauses. Stop followed by Start
        /// on the existing timer begins the interval again.
        /// </summary>
        private void SaveProxy(object sender, KeyEventArgs e)
        {
            tbProxyPass.Tag = String.IsNullOrEmpty(tbProxyPass.Password) ? DictionaryHelper.TryGetDictionaryLine("Password") : "";

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Start();
            }
            else
            {
                _timer = new Timer(2000) { AutoReset = false };
                _timer.Elapsed += TimerTick;
                _timer.Start();
            }
        }

        /// <summary>
        /// Same debounce for the device name, on its own timer so proxy and device edits do not
        /// reset each other.
        /// </summary>
        private void SaveDeviceName(object sender, KeyEventArgs e)
        {
            tbProxyPass.Tag = String.IsNullOrEmpty(tbProxyPass.Password) ? DictionaryHelper.TryGetDictionaryLine("Password") : "";

            if (_timer2 != null)
            {
                _timer2.Stop();
                _timer2.Start();
            }
            else
            {
                _timer2 = new Timer(2000) { AutoReset = false };
                _timer2.Elapsed += TimerTick2;
                _timer2.Start();
            }
        }

        /// <summary>
        /// Elapsed fires on a pool thread; SaveProxy reads WPF controls, so it is queued on the
        /// control's Dispatcher instead of being called directly.
        /// </summary>
        private void TimerTick(object obj, ElapsedEventArgs args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SaveProxy();
            }));
        }

        private void TimerTick2(object obj, ElapsedEventArgs args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SaveDeviceName();
            }));
        }

        /// <summary>
        /// Only enables the credential boxes; nothing is saved until a key press or mode change
        /// reaches SaveProxy.
        /// </summary>
        private void cbServerRequiresPass_Checked(object sender, RoutedEventArgs e)
        {
            tbProxyPass.IsEnabled = true;
            tbProxyUsername.IsEnabled = true;
        }

        /// <summary>
        /// Clears the username in both the box and the stored proxy, drops the stored password,
        /// then saves. With no stored proxy only the controls change.
        /// </summary>
        private void cbServerRequiresPass_Unchecked(object sender, RoutedEventArgs e)
        {
            tbProxyPass.IsEnabled = false;
            tbProxyUsername.IsEnabled = false;
            tbProxyUsername.Text = String.Empty;

            if (Configuration.System.Proxy == null)
            {
                return;
            }

            Configuration.System.Proxy.Username = String.Empty;
            Configuration.System.Proxy.Password = null;
            SaveProxy();
        }

        /// <summary>
        /// Stores the type from the item's Tag. For Daily the hour combo is synced to the stored
        /// hour with its handler detached, so that step alone does not save a time. The choice is
        /// saved locally and logged, sent to the server in the background, and a progress update is
        /// raised with the current progress state.
        /// </summary>
        private void cbSelectTiming_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }

            var item = (ComboBoxItem)cbSelectTiming.SelectedItem;

            if (item == null)
            {
                return;
            }

            Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType = (BackupTimingType)(Convert.ToInt32(item.Tag));

            if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType == BackupTimingType.Daily)
            {
                cbTime.SelectionChanged -= cbTime_SelectionChanged;
                cbTime.SelectedIndex = Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingTime.Hours;
                cbTime.SelectionChanged += cbTime_SelectionChanged;
            }

            cbTime.Visibility = Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                                BackupTimingType.Daily
                ? Visibility.Visible
                : Visibility.Collapsed;
            cbBackupOnlyOnSetTime.Visibility = Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType ==
                                BackupTimingType.Daily
                ? Visibility.Visible
                : Visibility.Collapsed;

            Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();
            LogWriter.LogBackupTimingSettings();

            RunSaveAsync(() => CommunicationManager.SaveBackupSettings());

            CommonEvents.FireProgressUpdate(Configuration.CurrentUserConfiguration.ProgressSituation);
        }

        /// <summary>
        /// Only shows or hides the popup; nothing is stored here.
        /// </summary>
        private void cbMobileBroadband_Click(object sender, RoutedEventArgs e)
        {
            if (cbMobileBroadband.IsChecked == true)
            {
                gPopup.Visibility = Visibility.Visible;
            }
            else
            {
                gPopup.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Comparing bool with bool? makes an indeterminate (null) box count as different, and it
        /// is then stored as false.
        /// </summary>
        private void cbShowAlerts_Click(object sender, RoutedEventArgs e)
        {
            if (Configuration.CurrentUserConfiguration.PersonalSettings.ShowAlerts != cbShowAlerts.IsChecked)
            {
                Configuration.CurrentUserConfiguration.PersonalSettings.ShowAlerts = cbShowAlerts.IsChecked == true;
                Configuration.CurrentUserConfiguration.PersonalSettings.Save();
                RunSaveAsync(() => CommunicationManager.SaveUserSettings(true));
            }
        }

        /// <summary>
        /// Both popup buttons only hide the popup; neither changes cbMobileBroadband or any
        /// setting.
        /// </summary>
        private void btnPopupYes_Click(object sender, RoutedEventArgs e)
        {
            gPopup.Visibility = Visibility.Hidden;
        }

        private void btnPopupNo_Click(object sender, RoutedEventArgs e)
        {
            gPopup.Visibility = Visibility.Hidden;
        }

        private void btnChangeSettings_Click(object sender, RoutedEventArgs e)
        {
            if (ChangeBackupSettingsButtonClick != null)
            {
                ChangeBackupSettingsButtonClick(sender, e);
            }
        }

        /// <summary>
        /// cbTime holds the 24 hours in order, so the index is the hour: index 18 becomes a
        /// TimeSpan of 18:00:00. The time is saved locally, logged, then sent in the background.
        /// </summary>
        private void cbTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }
            Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingTime = new TimeSpan(cbTime.SelectedIndex, 0, 0);
            Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();

            LogWriter.LogBackupTimingSettings();

            RunSaveAsync(() => CommunicationManager.SaveBackupSettings());
        }

        /// <summary>
        /// Sets the shared busy indicator before starting the action on a pool task; ContinueWith
        /// runs whether the action completes or throws, so the indicator is cleared in both cases.
        /// </summary>
        private void RunSaveAsync(Action action)
        {
            BusyIndicatorHolder.BusyIndicator.IsBusy = true;
            Task.Factory.StartNew(action).ContinueWith((r) =>
            {
                BusyIndicatorHolder.BusyIndicator.IsBusy = false;
            });
        }

        /// <summary>
        /// Tag holds the localized placeholder text while the box is empty and an empty string once
        /// it has content.
        /// </summary>
        private void tbProxyPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbProxyPass.Tag = !String.IsNullOrEmpty(tbProxyPass.Password) ? "" : DictionaryHelper.TryGetDictionaryLine("Password");
        }

        /// <summary>
        /// Stores the box state as BackupOnSetTime, with a null state stored as false, then saves
        /// locally and sends the backup settings in the background.
        /// </summary>
        private void cbBackupOnlyOnSetTime_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }

            Configuration.CurrentUserConfiguration.PersonalSettings.BackupOnSetTime = cbBackupOnlyOnSetTime.IsChecked == true;
            Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();

            RunSaveAsync(() => CommunicationManager.SaveBackupSettings());
        }

        private void rbDefaultBackupRules_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void rbCustomBackupRules_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void tgBackupRules_ShowRules(object sender, RoutedEventArgs e)
        {
        }

        private void tgBackupRules_HideRules(object sender, RoutedEventArgs e)
        {
        }
    }
}
