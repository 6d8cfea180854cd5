/*
 * Works out and prepares the disk locations the program uses. One is a machine-wide store under
 * CommonApplicationData. The other is a per-instance store: the user's roaming AppData folder when
 * Values.IsMultiUsersSupport is set, otherwise the machine-wide store itself. The static
 * constructor fixes the common root, moves files out of an older folder, and then creates or
 * probes the common folder. Each instance constructor does the same for its own root and then
 * calls CheckRights, which adds an Everyone full-control rule to known folders and files that lack
 * one. GetStream opens files for callers and, for log files, retries under numbered names when
 * opening fails.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Common.Logger;
using static Common.Systems.Configuration;
using Common.Util;

namespace Common.FileOperations
{
    /// <summary>
    /// Instances differ only in _localFileStoreLocation and the cached user folder; everything
    /// under the common root is static and shared by all instances.
    /// </summary>
    public class FileHandler
    {     
        /// <summary>
        /// Root for per-instance files such as user settings, backup lists and non-service logs;
        /// set once in the constructor, and properties append file names to it directly, so it must
        /// end with a separator.
        /// </summary>
        private readonly string _localFileStoreLocation;

        /// <summary>
        /// Machine-wide root, set by the static constructor before any other static member reads
        /// it; it ends with a separator, which every concatenated file name below relies on.
        /// </summary>
        private static readonly string _commonFileStoreLocation;

        /// <summary>
        /// Filled on the first read of CurrentUserFolder and reused afterwards.
        /// </summary>
        private string _userFolder;

        /// <summary>
        /// Runs once, before the first use of the type; anything it throws reaches callers wrapped
        /// in TypeInitializationException, and the class then stays unusable for the process.
        /// </summary>
        static FileHandler()
        {
            // Assigned first because GarsalixLocalPath, used by every later step here, just
            // returns this field.
            _commonFileStoreLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\NXShield\";

            string oldfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Nexetic";
            // Check for old folder for possible left over files
            if (Directory.Exists(oldfolder))
            {
                // The move runs before the existence check, so TryToMoveGarsalixFolder creates the
                // destination when it is missing, and the check below then finds it present.
                TryToMoveGarsalixFolder(oldfolder, GarsalixLocalPath);
            }

            // A newly created folder gets its rights inside CreateCommonDirectory, so the access
            // probe is skipped by returning early.
            if (!Directory.Exists(GarsalixLocalPath))
            {
                CreateCommonDirectory(GarsalixLocalPath);
                return;
            }

            // The ACL is read only to prove that it can be read; the returned object is discarded.
            try
            {
                //To check right to use directory
                Directory.GetAccessControl(GarsalixLocalPath);
            }
            catch (UnauthorizedAccessException e)
            {
                // The original exception is kept as InnerException; the message adds only the
                // folder context.
                throw new Exception("Unable to access the Programdata -directory, error:" + e.Message, e);
            }
            catch (PlatformNotSupportedException)
            {
                // No access control lists under Mono: the folder is used as the file system allows.
            }
        }

        /// <summary>
        /// Move old garsalix folder to new folder
        /// </summary>
        /// <param name="oldDir">old garsalix folder</param>
        /// <param name="newDir">new garsalix folder</param>
        /// <returns>result</returns>
        private static bool TryToMoveGarsalixFolder(string oldDir, string newDir)
        {
            // Walks the old tree depth-first: it moves the files of this level, then recurses into
            // each subfolder except Logs and tries to delete that subfolder once it has been
            // emptied. Failures inside the loops are only logged at Trivial level, so files that
            // fail to move stay in the old tree. Errors from GetFiles or GetDirectories are not
            // caught and reach the caller.
            var di1 = new DirectoryInfo(oldDir);
            var di2 = new DirectoryInfo(newDir);

            // If the destination directory doesn't exist, create it. 
            if (di2.Exists == false)
            {
                CreateCommonDirectory(di2.FullName);
            }

            foreach (FileInfo originFile in di1.GetFiles())
            {
                try
                {
                    // The copy runs only when Functions.DeleteFileIfExists reports true for the
                    // destination. A copy followed by a delete serves as the move, after any
                    // existing destination file has been cleared.
                    if (Functions.DeleteFileIfExists(Path.Combine(di2.FullName, originFile.Name)))
                    {
                        originFile.CopyTo(Path.Combine(newDir, originFile.Name));
                        originFile.Delete();
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Exception in FileHandler.TryToMoveGarsalixFolder (files): " + e, LogDetailLevel.Trivial);
                }
            }

            foreach (DirectoryInfo diSourceSubDir in di1.GetDirectories())
            {
                // Exact, case-sensitive match, so only a subfolder named exactly "Logs" is skipped
                // and left in place.
                if (diSourceSubDir.Name.Equals("Logs")) continue;
                // The destination name is built by string concatenation onto di2.FullName, not
                // with Path.Combine.
                TryToMoveGarsalixFolder(diSourceSubDir.FullName, di2.FullName + diSourceSubDir.Name);
                 try
                 {
                     // Delete(false) is not recursive, so it throws when the recursion left any
                     // file or folder behind; that is caught and logged, and the folder stays.
                     diSourceSubDir.Delete(false);
                 }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Exception in FileHandler.TryToMoveGarsalixFolder (dir): " + e, LogDetailLevel.Trivial);
                }
            }
            return true;
        }

        public string BackupFolder
        {
            get
            {
                // The backup folder sits under the instance root, so in multi-user mode each user
                // gets their own; the detect and restore list names below all build on it.
                return _localFileStoreLocation + @"Backup\";
            }
        }
      
        /// <summary>
        /// Update data is machine-wide whatever the user mode.
        /// </summary>
        public string UpdateFolder
        {
            get
            {
                return _commonFileStoreLocation + @"Update\";
            }
        }

        public string UpdateLockFile
        {
            get
            {
                // Same folder as UpdateFolder, plus the lock file name.
                return _commonFileStoreLocation + @"Update\" + "GarsalixUpdate.lock";
            }
        }

        /// <summary>
        /// userFileStoreLocation is used only in multi-user mode, and exactly as given, so it must
        /// end with a separator; an empty value selects the roaming AppData default. In single-user
        /// mode the instance root is the common root, so backup lists and user settings land there
        /// too.
        /// </summary>
        public FileHandler(string userFileStoreLocation = "")
        {
            if (Values.IsMultiUsersSupport)
            {
                _localFileStoreLocation = string.IsNullOrEmpty(userFileStoreLocation) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NXShield\" : userFileStoreLocation;
            }
            else
            {
                _localFileStoreLocation = _commonFileStoreLocation;
            }

            // Same create-or-probe sequence as the static constructor, applied to the instance
            // root; here a newly created folder still goes on to CheckRights.
            if (!Directory.Exists(GarsalixUserLocalPath))
            {
                CreateCommonDirectory(GarsalixUserLocalPath);
            }
            else
            {

                try
                {
                    //To check right to use directory
                    Directory.GetAccessControl(GarsalixUserLocalPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("Unable to access the User\\AppData -directory, error:" + e.Message, e);
                }
                catch (PlatformNotSupportedException)
                {
                    // No access control lists under Mono: the folder is used as the file system allows.
                }

            }

            // Runs on every construction, so each new instance checks the ACLs again and may
            // rewrite them.
            CheckRights();
        }

        /// <summary>
        /// Folders are checked first, then the known files; absent items are skipped. Each check
        /// logs its own errors, and this outer catch also covers failures while building the paths,
        /// so rights problems never make construction fail.
        /// </summary>
        private void CheckRights()
        {
            try
            {
                CheckFolderRigths(GarsalixLocalPath);
                CheckFolderRigths(GarsalixUserLocalPath);
                CheckFileRigths(SystemSettingsFileName);
                CheckFileRigths(SystemSettingsBackupFileName);
                CheckFileRigths(BackupDetectCsvFileName);
                CheckFileRigths(BackupDetectCsvBackupFileName);
                CheckFileRigths(RestoreListFileName);
                CheckFileRigths(SQLiteDbFileName);
                CheckFileRigths(CommandLineParamsFile);
            }
            catch (Exception e)
            {
                ErrorHandler.Log("Exception when checking file store rights: " + e, ErrorLevel.Error);
            }
        }

        /// <summary>
        /// Reads only explicitly set rules (the false argument excludes inherited ones) and looks
        /// for an Allow rule for the Everyone SID whose rights contain every FullControl bit. For
        /// example, an explicit Everyone Allow rule with only Modify fails the mask test, so
        /// GrantRightsToFolder is called. A missing folder is skipped, not created.
        /// </summary>
        private static void CheckFolderRigths(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return;

                bool hasFullControl = false;
                foreach (FileSystemAccessRule accessRule in
                         Directory.GetAccessControl(path).GetAccessRules(true, false, typeof (SecurityIdentifier)))
                {
                     // The Everyone SID is built for each rule and compared by value with the
                     // rule's identity.
                     var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    if (sid.Equals(accessRule.IdentityReference))
                    {
                        if (accessRule.AccessControlType == AccessControlType.Allow)
                        {
                            if ((accessRule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                            {
                                hasFullControl = true;
                                break;
                            }
                        }
                    }
                }

                // Rights are added only when no matching rule was found; any exception is logged
                // at Important level and swallowed.
                if (!hasFullControl)
                {
                    GrantRightsToFolder(path);
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in checking folder rights: "+e, LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// File counterpart of CheckFolderRigths, calling GrantRightsToFile; files that do not
        /// exist yet are skipped, so only existing files get rights added.
        /// </summary>
        private void CheckFileRigths(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                bool hasFullControl = false;
                foreach (FileSystemAccessRule accessRule in
                         File.GetAccessControl(path).GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    if (sid.Equals(accessRule.IdentityReference))
                    {
                        if (accessRule.AccessControlType == AccessControlType.Allow)
                        {
                            if ((accessRule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                            {
                                hasFullControl = true;
                                break;
                            }
                        }
                    }
                }

                if (!hasFullControl)
                {
                    GrantRightsToFile(path);
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in checking file rights: " + e, LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Creates the folder, including any missing parents as Directory.CreateDirectory does, and
        /// then grants Everyone rights. Each creation failure is logged and rethrown, so rights are
        /// never set on a path that could not be created, and the calling constructor fails.
        /// PathTooLongException and DirectoryNotFoundException are caught before IOException, which
        /// they derive from.
        /// </summary>
        private static void CreateCommonDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (UnauthorizedAccessException e)
            {
                ErrorHandler.Log("Unauthorized Access when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (ArgumentNullException e)
            {
                ErrorHandler.Log("Argument null when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (ArgumentException e)
            {
                ErrorHandler.Log("Argument exception when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (PathTooLongException e)
            {
                ErrorHandler.Log("Path too long when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (DirectoryNotFoundException e)
            {
                ErrorHandler.Log("Directory not found when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (NotSupportedException e)
            {
                ErrorHandler.Log("Not supported exception when creating file store: " + e, ErrorLevel.Error);
                throw;
            }
            catch (IOException e)
            {
                ErrorHandler.Log("IO Exception when creating file store: " + e, ErrorLevel.Error);
                throw;
            }

            catch (Exception e)
            {
                ErrorHandler.Log("General exception when creating file store: " + e, ErrorLevel.Error);
                throw;
            }

            // Reached only after a successful creation; GrantRightsToFolder catches everything, so
            // a failed ACL change does not undo or fail the creation.
            GrantRightsToFolder(path);
        }

        /// <summary>
        /// Adds an Everyone FullControl Allow rule marked ContainerInherit and ObjectInherit with
        /// InheritOnly. The rule therefore applies to files and subfolders inside the folder, not
        /// to the folder entry itself. The explicit rule it writes is the kind CheckFolderRigths
        /// searches for. Every failure is logged at Error level and swallowed.
        /// </summary>
        private static void GrantRightsToFolder(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                DirectorySecurity security = directory.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow));
                // Nothing changes on disk until the modified descriptor is written back here.
                directory.SetAccessControl(security);
            }
            catch (UnauthorizedAccessException e)
            {
                ErrorHandler.Log("Unauthorized Access when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (ArgumentNullException e)
            {
                ErrorHandler.Log("Argument null when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (ArgumentException e)
            {
                ErrorHandler.Log("Argument exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (PathTooLongException e)
            {
                ErrorHandler.Log("Path too long when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (DirectoryNotFoundException e)
            {
                ErrorHandler.Log("Directory not found when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (NotSupportedException e)
            {
                ErrorHandler.Log("Not supported exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (IOException e)
            {
                ErrorHandler.Log("IO Exception when setting file store userrights: " + e, ErrorLevel.Error);
            }

            catch (Exception e)
            {
                ErrorHandler.Log("General exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
        }

        /// <summary>
        /// File counterpart of GrantRightsToFolder, with no inheritance or propagation flags
        /// because a file has no children. It is public and static, so it can be used on any path
        /// without an instance; every failure is logged, not thrown.
        /// </summary>
        public static void GrantRightsToFile(string path)
        {
            try
            {
                var finfo = new FileInfo(path);
                FileSecurity security = finfo.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                FileSystemRights.FullControl,
                                                                InheritanceFlags.None,
                                                                PropagationFlags.None,
                                                                AccessControlType.Allow));
                finfo.SetAccessControl(security);
            }
            catch (UnauthorizedAccessException e)
            {
                ErrorHandler.Log("Unauthorized Access when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (ArgumentNullException e)
            {
                ErrorHandler.Log("Argument null when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (ArgumentException e)
            {
                ErrorHandler.Log("Argument exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (PathTooLongException e)
            {
                ErrorHandler.Log("Path too long when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (DirectoryNotFoundException e)
            {
                ErrorHandler.Log("Directory not found when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (NotSupportedException e)
            {
                ErrorHandler.Log("Not supported exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
            catch (IOException e)
            {
                ErrorHandler.Log("IO Exception when setting file store userrights: " + e, ErrorLevel.Error);
            }

            catch (Exception e)
            {
                ErrorHandler.Log("General exception when setting file store userrights: " + e, ErrorLevel.Error);
            }
        }

        /// <summary>
        /// Machine-wide database path shared by all instances; CheckRights adjusts its rights when
        /// the file exists.
        /// </summary>
        public static string SQLiteDbFileName
        {
            get
            {
                return _commonFileStoreLocation + @"db\backupsystem.db3";
            }
        }


        /// <summary>
        /// Cache database in the same db subfolder; it is not among the files CheckRights inspects.
        /// </summary>
        public static string SQLiteCasheDbFileName
        {
            get
            {
                return _commonFileStoreLocation + @"db\backupcache.db3";
            }
        }


        /// <summary>
        /// Returns the common root directly; the static constructor reads it, so it must not depend
        /// on anything set up later.
        /// </summary>
        public static string GarsalixLocalPath
        {
            get { return _commonFileStoreLocation; }
        }

        /// <summary>
        /// Command-line parameter file under the common root; it is one of the files checked by
        /// CheckRights.
        /// </summary>
        public static string CommandLineParamsFile
        {
            get
            {
                return _commonFileStoreLocation + "cmd.set";
            }
        }

        /// <summary>
        /// Instance root; in single-user mode it equals GarsalixLocalPath.
        /// </summary>
        public string GarsalixUserLocalPath
        {
            get { return _localFileStoreLocation; }
        }

        /// <summary>
        /// Looks up the lower-cased extension, dot included (for example ".pdf"), as a key under
        /// HKEY_CLASSES_ROOT and returns its "Content Type" value. A missing key or value leaves
        /// "application/unknown". Path.GetExtension returns null only for null input, so the null
        /// check covers a null fileName.
        /// </summary>
        public string GetMimeType(string fileName)
        {
            string mimeType = "application/unknown";
            string ext = Path.GetExtension(fileName);
            if (ext != null)
            {
                string regKey = ext.ToLower();
                Microsoft.Win32.RegistryKey regKeyDetails = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(regKey);
                if (regKeyDetails != null && regKeyDetails.GetValue("Content Type") != null)
                {
                    mimeType = regKeyDetails.GetValue("Content Type").ToString();
                }
            }
            return mimeType;
        }

        public static string SystemSettingsBackupFileName
        {
            get { return _commonFileStoreLocation + @"systemsettings.bak"; }
        }

        /// <summary>
        /// Calls Values.GetUserFolder on the first read and caches the result; an empty result is
        /// not kept, so the call is repeated on the next read.
        /// </summary>
        public string CurrentUserFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_userFolder))
                {
                    _userFolder = Values.GetUserFolder();
                }
                return _userFolder;
            }
        }

        /// <summary>
        /// Takes the drive root of the System folder and appends "Users"; for example, a System
        /// folder of "C:\Windows\System32" gives "C:\Users".
        /// </summary>
        public static string UsersFolder
        {
            // Off Windows the System folder is an empty path: with the separator it is the root.
            get { return new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar).Root.FullName + @"Users"; }

        }


        /// <summary>
        /// Settings files on the instance root are per user in multi-user mode and shared under the
        /// common root otherwise.
        /// </summary>
        public string UserSettingsFileName
        {
            get { return _localFileStoreLocation + @"usersettings.set"; }
        }

        public string AccountSettingsFileName
        {
            get { return _localFileStoreLocation + @"accountsettings.set";}
        }

        public static string SystemSettingsFileName
        {
            get { return _commonFileStoreLocation + @"systemsettings.set"; }
        }

        /// <summary>
        /// Path.Combine gives the same result as the concatenation used elsewhere, because the
        /// common root already ends with a separator.
        /// </summary>
        public static string LogZipName
        {
            get { return Path.Combine(_commonFileStoreLocation, "logs.zip"); }
        }

        public static string UpdateLogZipName
        {
            get { return Path.Combine(_commonFileStoreLocation, "updatelogs.zip"); }
        }


        public string UserSystemInfoCollectSettingsFileName
        {
            get { return _localFileStoreLocation + @"collect_settings.xml"; }
        }

        public string BackupRuleFileName
        {
            get { return _localFileStoreLocation + @"BackupRule.set"; }
        }

        /// <summary>
        /// Read from the application's base directory, not from either store, so it follows the
        /// install location.
        /// </summary>
        public string DefaultExtensionFileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DefaultExtensions.xml"); }
        }

        /// <summary>
        /// Files under BackupFolder; of these, only detected.list, detected_backuping.list and
        /// restore.list are rights-checked on construction.
        /// </summary>
        public string BackupCommonExtensionFileName
        {
            get { return BackupFolder + @"CommonExtensions.xml"; }
        }

        public string BackupDetectCsvFileName
        {
            get { return BackupFolder + @"detected.list"; }
        }

        public string BackupDetectSlowCsvFileName
        {
            get { return BackupFolder + @"detectedslow.list"; }
        }

        public string BackupDetectTmpCsvFileName
        {
            get { return BackupFolder + @"detectedTmp.list"; }
        }

        public string BackupDetectCsvBackupFileName
        {
            get { return BackupFolder + @"detected_backuping.list"; }
        }

        public string BackupDetectCsvBackupTempName
        {
            get { return BackupFolder + @"detected_backuping.temp"; }
        }

        public string RestoreListFileName
        {
            get { return BackupFolder + @"restore.list"; }
        }

        public string RestoreListTempFileName
        {
            get { return BackupFolder + @"restore.tmp"; }
        }

        public string EndUserAgreementFileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"End user agreement.rtf"); }
        }

        /// <summary>
        /// A service run uses the common root and servicelogs.log; any other run uses the instance
        /// root and logs.log, both in a Logs subfolder. IsPathLogPath compares against this exact
        /// string, so log paths must be passed exactly as built here.
        /// </summary>
        public string GetLogFileName(bool service)
        {
            return (service ? _commonFileStoreLocation : _localFileStoreLocation) + @"\Logs\" +
                   (service ? "servicelogs.log" : "logs.log");
        }

        /// <summary>
        /// Install log placed directly under the common root; for example, the name "Svc" gives the
        /// root followed by "Svc.installLog".
        /// </summary>
        public static string GetServiceInstallLogPath(string name)
        {
            return _commonFileStoreLocation + name + ".installLog";
        }

        /// <summary>
        /// Gets an Stream for the path.
        /// </summary>
        /// <param name="path">path to file (including filename).</param>
        /// <param name="forWriting">set to true if for writing.</param>
        /// <param name="truncate">set to true to truncate the (when writing).</param>
        /// <returns>The created Filestream</returns>
        public FileStream GetStream(string path, bool forWriting, bool truncate)
        {
            // Only Read or Write is ever requested, never ReadWrite.
            FileAccess fileAccess = forWriting ? FileAccess.Write : FileAccess.Read;
            FileMode fileMode;
            if (fileAccess == FileAccess.Read)
            {
                // When reading, a service process requires the file to exist (Open throws
                // FileNotFoundException, handled below), while other processes get an empty file
                // created if it is missing.
                fileMode = IsService ? FileMode.Open : FileMode.OpenOrCreate;
            }
            else
            {
                // In this branch forWriting is always true, so truncate selects Create, which
                // empties or creates the file. Otherwise Append is used, which creates a missing
                // file and writes at its end.
                fileMode = truncate ? (forWriting ? FileMode.Create : FileMode.OpenOrCreate) : FileMode.Append;
            }

            FileStream stream = null;
            // A missing parent folder is created and granted Everyone rights, and a failed grant
            // is only logged. new FileInfo runs before the try, so a null or malformed path throws
            // to the caller instead of being handled below.
            DirectoryInfo directory = new FileInfo(path).Directory;
            try
            {
                if (!directory.Exists)
                {
                    directory.Create();
                    try
                    {
                        GrantRightsToFolder(directory.FullName);
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry("Error, could not grant access tokens to directory " + directory + ": " + e, LogDetailLevel.Important);
                    }
                }

                // FileShare.ReadWrite lets other handles read and write the same file at the same
                // time, for example a log that one process writes while another reads it.
                stream = new FileStream(path, fileMode, fileAccess, FileShare.ReadWrite);
                stream.Flush();
            }
            catch (ArgumentNullException e)
            {
                // Every handler below follows this pattern. For a log path it switches to the next
                // numbered name and recurses, returning null once the numbers run out. For any
                // other path it logs the error and falls through, returning a null stream.
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Argument null when opening file:" + path + " error:" + e, ErrorLevel.Error);
            }
            catch (ArgumentOutOfRangeException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Argument out of range when opening file:" + path + " error:" + e, ErrorLevel.Error);
            }
            catch (ArgumentException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Argument exception when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (NotSupportedException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Not supported exception when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (FileNotFoundException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("File not found when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (DirectoryNotFoundException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Directory not found when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (PathTooLongException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Path too long when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (IOException e)
            {
                // Comes after its subclasses FileNotFoundException, DirectoryNotFoundException and
                // PathTooLongException, so it handles the remaining IO failures, such as a file
                // held open without sharing.
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("IOException when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (UnauthorizedAccessException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Unauthorized access when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (System.Security.SecurityException e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Security exception when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            catch (Exception e)
            {
                if (IsPathLogPath(path))
                {
                    path = GetNewLogPath(path);
                    if (string.IsNullOrEmpty(path))
                        return null;
                    return GetStream(path, forWriting, truncate);
                }

                ErrorHandler.Log("Generic exception when opening file:" + path + " error:" + e.Message, ErrorLevel.Error);
            }
            // Null after any handled failure on a non-log path, so callers must check the result.
            return stream;
        }


        /// <summary>
        /// Moves a file and grants suitable rights
        /// </summary>
        /// <param name="sourceFileName">Path to source file</param>
        /// <param name="destFileName">Path to destination</param>
        public void Move(string sourceFileName, string destFileName)
        {
            // The destination is removed first because File.Move does not overwrite. The move
            // itself is not guarded, so its exceptions reach the caller; only the later rights
            // change is caught and logged.
            Functions.DeleteFileIfExists(destFileName);
            File.Move(sourceFileName, destFileName);
            try
            {
                // The Everyone rule added here has no inheritance flags, which matches
                // GrantRightsToFile.
                FileSecurity security = File.GetAccessControl(destFileName);
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                security.AddAccessRule(new FileSystemAccessRule(sid,
                                                                FileSystemRights.FullControl,
                                                                AccessControlType.Allow));
                File.SetAccessControl(destFileName, security);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in FileHandler.Move: {0}", e), LogDetailLevel.Trivial);
            }
        }


        
        /// <summary>
        /// Copies a file and grants suitable rights
        /// </summary>
        /// <param name="sourceFileName">Path to source file</param>
        /// <param name="destFileName">Path to destination</param>
        public void Copy(string sourceFileName, string destFileName)
        {
            // File.Copy without the overwrite flag throws if the destination exists; that and
            // other copy errors reach the caller before any rights are set.
            File.Copy(sourceFileName, destFileName);
            try
            {
                FileSecurity security = File.GetAccessControl(destFileName);
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                security.AddAccessRule(new FileSystemAccessRule(sid,
                                                                FileSystemRights.FullControl,
                                                                AccessControlType.Allow));
                File.SetAccessControl(destFileName, security);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in FileHandler.Copy: {0}", e), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Creates a file and grants suitable rights
        /// </summary>
        /// <param name="filepath">Path to file</param>
        public void Create(string filepath)
        {
            // File.Create truncates any existing file, and Dispose closes the handle at once so
            // the ACL can be rewritten and other code can open the file.
            File.Create(filepath).Dispose();
            try
            {
                FileSecurity security = File.GetAccessControl(filepath);
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                security.AddAccessRule(new FileSystemAccessRule(sid,
                                                                FileSystemRights.FullControl,
                                                                AccessControlType.Allow));
                File.SetAccessControl(filepath, security);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in FileHandler.Create: {0}", e), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Matches the base log name or a variant with one extra character before the dot. For
        /// example, with base "X\Logs\logs.log", d becomes "X\Logs\logs"; "X\Logs\logs3.log" cut
        /// before "3.log" also gives "X\Logs\logs", so it matches.
        /// </summary>
        private bool IsPathLogPath(string path)
        {
            if (path == GetLogFileName(IsService))
                return true;
            string d = GetLogFileName(IsService);
            d = d.Substring(0, d.LastIndexOf("."));
            return path.Substring(0, path.LastIndexOf(".") - 1) == d;
        }

        /// <summary>
        /// Turns the base name into its "2" variant and raises a numbered variant by one. For
        /// example, "X\Logs\logs.log" gives "X\Logs\logs2.log", and "X\Logs\logs2.log" gives
        /// "X\Logs\logs3.log".
        /// </summary>
        private string GetNewLogPath(string path)
        {
            if (path == GetLogFileName(IsService))
                return path.Substring(0, path.LastIndexOf(".")) + "2.log";
            int num;
            // Only the single character before the dot is parsed. Digits up to 8 advance, while 9
            // or a non-digit returns empty and ends GetStream's retries, so at most the base name
            // plus logs2 to logs9 are tried.
            if (int.TryParse(path.Substring(path.LastIndexOf(".") - 1, 1), out num) && num < 9)
            {
                num++;
                return path.Substring(0, path.LastIndexOf(".") - 1) + num + ".log";
            }
            return string.Empty;
        }

        /// <summary>
        /// Picks the root from the multi-user flag alone and ignores any userFileStoreLocation
        /// given to an instance, so the path is the same for every instance.
        /// </summary>
        public static string OfflineStat
        {
            get
            {
                if (Values.IsMultiUsersSupport)
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\NXShield\statistic.bin";
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\NXShield\statistic.bin";
            }
        }
    }
}
