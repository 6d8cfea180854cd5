/*
 * Checks for Office Open XML extensions, unpacks such files through Compressor and repacks
 * folders; unpacking reports failure as an empty string plus a code in LastErrorType.
 */
using System;
using System.IO;
using System.Linq;
using Common.Backup;
using Common.Logger;
using Common.Util;

namespace Common.FileOperations
{
    public static class CompoundFileOperations
    {
        /// <summary>
        /// Only written on failure, so after a successful call it still holds the code from an
        /// earlier failed one.
        /// </summary>
        public static FailedBackupErrorType LastErrorType;

        public static bool IsCompoundFile(string path)
        {
            // For "report.docx" this yields "docx"; a path without a dot yields the whole path,
            // which matches none.
            string extension = path.Split('.').LastOrDefault();
            return extension != null && (extension.ToUpper() == "DOCX" ||
                                        extension.ToUpper() == "XLSX" ||
                                        extension.ToUpper() == "PPTX");
        }

        public static string UnZipCompoundFile(string mainFilePath, string folder = "")
        {
            try
            {
                return Compressor.UnZipFile(File.OpenRead(mainFilePath), folder);
            }
            catch (IOException ioEx)
            {
                LogWriter.LogEntry("Exception in UnZipCompoundFile - IOException: " + ioEx, LogDetailLevel.Important);
                LastErrorType = FailedBackupErrorType.AccessDenied;
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in UnZipCompoundFile: " + ex, LogDetailLevel.Important);
                LastErrorType = FailedBackupErrorType.UnZipError;
                return string.Empty;
            }
        }

        public static void ZipCompoundFile(string fileName, string path, int level = 1)
        {
            Compressor.CompressFolder(fileName, path, level);
        }
    }
}
