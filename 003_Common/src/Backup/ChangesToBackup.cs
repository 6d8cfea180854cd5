/*
 * Queues changed files for backup, grouped by lower-cased folder path, and hands them out one at a
 * time through GetNext, which marks each returned file OnBackup so it is not handed out twice.
 * Files found in the first session go to the primary dictionary. Once StartSession runs again, new
 * changes go to a secondary dictionary, and GetNext promotes that dictionary through SplitDict
 * when the primary one has nothing left to hand out. Remove and RemoveByPath take files out of the
 * primary dictionary and adjust the running count and length total. The same object also collects
 * folder, extension and size filters, and those members don't take the lock.
 */
using Common.FileOperations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Backup
{
    public class ChangesToBackup
    {
        /// <summary>
        /// Primary queue, mapping a folder key to the files queued in that folder. GetNext hands
        /// out files only from here.
        /// </summary>
        private Dictionary<string, List<ChangedFile>> _filesToBackupDict = new Dictionary<string, List<ChangedFile>>();
        /// <summary>
        /// Files changed during a later session wait here until SplitDict merges them into the
        /// primary queue.
        /// </summary>
        private Dictionary<string, List<ChangedFile>> _secondaryFilesDict = new Dictionary<string, List<ChangedFile>>();

        /// <summary>
        /// Start of the session whose files are in the primary queue. It stays MinValue until the
        /// first StartSession.
        /// </summary>
        private DateTime timestamp = DateTime.MinValue;
        /// <summary>
        /// Set by each StartSession after the first one and reset to MinValue by SplitDict, so it
        /// marks whether a later session is collecting into the secondary queue.
        /// </summary>
        private DateTime secondaryTimestamp = DateTime.MinValue;
        private object thisLock = new object();

        /// <summary>
        /// Running totals over both dictionaries, adjusted on each add and remove. GetList rebuilds
        /// them with RefreshCount when the count doesn't match the lists.
        /// </summary>
        private int _filesToBackupCount;
        public int FilesToBackupCount
        {
            get { return _filesToBackupCount; }
            private set { _filesToBackupCount = value; }
        }
        public long FilesToBackupLength { get; private set; }

        /// <summary>
        /// True until a second StartSession, and true again after SplitDict resets
        /// secondaryTimestamp. For example, calling StartSession twice makes it false until the
        /// primary queue runs dry and GetNext promotes the secondary one.
        /// </summary>
        private bool isFirstScan => secondaryTimestamp == DateTime.MinValue;
        
        /// <summary>
        /// Files within a folder are matched by an exact, case-sensitive compare of
        /// ChangedFile.Path, while the folder key itself is lower-cased.
        /// </summary>
        public void AddFileToBackup(ChangedFile file)
        {
            // The folder key is the path up to the last separator, lower-cased. A path with no
            // separator makes LastIndexOf return -1, and Substring then throws.
            var path = file.Path.Substring(0, file.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar)).ToLower();
            lock (thisLock)
            {
                // The folder key is created in the primary dictionary even when the file ends up
                // in the secondary one. TryGetNext skips such empty lists.
                if (!_filesToBackupDict.ContainsKey(path))
                {
                    _filesToBackupDict.Add(path, new List<ChangedFile>());
                }
                var dict = _filesToBackupDict[path];
                var existing = dict.FirstOrDefault(x => x.Path == file.Path);
                if (existing != null && !string.IsNullOrEmpty(existing.Path))
                {
                    // In a later session, a file that is queued but not yet handed out moves to
                    // the secondary list, so it is backed up after the newer scan is promoted. A
                    // file already on backup stays put, and the new change is queued to the
                    // secondary list.
                    if (!isFirstScan)
                    {
                        if (!existing.OnBackup)
                        {
                            dict.Remove(existing);
                            FilesToBackupCount--;
                            FilesToBackupLength -= existing.Length;
                        }

                        // When the queued copy was removed, the count and length were just
                        // decremented and are incremented again by AddToSecondaryList, so the
                        // totals stay balanced.
                        AddToSecondaryList(file, path);
                    }
                    return;
                }

                // A repeated path was already handled above, so here the file is new to this
                // folder. In the first session it goes straight into the primary queue.
                if (isFirstScan)
                {
                    dict.Add(file);
                    FilesToBackupCount++;
                    FilesToBackupLength += file.Length;
                }
                else
                {
                    AddToSecondaryList(file, path);
                }
            }           
        }

        /// <summary>
        /// The caller must already hold thisLock, because this method takes no lock of its own. If
        /// the path is already waiting in the secondary queue, the earlier entry is kept and the
        /// new one dropped, so the totals rise only for files actually added.
        /// </summary>
        private void AddToSecondaryList(ChangedFile file, string path)
        {
            if (!_secondaryFilesDict.ContainsKey(path))
            {
                _secondaryFilesDict.Add(path, new List<ChangedFile>());
            }
            var dict = _secondaryFilesDict[path];
            var existing = dict.FirstOrDefault(x => x.Path == file.Path);
            if (existing != null && !string.IsNullOrEmpty(existing.Path))
            {
                return;
            }
            FilesToBackupCount++;
            dict.Add(file);
            FilesToBackupLength += file.Length;
        }

        public List<ChangedFile> GetList()
        {
            lock (thisLock)
            {
                // Math.Max keeps the capacity from going below zero, since List throws on a
                // negative capacity.
                var result = new List<ChangedFile>(Math.Max(FilesToBackupCount,0));
                // Primary files come first, then the secondary ones, each in dictionary
                // enumeration order.
                foreach (var dict in _filesToBackupDict)
                {
                    result.AddRange(dict.Value);
                }
                foreach (var dict in _secondaryFilesDict)
                {
                    result.AddRange(dict.Value);
                }
                // The totals are only resynchronized here. The returned list is built before the
                // correction and is not affected by it.
                if (result.Count != FilesToBackupCount)
                {
                    RefreshCount();
                }
                return result;
            }
        }

        /// <summary>
        /// Recomputes both totals from scratch over every list in both dictionaries. The caller
        /// holds thisLock.
        /// </summary>
        private void RefreshCount()
        {
            FilesToBackupCount = 0;
            FilesToBackupLength = 0;
            foreach (var dict in _filesToBackupDict)
            {
                FilesToBackupCount += dict.Value.Count;
                FilesToBackupLength += dict.Value.Sum(i => i.Length);
            }
            foreach (var dict in _secondaryFilesDict)
            {
                FilesToBackupCount += dict.Value.Count;
                FilesToBackupLength += dict.Value.Sum(i => i.Length);
            }
        }

        /// <summary>
        /// Returns null when nothing is left to hand out. In a later session, an empty primary
        /// queue triggers SplitDict once and then a second attempt, so the secondary files become
        /// available without a separate call.
        /// </summary>
        public ChangedFile GetNext()
        {
            lock (thisLock)
            {
                var result = TryGetNext();
                if(!isFirstScan && result == null)
                {
                    SplitDict();
                    result = TryGetNext();
                }
                return result;
            }
        }

        /// <summary>
        /// Folds the primary queue into the secondary one and swaps them, with secondary entries
        /// first for a shared folder. For example, primary {c:\a: [x]} and secondary {c:\a: [y],
        /// c:\b: [z]} become primary {c:\a: [y, x], c:\b: [z]}. Files still marked OnBackup carry
        /// over and are not handed out again. The secondary session's timestamp becomes the current
        /// one, so isFirstScan is true again until the next StartSession.
        /// </summary>
        private void SplitDict()
        {
            foreach (var dict in _filesToBackupDict)
            {                
                if (_secondaryFilesDict.ContainsKey(dict.Key))
                {
                    _secondaryFilesDict[dict.Key].AddRange(dict.Value);
                }
                else
                {
                    _secondaryFilesDict.Add(dict.Key, dict.Value);
                }
            }
            // Clearing drops only the dictionary entries. The list objects added by reference
            // above stay alive in the secondary dictionary.
            _filesToBackupDict.Clear();
            _filesToBackupDict = _secondaryFilesDict;
            // A fresh dictionary is needed because the old secondary instance is now the primary
            // one.
            _secondaryFilesDict = new Dictionary<string, List<ChangedFile>>();
            timestamp = secondaryTimestamp;
            secondaryTimestamp = DateTime.MinValue;
            // Each promotion of a newer session's files ends with
            // ShadowCopyProviderHelper.ReloadDrives, still inside the lock held by GetNext.
            ShadowCopyProviderHelper.ReloadDrives();
        }

        /// <summary>
        /// Scans folders in dictionary order and returns the first file not yet OnBackup. It marks
        /// the file before returning so a later call skips it. Files stay in their lists until
        /// Remove is called.
        /// </summary>
        private ChangedFile TryGetNext()
        {
            if (_filesToBackupDict.Count == 0)
            {
                return null;
            }
            foreach (var key in _filesToBackupDict.Keys)
            {
                var list = _filesToBackupDict[key];
                if (list != null && list.Count > 0)
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (!list[i].OnBackup)
                        {
                            list[i].OnBackup = true;
                            return list[i];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the primary dictionary is searched, so a file waiting in the secondary queue is not
        /// removed by this call. The folder key is dropped once its list is empty, so TryGetNext no
        /// longer scans it.
        /// </summary>
        public void Remove(ChangedFile file)
        {
            lock (thisLock)
            {
                var path = file.Path.Substring(0, file.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar)).ToLower();
                if (!_filesToBackupDict.ContainsKey(path))
                {
                    return;
                }
                var list = _filesToBackupDict[path];
                if (list != null && list.Count > 0)
                {
                    FilesToBackupCount -= 1;
                    FilesToBackupLength -= file.Length;
                    list.Remove(file);
                }
                else
                {
                    _filesToBackupDict.Remove(path);
                }
                if (list == null || list.Count == 0)
                {
                    _filesToBackupDict.Remove(path);
                }
            }
        }

        /// <summary>
        /// Works like Remove, but finds the file by path within its folder, ignoring case under the
        /// invariant culture. Returns false when the folder isn't in the primary queue or holds no
        /// matching file. Returns true when a match is removed, and also when the folder's list was
        /// empty.
        /// </summary>
        public bool RemoveByPath(string filePath)
        {
            lock (thisLock)
            {
                var path = filePath.Substring(0, filePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)).ToLower();
                if (!_filesToBackupDict.ContainsKey(path))
                {
                    return false;
                }
                var list = _filesToBackupDict[path];
                if (list != null && list.Count > 0)
                {
                    var file = list.FirstOrDefault(f => f.Path.Equals(filePath, StringComparison.InvariantCultureIgnoreCase));
                    if (file == null)
                    {
                        return false;
                    }
                    FilesToBackupCount -= 1;
                    FilesToBackupLength -= file.Length;
                    list.Remove(file);
                }
                else
                {
                    _filesToBackupDict.Remove(path);
                }
                if (list == null || list.Count == 0)
                {
                    _filesToBackupDict.Remove(path);
                }
            }
            return true;
        }

        private List<string> _foldersToBackup = new List<string>();
        public List<string> FoldersToBackup
        {
            get
            {
                return _foldersToBackup;
            }
        }

        /// <summary>
        /// Duplicates are ignored, compared as exact strings.
        /// </summary>
        public void AddFolderToBackup(string folder)
        {
            if(_foldersToBackup.Contains(folder) == false)
            {
                _foldersToBackup.Add(folder);
            }            
        }

        private readonly List<string> _foldersToDelete = new List<string>();
        public List<string> FoldersToDelete
        {
            get
            {
                return _foldersToDelete;
            }
        }

        /// <summary>
        /// Deleting wins over backing up: the folder leaves the backup list as it enters the delete
        /// list.
        /// </summary>
        public void AddFolderToDelete(string folder)
        {
            if (_foldersToDelete.Contains(folder) == false)
            {
                _foldersToDelete.Add(folder);
            }
            if (_foldersToBackup.Contains(folder))
            {
                _foldersToBackup.Remove(folder);
            }
        }

        private readonly List<string> _extensionToBackup = new List<string>();
        public List<string> ExtensionsToBackup
        {
            get
            {
                return _extensionToBackup;
            }
        }

        /// <summary>
        /// Takes a comma-separated list and skips empty entries, such as the one in "a,,b". Each
        /// extension added here is taken off the delete list. Entries are not trimmed, so " .txt"
        /// and ".txt" count as different.
        /// </summary>
        public void AddExtensionsToBackup(string extensions)
        {
            var exList = extensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var ex in exList)
            {
                if (_extensionToDelete.Contains(ex))
                {
                    _extensionToDelete.Remove(ex);
                }
                if (_extensionToBackup.Contains(ex) == false)
                {
                    _extensionToBackup.Add(ex);
                }
            }
        }

        private readonly List<string> _extensionToDelete = new List<string>();
        public List<string> ExtensionsToDelete
        {
            get
            {
                return _extensionToDelete;
            }
        }

        /// <summary>
        /// Mirror of AddExtensionsToBackup: each extension joins the delete list and leaves the
        /// backup list.
        /// </summary>
        public void AddExtensionsToDelete(string extensions)
        {
            var exList = extensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var ex in exList)
            {
                if (_extensionToDelete.Contains(ex) == false)
                {
                    _extensionToDelete.Add(ex);
                }
                if (_extensionToBackup.Contains(ex))
                {
                    _extensionToBackup.Remove(ex);
                }
            }
        }

        /// <summary>
        /// Only the first nonzero value sticks. From 0, setting 500 stores 500, and a later 900
        /// leaves it at 500. A value of -1 stored from 0 becomes long.MaxValue.
        /// </summary>
        private long _sizeFrom = 0;
        public long SizeFrom
        {
            get { return _sizeFrom; }
            set { if (_sizeFrom == 0) _sizeFrom = value; if (_sizeFrom == -1) _sizeFrom = long.MaxValue; }
        }

        /// <summary>
        /// Unlike SizeFrom, every assignment replaces the value, and -1 becomes long.MaxValue.
        /// </summary>
        private long _sizeTo = 0;
        public long SizeTo
        {
            get { return _sizeTo; }
            set { _sizeTo = value; if (_sizeTo == -1) _sizeTo = long.MaxValue; }
        }

        /// <summary>
        /// OrderBy with ToList builds a new list, so a reference taken earlier from FoldersToBackup
        /// keeps the unsorted order.
        /// </summary>
        internal void Sort()
        {
            _foldersToBackup = _foldersToBackup.OrderBy(s => s).ToList();            
        }

        /// <summary>
        /// The field is reset directly so the next SizeFrom assignment is accepted again, since
        /// that setter only stores while the value is 0.
        /// </summary>
        public void ExtensionsToBackupClear()
        {
            ExtensionsToBackup.Clear();
            _sizeFrom = 0L;
            SizeTo = 0L;
        }

        /// <summary>
        /// The first call starts the primary session. Each later call, until SplitDict promotes it,
        /// restamps secondaryTimestamp, which sends files from AddFileToBackup to the secondary
        /// queue.
        /// </summary>
        public void StartSession()
        {
            if(timestamp == DateTime.MinValue)
            {
                this.timestamp = DateTime.Now;
                secondaryTimestamp = DateTime.MinValue;
                return;
            }
            secondaryTimestamp = DateTime.Now;
        }
    }
}
