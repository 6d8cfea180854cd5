/*
 * Shows one page at a time of the largest backed-up files, optionally for one file type, in a grid
 * where entries can be deleted from the backup. ShowTopFiles sets the title and a loading
 * animation on the UI thread, then runs GetTopFiles on a BackgroundWorker. GetTopFiles fetches
 * pages through CommunicationManager.GetTop10 and drops other users' files with
 * RemoveOtherUserFiles, skipping forward past pages that come back empty. It fills the grid
 * through the Dispatcher. _currentPage and _fileType are shared by loading, paging and deletion,
 * so a deletion reloads the page the user was viewing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Common;
using Common.FileOperations;
using Common.Logger;
using static Common.CommonEvents;
using Communication;
using DrariZo.UserControls.CommonControls;
using Common.Localization;
using static Common.Systems.Configuration;
using LoadingControl.Control;
namespace DrariZo.UserControls
{
    /// <summary>
    ///     Interaction logic for TopFilesControl.xaml
    /// </summary>
    public partial class TopFilesControl : DialogContent
    {
        public event EventHandler CloseButtonClick;
        /// <summary>
        /// Replaced with a fresh list on every load and bound to the grid, so the grid never shows
        /// a list that is still being filled.
        /// </summary>
        List<FilesStat> _list = new List<FilesStat>();
        /// <summary>
        /// One-based page number passed to GetTop10; the next-page button and the empty-page
        /// skipping in GetTopFiles both advance it.
        /// </summary>
        private int _currentPage = 1;
        private string _fileType;
        /// <summary>
        /// Holds the following page, fetched ahead only to decide whether the next-page button
        /// stays visible.
        /// </summary>
        List<StatisticByType> _nextPage;
        public TopFilesControl()
        {
            InitializeComponent();
        }

        public void ShowTopFiles(string fileType)
        {
            // Stored so that BtnNextPage_OnClick and DeleteFile can reload with the same filter.
            _fileType = fileType;
            // UI elements are touched through BeginInvoke because DeleteFile calls this method
            // from a worker thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (fileType != null)
                {
                    Title = DictionaryHelper.TryGetDictionaryLine("BackupTop10_" + fileType);
                }
                else
                {
                    Title = Title = DictionaryHelper.TryGetDictionaryLine("Top10Title");
                }

                gLoading.Children.Add(new LoadingAnimation());
                // Kept disabled while loading so a second click cannot advance _currentPage during
                // a fetch; the finally block in GetTopFiles enables it again.
                btnNextPage.IsEnabled = false;
            }));
            var bg = new System.ComponentModel.BackgroundWorker();
            bg.DoWork += new System.ComponentModel.DoWorkEventHandler(GetTopFiles);
            bg.WorkerReportsProgress = true;
            bg.RunWorkerAsync(fileType);
        }

        void GetTopFiles(object obj, System.ComponentModel.DoWorkEventArgs args)
        {
            try
            {
                // Reset before any early return, so a failed or empty fetch leaves the previously
                // bound list in the grid.
                _list = new List<FilesStat>();
                string fileType = null;
                if (args.Argument != null)
                {
                    fileType = args.Argument.ToString();
                }

                // A null result is treated as a failed fetch: the method returns, and the finally
                // block still removes the loading animation.
                List<StatisticByType> result = CommunicationManager.GetTop10(fileType, _currentPage);
                if (result == null)
                {
                    return;
                }

                result = RemoveOtherUserFiles(result);
                // When filtering empties a page, later pages are fetched until one keeps at least
                // one entry. For example, if page 1 holds only other users' files and page 2 keeps
                // two, _currentPage ends at 2. An empty or null raw page stops the search.
                if (!result.Any())
                {
                    do
                    {
                        _currentPage++;
                        result = CommunicationManager.GetTop10(fileType, _currentPage);
                        if (result == null)
                        {
                            return;
                        }

                        if (!result.Any())
                        {
                            return;
                        }

                        result = RemoveOtherUserFiles(result);
                    } while (!result.Any());
                }

                if (_currentPage > 1 && !result.Any())
                {
                    _currentPage--;
                    result = CommunicationManager.GetTop10(fileType, _currentPage);
                }

                // The prefetched page is not filtered, so the button stays visible whenever the
                // server returns any entries for it.
                _nextPage = CommunicationManager.GetTop10(fileType, _currentPage + 1);

                if (_nextPage != null && _nextPage.Count == 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnNextPage.Visibility = Visibility.Hidden;
                    }));
                }

                foreach (StatisticByType sbt in result)
                {
                    var fileStat = new FilesStat(sbt.name, sbt.size);
                    fileStat.ImagePath =
                        CurrentUserConfiguration.Extensions.GetIconNameByExtension(
                            fileStat.Extension);
                    // Files under the users folder that belong to neither the current user nor the
                    // Public folder get IsSelect false. Every other file gets true.
                    if (sbt.name.StartsWith(FileHandler.UsersFolder) && !sbt.name.StartsWith(CurrentUserConfiguration.FileHandler.CurrentUserFolder))
                    {
                        if (!sbt.name.StartsWith(FileHandler.UsersFolder + "\\Public"))
                        {
                            fileStat.IsSelect = false;
                        }
                        else
                        {
                            fileStat.IsSelect = true;
                        }
                    }
                    else
                    {
                        fileStat.IsSelect = true;
                    }

                    _list.Add(fileStat);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (fileType != null)
                    {
                        Title = DictionaryHelper.TryGetDictionaryLine("BackupTop10_" + fileType);
                    }

                    dgFiles.ItemsSource = _list;
                }));
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in building datagrid of top files " + ex, LogDetailLevel.Low);
            }
            finally
            {
                // Runs after success, early return or exception alike, so the spinner is always
                // cleared and paging is re-enabled.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    gLoading.Children.Clear();
                    btnNextPage.IsEnabled = true;
                }));
            }
        }

        /// <summary>
        /// Modifies the passed list in place and returns the same instance. A file is removed when
        /// it lies under the users folder but not under the current user's folder or the parent of
        /// the common Documents folder. Each prefix test includes the trailing backslash and
        /// ignores case.
        /// </summary>
        private List<StatisticByType> RemoveOtherUserFiles(List<StatisticByType> result)
        {
            DirectoryInfo userRoot = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            string usersRoot = userRoot.Parent.FullName;

            List<int> indexList = new List<int>();//existing indexes that will be deleted
            int index = 0;
            foreach (var stat in result)
            {
                //check if file from other users directories
                if (stat.name.StartsWith(FileHandler.UsersFolder + "\\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !stat.name.StartsWith(
                        CurrentUserConfiguration.FileHandler.CurrentUserFolder + "\\", StringComparison.OrdinalIgnoreCase) &&
                    !stat.name.StartsWith(usersRoot + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Indexes are collected in ascending order. Removing during the foreach would
                    // invalidate the enumerator.
                    indexList.Add(index);
                }

                index++;
            }

            if (indexList.Count > 0)
            {
                int removed = 0;
                foreach (int i in indexList)
                {
                    // Each earlier removal shifts later items down by one. For example, indexes 1
                    // and 3 become RemoveAt(1) and then RemoveAt(2).
                    result.RemoveAt(i - removed);
                    removed++;
                }
            }

            return result;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseButtonClick != null)
            {
                CloseButtonClick(sender, e);
            }
        }

        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            DialogWindow d = new DialogWindow();
            // The confirmation is skipped once the user has chosen not to be asked again. In that
            // case the deletion proceeds at once.
            if (CurrentUserConfiguration.PersonalSettings.ShowRemoveFileDialog)
            {
                if (d.ShowDialog(DictionaryHelper.TryGetDictionaryLine("RemoveFileDialog"), DialogType.TwoButtons, true, DictionaryHelper.TryGetDictionaryLine("GeneralDelete"), DictionaryHelper.TryGetDictionaryLine("GeneralCancel")) != true)
                {
                    return;
                }
            }

            if (d.DontAskMeAgain)
            {
                CurrentUserConfiguration.PersonalSettings.ShowRemoveFileDialog = false;
                CurrentUserConfiguration.PersonalSettings.SaveOther();
            }
            // This animation is cleared by the finally block of the GetTopFiles run that
            // DeleteFile starts.
            gLoading.Children.Add(new LoadingAnimation());
            var bg = new System.ComponentModel.BackgroundWorker();
            bg.DoWork += new System.ComponentModel.DoWorkEventHandler(DeleteFile);
            bg.WorkerReportsProgress = true;
            // The button's Tag carries the FilesStat of its row, which DeleteFile casts back.
            bg.RunWorkerAsync(((Button)sender).Tag);
        }

        void DeleteFile(object obj, System.ComponentModel.DoWorkEventArgs args)
        {
            try
            {
                var s = (FilesStat)args.Argument;

                // The path is recorded with the extension settings before the server-side delete,
                // and the settings are then saved.
                CurrentUserConfiguration.Extensions.AddFilePathToInclude(s.FullName);
                CommunicationManager.DeleteFilesByPath(new List<string>() { s.FullName });

                CommunicationManager.SaveBackupSettings();
                // Waits a second before reloading, so the reloaded list is fetched after the
                // delete and settings calls.
                System.Threading.Thread.Sleep(1000);
                // Reloads the same page and filter; the grid and title updates inside are
                // marshalled to the UI thread.
                ShowTopFiles(_fileType);
                CommonEvents.FireUpdateStat();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in TopFilesCtrl.DeleteFile: {0}", ex), LogDetailLevel.Medium);
            }
        }

        private void BtnNextPage_OnClick(object sender, RoutedEventArgs e)
        {
            // Advances one page; GetTopFiles may move further forward if this page holds only
            // other users' files.
            _currentPage++;
            btnNextPage.IsEnabled = false;
            ShowTopFiles(_fileType);
        }
    }
}
