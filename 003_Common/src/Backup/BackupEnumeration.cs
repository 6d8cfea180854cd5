/*
 * Defines the numeric codes for backup item kinds, failure reasons and restore filters. Many
 * members are aliases that share another member's value, so they compare equal. Members with no
 * explicit value take the previous value plus one. For example, ContactFolder follows
 * CalendarFolder = 9 and becomes 10.
 */
namespace Common.Backup
{
    public enum BackupItemType
    {
        File,
        Folder,
        HardDrive,
        DesktopFolder,
        FavoritesFolder,
        MyDocumentsFolder = 5,
        Store = 7,
        CalendarFolder = 9,
        ContactFolder,
        NoteFolder,
        PostFolder,
        JournalFolder,
        DistListFolder,
        TaskFolder,
        CalendarEvent = 17,
        Contact,
        Note,
        Post,
        Journal,
        DistList,
        /// <summary>
        /// DistList is 22 by counting on from CalendarEvent = 17, so explicitly setting Task to 24
        /// leaves 23 unused.
        /// </summary>
        Task = 24,

        NetworkHardDrive = 90,

        /// <summary>
        /// NetworkFolder and NetworkFile count on from NetworkHardDrive to 91 and 92.
        /// </summary>
        NetworkFolder,

        NetworkFile,

        Device = 110,

        NetworkDrive = NetworkHardDrive,
        BackupFolder = Folder,
        SyncthingBackup = 111,
        VirtualFolder = 112,
    }

    public enum FailedBackupErrorType
    {
        NoError = 0,
        General = 1,
        Unauthorized = 2,
        Communication = 3,
        DeltaHandling = 4,
        NotFound = 6,
        AccessDenied = 8,
        UnZipError = 9,
        ConnectionLost = 404,
        /// <summary>
        /// The aliases here reuse 1, 2 and 404, so a stored number maps back to only one of the two
        /// names.
        /// </summary>
        AuthenticationFailed = Unauthorized,
        RetryNeeded = 10,
        NoInternetConnection = ConnectionLost,
        TooManyFiles = 12,
        UnKnown = General,
        Size_Error = 13,
        Backup_Fail = 14,
        Connection_Closed = 15,
        FileBlock_Corrupt = 16,
    }

    public enum RestoreFilesFilter
    {
        RestoreBoth,
        DeletedOnly,
        NotDeletedOnly,
        AllFiles = RestoreBoth,
        DeletedFiles = DeletedOnly,
        RestorableFiles = NotDeletedOnly,
        OnlyExisting = NotDeletedOnly,
        /// <summary>
        /// Nothing follows OnlyExisting, which equals NotDeletedOnly = 2, so Nothing takes the
        /// value 3.
        /// </summary>
        Nothing
    }
}
