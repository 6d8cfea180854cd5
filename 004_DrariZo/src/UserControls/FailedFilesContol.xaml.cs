/*
 * Lists files that failed during a backup or a restore in a data grid, and lets the user pick
 * entries whose backup records are to be deleted. Both Show methods replace _files with a fresh
 * list and fill it through CreateViewModel, which builds truncated display copies of each entry.
 * The backup view loads its errors from the SQLite store and shows the Path and DontBackup columns
 * that the restore view collapses. The per-row and select-all checkboxes set IsSelect on the items
 * in _files, and the OK handler reads those flags before raising CloseButtonClick. Exceptions in
 * the Show methods and in the checkbox and OK handlers are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common.Backup;
using Common.FileOperations;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Common.Util;

namespace DrariZo.UserControls
{
	public partial class FailedFilesContol : UserControl
	{
		/// <summary>
		/// Display copies bound to dgFiles; it holds the selection state through each item's
		/// IsSelect.
		/// </summary>
		private List<FilesStat> _files;

		public event EventHandler CloseButtonClick;

		public FailedFilesContol()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Appends to _files without creating it, so callers must assign a new list first. Only
		/// Name, Path and Error are copied from the source entries.
		/// </summary>
		private void CreateViewModel(List<FilesStat> list)
		{
			foreach (FilesStat filesStat1 in list)
			{
				FilesStat filesStat = new FilesStat("", 0L)
				{
					Name = filesStat1.Name,
					Path = filesStat1.Path
				};
				// Names longer than 25 characters keep their first 25 plus "...", so a
				// 30-character name shows as 28 characters; paths use a 28-character limit.
				if (filesStat.Name.Length > 25)
				{
					filesStat.ShortName = filesStat.Name.Substring(0, 25) + "...";
				}
				else
				{
					filesStat.ShortName = filesStat.Name;
				}
				if (filesStat.Path.Length > 28)
				{
					filesStat.ShortPath = filesStat.Path.Substring(0, 28) + "...";
				}
				else
				{
					filesStat.ShortPath = filesStat.Path;
				}
				// Takes the text after the last dot, so "report.final.pdf" gives "pdf"; a name
				// without a dot yields the whole name.
				filesStat.Extension = filesStat.Name.Split('.').LastOrDefault<string>();
				filesStat.ImagePath = Configuration.CurrentUserConfiguration.Extensions.GetIconNameByExtension(filesStat.Extension);
				// A null error becomes an empty string so that the length check below cannot fail.
				filesStat.Error = string.IsNullOrEmpty(filesStat1.Error) ? "" : filesStat1.Error;
				if (filesStat.Error.Length > 25)
				{
					filesStat.ShortError = filesStat.Error.Substring(0, 25) + "...";
				}
				else
				{
					filesStat.ShortError = filesStat.Error;
				}
				this._files.Add(filesStat);
			}
			this.dgFiles.ItemsSource = this._files;
		}

		public void ShowFailedRestoreFiles(List<FilesStat> list)
		{
			try
			{
				this._files = new List<FilesStat>();
				this.CreateViewModel(list);
				this.dgFiles.ColumnHeaderHeight = 20.0;
				this.tbMainTitle.Text = DictionaryHelper.TryGetDictionaryLine("FailedFilesTitle") + " (" + DictionaryHelper.TryGetDictionaryLine("BackupRestore").ToLower() + "): " + list.Count.ToString();
				this.dgtcName.Width = 250.0;
				// The restore view hides the DontBackup and Path columns and widens the Name
				// column to make up for them.
				this.dgtcDontBackup.Visibility = Visibility.Collapsed;
				this.dgtcPath.Visibility = Visibility.Collapsed;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: Could not show failed restore files:" + ex, LogDetailLevel.Error);
			}
		}

		public void ShowFailedBackupFiles()
		{
			try
			{
				List<ChangedFile> errorList = SQLiteHelper.GetErrorList(true, null, null);
				this.tbMainTitle.Text = DictionaryHelper.TryGetDictionaryLine("FailedFilesTitle") + ": " + errorList.Count.ToString();
				this.dgtcDontBackup.Visibility = Visibility.Visible;
				this.dgtcPath.Visibility = Visibility.Visible;
				// Each error record becomes a FilesStat built from its Path and Length, and keeps
				// its Error text for CreateViewModel to copy.
				List<FilesStat> list = errorList.Select<ChangedFile, FilesStat>(x => new FilesStat(x.Path, x.Length)
				{
					Error = x.Error
				}).ToList<FilesStat>();
				this._files = new List<FilesStat>();
				this.CreateViewModel(list);
				this.dgFiles.ItemsSource = this._files;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: Could not show failed backup files:" + ex, LogDetailLevel.Error);
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			if (CloseButtonClick == null)
				return;
			this.CloseButtonClick(sender, e);
		}

		/// <summary>
		/// Passes the Name of each selected entry to DeleteRecordsFromBackupCsv.
		/// </summary>
		private void BtnOk_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				DetectedFiles detectedFiles = new DetectedFiles(Configuration.CurrentUserConfiguration);
				if (this._files.Any<FilesStat>(x => x.IsSelect))
				{
					foreach (string fileName in this._files.Where<FilesStat>(x => x.IsSelect).Select<FilesStat, string>(x => x.Name))
						detectedFiles.DeleteRecordsFromBackupCsv(fileName, false);
				}
				this.CloseButtonClick(this, e);
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: Delete process is interrupted:" + ex, LogDetailLevel.Error);
				// Closes the panel even when the deletion fails, after logging the failure.
				this.CloseButtonClick(this, e);
			}
		}

		private void cbSelectAll_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				// Sets the flag on the existing objects; ToList yields a new list, and assigning
				// it to ItemsSource makes the grid rebind and show the change.
				this._files = this._files.Select<FilesStat, FilesStat>(x =>
				{
					x.IsSelect = true;
					return x;
				}).ToList<FilesStat>();
				this.dgFiles.ItemsSource = this._files;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: in cbSelectAll_Checked:" + ex, LogDetailLevel.Error);
			}
		}

		private void cbSelectAll_Unchecked(object sender, RoutedEventArgs e)
		{
			try
			{
				this._files = this._files.Select<FilesStat, FilesStat>(x =>
				{
					x.IsSelect = false;
					return x;
				}).ToList<FilesStat>();
				this.dgFiles.ItemsSource = this._files;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: in cbSelectAll_Unchecked:" + ex, LogDetailLevel.Error);
			}
		}

		private void cbRemoveFile_Unchecked(object sender, RoutedEventArgs e)
		{
			try
			{
				// The checkbox Tag holds the row's Path, which is the key used to find its entry.
				string str = (string)((CheckBox)sender).Tag;
				// If no entry matches, filesStat is null, so the next lines throw and the error is
				// logged.
				FilesStat filesStat = this._files.FirstOrDefault<FilesStat>(x => x.Path == str);
				int index = this._files.IndexOf(filesStat);
				filesStat.IsSelect = false;
				this._files[index] = filesStat;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: in cbRemoveFile_Unchecked:" + ex, LogDetailLevel.Error);
			}
		}

		/// <summary>
		/// Mirrors the unchecked handler but marks the entry as selected for deletion.
		/// </summary>
		private void cbRemoveFile_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				string str = (string)((CheckBox)sender).Tag;
				FilesStat filesStat = this._files.FirstOrDefault<FilesStat>(x => x.Path == str);
				int index = this._files.IndexOf(filesStat);
				filesStat.IsSelect = true;
				this._files[index] = filesStat;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Error: in cbRemoveFile_Checked:" + ex, LogDetailLevel.Error);
			}
		}
	}
}
