/*
 * Turns JSON text from the backup server into trees of BackupFolder and BackupFile objects, and
 * maps registration result strings to StatusRegisterUser values.
 * ParseBackupedFolderFromServerResponse handles one folder level per response and returns the next
 * page number or -1 when no more pages follow; ParseFolderArray fills the folder from each
 * element. ParseFilesFromServerResponse takes a flat file list, keeps only files under the given
 * folder, and rebuilds the missing subfolders through AddFileToFolder. It then marks the whole
 * subtree as fetched with SetItemsFetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Backup;
using Common.Logger;
using Common.Util;
using Newtonsoft.Json.Linq;

namespace Communication.CommunicationResponse {
    internal static class CommunicationResponseOperations {
        /// <summary>
        /// When content is null a new empty folder is created and filled, but the caller gets only
        /// the page number back, so that folder's children are lost.
        /// </summary>
        public static int ParseBackupedFolderFromServerResponse(string response, BackupFolder content = null) {
            if (content == null) {
                content = new BackupFolder();
            }

            // A paged response is an object with "page", "pagesCount" and "data"; a bare array
            // makes JObject.Parse throw and is handled in the catch.
            try {
                JObject data = JObject.Parse(response);

                // A missing key becomes -1; for example, page 2 of pagesCount 5 returns 3, while
                // page 5 of 5, or both keys missing (-1 < -1 is false), falls through and marks
                // the folder fetched.
                int page = data["page"] == null ? -1 : Convert.ToInt32(data["page"]);
                int maxpage = data["pagesCount"] == null ? -1 : Convert.ToInt32(data["pagesCount"]);

                ParseFolderArray((JArray)data["data"], content);

                if (page < maxpage) {
                    return page + 1;
                }
                content.ItemsFetched = true;
                return -1;
            }
            catch (Exception) {
                try {
                    ParseFolderArray(JArray.Parse(response), content);
                    content.ItemsFetched = true;
                    return -1;
                }
                catch (Exception ex) {
                    // Every failure ends with -1, the same value as a finished listing, so callers
                    // cannot tell an error from the last page.
                    LogWriter.LogEntry(string.Format("Exception in CommunicationResponseOperations.ParseBackupedFolderFromServerResponse: {0}", ex.ToString()), LogDetailLevel.Low);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Each element is checked for all four keys on its own, so one element holding both
        /// "folder" and "file" adds two entries.
        /// </summary>
        private static void ParseFolderArray(JArray array, BackupFolder content) {
            foreach (var elem in array) {
                bool toDelete = false;
                // toDelete stays false unless the element carries a "toDelete" value, and it is
                // copied onto every entry built from this element.
                JsonHelper.parseJObjectItem((JObject)elem, "toDelete", ref toDelete);
				
                // Device entries are top-level nodes: Path is empty and no ParentFolder is set,
                // and the device's name also serves as the node's Name.
                var deviceData = elem["device"];
                if (deviceData != null) {
                    content.Children.Add(new BackupFolder {
                        DeviceId = deviceData["id"].ToString(),
                        DeviceName = deviceData["name"].ToString(),
                        Name = deviceData["name"].ToString(),
                        Type = BackupItemType.Device,
                        DeviceType = (DeviceType)Convert.ToInt32(deviceData["deviceType"]),
                        Path = string.Empty,
                        ToDelete = toDelete
                    });
                }

                // A drive gets a trailing separator, so "C:" becomes the path "C:\", which later
                // Path.Combine calls can build on.
                var driveData = elem["drive"];
                if (driveData != null) {
                    content.Children.Add(new BackupFolder {
                        Name = driveData.ToString(),
                        Type = BackupItemType.VirtualFolder,
                        Path = driveData + "\\",
                        DeviceId = content.DeviceId,
                        DeviceName = content.DeviceName,
                        ParentFolder = content,
                        ToDelete = toDelete
                    });
                }

                var folderData = elem["folder"];
                if (folderData != null) {
                    content.Children.Add(new BackupFolder {
                        Name = folderData.ToString(),
                        Type = BackupItemType.Folder,
                        Path = Path.Combine(content.Path, folderData.ToString()),
						DeviceId = content.DeviceId,
                        DeviceName = content.DeviceName,
						ParentFolder = content,
                        ToDelete = toDelete
                    });
                }

                // The file name is used unquoted in Path but kept as given in Name.
                var fileData = elem["file"];
                if (fileData != null) {
                    var file = new BackupFile {
                        Name = fileData.ToString(),
                        Size = (long)elem["size"],
                        Path = Path.Combine(content.Path, fileData.ToString().Replace("\"", "")),
                        DeviceId = content.DeviceId,
                        DeviceName = content.DeviceName,
						ParentFolder = content,
                        ToDelete = toDelete
                    };
                    content.Files.Add(file);

                    // Each file element must carry a "version" array; without it the foreach
                    // throws and the outer method's catch takes over.
                    foreach (var version in elem["version"]) {
                        file.Versions.Add(new BackupFileVersion {
                            Number = (int)version["number"],
                            Size = (long)version["size"],
                            Date = Functions.ParseModifiedDateTime((string)version["modified"])
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Only the four known strings are matched, and case matters; any other value, including
        /// null, becomes Error, and only "licensenotexists" writes a log entry.
        /// </summary>
        public static StatusRegisterUser ConvertRegisterUserServerResult(string result) {
            switch (result) {
                case "wrongpas":
                    return StatusRegisterUser.WrongPas;
                case "passwordempty":
                    return StatusRegisterUser.PasswordEmpty;
                case "licensefull":
                    return StatusRegisterUser.LicenseFull;
                case "licensenotexists":
                    LogWriter.LogEntry("License not exists", LogDetailLevel.Medium);
                    return StatusRegisterUser.Error;
                default:
                    return StatusRegisterUser.Error;
            }
        }

        internal static BackupFolder ParseFilesFromServerResponse(string response, BackupFolder folder) {
            try {
                // The trailing separator keeps "C:\dir" from matching files in a sibling such as
                // "C:\dir2". It gets the backslashes the file paths are given below.
                string path = (folder.Path.EndsWith("\\") ? folder.Path : folder.Path + "\\").Replace('/', '\\');
                // The response must be a bare JSON array; elements without a "file" key are
                // skipped.
                foreach (var elem in JArray.Parse(response)) {
                    var fileData = elem["file"];

                    if (fileData != null) {
                        string filePath = fileData.ToString().Replace('/', '\\');
                        // Server paths may use '/', so they are switched to '\' to match the
                        // prefix built above.
                        if (filePath.StartsWith(path)) {
                            bool toDelete = false;
                            JsonHelper.parseJObjectItem((JObject)elem, "toDelete", ref toDelete);

                            // Cutting at folder.Path.Length leaves the relative part; for folder
                            // "C:\dir" and file "C:\dir\a\b.txt" this gives "\a\b.txt", and the
                            // split yields ["a", "b.txt"] because the leading empty entry is
                            // dropped.
                            List<string> filePaths = filePath.Substring(folder.Path.Length).Replace("\"", "").Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            string fileName = filePaths.Last();
                            LogWriter.LogEntry("GetFolderContent Recursive, ParseFilesFromServerResponse: " + filePath + "\"" + fileName, LogDetailLevel.Low);

                            var file = new BackupFile {
                                Name = fileName.Replace("\"", ""), 
                                Size = (long)elem["size"], 
                                Path = filePath.Replace("\"", ""), 
                                DeviceId = folder.DeviceId,
                                DeviceName = folder.DeviceName,
                                ToDelete = toDelete
                            };

                            foreach (var version in elem["version"]) {
                                file.Versions.Add(new BackupFileVersion {
                                    Number = (int)version["number"],
                                    Size = (long)version["size"],
                                    Date = Functions.ParseModifiedDateTime((string)version["modified"])
                                });
                            }

                            // Every segment but the last is a subfolder created or reused under
                            // folder; the last segment is the file itself.
                            AddFileToFolder(folder, file, filePaths);
                        }
                    }
                }

                // These flags are set only when the whole response parsed; after an exception the
                // folder keeps the files added so far but stays unfetched.
                folder.ItemsFetched = true;
                SetItemsFetched(folder);
            }
            catch (Exception ex) {
                LogWriter.LogEntry("GetFolderContent Recursive, ParseFilesFromServerResponse: " + ex.ToString(), LogDetailLevel.Low);
            }

            return folder;
        }

        /// <summary>
        /// Recursion marks every descendant, so the subtree built from one full file list is not
        /// asked for again.
        /// </summary>
        private static void SetItemsFetched(BackupFolder folder) {
            foreach (BackupFolder childFolder in folder.Children) {
                childFolder.ItemsFetched = true;
                SetItemsFetched(childFolder);
            }
        }

        /// <summary>
        /// The path list gives the folders from folder down to the file, and its last entry is the
        /// file name, which this method ignores.
        /// </summary>
        private static void AddFileToFolder(BackupFolder folder, BackupFile file, List<string> path) {
            BackupFolder current = folder;
            for (int i = 0; i < path.Count - 1; i++) {
                // Name matching uses string.Equals, so it is ordinal and case-sensitive; "Docs"
                // and "docs" would become two sibling folders.
                BackupFolder sub = current.Children.FirstOrDefault(c => c.Name.Equals(path[i]));
                if (sub == null) {
                    // New intermediate folders copy the device fields of their parent and, unlike
                    // ParseFolderArray entries, also copy DeviceType.
                    sub = new BackupFolder {
                        DeviceId = current.DeviceId,
                        DeviceName = current.DeviceName,
                        DeviceType = current.DeviceType,
                        Name = path[i],
                        Path = Path.Combine(current.Path, path[i]),
                        Type = BackupItemType.Folder,
                        ToDelete = false,
                        ParentFolder = current,
                    };
                    current.Children.Add(sub);
                }
                current = sub;
            }

            // If a file with the same name already exists, the first one is kept and this one is
            // dropped without its ParentFolder being set.
            if (!current.Files.Any(fi => fi.Name.Equals(file.Name))) {
                file.ParentFolder = current;
                current.Files.Add(file);
            }
        }
    }
}
