/*
 * Lets the user pick backed-up folders and files to restore from a lazily loaded tree. A
 * background worker fetches the top level of the backup from the server through
 * CommunicationManager and replaces external-drive names. It then builds TreeViewItems on the UI
 * thread through the Dispatcher. Each folder node gets a null placeholder child, and expanding it
 * loads the real children on another worker. Choices live in three shared collections: whole
 * folders, single files, and exceptions (paths unticked beneath a selected folder). The file
 * checkbox handlers, and ChangeFolder while the control is loaded, keep these collections up to
 * date. A filter combo can hide items marked ToDelete, and a small Documents/Desktop menu walks or
 * loads the tree down to that folder and ticks it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Backup;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Localization;
using static Common.Systems.Configuration;
using Common.Util;

using Communication;

using LoadingControl.Control;


namespace DrariZo.UserControls.CommonControls

{
    public partial class RestoreFileSelectionControl
    {
        /// <summary>
        /// Root of the backed-up tree. FillTree fills it on a worker, its children become the
        /// top-level nodes, and Reset walks those children to clear their selection state.
        /// </summary>
        private BackupFolderTreeItem    _backedUpTree     = new BackupFolderTreeItem();

        /// <summary>
        /// Folders chosen for restore, keyed by RemotePath. A folder entry stands for its whole
        /// subtree, so ChangeFolder removes separate entries for descendant files and exceptions
        /// when the folder is ticked.
        /// </summary>
        private Dictionary<string, BackupFolderTreeItem> _foldersSelected  = new Dictionary<string, BackupFolderTreeItem>();
        /// <summary>
        /// Files chosen one by one, keyed by RemotePath. AddFile only adds here when the parent
        /// folder is not fully checked, because a checked parent already covers the file.
        /// </summary>
        private Dictionary<string, BackupFile>           _filesSelected    = new Dictionary<string, BackupFile>();

        /// <summary>
        /// RemotePaths unticked beneath a selection; they subtract from a folder choice. Ticking
        /// such a path again removes it from here instead of adding a new selection.
        /// </summary>
        private HashSet<string>         _exceptions       = new HashSet<string>();
        /// <summary>
        /// Worker for the first FillTree run. SetRestoreFilesFilter swaps in a fresh worker for
        /// menu refreshes so that FillTree, which stays attached to this one, does not run again.
        /// </summary>
        private BackgroundWorker        _backgroundWorker = new BackgroundWorker();

        /// <summary>
        /// Snapshot of external drives taken when the control is created. SetNamesForExternalDrives
        /// uses it to turn serial-number folder names into drive letters and labels.
        /// </summary>
        private List<DiskInfo> UsbList = DiskManager.GetCurrentExternalHD();

        /// <summary>
        /// Current view filter, read by ProcessTreeItemVisibility, FillMenuInUI and
        /// FolderCheckBoxChecked.
        /// </summary>
        public RestoreFilesFilter RestoreFilesFilter { get; set; }

        public event EventHandler CloseButtonClick;
        public event EventHandler SelectButtonClick;

        /// <summary>
        /// Get the list of file reference paths with their BackupFile object so the caller can select the ones
        /// with IsSelected == true and send them to client local service and start restore.
        /// </summary>
        public Dictionary<string, BackupFolderTreeItem> FoldersSelected { get { return _foldersSelected; } }
        /// <summary>
        /// These getters hand out the live collections themselves, so callers see later changes and
        /// any edits they make change the control's own state.
        /// </summary>
        public Dictionary<string, BackupFile> FilesSelected { get { return _filesSelected; } }
        public HashSet<string> Exceptions { get { return _exceptions; } }

        /// <summary>
        /// No-op that Refresh sends through Dispatcher.Invoke at Render priority. Invoke blocks
        /// until it has run, so queued work of that priority or higher is processed first.
        /// </summary>
        public Action EmptyDelegate = delegate () { };
        public RestoreFileSelectionControl()
        {
            InitializeComponent();

            // The collection must exist before MenuList binds to it on the next line.
            TheList = new System.Collections.ObjectModel.ObservableCollection<BoolStringClass>();

            MenuList.ItemsSource = TheList;

            // The control is its own binding source, so the XAML can bind to TheList and other
            // members.
            DataContext = this;

            // Default view hides items marked ToDelete; see ProcessTreeItemVisibility.
            RestoreFilesFilter = RestoreFilesFilter.RestorableFiles;
            FolderSelectionTree.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));

            Init();
        }


        /// <summary>
        /// Prepares the RestoreFileSelectionControl for usage.
        /// </summary>
        public void Init()
        {
            // Clears existing top-level nodes so that running Init again does not duplicate them.
            if (FolderSelectionTree.Items != null)
                FolderSelectionTree.Items.Clear();

            // The spinner stays up until FillTreeInUI, queued by FillTree, clears it.
            LoadingBarTurnOn();

            // RunWorkerAsync requires the worker to be idle; it throws InvalidOperationException
            // while a previous run is still busy.
            _backgroundWorker.DoWork += FillTree;
            _backgroundWorker.RunWorkerAsync();
        }
        #region 1.Fill Tree

        /// <summary>
        /// Runs on the worker thread: loads the root from the server, renames drives, queues the
        /// tree build on the UI thread, then rebuilds the menu.
        /// </summary>
        public void FillTree(object sender, DoWorkEventArgs e)
        {
            // Fills the root's Children from the server; on failure the root is only logged about
            // and left empty.
            GetBackedUpFolder(_backedUpTree);

            if (UsbList != null && UsbList.Count > 0)
            {
                SetNamesForExternalDrives(_backedUpTree);
            }

            // TreeViewItems must be created on the UI thread. BeginInvoke does not wait, so
            // FillMenu below starts while the tree build may still be queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FillTreeInUI(_backedUpTree);
            }));

            // Called directly with null arguments; FillMenu does its own dispatching for UI work.
            FillMenu(null, null);
        }

        /// <summary>
        /// Creates one node per top-level child and adds a null placeholder so the expander arrow
        /// shows. Folder_Expanded swaps the placeholder for real children on first expansion.
        /// </summary>
        public void FillTreeInUI(BackupFolderTreeItem backedUpTree)
        {
            if (backedUpTree.Children != null)
            {
                foreach (BackupFolderTreeItem bi in backedUpTree.Children)
                {
                    var tvi = new TreeViewItem
                    {
                        DataContext = bi,
                        Header = bi.Name
                    };

                    tvi.Items.Add(null);
                    // Folder_Expanded unsubscribes itself, so each node loads its children only
                    // once.
                    tvi.Expanded += Folder_Expanded;
                    FolderSelectionTree.Items.Add(tvi);
                    // Applies the current filter to the new node straight away.
                    ProcessTreeItemVisibility(tvi);
                }
            }

            // The spinner goes off even when the root has no children.
            LoadingBarTurnOff();
        }

        /// <summary>
        /// Top-level names from the server are matched against drive serial numbers after stripping
        /// colons. For example, a name equal to a drive's SerialNumber plus ":" becomes that
        /// drive's DiskName with ":\" shortened to ":", plus its label, giving something like "E:
        /// Data".
        /// </summary>
        private void SetNamesForExternalDrives(BackupFolderTreeItem folder)
        {
            if (folder != null && folder.Children != null && folder.Children.Count > 0)
            {
                foreach (BackupFolder backupFolder in folder.Children)
                {
                    int usbListIndex = UsbList.FindIndex(x => x.SerialNumber == backupFolder.Name.Replace(":", ""));
                    if (usbListIndex != -1)
                    {
                        // Only matched names change; unmatched folders keep the name the server
                        // sent.
                        backupFolder.Name = UsbList[usbListIndex].DiskName.Replace(":\\", ":") + " " + UsbList[usbListIndex].VolumeLabel;
                    }
                }
            }

            // Re-sorts by name because the renamed drives no longer follow the original order.
            if (folder.Children != null)
                folder.Children = folder.Children.OrderBy(c => c.Name).ToList();
        }
        #endregion

        /// <summary>
        /// Skips the server call when the folder already reports ItemsFetched, so calling this
        /// right after GetBackedUpFolder costs nothing once data is present.
        /// </summary>
        private void FillFilesFromServer(BackupFolderTreeItem folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            if (!folder.ItemsFetched)
                GetBackedUpFolder(folder);
        }
        /// <summary>
        /// Tick and untick both go to SetFileState, which reads IsChecked to decide what to do.
        /// </summary>
        private void FileCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SetFileState(sender);
        }

        private void FileCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SetFileState(sender);
        }
        /// <summary>
        /// Ignores senders that are not CheckBoxes and boxes not bound to a BackupFile. A null
        /// (indeterminate) IsChecked is treated as unticked and goes to RemoveFile.
        /// </summary>
        private void SetFileState(object sender)
        {
            if (!(sender is CheckBox cb))
                return;

            if ((cb.DataContext is BackupFile bf))
            {
                if (cb.IsChecked != null && cb.IsChecked.Value)
                    AddFile(bf);
                else
                    RemoveFile(bf);
            }
        }
        /// <summary>
        /// If the file was an exception under a selected folder, dropping the exception is enough
        /// to restore it. Otherwise it is recorded on its own only when its parent is not fully
        /// checked. Example: with C:\a selected and C:\a\b.txt earlier unticked, ticking b.txt only
        /// removes the exception.
        /// </summary>
        public void AddFile(BackupFile file)
        {
            file.IsSelected = true;

            var parentFolder = (BackupFolderTreeItem)file.ParentFolder;

            if (_exceptions.Contains(file.RemotePath))
                _exceptions.Remove(file.RemotePath);

            else if (parentFolder != null && !(parentFolder.IsChecked == true) && !_filesSelected.ContainsKey(file.RemotePath))
                _filesSelected.Add(file.RemotePath, file);

            // is last item. all of the siblings are selected.
            // update parent. who recursively makes parents full check or indetermine
            if (parentFolder == null || parentFolder.IsChecked == true)
                return;

            // The static flag is turned off while the parent recomputes its tri-state from its
            // children, and turned back on afterwards; it affects every BackupFolderTreeItem while
            // it is off.
            BackupFolderTreeItem.SelectionMode = false;
            parentFolder.VerifyCheckState();
            BackupFolderTreeItem.SelectionMode = true;
        }

        /// <summary>
        /// A file that was selected on its own is simply dropped. Any other file is recorded as an
        /// exception, whether or not an ancestor is selected, and then the parent's tri-state is
        /// recomputed.
        /// </summary>
        public void RemoveFile(BackupFile file)
        {
            file.IsSelected = false;

            var parentFolder = (BackupFolderTreeItem)file.ParentFolder;

            var addException = true;

            if (_filesSelected != null && _filesSelected.ContainsKey(file.RemotePath))
            {
                _filesSelected.Remove(file.RemotePath);
                addException = false;
            }

            if (addException && !_exceptions.Contains(file.RemotePath))
            {
                _exceptions.Add(file.RemotePath);
            }

            BackupFolderTreeItem.SelectionMode = false;

            parentFolder.VerifyCheckState();

            BackupFolderTreeItem.SelectionMode = true;
        }

        /// <summary>
        /// Runs on FileManager.FolderSelectionChanged2 while the control is loaded; addToBackup is
        /// true for a tick. Ticking records the folder unless it was an exception. Unticking
        /// removes it and its selected descendants, or, under a selected ancestor, records it as an
        /// exception. In both cases the separate entries for descendant files and exceptions are
        /// then dropped, because the folder's own state now governs its subtree.
        /// </summary>
        private void ChangeFolder(BackupFolderTreeItem folder, bool addToBackup)
        {
            // start a bit of a crazy block of logic
            // TL; DR
            // Your selections of folders, files and exceptions are maintained
            // here. This logic decide how data-storage dictionaries are updated
            // together with the CheckBoxes seen on the UI



            if (folder == null || string.IsNullOrEmpty(folder.Name))
                return;

            // The trailing backslash makes prefix tests match only descendants: "C:\a\" matches
            // "C:\a\x.txt" but not "C:\ab\x.txt".
            var pathStart = folder.RemotePath;

            if (!pathStart.EndsWith(@"\"))
                pathStart += @"\";


            // Ticking: an excepted folder under a selected ancestor only loses its exception.
            // Otherwise it is added if enabled and not already present.
            if (addToBackup)
            {
                // Backing up this folder
                if (_exceptions.Contains(folder.RemotePath))
                    _exceptions.Remove(folder.RemotePath);

                else if (folder.IsEnabled && !_foldersSelected.ContainsKey(folder.RemotePath))
                    _foldersSelected.Add(folder.RemotePath, folder);
            }
            else
            {
                //remove folder from the back up chain list
                if (_foldersSelected != null && _foldersSelected.ContainsKey(folder.RemotePath))
                {
                    // Removing a selected folder also drops every selected folder and file whose
                    // RemotePath starts with pathStart.
                    _foldersSelected.Remove(folder.RemotePath);

                    // clean the folders first. Remove them completely.
                    var folderSelect = _foldersSelected.Where(backupFolderTreeItem =>
                        backupFolderTreeItem.Value.RemotePath.StartsWith(pathStart)).ToList();

                    foreach (var backupFolderTreeItem in folderSelect)
                        _foldersSelected.Remove(backupFolderTreeItem.Value.RemotePath);


                    // clean the files. Remove them completely.
                    var filesSelect = _filesSelected.Where(backupFolderTreeItem => backupFolderTreeItem.Value.RemotePath.StartsWith(pathStart)).ToList();

                    foreach (var backupFolderTreeItem in filesSelect)
                        _filesSelected.Remove(backupFolderTreeItem.Value.RemotePath);


                    // clean the exceptions
                    foreach (var excpt in _exceptions.ToList())
                    {
                        if (excpt.StartsWith(folder.RemotePath))
                            _exceptions.Remove(folder.RemotePath);
                    }


                    // and that new procedure resulting with an indetermine/semi_checked tri-state.
                }

                else if (IsParentSelected(folder) && !_exceptions.Contains(folder.RemotePath))
                    _exceptions.Add(folder.RemotePath);

                // clean all internal folders and file lists
                // If you don't do this, ~ghost~ file selections will remain active.
                // with different check states if you select folders.

                if (_foldersSelected != null && _foldersSelected.Count > 0)
                {
                    // Second sweep of descendant folder selections, also reached when the folder
                    // was only made an exception. Keys are collected first because a Dictionary
                    // cannot change while it is being enumerated.
                    var remove = new List<string>();

                    foreach (var folders in _foldersSelected)
                    {
                        if (folders.Key.StartsWith(pathStart))
                            remove.Add(folders.Key);
                    }


                    foreach (var item in remove)
                    {
                        if (_foldersSelected.ContainsKey(item))
                            _foldersSelected.Remove(item);
                    }

                }
            }

            // Applies to ticks and unticks alike. Example: ticking C:\a while C:\a\x.txt sits in
            // _filesSelected removes that entry, since the folder now covers it. ToList takes a
            // snapshot so removal inside the loop is allowed.
            if (_filesSelected != null && _filesSelected.Count > 0)
            {
                foreach (var fileRemote in _filesSelected.Where(file => file.Value.RemotePath.StartsWith(pathStart)).Select(file => file.Key).ToList())
                {
                    if (_filesSelected.ContainsKey(fileRemote))
                        _filesSelected.Remove(fileRemote);
                }
            }


            // cleaning the exception list.
            if (_exceptions.Count > 0)
            {
                // Likewise, ticking C:\a clears an exception such as C:\a\b, so the whole subtree
                // is restored again.
                foreach (var item in _exceptions.Where(excpt => excpt.StartsWith(pathStart)).ToList())
                {
                    if (_exceptions.Contains(item))
                        _exceptions.Remove(item);
                }
            }
        }

        /// <summary>
        /// Climbs the ParentFolder chain and returns true as soon as an ancestor's RemotePath is in
        /// _foldersSelected. It stops at an ancestor with no parent or an empty Path, such as the
        /// root, which has none.
        /// </summary>
        private bool IsParentSelected(BackupFolder folder)
        {
            if (folder.ParentFolder != null && !String.IsNullOrEmpty(folder.ParentFolder.Path))
            {
                if (_foldersSelected != null && _foldersSelected.ContainsKey((folder.ParentFolder).RemotePath))
                    return true;

                return IsParentSelected(folder.ParentFolder);
            }
            else
                return false;
        }
        #region Bused Up Files
        /// <summary>
        /// Static and called from worker threads. It takes the folder's own data if already
        /// fetched, otherwise the server's. It leaves the folder untouched on a null or empty
        /// result. It rebuilds Children as tree wrappers linked to the folder, copies a definite
        /// check state down, and sorts by name. Every exception is logged, not rethrown, so callers
        /// may get an unchanged or partly filled folder.
        /// </summary>
        private static void GetBackedUpFolder(BackupFolderTreeItem folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            LogWriter.LogEntry("1) Get items for backed up folder:" + folder.Path, LogDetailLevel.Normal);

            try
            {
                BackupFolder backedUpContent = folder.ItemsFetched ? folder : CommunicationManager.GetFolderContent(folder);

                if (backedUpContent == null)
                {
                    LogWriter.LogEntry(@"Server could not get backed up items, value:", LogDetailLevel.Exception);

                    return;
                }

                // A result with neither subfolders nor files is logged and returns early, so no
                // Children are built for it.
                if (!backedUpContent.Children.Any() && !backedUpContent.Files.Any())
                {
                    LogWriter.LogEntry("No backed up files or folders in server.", LogDetailLevel.Normal);

                    return;
                }

                List<BackupFolder> lstFolders = backedUpContent.Children;

                // For a non-admin viewing the users folder, only the current user's folder and the
                // parent of the shared documents folder are kept.
                if (!Values.IsAdmin && String.Equals(folder.Path, FileHandler.UsersFolder, StringComparison.OrdinalIgnoreCase))
                {
                    var commonDocument = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));

                    // The parent of the shared documents folder, for example
                    // C:\Users\Public\Documents gives C:\Users\Public.
                    string commonDocumentFolder = commonDocument.Parent.FullName;

                    // Indexes are collected first and removed afterwards, because the list cannot
                    // change during the foreach.
                    var cleanList = new List<int>();
                    var index = 0;

                    foreach (var child in lstFolders)
                    {
                        if (!String.Equals(child.Path, Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.CurrentUserFolder, StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(child.Path, commonDocumentFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            cleanList.Add(index);
                        }

                        index++;
                    }

                    if (cleanList.Count > 0)
                    {
                        var delIndex = 0;

                        foreach (var deleteIndex in cleanList)
                        {
                            // Each earlier removal shifts later items one place left, so the count
                            // already removed is subtracted. Example: [A,B,C,D] with cleanList
                            // [0,2,3] removes at 0, 1, 1 and leaves [B]. The list is the fetched
                            // Children list itself, changed in place.
                            lstFolders.RemoveAt(deleteIndex - delIndex);
                            delIndex++;
                        }
                    }
                }

                try
                {
                    var childrenList = lstFolders;

                    // childrenList still refers to the previous list, so replacing folder.Children
                    // here does not affect the loop below.
                    folder.Children = new List<BackupFolder>();

                    foreach (var child in childrenList)
                    {
                        var childToTree = BackupFolderTreeItem.FromBackUpFolder(child);
                        childToTree.ParentFolder = folder;

                        // Only a definite true or false is copied down to the new child wrappers;
                        // an indeterminate folder leaves them as FromBackUpFolder made them.
                        if(folder.IsChecked != null)
                        { 
                            childToTree.SetCheckStateDirectly(folder.IsChecked);
                        }

                        folder.Children.Add(childToTree);
                    }

                    if(folder.IsChecked != null)
                    {
                        // Files follow the folder's definite state in the same way.
                        foreach(var file in folder.Files)
                        {
                            file.IsSelected = folder.IsChecked.Value;
                        }
                    }

                    // Removes duplicates according to BackupFile's equality.
                    folder.Files = folder.Files.Distinct().ToList();
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(@"Parse error in files list:" + ex, LogDetailLevel.Exception);
                }

                if (folder.Children != null)
                    folder.Children = folder.Children.OrderBy(c => c.Name).ToList();
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry(@"Error in getting backed up items from server, exception: " + exception, LogDetailLevel.Exception);
            }
        }

        #endregion

        #region RestoreFileSelectionControl Events

        #region RestoreFileSelectionControl_OnLoaded
        /// <summary>
        /// The handler is attached while the control is loaded and detached in
        /// UserControl_Unloaded.
        /// </summary>
        private void RestoreFileSelectionControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            FileManager.FolderSelectionChanged2 += ChangeFolder;
        }
        #endregion

        // Loaded and unloaded
        #region UserControl_Unloaded
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            FileManager.FolderSelectionChanged2 -= ChangeFolder;
        }
        #endregion

        #region CbFilter_OnSelectionChanged
        /// <summary>
        /// Combo index 0 is All, 1 is Deleted and 2 is Restorable. SetRestoreFilesFilter uses the
        /// reverse mapping, so the two must stay in step. Any other index leaves the filter
        /// unchanged.
        /// </summary>
        private void CbFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedIndex = cbFilter.SelectedIndex;
            switch (selectedIndex)
            {
                case 0:
                    RestoreFilesFilter = RestoreFilesFilter.AllFiles;
                    break;
                case 1:
                    RestoreFilesFilter = RestoreFilesFilter.DeletedFiles;
                    break;
                case 2:
                    RestoreFilesFilter = RestoreFilesFilter.RestorableFiles;
                    break;
            }

            // Guards against the tree not being available when the selection changes.
            if (FolderSelectionTree == null || FolderSelectionTree.Items == null)
                return;

            foreach (TreeViewItem item in FolderSelectionTree.Items)
            {
                ProcessTreeItemVisibility(item);
            }
        }
        #endregion

        #region ProcessTreeItemVisibility
        /// <summary>
        /// Sets visibility of treeViewItem and its child items based on RestoreFileSelectionControl.RestoreFilesFilter
        /// </summary>
        /// <param name="treeItem"></param>
        private void ProcessTreeItemVisibility(TreeViewItem treeItem)
        {
            // Only the RestorableFiles view hides anything, collapsing items marked ToDelete. A
            // collapsed item's children are skipped because they disappear with it.
            if (treeItem == null || treeItem.Items == null)
                return;

            if (!(treeItem.DataContext is BackupItemBase backupItem))
                return;

            var visibility = (RestoreFilesFilter == RestoreFilesFilter.RestorableFiles && backupItem.ToDelete)
                ? Visibility.Collapsed : Visibility.Visible;

            treeItem.Visibility = visibility;

            if (visibility != Visibility.Visible)
                return;

            // Cast of the null placeholder yields null, which Where filters out, so unexpanded
            // nodes are safe to visit.
            foreach (TreeViewItem childItem in treeItem.Items.Cast<TreeViewItem>().Where(tvi => tvi != null))
            {
                ProcessTreeItemVisibility(childItem);
            }
        }
        #endregion

        #region SetRestoreFilesFilter
        /// <summary>
        /// Sets the filter and the matching combo index; a changed index also fires
        /// CbFilter_OnSelectionChanged. It then reapplies visibility and rebuilds the menu in the
        /// background. If the worker is busy, the menu rebuild is skipped.
        /// </summary>
        internal void SetRestoreFilesFilter(RestoreFilesFilter restoreFilesFilter)
        {
            RestoreFilesFilter = restoreFilesFilter;

            switch (restoreFilesFilter)
            {
                case RestoreFilesFilter.DeletedFiles:
                    cbFilter.SelectedIndex = 1;
                    break;
                case RestoreFilesFilter.RestorableFiles:
                    cbFilter.SelectedIndex = 2;
                    break;
                case RestoreFilesFilter.AllFiles:
                    cbFilter.SelectedIndex = 0;
                    break;
            }

            if (FolderSelectionTree == null || FolderSelectionTree.Items == null)
                return;

            foreach (TreeViewItem item in FolderSelectionTree.Items)
            {
                ProcessTreeItemVisibility(item);
            }

            if (!_backgroundWorker.IsBusy)
            {
                // A new worker keeps FillTree, attached to the old one, from running again.
                _backgroundWorker = new BackgroundWorker();
                _backgroundWorker.DoWork += FillMenu;
                _backgroundWorker.RunWorkerAsync();
            }
        }
        #endregion

        #endregion

        #region LoadingBar
        private void LoadingBarTurnOn()
        {
            // Each call adds another animation, and LoadingBarTurnOff clears them all at once.
            gLoading.Children.Add(new LoadingAnimation());
        }

        private void LoadingBarTurnOff()
        {
            gLoading.Children.Clear();
        }
        #endregion

        #region TreeView FillTree

        #region Folder_Expanded
        /// <summary>
        /// Runs on first expansion only. It unsubscribes, removes the placeholder and loads the
        /// children on a worker, passing the node and its folder as a two-item list in that order.
        /// </summary>
        private void Folder_Expanded(object sender, RoutedEventArgs e)
        {
            LoadingBarTurnOn();

            try
            {
                var item = (TreeViewItem)sender;
                item.Expanded -= Folder_Expanded;
                item.Items.Clear();
                var folder = (BackupFolderTreeItem)item.DataContext;
                List<object> list = new List<object> { item, folder };
                var backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += DownloadItemsForTree;
                backgroundWorker.RunWorkerAsync(list);
            }
            catch (Exception e1)
            {
                LogWriter.LogEntry(@"Error: In UpdateFolderChildren" + e1.ToString(), LogDetailLevel.Exception);
            }
        }

        /// <summary>
        /// Worker side of Folder_Expanded; list[0] is the node and list[1] its folder. Folders
        /// sorted by Path are queued first, then files sorted by Name, then the spinner off.
        /// BeginInvoke calls at the same priority run in order, so folders appear above files.
        /// </summary>
        private void DownloadItemsForTree(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<object> list = e.Argument as List<object>;

                TreeViewItem item = list[0] as TreeViewItem;

                BackupFolderTreeItem folder = list[1] as BackupFolderTreeItem;

                if (!folder.ItemsFetched)
                    GetBackedUpFolder(folder);

                if (folder.Children != null)
                {
                    // Each child gets the folder's device details and a link to its parent.
                    // IsParentSelected and later loads rely on that parent link.
                    folder.Children = folder.Children.OrderBy(x => x.Path).ToList();

                    foreach (var bf in folder.Children)
                    {
                        var bi = bf;

                        bi.DeviceId = folder.DeviceId;
                        bi.DeviceName = folder.DeviceName;

                        bi.ParentFolder = folder;
                    }


                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AddFolderToTheTree(item, folder.Children);
                    }));
                }

                // Repeats the fetch only if the folder still lacks ItemsFetched.
                FillFilesFromServer(folder);

                if (folder.Files != null)
                {
                    // Sorts a copy for display; folder.Files keeps its own order.
                    var _backupFileList = folder.Files;

                    _backupFileList = _backupFileList.OrderBy(x => x.Name).ToList();

                    foreach (BackupFile backupFile in _backupFileList)
                    {
                        var bi = backupFile;

                        bi.DeviceId = folder.DeviceId;
                        bi.DeviceName = folder.DeviceName;
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AddFilesToTheTree(item, folder, _backupFileList);
                    }));
                }

                Dispatcher.BeginInvoke(new Action(LoadingBarTurnOff));
            }
            catch (Exception ex)
            {
                // The spinner is turned off on failure too, so it never stays up after an error.
                Dispatcher.BeginInvoke(new Action(LoadingBarTurnOff));

                LogWriter.LogEntry(@"Error in get items from server, exception: " + ex, LogDetailLevel.Exception);
            }
        }

        /// <summary>
        /// Adds a lazily loading node for each child folder. A child that is still a plain
        /// BackupFolder fails the cast; it is then wrapped, given the parent node's check state,
        /// and written back into the list, so folder.Children holds the wrapper from then on.
        /// </summary>
        private void AddFolderToTheTree(TreeViewItem item, List<BackupFolder> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                BackupFolderTreeItem backupFolderTreeItem;

                try
                {
                    backupFolderTreeItem = (BackupFolderTreeItem)list[i];
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format(@"Exception in AddFolderToTheTree: {0}", ex.ToString()), LogDetailLevel.Critical);

                    backupFolderTreeItem = BackupFolderTreeItem.FromBackUpFolder(list[i]);

                    (backupFolderTreeItem).IsChecked = ((BackupFolderTreeItem)item.DataContext).IsChecked;

                    list[i] = backupFolderTreeItem;
                }

                var folderToAdd = new TreeViewItem
                {
                    DataContext = backupFolderTreeItem,
                    Header = backupFolderTreeItem.Name
                };

                folderToAdd.Items.Add(null);
                folderToAdd.Expanded += Folder_Expanded;

                ProcessTreeItemVisibility(folderToAdd);

                item.Items.Add(folderToAdd);
            }
        }

        /// <summary>
        /// Makes each file's IsChecked follow a definite folder state, then derives a short
        /// extension for the icon. Example: "photo.jpeg" gives ".JPEG", then "JPEG", then "JPE".
        /// Word, PowerPoint, Excel and PDF files leave Extension unset.
        /// </summary>
        private void AddFilesToTheTree(TreeViewItem item, BackupFolderTreeItem folder, List<BackupFile> backupFileList)
        {
            foreach (var file in backupFileList)
            {
                var backupFile = file;

                //handling exceptions and stuff
                if (folder.IsChecked == true)
                    backupFile.IsChecked = true;

                if (folder.IsChecked == false)
                    backupFile.IsChecked = false;


                var ext = "";
                try
                {
                    ext = System.IO.Path.GetExtension(backupFile.Path).ToUpper();
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format(@"Exception in RFSC.AddFilesToTheTree: {0}", ex.ToString()), LogDetailLevel.Critical);

                    // Fallback when GetExtension throws: takes the text after the last dot.
                    if (backupFile.Path.Contains("."))
                    {
                        ext = backupFile.Path.Substring(backupFile.Path.LastIndexOf('.') + 1);
                    }
                }

                ext = ext.Replace(".", "");

                // Extensions are cut to three letters, so ".docx" ends up as "DOC".
                if (ext.Length > 3)
                    ext = ext.Substring(0, 3);

                switch (ext)
                {
                    case "DOC":
                    case "DOCX":
                    case "PDF":
                    case "PPT":
                    case "PPTX":
                    case "XLS":
                    case "XLSX":
                        // no need for other fancy image icons
                        break;
                    default:
                        backupFile.Extension = ext;
                        break;
                }

                var newTvi = new TreeViewItem
                {
                    DataContext = backupFile,
                    Header = backupFile.Name
                };

                ProcessTreeItemVisibility(newTvi);

                item.Items.Add(newTvi);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Clears the three selection collections and resets each top-level folder's selection; the
        /// tree nodes are not rebuilt.
        /// </summary>
        public void Reset()
        {
            _filesSelected?.Clear();
            _exceptions.Clear();
            _foldersSelected?.Clear();

            if (_backedUpTree?.Children == null)
                return;

            foreach (var child in _backedUpTree.Children)
                ((BackupFolderTreeItem)child).ResetSelection();
        }

        /// <summary>
        /// Only clears the tree's nodes; the selection collections stay as they are.
        /// </summary>
        public void Dispose()
        {
            if (FolderSelectionTree.Items != null)
                FolderSelectionTree.Items.Clear();
        }


        #region TreeView Event Functions
        /// <summary>
        /// Focuses the node under the pointer on right-click and marks the event handled.
        /// </summary>
        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;

            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Climbs visual parents until the exact type T is found; subclasses do not match. Returns
        /// null when the root is passed without a match.
        /// </summary>
        static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        /// <summary>
        /// Lazy depth-first search that yields matching descendants at any depth, each before its
        /// own descendants.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (var childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }


        /// <summary>
        /// Handles ticks on file nodes only. In the DeletedFiles view, a file not marked ToDelete
        /// cannot be chosen, so its tick is undone instead of recorded.
        /// </summary>
        private void FolderCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            var item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;

            if (item == null) return;

            var control = sender as CheckBox;

            if (item.DataContext is BackupFile dataContext)
            {
                if (RestoreFilesFilter == RestoreFilesFilter.DeletedFiles && !dataContext.ToDelete)
                {
                    if (control != null) control.IsChecked = false;
                    return;
                }

                SetFileState(sender);
            }
        }

        private void FolderCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            if (!(VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) is TreeViewItem item))
                return;


            // Unticks go to SetFileState only for file nodes; nodes bound to BackupFolderTreeItem
            // are left out here.
            if ((item.DataContext is BackupFile) && !(item.DataContext is BackupFolderTreeItem))
                SetFileState(sender);
        }



        // For the "Documents and Desktop" Choice List
        // FÃ¼r die ListAuswahl "Dokumente - Desktop"
        public System.Collections.ObjectModel.ObservableCollection<BoolStringClass> TheList { get; set; }




        /// <summary>
        /// Runs on a worker. It clears the menu on the UI thread, then loads the backups of
        /// Documents and Desktop and queues an entry for each. The clear is queued first, so the
        /// rebuilt list always starts empty and then lists Documents before Desktop.
        /// </summary>
        public void FillMenu(object sender, DoWorkEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TheList.Clear();
            }));

            // A detached item with only a Path set, used just to ask the server what is backed up
            // there.
            var mydoc = new BackupFolderTreeItem
            {
                Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            GetBackedUpFolder(mydoc);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                FillMenuInUI(mydoc, "FolderMyDocuments");
            }));

            var desktop = new BackupFolderTreeItem
            {
                Path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            GetBackedUpFolder(desktop);


            Dispatcher.BeginInvoke(new Action(() =>
            {
                FillMenuInUI(desktop, "FolderDesktop");
            }));          
        }

        /// <summary>
        /// Adds a menu row with localized text only when the backup has content. In the
        /// RestorableFiles view it is skipped when every child and file is marked ToDelete, since
        /// nothing visible would be left to restore.
        /// </summary>
        public void FillMenuInUI(BackupFolderTreeItem item, string name)
        {
            if ((item.Files != null && item.Files.Any()) || (item.Children != null && item.Children.Any()))
            {
                //check if all the folders and file selected for restore
                if (item.Children.All(c => c.ToDelete) && item.Files.All(f => f.ToDelete) && RestoreFilesFilter == RestoreFilesFilter.RestorableFiles)
                {
                   // do nothing
                }
                else
                TheList.Add(new BoolStringClass
                {
                    TheText = DictionaryHelper.TryGetDictionaryLine(name),
                    Checked = false,
                });
            }
        }


        private static List<string> PathToPathList(string path)
        {
            var folderList = new List<string>();

            // Convert "c:\p1\p2\p3\p4\p5\" into a list of strings:
            // "c:", "c:\p1", "c:\p1\p2", "c:\p1\p2\p3", etc.

            var dirInfo = new DirectoryInfo(path);

            var ptr = dirInfo;
            while (ptr != null)
            {
                // First add parent's full path
                var parentFullName = ptr.FullName;

                //remove the chars
                folderList.Insert(0, parentFullName.EndsWith(@"\") ? parentFullName.Substring(0, parentFullName.Length - 1) : parentFullName);

                // Then repeatedly get the grandparent and add it to the head of the list
                ptr = ptr.Parent;
            }

            return folderList;
        }

        /// <summary>
        /// Splits the path into names, for example "C:", "Users", "u1", "Desktop". It then walks
        /// existing nodes by case-insensitive Name, starting under the current device's node if one
        /// exists. If every part is found, it sets IsChecked on the last node. Otherwise
        /// UploadDataForTree loads the rest from the deepest node reached.
        /// </summary>
        private void CheckSpecialFolder(string foldername, bool isChecked)
        {
            var cnt = 0;

            bool bCont = true;

            if (string.IsNullOrEmpty(foldername))
                return;


            var pathParts = foldername.Split(new[] { '\\' }).ToList();
            var pathPartsCount = pathParts.Count();

            // Top-level node of type Device whose DeviceId matches this computer's configured
            // DeviceId.
            var cont = FolderSelectionTree.Items
                .Cast<TreeViewItem>()
                .Select(tvi => new { tvi, backupFolderTreeItem = tvi.DataContext as BackupFolderTreeItem })
                .Where(c => (c.backupFolderTreeItem != null) && (c.backupFolderTreeItem.Type == BackupItemType.Device) &&
                                    c.backupFolderTreeItem.DeviceId.Equals(CurrentUserConfiguration.PersonalAccountSettings.DeviceId))
                .Select(c => c.tvi).FirstOrDefault();
            var itemCollection = cont == null ? FolderSelectionTree.Items : cont.Items;


            while (cnt < pathPartsCount)
            {
                BackupFolderTreeItem backupFolder = null;

                foreach (TreeViewItem folderItem in itemCollection)
                {
                    if (folderItem != null)
                    {
                        var candidate = folderItem.DataContext as BackupFolderTreeItem;

                        if ((candidate != null) && candidate.Name.Equals(pathParts[cnt], StringComparison.OrdinalIgnoreCase))
                        {
                            backupFolder = candidate;

                            cnt += 1;

                            cont = folderItem;
                            // Descends one level; cont always holds the deepest node matched so
                            // far.
                            itemCollection = folderItem.Items;

                            if (cnt == pathPartsCount)
                            {
                                bCont = false;
                                backupFolder.IsChecked = isChecked;
                            }

                            break;
                        }
                    }
                }

                // No match at this level, for example because the node still holds only its
                // placeholder, so the walk stops here.
                if (backupFolder == null)
                {
                    break;
                }
            }


            if (bCont)
            {
                List<object> list = new List<object>
                {
                    foldername,
                    isChecked,
                    cont,
                    cont.DataContext as BackupFolderTreeItem
                };

                BackgroundWorker backgroundWorker = new BackgroundWorker();

                backgroundWorker.DoWork += UploadDataForTree;
                backgroundWorker.RunWorkerAsync(list);
            }
            else
            {
                // Everything was already on screen, so the spinner started by the menu handler
                // ends here.
                LoadingBarTurnOff();
            }
        }

        /// <summary>
        /// Worker side of CheckSpecialFolder; list items arrive in order: path, tick state, deepest
        /// node, that node's folder.
        /// </summary>
        private void UploadDataForTree(object sender, DoWorkEventArgs e)
        {
            List<object> list = e.Argument as List<object>;

            var foldername = list[0].ToString();

            bool isChecked = Convert.ToBoolean(list[1]);

            TreeViewItem parentTreeViewItem = list[2] as TreeViewItem;

            if (parentTreeViewItem == null)
                return;

            BackupFolderTreeItem backupFolderTreeItem = list[3] as BackupFolderTreeItem;

            if (backupFolderTreeItem == null)
                return;

            List<BackupFolderTreeItem> _backupFolderTreeItemList = new List<BackupFolderTreeItem>
            {
                backupFolderTreeItem
            };

            var folderList = PathToPathList(foldername);

            for (var i = folderList.FindIndex(f => f == _backupFolderTreeItemList[0].Path); i < folderList.Count - 1; ++i)
            {
                GetBackedUpFolder(backupFolderTreeItem);

                FillFilesFromServer(backupFolderTreeItem);

                foreach (var folder in backupFolderTreeItem.Children)
                {
                    if (String.Equals(folder.Path, folderList[i + 1]))
                    {
                        backupFolderTreeItem = (BackupFolderTreeItem)folder;
                        _backupFolderTreeItemList.Add(backupFolderTreeItem);
                        break;
                    }
                }
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The chain of loaded folders goes to the UI thread for the tree rebuild.
                AddItemsToTheTree(folderList, isChecked, _backupFolderTreeItemList, parentTreeViewItem);
            }));
        }

        /// <summary>
        /// Rebuilds the deepest existing node from the loaded chain. Each level's folders and files
        /// go under the current node; the child matching an intermediate prefix is opened and
        /// filled on the next pass. The final folder gets the tick and keeps a placeholder for lazy
        /// loading.
        /// </summary>
        private void AddItemsToTheTree(List<string> folderList, bool isChecked, List<BackupFolderTreeItem> _backupFolderTreeItemList, TreeViewItem parentTreeViewItem)
        {
            var item = parentTreeViewItem;
            // Unsubscribing before setting IsExpanded keeps Folder_Expanded from starting a second
            // load for this node.
            item.Expanded -= Folder_Expanded;
            item.IsExpanded = true;
            item.Items.Clear();

            var newItem = new TreeViewItem();

            foreach (var backupFolderTreeItem in _backupFolderTreeItemList)
            {
                if (backupFolderTreeItem.Children != null)
                {
                    backupFolderTreeItem.Children = backupFolderTreeItem.Children.OrderBy(x => x.Path).ToList();

                    foreach (var child in backupFolderTreeItem.Children)
                    {
                        BackupFolderTreeItem backupFolderTreeItemChild = (BackupFolderTreeItem)child;

                        var treeViewChild = new TreeViewItem
                        {
                            DataContext = backupFolderTreeItemChild,
                            Header = backupFolderTreeItemChild.Name
                        };
                        treeViewChild.Items.Add(null);

                        ProcessTreeItemVisibility(treeViewChild);

                        var idx = folderList.FindIndex(f => f == backupFolderTreeItemChild.Path);
                        // Intermediate path folder: it is expanded with no placeholder, because
                        // the next pass adds its real children.
                        if (idx > -1 && idx < folderList.Count - 1)
                        {
                            treeViewChild.IsExpanded = true;
                            treeViewChild.Items.Clear();
                            newItem = treeViewChild;
                        }
                        else
                        {
                            treeViewChild.Expanded += Folder_Expanded;
                        }

                        // The target folder itself, the last prefix, takes the menu's tick state.
                        if (idx == folderList.Count - 1)
                        {
                            backupFolderTreeItemChild.IsChecked = isChecked;
                        }

                        item.Items.Add(treeViewChild);
                    }
                }

                if (backupFolderTreeItem.Files != null)
                {
                    var backupFileList = backupFolderTreeItem.Files;

                    backupFileList = backupFileList.OrderBy(x => x.Name).ToList();

                    // A file takes its folder's definite state; an indeterminate folder leaves it
                    // unchanged.
                    foreach (var backupFile in backupFileList)
                    {
                        //handling exceptions and stuff
                        if (backupFolderTreeItem.IsChecked == true)
                            backupFile.IsChecked = true;

                        else if (backupFolderTreeItem.IsChecked == false)
                            backupFile.IsChecked = false;

                        TreeViewItem newTreeViewItem = new TreeViewItem
                        {
                            DataContext = backupFile,
                            Header = backupFile.Name
                        };

                        ProcessTreeItemVisibility(newTreeViewItem);

                        item.Items.Add(newTreeViewItem);
                    }
                }

                // The next pass fills the intermediate node found at this level.
                item = newItem;
            }

            LoadingBarTurnOff();
        }

        /// <summary>
        /// The checkbox Tag holds the localized menu text, which is compared case-insensitively
        /// with the localized names of Desktop and Documents. The spinner started here is turned
        /// off by CheckSpecialFolder or AddItemsToTheTree.
        /// </summary>
        private void CheckBoxMenu_Checked(object sender, RoutedEventArgs e)
        {
            LoadingBarTurnOn();

            var folder = ((CheckBox)sender).Tag.ToString().ToLower();

            if (string.Equals(folder, DictionaryHelper.TryGetDictionaryLine("FolderDesktop"), StringComparison.OrdinalIgnoreCase))
            {
                CheckSpecialFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), true);
            }

            if (string.Equals(folder, DictionaryHelper.TryGetDictionaryLine("FolderMyDocuments"), StringComparison.OrdinalIgnoreCase))
            {
                CheckSpecialFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), true);
            }
        }

        /// <summary>
        /// Same lookup as CheckBoxMenu_Checked, but it unticks the target folder.
        /// </summary>
        private void CheckBoxMenu_UnChecked(object sender, RoutedEventArgs e)
        {
            LoadingBarTurnOn();

            var folder = ((CheckBox)sender).Tag.ToString().ToLower();

            if (string.Equals(folder, DictionaryHelper.TryGetDictionaryLine("FolderDesktop"), StringComparison.OrdinalIgnoreCase))
            {
                CheckSpecialFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), false);
            }

            if (string.Equals(folder, DictionaryHelper.TryGetDictionaryLine("FolderMyDocuments"), StringComparison.OrdinalIgnoreCase))
            {
                CheckSpecialFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), false);
            }
        }

        public void Refresh(UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
        }
        #endregion

        #region Right Click Buttons next to the Tree View
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseButtonClick?.Invoke(sender, e);
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            SelectButtonClick?.Invoke(sender, e);
        }
        #endregion



        #region Nested Classes
        /// <summary>
        /// One menu row: the localized folder label and its tick state.
        /// </summary>
        public class BoolStringClass
        {
            public string TheText { get; set; }
            public bool Checked { get; set; }
        }
        #endregion
    }
}
