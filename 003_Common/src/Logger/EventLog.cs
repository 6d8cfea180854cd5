/*
 * Defines log severity, detail level and entry kinds. Severity rises from Info 0 to Critical 4.
 * Debug is -1, so a check such as level >= Info leaves it out.
 */
using System.Xml.Serialization;

namespace Common.Logger
{
    public enum ErrorLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Stopper = 3,
        Critical = 4,
        Debug = -1
    }

    public enum LogDetailLevel
    {
        /// <summary>
        /// Most names below are aliases of these three values, so a higher number means more
        /// detail.
        /// </summary>
        Important = 1,
        General = 2,
        Trivial = 3,

        // The other parts name the same three levels in their own words.
        Always = Important,
        Critical = Important,
        Error = Important,
        Errors = Important,
        ERR = Important,
        Exception = Important,
        High = Important,
        Minimal = Important,
        Medium = General,
        Normal = General,
        Simple = General,
        Quite = General,
        Low = Trivial,
        Detail = Trivial,
        Detailed = Trivial,
        Debug = Trivial,
        Verbose = Trivial,
        Full = Trivial,
        Total = Trivial,
        Breaks = Trivial
    }

    public enum LogEntryType
    {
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
        NotSupported,
        Error = BackupError,
        Restore = StartingRestore,
        /// <summary>
        /// FileExistAfterRestore counts on from Restore = 7 to reach 8, the same value as
        /// RestoreFinished, so the two compare equal.
        /// </summary>
        FileExistAfterRestore
    }
}
