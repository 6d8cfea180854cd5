namespace Common.FileOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using Backup;
    using Logger;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Systems;
    using Util;

    /// <summary>
    /// The helper class for the selected extensions by the user
    /// </summary>
    public class ExtensionsHelper
    {
        /// <summary>
        /// the list with the Hard Coded Files
        /// </summary>
        private static readonly List<string> HardCodedFiles = new List<string>()
        {
            "desktop.ini",
            "thumbs.db",
            "hiberfil.sys",
            "pagefile.sys",
            "swapfile.sys",
            "bootmgr",
            "bootnxt",
            "autoexec.bat",
            "config.sys",
            "boot.ini",
            "msdos.sys",
            "io.sys",
            "bootfont.bin"
        };

        /// <summary>
        /// This arrary contains folders not to be backup up in System Drive
        /// </summary>
        private static readonly string[] HardCodedSystemDriveFolders = new string[]
        {
            "Boot",
            "MSOCache",
            "PerfLogs",
            "Recovery",
            "Users\\Default",
            "$WINDOWS.~BT",
            "Windows.old",
            "Config.Msi",
            "ESD",
            "$WINDOWS.~WS",
            "WimMount",
            "winpe_x86"
        };

        /// <summary>
        /// The extensions categories
        /// </summary>
        public static string[] ExtensionsCategories = new string[]
        {
            "picture",
            "video",
            "email",
            "documents",
            "music",
            "diskimages",
            "compressedfiles",
            "backup",
            "temporary",
            "binary",
            "additional"
        };

        /// <summary>
        /// This list contains all folders in Windows that must be considered as admin folders.
        /// </summary>
        public static readonly List<string> AdminFolders = new List<string>()
        {
            "<desktop>",
            "<documents>",
            "<userprofile>",
            "<appdata>",
            "<public>",
            "<all_internal_drives>"
        };

        /// <summary>
        /// Every load resets this to false in NeedToBackupNetworkDrives, so it can only become true
        /// through GetJsonParametersFromServer or a caller setting it. GetNetWorkDrivesFromXml and
        /// UpdateNetworkDriveXml do nothing while it is false.
        /// </summary>
        public bool IsNeedToBackupNetworkDrives;

        //copy and read XML
        private readonly UserConfiguration _userConfiguration;
        /// <summary>
        /// A flat list built from every category under items/extensions. Duplicates are removed
        /// within one category but not across categories, so an extension listed under two
        /// categories appears twice. It is cleared before each read.
        /// </summary>
        public List<string> SelectedExtensions = new List<string>();
        /// <summary>
        /// These three flags default to true and are set back to true whenever their element is
        /// missing or its text is not a valid boolean.
        /// </summary>
        public bool IsNeedToBackupEmptyFiles = true;
        public bool IsNeedToBackupHiddenFiles = true;
        public bool IsNeedToBackupEmptyExtension = true;
        /// <summary>
        /// The user name and password are only overwritten when their element exists, so values
        /// from an earlier load remain if the element is later removed.
        /// UpdateSettingsXmlByExtensions writes both back as plain element text.
        /// </summary>
        public string NetworkUserName = string.Empty;
        public string NetworkPassword = string.Empty;
        /// <summary>
        /// Filled from the "excludefolder" elements and written back under "excludefolders"; the
        /// XML element names run opposite to these two field names. Entries are normalised to
        /// backslashes with a trailing backslash.
        /// </summary>
        public List<string> BackupFolders = new List<string>();
        /// <summary>
        /// Filled from the "includefolder" elements. This includes the system directories that
        /// CopyXmlToCommonApplicationData seeds into "includefolders" when the settings file is
        /// first created.
        /// </summary>
        public List<string> NotBackupFolders = new List<string>();
        /// <summary>
        /// Filled from the "includeFilePath" elements. GetJsonParametersFromServer replaces it with
        /// the server list, keeping only files that exist on disk.
        /// </summary>
        public List<string> NotBackupFilePaths = new List<string>();
        /// <summary>
        /// Filled from the "includeFileName" elements, merged with HardCodedFiles on every load.
        /// </summary>
        public List<string> NotBackupFileNames = new List<string>();
        /// <summary>
        /// Maps category name to its extension list, read from DefaultExtensionFileName rather than
        /// the user's settings file. GetIconNameByExtension indexes it directly by category name.
        /// </summary>
        public Dictionary<string, List<string>> DefaultExtensions = new Dictionary<string, List<string>>();

        //the max size for backup from the settings
        public long MaxSize = -1;

        //get if to backup on external hd
        public bool IsBackupExternalhd = true;
        /// <summary>
        /// Holds one entry per child of the "networkdrive" element. It is cleared on every load and
        /// only refilled while IsNeedToBackupNetworkDrives is true.
        /// </summary>
        public List<NetworkDrive> NetworkDrivesList = new List<NetworkDrive>();
        /// <summary>
        /// Static, so it is shared by every instance. It holds the last id list read by
        /// GetExternalHDLetterForScan.
        /// </summary>
        private static List<string> _externalHdIds;
        /// <summary>
        /// Cached settings document. A null value makes the next XmlDoc access build it again;
        /// LoadCommonExtensionsSettings nulls it to force a fresh read.
        /// </summary>
        private XmlDocument _xmlDoc;

        //folders that removed from the list because of the folder not exist
        List<string> _foldersRemovedByServerSettings = new List<string>();

        /// <summary>
        /// Lock object for the lazy creation inside the XmlDoc getter.
        /// </summary>
        private object o = new object();
        /// <summary>
        /// Serialises LoadCommonExtensionsSettings against itself and against the server import in
        /// GetJsonParametersFromServer.
        /// </summary>
        private object loadLock = new object();

        //last xml read
        private DateTime lastChanged = DateTime.MinValue;

        /// <summary>
        /// Stores the configuration only. The file is not touched until the first load or the first
        /// XmlDoc access.
        /// </summary>
        public ExtensionsHelper(UserConfiguration userConfiguration)
        {
            _userConfiguration = userConfiguration;
        }

        /// <summary>
        /// Gets the XML document of the extensions
        /// </summary>
        private XmlDocument XmlDoc
        {
            get
            {
                lock (o)
                {
                    // The document is built once and then reused until
                    // LoadCommonExtensionsSettings sets _xmlDoc back to null.
                    if (_xmlDoc == null)
                    {
                        try
                        {
                            // Must come before the seeding call, because
                            // CopyXmlToCommonApplicationData loads into _xmlDoc and would
                            // otherwise hit a null reference.
                            _xmlDoc = new XmlDocument();
                            if (!File.Exists(_userConfiguration.FileHandler.BackupCommonExtensionFileName))
                            {
                                // A service does not create the file: it sets the size limit to
                                // zero, and the Load below then fails on the missing file, so the
                                // catch leaves it with an empty document.
                                if (Configuration.IsService)
                                {
                                    MaxSize = 0;
                                }
                                else
                                {
                                    CopyXmlToCommonApplicationData(GetNotBackupByDefaultDirectories());
                                }
                            }

                            // In the non-service path this reads back the file that
                            // CopyXmlToCommonApplicationData has just written: the template plus
                            // the seeded system folders.
                            _xmlDoc.Load(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
                        }
                        catch (Exception ex)
                        {
                            // Any failure leaves an empty document. Outside a service, the file is
                            // then deleted and reseeded from the template, so an unreadable
                            // settings file is replaced. In that case _xmlDoc keeps the template
                            // content loaded by the seeding call and is not reread from disk.
                            LogWriter.LogEntry($"Exception in EXtensionHelper.XmlDoc: {ex}", LogDetailLevel.Trivial);
                            _xmlDoc = new XmlDocument();
                            if (Configuration.IsService)
                            {
                                MaxSize = 0;
                            }
                            else
                            {
                                CopyXmlToCommonApplicationData(GetNotBackupByDefaultDirectories());
                            }
                        }
                    }

                    return _xmlDoc;
                }
            }
        }
        /// <summary>
        /// Loads the common app data settings.
        /// </summary>
        public bool LoadCommonExtensionsSettings()
        {
            // Returns true when the fields were reloaded. Returns false when the file is
            // unchanged, or when running as a service without a settings file (the size limit is
            // then forced to 0).
            lock (loadLock)
            {
                if (!Changed())
                {
                    //no need to refresh
                    return false;
                }

                // Changed reports true while the file is missing, so this check is the one that
                // stops a service from creating it.
                if (Configuration.IsService && !this.Exists())
                {
                    MaxSize = 0;
                    return false;
                }

                // Dropping the cache makes the first reader below go through XmlDoc and load the
                // current file. The order matters: NeedToBackupNetworkDrives must run before
                // GetNetWorkDrivesFromXml, which reads its flag. CheckBackupExternalhd sets the
                // flag that later id queries depend on.
                _xmlDoc = null;
                GetSelectedExtensions();
                GetExcludedDirectories();
                GetIncludedDirectories();
                GetIncludedFileNames();
                GetIncludedFilePaths();
                NeedToBackupEmptyFiles();
                NeedToBackupHiddenFiles();
                NeedToBackupEmptyExtension();
                NeedToBackupNetworkDrives();
                GetNetWorkCredentials();
                GetNetWorkDrivesFromXml();
                CheckBackupExternalhd();
                GetDefaultExtensions();
                GetMaxSize();
                // Placeholder expansion uses the current user's special folders, so it only runs
                // outside a service.
                if (!Configuration.IsService)
                {
                    UpdateAdminFolders();
                }
                return true;
            }
        }

        // check if the items file is changed and need to be refreshed
        private bool Changed()
        {
            // A missing file counts as changed on every call, and lastChanged stays untouched
            // until the file appears.
            if (!this.Exists())
            {
                //first time not changed
                return true;
            }

            DateTime w = File.GetLastWriteTime(_userConfiguration.FileHandler.BackupCommonExtensionFileName);

            // Only a strictly newer write time triggers a reload. For example, the first call sees
            // MinValue and returns true; a second call with the same write time returns false.
            // Saves made by this class also advance the write time, so the call after such a save
            // reloads.
            if (lastChanged < w)
            {
                lastChanged = w;
                return true;
            }


            return false;
        }


        /// <summary>
        /// Gets the selected extensions from the XML
        /// </summary>
        private void GetSelectedExtensions()
        {
            try
            {
                // Cleared first so that repeated loads do not pile up entries.
                SelectedExtensions.Clear();
                XmlNode exeNode = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                exeNode = exeNode["extensions"];
                if (exeNode == null)
                {
                    return;
                }

                // Categories are read in the fixed ExtensionsCategories order, and categories
                // without an element are skipped.
                foreach (string category in ExtensionsCategories)
                {
                    XmlElement picture = exeNode[category];
                    if (picture != null)
                    {
                        // Splits on ';', drops blank pieces and removes duplicates within the
                        // category. For example ".jpg;;.png;.jpg" gives [".jpg", ".png"].
                        SelectedExtensions.AddRange(picture.InnerText.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList());

                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    "Error: Exception in GetSelectedExtensions() exception: " + ex,
                    LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Gets the excluded Directories to exclude from backup in the trusted drive
        /// </summary>
        private void GetExcludedDirectories()
        {
            try
            {
                // GetElementsByTagName searches the whole document, so matching elements anywhere
                // in the file are collected, not only those under "excludefolders".
                XmlNodeList nodelist = XmlDoc.GetElementsByTagName("excludefolder");
                BackupFolders =
                    (from XmlNode node in nodelist.Cast<XmlNode>()
                     select node.InnerText).ToList();
                // Each entry is normalised, then duplicates are removed and the list is sorted.
                // For example "C:/Data" becomes "C:\Data\", and "C:\A" together with "C:\A\"
                // collapse into one entry.
                BackupFolders = BackupFolders.Select(s => s.Replace('/', '\\')).Select(s => s.EndsWith("\\") ? s : s + "\\").Distinct().OrderBy(s => s).ToList();
                // Normalising keeps the count, so the counts only differ when Distinct removed
                // duplicates. The file is rewritten only in that case.
                if (BackupFolders.Count != nodelist.Count)
                {
                    this.UpdateXMLList("excludefolders", "excludefolder", BackupFolders);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    "Error: Exception in  GetExcludedDirectories() exception: " + ex,
                    LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Gets the included Directories list to include in the untrusted drive
        /// </summary>
        private void GetIncludedDirectories()
        {
            try
            {
                XmlNodeList nodelist = XmlDoc.GetElementsByTagName("includefolder");
                NotBackupFolders =
                    (from XmlNode node in nodelist.Cast<XmlNode>()
                     select node.InnerText).ToList();
                // Same normalisation as for BackupFolders: backslashes, a trailing backslash, no
                // duplicates, sorted.
                NotBackupFolders = NotBackupFolders.Select(s => s.Replace('/', '\\')).Select(s => s.EndsWith("\\") ? s : s + "\\").Distinct().OrderBy(s => s).ToList();

                if (NotBackupFolders.Count != nodelist.Count)
                {
                    this.UpdateXMLList("includefolders", "includefolder", NotBackupFolders);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    "Error: Exception in GetIncludedDirectories() exception: " + ex,
                    LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Gets the included files not to backup in the untrusted drive
        /// </summary>
        private void GetIncludedFileNames()
        {
            try
            {
                XmlNodeList nodelist = XmlDoc.GetElementsByTagName("includeFileName");
                NotBackupFileNames =
                    (from XmlNode node in nodelist.Cast<XmlNode>()
                     select node.InnerText).ToList();
                // Adds the 13 HardCodedFiles names. The count then differs from the XML until the
                // file already holds all of them without duplicates, so the first load writes them
                // into the file. File names get no trailing backslash.
                NotBackupFileNames.AddRange(ExtensionsHelper.GetSysExcludeFileNames());
                NotBackupFileNames = NotBackupFileNames.Select(s => s.Replace('/', '\\')).Distinct().OrderBy(s => s).ToList();
                if (NotBackupFileNames.Count != nodelist.Count)
                {
                    UpdateXMLList("includeFileNames", "includeFileName", NotBackupFileNames);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    "Error: Exception in GetIncludedFileNames() exception: " + ex,
                    LogDetailLevel.Important);
                // Ensures the field is never left null for later callers such as CreateJson.
                if (NotBackupFileNames == null)
                {
                    NotBackupFileNames = new List<string>();
                }
            }
        }

        private void GetIncludedFilePaths()
        {
            try
            {
                XmlNodeList nodelist = XmlDoc.GetElementsByTagName("includeFilePath");
                NotBackupFilePaths = (from XmlNode node in nodelist.Cast<XmlNode>() select node.InnerText).ToList();
                // Paths are converted to backslashes and deduplicated but get no trailing
                // backslash, since they name files. The file is rewritten only when duplicates
                // were removed.
                NotBackupFilePaths = NotBackupFilePaths.Select(s => s.Replace('/', '\\')).Distinct().OrderBy(s => s).ToList();
                if (NotBackupFilePaths.Count != nodelist.Count)
                {
                    UpdateXMLList("includeFilePaths", "includeFilePath", NotBackupFilePaths);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error: Exception in GetIncludedFilePaths() exception: " + ex, LogDetailLevel.Important);
            }
        }
        /// <summary>
        /// Checks if to backup Empty Files
        /// </summary>
        private void NeedToBackupEmptyFiles()
        {
            try
            {
                // A missing "emptyfiles" element makes the indexer return null, and reading
                // InnerText then throws, which lands in the catch and sets the default of true.
                // The same pattern is used by the hidden-file and empty-extension readers.
                XmlElement emptyFiles = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                emptyFiles = emptyFiles["emptyfiles"];
                this.IsNeedToBackupEmptyFiles = Convert.ToBoolean(emptyFiles.InnerText);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Exception in EXtensionHelper.NeedToBackupEmptyFiles: {ex}", LogDetailLevel.Trivial);
                this.IsNeedToBackupEmptyFiles = true;
            }
        }

        /// <summary>
        /// Checks if to backup hidden/system files
        /// </summary>
        private void NeedToBackupHiddenFiles()
        {
            try
            {
                XmlElement emptyFiles = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                emptyFiles = emptyFiles["hiddenfiles"];
                // Convert.ToBoolean accepts "True" or "False" in any letter case; other text
                // throws and falls back to true.
                this.IsNeedToBackupHiddenFiles = Convert.ToBoolean(emptyFiles.InnerText);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Exception in EXtensionHelper.NeedToBackupHiddenFiles: {ex}", LogDetailLevel.Trivial);
                this.IsNeedToBackupHiddenFiles = true;
            }
        }

        /// <summary>
        /// Checks if to backup files without extension
        /// </summary>
        private void NeedToBackupEmptyExtension()
        {
            try
            {
                XmlElement emptyExtensions = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                emptyExtensions = emptyExtensions["emptyextension"];
                this.IsNeedToBackupEmptyExtension = Convert.ToBoolean(emptyExtensions.InnerText);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    $"Exception in EXtensionHelper.NeedToBackupEmptyExtension: {ex}",
                    LogDetailLevel.Trivial);
                this.IsNeedToBackupEmptyExtension = true;
            }
        }
        /// <summary>
        /// Checks if to backup Network Drives
        /// </summary>
        private void NeedToBackupNetworkDrives()
        {
            // Always false on load; the XML "networkdrives" value is written by other methods but
            // never read here.
            this.IsNeedToBackupNetworkDrives = false;
        }

        /// <summary>
        /// Gets the network credentials if backue network drives
        /// </summary>
        private void GetNetWorkCredentials()
        {
            try
            {
                XmlElement NetworkParameters = XmlHelper.GetDocumentElementByName(XmlDoc, "items");

                // Each credential element is optional, and an absent one leaves the previous value
                // in place.
                XmlElement tmp = NetworkParameters["networkusername"];
                if (tmp != null)
                {
                    this.NetworkUserName = tmp.InnerText;
                }

                tmp = NetworkParameters["networkpassword"];
                if (tmp != null)
                {
                    this.NetworkPassword = tmp.InnerText;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                    $"Exception in EXtensionHelper.GetNetWorkCredentials: {ex}",
                    LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Gets the NetWork drives from the XML
        /// </summary>
        private void GetNetWorkDrivesFromXml()
        {
            // Cleared first, so the list is empty whenever the network drive flag is off.
            NetworkDrivesList.Clear();
            if (IsNeedToBackupNetworkDrives)
            {
                XmlElement NetworkParameters = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                XmlNode NetworkDrives = NetworkParameters["networkdrive"];

                if (NetworkDrives != null)
                {
                    for (int i = 0; i < NetworkDrives.ChildNodes.Count; i++)
                    {
                        // Each child of "networkdrive" supplies the drive name from its "name"
                        // attribute and the path from its text. This matches the "drive" elements
                        // that UpdateNetworkDriveXml writes.
                        this.NetworkDrivesList.Add(new NetworkDrive(NetworkDrives.ChildNodes[i].Attributes["name"].Value, NetworkDrives.ChildNodes[i].InnerText));
                    }
                }

            }

        }

        /// <summary>
        /// Checks the backup for the external hd.
        /// </summary>
        private void CheckBackupExternalhd()
        {
            // Starts as false, so a user without license space never backs up external drives,
            // whatever the XML says.
            IsBackupExternalhd = false;

            if (_userConfiguration.PersonalSettings.LicenseSpace <= 0)
            {
                return;
            }

            XmlElement externalhd = XmlHelper.GetDocumentElementByName(
                this.XmlDoc,
                "items")["externalhd"];

            // A missing "externalhd" element means false.
            this.IsBackupExternalhd = externalhd != null && Convert.ToBoolean(externalhd.InnerText);
        }

        /// <summary>
        /// Gets the default extensions to filter from file.
        /// </summary>
        /// <returns></returns>
        private void GetDefaultExtensions()
        {
            // A fresh dictionary is built and assigned at the end, so a failed read leaves
            // DefaultExtensions empty or partly filled. The early return below skips that
            // assignment, so a file without "extensions" keeps the previous dictionary.
            Dictionary<string, List<string>> dEextensions = new Dictionary<string, List<string>>();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Reads its own document from DefaultExtensionFileName of
                // Configuration.CurrentUserConfiguration, not from the cached settings document or
                // _userConfiguration.
                xmlDoc.Load(Configuration.CurrentUserConfiguration.FileHandler.DefaultExtensionFileName);
                XmlNode exeNode = XmlHelper.GetDocumentElementByName(xmlDoc, "items");
                exeNode = exeNode["extensions"];
                if (exeNode == null)
                {
                    return;
                }

                foreach (string category in ExtensionsCategories)
                {
                    if (exeNode[category] != null)
                    {
                        dEextensions.Add(category, exeNode[category].InnerText.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList());
                    }

                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in GetDefaultExtensions(): " + ex, LogDetailLevel.Important);
            }
            this.DefaultExtensions = dEextensions;

        }

        /// <summary>
        /// Gets the size for backup.
        /// </summary>
        private void GetMaxSize()
        {
            try
            {
                // A missing "size" element leaves MaxSize at its current value (initially -1, or 0
                // when a service found no file); text that is not a number sets it to -1.
                XmlElement size = XmlHelper.GetDocumentElementByName(this.XmlDoc, "items")["size"];
                if (size != null)
                {
                    this.MaxSize = Convert.ToInt64(size.InnerText);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Exception in EXtensionHelper.GetMaxSize: {ex}", LogDetailLevel.Trivial);
                this.MaxSize = -1;
            }
        }

        /// <summary>
        /// Update XML list
        /// </summary>
        /// <param name="parentNodeName">Name of the parent node.</param>
        /// <param name="itemNodeName">Name of the item node.</param>
        /// <param name="list">The list.</param>
        private void UpdateXMLList(string parentNodeName, string itemNodeName, List<string> list)
        {
            // Clears the parent's children and attributes and then rebuilds one element per list
            // entry, in list order. The whole document is saved each time, so all pending changes
            // to the cached document are written too.
            XmlElement xe = XmlHelper.GetDocumentElementByName(XmlDoc, parentNodeName);
            xe.RemoveAll();

            foreach (string l in list)
            {
                XmlNode xn = XmlDoc.CreateElement(itemNodeName);
                xn.AppendChild(XmlDoc.CreateTextNode(l));
                xe.AppendChild(xn);
            }
            XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
        }

        /// <summary>
        /// Gets the selected extensions with category from the file
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<string>> GetExtensionsWithCategory()
        {
            Dictionary<string, List<string>> ext = new Dictionary<string, List<string>>();
            try
            {
                XmlNode root = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
                // An "items" element with no children, or one without "extensions", gives an empty
                // dictionary. Otherwise only categories that have an element appear as keys.
                if (root.ChildNodes.Count == 0)
                {
                    return ext;
                }

                XmlElement exeNode = root["extensions"];
                if (exeNode == null)
                {
                    return ext;
                }

                foreach (string category in ExtensionsCategories)
                {
                    if (exeNode[category] != null)
                    {
                        ext.Add(category, exeNode[category].InnerText.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Exception in EXtensionHelper.GetExtensionsWithCategory: {ex}", LogDetailLevel.Trivial);
            }
            return ext;
        }

        /// <summary>
        /// Gets the not backup directories by default (Windows / Programs Files)
        /// </summary>
        /// <returns></returns>
        public static List<string> GetNotBackupByDefaultDirectories()
        {
            // Off Windows there is no common Documents folder, so no public profile folder either.
            if (string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)))
                return GetSysNotBackupDirectories();
            // The public profile folder is taken as the parent of the common Documents folder,
            // with a trailing backslash added. For example "C:\Users\Public\Documents" gives
            // "C:\Users\Public\".
            DirectoryInfo commonDocuments = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            string publicFolder = commonDocuments.Parent.FullName.EndsWith("\\")
                                     ? commonDocuments.Parent.FullName
                                     : commonDocuments.Parent.FullName + "\\";
            List<string> notBackupDirectories = GetSysNotBackupDirectories();
            // Appended after GetSysNotBackupDirectories has sorted its list, so it sits at the end
            // rather than in sorted position.
            notBackupDirectories.Add(publicFolder);
            return notBackupDirectories;
        }

        /// <summary>
        /// Gets the system not backup directories.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetSysNotBackupDirectories()
        {
            // Off Windows there is no Program Files folder: the system drive is the root.
            string systemDrive = string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) ? "/" :
                             Directory.GetDirectoryRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

            // Starts with the Windows directory and the Program Files path reported for this
            // process. A missing SystemRoot variable yields null, which the blank filter below
            // removes.
            List<string> notBackupDirectories = new List<string>()
            {
                    Environment.GetEnvironmentVariable("SystemRoot"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            };
            try
            {
                // In a 32-bit process on 64-bit Windows, ProgramFiles already returns the x86
                // folder, so the native folder is added from ProgramW6432. Otherwise the x86
                // folder is added, and an empty path is later filtered out.
                if (notBackupDirectories.Contains(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)))
                {
                    // Probably 64 bit => contains '(x86').
                    if (Environment.Is64BitOperatingSystem)
                    {
                        notBackupDirectories.Add(Environment.GetEnvironmentVariable("ProgramW6432"));
                    }
                }
                else
                {
                    notBackupDirectories.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(
                                                "Exception in EXtensionHelper.GetSysNotBackupDirectories: " + ex,
                                                LogDetailLevel.Trivial);
            }
            // Adds the machine-wide application data folder and each user's application data
            // folders.
            notBackupDirectories.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            notBackupDirectories.AddRange(GetApplicationDataDirectoriesFromAllUsers());
            //hard coded some system drive directories
            notBackupDirectories.AddRange(HardCodedSystemDriveFolders.Select((string path) => systemDrive + path));
            // Drops blank entries, removes duplicates and sorts before the trailing backslash is
            // added. Together with the hard-coded folders, this gives entries such as "C:\" +
            // "Boot" becoming "C:\Boot\".
            notBackupDirectories = notBackupDirectories.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()
                   .OrderBy(s => s)
                   .ToList();
            return notBackupDirectories.Select(s => s.EndsWith("\\") ? s : s + "\\").ToList();
        }

        /// <summary>
        /// Gets the sys exclude file names list.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetSysExcludeFileNames()
        {
            // Returns the static list itself, not a copy, so a caller that modifies the result
            // changes HardCodedFiles for every later caller.
            return HardCodedFiles;
        }

        /// <summary>
        /// Gets the application data directories from all users.
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<string> GetApplicationDataDirectoriesFromAllUsers()
        {
            List<string> directories = new List<string>();
            // A missing users folder yields an empty result.
            DirectoryInfo usersFolder = new DirectoryInfo(FileHandler.UsersFolder);
            if (!usersFolder.Exists)
            {
                return directories;
            }

            foreach (DirectoryInfo user in usersFolder.GetDirectories())
            {
                // Directory shortcuts and the folder named exactly "Public" are skipped; the name
                // comparison is case-sensitive.
                if (!user.IsDirectoryShortcut() && !user.Name.Equals("Public"))
                {
                    // The Default profile is excluded as a whole; other profiles only contribute
                    // their application data subfolders that exist.
                    if (user.Name.Equals("Default"))
                    {
                        directories.Add(user.FullName);
                    }
                    else
                    {
                        if (Directory.Exists(user.FullName + "\\AppData"))
                        {
                            directories.Add(user.FullName + "\\AppData\\");
                        }

                        if (Directory.Exists(user.FullName + "\\Application Data"))
                        {
                            directories.Add(user.FullName + "\\Application Data\\");
                        }

                        if (Directory.Exists(user.FullName + "\\Local Settings"))
                        {
                            directories.Add(user.FullName + "\\Local Settings\\");
                        }
                    }
                }
            }

            // Adds the trailing backslash the Default entry lacks, for example "C:\Users\Default"
            // becomes "C:\Users\Default\".
            return directories.Select(s => s.EndsWith("\\") ? s : s + "\\").ToList();
        }

        /// <summary>
        /// Copies the XML to common application data.
        /// </summary>
        /// <param name="sysDirectory">The system directory.</param>
        public void CopyXmlToCommonApplicationData(IEnumerable<string> sysDirectory)
        {
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The existing settings file is deleted first, so if neither template exists beside
            // the executable no settings file remains.
            Common.Util.Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
            string file = string.Empty;
            // CommonExtensions.xml is preferred over DefaultExtensions.xml when both are present.
            if (File.Exists(Path.Combine(currentDirectory, "CommonExtensions.xml")))
            {
                file = "CommonExtensions.xml";
            }
            else if (File.Exists(Path.Combine(currentDirectory, "DefaultExtensions.xml")))
            {
                file = "DefaultExtensions.xml";
            }

            if (file != string.Empty)
            {
                XmlNode exclude;
                try
                {
                    FileInfo fi = new FileInfo(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
                    if (!fi.Exists && !fi.Directory.Exists)
                    {
                        //create the ApplicationData directory if it not exist
                        fi.Directory.Create();
                    }
                    // A failed copy is only logged; the template is still loaded and written out
                    // below.
                    _userConfiguration.FileHandler.Copy(
                        Path.Combine(currentDirectory, file),
                        _userConfiguration.FileHandler.BackupCommonExtensionFileName);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(
                        $"Exception in EXtensionHelper.CopyXmlToCommonApplicationData: {ex}",
                        LogDetailLevel.Trivial);
                }

                // Loads the template into _xmlDoc, which must already exist; the XmlDoc getter
                // creates it before calling here.
                _xmlDoc.Load(Path.Combine(currentDirectory, file));
                exclude = XmlHelper.GetDocumentElementByName(_xmlDoc, "includefolders");
                foreach (string folder in sysDirectory)
                {
                    //add new directories to include list that should not backup to download
                    XmlNode xn = _xmlDoc.CreateElement("includefolder");
                    xn.AppendChild(_xmlDoc.CreateTextNode(folder));
                    exclude.AppendChild(xn);
                    // The file is saved after every folder is appended, so it ends up as the
                    // template plus every folder in sysDirectory. With an empty sequence only the
                    // copied template stands.
                    _xmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
                }
            }
        }

        #region Update section

        /// <summary>
        /// Updates the settings XML by folders.
        /// </summary>
        /// <param name="notBackupDirectories">The not backup directories.</param>
        /// <param name="backupDirectories">The backup directories.</param>
        public void UpdateSettingsXmlByFolders(List<string> notBackupDirectories, List<string> backupDirectories)
        {
            // Entries of the current lists that start with a placeholder such as "<desktop>" are
            // appended to the incoming lists, so placeholders survive an edit that lists only
            // concrete paths.
            this.CheckAdminFolders(notBackupDirectories, this.NotBackupFolders);
            this.CheckAdminFolders(backupDirectories, this.BackupFolders);
            //delete duplicate

            notBackupDirectories = notBackupDirectories.Distinct().ToList();
            backupDirectories = backupDirectories.Distinct().ToList();



            // The fields are assigned first, because UpdateAdminFolders expands placeholders
            // inside these fields before both lists are written to the XML.
            this.NotBackupFolders = notBackupDirectories;
            this.BackupFolders = backupDirectories;
            UpdateAdminFolders();
            this.UpdateXMLList("excludefolders", "excludefolder", this.BackupFolders);
            this.UpdateXMLList("includefolders", "includefolder", this.NotBackupFolders);
        }

        /// <summary>
        /// Updates the settings XML by file names.
        /// </summary>
        /// <param name="fileNames">The file names.</param>
        public void UpdateSettingsXmlByFileNames(List<string> fileNames)
        {
            List<string> sysExcludeFileNames = GetSysExcludeFileNames();
            // Appends the hard-coded names to the caller's own list before deduplicating.
            // NotBackupFileNames is not changed here and only picks up the new names on the next
            // load.
            fileNames.AddRange(sysExcludeFileNames);
            fileNames = fileNames.Distinct().ToList();
            this.UpdateXMLList("includeFileNames", "includeFileName", fileNames);
        }

        /// <summary>
        /// Updates the settings XML by file paths.
        /// </summary>
        /// <param name="filePaths">The file paths.</param>
        public void UpdateSettingsXmlByFilePaths(List<string> filePaths)
        {
            // Writes only to the XML; NotBackupFilePaths keeps its value until the next load.
            filePaths = filePaths.Distinct().ToList();
            this.UpdateXMLList("includeFilePaths", "includeFilePath", filePaths);
        }

        public void AddFilePathToInclude(string filePath)
        {
            // Updates the field and the file together, keeping entries unique.
            NotBackupFilePaths.Add(filePath);
            NotBackupFilePaths = NotBackupFilePaths.Distinct().ToList();
            this.UpdateXMLList("includeFilePaths", "includeFilePath", NotBackupFilePaths);
        }

        /// <summary>
        /// Updates the settings XML by exts.
        /// </summary>
        /// <param name="extensions">The extensions.</param>
        /// <param name="externalHd">The external hd.</param>
        public void UpdateSettingsXmlByExtensions(Dictionary<string, List<string>> extensions, List<string> externalHd)
        {
            // The flags are written from the current field values, so callers set the fields
            // before calling; only the id list and the extensions come from the arguments.
            XmlElement settings = XmlHelper.GetDocumentElementByName(this.XmlDoc, "items");
            XmlHelper.UpdateOrCreateElement(settings, "externalhd", this.IsBackupExternalhd.ToString());
            XmlHelper.UpdateOrCreateElement(settings, "externalhdid", string.Join(";", externalHd.ToArray()));
            XmlHelper.UpdateOrCreateElement(settings, "emptyfiles", this.IsNeedToBackupEmptyFiles.ToString());
            XmlHelper.UpdateOrCreateElement(settings, "hiddenfiles", this.IsNeedToBackupHiddenFiles.ToString());
            XmlHelper.UpdateOrCreateElement(settings, "emptyextension", this.IsNeedToBackupEmptyExtension.ToString());

            XmlHelper.UpdateOrCreateElement(settings, "networkdrives", this.IsNeedToBackupNetworkDrives.ToString());
            XmlHelper.UpdateOrCreateElement(settings, "networkusername", this.NetworkUserName);
            XmlHelper.UpdateOrCreateElement(settings, "networkpassword", this.NetworkPassword);

            // Each category in ExtensionsCategories is written. A category missing from the
            // dictionary is written as empty text, which clears its selection. Nothing is written
            // for categories when "extensions" is absent.
            settings = settings["extensions"];
            if (settings != null)
            {
                foreach (string category in ExtensionsCategories)
                {
                    XmlHelper.UpdateOrCreateElement(settings, category, extensions.ContainsKey(category) ? string.Join(";", extensions[category]) : string.Empty);
                }
            }
            XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
        }

        /// <summary>
        /// Updates the settings XML for external drives.
        /// </summary>
        /// <param name="externalHd">The external hd.</param>
        public void UpdateSettingsXmlForExternalDrives(List<string> externalHd)
        {
            // Replaces only the stored id list; ids are joined with ';'.
            XmlHelper.UpdateOrCreateElement(XmlHelper.GetDocumentElementByName(XmlDoc, "items"), "externalhdid", string.Join(";", externalHd.ToArray()));
            XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
        }

        /// <summary>
        /// Updates the network drive XML.
        /// </summary>
        /// <param name="list">The list.</param>
        public void UpdateNetworkDriveXml(List<NetworkDrive> list)
        {
            // Does nothing unless network drive backup is enabled.
            if (IsNeedToBackupNetworkDrives)
            {
                XmlElement settings = XmlHelper.GetDocumentElementByName(this.XmlDoc, "items");
                XmlHelper.UpdateOrCreateElement(settings, "networkdrive", "");
                XmlNode xn = settings["networkdrive"];
                foreach (NetworkDrive networkDrive in list)
                {
                    XmlElement drive = XmlDoc.CreateElement("drive");
                    drive.SetAttribute("name", networkDrive.DiskName);
                    // A backslash is appended to the UNC path, and GetNetWorkDrivesFromXml reads
                    // that text back unchanged.
                    drive.InnerText = networkDrive.UNCPath + "\\";
                    xn.AppendChild(drive);
                }
                XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
            }
        }

        /// <summary>
        /// Gets the external hd letter for scan.
        /// </summary>
        /// <returns></returns>
        public List<string> GetExternalHDLetterForScan(List<DiskInfo> externalDrives)
        {
            List<string> listDrives = new List<string>();
            // Returns an empty list when external drive backup is off.
            if (!this.IsBackupExternalhd)
            {
                return listDrives;
            }

            _externalHdIds = this.GetExternalHDIds();

            if (_externalHdIds != null)
            {
                // ListUsb is replaced with every drive passed in, not only the selected ones.
                _userConfiguration.BackupFilter.ListUsb.Clear();
                _userConfiguration.BackupFilter.ListUsb.AddRange(externalDrives);
                // Each stored id must contain a comma; the text before it is the serial number.
                // For example "SN1,tail" gives "SN1". The result is the DiskName of each given
                // drive whose SerialNumber appears among those serials.
                List<string> listSerialNumbers = _externalHdIds.Select((hd) => hd.Substring(0, hd.IndexOf(',')))
                                                                                                           .ToList();
                listDrives.AddRange(externalDrives.Where((usb) => listSerialNumbers.Contains(usb.SerialNumber))
                                                         .Select(usb => usb.DiskName));
            }
            return listDrives;
        }

        /// <summary>
        /// Gets the external hd ids.
        /// </summary>
        /// <returns></returns>
        public List<string> GetExternalHDIds()
        {
            List<String> IdsList = new List<string>();
            XmlNode root = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
            if (root != null)
            {
                // Returns an empty list whenever external drive backup is off. Otherwise it
                // returns the whole id strings, comma parts included, without blanks or
                // duplicates.
                if (this.IsBackupExternalhd)
                {
                    XmlElement externalhd = root["externalhdid"];
                    if (externalhd != null)
                    {
                        IdsList = externalhd.InnerText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                    }
                }
            }
            return IdsList;
        }

        /// <summary>
        /// Gets the external hd ids, keeping only the part before the first comma.
        /// </summary>
        /// <returns></returns>
        public List<string> GetExternalHDIdsWithoutDate()
        {
            List<String> IdsList = new List<string>();
            XmlNode root = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
            // Duplicates are removed before the ids are cut at the first comma. For example
            // "SN1,a;SN1,b" gives ["SN1", "SN1"]. An id without a comma is kept whole.
            if (root != null && this.IsBackupExternalhd)
            {
                XmlElement externalhd = root["externalhdid"];
                if (externalhd != null)
                {
                    IdsList = externalhd.InnerText.Split(new[] { ';' }).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                }
            }
            if (IdsList != null && IdsList.Count > 0)
            {
                IdsList = IdsList.Select(s => s.Split(',')[0]).ToList();
            }
            return IdsList;
        }

        /// <summary>
        /// Gets the external hd ids.
        /// </summary>
        /// <returns></returns>
        public List<string> GetExternalHDIdsRegardlessOfBackup()
        {
            // Same parsing as GetExternalHDIds but without the external backup check; used when
            // drives must be cleared after backup was switched off.
            List<String> IdsList = new List<string>();
            XmlNode root = XmlHelper.GetDocumentElementByName(XmlDoc, "items");
            if (root != null)
            {
                XmlElement externalhd = root["externalhdid"];
                if (externalhd != null)
                {
                    IdsList = externalhd.InnerText.Split(new[] { ';' }).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                }
            }
            return IdsList;
        }
        #endregion

        #region Upload section
        /// <summary>
        /// Gets the name of the icon by extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        public string GetIconNameByExtension(string extension)
        {
            // A leading dot is added when missing, but the letter case is kept, and the list
            // lookups below are case-sensitive.
            string extUpper = extension.StartsWith(".") ? extension : "." + extension;

            string iconName = "Other.png";
            // DefaultExtensions must hold the picture, video, email, music and documents keys, or
            // the lookup throws KeyNotFoundException. Categories are tried in order: email maps to
            // the Documents icon, and the DOCX, PDF, XLSX and PPTX checks come before the general
            // documents category, so they take precedence.
            if (DefaultExtensions["picture"].Contains(extUpper))
            {
                iconName = "Images.png";
            }
            else if (DefaultExtensions["video"].Contains(extUpper))
            {
                iconName = "Video.png";
            }
            else if (DefaultExtensions["email"].Contains(extUpper))
            {
                iconName = "Documents.png";
            }
            else if (DefaultExtensions["music"].Contains(extUpper))
            {
                iconName = "Music.png";
            }
            else if (".DOCX".Contains(extUpper))
            {
                iconName = "file-docx.png";
            }
            else if (".PDF".Contains(extUpper))
            {
                iconName = "file-pdf.png";
            }
            else if (".XLSX".Contains(extUpper))
            {
                iconName = "file-xlsx.png";
            }
            else if (".PPTX".Contains(extUpper))
            {
                iconName = "file-pptx.png";
            }
            else if (DefaultExtensions["documents"].Contains(extUpper))
            {
                iconName = "Documents.png";
            }
            // Anything that matched no branch gets the Other icon; the path is relative.
            return "../Resources/Images/FileIcons/" + iconName;
        }
        #endregion
        #region Apply Settings
        /// <summary>
        /// Applies the new extension settings.
        /// </summary>
        /// <param name="backupExtensionList">The backup extension list.</param>
        /// <param name="backupExtensionListCompare">The backup extension list compare.</param>
        /// <returns></returns>
        public List<string> ApplyNewExtensionSettings(
            Dictionary<string, List<string>> backupExtensionList,
            Dictionary<string, List<string>> backupExtensionListCompare)
        {
            List<string> extensions = new List<string>();

            // backupExtensionListCompare must contain every key of backupExtensionList. Extensions
            // present in the compare list but missing from the first list are passed to
            // DetectedFiles.AddFilesByExtension. For example, first {picture:[.jpg]} and compare
            // {picture:[.jpg,.png]} passes [.png].
            foreach (KeyValuePair<string, List<string>> backupExtension in backupExtensionList)
            {
                extensions.AddRange(
                    backupExtensionListCompare[backupExtension.Key].Where(
                        l => !backupExtension.Value.Contains(l)).ToList());
            }

            if (extensions.Count > 0)
            {
                DetectedFiles detectedFiles = new DetectedFiles(_userConfiguration);
                detectedFiles.AddFilesByExtension(extensions);
            }

            // list where in list back but not in list compare.
            extensions = new List<string>();
            // add all extensions that are not selected before but now in props
            foreach (KeyValuePair<string, List<string>> backupExtension in backupExtensionList)
            {
                // The return value is the reverse difference: extensions in the first dictionary
                // that the compare list lacks. With the example above it returns an empty list.
                extensions.AddRange(
                    backupExtension.Value.Where(l => !backupExtensionListCompare[backupExtension.Key].Contains(l))
                        .ToList());
            }

            return extensions;

        }

        /// <summary>
        /// Applies the new backup folder settings.
        /// </summary>
        /// <param name="excludeDirectories">The exclude directories.</param>
        /// <param name="includeDirectories">The include directories.</param>
        /// <param name="compareListExcludedDirectories">The compare list excluded directories.</param>
        /// <param name="compareListIncludedDirectories">The compare list included directories.</param>
        /// <param name="listExternalhdid">The list externalhdid.</param>
        /// <param name="compareListExternalhdid">The compare list externalhdid.</param>
        /// <param name="folders">The folders.</param>
        /// <param name="settings"></param>
        public void ApplyNewBackupFolderSettings(List<string> excludeDirectories,
            List<string> includeDirectories,
            List<string> compareListExcludedDirectories,
            List<string> compareListIncludedDirectories,
            List<string> listExternalhdid,
            List<string> compareListExternalhdid,
            out List<string> folders,
            UserSettings settings,
            bool gotDataFromServer = false)
        {
            // For a local change, folders stashed by an earlier server-driven call are added to
            // includeDirectories and compareListExcludedDirectories, modifying the caller's lists,
            // and the stash is emptied.
            if (!gotDataFromServer)
            {
                includeDirectories.AddRange(_foldersRemovedByServerSettings);
                compareListExcludedDirectories.AddRange(_foldersRemovedByServerSettings);
                _foldersRemovedByServerSettings.Clear();
            }
            folders = new List<string>();
            folders.AddRange(Helper.NotInList(includeDirectories, compareListIncludedDirectories));
            folders.AddRange(Helper.NotInList(compareListExcludedDirectories, excludeDirectories));

            //Add USB to detection if Usb Drive is not backing up
            if (!this.IsBackupExternalhd)
            {
                List<string> usbForEscalation = compareListExternalhdid
                    .Where(l => !listExternalhdid.Contains(l))
                    .ToList();
                folders.AddRange(usbForEscalation.Select(folder => folder.Substring(0, folder.IndexOf(','))));
            }

            List<string> subFolders;
            subFolders = new List<string>();
            // Newly added excludeDirectories entries, and compare-included entries no longer in
            // includeDirectories, are collected and passed to DetectedFiles.AddFolders.
            subFolders.AddRange(
                excludeDirectories.Where(l => !compareListExcludedDirectories.Contains(l))
                    .ToList());
            subFolders.AddRange(
                compareListIncludedDirectories.Where(l => !includeDirectories.Contains(l))
                    .ToList());

            if (!this.IsBackupExternalhd)
            {
                List<string> usbForEscalation = listExternalhdid
                 .Where(l => !compareListExternalhdid.Contains(l))
                 .ToList();
                subFolders.AddRange(usbForEscalation.Select(folder => folder.Substring(0, folder.IndexOf(','))));
            }

            // Placeholder entries such as "<desktop>\x" are removed from both lists, because they
            // are not real paths.
            folders = folders.Where(x => !x.Contains('<') && !x.Contains('>')).ToList();

            subFolders = subFolders.Where(x => !x.Contains('<') && !x.Contains('>')).ToList();

            if (subFolders.Count > 0)
            {
                DetectedFiles detectedFiles = new DetectedFiles(_userConfiguration);
                detectedFiles.AddFolders(subFolders);
            }

            if (!gotDataFromServer)
            {
                // For a local change the fields take the caller's list objects themselves, so
                // later changes to those lists also change the fields. The method returns before
                // any stashing.
                this.BackupFolders = excludeDirectories;
                this.NotBackupFolders = includeDirectories;
                return;
            }

            // For a server-driven call, the resulting folders are kept so the next local call can
            // fold them back in.
            if (folders.Count > 0)
            {
                _foldersRemovedByServerSettings.AddRange(folders);
            }
        }

        /// <summary>
        /// Applies the new backup size settings.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        public long ApplyNewBackupSizeSettings(long size)
        {
            long result = -1;
            // An unchanged size returns -1 without touching the file or DetectedFiles.
            if (size == this.MaxSize)
            {
                return -1;
            }

            XmlHelper.UpdateOrCreateElement(
                XmlHelper.GetDocumentElementByName(this.XmlDoc, "items"), "size", size.ToString());
            XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
            DetectedFiles detectedFiles = new DetectedFiles(_userConfiguration);
            // DetectedFiles receives the old and the new limit before MaxSize is updated.
            detectedFiles.AddFilesBySize(this.MaxSize, size);
            // Returns the new size only when it lowers the limit or the old limit was negative;
            // otherwise -1. For example old 100 and new 50 gives 50; old 100 and new 200 gives -1;
            // old -1 and new 200 gives 200.
            if (this.MaxSize > size || this.MaxSize < 0)
            {
                result = size;
            }

            this.MaxSize = size;
            return result;
        }

        /// <summary>
        /// Applies the new backup external drives settings.
        /// </summary>
        /// <param name="newExternalHDList">The new external hd list.</param>
        /// <param name="backupExternalDrive">The IsBackupExternalhd checkbox.</param>
        /// <param name="listToDelete">The list to delete.</param>
        public void ApplyNewBackupExternalDrivesSettings(List<string> newExternalHDList, bool backupExternalDrive, out List<string> listToDelete)
        {
            listToDelete = new List<string>();
            if (backupExternalDrive)
            {
                List<String> newhdLettersList = new List<string>();
                List<String> oldhdLettersList = new List<string>();
                List<String> newlyAddedhdLettersList = new List<string>();

                // Old ids come from GetExternalHDIds, which is empty while IsBackupExternalhd is
                // false, so every selected drive then counts as newly added.
                List<String> oldIDsList = this.GetExternalHDIds();
                foreach (String newhdLetter in newExternalHDList)
                {
                    //add serial number
                    newhdLettersList.Add(newhdLetter.Split(',')[0] + @":\");
                }

                foreach (String oldID in oldIDsList)
                {

                    //old serial number
                    oldhdLettersList.Add(oldID.Split(',')[0] + @":\");
                }

                newlyAddedhdLettersList = newhdLettersList.Except(oldhdLettersList).ToList();

                if (newlyAddedhdLettersList.Count > 0)
                {
                    DetectedFiles detectedFiles = new DetectedFiles(_userConfiguration);
                    detectedFiles.AddFolders(newlyAddedhdLettersList);
                }

                // Drives that were selected before but not now are reported for deletion only if
                // they are currently attached, matched as SerialNumber + ":\".
                listToDelete = oldhdLettersList.Except(newhdLettersList).ToList();
                if (listToDelete.Count > 0)
                {
                    List<string> curhdLettersList = DiskManager.GetCurrentExternalHD().Select(x => x.SerialNumber + @":\")
                                  .ToList();
                    listToDelete = listToDelete.Intersect(curhdLettersList).ToList();
                }

            }
            else
            {
                // With external backup switched off, every stored id is reported for deletion
                // whether or not the drive is attached. This method does not write the XML.
                List<string> listExternalHd = GetExternalHDIdsRegardlessOfBackup();
                if (listExternalHd != null && listExternalHd.Count > 0)
                {
                    foreach (String item in listExternalHd)
                    {
                        listToDelete.Add(item.Split(',')[0] + @":\");
                    }
                }
            }
        }
        #endregion

        #region Json

        /// <summary>
        /// Determines whether the local settings exists.
        /// </summary>
        /// <returns></returns>
        public bool Exists()
        {
            return File.Exists(this._userConfiguration.FileHandler.BackupCommonExtensionFileName);
        }

        /// <summary>
        /// Toes the JSON string.
        /// </summary>
        /// <returns></returns>
        public string ToJSONString()
        {
            StringBuilder builder = new StringBuilder();
            // CreateJson writes only property pairs, so it is wrapped in an outer object here. The
            // result has "items" plus the folder and file-list arrays at the top level.
            using (TextWriter txtWriter = new StringWriter(builder))
            {
                using (JsonWriter writer = new JsonTextWriter(txtWriter))
                {
                    writer.WriteStartObject();
                    CreateJson(writer);
                    writer.WriteEndObject();
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Creates the json.
        /// </summary>
        /// <param name="writer">The writer.</param>
        [SuppressMessage("Microsoft.Usage", "CA2216:DisposableTypesShouldDeclareFinalizer",
            Justification = "We don't hold resource, so no need to implement a finalizer.")]
        internal void CreateJson(JsonWriter writer)
        {
            // Reloads from the file first (a no-op when unchanged) so the exported fields match
            // what is on disk.
            LoadCommonExtensionsSettings();

            // Pretty-print with indentations and new-lines.
            writer.Formatting = Newtonsoft.Json.Formatting.Indented;

            // The "items" object holds the extensions, external drive settings, size and flags.
            // The credentials and the network drive list are not exported. The folder and file
            // lists follow beside "items", in the shape GetJsonParametersFromServer reads.
            writer.WritePropertyName("items");
            writer.WriteStartObject();

            #region Extensions section
            writer.WritePropertyName("extensions");
            writer.WriteStartObject();
            // Only categories that have an element in the XML appear, each as an array of
            // extensions.
            foreach (KeyValuePair<string, List<string>> kvp in this.GetExtensionsWithCategory())
            {
                writer.WritePropertyName(kvp.Key);
                writer.WriteStartArray();
                foreach (string ext in kvp.Value)
                {
                    writer.WriteValue(ext);
                }

                writer.WriteEnd();
            }
            writer.WriteEndObject();

            writer.WritePropertyName("externalhd");
            writer.WriteValue(this.IsBackupExternalhd);

            writer.WritePropertyName("externalhdid");

            writer.WriteStartArray();
            // The id array is empty while external drive backup is off.
            foreach (string externalhd in this.GetExternalHDIds())
            {
                writer.WriteValue(externalhd);
            }

            writer.WriteEnd();

            writer.WritePropertyName("size");
            writer.WriteValue(this.MaxSize);

            writer.WritePropertyName("emptyfiles");
            writer.WriteValue(this.IsNeedToBackupEmptyFiles);

            writer.WritePropertyName("hiddenfiles");
            writer.WriteValue(this.IsNeedToBackupHiddenFiles);

            writer.WritePropertyName("emptyextension");
            writer.WriteValue(this.IsNeedToBackupEmptyExtension);

            writer.WritePropertyName("networkdrives");
            writer.WriteValue(this.IsNeedToBackupNetworkDrives);

            writer.WriteEndObject();
            #endregion

            #region Exportfolders

            // "excludefolders" carries BackupFolders and "includefolders" carries
            // NotBackupFolders, matching the XML element names.
            writer.WritePropertyName("excludefolders");
            writer.WriteStartArray();
            foreach (string value in this.BackupFolders)
            {
                writer.WriteValue(value);
            }

            writer.WriteEnd();
            #endregion

            #region Importfolders

            writer.WritePropertyName("includefolders");
            writer.WriteStartArray();
            foreach (string value in this.NotBackupFolders)
            {
                writer.WriteValue(value);
            }

            writer.WriteEnd();
            #endregion

            writer.WritePropertyName("includefilenames");
            writer.WriteStartArray();
            foreach (string value in this.NotBackupFileNames)
            {
                writer.WriteValue(value);
            }
            writer.WriteEnd();

            writer.WritePropertyName("includefilepaths");
            writer.WriteStartArray();
            foreach (string value in this.NotBackupFilePaths)
            {
                writer.WriteValue(value);
            }
            writer.WriteEnd();
        }

        /// <summary>
        /// Gets the JSON parameters from server.
        /// </summary>
        /// <param name="exclusion">The exclusion.</param>
        public void GetJsonParametersFromServer(JObject exclusion)
        {
            // The settings are refreshed before the lock is taken, and the lock then covers the
            // whole import.
            LoadCommonExtensionsSettings();
            lock (loadLock)
            {
                // Built without a user configuration, unlike the other DetectedFiles instances
                // here; it is used for the file path additions and removals below.
                DetectedFiles detectedFiles = new DetectedFiles(null);

                JObject items = (JObject)exclusion["items"];

                XmlElement settings = XmlHelper.GetDocumentElementByName(this.XmlDoc, "items");

                List<string> folders, toBackupFolders;
                if (items != null)
                {
                    // Each category is overwritten: a category missing from the JSON is emptied,
                    // otherwise its values are joined with ';', for example ["jpg","png"] gives
                    // "jpg;png". SelectedExtensions is not updated here; the next load picks the
                    // change up from the saved file.
                    JObject extensions = (JObject)items["extensions"];
                    XmlElement categories = settings["extensions"];
                    if (extensions != null)
                    {
                        foreach (string category in ExtensionsCategories)
                        {
                            JArray exts = (JArray)extensions[category];
                            if (exts == null)
                            {
                                XmlHelper.UpdateOrCreateElement(categories, category, string.Empty);
                            }
                            else
                            {
                                string[] list = exts.Cast<JValue>().Select((jToken => (string)jToken.Value))
                                         .ToArray();
                                XmlHelper.UpdateOrCreateElement(categories, category, string.Join(";", list));
                            }
                        }
                    }

                    // The field is passed by reference, so the parsed value lands in it directly
                    // and is then written to the XML. The license check below overrides the server
                    // value.
                    JsonHelper.parseJObjectItem(items, "externalhd", ref IsBackupExternalhd);

                    if (_userConfiguration.PersonalSettings.LicenseSpace <= 0)
                    {
                        IsBackupExternalhd = false;
                    }


                    XmlHelper.UpdateOrCreateElement(settings, "externalhd", this.IsBackupExternalhd.ToString());

                    // An "externalhdid" array is required; its values are joined with ';' and
                    // stored.
                    string[] ids = ((JArray)items["externalhdid"]).Cast<JValue>().Select((jToken => (string)jToken.Value))
                                             .ToArray();
                    XmlHelper.UpdateOrCreateElement(settings, "externalhdid", string.Join(";", ids));

                    JsonHelper.parseJObjectItem(items, "emptyfiles", ref IsNeedToBackupEmptyFiles);
                    XmlHelper.UpdateOrCreateElement(settings, "emptyfiles", this.IsNeedToBackupEmptyFiles.ToString());

                    JsonHelper.parseJObjectItem(items, "hiddenfiles", ref IsNeedToBackupHiddenFiles);
                    XmlHelper.UpdateOrCreateElement(settings, "hiddenfiles", this.IsNeedToBackupHiddenFiles.ToString());

                    JsonHelper.parseJObjectItem(items, "emptyextension", ref IsNeedToBackupEmptyExtension);
                    XmlHelper.UpdateOrCreateElement(settings, "emptyextension", this.IsNeedToBackupEmptyExtension.ToString());

                    JsonHelper.parseJObjectItem(items, "networkdrives", ref IsNeedToBackupNetworkDrives);
                    XmlHelper.UpdateOrCreateElement(settings, "networkdrives", this.IsNeedToBackupNetworkDrives.ToString());


                    // When the payload has no "size", size keeps the current limit, so nothing
                    // changes.
                    long size = this.MaxSize;
                    // Goes through ApplyNewBackupSizeSettings, so the file is written and
                    // DetectedFiles notified only when the size really changes.
                    JsonHelper.parseJObjectItem(items, "size", ref size);
                    this.ApplyNewBackupSizeSettings(size);


                }

                // Snapshots of the current folder lists, taken before the server values replace
                // them, serve as the compare lists further down.
                folders = new List<string>(BackupFolders);
                toBackupFolders = new List<string>(NotBackupFolders);
                JArray exc = (JArray)exclusion["excludefolders"];

                // An absent array keeps the current list; present values are converted to
                // backslashes.
                if (exc != null)
                {
                    BackupFolders = exc.Cast<JValue>()
                                .Select(jValue => ((string)jValue.Value).Replace('/', '\\')).ToList();
                }


                exc = (JArray)exclusion["includefolders"];
                if (exc != null)
                {
                    NotBackupFolders = exc.Cast<JValue>()
                                   .Select(jValue => ((string)jValue.Value).Replace('/', '\\')).ToList();
                }
                // Placeholders are expanded before ClearFolders, which then keeps the placeholder
                // entries aside and cleans only the concrete paths.
                UpdateAdminFolders();
                ClearFolders(ref NotBackupFolders, ref BackupFolders);
                this.NotBackupFolders = this.NotBackupFolders.Distinct().ToList();
                this.UpdateXMLList("excludefolders", "excludefolder", this.BackupFolders);
                this.UpdateXMLList("includefolders", "includefolder", this.NotBackupFolders);


                // The snapshots act as the compare lists, and the out argument replaces the local
                // folders variable with the result. Passing false applies the lists to the fields
                // directly.
                this.ApplyNewBackupFolderSettings(this.BackupFolders, this.NotBackupFolders, folders, toBackupFolders, new List<string>(), new List<string>(), out folders, Configuration.CurrentUserConfiguration.PersonalSettings, false);

                exc = (JArray)exclusion["includefilenames"];
                if (exc != null)
                {
                    // Server file names are only appended to the XML, never removed, and
                    // NotBackupFileNames is not changed. They reach the file through the final
                    // Save.
                    XmlElement includes = XmlHelper.GetDocumentElementByName(XmlDoc, "includeFileNames");
                    for (int i = 0; i < exc.Count; i++)
                    {
                        string exclu = ((string)((JValue)exc[i]).Value).Replace('/', '\\');
                        if (!this.NotBackupFileNames.Contains(exclu))
                        {
                            XmlNode xn = XmlDoc.CreateElement("includeFileName");
                            xn.InnerText = exclu;
                            includes.AppendChild(xn);
                        }
                    }
                }

                exc = (JArray)exclusion["includefilepaths"];
                if (exc != null)
                {
                    List<string> newIncludedFilePaths = new List<string>(exc.Count);
                    newIncludedFilePaths.AddRange(exc.Cast<JValue>()
                                .Select(jValue => ((string)jValue.Value).Replace('/', '\\')));
                    // Paths of files that do not exist on this machine are dropped before
                    // comparing.
                    ClearFiles(newIncludedFilePaths);

                    bool newItemsFound = false;
                    // Added paths are reported to DetectedFiles with AddFile and removed paths
                    // with DeleteFile. The field and the XML are replaced only when at least one
                    // path was added or removed.
                    foreach (var addedFile in Helper.NotInList(newIncludedFilePaths, this.NotBackupFilePaths))
                    {
                        detectedFiles.AddFile(addedFile, true);
                        // there is a new file, so we need to remember in that case that we have items added.
                        newItemsFound = true;
                    }

                    foreach (var removedFile in Helper.NotInList(this.NotBackupFilePaths, newIncludedFilePaths))
                    {
                        //there are changes made right now, so we need to write it back into xml files.
                        detectedFiles.DeleteFile(removedFile, true);
                        newItemsFound = true;
                    }

                    if (newItemsFound)
                    {
                        this.NotBackupFilePaths = newIncludedFilePaths;
                        this.UpdateXMLList("includeFilePaths", "includeFilePath", this.NotBackupFilePaths);
                    }
                }
                // A single save writes every change made to the cached document above, including
                // the appended file names.
                this.XmlDoc.Save(_userConfiguration.FileHandler.BackupCommonExtensionFileName);
            }
        }
        /// <summary>
        /// Clears the files.
        /// </summary>
        /// <param name="files">The files.</param>
        private void ClearFiles(List<string> files)
        {
            // Removes missing files in place; the index only advances when an entry is kept. For
            // example [a (exists), b (missing), c (exists)] becomes [a, c].
            for (int i = 0; i < files.Count;)
            {
                if (File.Exists(files[i]))
                {
                    ++i;
                }
                else
                {
                    files.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Clears the folders.
        /// </summary>
        /// <param name="notBackupFolders">The not backup folders.</param>
        /// <param name="toBackupFolders">The to backup folders.</param>
        private void ClearFolders(ref List<string> notBackupFolders, ref List<string> toBackupFolders)
        {
            // Placeholder entries are set aside and appended again at the end without any
            // expansion or checks.
            List<string> adminAdded = notBackupFolders.Where(s => s.StartsWith("<")).ToList();

            notBackupFolders = notBackupFolders.Where(s => !s.StartsWith("<")).ToList();

            // Environment variables are expanded, for example "%SystemRoot%\Temp" becomes the real
            // Windows path plus "\Temp".
            notBackupFolders = notBackupFolders.Select(s => Environment.ExpandEnvironmentVariables(s)).Distinct().ToList();
            List<string> adminToAdded = toBackupFolders.Where(s => s.StartsWith("<")).ToList();
            toBackupFolders = toBackupFolders.Where(s => !s.StartsWith("<")).ToList();
            toBackupFolders = toBackupFolders.Select(s => Environment.ExpandEnvironmentVariables(s)).Distinct().ToList();
            //to be sure that we have correct order - also this will be done at the user PC, so we need to focus on speed as well
            notBackupFolders.Sort((str1, str2) => string.Compare(str1, str2, StringComparison.InvariantCultureIgnoreCase));
            notBackupFolders = notBackupFolders.Select(s => s.EndsWith("\\") ? s : s + "\\").Distinct().ToList();
            toBackupFolders.Sort((str1, str2) => string.Compare(str1, str2, StringComparison.InvariantCultureIgnoreCase));
            toBackupFolders = toBackupFolders.Select(s => s.EndsWith("\\") ? s : s + "\\").Distinct().ToList();

            // Folders that do not exist are removed; i-- keeps the index on the entry that moved
            // into the freed slot.
            for (int i = 0; i < notBackupFolders.Count; ++i)
            {
                if (!Directory.Exists(notBackupFolders[i]))
                {
                    notBackupFolders.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < toBackupFolders.Count; ++i)
            {
                if (!Directory.Exists(toBackupFolders[i]))
                {
                    toBackupFolders.RemoveAt(i);
                    i--;
                }
            }

            List<string> folders = toBackupFolders;
            // A folder in both lists is removed from the not-backup list, compared
            // case-insensitively, so backing up takes precedence.
            notBackupFolders = notBackupFolders.Where(s => (!folders.Any(t => s.Equals(t, StringComparison.InvariantCultureIgnoreCase)))).ToList();
            List<string> temp;
            int index = 0;
            for (; index < toBackupFolders.Count; index++)
            {
                string target = toBackupFolders[index];

                // For each backup folder, backup folders nested under it are redundant and removed
                // unless they lie inside a not-backup folder that is also under it. For example
                // backup [C:\A\, C:\A\B\] drops C:\A\B\. Backup [C:\A\, C:\A\X\Y\] with not-backup
                // [C:\A\X\] keeps C:\A\X\Y\.
                temp = notBackupFolders.Where(s => s.StartsWith(target)).ToList();
                List<string> includesT = toBackupFolders.Where(s => s.StartsWith(target) && (!s.Equals(target))).ToList();
                for (int j = 0; j < includesT.Count; j++)
                {
                    if (!temp.Any(c => includesT[j].StartsWith(c)))
                    {
                        toBackupFolders.Remove(includesT[j]);
                    }
                }
            }

            // Mirrors the loop above with the lists swapped: nested not-backup entries under
            // target are dropped unless a backup folder under target contains them.
            for (; index < notBackupFolders.Count; index++)
            {
                string target = notBackupFolders[index];

                List<string> excludesT = notBackupFolders.Where(s => s.StartsWith(target) && (!s.Equals(target))).ToList();

                temp = toBackupFolders.Where(s => s.StartsWith(target)).ToList();
                for (int j = 0; j < excludesT.Count; j++)
                {
                    if (!temp.Any(c => excludesT[j].StartsWith(c)))
                    {
                        notBackupFolders.Remove(excludesT[j]);
                    }
                }
            }


            notBackupFolders.AddRange(adminAdded);
            toBackupFolders.AddRange(adminToAdded);
        }


        /// <summary>
        /// Checks the admin folders.
        /// </summary>
        /// <param name="tempList">The temp list.</param>
        /// <param name="mainList">The main list.</param>
        private void CheckAdminFolders(List<string> tempList, List<string> mainList)
        {
            foreach (string adminFolder in ExtensionsHelper.AdminFolders)
            {
                // Appends every entry of mainList that starts with a placeholder, compared
                // case-insensitively; tempList may then hold entries it already had.
                tempList.AddRange(mainList.Where(f => f.StartsWith(adminFolder, StringComparison.InvariantCultureIgnoreCase)));
            }
        }

        /// <summary>
        /// Updates the admin folder lists;
        /// </summary>
        private void UpdateAdminFolders()
        {
            // For each placeholder, matching entries in each list are expanded and the real paths
            // are added to the same list. A path is skipped when it is already in either list,
            // compared case-insensitively, so it never ends up in both. The placeholder entries
            // themselves remain.
            foreach (string adminFolder in ExtensionsHelper.AdminFolders)
            {
                //if items contains admin folder, then replace with new folders;
                foreach (string f in
                    this.BackupFolders.Where(f => f.StartsWith(adminFolder, StringComparison.InvariantCultureIgnoreCase))
                                      .ToList())
                {
                    List<string> temp = GetAdminFolder(f, adminFolder);
                    if (temp.Count > 0)
                    {
                        foreach (string folder in temp)
                        {
                            if (!this.NotBackupFolders.Any(
                                (s => s.Equals(folder, StringComparison.InvariantCultureIgnoreCase)))
                                && !this.BackupFolders.Any(s => s.Equals(folder, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                this.BackupFolders.Add(folder);
                            }
                        }
                    }
                }

                foreach (string f in
                    this.NotBackupFolders.Where(f => f.StartsWith(adminFolder, StringComparison.InvariantCultureIgnoreCase))
                                      .ToList())
                {
                    List<string> tempF = GetAdminFolder(f, adminFolder);
                    if (tempF.Count > 0)
                    {
                        foreach (string folder in tempF)
                        {
                            if (!this.NotBackupFolders.Any(
                                (s => s.Equals(folder, StringComparison.InvariantCultureIgnoreCase)))
                                && !this.BackupFolders.Any(s => s.Equals(folder, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                this.NotBackupFolders.Add(folder);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the admin folder.
        /// </summary>
        /// <param name="adminF">The admin F.</param>
        /// <param name="adminFolderTemplate">The admin folder template.</param>
        /// <returns></returns>
        private static List<string> GetAdminFolder(string adminF, string adminFolderTemplate)
        {
            switch (adminFolderTemplate)
            {
                case "<desktop>":
                    return new List<string>()
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop) +
                    adminF.Substring(adminFolderTemplate.Length)
                };

                case "<userprofile>":
                    // With multi-user support only the current profile is used. Otherwise every
                    // sibling folder under the profiles parent is used, skipping reparse points
                    // and names ending in "default" or "default_migrate", and only resulting paths
                    // that exist are kept.
                    if (Configuration.Values.IsMultiUsersSupport)
                    {
                        return new List<string>()
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) +
                    adminF.Substring(adminFolderTemplate.Length)
                };
                    }

                    return (Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).GetDirectories().Where(
                        x => ((x.Attributes & FileAttributes.ReparsePoint) == 0) && !x.FullName.EndsWith("default", StringComparison.OrdinalIgnoreCase) && !x.FullName.EndsWith("default_migrate", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.FullName + adminF.Substring(adminFolderTemplate.Length)).Where(Directory.Exists).ToList());

                case "<documents>":
                    return new List<string>()
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                    adminF.Substring(adminFolderTemplate.Length)
                };

                case "<appdata>":
                    // Uses the parent of the roaming application data folder, so the suffix is
                    // applied to the AppData folder itself.
                    DirectoryInfo diAppData =
                        new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).Parent;

                    return new List<string>()
                {
                    diAppData.FullName +
                    adminF.Substring(adminFolderTemplate.Length)
                };

                case "<public>":
                    // Resolves to the parent of the common Documents folder, as
                    // GetNotBackupByDefaultDirectories does.
                    DirectoryInfo diPublic =
                       new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));

                    return new List<string>()
                {
                    diPublic.Parent.FullName +
                    adminF.Substring(adminFolderTemplate.Length)
                };
                case "<all_internal_drives>":
                    // Ignores any suffix and returns the DiskName of each fixed drive that
                    // DiskManager reports.
                    return DiskManager.GetDrives().Where(d => d.DiskType == DriveType.Fixed)
                        .Select(d => d.DiskName).ToList();
            }
            // An unknown placeholder gives an empty list.
            return new List<string>();
        }

        /// <summary>
        /// Gets the admin folder.
        /// </summary>
        /// <param name="adminF">The admin F.</param>
        /// <returns></returns>
        public static List<string> GetAdminFolder(string adminF)
        {
            // The first placeholder that prefixes the text, compared case-insensitively, decides
            // the expansion. Text without a placeholder comes back unchanged as a one-item list.
            foreach (string adminFolder in ExtensionsHelper.AdminFolders)
            {
                if (adminF.StartsWith(adminFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    return GetAdminFolder(adminF, adminFolder);
                }
            }
            return new List<string>()
            {
              adminF
            };
        }

        #endregion
    }
}
