/*
 * Holds a file's name, full path and size in bytes for LogWriter.LogFileEvent.
 */
namespace Common.Logger
{
    public class FileLogEntry
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public long SizeInBytes { get; set; }

    }
}
