/*
 * Login step of the setup wizard: it registers bundled fonts, warns and exits on server editions
 * of Windows, and fills the username and language list from saved settings. The Next button checks
 * the input and requires the EULA checkbox unless ReLogin has been called. It then registers the
 * user through CommunicationManager and either shows an error dialog or raises btnNextClick.
 * Options, Trial and Next are handed to the hosting wizard through events, while the
 * forgot-password link and the EULA link are handled here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Backup;
using Common.Localization;
using Common.Logger;
using static Common.Systems.Configuration;
using Common.Util;
using Communication;
using DrariZo.UserControls.CommonControls;
using Common;
using System.Diagnostics;
using DrariZo;
using Configuration = Common.Systems.Configuration;

namespace DrariZo.SetupWizard.Controls
{
  /// <summary>
  /// Логика взаимодействия для LoginScreenControl.xaml
  /// </summary>
  public partial class LoginScreenControl : UserControl
  {
    /// <summary>
    /// Set by ReLogin. When true, btnNext_Click skips the EULA checkbox requirement, because
    /// ReLogin hides the accept grid that holds it.
    /// </summary>
    private bool _reLogin = false;

    /// <summary>
    /// GDI call that adds the fonts in a file to the system font table for the current session.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "AddFontResourceW", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern int AddFontResource([In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

    /// <summary>
    /// The Options, Next and Trial clicks are passed to the host through these events, and the
    /// control does not change pages itself.
    /// </summary>
    public event EventHandler btnOptionsClick;

    public event EventHandler btnNextClick;

    public event EventHandler btnTrialClick;

    /// <summary>
    /// We don't need to show window if server OS is used
    /// </summary>
    public void CheckWindowsVersion()
    {
        // On a server edition a modal warning is shown and confirming it shuts the application
        // down. On other editions nothing happens, so callers can run this check before every
        // action.
        if (WindowsVersion.IsServer)
        {
            DialogWindow _dlgWindow = new DialogWindow();
            _dlgWindow.OkDialog += (sender, args) =>
            {
                Application.Current.Shutdown();
            };

            _dlgWindow.ShowDialog(DictionaryHelper.TryGetDictionaryLine("ServerIsIdentified"), CommonEvents.DialogType.Warning);
        }
    }

    public LoginScreenControl()
    {
      this.InitializeComponent();

      SetLanguage();

      try
      {
        // Fonts are looked for beside the executable, and each one is registered only if its file
        // exists. Any exception is logged so that the constructor still finishes.
        string fontsPath = AppDomain.CurrentDomain.BaseDirectory;

        if (File.Exists(fontsPath + "\\" + "PFDinTextPro-Bold.ttf"))
        {
          AddFontResource(fontsPath + "\\" + "PFDinTextPro-Bold.ttf");
        }
        if (File.Exists(fontsPath + "\\" + "PFDinTextPro-Medium.ttf"))
        {
          AddFontResource(fontsPath + "\\" + "PFDinTextPro-Medium.ttf");
        }
        if (File.Exists(fontsPath + "\\" + "PFDinTextPro-Regular.ttf"))
        {
          AddFontResource(fontsPath + "\\" + "PFDinTextPro-Regular.ttf");
        }
      }
      catch (Exception ex)
      {
        LogWriter.LogEntry(string.Format("Exception in LoginScreenControl: {0}", ex.ToString()));
      }

      CheckWindowsVersion();

      // Prefills the last saved username, and a null or empty value leaves the box unchanged.
      if (!string.IsNullOrEmpty(Configuration.CurrentUserConfiguration.PersonalSettings.Username))
      {
        this.tbUsername.Text = Configuration.CurrentUserConfiguration.PersonalSettings.Username;
      }
    }

    private void SetLanguage()
    {
      this.cbLanguage.ItemsSource = DictionaryHelper.GetAvalibleLanguageList();

      // ItemsSource is a language dictionary, and the pair whose value equals the saved language
      // is selected. If none matches, FirstOrDefault yields a default pair with a null key and
      // value.
      this.cbLanguage.SelectedItem = ((Dictionary<string, string>)this.cbLanguage.ItemsSource).FirstOrDefault(x => x.Value == Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage);
    }

    private void btnOptions_Click(object sender, RoutedEventArgs e)
    {
      this.btnOptionsClick(this, e);
    }

    private void ShowEULA()
    {
      // Starts the EULA file path as a process. TextBox_MouseDown checks first that the file
      // exists and catches any failure.
      System.Diagnostics.Process curPhoto = new System.Diagnostics.Process();
      curPhoto.StartInfo.FileName = Configuration.CurrentUserConfiguration.FileHandler.EndUserAgreementFileName;
      curPhoto.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
      curPhoto.Start();
    }

    public void ReLogin()
    {
      // Switches the screen to re-authentication: the flag lets Next skip the EULA check, and the
      // language picker and accept grid are hidden.
      this._reLogin = true;
      this.cbLanguage.Visibility = Visibility.Collapsed;
      this.gAccept.Visibility = Visibility.Collapsed;
      this.tbForgot.Text = DictionaryHelper.TryGetDictionaryLine("GetNewPassword");
      this.tbTitle.FontSize = 30;
      this.tbTitle.Text = DictionaryHelper.TryGetDictionaryLine("EnterLogin");
    }

    private void btnNext_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled and a wait cursor is shown during the server call. The finally
        // block restores both on every exit, including the early return for empty fields.
        btnNext.IsEnabled = false;
        CheckWindowsVersion();

        Cursor cursorBefore = Cursor;
        Cursor = Cursors.Wait;
        try
        {
            if (String.IsNullOrEmpty(this.tbUsername.Text) || String.IsNullOrEmpty(this.tbPassword.Text))
            {
                CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardWrongLoginError"), CommonEvents.DialogType.Error);
                return;
            }

            // Registration goes ahead only when the EULA checkbox is ticked or the screen is in
            // re-login mode. Otherwise the EULA error dialog is shown.
            if ((this.chbEULA != null && this.chbEULA.IsChecked == true) || this._reLogin == true)
            {
                // The password is passed as a SecureString. Every result other than
                // InstallationIdentifyFailed shows an error dialog and leaves the user on this
                // screen.
                switch (CommunicationManager.RegisterUser(this.tbUsername.Text, Security.ToSecureString(this.tbPassword.Text)))
                {
                    case StatusRegisterUser.ServerFail:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"), CommonEvents.DialogType.Error);
                        break;
                    case StatusRegisterUser.InstallationIdentifyFailed:
                    {
                        // When multi-device support is off, the user settings are saved with true
                        // before the host is told to move on.
                        if (!Values.IsMultiDevicesSupport)
                            CommunicationManager.SaveUserSettings(true);

                        this.btnNextClick(this, e);
                        break;
                    }
                    case StatusRegisterUser.InstallationIdentifyUsed:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardWrongLoginError"), CommonEvents.DialogType.Error);
                        break;
                    case StatusRegisterUser.LicenseExpired:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardWrongLoginError"), CommonEvents.DialogType.Error);
                        break;
                    case StatusRegisterUser.NoRoomForEndpointInstallationInLicense:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardNoRoomForEndpointInstallationInLicense"), CommonEvents.DialogType.Error);
                        break;
                    case StatusRegisterUser.Empty:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardServerError"), CommonEvents.DialogType.Error);
                        break;
                    default:
                        CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardWrongLoginError"), CommonEvents.DialogType.Error);
                        break;
                }
            }
            else
            {
                CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardWrongLoginEULAError"), CommonEvents.DialogType.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only logged and no dialog is shown. The finally block still resets
            // the cursor and the button.
            LogWriter.LogEntry("Error when user authorize" + ex, LogDetailLevel.Minimal);
        }
        finally
        {
            Cursor = cursorBefore;
            btnNext.IsEnabled = true;
        }
    }

    private void TextBox_MouseDown(object sender, EventArgs e)
    {
      try
      {
        // The EULA opens only if its file exists, and a failure to start it is logged rather than
        // thrown.
        if (File.Exists(Configuration.CurrentUserConfiguration.FileHandler.EndUserAgreementFileName))
        {
          ShowEULA();
        }
      }
      catch (Exception ex)
      {
        LogWriter.LogEntry("Can't open EULA" + ex, LogDetailLevel.Minimal);
      }
    }

    private void btnTrial_Click(object sender, RoutedEventArgs e)
    {
      this.btnTrialClick(this, e);
    }

    private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Stores the chosen language value, applies it through Branding and persists the common
      // settings at once, so every selection change is saved.
      Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage = (string)this.cbLanguage.SelectedValue;
      Branding.SetLanguage(Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage);
      CommunicationManager.SaveCommonSettings();
    }

    private void ForgotPassword_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Same busy pattern as Next, but here the cursor and the link are restored by hand before
        // each return.
        tbForgot.IsEnabled = false;
        CheckWindowsVersion();

        Cursor cursorBefore = Cursor;
        Cursor = Cursors.Wait;
        if (String.IsNullOrEmpty(tbUsername.Text))
        {
            CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardUsernameIsEmpty"), CommonEvents.DialogType.Error);
            Cursor = cursorBefore;
            tbForgot.IsEnabled = true;
            return;
        }

        // A true result shows the WizardEmailWasSended message, and false shows
        // WizardUserNameNotExists as an error.
        if (CommunicationManager.ForgotPassword(tbUsername.Text))
        {
            CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardEmailWasSended"));
        }
        else
        {
            CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("WizardUserNameNotExists"), CommonEvents.DialogType.Error);
        }

        Cursor = cursorBefore;
        tbForgot.IsEnabled = true;
    }
  }
}
