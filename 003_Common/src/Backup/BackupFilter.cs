/*
 * Decides whether a file or folder should be backed up. Init copies rules from the configuration's
 * extensions helper into folder and file lists, but only when the common-extension file's write
 * time has moved forward; folder entries are given trailing backslashes. CheckFile runs attribute,
 * size, extension and name tests, then passes the full path to CheckDirectory. CheckDirectory
 * alternates between the two nested folder lists to reach its answer. One lock guards all rule
 * state, and Init, CheckFile and CheckDirectory each take it; ExtensionMethods supplies the
 * compound-extension and reparse-point tests.
 */
using Common.FileOperations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.Backup
{
    public class BackupFilter
    {
        private string _systemLetter;
        private readonly string _commonExtensionFileName;
        private readonly Systems.UserConfiguration _configuration;
        public List<Common.Util.DiskInfo> ListUsb = new List<Common.Util.DiskInfo>();

        /// <summary>
        /// Starts negative so the size limit in CheckFile, which applies only above zero, stays off
        /// until Init copies a positive MaxSize.
        /// </summary>
        private long _maxFilesize = -1000;
        private List<string> _excludedFolderList = new List<string>();
        private List<string> _includeFolderList = new List<string>();
        private List<string> _defaultSystemDirs = new List<string>();

        private readonly List<string> _includeFileNamesList = new List<string>();
        private readonly List<string> _includeFilePathsList = new List<string>();

        private readonly List<Common.Util.NetworkDrive> _networkDrives = new List<Common.Util.NetworkDrive>();

        private List<string> _cacheList = new List<string>();


        private static readonly List<string> HardCodedUserDirs = new List<string>
         {
             "appdata",
             "application data",
             "local settings",
             "nethood",
             "printhood"
         };

        public BackupFilter(Systems.UserConfiguration config)
        {
            _commonExtensionFileName = config.FileHandler.BackupCommonExtensionFileName;
            _configuration = config;
        }

        /// <summary>
        /// Guards every list that Init replaces while checks read them; Monitor locks are
        /// re-entrant, so CheckFile calling Init inside its own lock does not deadlock.
        /// </summary>
        private object o = new object();
        private DateTime _lastChanged = DateTime.MinValue;

        /// <summary>
        /// Returns true only when the common-extension file exists and its last write time is later
        /// than the recorded one, and then records the new time. A second call with no edit in
        /// between returns false; a missing file returns false and leaves the record unchanged.
        /// </summary>
        private bool Changed()
        {
            if (!System.IO.File.Exists(_commonExtensionFileName))
            {
                return false;
            }
            DateTime dtNew = System.IO.File.GetLastWriteTime(_commonExtensionFileName);
            if (_lastChanged >= dtNew)
                return false;
            _lastChanged = dtNew;
            return true;
        }

        public void Init()
        {
            lock (o)
            {
                FileOperations.ExtensionsHelper extensionsHelper = _configuration.Extensions;
                // Settings load on every call, but the fields below refresh only when Changed sees
                // a newer file, so a missing file leaves them at their previous values.
                extensionsHelper.LoadCommonExtensionsSettings();

                if (!Changed())
                    return;

                _maxFilesize = extensionsHelper.MaxSize;

                // _excludedFolderList is filled from BackupFolders and _includeFolderList from
                // NotBackupFolders, and CheckDirectory uses them in that sense. The trailing
                // backslash makes prefix matches stop at folder boundaries: "c:\data\" matches
                // "c:\data\x\" but not "c:\database\".
                _excludedFolderList = extensionsHelper.BackupFolders.Select(s => s.EndsWith("\\") ? s : s + "\\").ToList();

                _includeFolderList =
                    extensionsHelper.NotBackupFolders.Select(s => s.EndsWith("\\") ? s : s + "\\").
                        ToList();

                // The rewrite happens only inside a refresh, so ListUsb must already be filled
                // when Init sees a changed file; filling it later has no effect until the file
                // changes again.
                if (ListUsb != null && ListUsb.Count > 0)
                {
                    ReplaceSerialNumberToDiskName();
                }

                _includeFileNamesList.Clear();
                _includeFileNamesList.AddRange(extensionsHelper.NotBackupFileNames);

                _includeFilePathsList.Clear();
                _includeFilePathsList.AddRange(extensionsHelper.NotBackupFilePaths);

                // letter of system driver - "C"
                // (off Windows the System folder is an empty path: with the separator it is the root)
                _systemLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar).Replace("\\", "").Replace(":", "");

                _networkDrives.Clear();
                _networkDrives.AddRange(extensionsHelper.NetworkDrivesList);

                _cacheList = Util.CacheHelper.GetCachePaths();


                _defaultSystemDirs = ExtensionsHelper.GetNotBackupByDefaultDirectories();
            }
        }

        /// <summary>
        /// For each entry in both folder lists that begins with the serial number of a removable
        /// disk in ListUsb, the first such disk's serial is replaced by its DiskName with any ":\"
        /// removed. Replace swaps every occurrence of the serial in the entry, and entries with no
        /// match are copied unchanged.
        /// </summary>
        private void ReplaceSerialNumberToDiskName()
        {
            List<string> excludedFolderReplaced = new List<string>();
            foreach (string folder in _excludedFolderList)
            {
                var f = folder;

                if (ListUsb.Any(x => x.DiskType == DriveType.Removable && folder.StartsWith(x.SerialNumber)))
                {
                    var diskInfo = ListUsb.FirstOrDefault(x => x.DiskType == DriveType.Removable && folder.StartsWith(x.SerialNumber));
                    f = folder.Replace(diskInfo.SerialNumber, diskInfo.DiskName.Replace(":\\", ""));
                }
                excludedFolderReplaced.Add(f);
            }
            _excludedFolderList = excludedFolderReplaced.ToList();

            List<string> includeFolderReplaced = new List<string>();
            foreach (string folder in _includeFolderList)
            {
                var f = folder;

                if (ListUsb.Any(x => x.DiskType == DriveType.Removable && folder.StartsWith(x.SerialNumber)))
                {
                    var diskInfo = ListUsb.FirstOrDefault(x => x.DiskType == DriveType.Removable && folder.StartsWith(x.SerialNumber));
                    f = folder.Replace(diskInfo.SerialNumber, diskInfo.DiskName.Replace(":\\", ""));
                }
                includeFolderReplaced.Add(f);
            }
            _includeFolderList = includeFolderReplaced.ToList();
        }

        public bool CheckFile(string name)
        {
            return CheckFile(new FileInfo(name));
        }

        /// <summary>
        /// Returns false at the first failing test. Attribute, size and hidden tests run only for
        /// existing files, while extension, path and name rules apply either way. The .pst special
        /// case returns true before the hard-coded names and folder rules are tried, and
        /// CheckDirectory has the last word.
        /// </summary>
        public bool CheckFile(FileInfo fileInfo)
        {
            lock (o)
            {
                if (fileInfo.Exists)
                {
                    // Checking the common-extension file itself triggers a reload, so edited rules
                    // take effect from this check on.
                    if (fileInfo.FullName.Equals(_commonExtensionFileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Init();
                    }
                    // Nothing under the two local folders named by FileHandler is backed up.
                    if (fileInfo.FullName.StartsWith(FileHandler.GarsalixLocalPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                    if (fileInfo.FullName.StartsWith(_configuration.FileHandler.GarsalixUserLocalPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }

                    // Enforced only for a positive limit; the initial -1000, or a copied -1, means
                    // no limit.
                    if (_maxFilesize > 0 && fileInfo.Length > _maxFilesize)
                    {
                        return false;
                    }

                    if (fileInfo.Length == 0 && !_configuration.Extensions.IsNeedToBackupEmptyFiles)
                    {
                        return false;
                    }

                    if (File.GetAttributes(fileInfo.FullName).HasFlag(FileAttributes.Hidden) && !_configuration.Extensions.IsNeedToBackupHiddenFiles)
                    {
                        return false;
                    }

                    if (string.IsNullOrEmpty(fileInfo.Extension) && !_configuration.Extensions.IsNeedToBackupEmptyExtension)
                    {
                        return false;
                    }

                }

                // A file whose extension equals an entry of SelectedExtensions, ignoring case, is
                // rejected here; ".tar.gz" is compared as a whole.
                if (CheckExists(_configuration.Extensions.SelectedExtensions, fileInfo.ExtensionMultiply()))
                {
                    return false;
                }

                if (CheckExists(_includeFilePathsList, fileInfo.FullName))
                {
                    return false;
                }

                if (CheckExists(_includeFileNamesList, fileInfo.Name))
                {
                    return false;
                }

                // Matching .pst files return true here, so the hard-coded name filters and every
                // folder rule are skipped for them.
                if (CheckSpecialFiles(fileInfo))
                {
                    return true;
                }

                // The name is lowercased first, so the literal tests in CheckHardCodedSystemFiles
                // ignore case.
                if (!CheckHardCodedSystemFiles(fileInfo.Name.ToLower()))
                {
                    return false;
                }
            }

            // This runs outside the lock, and CheckDirectory takes it again. Because the file's
            // own path is passed, it gains a trailing backslash and folder prefixes still match.
            // DirectoryInfo.Exists is false for a file path, so the reparse-point walk is skipped.
            return CheckDirectory(fileInfo.FullName);
        }

        /// <summary>
        /// Compares prefixes, ignoring case, against the default not-backup directories set by
        /// Init; before Init the list is empty and the result is false.
        /// </summary>
        public bool IsThisSystemFile(string path)
        {
            return _defaultSystemDirs.Any(t => path.StartsWith(t, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// True for a ".pst" extension (compared with ==, so case-sensitive) in a folder whose path
        /// contains the hard-coded AppData subpath or starts with the Personal special folder.
        /// </summary>
        private bool CheckSpecialFiles(FileInfo fileInfo)
        {
            if (fileInfo.Extension == ".pst" && fileInfo.Directory != null)
            {
                if (fileInfo.Directory.FullName.Contains(@"\AppData\Local\Microsoft\Outlook"))
                {
                    return true;
                }
                if (fileInfo.Directory.FullName.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CheckOSTFiles(FileInfo fileInfo)
        {
            if (string.Equals(fileInfo.Extension, ".ost", StringComparison.OrdinalIgnoreCase) && fileInfo.Directory != null && fileInfo.Directory.FullName.Contains(@"\AppData\Local\Microsoft\Outlook"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A UNC path is rewritten through the first network drive whose UNCPath is a prefix:
        /// "\\srv\share\a" with UNCPath "\\srv\share" and DiskName "Z:" becomes "Z:\a". A UNC path
        /// that matches no drive is accepted without further checks.
        /// </summary>
        public bool CheckDirectory(string name)
        {
            if (name.StartsWith(@"\\"))
            {
                string res = "";

                foreach (Util.NetworkDrive networkDrive in _networkDrives)
                {
                    if (name.StartsWith(networkDrive.UNCPath))
                    {
                        res = name.Replace(networkDrive.UNCPath, networkDrive.DiskName);
                        break;
                    }
                }
                if (res == "")
                    return true;

                return CheckDirectory(new DirectoryInfo(res));
            }

            return CheckDirectory(new DirectoryInfo(name));
        }

        /// <summary>
        /// Returns false for reparse-point paths, for system areas not covered by a backup-folder
        /// entry, and for cache folders. Otherwise the loop below decides.
        /// </summary>
        public bool CheckDirectory(DirectoryInfo directoryInfo)
        {
            lock (o)
            {
                if (directoryInfo.IsDirectoryShortcut())
                {
                    return false;
                }


                // A root of "C:\" yields "C", and GetUSBId then puts in a serial number when that
                // letter belongs to a disk in ListUsb.
                string fileRoot = directoryInfo.Root.Name.Replace("\\", "").Replace(":", "");
                int includeFolderIndex = -1;
                int excludeFolderIndex = -1;



                fileRoot = GetUSBId(fileRoot);

                string path = directoryInfo.FullName;
                // Swaps the drive letter for fileRoot (a USB serial when the drive is in ListUsb)
                // and lowercases, so "E:\Docs" on a listed stick becomes "<serial>:\docs". The
                // length argument counts from index 0, so this relies on the colon sitting at
                // index 1 of a drive-letter path. A path with no drive (off Windows) keeps its root and
                // gets the backslashes of the rule lists.
                path = (path.Contains(":") ? fileRoot + path.Substring(path.IndexOf(":"), path.Length - 1) : path.Replace('/', '\\')).ToLower();

                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }

                string systemDirKey = CheckSystemDirs(directoryInfo, fileRoot).ToLower();

                // A system area is skipped unless some _excludedFolderList entry starts with the
                // key and the path lies under an entry found at or after the first such one; that
                // index then seeds the loop.
                if (!string.IsNullOrEmpty(systemDirKey))
                {
                    excludeFolderIndex = FindStartIndex(_excludedFolderList, systemDirKey, -1);

                    if (excludeFolderIndex == -1)
                    {
                        return false;
                    }

                    excludeFolderIndex = FindDirectory(_excludedFolderList, path, excludeFolderIndex - 1);
                    if (excludeFolderIndex == -1)
                    {
                        return false;

                    }

                }

                // Cache folders are rejected before the list walk, so no folder rule can bring
                // them back; the added backslashes keep "c:\cache" from matching "c:\cache2".
                if (_cacheList.Count > 0)
                {
                    foreach (var folder in _cacheList)
                    {
                        if ((directoryInfo.FullName + "\\").IndexOf(folder + "\\", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return false;
                        }
                    }
                }
                // Example with _includeFolderList ["c:\data\"] and _excludedFolderList
                // ["c:\data\keep\"]. For "c:\data\keep\x\", include entry 0 holds the path,
                // excluded entry 0 is nested in it and also holds the path, and no later include
                // entry starts with "c:\data\keep\", so the result is true. For "c:\data\other\",
                // excluded entry 0 does not hold the path, the loop ends and the result is false.
                // A path under no include entry returns true at once.
                do
                {
                    if (excludeFolderIndex >= 0)
                    {
                        // Searches only past the current index for a not-backup entry nested under
                        // the matched backup folder; if none exists, nothing deeper overrides it.
                        includeFolderIndex = FindStartIndex(_includeFolderList, _excludedFolderList[excludeFolderIndex],
                            includeFolderIndex);

                        if (includeFolderIndex == -1)
                            return true;
                    }

                    includeFolderIndex = FindDirectory(_includeFolderList, path, includeFolderIndex - 1);

                    if (includeFolderIndex == -1)
                    {
                        return true;
                    }


                    // Needs a backup-folder entry nested inside the matched not-backup folder;
                    // without one the path stays excluded.
                    excludeFolderIndex = FindStartIndex(_excludedFolderList, _includeFolderList[includeFolderIndex],
                        excludeFolderIndex);

                    if (excludeFolderIndex == -1)
                    {
                        return false;
                    }

                    excludeFolderIndex = FindDirectory(_excludedFolderList, path, excludeFolderIndex - 1);
                } while (excludeFolderIndex != -1);

            }
            // Reached when the loop ends with no backup-folder entry holding the path.
            return false;
        }

        /// <summary>
        /// Maps a drive letter to the SerialNumber of the ListUsb entry whose DiskName is that
        /// letter plus ":", so "E" becomes the serial when DiskName is "E:". Any other letter comes
        /// back unchanged.
        /// </summary>
        private string GetUSBId(string fileRoot)
        {
            int index = ListUsb.FindIndex(l => l.DiskName == (fileRoot + ":"));

            if (index == -1)
                return fileRoot;

            return ListUsb[index].SerialNumber;
        }

        private string CheckSystemDirs(DirectoryInfo directoryInfo, string fileRoot)
        {
            if (fileRoot.Equals(_systemLetter))
            {
                string fullName = directoryInfo.FullName;
                List<string> listPath = fullName.Split('\\').ToList();
                if (listPath.Count > 3
                    && fullName.StartsWith(FileHandler.UsersFolder)
                    && CheckExists(HardCodedUserDirs, listPath[3]))
                {
                    return string.Format(@"{0}\{1}\{2}\{3}", listPath[0], listPath[1], listPath[2], listPath[3]);
                }

            }

            if (directoryInfo.FullName.StartsWith(fileRoot + ":\\$recycle.bin", StringComparison.OrdinalIgnoreCase))
            {
                return fileRoot + "\\$recycle.bin";
            }

            if (directoryInfo.FullName.StartsWith(fileRoot + ":\\recycler", StringComparison.OrdinalIgnoreCase))
            {
                return fileRoot + "\\recycler";
            }

            if (directoryInfo.FullName.StartsWith(fileRoot + ":\\System Volume Information", StringComparison.OrdinalIgnoreCase))
            {
                return fileRoot + @"\System Volume Information";
            }

            return string.Empty;
        }

        private static bool CheckHardCodedSystemFiles(string name)
        {
            if (name.StartsWith("~$"))
            {
                return false;
            }
            if (name.StartsWith("ntuser.dat"))
            {
                return false;
            }
            if (name.EndsWith(".nxtemp"))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Tests for equality ignoring case; a null list or a blank item gives false.
        /// </summary>
        private static bool CheckExists(IEnumerable<string> list, string item)
        {
            item = item.ToLower();
            if (list == null || string.IsNullOrWhiteSpace(item))
            {
                return false;
            }

            return list.Any(t => t.Equals(item, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Starting after startIndex, returns the first entry that begins with path, meaning a
        /// folder at or below it, or -1 if there is none. Passing a found index continues the
        /// search beyond it.
        /// </summary>
        private static int FindStartIndex(IList<string> list, string path, int startIndex)
        {
            path = path.ToLower();
            int resultIndex = -1;
            startIndex = Math.Max(-1, startIndex);
            for (int i = startIndex + 1; i < list.Count; i++)
            {
                if (list[i].StartsWith(path, StringComparison.InvariantCultureIgnoreCase))
                {
                    return i;
                }
            }

            return resultIndex;
        }

        /// <summary>
        /// Searches the other way: returns the first entry after startIndex that path begins with,
        /// meaning a folder containing path. Callers pass index - 1 so the scan includes that
        /// index.
        /// </summary>
        private static int FindDirectory(IList<string> list, string path, int startIndex)
        {
            startIndex = Math.Max(-1, startIndex);
            for (int i = startIndex + 1; i < list.Count; i++)
            {
                if (path.StartsWith(list[i], StringComparison.InvariantCultureIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }


        //Проверят содержится ли папка которую необходимо бекапить
        public bool IsContainsFoldersToBackup(string path)
        {
            if (CheckDirectory(path))
                return true;

            // Also true when some BackupFolders entry lies beneath path, even though path itself
            // is excluded. These entries are the raw ones, without the trailing backslashes or
            // serial rewrites Init applies.
            return _configuration.Extensions.BackupFolders.Count(s => s.StartsWith(path, StringComparison.InvariantCultureIgnoreCase)) != 0;
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns ".tar.gz" so the double extension matches rule lists as one unit; other names
        /// give FileInfo.Extension, such as ".gz" for "a.gz".
        /// </summary>
        public static string ExtensionMultiply(this FileInfo fileInfo)
        {
            if (fileInfo.Name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
            {
                return ".tar.gz";
            }
            return fileInfo.Extension;
        }

        /// <summary>
        /// A null directory counts as a shortcut, so CheckDirectory rejects it, while a missing one
        /// does not. Otherwise it walks from the directory up to the root and returns true if any
        /// level has the ReparsePoint attribute.
        /// </summary>
        public static bool IsDirectoryShortcut(this DirectoryInfo di)
        {
            if (di == null)
            {
                return true;
            }
            if (!di.Exists)
            {
                return false;
            }

            do
            {
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
                di = Directory.GetParent(di.FullName);

            } while (di != null);

            return false;
        }
    }
}
