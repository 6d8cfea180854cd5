/*
 * Acts as a static event hub. Code that notices a change calls one of the Fire methods, and every
 * part that subscribed to the matching static event is notified, without either side referencing
 * the other. Each Fire method checks for a subscriber and then invokes the delegate synchronously
 * on the caller's thread. Handlers therefore finish before the Fire call returns, and an exception
 * thrown by a handler reaches the caller. Because the events are static, subscriptions last for
 * the whole process. FireServerConnectionChanged is the only Fire method with extra logic: it also
 * raises ProgramStatusChanged when the process is not running as a service.
 */
using System.Collections.Generic;
using System.Timers;
using Common.FileOperations;
using Common.Systems;

namespace Common
{
    public static class CommonEvents
    {
        #region Events
        /// <summary>
        /// Dialog requests carry the text and a DialogType. FireCommonDialog supplies Info when the
        /// caller gives no type.
        /// </summary>
        public delegate void StartDialogEventHandler(string message, DialogType type);
        public static event StartDialogEventHandler ShowDialog;

        public delegate void UpdateProgressEventHandler(ProgressSituation situation);
        public static event UpdateProgressEventHandler UpdateProgress;

        public delegate void ChangeSystemTrayIconEventHandler(SystemTrayIcons icon);
        public static event ChangeSystemTrayIconEventHandler ChangeTrayIcon;

        public delegate void ChangeSystemLanguageEventHandler();
        public static event ChangeSystemLanguageEventHandler ChangeLanguage;

        public delegate void SystemLanguageChangedEventHandler();
        public static event SystemLanguageChangedEventHandler LanguageChanged;

        public delegate void ProgramStatusChangedEventHandler();
        public static event ProgramStatusChangedEventHandler ProgramStatusChanged;

        public delegate void ServerConnectionChangedEventHandler();
        public static event ServerConnectionChangedEventHandler ServerConnectionChanged;

        /// <summary>
        /// FireShowFailedRestoreFiles passes the caller's list reference straight through, so
        /// subscribers see the same list object the caller holds.
        /// </summary>
        public delegate void ShowFailedRestoreFilesEventHandler(List<FilesStat> filedList);
        public static event ShowFailedRestoreFilesEventHandler ShowFailedRestoreFiles;

        public delegate void UpdateStatEventHandler();
        public static event UpdateStatEventHandler UpdateStat;

        public delegate void AuthorizeIsNeedEventHandler();
        public static event AuthorizeIsNeedEventHandler AuthorizeIsNeed;

        public delegate void AuthorizeIsOkEventHandler();
        public static event AuthorizeIsOkEventHandler AuthorizeIsOk;

        /// <summary>
        /// This is the only handler type with the sender/EventArgs shape. FireShutdown passes null
        /// for both arguments, so handlers must not dereference them.
        /// </summary>
        public delegate void ShutdownEventHandler(object sender, System.EventArgs e);
        public static event ShutdownEventHandler Shutdown;

        public delegate void SetProxyEventHandler();
        public static event SetProxyEventHandler SetProxy;

        public delegate void ForceFullBackupEventHandler();
        public static event ForceFullBackupEventHandler ForceFullBackup;

        public delegate void ForceSendLogsEventHandler(string text);
        public static event ForceSendLogsEventHandler ForceSendLogs;

        /// <summary>
        /// The event carries only this flag about the save, passed through unchanged from
        /// FireUserSettingsSaved.
        /// </summary>
        public delegate void UserSettingsSavedEventHandler(bool savingResult);
        public static event UserSettingsSavedEventHandler UserSettingsSaved;
        
        /// <summary>
        /// Like the other events, FireSendIBAS raises this only when a handler is attached.
        /// </summary>
        public delegate void ForceSendIBASEventHandler();
        public static event ForceSendIBASEventHandler ForceSendIBAS;


        public static void FireUserSettingsSaved(bool savingResult)
        {
            if (UserSettingsSaved != null)
                UserSettingsSaved(savingResult);
        }
        public static void FireShutdown()
        {
            if (Shutdown != null)
                Shutdown(null, null);
        }
        public static void FireAuthorizeIsOk()
        {
            if (AuthorizeIsOk != null)
                AuthorizeIsOk();
        }
        public static void FireAuthorizeIsNeed()
        {
            if (AuthorizeIsNeed != null)
                AuthorizeIsNeed();
        }
        public static void FireUpdateStat()
        {
            if (UpdateStat != null)
                UpdateStat();
        }
        public static void FireShowFailedRestoreFiles(List<FilesStat> filedList)
        {
            if (ShowFailedRestoreFiles != null)
                ShowFailedRestoreFiles(filedList);
        }
        public static void FireProgramStatusChanged()
        {
            if (ProgramStatusChanged != null)
                ProgramStatusChanged();
        }
        /// <summary>
        /// Outside a service process, ProgramStatusChanged subscribers run before
        /// ServerConnectionChanged subscribers. Inside a service, only ServerConnectionChanged is
        /// raised. ConnectionStatus calls this only when its state value actually changes.
        /// </summary>
        public static void FireServerConnectionChanged()
        {
            if (!Configuration.IsService)
                FireProgramStatusChanged();
            if (ServerConnectionChanged != null)
                ServerConnectionChanged();
        }
        /// <summary>
        /// ChangeLanguage and LanguageChanged are separate events with separate Fire methods, and
        /// raising one never raises the other.
        /// </summary>
        public static void FireLanguageChange()
        {
            if (ChangeLanguage != null)
                ChangeLanguage();
        }
        public static void FireLanguageChanged()
        {
            if (LanguageChanged != null)
                LanguageChanged();
        }

        public static void FireIconChange(SystemTrayIcons icon)
        {
            if (ChangeTrayIcon != null)
                ChangeTrayIcon(icon);
        }
        public static void FireCommonDialog(string message, DialogType type = DialogType.Info)
        {
            if (ShowDialog != null)
                ShowDialog(message, type);
        }

        /// <summary>
        /// ProgressSituation passes itself here, so subscribers get the live object whose counters
        /// keep changing after the handler returns. ProgressSituation.Clone gives a fixed copy.
        /// </summary>
        public static void FireProgressUpdate(ProgressSituation situation)
        {
            if (UpdateProgress != null)
                UpdateProgress(situation);
        }
        public static void FireSetProxy()
        {
            if (SetProxy != null)
                SetProxy();
        }

        public static void FireForceFullBackup()
        {
            if (ForceFullBackup != null)
                ForceFullBackup();
        }

        public static void FireSendLogs(string text)
        {
            if (ForceSendLogs != null)
                ForceSendLogs(text);
        }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        internal static void FireSendIBAS()
        {
            if (ForceSendIBAS != null)
                ForceSendIBAS();
        }
        #endregion

        /// <summary>
        /// The dialog kinds that are forwarded to ShowDialog handlers. This class only passes the
        /// value on and gives it no meaning itself.
        /// </summary>
        public enum DialogType
        {
            Info,
            Warning,
            Error,
            YesNo,
            Question,
            TwoButtons
        }
    }
}
