using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using Common.Backup;
using Common.Logger;

namespace Common.Util
{
    /// <summary>
    /// Zip handling. Data blocks and version records are zip packages holding one part; logs,
    /// compound files and updates are plain zip archives of files.
    /// </summary>
    public static class Compressor
    {
        /// <summary>
        /// Writes input as the one part of a new zip package into output, which stays open.
        /// </summary>
        public static bool ZipPackageStream(Stream input, Stream output, string partName, string contentType,
            ref string errorText, ref FailedBackupErrorType errorType)
        {
            try
            {
                // Only the file name is kept; a full path is not a valid part name.
                var name = partName.Substring(partName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                using (var package = Package.Open(output, FileMode.Create, FileAccess.ReadWrite))
                {
                    var partUri = PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(name), UriKind.Relative));
                    var part = package.CreatePart(partUri, contentType, CompressionOption.Normal);
                    using (var partStream = part.GetStream())
                    {
                        input.CopyTo(partStream);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                errorText = "Exception in Compressor.ZipPackageStream: " + ex.Message;
                errorType = FailedBackupErrorType.UnZipError;
                LogWriter.LogEntry(errorText, LogDetailLevel.Important);
                return false;
            }
        }

        /// <summary>
        /// Copies the content of a zipped stream to output. The new format is the zip package
        /// ZipPackageStream writes; the old format, which data blocks stored long ago may still
        /// have, is any zip archive, package or not, whose first file entry is the content.
        /// </summary>
        public static bool UnZipFromStream(Stream input, Stream output, bool isOldFormat)
        {
            try
            {
                if (isOldFormat)
                {
                    using (var archive = new ZipArchive(input, ZipArchiveMode.Read, true))
                    {
                        var entry = archive.Entries.First(e => e.Name.Length > 0 && e.FullName != "[Content_Types].xml" && !e.FullName.StartsWith("_rels/"));
                        using (var entryStream = entry.Open())
                        {
                            entryStream.CopyTo(output);
                        }
                    }
                    return true;
                }
                using (var package = Package.Open(input, FileMode.Open, FileAccess.Read))
                {
                    var part = package.GetParts().First();
                    using (var partStream = part.GetStream())
                    {
                        partStream.CopyTo(output);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in Compressor.UnZipFromStream: " + ex.Message, LogDetailLevel.Trivial);
                return false;
            }
        }

        /// <summary>
        /// Unpacks the zip archive into folder, a new temp folder when empty, and closes the
        /// stream; returns the folder.
        /// </summary>
        public static string UnZipFile(Stream zip, string folder)
        {
            if (string.IsNullOrEmpty(folder))
                folder = Helper.GetTempPath();
            using (zip)
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, true))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.Combine(folder, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length == 0)
                        continue;
                    using (var entryStream = entry.Open())
                    using (var file = File.Create(target))
                    {
                        entryStream.CopyTo(file);
                    }
                }
            }
            return folder;
        }

        /// <summary>
        /// Unpacks a zip file into folder, replacing files already there.
        /// </summary>
        public static string UnZipFile(string zipFile, string folder)
        {
            using (var zip = File.OpenRead(zipFile))
            {
                return UnZipFile(zip, folder);
            }
        }

        /// <summary>
        /// Packs every file under folder, by its path relative to folder, into a new zip file.
        /// </summary>
        public static void CompressFolder(string zipFileName, string folder, int level)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            Compress(zipFileName, files.Select(f => new KeyValuePair<string, string>(f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'), f)), level);
        }

        /// <summary>
        /// Packs the files, each under its file name, into a new zip file; files open for writing
        /// (such as the live log) are read too.
        /// </summary>
        public static void CompressFiles(string zipFileName, List<string> files, int level)
        {
            Compress(zipFileName, files.Select(f => new KeyValuePair<string, string>(Path.GetFileName(f), f)), level);
        }

        /// <summary>
        /// level as in zip tools: 0 stores, 1 to 5 compress fast, higher compress best.
        /// </summary>
        private static void Compress(string zipFileName, IEnumerable<KeyValuePair<string, string>> entries, int level)
        {
            var compression = level <= 0 ? CompressionLevel.NoCompression : level <= 5 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            using (var archive = new ZipArchive(File.Create(zipFileName), ZipArchiveMode.Create, false))
            {
                foreach (var entry in entries)
                {
                    using (var source = new FileStream(entry.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = archive.CreateEntry(entry.Key, compression).Open())
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
    }
}
