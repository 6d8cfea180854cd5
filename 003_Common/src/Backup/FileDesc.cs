/*
 * Holds a file's name, length, last change time and parts, and writes them as version-file text: a
 * header line tagged 0 followed by each FilePart's lines. FromVerFileString reads back only the
 * header and leaves FileParts empty for the caller to fill. Two flags classify the file by its
 * name. GetVersionDate reads the date of the selected version of a given BackupFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Common.Logger;
using Common.Util;

namespace Common.Backup
{
    public class FileDesc
    {
        public string FileName = string.Empty;
        public long Length;
        public DateTime LastChangedData;
        public List<FilePart> FileParts = new List<FilePart>();

        public FileDesc()
        {
            Length = 0;
        }

        public string ToVerFileString()
        {
            var sb = new StringBuilder();
            // The date uses a fixed pattern with the invariant culture, so the text reads the same
            // under any culture.
            sb.AppendLine(string.Format("0|{0}|{1}|{2}", FileName, Length, LastChangedData.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture)));
            foreach (var fp in FileParts)
            {
                sb.Append(fp.ToVerFileString());
            }
            return sb.ToString();
        }

        public bool IsPdfFile => false;

        public bool IsOutlookFile => !string.IsNullOrEmpty(FileName) && FileName.EndsWith(".pst", StringComparison.OrdinalIgnoreCase);

        public bool IsAppDataFile
        {
            get
            {
                if (string.IsNullOrEmpty(FileName))return false;
                var elements = FileName.Split('\\');
                // The fourth path segment must be exactly AppData, case included. For example,
                // C:\Users\someone\AppData\x splits into C:, Users, someone, AppData, x and
                // returns true.
                return elements.Length > 3 && elements[3].Equals("AppData");
            }
        }

        /// <summary>
        /// Returns null unless the line starts with 0 and has exactly four '|' fields. A length
        /// that doesn't parse stays 0.
        /// </summary>
        public static FileDesc FromVerFileString(string verFileLine)
        {
            if (verFileLine[0] != '0')
                return null;

            var els = verFileLine.Trim().Split('|');
            var fd = new FileDesc();
            if (els.Count() != 4)
                return null;

            fd.FileName = els[1];
            if (long.TryParse(els[2], out var l))
                fd.Length = l;
            fd.LastChangedData = Functions.ParseSettingsDateTime(els[3]);
            if (fd.FileParts == null)
                fd.FileParts = new List<FilePart>();

            return fd;
        }

        /// <summary>
        /// SelectedVersion -1 means the last version. Only backupFile is read. Any failure, such as
        /// an empty Versions list, is logged and DateTime.Now is returned.
        /// </summary>
        public DateTime GetVersionDate(BackupFile backupFile)
        {
            try
            {
                return backupFile.SelectedVersion == -1 ? backupFile.Versions.Last().Date : backupFile.Versions[backupFile.SelectedVersion].Date;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Exception in FileDesc.GetVersionDate: {ex.ToString()}", LogDetailLevel.Trivial);
                return DateTime.Now;
            }
        }
    }
}
