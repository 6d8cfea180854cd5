/*
 * Turns an error level into a log detail level and writes one formatted line through
 * LogWriter.LogEntry. LogEntry then checks that detail level against the configured one and
 * decides whether the line is kept.
 */
using System;
using Common.Logger;

namespace Common.Logger
{
    /// <summary>
    /// This class is error handling.
    /// </summary>
    public static class ErrorHandler
    {
        #region [Public methods.]
        /// <summary>
        /// Logs error message to the log file.
        /// </summary>
        /// <param name="error">Error message.</param>
        /// <param name="level">Log level.</param>
        public static void Log(string error, ErrorLevel level)
        {
            // Levels not named in the switch keep General. Debug and Info become Trivial, and
            // Error and Critical become Important. LogEntry's comparison with the configured level
            // then decides which of them reach the file.
            var detailLevel = LogDetailLevel.General;
            switch (level)
            {
                case ErrorLevel.Debug:
                case ErrorLevel.Info:
                    {
                        detailLevel = LogDetailLevel.Trivial;
                    } break;
                case ErrorLevel.Error:
                case ErrorLevel.Critical:
                    {
                        detailLevel = LogDetailLevel.Important;
                    } break;
            }
            LogWriter.LogEntry(string.Format("Error level {0}:{1}", level, error), detailLevel);
        }

        /// <summary>
        /// Uses the same level mapping as the other overload and adds the exception's ToString text
        /// after "details:". The level defaults to Error, which maps to Important.
        /// </summary>
        public static void Log(string error, Exception ex, ErrorLevel level = ErrorLevel.Error)
        {
            var detailLevel = LogDetailLevel.General;
            switch (level)
            {
                case ErrorLevel.Debug:
                case ErrorLevel.Info:
                    {
                        detailLevel = LogDetailLevel.Trivial;
                    }
                    break;
                case ErrorLevel.Error:
                case ErrorLevel.Critical:
                    {
                        detailLevel = LogDetailLevel.Important;
                    }
                    break;
            }
            LogWriter.LogEntry(string.Format("Error level {0}:{1} details: {2}", level, error, ex), detailLevel);
        }

        #endregion
    }
}
