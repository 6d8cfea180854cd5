/*
 * Collects shared constant values: product text, names of folders and files relative to a base
 * directory, size units, URL schemes, protocol strings and batch counts.
 */
namespace Common
{
    public static class Constants
    {
        public const string AssemblyVersion = "2.0.4.93";

        public const string AssemblyCompany = "Garsalix";
        public const string AssemblyCopyright = "Copyright ©  2023 Garsalix";
        public const string AssemblyServiceDesc = "Shield Backup Service";
        public const string AssemblyUITitle = "Garsalix Backup Laptop";
        public const string AssemblyUIDesc = "Online Backup";

        /// <summary>
        /// Folder names end with a backslash, so a name can be appended by plain concatenation. For
        /// example, BackupMainFolder + UpdateFolder gives "Backup\Update\".
        /// </summary>
        public const string FileStoreFolder = "\\NXShield\\";
        public const string BackupMainFolder = "Backup\\";
        public const string UpdateFolder = "Update\\";

        public const string UpdateZipFileName = "NXUpdater.zip";
        public const string UpdateFileName = "NXUpdater.exe";
        /// <summary>
        /// These verbatim paths point into a "db" subfolder relative to wherever the caller roots
        /// them.
        /// </summary>
        public const string SQLiteDbFile = @"db\backupsystem.db3";
        public const string SQLiteDbCashe = @"db\backupcache.db3";
        public const string DefaultExtensionFile = @"DefaultExtensions.xml";
        public const string CommonExtensionFile = @"CommonExtensions.xml";
        public const string BackupRuleFile = @"BackupRule.set";
        public const string EndUserAgreement = "End user agreement.rtf";
        public const string DetectCsv = "detected.list";
        public const string DetectSlowCsv = "detectedslow.list";
        public const string DetectTmpCsv = "detectedTmp.list";
        public const string DetectCsvBackup = "detected_backuping.list";
        public const string DetectCsvBackupTemp = "detected_backuping.temp";
        public const string RestoreList = "restore.list";
        public const string RestoreListTemp = "restore.tmp";
        public const string OfflineStat = "statistic.bin";
        public const string CommandLineParamsFile = "cmd.set";
        public const string ServerCallPage = "/server.php";
        public const string LogPath = @"Logs\";
        public const string AppLogFileName = "logs.log";
        /// <summary>
        /// The time format uses a 24-hour clock and writes the date part with no separators.
        /// </summary>
        public const string TimeFormat = "yyyyMMdd HH:mm:ss";
        public const string ServiceLogFileName = "servicelogs.log";
        public const string SystemSettingsFile = "systemsettings.set";
        public const string UserSettingsFile = "usersettings.set";
        public const string AccountSettingsFile = "accountsettings.set";

        public const string SystemSettingsBackupFile = "systemsettings.bak";
        public const string UserSystemInfoCollectSettingsFile = "collect_settings.xml";

        public const string RestoreTempFileExtension = ".nxtemp";

        public const string LogZip = "logs.zip";
        public const string UpdateLogZip = "updatelogs.zip";

        /// <summary>
        /// This limit is decimal, about 4.77 in units of the MB constant below.
        /// </summary>
        public const long UnversionedFilepartMaxSize = 5000000;

        /// <summary>
        /// MB is 1024 × 1024 and GB is 1024 × MB. They are long so that multiplying them by counts
        /// does not overflow int.
        /// </summary>
        public const long MB = 1048576;
        public const long GB = 1073741824;
        public const string HTTP = "http://";
        public const string HTTPS = "https://";

        public const string ContentType = @"application/x-www-form-urlencoded";

        public const string HeaderIsZipped = "Zipped";
        public const string ResponseOk = "ok";
        public const string ResponseBlockExists = "block exists";

        public const string CompressFileExtension = ".nxzip";

        public const int BlocksInCheck = 10;
        public const int BlocksInUpload = 10;

        public const int LoadingMaxDuration = 20000; //20sec
    }   
}
