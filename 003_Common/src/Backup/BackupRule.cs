/*
 * Holds one user's backup rule settings as public fields: folder and file exclusion lists, a
 * category-to-extension map, selected extensions, a size limit, flags and network drive data. The
 * constructor fills DefaultExtensions from the default-extension XML file. Load builds a rule, and
 * when the rule file exists it hands the parsed JSON to LoadFromJson.
 */
using Alphaleonis.Win32.Filesystem;
using Common.Logger;
using Common.Systems;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Backup
{
    public class BackupRule
    {
        private static readonly List<string> HardCodedFiles = new List<string>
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

        private static readonly string[] HardCodedSystemDriveFolders =
        {
          @"Boot",
          @"MSOCache",
          @"PerfLogs",
          @"Recovery",
          @"Users\Default",
          "$WINDOWS.~BT",
          "Windows.old",
          "Config.Msi",
          "ProgramFiles(x86)",
          "Program Files (x86)",
          "ESD",
          "$WINDOWS.~WS"
      };

        //Массив категорий которые можно использовать
        public static string[] ExtensionsCategories = { "picture", "video", "email", "documents", "music", "diskimages", "compressedfiles", "backup", "temporary", "binary", "additional" };


        public bool IsNeedToBackupNetworkDrives;

        private readonly UserConfiguration _userConfiguration;

        public bool IsNeedToBackupEmptyFiles = true;
        public bool IsNeedToBackupHiddenFiles = true;
        public bool IsNeedToBackupEmptyExtension = true;


        public string NetworkUserName = "";
        public string NetworkPassword = "";

        public BackupRuleFolder BackupFolders = new BackupRuleFolder();

        public BackupRuleFolder NotBackupFolders = new BackupRuleFolder();

        // Files with paths that should not be included in the backup
        public List<string> NotBackupFilePaths = new List<string>();

        // Files just with names that should not be in the backup
        public List<string> NotBackupFileNames = new List<string>();

        // Categories with included extensions for backup
        public Dictionary<string, List<string>> DefaultExtensions = new Dictionary<string, List<string>>();

        // All included extensions for backup
        public List<string> SelectedExtensions = new List<string>();

        public long MaxSize = -1;

        // Consider external hard drives for backup
        public bool IsBackupExternalhd = true;

        // List of network drives
        public List<Util.NetworkDrive> NetworkDrivesList = new List<Util.NetworkDrive>();

        public static readonly List<string> AdminFolders = new List<string>
        {
            "<desktop>",
            "<documents>",
            "<userprofile>",
            "<appdata>",
            "<public>",
            "<all_internal_drives>"
        };


        public BackupRule(UserConfiguration userConfiguration)
        {
            _userConfiguration = userConfiguration;

            GetDefaultExtensions();

        }

        private static BackupRule Load(UserConfiguration userConfiguration)
        {
            BackupRule config = new BackupRule(userConfiguration);
            if (File.Exists(userConfiguration.FileHandler.BackupRuleFileName))
            {
                try
                {
                    // A read or parse failure is caught and logged below, and config comes back
                    // with its constructor defaults; a missing file returns those defaults too.
                    Newtonsoft.Json.Linq.JObject jBackupRule = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(userConfiguration.FileHandler.BackupRuleFileName));

                    config.LoadFromJson(jBackupRule);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry($"Exception in BackupRule.Load: {ex.ToString()}", LogDetailLevel.Trivial);
                }
            }
            return config;
        }


        private void LoadFromJson(Newtonsoft.Json.Linq.JObject obj)
        {

        }

        // Update lists of categories and extensions 
        private void GetDefaultExtensions()
        {
            // Entries collect in a local map that is assigned at the end. After an exception the
            // categories parsed so far are still assigned, while a missing extensions node returns
            // early and keeps the previous DefaultExtensions.
            Dictionary<string, List<string>> defExtensions = new Dictionary<string, List<string>>();
            try
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                // The file is the one named by Configuration.CurrentUserConfiguration, not the
                // configuration passed to the constructor.
                xmlDocument.Load(Configuration.CurrentUserConfiguration.FileHandler.DefaultExtensionFileName);
                System.Xml.XmlNode node = Util.XmlHelper.GetDocumentElementByName(xmlDocument, "items");

                node = node["extensions"];



                if (node == null)
                    return;

                // Only categories listed in ExtensionsCategories are read, so other child elements
                // are ignored and a missing category gets no key.
                foreach (string extKey in ExtensionsCategories)
                {
                    if (node[extKey] != null)
                    {
                        // Splits on ";" and drops blank pieces and exact duplicates:
                        // "jpg;png;;jpg" gives "jpg" and "png", while "JPG" and "jpg" would both
                        // stay.
                        defExtensions.Add(extKey, node[extKey].InnerText.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in GetDefaultExtensions(): " + ex, LogDetailLevel.Important);
            }
            DefaultExtensions = defExtensions;
        }
    }

    /// <summary>
    /// A List&lt;string&gt; subtype with no added members, used as the type of both folder lists.
    /// </summary>
    public class BackupRuleFolder : List<string>
    {
    }

    public class BackupRuleItem
    {
        public bool IsLocked { get; set; }

        public bool IsIncluded { get; set; }

        public string Text { get; set; }
    }
}
