/*
 * Appends pipe-separated lines to one log file and rotates that file in the background. Every
 * write goes through WriteLogLine, which appends under a lock, flags that the size should be
 * checked and starts the checker thread if it is not running. The checker wakes each second. When
 * a write has happened and the file is over 5,000,000 bytes, it renames the file to a numbered
 * .old file and calls RemoveOldFiles. RemoveOldFiles deletes the oldest files until the whole set
 * compresses to at most 4,800,000 bytes. The log path is fixed once, in the static constructor.
 */
using Common.Systems;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Util;

namespace Common.Logger
{
    public class LogWriter
    {
        /// <summary>
        /// Gives a four-digit, zero-padded number plus .old, so 7 becomes 0007.old. Because every
        /// number has the same width, ordinary string sorting matches numeric order.
        /// </summary>
        private const string ExtensionFormat = "{0:D4}.old";
        /// <summary>
        /// Each write sets this flag and the checker clears it, so the file size is only examined
        /// after new output.
        /// </summary>
        private static bool _needCheckSize = true;
        private static readonly object Locker = new object();
        private static readonly String _logFileName;
        private static Thread _checkThread;
        /// <summary>
        /// True while CheckFileSize runs. Its finally block resets the flag, and WriteLogLine then
        /// starts a new thread.
        /// </summary>
        private static bool _threadRunned = false;

        static LogWriter()
        {

            // The file name depends on whether the process runs as a service. The directory is
            // created up front so the first append does not fail on a missing folder.
            _logFileName = Configuration.CurrentUserConfiguration.FileHandler.GetLogFileName(Configuration.IsService);
            var dirName = Path.GetDirectoryName(_logFileName);
            if (dirName != null && !Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
        }

        private static void CreateCheckTread()
        {
            // A lowest-priority background thread, so it does not keep the process alive. It
            // copies the caller's cultures, which its formatted log messages then use.
            _checkThread = new Thread(CheckFileSize)
            {
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            // Set before Start, so a later write under the lock does not start a second thread.
            _threadRunned = true;
            _checkThread.Start();
        }

        public static void LogEntry(string entry, LogDetailLevel detailLevel = LogDetailLevel.General)
        {
            // Drops empty entries, and any entry whose level number is above the configured
            // System._LogDetailLevel.
            if (string.IsNullOrEmpty(entry))
                return;
            if ((int)detailLevel > Configuration.System._LogDetailLevel)
                return;

            // The pipe separates fields and each entry must stay on one line, so pipes become
            // spaces and line breaks become <br>.
            if (entry.Contains('|'))
                entry = entry.Replace('|', ' ');

            if (entry.Contains(Environment.NewLine))
                entry = entry.Replace(Environment.NewLine, "<br>");

            WriteLogLine(string.Format("{0}|{1}|{2:dd.MM.yyyy HH:mm:ss}|{3}|{4}",
            Thread.CurrentThread.GetHashCode(),
            LogEntryType.GeneralLogEvent, DateTime.Now,
            Configuration.Values.AssemblyVersion,
            entry));
        }

        /// <summary>
        /// Logs the configured proxy type and, for manual or system proxies, the server and account
        /// details. Passwords appear only as *** or empty, and only at Trivial level. Any exception
        /// is logged instead of thrown.
        /// </summary>
        public static void LogProxySettings()
        {
            try
            {
                if (Configuration.System.Proxy == null || Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.OffProxy)
                {
                    LogEntry(string.Format("Proxy settings: {0}", Configuration.System.Proxy?.CurrentType.ToString()), LogDetailLevel.Important);
                }
                else if (Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.ManualProxy)
                {
                    LogEntry(string.Format("Proxy settings: {0}, Server: {1}, Port: {2}, Username: {3}, Domain: {4}",
                        Configuration.System.Proxy.CurrentType.ToString(),
                        Configuration.System.Proxy.Server,
                        Configuration.System.Proxy.Port,
                        Configuration.System.Proxy.Username,
                        Configuration.System.Proxy.Domain), LogDetailLevel.Important);
                    LogEntry(string.Format("Proxy settings: {0}, Password: {1}",
                        Configuration.System.Proxy.CurrentType.ToString(),
                        (Configuration.System.Proxy.Password != null && Configuration.System.Proxy.Password.Length > 0) ? "***" : ""), LogDetailLevel.Trivial);
                }
                else if (Configuration.System.Proxy.CurrentType == ProxySettings.ProxyTypes.SystemProxy)
                {
                    LogEntry(string.Format("Proxy settings: {0}", Configuration.System.Proxy.CurrentType.ToString()), LogDetailLevel.Important);

                    // For the system proxy, the address and credentials come from the process
                    // default proxy, not from the stored fields.
                    var dProxy = System.Net.WebRequest.DefaultWebProxy;
                    var address = Helper.Address(dProxy);
                    if (address != null)
                    {
                        LogEntry(string.Format("Proxy settings: {0}, Server: {1}",
                            Configuration.System.Proxy.CurrentType.ToString(),
                            (Helper.Address(dProxy).ToString()) ?? ""), LogDetailLevel.Important);
                    }
                    if (dProxy.Credentials != null)
                    {
                        var creds = dProxy.Credentials.GetCredential(address, "");
                        if (creds != null)
                        {
                            LogEntry(string.Format("Proxy settings: {0}, Domain: {1}, UserName: {2}",
                                Configuration.System.Proxy.CurrentType.ToString(),
                                (creds.Domain) ?? "",
                                (creds.UserName) ?? ""), LogDetailLevel.Important);
                            LogEntry(string.Format("Proxy settings: {0}, Password: {1}",
                                Configuration.System.Proxy.CurrentType.ToString(),
                                string.IsNullOrEmpty(creds.Password) ? "" : "***"), LogDetailLevel.Trivial);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogEntry("Error: Exception in LogProxySettings: " + ex?.ToString(), LogDetailLevel.Important);
            }
        }
        /// <summary>
        /// Logs the backup schedule. Only Daily includes a time, shown in whole hours: 14 gives "at
        /// 14:00", and minutes are dropped.
        /// </summary>
        public static void LogBackupTimingSettings()
        {
            try
            {
                var type = Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingType;
                if (type == Util.BackupTimingType.Daily)
                {
                    LogEntry(string.Format("Backup timing type: {0} at {1}:00",
                        type.ToString(),
                        Configuration.CurrentUserConfiguration.PersonalSettings.BackupTimingTime.Hours), LogDetailLevel.General);
                }
                else
                {
                    LogEntry(string.Format("Backup timing type: {0}",
                        type.ToString()), LogDetailLevel.General);
                }
            }
            catch (Exception ex)
            {
                LogEntry("Error: Exception in LogBackupTimingSettings: " + ex?.ToString(), LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Applies the same detail filter as LogEntry. The line holds the thread hash, the given
        /// type and the time, then the file name, path and size in bytes. entry must not be null,
        /// because its properties are read directly.
        /// </summary>
        public static void LogFileEvent(LogEntryType type, FileLogEntry entry, LogDetailLevel detailLevel)
        {
            if ((int)detailLevel > Configuration.System._LogDetailLevel)
                return;

            WriteLogLine(string.Format("{0}|{1}|{2:dd.MM.yyyy HH:mm:ss}|File: {3},Path: {4},Size: {5}b",
                Thread.CurrentThread.GetHashCode(),
                type, DateTime.Now, entry.FileName, entry.FullPath, entry.SizeInBytes));
        }

        private static void CheckFileSize()
        {
            try
            {
                _threadRunned = true;
                var extensionlessFileName = string.Empty;
                var lastNum = 0;
                while (true)
                {
                    Thread.Sleep(1000);

                    // The rotation base name and the starting number are worked out once, after
                    // the log file first exists. For example, C:\logs\app.log gives C:\logs\app.
                    if (string.IsNullOrEmpty(extensionlessFileName))
                    {
                        if (!File.Exists(_logFileName))
                            continue;
                        extensionlessFileName = Path.GetDirectoryName(_logFileName) + "\\" + Path.GetFileNameWithoutExtension(_logFileName);
                        try
                        {
                            lastNum = GetLastOldLogNum(extensionlessFileName);
                        }
                        catch (Exception ex)
                        {
                            LogEntry(string.Format("Exception in CheckFileSize: {0}", ex.ToString()), LogDetailLevel.Trivial);
                        }
                    }


                    // Skips the file system unless a write has happened since the last pass. The
                    // flag is cleared before the check, so writes during the check trigger another
                    // pass.
                    if (!_needCheckSize)
                        continue;
                    _needCheckSize = false;
                    try
                    {
                        var fileInfo = new FileInfo(_logFileName);
                        if (!fileInfo.Exists || fileInfo.Length <= 5000000)
                            continue;

                        // Moves past numbers already taken and stops at 9999. For example, with
                        // lastNum 3 and app.0003.old present, the file goes to app.0004.old.
                        var nFileName = extensionlessFileName + "." + string.Format(ExtensionFormat, lastNum);
                        while (File.Exists(nFileName) && lastNum < 9999)
                        {
                            lastNum++;
                            nFileName = extensionlessFileName + "." + string.Format(ExtensionFormat, lastNum);
                        }

                        // ChangeExtension replaces the last extension with 0004.old, which gives
                        // the same name as nFileName. lastNum is not advanced here, so the next
                        // rotation's loop steps past this file.
                        fileInfo.MoveTo(Path.ChangeExtension(_logFileName, string.Format(ExtensionFormat, lastNum)));
                        RemoveOldFiles(extensionlessFileName);
                    }
                    catch (Exception ex)
                    {
                        LogEntry(string.Format("Exception in CheckFileSize: {0}", ex.ToString()), LogDetailLevel.Trivial);
                    }
                }
            }
            finally
            {
                _threadRunned = false;
            }
        }

        /// <summary>
        /// Prunes rotated logs by compressed size. All matching .old files plus the live log are
        /// compressed at level 9 into a temp file. While that archive is over 4,800,000 bytes, the
        /// oldest files are deleted and the test repeats. The temp archive is deleted after each
        /// measurement, and errors are logged at Trivial level.
        /// </summary>
        public static void RemoveOldFiles(String extensionlessFileName)
        {
            try
            {
                // The directory and the name prefix are split at the last backslash. Sorting puts
                // the lowest number first, and the live log is appended last.
                var heap = Directory.GetFiles(
                        extensionlessFileName.Substring(0, extensionlessFileName.LastIndexOf("\\", StringComparison.Ordinal)),
                        extensionlessFileName.Substring(extensionlessFileName.LastIndexOf("\\", StringComparison.Ordinal) + 1) + "*.old")
                    .OrderBy(l => l).ToList();
                heap.Add(_logFileName);

                var tryAgain = true;
                while (tryAgain)
                {
                    var tempFileName = Path.GetTempFileName();
                    Common.Util.Compressor.CompressFiles(tempFileName, heap, 9);
                    var file = new FileInfo(tempFileName);
                    if (file.Exists)
                    {
                        if (file.Length > 4800000)
                        {
                            // Deletes the share of files by which the archive is too large, and at
                            // least one. For example, 10 files compressing to 9,600,000 bytes keep
                            // ceil(10 × 0.5) = 5, so 5 are deleted.
                            var toRemove = Math.Max(1, heap.Count - ((int)Math.Ceiling(heap.Count * (4800000.0 / file.Length))));
                            for (var i = 0; i < toRemove; i++)
                            {
                                File.Delete(heap[0]);
                                heap.RemoveAt(0);
                            }
                        }
                        else
                        {
                            tryAgain = false;
                        }
                        file.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                LogEntry(string.Format("Exception in LogWritter.RemoveOldFiles: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Returns the next rotation number: 1 when there are no .old files, otherwise the highest
        /// number plus one. The four digits are read right after the base name and its dot.
        /// </summary>
        private static int GetLastOldLogNum(string extensionlessFileName)
        {
            var heap = Directory.GetFiles(
                        extensionlessFileName.Substring(0, extensionlessFileName.LastIndexOf("\\", StringComparison.Ordinal)),
                        extensionlessFileName.Substring(extensionlessFileName.LastIndexOf("\\", StringComparison.Ordinal) + 1) + "*.old")
                    .OrderBy(l => l).ToList();
            if (heap.Count == 0)
            {
                return 1;
            }

            var firstNum = int.Parse(heap.First().Substring(extensionlessFileName.Length + 1, 4));
            var lastNum = int.Parse(heap.Last().Substring(extensionlessFileName.Length + 1, 4));
            // When the lowest number is above 2000, all files are renumbered so the lowest becomes
            // 1. For example, 2001 to 2005 become 0001 to 0005 and 6 is returned, which leaves
            // room below the 9999 limit used in CheckFileSize.
            if (firstNum > 2000)
            {
                firstNum--;
                lastNum = 0;
                foreach (var fName in heap)
                {
                    var num = int.Parse(fName.Substring(extensionlessFileName.Length + 1, 4));
                    var newNum = num - firstNum;
                    File.Move(fName, fName.Replace(string.Format(ExtensionFormat, num), string.Format(ExtensionFormat, newNum)));
                    lastNum = Math.Max(newNum, lastNum);
                }
            }
            return lastNum + 1;
        }

        /// <summary>
        /// Appends one line and, under the same lock, flags a size check and starts the checker
        /// thread if none is running. Argument, disposal and I/O exceptions are swallowed; other
        /// exception types still propagate.
        /// </summary>
        private static void WriteLogLine(string line)
        {
            try
            {
                lock (Locker)
                {
                    File.AppendAllText(_logFileName, line + Environment.NewLine);
                    _needCheckSize = true;
                    if (_checkThread == null || !_threadRunned)
                    {
                        CreateCheckTread();
                    }
                }
            }
            catch (ArgumentNullException)
            { }
            catch (ArgumentException)
            { }
            catch (ObjectDisposedException)
            { }
            catch (IOException)
            { }
        }

    }
}
