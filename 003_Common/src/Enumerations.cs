/*
 * Gathers small enums and string codes for transfer protocol, file processing stages, client
 * status, connection state, server usage categories and Windows versions.
 */
using System;

namespace Common
{
    public enum TransferProtocol
    {
        Http = 1,
        Https = 2
    }

    /// <summary>
    /// FileOperation
    /// </summary>
    public enum FileOperation
    {
        Start = 0,
        Handling = 1,
        BlocksProcess = 2,
        BlocksPostCheck = 3,
        VerFileUploading = 4,
        Finish = 5,
        Error = 6,
        Unknown = 7,
        /// <summary>
        /// Checking, Uploading, Completed and Failed only rename stages 3, 4, 5 and 6. Done is a
        /// separate value, 8.
        /// </summary>
        Checking = BlocksPostCheck,
        Uploading = VerFileUploading,
        Completed = Finish,
        Done = 8,
        Failed = Error,
    }

    /// <summary>
    /// Lowercase status strings kept as constants so senders and comparers use the same text.
    /// </summary>
    public static class ClientStatus
    {
        public const string BackupStart = "backupstart";
        public const string BackupInProgress = "backupinprogress";
        public const string BackupEnd = "backupend";
        public const string BackupError = "backuperror";

        public const string RestoreStart = "restorestart";
        public const string RestoreInProgress = "restoreinprogress";
        public const string RestoreEnd = "restoreend";
        public const string RestoreError = "restoreerror";
        public const string ServiceOk = "serviceok";
        public const string ServiceOff = "serviceoff";

        public const string Other = "other";
    }

    /// <summary>
    /// The non-zero values are separate bits and can be combined. For example, Slow | Unavailable
    /// gives 9. Because ConnectionOk is 0, HasFlag(ConnectionOk) is true for every value.
    /// </summary>
    [Flags]
    public enum ConnectionState
    {
        ConnectionOk = 0,
        ConnectionSlow = 1,
        NoConnectionToServer = 8,
        NoInternetConnection = 32,
        Ok = ConnectionOk,
        Slow = ConnectionSlow,
        SlowConnection = ConnectionSlow,
        Unavailable = NoConnectionToServer,
        Offline = NoInternetConnection
    }

    /// <summary>
    /// The lowercase member names come out exactly as written when ToString is called.
    /// </summary>
    public enum ServerResponseFileTypes
    {
        documents = 0,
        music = 1,
        email = 2,
        pictures = 3,
        video = 4,
        others = 5,
        total_used = 6,
        total_files_count = 7,
        currentOverall = 8,
        BackupUsage = 9,
        BackupFreeSpace = 10,
        TotalStoredFilesCount = 11,
        NONE = 12,
        BROWSER = 13
    }

    /// <summary>
    /// Server editions take 1 to 6, client editions 100 to 105, and Unknown is 1000.
    /// </summary>
    public enum WindowsVersionType
    {
        Zero = 0,
        WindowsServer2000 = 1,
        WindowsServer2003 = 2,
        WindowsServer2008 = 3,
        WindowsServer2008R2 = 4,
        WindowsServer2012 = 5,
        WindowsServer2012R2 = 6,
        WindowsXP = 100,
        WindowsVista = 101,
        Windows7 = 102,
        Windows8 = 103,
        Windows81 = 104,
        Windows10 = 105,
        Unknown = 1000
    }
}
