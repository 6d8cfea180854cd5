/*
 * Turns shared configuration and runtime values into pairs of a boolean check and a localized
 * message for the status display, then folds them into one ProgramStatus. CheckStatus runs every
 * check in a fixed order, so the last failing check sets both the status and ProgramStatusMessage.
 * It runs whenever ProgramStatus is read and whenever an authorization event arrives, and it fires
 * ProgramStatusChanged only when the status value changes. Some getters have side effects:
 * LicenseSpaceState writes Values.HasDiskSpace and the text that LicenseSpaceMessage returns.
 */
using System;
using Common;
using Common.Localization;
using Common.Logger;
using static Common.Systems.Configuration;
using Common.Util;

namespace Communication
{
    public static class SystemStatusHelper
    {
        /// <summary>
        /// Written only by the LicenseSpaceState getter, so LicenseSpaceMessage returns null until
        /// that getter has run at least once.
        /// </summary>
        private static string _licenseSpaceText;

        /// <summary>
        /// Holds the status from the last CheckStatus run, used only to detect a change; because it
        /// starts at Ok, a first run that finds everything fine fires no event.
        /// </summary>
        private static ProgramStatusEnum _programStatus = ProgramStatusEnum.Ok;

        public static bool ServerState => Common.Systems.Configuration.ConnectionStatus.IsOK;

        /// <summary>
        /// Builds "StatusClient &lt;text&gt;", where Slow gives the slow-connection text,
        /// Unavailable and Offline both give the server-off text, and any other state gives
        /// GeneralOk.
        /// </summary>
        public static string ServerMessage
        {
            get
            {
                var str = DictionaryHelper.TryGetDictionaryLine("StatusClient") + " ";
                switch (Common.Systems.Configuration.ConnectionStatus.MyState)
                {
                    case ConnectionState.Slow:
                        str += DictionaryHelper.TryGetDictionaryLine("StatusTextSlowConnection");
                        break;
                    case ConnectionState.Unavailable:
                        str += DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff");
                        break;
                    case ConnectionState.Offline:
                        str += DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff");
                        break;
                    default:
                        str += DictionaryHelper.TryGetDictionaryLine("GeneralOk");
                        break;
                }
                // The service part is appended only while Values.ServiceAlive is true; its switch
                // has no default, so a state other than the four listed adds just the label and a
                // space.
                if (ServiceState)
                {
                    str = str + " / " + DictionaryHelper.TryGetDictionaryLine("StatusService") + " ";
                    switch (Common.Systems.Configuration.ConnectionStatus.ServiceState)
                    {
                        case ConnectionState.Ok:
                            str += DictionaryHelper.TryGetDictionaryLine("GeneralOk");
                            break;
                        case ConnectionState.Slow:
                            str += DictionaryHelper.TryGetDictionaryLine("StatusTextSlowConnection");
                            break;
                        case ConnectionState.Unavailable:
                            str += DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff");
                            break;
                        case ConnectionState.Offline:
                            str += DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff");
                            break;
                    }
                }

                return str;
            }
        }

        public static bool ServiceState => Values.ServiceAlive;

        public static string ServiceMessage
        {
            get
            {
                if (!ServiceState)
                    return DictionaryHelper.TryGetDictionaryLine("BottomPanelServiceOff");
                return DictionaryHelper.TryGetDictionaryLine("GeneralOk");
            }
        }

        /// <summary>
        /// The limit applies only when LicenseSpace is above zero and the connection is OK; used
        /// bytes are divided by 1,000,000,000 and truncated before the comparison. For example,
        /// 4,500,000,000 bytes gives 4, which passes with a limit of 5 and fails with a limit of 4.
        /// </summary>
        public static bool LicenseSpaceState
        {
            get
            {
                if (CurrentUserConfiguration.PersonalSettings.LicenseSpace > 0 && Common.Systems.Configuration.ConnectionStatus.IsOK)
                {
                    // A negative used value leads to a call to
                    // CommunicationManager.GetStatisticsByCategories(true) before the value is
                    // formatted and compared below.
                    if (Values.LicenseTypeSpaceUsed < 0)
                        CommunicationManager.GetStatisticsByCategories(true);

                    _licenseSpaceText = string.Format(
                        DictionaryHelper.TryGetDictionaryLine("StatusTextLicenseSpace"),
                        Functions.FormatSize(Values.LicenseTypeSpaceUsed),
                        CurrentUserConfiguration.PersonalSettings.LicenseSpace);

                    if ((int) (Values.LicenseTypeSpaceUsed/1000000000) >= CurrentUserConfiguration.PersonalSettings.LicenseSpace)
                    {
                        Values.HasDiskSpace = false;
                        return false;
                    }

                    Values.HasDiskSpace = true;

                    return true;
                }

                // With no positive limit, or with no connection, disk space is reported as
                // available and the limit is shown as ∞.
                Values.HasDiskSpace = true;
                _licenseSpaceText = string.Format(
                    DictionaryHelper.TryGetDictionaryLine("StatusTextLicenseSpace"),
                    Functions.FormatSize(Values.LicenseTypeSpaceUsed), "∞");
                return true;
            }
        }

        public static string LicenseSpaceMessage => _licenseSpaceText;

        public static bool LicenseInactive => CurrentUserConfiguration.PersonalSettings.LicenseInactive;

        public static string LicenseIsActiveMessage => DictionaryHelper.TryGetDictionaryLine("Active");

        public static string LicenseIsInactiveMessage => DictionaryHelper.TryGetDictionaryLine("Inactive");

        /// <summary>
        /// Valid only strictly before LicenseValidDate; the exact instant and anything later counts
        /// as expired.
        /// </summary>
        public static bool LicenseTimeState => DateTime.Now < CurrentUserConfiguration.PersonalSettings.LicenseValidDate;

        public static string LicenseTimeMessage
        {
            get
            {
                var time = Functions.ToShortSystemDateTimeString(
                    CurrentUserConfiguration.PersonalSettings.LicenseValidDate);
                return string.Format(DictionaryHelper.TryGetDictionaryLine("ValidTo"), time);
            }
        }

        /// <summary>
        /// True only when the last backup is less than 30 days old; a never-set time of
        /// DateTime.MinValue gives false, and any exception is logged and also gives false.
        /// </summary>
        public static bool LastBackupState
        {
            get
            {
                try
                {
                    if (DateTime.Now - CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime < TimeSpan.FromDays(30))
                        return true;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in SystemStatusHelper.LastBackupState: {0}", ex.ToString()), LogDetailLevel.Minimal);
                }

                return false;
            }
        }

        public static string LastBackupMessage
        {
            get
            {
                if (LastBackupState)
                    return string.Format(DictionaryHelper.TryGetDictionaryLine("StatusTextLastBackup"),
                        Functions.ToShortSystemDateTimeString(
                            CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime));
                // If no backup time was ever stored (DateTime.MinValue), the "WasNewer" line is
                // chosen; otherwise the backup is old and the "WasMore" line is chosen.
                return DictionaryHelper.TryGetDictionaryLine(CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime ==
                                                             DateTime.MinValue
                    ? "StatusTextLastBackupWasNewer"
                    : "StatusTextLastBackupWasMore");
            }
        }

        /// <summary>
        /// Up to date when the running assembly version is at least the version stored as available
        /// for update.
        /// </summary>
        public static bool VersionState => Values.AssemblyVersion >= Common.Systems.Configuration.System.UpdateVersion;

        public static string VersionMessage
        {
            get
            {
                return VersionState 
                    ? string.Format(DictionaryHelper.TryGetDictionaryLine("StatusTextUpToDate"), Values.AssemblyVersion) 
                    : string.Format(DictionaryHelper.TryGetDictionaryLine("StatusTextNewVersion"), Common.Systems.Configuration.System.UpdateVersion);
            }
        }

        /// <summary>
        /// True when DetectedFiles reports no backup errors for the user.
        /// </summary>
        public static bool FailedFilesState => !Common.FileOperations.DetectedFiles.HaveErrorsInBackupForUser;

        public static string FailedFiles
        {
            get
            {
                if (FailedFilesState)
                    return DictionaryHelper.TryGetDictionaryLine("StatusTextNoFailedFiles");
                return DictionaryHelper.TryGetDictionaryLine("StatusTextFailedFiles");
            }
        }

        /// <summary>
        /// Kept in step with the authorization flag by CheckStatus: true with "OK" when no
        /// authorization is needed, otherwise false with the unauthorized text.
        /// </summary>
        public static bool OtherErrorsState { get; private set; }

        public static string OtherErrorsMessage { get; private set; }

        /// <summary>
        /// Publicly settable, but every CheckStatus run overwrites it.
        /// </summary>
        public static string ProgramStatusMessage { get; set; }

        /// <summary>
        /// Each read runs the full CheckStatus, including the LicenseSpaceState side effects and a
        /// possible statistics call, and it may fire ProgramStatusChanged.
        /// </summary>
        public static ProgramStatusEnum ProgramStatus
        {
            get
            {
                CheckStatus();
                return _programStatus;
            }
        }

        /// <summary>
        /// Subscribes to the shared events once per process; OtherErrorsState starts true until
        /// the first check.
        /// </summary>
        static SystemStatusHelper()
        {
            CommonEvents.ShowDialog += CommonEventsOnShowDialog;
            CommonEvents.AuthorizeIsNeed += CommonEventsOnAuthorizeIsNeed;
            CommonEvents.AuthorizeIsOk += CommonEventsOnAuthorizeIsOk;
            OtherErrorsMessage = "OK";
            OtherErrorsState = true;
        }

        /// <summary>
        /// Set by the two authorization events and read at the end of CheckStatus.
        /// </summary>
        private static bool _authIsNeed =false;
        private static void CommonEventsOnAuthorizeIsOk()
        {
            _authIsNeed = false;
            CheckStatus();
        }

        public static void CommonEventsOnAuthorizeIsNeed()
        {
            _authIsNeed = true;
            CheckStatus();
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so precedence from highest is: authorization,
        /// license space, license time, license inactive, service, server, last backup, failed
        /// files, other errors. For example, a backup 40 days old with the server down ends as
        /// Warning with ServerMessage, not Inactive.
        /// </summary>
        private static void CheckStatus()
        {
            var status = ProgramStatusEnum.Ok;
            // Even when every check passes, the message shown is the last-backup text.
            ProgramStatusMessage = LastBackupMessage;

            // OtherErrorsState is read here before it is updated at the end of this method, so it
            // reflects the previous run.
            if (!OtherErrorsState)
            {
                status = ProgramStatusEnum.Error;
                ProgramStatusMessage = OtherErrorsMessage;
            }

            if (!FailedFilesState)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = FailedFiles;
            }

            if (!LastBackupState)
            {
                status = ProgramStatusEnum.Inactive;
                ProgramStatusMessage = LastBackupMessage;
            }

            if (!ServerState)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = ServerMessage;
            }

            if (!ServiceState)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = ServiceMessage;
            }

            if (LicenseInactive)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = DictionaryHelper.TryGetDictionaryLine("LicenseInactive"); ;
            }

            if (!LicenseTimeState)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = DictionaryHelper.TryGetDictionaryLine("LicenseIsNotValid");
            }

            // Reading LicenseSpaceState here refreshes HasDiskSpace and the license-space text
            // before LicenseSpaceMessage is read.
            if (!LicenseSpaceState)
            {
                status = ProgramStatusEnum.Warning;
                ProgramStatusMessage = LicenseSpaceMessage;
            }
            // Checked last, so a pending authorization overrides every other result and also
            // updates the other-errors pair.
            if(_authIsNeed)
            {
                status = ProgramStatusEnum.Error;
                ProgramStatusMessage = DictionaryHelper.TryGetDictionaryLine("ErrorTypeUnauthorized");
                OtherErrorsMessage = ProgramStatusMessage;
                OtherErrorsState = false;
            }
            else
            {
                OtherErrorsMessage = "OK";
                OtherErrorsState = true;
            }
            // Only a change of status raises the event; a new message with the same status raises
            // nothing.
            if (_programStatus != status)
            {
                _programStatus = status;
                CommonEvents.FireProgramStatusChanged();
            }
        }

        /// <summary>
        /// An Error dialog raises ProgramStatusChanged without recomputing the status; all other
        /// dialog types are ignored.
        /// </summary>
        private static void CommonEventsOnShowDialog(string message, CommonEvents.DialogType type)
        {
            switch (type)
            {
                case CommonEvents.DialogType.Error:
                    CommonEvents.FireProgramStatusChanged();
                    break;
            }
        }

        /// <summary>
        /// Calling this static method runs the static constructor, and with it the event
        /// subscriptions, if nothing has touched the class before.
        /// </summary>
        internal static void Init()
        {

        }

        /// <summary>
        /// NoBackup, Blocked and LoginIssue are aliases with the same values as Inactive, Error and
        /// Warning, so they cannot be told apart from those; CheckStatus only ever produces
        /// Inactive, Ok, Warning or Error.
        /// </summary>
        public enum ProgramStatusEnum
        {
            Inactive = 0,
            Ok = 1,
            Warning = 2,
            Error = 3,
            Idle = 4,
            NoBackup = Inactive,
            Stopped = 6,
            Blocked = Error,
            LoggedOut = 8,
            LoginIssue = Warning
        }
    }
}
