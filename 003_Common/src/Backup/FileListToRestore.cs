/*
 * Queues backup files for restore, grouped by the lower-cased folder of RemotePath, and hands them
 * out one at a time through GetNext, which marks each file OnRestore. Callers add files singly or
 * in batches, remove them when done, and read the running count and size. Every member works under
 * thisLock. TryToShortTheRestorePath strips the folder prefix shared by all queued folders from
 * each file's PathToRestore.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Backup
{
    public class FileListToRestore
    {
        /// <summary>
        /// Maps a folder key to its queued files. A key is the part of RemotePath before the last
        /// backslash, lower-cased.
        /// </summary>
        private readonly Dictionary<string, List<BackupFile>> _filesToRestoreDict = new Dictionary<string, List<BackupFile>>();

        private object thisLock = new object();

        public int FilesToRestoreCount { get; private set; }
        public long FilesToRestoreLength { get; private set; }

        /// <summary>
        /// Does nothing for an empty list. With fullFolder, every file is treated as belonging to
        /// the first file's folder and replaces that folder's list. Otherwise files are placed one
        /// by one, like AddFileToRestore.
        /// </summary>
        public void AddFilesToRestore(List<BackupFile> files, bool fullFolder = false)
        {
            if (files.Count == 0) return;

            var prevFolder = string.Empty;
            var dict = new List<BackupFile>();
            lock (thisLock)
            {          
                if (fullFolder)
                {
                    // Only files[0] decides the folder here.
                    var path = files[0].RemotePath.Substring(0, files[0].RemotePath.LastIndexOf('\\')).ToLower();
                    if (!path.Equals(prevFolder))
                    {
                        if (!_filesToRestoreDict.ContainsKey(path))
                        {
                            _filesToRestoreDict.Add(path, new List<BackupFile>());
                        }
                        dict = _filesToRestoreDict[path];
                    }

                    dict.Clear();
                    dict.AddRange(files);

                    FilesToRestoreCount += files.Count;
                    FilesToRestoreLength += files.Sum(x => x.Size);
                }
                else
                {
                    foreach (var file in files)
                    {
                        var path = file.RemotePath.Substring(0, file.RemotePath.LastIndexOf('\\')).ToLower();
                        // Consecutive files from the same folder reuse the list found for the
                        // previous file, which skips the dictionary lookup.
                        if (!path.Equals(prevFolder))
                        {
                            prevFolder = path;
                            if (!_filesToRestoreDict.ContainsKey(path))
                            {
                                _filesToRestoreDict.Add(path, new List<BackupFile>());
                            }
                            dict = _filesToRestoreDict[path];
                        }
                        // A file with the same RemotePath replaces the queued one. The count stays
                        // the same and the length moves by the size difference, so replacing a
                        // 100-byte entry with a 150-byte one adds 50.
                        var existing = dict.FirstOrDefault(x => x.RemotePath == file.RemotePath);
                        if (existing != null && !string.IsNullOrEmpty(existing.Path))
                        {
                            dict.Remove(existing);
                            FilesToRestoreLength -= existing.Size;
                        }
                        else
                        { 
                            FilesToRestoreCount++; 
                        }
                        dict.Add(file);
                        FilesToRestoreLength += file.Size;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same replace-or-add rule as the loop in AddFilesToRestore, for one file.
        /// </summary>
        public void AddFileToRestore(BackupFile file)
        {
            var path = file.RemotePath.Substring(0, file.RemotePath.LastIndexOf('\\')).ToLower();
            lock (thisLock)
            {
                if (!_filesToRestoreDict.ContainsKey(path))
                {
                    _filesToRestoreDict.Add(path, new List<BackupFile>());
                }
                var dict = _filesToRestoreDict[path];
                var existing = dict.FirstOrDefault(x => x.RemotePath == file.RemotePath);
                if (existing != null && !string.IsNullOrEmpty(existing.Path))
                {
                    dict.Remove(existing);
                    FilesToRestoreLength -= existing.Size;
                }
                else
                {
                    FilesToRestoreCount++;
                }
                dict.Add(file);
                FilesToRestoreLength += file.Size;
            }
        }

        public List<BackupFile> GetList()
        {
            // This read is under thisLock, like the other members.
            lock (thisLock)
            {
                var result = new List<BackupFile>(FilesToRestoreCount);
                foreach (var dict in _filesToRestoreDict)
                {
                    result.AddRange(dict.Value);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the first file not yet OnRestore, in dictionary order, and marks it first. Files
        /// stay queued until Remove.
        /// </summary>
        public BackupFile GetNext()
        {
            lock (thisLock)
            {
                if (_filesToRestoreDict.Count == 0)
                {
                    return null;
                }

                foreach (var key in _filesToRestoreDict.Keys)
                {
                    var list = _filesToRestoreDict[key];
                    if (list != null && list.Count > 0)
                    {
                        for(var i = 0; i < list.Count; i ++)
                        {
                            if (!list[i].OnRestore)
                            {
                                list[i].OnRestore = true;
                                return list[i];
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// When a folder becomes empty, its key is dropped and both totals are recomputed from the
        /// remaining lists, so they then match the lists exactly.
        /// </summary>
        public void Remove(BackupFile file)
        {
            lock (thisLock)
            {
                var path = file.RemotePath.Substring(0, file.RemotePath.LastIndexOf('\\')).ToLower();
                if (!_filesToRestoreDict.ContainsKey(path))
                {
                    return;
                }
                var list = _filesToRestoreDict[path];
                if (list != null && list.Count > 0)
                {
                    FilesToRestoreCount -= 1;
                    FilesToRestoreLength -= file.Size;
                    list.Remove(file);
                }
                if (list == null || list.Count == 0)
                {
                    _filesToRestoreDict.Remove(path);
                    FilesToRestoreCount = 0;
                    FilesToRestoreLength = 0;
                    foreach (var dict in _filesToRestoreDict)
                    {
                        FilesToRestoreCount += dict.Value.Count;
                        FilesToRestoreLength += dict.Value.Sum(x => x.Size);
                    }
                }
            }
        }

        public void TryToShortTheRestorePath()
        {
            lock (thisLock)
            {
                var depth = 0;
                var prevDepth = -1;
                while( true)
                {
                    var match = 0;
                    var lastElement = "";
                    foreach (var dict in _filesToRestoreDict)
                    {
                        var elements = dict.Key.Split('\\');
                        if (elements.Length <= depth)
                        {
                            break;
                        }
                        if (lastElement == "")
                        {
                            lastElement = elements[depth];
                        }
                        else
                        {
                            if (lastElement != elements[depth])
                            {
                                break;
                            }
                        }
                        match++;
                    }
                    // Any key that is too short or differs ends the foreach early, so match falls
                    // short of the key count and the search stops.
                    if (match == 0 || match != _filesToRestoreDict.Count())
                    {
                        break;
                    }
                    prevDepth = depth;
                    depth ++;
                }
                // Nothing is removed unless at least the first two elements are shared.
                if (prevDepth > 0)
                {
                    var dict = _filesToRestoreDict.First();
                    var elements = dict.Key.Split('\\');
                    if (elements != null && elements.Count() > 0 && dict.Value.Count() > 0)
                    {
                        // Colons are removed, so a drive element such as c: is searched for as c
                        // in PathToRestore.
                        var elementsToRemove = string.Join("\\", elements.Take(prevDepth)).Replace(":", "");
                        // The search ignores case because the keys were lower-cased while
                        // PathToRestore keeps its case. The index found in the first file is
                        // applied to every file, so all restore paths must have the prefix at that
                        // same position.
                        var idx = dict.Value[0].PathToRestore.IndexOf(elementsToRemove, StringComparison.OrdinalIgnoreCase);
                        if (idx > -1)
                        {
                            foreach (var d in _filesToRestoreDict)
                            {
                                foreach (var file in d.Value)
                                {
                                    // Removing from idx - 1 also takes out the character in front
                                    // of the prefix.
                                    file.PathToRestore = file.PathToRestore.Remove(idx - 1, elementsToRemove.Length + 1);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
