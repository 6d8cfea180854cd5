/*
 * Hosts the restore options panel: the user chooses which backed-up files and folders to restore,
 * where to put them and which version date to use, and the panel then starts the restore.
 * Selections are filled in from outside, and ComputeSizeSelectedFiles totals them on a
 * BackgroundWorker. It walks folders recursively and posts progress and single-file details back
 * to the UI thread through the Dispatcher. The restore button runs a chain of checks before
 * handing a RestoreSelections to RestoreManager: free space, drive presence and path length. Reset
 * then clears the shared selection state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Common;
using DrariZo.UserControls.CommonControls;
using Backup;
using Common.Backup;
using Common.Localization;
using Common.Logger;
using static Common.ProgressSituation;
using Common.Systems;
using Microsoft.Win32;
using Common.Util;
using LoadingControl.Control;

namespace DrariZo.UserControls
{
	public partial class RestoreControl
	{
		/// <summary>
		/// Parameterless delegate shared by the three button events, so subscribers get no sender
		/// or arguments.
		/// </summary>
		public delegate void EventHandler();

		public event EventHandler ChangeRestoreFilesAndFoldersButtonClick;

		public event EventHandler StartRestoreButtonClick;

		public event EventHandler CancelRestoreButtonClick;

		/// <summary>
		/// Filter copied into every RestoreSelections built here; the select button sets it from
		/// the deleted-files checkbox, and restore-all forces OnlyExisting.
		/// </summary>
		public RestoreFilesFilter RestoreFilesFilter;

		public Dictionary<string, BackupFile> SelectedFiles = new Dictionary<string, BackupFile>();

		public Dictionary<string, BackupFolderTreeItem> SelectedFolders = new Dictionary<string, BackupFolderTreeItem>();

		/// <summary>
		/// Names to skip while sizing and restoring; Reset sets it to null, so every reader checks
		/// for null first.
		/// </summary>
		public HashSet<string> Exceptions = new HashSet<string>();

		/// <summary>
		/// Counters and MaxPathLength are written from the worker thread and read on the UI thread.
		/// </summary>
		public int SelectedFilesCount;

		public int MaxPathLength;

		public long SelectedFilesSize;

		private BackgroundWorker _calculatingWorker;

		/// <summary>
		/// Recorded path lengths for FilesWithTooLongPath, keyed 1, 2, 3… by AddLengthInDictionary
		/// and rebuilt on each sizing run.
		/// </summary>
		public Dictionary<int, PathClass> dictLength = new Dictionary<int, PathClass>();

		/// <summary>
		/// Version date used when "restore from date" is checked; set from the calendar or from a
		/// version row.
		/// </summary>
		public DateTime? SelectedDateTimeToRestore;

		private string _path;

		private BackupFile _fileToRestore;

		/// <summary>
		/// Free space of the drive holding SelectedRestorePath; it stays 0 until a path is set, and
		/// SetRestoreFileSize ignores it while it is 0.
		/// </summary>
		private long _freeSpace;

		/// <summary>
		/// Bytes to restore per drive root such as "C:\", used when restoring to original
		/// locations.
		/// </summary>
		private readonly Dictionary<string, long> _fileSizesByDrive = new Dictionary<string, long>();

		public RestoreControl(bool showCancelButton = false)
		{
			InitializeComponent();
			btnCancel.Visibility = (showCancelButton ? Visibility.Visible : Visibility.Collapsed);
			if (!showCancelButton)
			{
				// With the cancel button collapsed, the negative left margin moves the restore
				// button into the freed space.
				btnRestore.Margin = new Thickness(-70.0, 5.0, 10.0, 0.0);
			}
		}

		public string SelectedRestorePath
		{
			get
			{
				return _path;
			}
			set
			{
				try
				{
					_path = value;
					// An empty path means "restore to original location", so the path display is
					// hidden and that radio button is checked; the null check covers calls made
					// before the named elements exist.
					if (string.IsNullOrEmpty(value))
					{
						if (tbSelectedPath != null)
						{
							tbSelectedPath.Visibility = (tbSelectedPathEnd.Visibility = Visibility.Collapsed);
							rbRestoreToOriginal.IsChecked = true;
						}
						return;
					}
					DirectoryInfo dirInfo = new DirectoryInfo(value);
					DriveInfo driveInfo = new DriveInfo(dirInfo.Root.Name);
					_freeSpace = driveInfo.TotalFreeSpace;
					string dirName = dirInfo.Name;
					// Directory names longer than 14 characters are split: "ProjectsArchive2"
					// shows "ProjectsArchiv" here and "e2" in the second, fading text block.
					if (dirInfo.Name.Length > 14)
					{
						tbSelectedPathEnd.Visibility = Visibility.Visible;
						dirName = dirInfo.Name.Substring(0, 14);
						tbSelectedPathEnd.Text = dirInfo.Name.Substring(14);
					}
					else
					{
						tbSelectedPathEnd.Text = "";
						tbSelectedPathEnd.Visibility = Visibility.Collapsed;
					}
					tbSelectedPath.Visibility = Visibility.Visible;
					tbSelectedPath.Text = DictionaryHelper.TryGetDictionaryLine("RestoreSelectedPath");
					// For a drive root such as "C:\", DirectoryInfo.Name equals FullName, so no
					// "..\" prefix is added.
					if (dirName != dirInfo.FullName)
					{
						tbSelectedPath.Text = tbSelectedPath.Text + " ..\\" + dirName;
					}
					else
					{
						tbSelectedPath.Text = tbSelectedPath.Text + " " + dirName;
					}
					tbSelectedSize.Visibility = Visibility.Visible;
					tbSelectedSize.Text = string.Format(" {0} - {1}", DictionaryHelper.TryGetDictionaryLine("RestoreSelectedFree"), Functions.FormatSize(_freeSpace));
					// This only turns the text red; it is not reset to another color here.
					if (SelectedFilesSize > _freeSpace)
					{
						tbSelectedPath.Foreground = Brushes.DarkRed;
						tbSelectedPathEnd.Foreground = new LinearGradientBrush(Brushes.DarkRed.Color, Brushes.Transparent.Color, 0.7);
						tbSelectedSize.Foreground = Brushes.DarkRed;
					}
				}
				catch (Exception ex)
				{
					LogWriter.LogEntry("Exception in CheckServiceState: " + (ex?.ToString()), LogDetailLevel.Breaks);
				}
			}
		}

		public void AddLengthInDictionary(int folderLength, int fullPathLenght)
		{
			int key = 1;
			if (dictLength != null && dictLength.Count > 0)
			{
				// Keys continue from the largest existing key, so the first entry is 1 and an
				// entry after keys 1–3 gets 4.
				key = dictLength.Keys.Max() + 1;
			}
			dictLength.Add(key, new PathClass(folderLength, fullPathLenght));
		}

		public int FilesWithTooLongPath(int restoreFolderAdditionalLenght, int potentialEndingLength)
		{
			// Limits shrink by the extra characters the target adds; with a 20-character restore
			// path and endLength 22 a record fails if its first length is over 228 or its second
			// over 211.
			int maxFolderLength = 248 - restoreFolderAdditionalLenght;
			int maxFullPathLength = 253 - restoreFolderAdditionalLenght - potentialEndingLength;
			return (from kvp in dictLength
				where (kvp.Value.FolderLength > maxFolderLength || kvp.Value.FullPathLenght > maxFullPathLength)
				select kvp).Count();
		}

		public void ComputeSizeSelectedFiles()
		{
			// A running computation is asked to stop, but a new worker is started right away; the
			// old one exits at its next cancellation check.
			if (_calculatingWorker != null && _calculatingWorker.IsBusy)
			{
				_calculatingWorker.CancelAsync();
			}
			_calculatingWorker = new BackgroundWorker
			{
				WorkerSupportsCancellation = true
			};
			_calculatingWorker.DoWork += ComputeSizeSelectedFilesQuick;
			_calculatingWorker.RunWorkerCompleted += ComputeSizeSelectedFilesQuickCompleted;
			// Per-drive totals are cleared here on the UI thread before the new worker starts
			// adding to them.
			_fileSizesByDrive.Clear();
			_calculatingWorker.RunWorkerAsync();
			// Restore stays disabled until the worker completes, whether it finished, failed or
			// was cancelled.
			btnRestore.IsEnabled = false;
			LoadingBarTurnOn();
		}

		private void ComputeSizeSelectedFilesQuickCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			btnRestore.IsEnabled = true;
			LoadingBarTurnOff();
		}

		private void ComputeSizeSelectedFilesQuick(object sender, DoWorkEventArgs e)
		{
			try
			{
				BackgroundWorker worker = (BackgroundWorker)sender;
				// DoWork runs off the UI thread, so every control update in this method is queued
				// through the Dispatcher.
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					SetRestoreFileSizeLoading(loading: true);
				});
				if (worker.CancellationPending)
				{
					return;
				}
				// Totals are reset for each run; GetFilesSizeInFolder and the loose-file loop
				// below both add to them.
				SelectedFilesSize = 0L;
				SelectedFilesCount = 0;
				dictLength = new Dictionary<int, PathClass>();
				// Folders are sorted by path so that a parent comes before its subfolders. Once a
				// folder is processed, every remaining folder at or below its path is
				// dropped, so nested selections are not counted twice.
				List<BackupFolderTreeItem> sortedSelectedFolders = SelectedFolders.Values.OrderBy((BackupFolderTreeItem s) => s.Path).ToList();
				while (sortedSelectedFolders.Count != 0)
				{
					BackupFolderTreeItem folder = sortedSelectedFolders[0];
					string root = Directory.GetDirectoryRoot(folder.Path);
					if (!_fileSizesByDrive.ContainsKey(root))
					{
						_fileSizesByDrive.Add(root, 0L);
					}
					Communication.CommunicationManager.GetFilesToRestore(folder);
					_fileSizesByDrive[root] += GetFilesSizeInFolder(folder, worker);
					// The trailing separator keeps siblings apart: processing "C:\Data" drops
					// "C:\Data" and "C:\Data\Sub" but keeps "C:\Data2".
					sortedSelectedFolders = sortedSelectedFolders.Where((BackupFolderTreeItem f) => !(f.Path == folder.Path || f.Path.StartsWith(folder.Path.TrimEnd('\\') + "\\"))).ToList();
					if (worker.CancellationPending)
					{
						return;
					}
				}
				if (worker.CancellationPending)
				{
					return;
				}
				// Loose files are matched against Exceptions by dictionary key, while files inside
				// folders are matched by RemotePath.
				foreach (KeyValuePair<string, BackupFile> file in SelectedFiles)
				{
					if (Exceptions != null && Exceptions.Any((string x) => file.Key.Equals(x)))
					{
						continue;
					}
					string root2 = Directory.GetDirectoryRoot(file.Value.Path);
					if (!_fileSizesByDrive.ContainsKey(root2))
					{
						_fileSizesByDrive.Add(root2, 0L);
					}
					_fileSizesByDrive[root2] += file.Value.Size;
					SelectedFilesSize += file.Value.Size;
					SelectedFilesCount++;
					AddLengthInDictionary(file.Value.Path.Length, Path.GetDirectoryName(file.Value.Path).Length);
				}
				// One file in total: if it is the one loose selected file, its versions go to the
				// calendar; otherwise the first non-excluded file in each folder that has loaded
				// files is passed on.
				if (SelectedFilesCount == 1)
				{
					if (SelectedFiles.Count == 1)
					{
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							FileToRestoreSelected(SelectedFiles.FirstOrDefault().Value);
						});
					}
					else
					{
						foreach (KeyValuePair<string, BackupFolderTreeItem> item in SelectedFolders.Where((KeyValuePair<string, BackupFolderTreeItem> backupFolderTreeItem) => backupFolderTreeItem.Value.Files.Count > 0))
						{
							foreach (BackupFile file2 in item.Value.Files.Where((BackupFile f) => Exceptions == null || !Exceptions.Contains(f.RemotePath)))
							{
								MaxPathLength = Math.Max(file2.Path.Length, MaxPathLength);
								// Copies the loop variable so the queued delegate captures this
								// file rather than a later value.
								BackupFile fileTmp = file2;
								base.Dispatcher.BeginInvoke((Action)delegate
								{
									FileToRestoreSelected(new BackupFile
									{
										Versions = fileTmp.Versions,
										Name = fileTmp.Name
									});
								});
								break;
							}
						}
					}
				}
				else
				{
					// Zero or several files: the single-file calendar view is cleared.
					base.Dispatcher.BeginInvoke((Action)delegate
					{
						FileToRestoreSelected(null);
					});
				}
				base.Dispatcher.BeginInvoke(SetRestoreFileSize);
			}
			catch (Exception ex)
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					SetRestoreFileSizeLoading(loading: false);
				});
				LogWriter.LogEntry("Exception in get selected files size: " + (ex?.ToString()), LogDetailLevel.Breaks);
			}
			finally
			{
				// Clears the field only if it still points at this worker, so a newer worker
				// started meanwhile is not forgotten.
				Interlocked.CompareExchange(ref _calculatingWorker, null, (BackgroundWorker)sender);
			}
		}

		/// <summary>
		/// Recursively sums the filtered, non-excluded file sizes under parent and adds them to the
		/// shared totals as it goes; it returns 0 as soon as cancellation is seen, so a partial
		/// subtotal is discarded.
		/// </summary>
		private long GetFilesSizeInFolder(BackupFolder parent, BackgroundWorker e)
		{
			long size = 0L;
			if (!parent.ItemsFetched)
			{
				// Unfetched folders are loaded first; a null result is logged below and counts as
				// 0 bytes.
				parent = Communication.CommunicationManager.GetFolderContent(parent);
			}
			if (e.CancellationPending)
			{
				return 0L;
			}
			if (parent != null)
			{
				RestoreSelections restoreSelections = new RestoreSelections
				{
					RestoreFilesFilter = RestoreFilesFilter
				};
				bool? replaceFiles = false;
				// Invoke blocks the worker until the UI thread has read the checkbox, since WPF
				// controls can only be read on their own thread.
				cbReplace.Dispatcher.Invoke(delegate
				{
					replaceFiles = cbReplace.IsChecked;
				});
				foreach (BackupFile file in restoreSelections.ApplyFilesFilter(parent.Files))
				{
					if (e.CancellationPending)
					{
						return 0L;
					}
					if (Exceptions != null && Exceptions.Any((string x) => file.RemotePath.Equals(x)))
					{
						continue;
					}
					MaxPathLength = Math.Max(file.Path.Length, MaxPathLength);
					// Sizes are added as absolute values, so a negative size still counts as
					// positive bytes.
					SelectedFilesSize += Math.Abs(file.Size);
					size += Math.Abs(file.Size);
					SelectedFilesCount++;
					AddLengthInDictionary(file.Path.Length, Path.GetDirectoryName(string.Concat(file.Path.Split(Path.GetInvalidFileNameChars()))).Length);
				}
				// Queues a progress update after each folder's own files, before its subfolders
				// are walked.
				base.Dispatcher.BeginInvoke(SetRestoreFileSize);
				foreach (BackupFolder subfolder in restoreSelections.ApplyFoldersFilter(parent.Children))
				{
					if (e.CancellationPending)
					{
						return 0L;
					}
					// Subfolders are skipped on a substring match of RemotePath, unlike the exact
					// match used for files.
					if (Exceptions == null || !Exceptions.Any((string x) => subfolder.RemotePath.Contains(x)))
					{
						size += GetFilesSizeInFolder(subfolder, e);
					}
				}
			}
			else
			{
				LogWriter.LogEntry("Folder content NULL in RestoreControl.GetFilesSizeInFolder ", LogDetailLevel.Breaks);
			}
			return size;
		}

		private void btnRestore_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				List<BackupFile> selectedFilesToRestore = new List<BackupFile>();
				List<BackupFolder> selectedFoldersToRestore = new List<BackupFolder>();
				// Restore-all fetches the top-level folders by asking for the content of an empty
				// path on this device.
				if (rbRestoreAll.IsChecked ?? false)
				{
					BackupFolder allParent = new BackupFolder
					{
						DeviceId = Configuration.CurrentUserConfiguration.PersonalAccountSettings.DeviceId,
						Path = string.Empty
					};
					allParent = Communication.CommunicationManager.GetFolderContent(allParent);
					if (allParent != null && allParent.Children != null)
					{
						selectedFoldersToRestore = allParent.Children;
					}
					RestoreFilesFilter = RestoreFilesFilter.OnlyExisting;
				}
                else if (rbRestoreSelected.IsChecked ?? false)
                {
                    selectedFilesToRestore = SelectedFiles.Select((KeyValuePair<string, BackupFile> s) => s.Value).ToList();
                    selectedFoldersToRestore.AddRange(SelectedFolders.Select((KeyValuePair<string, BackupFolderTreeItem> s) => s.Value).ToList());
                }
				if (selectedFilesToRestore.Count == 0 && selectedFoldersToRestore.Count == 0)
				{
					CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("ErrorNoSelectedFilesForRestore"), CommonEvents.DialogType.Error);
					return;
				}
				// DateTime.MinValue is passed whenever "restore from date" is not checked or no
				// date was chosen.
				DateTime dateVersion = rbRestoreFromDate.IsChecked == true && SelectedDateTimeToRestore.HasValue ? SelectedDateTimeToRestore.Value : DateTime.MinValue;
				// A running backup is cancelled to make way for the restore; if a restore is
				// already running the click is ignored without a message.
				if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ServiceStatus.BackupingFiles)
				{
					Communication.CommunicationManager.CancelBackup();
				}
				else if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ServiceStatus.RestoringFiles)
				{
					return;
				}
				if (string.IsNullOrEmpty(SelectedRestorePath))
				{
					// For original locations each drive's total is compared to that drive's free
					// space; answering Cancel (false) aborts the restore.
					if (_fileSizesByDrive.Any((KeyValuePair<string, long> dr) => dr.Value > GetDriveFreeSpace(dr.Key)) && new DialogWindow().ShowDialog(DictionaryHelper.TryGetDictionaryLine("RestoreNotFreeSpace"), CommonEvents.DialogType.Warning, showDontAskMe: false, DictionaryHelper.TryGetDictionaryLine("GeneralOk"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel")) == false)
					{
						return;
					}
				}
				else if (SelectedFilesSize > _freeSpace && new DialogWindow().ShowDialog(DictionaryHelper.TryGetDictionaryLine("RestoreNotFreeSpace"), CommonEvents.DialogType.Warning, showDontAskMe: false, DictionaryHelper.TryGetDictionaryLine("GeneralOk"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel")) == false)
				{
					return;
				}
				// ExternalDriveIsNotExists returns true when every path's drive is present, so the
				// warning appears only when some drive is missing.
				if (rbRestoreSelected.IsChecked == true && rbRestoreToOriginal.IsChecked == true && !ExternalDriveIsNotExists(selectedFilesToRestore, selectedFoldersToRestore) && new DialogWindow().ShowDialog(DictionaryHelper.TryGetDictionaryLine("ExternalDriveIsNotInserted"), CommonEvents.DialogType.Warning, showDontAskMe: false, DictionaryHelper.TryGetDictionaryLine("GeneralOk"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel")) == false)
				{
					return;
				}
				// When originals are not replaced, 22 characters are reserved in the full-path
				// limit; with replace checked nothing is reserved.
				int endLength = 22;
				if (cbReplace.IsChecked ?? false)
				{
					endLength = 0;
				}
				int filesWithTooLongPath = 0;
				// Only selected items are checked for long paths; restore-all leaves the count at
				// 0.
				if (rbRestoreSelected.IsChecked == true && rbRestoreToOriginal.IsChecked == true)
				{
					filesWithTooLongPath = FilesWithTooLongPath(0, endLength);
				}
				if (rbRestoreSelected.IsChecked == true && rbRestoreSelectedPath.IsChecked == true)
				{
					filesWithTooLongPath = FilesWithTooLongPath(SelectedRestorePath.Length, endLength);
				}
				if (filesWithTooLongPath > 0 && new DialogWindow().ShowDialog(string.Format(DictionaryHelper.TryGetDictionaryLine("RestoreFileTooLongName"), filesWithTooLongPath), CommonEvents.DialogType.Warning, showDontAskMe: false, DictionaryHelper.TryGetDictionaryLine("GeneralOk"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel")) == false)
				{
					return;
				}
				RestoreSelections restoreSelections = new RestoreSelections
				{
					SelectedFolders = selectedFoldersToRestore,
					SelectedFiles = selectedFilesToRestore,
					Exceptions = Exceptions,
					RestorePath = SelectedRestorePath,
					RewriteOriginal = (cbReplace.IsChecked == true),
					Date = dateVersion,
					RestoreFilesFilter = RestoreFilesFilter
				};
				// Waits for a running size worker, pumping the dispatcher at Background priority
				// so its queued UI callbacks can run, with a 100 ms sleep between checks.
				if (_calculatingWorker != null && _calculatingWorker.IsBusy)
				{
					_calculatingWorker.CancelAsync();
					while (_calculatingWorker != null && _calculatingWorker.IsBusy)
					{
						base.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
						Thread.Sleep(100);
					}
				}
				RestoreManager.StartRestore(restoreSelections);
				// Reset runs only after the restore has been handed off and before the event
				// fires, so subscribers see an empty selection.
				Reset();
				if (StartRestoreButtonClick != null)
				{
					StartRestoreButtonClick();
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in restore click: " + (ex?.ToString()), LogDetailLevel.Breaks);
			}
		}

		/// <summary>
		/// Returns true only when the drive prefix of every file and folder path is in the
		/// available list; it stops at the first path whose prefix is missing.
		/// </summary>
		private bool ExternalDriveIsNotExists(List<BackupFile> backupFiles, List<BackupFolder> backupFolders)
		{
			List<DiskInfo> physicalDrives = DiskManager.GetDrives();
			List<string> availableDrives = new List<string>();
			foreach (DiskInfo drive in physicalDrives)
			{
				// Removable drives are listed as SerialNumber plus ":", fixed drives as DiskName
				// with backslashes removed.
				if (drive.DiskType == DriveType.Removable)
				{
					availableDrives.Add(drive.SerialNumber + ":");
				}
				if (drive.DiskType == DriveType.Fixed)
				{
					availableDrives.Add(drive.DiskName.Replace("\\", ""));
				}
			}
			if (backupFiles != null && backupFiles.Count > 0)
			{
				foreach (BackupFile backupFile in backupFiles)
				{
					// The prefix runs up to and including the first colon: "D:\Docs\a.txt" gives
					// "D:"; a path with no colon gives "".
					if (!availableDrives.Contains(backupFile.Path.Substring(0, backupFile.Path.IndexOf(':') + 1)))
					{
						return false;
					}
				}
			}
			if (backupFolders != null && backupFolders.Count > 0)
			{
				foreach (BackupFolder backupFolder in backupFolders)
				{
					if (!availableDrives.Contains(backupFolder.Path.Substring(0, backupFolder.Path.IndexOf(':') + 1)))
					{
						return false;
					}
				}
			}
			return true;
		}

		private static long GetDriveFreeSpace(string root)
		{
			try
			{
				return new DriveInfo(root).TotalFreeSpace;
			}
			catch (IOException)
			{
				// A root that raises IOException reports unlimited space, so it never triggers the
				// free-space warning.
				return long.MaxValue;
			}
		}

		private void Reset()
		{
			SelectedFolders.Clear();
			SelectedFiles.Clear();
			SelectedFilesSize = 0L;
			SelectedFilesCount = 0;
			Exceptions = null;
			RestoreFilesFilter = RestoreFilesFilter.Nothing;
			calBackupDate.SelectedDates.Clear();
			// Going through the property setter also hides the path display and checks the
			// original-location option.
			SelectedRestorePath = string.Empty;
			tbSlectedFolders.Text = string.Empty;
			tbFileName.Text = string.Empty;
			tbSelectedPath.Text = (tbSelectedPathEnd.Text = string.Empty);
			tbSelectedSize.Text = string.Empty;
			tbSelectedPath.Visibility = (tbSelectedPathEnd.Visibility = (tbSelectedSize.Visibility = Visibility.Collapsed));
		}

		public void SetRestoreFileSizeLoading(bool loading)
		{
			tbSlectedFolders.Text = (loading ? DictionaryHelper.TryGetDictionaryLine("RestoreSizeComputing") : "");
		}

		/// <summary>
		/// Shows one file's details and marks each of its version dates in the calendar; null
		/// clears that view and forces "latest".
		/// </summary>
		public void FileToRestoreSelected(BackupFile fileToRestore)
		{
			rbRestoreLatest.IsChecked = true;
			SetRestoreFileSizeLoading(loading: false);
			if (fileToRestore == null)
			{
				rbRestoreLatest.IsChecked = true;
				calBackupDate.SelectedDates.Clear();
				_fileToRestore = null;
				return;
			}
			_fileToRestore = fileToRestore;
			tbFileName.Text = DictionaryHelper.TryGetDictionaryLine("RestoreRestoreFile") + " " + _fileToRestore.Name;
			calBackupDate.SelectionMode = CalendarSelectionMode.MultipleRange;
			calBackupDate.SelectedDates.Clear();
			foreach (BackupFileVersion version in fileToRestore.Versions)
			{
				calBackupDate.SelectedDates.Add(version.Date);
			}
			// The calendar scrolls to the last date added, or to DateTime.MinValue's month when
			// there are no versions.
			calBackupDate.DisplayDate = calBackupDate.SelectedDates.LastOrDefault();
		}

		public void SetRestoreFileSize()
		{
			if (SelectedFilesCount > 0)
			{
				tbSlectedFolders.Text = string.Format(DictionaryHelper.TryGetDictionaryLine("RestoreSelectedFiles"), SelectedFilesCount, Functions.FormatSize2(SelectedFilesSize));
			}
			// A zero free space means no target path has been measured yet, so the red warning is
			// skipped.
			if (SelectedFilesSize > _freeSpace && _freeSpace != 0L)
			{
				tbSelectedPath.Foreground = Brushes.DarkRed;
				tbSelectedPathEnd.Foreground = new LinearGradientBrush(Brushes.DarkRed.Color, Brushes.Transparent.Color, 0.7);
				tbSelectedSize.Foreground = Brushes.DarkRed;
			}
		}

		private void btnSelectFilesAndFolders_Click(object sender, RoutedEventArgs e)
		{
			rbRestoreSelected.IsChecked = true;
			// Including deleted files means no filter; otherwise only files that still exist are
			// offered.
			RestoreFilesFilter = ((cbRestoreDeleted.IsChecked == true) ? RestoreFilesFilter.Nothing : RestoreFilesFilter.OnlyExisting);
			if (ChangeRestoreFilesAndFoldersButtonClick != null)
			{
				ChangeRestoreFilesAndFoldersButtonClick();
			}
		}

		private void btnSelectPath_Click(object sender, RoutedEventArgs e)
		{
			rbRestoreSelectedPath.IsChecked = true;
			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
			if (!string.IsNullOrEmpty(SelectedRestorePath))
			{
				dialog.SelectedPath = SelectedRestorePath;
			}
			// The dialog result is not checked; on cancel SelectedPath keeps its preset value, so
			// the earlier path survives.
			dialog.ShowDialog();
			SelectedRestorePath = dialog.SelectedPath;
		}

		private void rbRestoreLatest_Checked(object sender, RoutedEventArgs e)
		{
			// Checked events can fire while XAML is still loading, before later-named elements are
			// assigned.
			if (calBackupDate != null)
			{
				rbRestoreFromDate_Unchecked(new object(), e);
			}
		}

		private void rbRestoreToOriginal_Checked(object sender, RoutedEventArgs e)
		{
			if (tbSelectedPath != null)
			{
				tbSelectedPath.Text = "";
				tbSelectedPathEnd.Text = "";
				tbSelectedSize.Text = "";
				tbSelectedPath.Visibility = (tbSelectedPathEnd.Visibility = (tbSelectedSize.Visibility = Visibility.Collapsed));
			}
			SelectedRestorePath = string.Empty;
			SetRestoreFileSize();
		}

		private void RbRestoreSelectedPath_OnClick(object sender, RoutedEventArgs e)
		{
			// Choosing the custom-path option with no path yet opens the folder picker at once.
			if (rbRestoreSelectedPath.IsChecked == true && string.IsNullOrEmpty(SelectedRestorePath))
			{
				btnSelectPath_Click(null, null);
			}
		}

		private void rbRestoreFromDate_Checked(object sender, RoutedEventArgs e)
		{
			calBackupDate.SelectedDates.Clear();
			tbCalendarError.Text = "";
			if (_fileToRestore != null)
			{
				tbFileName.Text = DictionaryHelper.TryGetDictionaryLine("RestoreRestoreFile") + " " + _fileToRestore.Name;
				calBackupDate.SelectionMode = CalendarSelectionMode.MultipleRange;
				foreach (BackupFileVersion version in _fileToRestore.Versions)
				{
					calBackupDate.SelectedDates.Add(version.Date);
				}
			}
			// Tab 0 is the calendar and tab 1 the version list; the wider tab panel gets room by
			// narrowing the main grid's side margins.
			tcSelectedRestoreDate.SelectedIndex = 0;
			tcSelectedRestoreDate.Visibility = Visibility.Visible;
			gMain.Margin = new Thickness(60.0, 56.0, 55.0, 25.0);
		}

		private void rbRestoreFromDate_Unchecked(object sender, RoutedEventArgs e)
		{
			tcSelectedRestoreDate.Visibility = Visibility.Collapsed;
			gMain.Margin = new Thickness(80.0, 56.0, 75.0, 25.0);
		}

		private void btnBack_OnClick(object sender, RoutedEventArgs e)
		{
			calBackupDate.SelectionMode = CalendarSelectionMode.MultipleRange;
			calBackupDate.SelectedDates.Clear();
			// Rebuilds the calendar marks from the current file's versions and returns to tab 0.
			foreach (BackupFileVersion version in _fileToRestore.Versions)
			{
				calBackupDate.SelectedDates.Add(version.Date);
			}
			tcSelectedRestoreDate.SelectedIndex = 0;
		}

		private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				tbCalendarError.Text = "";
				// A date after the last backup, or no date at all, shows an error; a last backup
				// time of DateTime.MinValue disables the date limit.
				if ((Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime < calBackupDate.SelectedDate && Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime != DateTime.MinValue) || !calBackupDate.SelectedDate.HasValue)
				{
					tbCalendarError.Text = DictionaryHelper.TryGetDictionaryLine("BackupRestoreCalendarError") + Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime.ToShortDateString();
				}
				else if (_fileToRestore != null && tbCalendarError.Text == "" && _fileToRestore.Versions.Any((BackupFileVersion x) => x.Date.Date.Equals(calBackupDate.SelectedDate.Value.Date)))
				{
					tcSelectedRestoreDate.SelectedIndex = 1;
					SetVersionsList(_fileToRestore.Versions.Where((BackupFileVersion x) => x.Date.Date.Equals(calBackupDate.SelectedDate.Value.Date)).ToList());
				}
				else
				{
					SelectedDateTimeToRestore = calBackupDate.SelectedDate;
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception when changing day in calendar: " + (ex?.ToString()), LogDetailLevel.Breaks);
			}
		}

		private void SetVersionsList(List<BackupFileVersion> list)
		{
			// An empty list sends the view back to the calendar.
			if (!list.Any())
			{
				btnBack_OnClick(new object(), new RoutedEventArgs());
			}
			List<SelectedDateVersions> tmp = list.Select((BackupFileVersion x) => new SelectedDateVersions
			{
				Date = x.Date,
				Version = x.Number
			}).ToList();
			if (tmp.Count > 0)
			{
				// The newest entry in the list is preselected.
				tmp.LastOrDefault().IsChecked = true;
			}
			dgVersions.ItemsSource = tmp;
		}

		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			RadioButton rb = (RadioButton)sender;
			// Each version row's DataContext is its SelectedDateVersions, whose Date becomes the
			// restore date.
			SelectedDateTimeToRestore = ((SelectedDateVersions)rb.DataContext).Date;
		}

		private void rbRestoreAll_Checked(object sender, RoutedEventArgs e)
		{
			if (rbRestoreFromDate != null)
			{
				rbRestoreLatest.IsChecked = true;
				tbSlectedFolders.Text = "";
			}
		}

		private void rbRestoreSelected_Checked(object sender, RoutedEventArgs e)
		{
			SetRestoreFileSize();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			if (CancelRestoreButtonClick != null)
			{
				CancelRestoreButtonClick();
			}
		}

		private void LoadingBarTurnOn()
		{
			// Each call adds another animation; LoadingBarTurnOff removes all children at once.
			gLoading.Children.Add(new LoadingAnimation());
		}

		private void LoadingBarTurnOff()
		{
			gLoading.Children.Clear();
		}

		/// <summary>
		/// Pair of path lengths recorded per file for the long-path check.
		/// </summary>
		public class PathClass
		{
			public int FolderLength { get; set; }

			public int FullPathLenght { get; set; }

			public PathClass(int folderLenght, int fullPathLength)
			{
				FolderLength = folderLenght;
				FullPathLenght = fullPathLength;
			}
		}
	}
}
