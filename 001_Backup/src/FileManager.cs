/*
 * Builds and maintains the tree of drives and folders shown for choosing what to back up. The
 * constructor stores the user configuration and fills Folders with root items for usable logical
 * drives, optionally adding backed-up external drives that are not connected, taken from server
 * content. Callers then expand items on demand, from the local disk with GetDirectories or from
 * server content with GetDirectoriesForUnpluggedDrive. RestoreSettings maps saved include and
 * exclude paths, which may start with a drive serial number instead of a letter, onto current
 * drive letters and applies them to the root items. A static event lets any code announce a folder
 * selection change through ChangeFolder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;

namespace Backup
{
    public class FileManager
    {
        #region Delegates

        /// <summary>
        /// Signature for the static selection-change event: the folder whose selection changed and
        /// its new state.
        /// </summary>
        public delegate void ChangeFolderSelectionEventHandler(BackupFolderTreeItem folder, bool selected);

        #endregion Delegates

        #region Fields

        /// <summary>
        /// User settings read for the network and external drive options and for the saved folder
        /// lists in RestoreSettings.
        /// </summary>
        private readonly UserConfiguration _userConfiguration;

        #endregion Fields

        #region Events

        /// <summary>
        /// Static, so subscribers hear changes raised through ChangeFolder no matter which
        /// FileManager instance exists.
        /// </summary>
        public static event ChangeFolderSelectionEventHandler FolderSelectionChanged2;

        #endregion Events

        #region Methods

        public static void ChangeFolder(BackupFolderTreeItem folder, bool value)
        {
            // Raising only when there are subscribers avoids a NullReferenceException on an event
            // with no handlers.
            if (FolderSelectionChanged2 != null)
                FolderSelectionChanged2(folder, value);
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Root items of the tree; filled during construction and later walked by RestoreSettings.
        /// </summary>
        public ObservableCollection<BackupFolderTreeItem> Folders { get; private set; }

        #endregion Properties

        #region Ctor

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="userConfiguration">user DAL</param>
        /// <param name="showAllBackedUpDrives">if true - also show backed up drives that are not connected now</param>
        public FileManager(UserConfiguration userConfiguration, bool showAllBackedUpDrives = false)
        {
            _userConfiguration = userConfiguration;
            // Init reads _userConfiguration through GetHardDrives, so the assignment above must
            // come first.
            Init(showAllBackedUpDrives);
        }

        #endregion Ctor

        #region methods

        /// <summary>
        /// Init collections and invoke initial methods
        /// </summary>
        private void Init(bool showAllBackedUpDrives = false)
        {
            // Created before GetHardDrives, which adds to it.
            Folders = new ObservableCollection<BackupFolderTreeItem>();
            GetHardDrives(showAllBackedUpDrives);
        }

        /// <summary>
        /// Gets all directories for current directory
        /// </summary>
        /// <param name="current">current folder</param>
        public bool GetDirectories(BackupFolderTreeItem current)
        {
            var directoryInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            if (directoryInfo != null)
            {
                string ignore = directoryInfo.Root.FullName;
            }
            // docsPath is the parent of the common documents folder; a directory with exactly that
            // full path stays visible under the users folder even for non-admins.
            var documenbsDirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            string docsPath = documenbsDirInfo.Parent.FullName;


            try
            {
                var baseDirectory = new DirectoryInfo(current.Path);
                // Refresh discards any cached attribute data so the listing reflects the disk as
                // it is now.
                baseDirectory.Refresh();

                // Get all sub dirs
                DirectoryInfo[] dirs = baseDirectory.GetDirectories();
                // A folder with no subdirectories reports false and gets neither children nor the
                // file placeholder below, even if it contains files.
                if (dirs.Length == 0)
                {
                    return false;
                }

                #region Files

                // One placeholder BackupFile is added, not one per file, inheriting the folder's
                // checked and enabled state; only an IsChecked of true marks it selected.
                if (baseDirectory.GetFiles().Length != 0)
                {
                    // Add the files the option to backup, they will be checked, appear when clicking the folder. This is done automatically via TreeView logic.
                    current.Files.Add(new BackupFile
                    {
                        IsChecked = current.IsChecked,
                        IsEnabled = current.IsEnabled,
                        IsSelected = current.IsChecked == true,
                    });
                }

                #endregion Files

                #region directories

                // Each subdirectory is skipped when it is both a reparse point and a system
                // directory; a reparse point without the system attribute is still listed.
                foreach (DirectoryInfo dir in dirs)
                {
                    // Ignore reparse point directories, this is done to prevent Backiting up folders pointing to other folders which are already backed up, or linking to another folder in another drive.
                    if (!((dir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint && (dir.Attributes & FileAttributes.System) == FileAttributes.System))
                    {
                        // Ignore the recycle.bin or prohibited by user
                        // Recycle bin appears both at a specific drive (i.e. C:\$Recycle.Bin\}) and at each individual user folder (i.e. C:\Users\<user>\AppData\Local\Microsoft\Windows\WebCache\WebCacheV01.dat.$Recycle.Bin\ )
                        if (string.Equals(dir.Name, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase) &&
                            dir.Parent.Name.ToArray().Count(f => f == ':') == 1)
                        {
                            // The parent name of a drive root such as C:\ contains exactly one
                            // colon, so only a root-level $Recycle.Bin is skipped; one found
                            // deeper is kept.
                            continue;
                        }

                        // the reason I need this if is that I don't know the OS language so its not a graceful addition. There might be more hidden folders we need to avoid, but this was what I noticed.
                        if (
                            !string.Equals(dir.Name, "System Volume Information",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // Inside the System Volume Information check, which skips that folder
                            // entirely, a folder named recycler is skipped at any depth, ignoring
                            // case.
                            if (string.Equals(dir.Name, "recycler", StringComparison.OrdinalIgnoreCase))
                                continue;

                            //if we asked for user folder and not admin we need to ignore other users folders, only show current user
                            if (Configuration.Values.IsAdmin || dir.Parent == null || !dir.Parent.FullName.Equals(Common.FileOperations.FileHandler.UsersFolder)
                                || dir.FullName.Equals(Configuration.CurrentUserConfiguration.FileHandler.CurrentUserFolder) || dir.FullName == docsPath)
                            {
                                // Reached when the user is admin, the directory is not directly
                                // under the users folder, or it is the current user's folder or
                                // docsPath, so non-admins do not see other users' folders. A child
                                // inherits the first checked type when its parent has that type or
                                // is a network drive; otherwise it is a BackupFolder.
                                BackupFolderTreeItem item = new BackupFolderTreeItem();

                                //when drag from server
                                if(current.Type == BackupItemType.SyncthingBackup || current.Type == BackupItemType.NetworkDrive)
                                    item.Type = BackupItemType.SyncthingBackup;
                                else                                    
                                    item.Type = BackupItemType.BackupFolder;

                                item.Name = dir.Name;
                                // Child paths always end with a backslash, e.g. C:\Users\ for the
                                // directory C:\Users.
                                item.Path = dir.FullName + @"\";
                                item.IsEnabled = current.IsEnabled;
                                item.ParentFolder = current;


                                // Children is created lazily, so an item whose subdirectories were
                                // all filtered out may keep a null list.
                                if (current.Children == null)
                                {
                                    current.Children = new List<BackupFolder>();
                                }
                                current.Children.Add(item);
                            }
                        }
                    }
                }
                // True means at least one subdirectory existed, even if every one was filtered
                // out.
                return true;
                #endregion directories
            }
            catch (Exception ex)
            {
                // Access errors and other exceptions end the walk; children added before the
                // failure stay attached and false is returned.
                ErrorHandler.Log("General exception in GetDirectories method.", ex);
            }
            return false;
        }

        public bool GetDirectoriesForUnpluggedDrive(BackupFolderTreeItem folder)
        {
            // Stays true unless the fetched content has children or files, and decides the false
            // result below.
            bool flagAnyThingInFolder = true;
            try
            {
                // A separate item carrying only Path and DeviceId is handed to GetBackedUpFolder,
                // which trims a trailing backslash from its Path, so the caller's item keeps its
                // own path.
                var backupTreeItem = new BackupFolderTreeItem
                {
                    Path = folder.Path,
                    DeviceId = folder.DeviceId
                };

                // Content is requested only when the item has not been fetched yet.
                if (!folder.ItemsFetched)
                {
                    GetBackedUpFolder(backupTreeItem);
                }

                // Get all sub dirs
                if (backupTreeItem.Children != null && backupTreeItem.Children.Count > 0)
                {
                    // Sorted by path so children appear in path order.
                    backupTreeItem.Children = backupTreeItem.Children.OrderBy(x => x.Path).ToList();
                    foreach (BackupFolder dir in backupTreeItem.Children)
                    {
                        // Entries marked for deletion are left out of the tree.
                        if (dir.ToDelete == false)
                        {
                            // Each kept child inherits the parent's enabled state and device
                            // identity; its path gets a trailing backslash only when it lacks one,
                            // so D:\Docs becomes D:\Docs\.
                            BackupFolderTreeItem item = new BackupFolderTreeItem
                            {
                                Type = BackupItemType.BackupFolder,
                                Name = dir.Name,
                                Path = dir.Path.EndsWith("\\") ? dir.Path : $@"{dir.Path}\",
                                IsEnabled = folder.IsEnabled,
                                ParentFolder = folder,
                                DeviceId = folder.DeviceId,
                                DeviceName = folder.DeviceName
                            };

                            if (folder.Children == null)
                            {
                                folder.Children = new List<BackupFolder>();
                            }
                            folder.Children.Add(item);
                        }
                    }
                    flagAnyThingInFolder = false;
                }

                #region Files
                if (backupTreeItem.Files != null && backupTreeItem.Files.Count > 0)
                {
                    foreach (var file in backupTreeItem.Files)
                    {
                        // Device identity and IsEnabled are set on every fetched file, including
                        // ones then left out because they are marked for deletion.
                        file.DeviceId = folder.DeviceId;
                        file.DeviceName = folder.DeviceName;
                        file.IsEnabled = true;
                        if (file.ToDelete == false)
                        {
                            folder.Files.Add(file);
                        }
                    }
                    flagAnyThingInFolder = false;
                }
                #endregion Files
                // False here means the content held neither children nor files.
                if (flagAnyThingInFolder)
                    return false;

                return true;
            }
            catch (Exception ex)
            {

                // Errors are logged and reported as false, the same result as an empty folder.
                Common.Logger.LogWriter.LogEntry($"Error in get items from server, exception: {ex}");
            }
            return false;
        }

        private static bool IsExternalDrive(string path)
        {
            // Looks at the text before the first colon: longer than one character, like a serial
            // number, or a single digit counts as external, while C:\ gives C and does not. An
            // empty prefix makes char.Parse throw FormatException.
            return path.Split(':')[0].Length > 1 || char.IsNumber(char.Parse(path.Split(':')[0]));
        }

        private static void GetBackedUpFolder(BackupFolderTreeItem folder)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));

            Common.Logger.LogWriter.LogEntry($"2) Get items for backed up folder:{folder.Path}", LogDetailLevel.Debug);

            try
            {
                string path = folder.Path;
                // Removes one trailing backslash and writes the result back to folder.Path, so
                // C:\Data\ becomes C:\Data before the request.
                if (path.Substring(Math.Max(0, path.Length - 1)) == "\\")
                {
                    path = path.Remove(path.Length - 1);
                    string lastChar = path.Substring(Math.Max(0, path.Length - 1));
                }

                folder.Path = path;



                // Server content is requested unless the item is already fetched and its path does
                // not look like an external drive, in which case the item itself is used.
                BackupFolder backupFolder = folder.ItemsFetched && !IsExternalDrive(folder.Path) ? folder : Communication.CommunicationManager.GetFolderContent(folder);
                if (backupFolder == null)
                {
                    Common.Logger.LogWriter.LogEntry("Server could not get backed up items, value:", LogDetailLevel.Normal);
                    return;
                }

                // Null and empty results are only logged.
                if (!backupFolder.Children.Any() && !backupFolder.Files.Any())
                {
                    Common.Logger.LogWriter.LogEntry("No backed up files or folders in server.", LogDetailLevel.Debug);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including one from IsExternalDrive, are logged and not rethrown.
                Common.Logger.LogWriter.LogEntry($"Error in getting backed up items from server, exception: {ex}");
            }
        }

        private void GetHardDrives(bool showAllBackedUpDrives = false)
        {
            // Get the list of hard drives, attached to the computer
            string[] drives = Environment.GetLogicalDrives();
            // Connected external disks, matched below against logical drive names through DiskName
            // and against backed-up drives through SerialNumber.
            List<DiskInfo> drivesWithUSB = DiskManager.GetCurrentExternalHD();
            try
            {
                foreach (string dr in drives)
                {
                    var drive = new DriveInfo(dr);
                    // Each drive starts as a root HardDrive item whose name and path are its drive
                    // name, such as C:\.
                    var item = new BackupFolderTreeItem
                    {
                        Type = BackupItemType.HardDrive,
                        Name = drive.Name,
                        Path = drive.Name,
                        RootItem = true
                    };
                    // If the hard drive is unreacable, don't allow to selecte it (USB hard drives need to be attached sometimes, etc.)
                    if (!drive.IsReady)
                    {
                        // A drive that is not ready is disabled with a localized reason, but this
                        // branch does not add it to Folders.
                        item.IsEnabled = false;
                        item.CauseForDenial = Common.Localization.DictionaryHelper.TryGetDictionaryLine("CouldNotReadHd");
                    }
                    else if (drive.DriveType == DriveType.Network)
                    {
                        // Network drives are skipped entirely when network backup is off.
                        if (_userConfiguration.Extensions.IsNeedToBackupNetworkDrives)
                        {
                            item.Type = BackupItemType.NetworkDrive;

                            // Get the path of the UNC drive (that way we can read windows name instead of network name.
                            string path = NetworkDriveStaticClass.GetUNCPath(drive.Name.Replace(@"\", ""));
                            // The drive name is passed without its backslash, so Z:\ is looked up
                            // as Z:; an empty result disables the item and leaves it out of
                            // Folders.
                            if (string.IsNullOrEmpty(path))
                            {
                                item.IsEnabled = false;
                                item.CauseForDenial = Common.Localization.DictionaryHelper.TryGetDictionaryLine("HardDriveIsNetwork");
                            }
                            else
                            {
                                // The item's path becomes the UNC path while its name keeps the
                                // drive letter.
                                item.Path = path;
                                item.IsEnabled = true;
                                Folders.Add(item);
                            }
                        }
                    }
                    else if (_userConfiguration.Extensions.IsBackupExternalhd || !drivesWithUSB.Any(d => d.DiskName.Equals(dr)))
                    {
                        //Userconfiguration.Extensions.IsBackupExternalhd == True : add all drives / Userconfiguration.Extensions.IsBackupExternalhd == False : add only local drives
                        item.IsEnabled = true;
                        Folders.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the drive loop, keeping items already added; the backed-up
                // drive pass below still runs.
                ErrorHandler.Log("General exception when getting hard drives.", ex);
            }

            if (showAllBackedUpDrives)
            {
                // A new empty item stands for the backup root; unless it is already fetched, its
                // content is requested from the server and its children are treated as the
                // backed-up drives.
                BackupFolderTreeItem folder = new BackupFolderTreeItem();
                if (folder == null)
                    throw new ArgumentNullException(nameof(folder));

                Common.Logger.LogWriter.LogEntry($"3) Get items for backed up folder:{folder.Path}", LogDetailLevel.Debug);

                try
                {
                    BackupFolder backupFolder = folder.ItemsFetched ? folder : Communication.CommunicationManager.GetFolderContent(folder);
                    if (backupFolder == null)
                    {
                        Common.Logger.LogWriter.LogEntry("Server could not get backed up items, value:", LogDetailLevel.Normal);
                        return;
                    }

                    if (!backupFolder.Children.Any() && !backupFolder.Files.Any())
                    {
                        Common.Logger.LogWriter.LogEntry("No backed up files or folders in server.", LogDetailLevel.Debug);
                        return;
                    }

                    try
                    {
                        // When the root path is null, drives still connected are removed: a
                        // backed-up path C: matches the logical drive C:\, and a path whose colons
                        // removed equal a connected external serial number is also dropped.
                        var backupDrives = backupFolder.Children;
                        //all HDs in backup
                        if (folder.Path == null)
                        {
                            //all HDs that are not connected now
                            backupDrives = backupDrives.Where(x => !drives.Any(y => y == $@"{x.Path}\")).ToList();
                            //all external HDs that are not connected now
                            backupDrives = backupDrives.Where(x => !drivesWithUSB.Any(y => y.SerialNumber == x.Path.Replace(":", ""))).ToList();
                        }

                        // Nothing is added when every backed-up drive is currently connected.
                        if (backupDrives.Count == 0)
                            return;

                        List<BackupFolder> externalhd = new List<BackupFolder>();
                        foreach (var d in backupDrives)
                        {
                            // Only drives whose prefix looks like a serial number or a digit are
                            // kept, so a missing C: is not re-added.
                            if (IsExternalDriveByPath(d.Path.Split(':')[0]))
                                externalhd.Add(d);
                        }

                        if (externalhd.Count > 0)
                        {
                            foreach (var driveItem in externalhd)
                            {
                                // Items use the drive's Name plus a backslash for both name and
                                // path, start unchecked, and are added only when not marked for
                                // deletion.
                                BackupFolderTreeItem item = new BackupFolderTreeItem
                                {
                                    Type = BackupItemType.HardDrive,
                                    Name = driveItem.Name + @"\",
                                    Path = driveItem.Name + @"\",
                                    RootItem = true
                                };

                                item.IsEnabled = true;
                                if (driveItem.ToDelete == false)
                                {
                                    item.IsChecked = false;
                                    Folders.Add(item);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parse errors and server errors are logged separately; neither stops
                        // construction.
                        Common.Logger.LogWriter.LogEntry($"Parse error in files list:{ex}");
                    }
                }
                catch (Exception ex)
                {

                    Common.Logger.LogWriter.LogEntry($"Error in getting backed up items from server, exception: {ex}");
                }
            }
        }

        private bool IsExternalDriveByPath(string path)
        {
            // Same test as IsExternalDrive; a caller passing only the prefix gets the same result,
            // since splitting it again leaves it unchanged.
            return path.Split(':')[0].Length > 1 || char.IsNumber(char.Parse(path.Split(':')[0]));
        }

        private List<string> ReplaceUSBId(List<DiskInfo> listUsb, List<string> list)
        {
            var listReplacedExternalId = new List<string>();
            //replace all serial number letters with correct drive letter by usb serial
            foreach (string s in list)
            {
                string pathRoot;
                var st = s;
                // Entries starting with < pass through unchanged, entries with no colon are
                // dropped, and an entry whose prefix matches no connected serial is kept as is.
                if (s.StartsWith("<"))
                {
                    listReplacedExternalId.Add(s);
                }
                else if (s.IndexOf(":", StringComparison.Ordinal) != -1)
                {
                    pathRoot = s.Substring(0, s.IndexOf(":", StringComparison.Ordinal));
                    int n = listUsb.FindIndex((l) => l.SerialNumber == pathRoot);
                    if (n != -1)
                    {
                        // Every occurrence of the serial is replaced by the disk name and the
                        // doubled separator collapsed: with DiskName E:\, 1234:\Docs becomes
                        // E:\:\Docs and then E:\Docs.
                        st = s.Replace(pathRoot, listUsb[n].DiskName).Replace(":\\:\\", ":\\");
                    }
                    listReplacedExternalId.Add(st);
                }
            }
            // Descending order puts a longer path before its own prefix, e.g. C:\A\B before C:\A.
            return listReplacedExternalId.OrderByDescending(s => s).ToList();
        }

        private List<string> CheckUnknownExternalDrives(List<string> listExternalHDid, List<DiskInfo> listUsb)
        {
            //check if we got new external drive
            var listNewDrives = new List<string>();
            foreach (var usb in listUsb)
            {
                // A connected disk whose serial is not in the saved id list counts as new and is
                // reported by DiskName; an empty disk list gives an empty result.
                if (!listExternalHDid.Contains(usb.SerialNumber))
                {
                    listNewDrives.Add(usb.DiskName);
                }
            }
            return listNewDrives;
        }

        /// <summary>
        /// Restore backed folders - check marked selection, update it in the tree, and saves it as a class member
        /// </summary>
        /// <returns>True if success</returns>
        public bool RestoreSettings(out List<string> notBackupFolders, out List<string> backupFolders)
        {
            // Both outputs are null until filled, and stay null or partly filled when an exception
            // occurs.
            notBackupFolders = null;
            backupFolders = null;
            try
            {
                // Get all serial numbers for external HDs
                List<DiskInfo> listUsb = DiskManager.GetCurrentExternalHD();

                //replace the external drive's serial number to drive letter
                notBackupFolders = ReplaceUSBId(listUsb, _userConfiguration.Extensions.NotBackupFolders);

                var listExternalHDid = new List<string>();
                var serialList = _userConfiguration.Extensions.GetExternalHDIds();

                if (serialList != null && serialList.Count > 0)
                {
                    foreach (string s in serialList)
                    {
                        // Only the text before the first comma of each saved entry is used as the
                        // serial number.
                        listExternalHDid.Add(s.Split(',')[0]);
                    }
                }

                // Check to see if we have got a new external USB drive
                if (listUsb != null && listUsb.Count > 0)
                {
                    // Newly connected external drives are appended to notBackupFolders by drive
                    // name.
                    var listNewDrives = CheckUnknownExternalDrives(listExternalHDid, listUsb);
                    if (listNewDrives != null && listNewDrives.Count > 0)
                    {
                        notBackupFolders.AddRange(listNewDrives);
                    }
                }

                //replace the external drive's serial number to drive letter
                backupFolders = ReplaceUSBId(listUsb, _userConfiguration.Extensions.BackupFolders);

                // Update the treeview
                // Loop all folder items
                BackupFolderTreeItem.SelectionMode = false;

                // While SelectionMode is false each root gets its saved selection; it is set back
                // to true afterwards and also in the catch block.
                foreach (BackupFolderTreeItem folder in Folders)
                {
                    // Only network drives and roots whose path does not look external receive
                    // selections; the excluded list is passed through ReplaceUSBId again, which
                    // re-sorts it.
                    if (folder.Type == BackupItemType.NetworkDrive || !IsExternalDriveByPath(folder.Path))
                    {
                        folder.SetOriginalSelection(ReplaceUSBId(listUsb, notBackupFolders), backupFolders);
                    }
                }

                BackupFolderTreeItem.SelectionMode = true;

                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged as critical and reported as false.
                LogWriter.LogEntry($"Exception in FileManager.RestoreSettings: {ex}", LogDetailLevel.Critical);
                BackupFolderTreeItem.SelectionMode = true;
                return false;
            }
        }

        #endregion methods
    }
}
