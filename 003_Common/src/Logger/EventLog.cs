using System.Xml.Serialization;

namespace Common.Logger
{
    public enum ErrorLevel
    {
        /// <summary>
        /// Values rise with severity, so a numeric comparison can filter by level.
        /// </summary>
        Info = 0,
        Warning = 1,
        Error = 2,
        Stopper = 3
    }

    public enum LogDetailLevel
    {
        /// <summary>
        /// A higher value means less important detail.
        /// </summary>
        Important = 1,
        General = 2,
        Trivial = 3
    }

    public enum LogEntryType
    {
        /// <summary>
        /// From StartingBackup on the numbers are explicit; a new member added in the middle would
        /// shift the values after it.
        /// </summary>
        SessionStarted,
        SessionEnded,
        GeneralLogEvent,
        StartingBackup = 3,
        ContinuingBackup,
        BackupFinished,
        BackupError,
        StartingRestore = 7,
        RestoreFinished,
        RestoreError,

        FileNotFound = 10,
        FileNotChanged,
        NotSupported
    }
}
