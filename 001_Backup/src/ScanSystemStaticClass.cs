/*
 * Watches fixed, external and network drives for file changes and passes those changes on to
 * backup detection. RunNewsDevices, usually started on a BackgroundWorker by RunNewsDevicesAnync,
 * works out which drive roots are worth watching and refreshes the shared NetworkPaths map. It
 * then creates a FileSystemWatcher for each root not yet in Paths and stops watchers whose roots
 * are no longer detected. Watcher callbacks only add ScanFile records to the shared _queue under a
 * lock. A second worker loops in GetScanFileFromQueue, takes the queue's contents about every 100
 * ms and sends each record through Fill, which filters it, rewrites network and removable-drive
 * paths, and calls the matching DetectedFiles operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using Common;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using System.IO;

namespace Backup {
  public static class ScanSystemStaticClass {
    /// <summary>
    /// Active watchers keyed by the watched root path; a second watcher for the same path replaces
    /// the first, and StopScanByLetter disables and removes entries.
    /// </summary>
    private static readonly Dictionary<string, FileSystemWatcher> Watchers = new Dictionary<string, FileSystemWatcher>();
    /// <summary>
    /// Roots that already have a watcher; RunNewsDevices uses it to skip roots it already watches
    /// and to find roots that have disappeared, and Fill uses it to ignore renames onto a watched
    /// root.
    /// </summary>
    private static readonly List<string> Paths = new List<string>();
    /// <summary>
    /// Mapping of network drive to UNC path, rebuilt by RunNewsDevices and read by Fill; both take
    /// a lock on this list.
    /// </summary>
    private static readonly List<NetworkDrive> NetworkPaths = new List<NetworkDrive>();

    /// <summary>
    /// Обработка списка файлов и папок, полученных по событиям
    /// </summary>
    /// <param name="file">Файл для обработки</param>
    /// <param name="saveDetected">Сохранить одну папку или нет</param>
    private static void Fill(ScanFile file, bool saveDetected) {
      // Null records are ignored.
      if(file == null)
        return;

      var newFile = file.NewName;
      var oldFile = file.OldName;
      var type = file.Type;
      UserConfiguration config = Configuration.CurrentUserConfiguration;
      try {
        var ar = new DetectedFiles(config);
        if(GeneralFileHandling.IsDirectory(newFile)) {
          // The event is kept if either the new path or, for a rename, the old path passes the
          // directory filter, so a folder renamed out of the backed-up area is still reported.
          if(!config.BackupFilter.CheckDirectory(newFile) &&
            (String.IsNullOrEmpty(oldFile) || !config.BackupFilter.CheckDirectory(oldFile))) {
            return;
          }

          #region Work with Networks
          // Drive letters are rewritten to network form under the lock because RunNewsDevices may
          // be clearing and refilling NetworkPaths at the same time.
          lock(NetworkPaths) {
            oldFile = NetworkDriveStaticClass.UpdateNetworkFileName(oldFile, NetworkPaths);
            newFile = NetworkDriveStaticClass.UpdateNetworkFileName(newFile, NetworkPaths);
          }

          // On a removable drive listed in ListUsb, the disk name is replaced by its serial
          // number, so with DiskName E:\ and SerialNumber X, E:\Docs becomes X:\Docs; Replace
          // changes every occurrence of the disk name, not only the prefix.
          if(config.BackupFilter.ListUsb != null && config.BackupFilter.ListUsb.Count > 0 && config.BackupFilter.ListUsb.Any(x => (x.DiskType == DriveType.Removable) && newFile.StartsWith(x.DiskName))) {
            DiskInfo info = config.BackupFilter.ListUsb.FirstOrDefault(x => newFile.StartsWith(x.DiskName));
            if(info != null) {
              newFile = newFile.Replace(info.DiskName, info.SerialNumber + @":\");
              oldFile = oldFile.Replace(info.DiskName, info.SerialNumber + @":\");
            }
          }
          #endregion Work with Networks

          // Type holds the ChangeType name set by OnChanged or OnRenamed; a Changed event on a
          // directory matches no case and does nothing.
          switch(type) {
            case "Deleted":
              //Удаление папки
              ar.DeleteFolder(newFile, saveDetected);
              break;
            case "Renamed":
              //Переименование папки
              if(newFile.Length > 3)
                if(!Paths.Contains(newFile))
                  ar.RenameFolder(oldFile, newFile, saveDetected);
              break;
            case "Created":
              //Создание папки
              ar.AddFolder(newFile, true);
              break;
          } // switch(e.ChangeType)
        } else {
          // Files use the same rule as folders: the event passes if the new name or the old name
          // passes the file filter.
          if(!config.BackupFilter.CheckFile(newFile) && (String.IsNullOrEmpty(oldFile) || !config.BackupFilter.CheckFile(oldFile))) {
            return;
          }

          #region Work with Networks
          lock(NetworkPaths) {
            oldFile = NetworkDriveStaticClass.UpdateNetworkFileName(oldFile, NetworkPaths);
            newFile = NetworkDriveStaticClass.UpdateNetworkFileName(newFile, NetworkPaths);
          }

          if(config.BackupFilter.ListUsb != null && config.BackupFilter.ListUsb.Count > 0 && config.BackupFilter.ListUsb.Any(x => (x.DiskType == DriveType.Removable) && newFile.StartsWith(x.DiskName))) {
            DiskInfo info = config.BackupFilter.ListUsb.FirstOrDefault(x => newFile.StartsWith(x.DiskName));
            if(info != null) {
              newFile = newFile.Replace(info.DiskName, info.SerialNumber + @":\");
              oldFile = oldFile.Replace(info.DiskName, info.SerialNumber + @":\");
            }
          }
          #endregion Work with Networks
          // Renamed and Deleted return at once; Changed on a system file goes to the slow backup
          // list; Created and any other Changed fall through to AddFile.
          switch(type) {
            case "Renamed":
              //Переименование файла
              ar.RenameFile(oldFile, newFile, saveDetected);
              return;
            case "Deleted":
              //Удаление файла
              ar.DeleteFile(newFile, saveDetected);
              return;
            default:
              if(type == "Changed" && config.BackupFilter.IsThisSystemFile(newFile)) {
                ar.AddSlowBackupFile(newFile, saveDetected);
                return;
              }
              break;
          } //switch(e.ChangeType)

          ar.AddFile(newFile, saveDetected);
        }
      } catch(Exception ex) {
        // Exceptions are logged and swallowed so that one bad record does not stop the rest of the
        // batch or the queue loop.
        LogWriter.LogEntry($"Exception in ScanSystemStaticClass.Fill: {ex.ToString()}", LogDetailLevel.Normal);
      }
    }

    /// <summary>
    /// Определение наличия на диске файлов Outlook
    /// </summary>
    /// <param name="drive">буква</param>
    /// <returns>имеет ли диск эти файлы</returns>
    public static bool CheckDriveContainsSpecialFiles(string drive) {
      // Returns true when the drive is a case-insensitive prefix of the profile path and the
      // Outlook folder exists there, or a prefix of the Documents path and the older Local
      // Settings folder exists there. For example, c: matches C:\Users\name.
      var profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

      var outlookPath = Path.Combine(profilePath, @"AppData\Local\Microsoft\Outlook");
      var outlookOldPath = Path.Combine(documentsPath, @"Local Settings\Application Data\Microsoft\Outlook");

      if(profilePath.StartsWith(drive, StringComparison.OrdinalIgnoreCase)) {
        if(Directory.Exists(outlookPath)) {
          return true;
        }
      }

      if(documentsPath.StartsWith(drive, StringComparison.OrdinalIgnoreCase)) {
        if(Directory.Exists(outlookOldPath)) {
          return true;
        }
      }
      return false;
    }

    private static BackgroundWorker _saveToDetectedWorker;
    private static BackgroundWorker _backgroundWorker;

    /// <summary>
    /// Запуск проверки новых устройств
    /// </summary>
    public static void RunNewsDevicesAnync(UserConfiguration config) {
      // Each call creates a new worker and passes config to RunNewsDevices as
      // DoWorkEventArgs.Argument.
      _backgroundWorker = new BackgroundWorker();
      _backgroundWorker.DoWork += RunNewsDevices;
      _backgroundWorker.RunWorkerAsync(config);
    }

    /// <summary>
    /// The 1000 is only an initial capacity and the queue grows past it; watcher threads add to it
    /// and the consumer worker clears it, always under lock(_queue).
    /// </summary>
    private static volatile Queue<ScanFile> _queue = new Queue<ScanFile>(1000);

    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public static void RunNewsDevices(object obj, DoWorkEventArgs args) {
      try {
        var config = (UserConfiguration)args.Argument;

        // The consumer is started only when none is running; because GetScanFileFromQueue never
        // returns, it is in practice started once.
        if(_saveToDetectedWorker == null || !_saveToDetectedWorker.IsBusy) {
          _saveToDetectedWorker = new BackgroundWorker();
          _saveToDetectedWorker.DoWork += GetScanFileFromQueue;
          _saveToDetectedWorker.RunWorkerAsync(config);
        }

        // Extension settings come from the current global configuration, while the filters below
        // come from the config passed in.
        ExtensionsHelper extensionsHelper = Configuration.CurrentUserConfiguration.Extensions;

        #region Получение всех готовых дисков
        List<DiskInfo> drivesList = DiskManager.GetDrives();
        /// Весь список дисков, для проверки диск с корзиной или диск имеет файлы аутлука, которые точно нужно архивировать
        List<string> problemFolders = drivesList.Where(d => d.DiskType == DriveType.Fixed).Select(d => d.DiskName).ToList();
        /// Диски, которые будут проверятся не по бекап фильтрам, а по списку внешних дисков
        List<string> external = extensionsHelper.GetExternalHDLetterForScan(drivesList);
        #endregion
        // The filter is initialised here, before every CheckDirectory and
        // IsContainsFoldersToBackup call below.
        config.BackupFilter.Init();

        #region Получение списка сетевых дисков
        var networkDrivesList = new List<string>();

        // Network drives are listed only when network backup is enabled; otherwise NetworkPaths is
        // rebuilt empty.
        if(config.Extensions.IsNeedToBackupNetworkDrives) {
          // Все подключенные сетевые диски
          DriveInfo[] drivesInfo = DriveInfo.GetDrives();
          networkDrivesList.AddRange(drivesInfo.Where(d => d.IsReady && d.DriveType == DriveType.Network).Select(d => d.Name));
        }

        /// Загрузка сохраненных данных по сетевым дискам и их сетевым путям
        var networks = extensionsHelper.NetworkDrivesList;
        // The list is cleared and refilled inside one lock so Fill never reads a half-built map.
        lock(NetworkPaths) {
          NetworkPaths.Clear();
          foreach(string drive in networkDrivesList) {
            NetworkPaths.Add(new NetworkDrive(drive, NetworkDriveStaticClass.GetUNCPath(drive)));
          }
        }

        /// Проверяем, а изменились ли сетевые папки?
        bool needSave = false;
        // The saved list is compared by position, with a trailing backslash added to each current
        // UNC path, so \\srv\share matches a saved \\srv\share\. Any difference in count, order,
        // name or path triggers a save.
        if(NetworkPaths.Count() != networks.Count()) {
          needSave = true;
        } else {
          for(var i = 0; i < NetworkPaths.Count(); i++) {
            if(NetworkPaths[i].DiskName != networks[i].DiskName) {
              needSave = true;
              break;
            }
            if(NetworkPaths[i].UNCPath + "\\" != networks[i].UNCPath) {
              needSave = true;
              break;
            }
          }
        }

        /// Обновляем Xml если данные по сетевым папкам не совпадают
        if(needSave) {
          extensionsHelper.UpdateNetworkDriveXml(NetworkPaths);
        }
        #endregion

        var skipped = new List<string>();
        // A drive is kept only if the filter includes it, it contains folders to back up, or it
        // holds Outlook data; the same test is applied to external and network drives below.
        foreach(string drive in problemFolders) {
          if(!(config.BackupFilter.CheckDirectory(drive) || config.BackupFilter.IsContainsFoldersToBackup(drive) || CheckDriveContainsSpecialFiles(drive)))
            skipped.Add(drive);
        }

        problemFolders = problemFolders.Except(skipped).ToList();
        skipped.Clear();

        foreach(string drive in external) {
          if(!(config.BackupFilter.CheckDirectory(drive) || config.BackupFilter.IsContainsFoldersToBackup(drive) || CheckDriveContainsSpecialFiles(drive)))
            skipped.Add(drive);
        }

        external = external.Except(skipped).ToList();
        skipped.Clear();

        foreach(string drive in networkDrivesList) {
          if(!(config.BackupFilter.CheckDirectory(drive) || config.BackupFilter.IsContainsFoldersToBackup(drive) || CheckDriveContainsSpecialFiles(drive)))
            skipped.Add(drive);
        }
        networkDrivesList = networkDrivesList.Except(skipped).ToList();

        // Only roots not already in Paths get a new watcher.
        List<string> foldersToWatch = problemFolders.Except(Paths).ToList();
        foldersToWatch.AddRange(external.Except(Paths).ToList());
        foldersToWatch.AddRange(networkDrivesList.Except(Paths).ToList());


        var distinctWatchDrives = foldersToWatch.Distinct().ToList();
        // For each newly seen external drive, a folder named after its serial number root is
        // registered through a DetectedFiles without configuration.
        foreach (string letter in external.Except(Paths).ToList()) {
            DiskInfo diskInfo = drivesList.FirstOrDefault(x => x.DiskName.Equals(letter));
            var watcher = new DetectedFiles(null);
            watcher.AddFolder(diskInfo.SerialNumber + @":\", true);
        }


        // Each watcher reports changes, creations and deletions to OnChanged and renames to
        // OnRenamed, covering the whole subtree.
        foreach (string path in distinctWatchDrives) {
          /// инициализируем сам объект FileSystemWatcher, в который передаем пути для мониторинга
          try
          {
              FileSystemWatcher watcher = new FileSystemWatcher
              {
                  Path = path,

                  /// следим за всеми вложенными папками
                  IncludeSubdirectories = true,

                  /// определяем фильтры, по которым идет фильтрация событий, в данном примере события, связанные с:
                  /// – изменением имен файлов;
                  /// – изменением имен папок;
                  /// – изменением даты последней записи в файл/папку
                  NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
              };
              /// подписываемся на события
              watcher.Changed += OnChanged;
              watcher.Created += OnChanged;
              watcher.Deleted += OnChanged;
              watcher.Renamed += OnRenamed;

              /// запускаем мониторинг
              watcher.EnableRaisingEvents = true;

              // If a watcher already exists for this path, it is disabled and replaced in the
              // dictionary by the new one.
              if (Watchers.ContainsKey(path))
              {
                  Watchers[path].EnableRaisingEvents = false;
                  LogWriter.LogEntry(@"Watcher " + path + " already exists. Updating", LogDetailLevel.Normal);
                  Watchers[path] = watcher;
              }
              else
              {
                  Watchers.Add(path, watcher);
              }

              LogWriter.LogEntry(@"Watcher for " + path + " added", LogDetailLevel.Normal);
          }
          catch (Exception ex)
          {
              // A failure for one path is logged and the loop continues with the next.
              LogWriter.LogEntry(@"Exception in Adding drive " + path + @"To watcher. " + ex, LogDetailLevel.Error);
          }
        }
        // Because distinctWatchDrives excludes roots already in Paths, adding them here creates no
        // duplicates.
        Paths.AddRange(distinctWatchDrives);

        var detectedDriveList = problemFolders.Union(external).ToList().Union(networkDrivesList).ToList();
        /// Определяем, не произошло ли внешнее добавление, и не изменились ли старые пути
        var diffrence = Paths.Except(detectedDriveList).ToList();

        /// Были ли удалены или заменены источники наблюдения
        if(diffrence.Count <= 0)
          return;

        // Each vanished root is removed from Paths and its watcher stopped, so a later pass can
        // add it again if it returns.
        foreach(string dif in diffrence) {
          /// Удаление
          Paths.Remove(dif);

          /// Совместимость
          StopScanByLetter(dif);
        }
      } catch(Exception ex) {
        LogWriter.LogEntry("Exception in RunNewsDevices(). " + ex, LogDetailLevel.Error);
      }
    }

    /// <summary>
    /// Начало сканирования файлов, которые были добавлены в список для поиска измененных
    /// </summary>
    /// <param name="fileList">список нужных на данный момент файлов</param>
    private static void FillScanFileList(IEnumerable<ScanFile> fileList) {
      // Records are filled with saveDetected false, then the whole batch is saved with a single
      // FlushDetected.
      foreach(ScanFile file in fileList)
        Fill(file, false);

      var detected = new DetectedFiles(null);
      detected.FlushDetected();
    }

    /// <summary>
    /// Snapshot of the queue taken by the consumer loop.
    /// </summary>
    private static ScanFile[] _list;

    private static void GetScanFileFromQueue(object sender, DoWorkEventArgs e) {
      // This loop never ends. The queue is copied and cleared under the lock, and the batch is
      // then processed outside it so watcher callbacks are not kept waiting.
      while(true) {
        lock(_queue) {
          _list = _queue.Distinct().ToArray();
          _queue.Clear();
        }

        FillScanFileList(_list);
        Thread.Sleep(100);
      }
    }
    private static void OnChanged(object source, FileSystemEventArgs e) {
      // Paths shorter than four characters, such as a bare drive root, are dropped; the record
      // stores the ChangeType name that Fill switches on.
      try {
        /// Обработка изменений файла/папки
        if(e.FullPath.Length < 4)
          return;
        lock(_queue) {
          _queue.Enqueue(new ScanFile { NewName = e.FullPath, OldName = string.Empty, Type = e.ChangeType.ToString() });
        }
      } catch(Exception ex) {
        LogWriter.LogEntry("Exception in OnChanged(). " + ex, LogDetailLevel.Error);
      }
    } //static private void OnChanged(object source, FileSystemEventArgs e)

    /// <summary>
    /// Переименование папки
    /// </summary>
    /// <param name="source">источник</param>
    /// <param name="e">событие</param>
    private static void OnRenamed(object source, RenamedEventArgs e) {
      // A rename normally becomes one Renamed record and the method returns; it is dropped if
      // either path is shorter than four characters.
      try {
        /// Обработка изменения имени файла/папки
        if(e.FullPath.Length < 4 || e.OldFullPath.Length < 4)
          return;

        lock(_queue) {
          _queue.Enqueue(new ScanFile { NewName = e.FullPath, OldName = e.OldFullPath, Type = e.ChangeType.ToString() });
        }
        return;
      } catch(Exception ex) {
        LogWriter.LogEntry("Exception in OnRenamed(). " + ex, LogDetailLevel.Error);
      }

      // The Created and Deleted records below are reached only if queuing the Renamed record
      // threw, splitting the rename into creating the new path and deleting the old one.
      try {
        lock(_queue) {
          _queue.Enqueue(new ScanFile { NewName = e.FullPath, OldName = string.Empty, Type = "Created" });
        }
      } catch(Exception ex) {
        LogWriter.LogEntry("Exception in OnRenamed(). Part 2 - New name" + ex, LogDetailLevel.Error);
      }

      try {
        lock(_queue) {
          _queue.Enqueue(new ScanFile { NewName = e.OldFullPath, OldName = string.Empty, Type = "Deleted" });
        }
      } catch(Exception ex) {
        LogWriter.LogEntry("Exception in OnRenamed(). Part 3 - Old name" + ex, LogDetailLevel.Error);
      }
    }

    /// <summary>
    /// Every watcher whose key matches the letter, ignoring case, is disabled before the entry is
    /// removed from Watchers.
    /// </summary>
    private static void StopScanByLetter(string letter) {
      foreach(KeyValuePair<string, FileSystemWatcher> pair in Watchers) {
        if(string.Equals(pair.Key, letter, StringComparison.OrdinalIgnoreCase)) {
          pair.Value.EnableRaisingEvents = false;
        }
      }

      Watchers.Remove(letter);
    }
  }




  /// <summary>
  /// One queued watcher event: NewName is the affected path, OldName is empty except for renames,
  /// and Type is the change name Fill matches on.
  /// </summary>
  public class ScanFile {
    public string NewName { get; set; }
    public string OldName { get; set; }
    public string Type { get; set; }
  }
}
