/*
 * Shows a folder tree, loaded on demand, in which the user picks what to back up, and keeps two
 * path lists: selected folders and exceptions, which are folders excluded beneath a selected
 * ancestor. Init builds the root items from a FileManager, then RestoreSettings fills both lists
 * from stored settings. Check changes arrive through the static
 * FileManager.FolderSelectionChanged2 event into ChangeFolder, which edits the two lists.
 * Folder_Expanded loads children when an item is opened and derives their check state from those
 * same lists. Callers read the live lists through GetSelectedFolders and GetExceptions.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections;
using Backup;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Common.Util;

namespace DrariZo.UserControls.BackupControls
{
    /// <summary>
    /// Interaction logic for FileSelectionControl.xaml
    /// </summary>
    public partial class FileSelectionControl : UserControl
    {
        /// <summary>
        /// Rebuilt in Init with cbShowAll's checked state as the second argument; it supplies the
        /// root folders, the child folders and the stored selection.
        /// </summary>
        private FileManager _fileManager = new FileManager(Configuration.CurrentUserConfiguration, false);
        /// <summary>
        /// Selected folder paths, compared case-insensitively by ListContainsFolder and
        /// ListRemoveElements. The same instance lasts for the control's lifetime and is handed out
        /// by GetSelectedFolders, so it is cleared and refilled rather than replaced.
        /// </summary>
        private readonly List<string> _foldersSelectedList = new List<string>();
        private readonly ContextMenu _networkContextMenu = new ContextMenu();
        private BackupFolderTreeItem _backedUpTree = new BackupFolderTreeItem();

        /// <summary>
        /// If this first time we initialize this object
        /// </summary>
        public bool FirstTimeInit = true;
        /// <summary>
        /// External disks are read once, when the control is created, so drives attached later are
        /// not renamed by SetNamesForExternalDrives.
        /// </summary>
        private readonly List<DiskInfo> _usbList = DiskManager.GetCurrentExternalHD();
        /// <summary>
        /// Excluded paths under a selected ancestor. It is null until RestoreSettings or
        /// ChangeFolder assigns it, and RestoreSettings replaces the whole list on each first
        /// restore.
        /// </summary>
        private List<string> _exceptions;
        /// <summary>
        /// Cache filled on the first IsAdminFolder call and not rebuilt afterwards, not even by
        /// Init or Reset.
        /// </summary>
        private List<string> _adminFolders;

        /// <summary>
        /// If the entered component is loaded for the first time
        /// form calling settings and keeping them towards subsequent load
        /// </summary>
        public bool FirstTimeRestoreSettings = true;

        public FileSelectionControl()
        {
            InitializeComponent();
            FolderSelectionTree.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));
            Init();

            // The localized line is split on braces so a "{0}" placeholder becomes a separate "0"
            // piece. For example, "Folders marked {0} are skipped" yields "Folders marked ", "0"
            // and " are skipped", and each piece becomes its own Run.
            foreach (var line in DictionaryHelper.TryGetDictionaryLine("FoldersMarkedX").Split(new[] { '{', '}' }).ToList())
            {
                // Ordinary text pieces are grey and normal weight; only a piece that is exactly
                // "0" is replaced by a bold red X.
                if (line != "0")
                {
                    Run run = new Run(line);
                    run.FontWeight = FontWeights.Normal;
                    run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777"));
                    tbDescription.Inlines.Add(run);
                }
                else
                {
                    Run run = new Run("X");
                    run.FontWeight = FontWeights.Bold;
                    run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bf2531"));
                    tbDescription.Inlines.Add(run);
                }
            }
        }
        
        /// <summary>
        /// Called when buton "Cancel" is clicked
        /// </summary>
        public event EventHandler CancelButtonClick;

        /// <summary>
        /// Called when buton "Ok" is clicked
        /// </summary>
        public event EventHandler OKButtonClick;
        public delegate void CancelEventHandler();
        public delegate void OkEventHandler();

        /// <summary>
        /// Case-insensitive ordinal membership test on the selected list; it returns on the first
        /// match, so duplicate entries do not change the result.
        /// </summary>
        public bool ListContainsFolder(string path)
        {
            foreach (var treeItem in _foldersSelectedList.Where(treeItem => String.Equals(treeItem, path, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every case-insensitive match of path and keeps the rest in order. It refills the
        /// same list instance, so references obtained from GetSelectedFolders stay current.
        /// </summary>
        public void ListRemoveElements(string path)
        {
            var copyList = _foldersSelectedList.Where(treeItem => !String.Equals(treeItem, path, StringComparison.OrdinalIgnoreCase)).ToList();
            _foldersSelectedList.Clear();
            foreach (var el in copyList)
            {
                _foldersSelectedList.Add(el);
            }
        }

        /// <summary>
        /// Initializes control
        /// </summary>
        public void Init()
        {
            // Setting the flag makes the RestoreSettings call at the end reload both lists from
            // stored settings rather than from the current selection, so unsaved changes are
            // dropped on each Init.
            FirstTimeRestoreSettings = true;
            if (_foldersSelectedList != null)
            {
                _foldersSelectedList.Clear();
            }
            if (_exceptions != null) _exceptions.Clear();
            FolderSelectionTree.Items?.Clear();
            _backedUpTree = new BackupFolderTreeItem();
            // The FileManager is recreated so the checkbox state takes effect; the roots below
            // come from the new instance.
            if (cbShowAll.IsChecked == true)
            {
               _fileManager = new FileManager(Configuration.CurrentUserConfiguration, true);
            }
            else
            {
                _fileManager = new FileManager(Configuration.CurrentUserConfiguration, false);
            }
            // The handler is attached to the static event only on the first Init. cbShowAll_Click
            // runs Init again, and a second += would call ChangeFolder twice per change.
            // UserControl_Unloaded detaches it.
            if (FirstTimeInit)
            {
                FileManager.FolderSelectionChanged2 += ChangeFolder;
                _foldersSelectedList.Clear();
                FirstTimeInit = false;
            }
            foreach (BackupFolderTreeItem folder in _fileManager.Folders)
            {
                SetNamesForExternalDrives(folder);
                TreeViewItem item = new TreeViewItem { DataContext = folder, Header = folder.Name };
                // Enabled roots get a null placeholder child so the tree draws an expander, and
                // Folder_Expanded swaps it for real children on first expansion. Disabled roots
                // get no expander and show the denial cause as a tooltip.
                if (folder.IsEnabled)
                {
                    item.Items.Add(null);
                    item.Expanded += Folder_Expanded;
                }
                else
                {
                    item.ToolTip = folder.CauseForDenial;
                }
                if (FolderSelectionTree.Items != null)
                {
                    FolderSelectionTree.Items.Add(item);
                }
            }
            // A failing restore is only logged, leaving the tree built with whatever list contents
            // exist at that point.
            try
            {
                RestoreSettings();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error:  in FileExtensionControl.Init exception:" + ex, LogDetailLevel.Low);
            }
        }

        /// <summary>
        /// Sets names for external drives, which don't have backed folders 
        /// </summary>
        /// <param name="folder"></param>
        private void SetNamesForExternalDrives(BackupFolderTreeItem folder)
        {
            // Double backslashes are stripped from each disk name before it is compared with the
            // root's name. On a match, the volume label is inserted after the first character of
            // the unstripped disk name, so disk "E:" with label "USB" becomes "E(USB):".
            int it = _usbList.FindIndex(x => x.DiskName.Replace("\\\\", "") == folder.Name);
            if (it != -1)
            {
                folder.Name = _usbList[it].DiskName.Insert(1, string.Format("({0})", _usbList[it].VolumeLabel));
            }
        }

        /// <summary>
        /// Restores previously selected in this component folders and files
        /// </summary>
        public void RestoreSettings()
        {
            List<string> folders = new List<string>();
            // The first call after Init loads paths from stored settings; later calls start from a
            // copy of the current selection.
            if (FirstTimeRestoreSettings)
            {
                _fileManager.RestoreSettings(out folders, out _exceptions);
                List<NetworkDrive> networkDrives = NetworkDriveStaticClass.GetNetworkDrives();
                // In each exception, every network drive's DiskName is replaced by that drive's
                // UNC path plus a trailing backslash. An exception exactly equal to a drive's
                // DiskName is left unchanged for that drive.
                for (int i = 0; i < _exceptions.Count; i++)
                {
                    string copyString = _exceptions[i];
                    foreach (NetworkDrive drive in networkDrives)
                    {
                        if (copyString != drive.DiskName)
                        {
                            copyString = copyString.Replace(drive.DiskName, drive.UNCPath + "\\");
                        }
                    }
                    _exceptions[i] = copyString;
                }
                FirstTimeRestoreSettings = false;
            }
            else
            {
                folders.AddRange(_foldersSelectedList);
            }
            // Only paths not already present (case-insensitively) are added, so this step adds no
            // duplicates.
            foreach (string folder in folders)
            {
                if (!ListContainsFolder(folder))
                {
                    _foldersSelectedList.Add(folder);
                }
            }
        }
        /// <summary>
        /// Depth-first walk of the visual tree. It yields each descendant of type T before that
        /// descendant's own children and keeps searching inside matches; a null root yields
        /// nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T)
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
        /// Changes folder selection
        /// </summary>
        /// <param name="folder">changed folder</param>
        private void ChangeFolder(BackupFolderTreeItem folder, bool addToFilter)
        {
            // When addToFilter is true the folder is moved into the selection, and when false out
            // of it. A null folder, or one with an empty name, changes nothing.
            if (folder == null || String.IsNullOrEmpty(folder.Name))
            {
                return;
            }
            // With a trailing backslash added, the prefix matches only descendants: for "C:\Data"
            // it is "C:\Data\", which matches "C:\Data\Docs" but not "C:\DataOld". The length
            // checks below exclude an entry equal to pathStart itself.
            var pathStart = folder.Path;
            if(!pathStart.EndsWith("\\"))
                pathStart+="\\";
            if (addToFilter)
            {
                // Checking an excluded folder only removes the exception, so the folder falls back
                // under its selected ancestor; an admin folder is also added to the selection
                // explicitly. Exceptions use case-sensitive Contains, unlike the selection list.
                if (_exceptions != null && _exceptions.Contains(folder.Path))
                {
                    _exceptions.Remove(folder.Path);
                    if (IsAdminFolder(folder.Path))
                    {
                        _foldersSelectedList.Add(folder.Path);
                    }
                }
                else if (folder.IsEnabled && !ListContainsFolder(folder.Path))
                {
                    _foldersSelectedList.Add(folder.Path);
                }
            }
            else
            {
                // Unchecking a selected folder removes it, and an admin folder is also recorded as
                // an exception.
                if (_foldersSelectedList != null && ListContainsFolder(folder.Path))
                {
                    ListRemoveElements(folder.Path);
                    if (IsAdminFolder(folder.Path))
                    {
                        _exceptions.Add(folder.Path);
                    }
                }
                else
                {
                    // An unselected folder under a selected ancestor is recorded as an exception,
                    // only once. The list is created here if RestoreSettings never assigned it.
                    if (IsParentSelected(folder))
                    {
                        if (_exceptions == null)
                        {
                            _exceptions = new List<string>();
                        }
                        if (!_exceptions.Contains(folder.Path))
                        {
                            _exceptions.Add(folder.Path);
                        }
                    }
                }
                // Selected descendants are dropped, so unchecking a folder also clears choices
                // made inside it.
                if(_foldersSelectedList != null && _foldersSelectedList.Count > 0)
                {
                    foreach (string i in _foldersSelectedList.Where(i => i.StartsWith(pathStart) && !(i.Length == pathStart.Length)).ToList())
                    {
                        if (ListContainsFolder(i))
                        {
                            ListRemoveElements(i);
                        }
                    }
                }
            }

            //Updating exceptions due to selection
            if (_exceptions != null && _exceptions.Count > 0)
            {
                // In both directions, exceptions strictly below the folder are removed, because
                // the folder's new state now decides its whole subtree. This prefix match is
                // case-sensitive.
                foreach (string i in _exceptions.Where(excpt => excpt.StartsWith(pathStart) && !(excpt.Length == pathStart.Length)).ToList())
                {
                    if (_exceptions.Contains(i))
                    {
                        _exceptions.Remove(i);
                    }
                }
            }
        }

        /// <summary>
        /// On the first call, builds a cache of admin folder paths by expanding, through
        /// ExtensionsHelper.GetAdminFolder, each entry beginning with "&lt;" in both the exceptions
        /// and the selection. Later calls reuse the cache, so entries added afterwards are not
        /// seen. _exceptions must be non-null on that first call, and the final match is exact and
        /// case-sensitive.
        /// </summary>
        private bool IsAdminFolder(string path)
        {
            if (_adminFolders == null)
            {
                _adminFolders = new List<string>();
                var seq = _exceptions.Where(s => s.StartsWith("<")).ToList();
                foreach (var exception in seq)
                {
                    var list = ExtensionsHelper.GetAdminFolder(exception);
                    if (list != null && list.Count > 0)
                    {
                        foreach (string f in list)
                        {
                            _adminFolders.Add(f);
                        }
                    }
                }
                var list2 = _foldersSelectedList.Where(s => s.StartsWith("<")).ToList();
                foreach (var exception in list2)
                {
                    var list = ExtensionsHelper.GetAdminFolder(exception);
                    if (list != null && list.Count > 0)
                    {
                        foreach (string f in list)
                        {
                            _adminFolders.Add(f);
                        }
                    }
                }
            }

            return _adminFolders.Any(s => s.Equals(path));
        }
        /// <summary>
        /// Walks up ParentFolder links and returns true as soon as any ancestor's path is in the
        /// selection; a root folder returns false.
        /// </summary>
        private bool IsParentSelected(BackupFolder folder)
        {
            if (folder.ParentFolder != null)
            {
                if (_foldersSelectedList != null && ListContainsFolder(folder.ParentFolder.Path))
                {
                    return true;
                }
                return IsParentSelected(folder.ParentFolder);
            }
            return false;
        }
        /// <summary>
        /// A path counts as external when the text before its first colon is longer than one
        /// character, or when it is a single digit. A path with no colon is taken whole, and
        /// "C:\Users" gives "C" and so false. The text before the colon must not be empty, or
        /// Char.Parse throws FormatException.
        /// </summary>
        private bool IsExternalDriveByPath(string path)
        {
            if (path.Split(':')[0].Length > 1)
                return true;
            return Char.IsNumber(Char.Parse(path.Split(':')[0]));
        }

        /// <summary>
        /// Loads subfolders into each folder
        /// </summary>
        /// <param name="sender">Folder</param>
        /// <param name="e"></param>
        private void Folder_Expanded(object sender, RoutedEventArgs e)
        {
            // The handler is removed first so each load runs once, and the null placeholder is
            // cleared before real children are added. The saved cursor is restored on every exit
            // path.
            TreeViewItem item = (TreeViewItem)sender;
            item.Expanded -= Folder_Expanded;
            item.Items.Clear();
            Cursor cursor = Cursor;
            Cursor = Cursors.Wait;
            BackupFolderTreeItem folder = (BackupFolderTreeItem)item.DataContext;

            // Disabled folders end with no children and no handler, so they cannot be expanded
            // again.
            if (!folder.IsEnabled)
            {
                folder.Children = null;
                Cursor = cursor;
                return;
            }
            // Fill each folder with children
            if (!FillChildren(folder))
            {
                // If loading reports failure, the placeholder and handler are restored and the
                // item is collapsed, so a later expansion tries again.
                item.Items.Add(null);
                item.Expanded += Folder_Expanded;
                item.IsExpanded = false;
                Cursor = cursor;
                return;
            }
            List<string> addedChildrenList = new List<string>();
            // A local folder with no subfolders returns here with no placeholder left, so its
            // expander disappears. External drives go on so their files are still listed.
            if (!IsExternalDriveByPath(folder.Path))
            {
                if (folder.Children == null || folder.Children.Count == 0)
                {
                    Cursor = cursor;
                    return;
                }
            }
            // The static SelectionMode flag stays false while the children's check states and the
            // parent's derived state are set, and is turned back on only at the very end.
            BackupFolderTreeItem.SelectionMode = false;

            // folderChecked starts as the parent's state and keeps it only while every child
            // matches it. One differing child makes it null (indeterminate) for good: a parent at
            // false with children false and true ends as null.
            bool? folderChecked = folder.IsChecked;

            foreach (BackupFolder child in folder.Children)
            {
                BackupFolderTreeItem childBack = (BackupFolderTreeItem)child;

                addedChildrenList.Add(childBack.Path);
                var childItem = new TreeViewItem
                {
                    DataContext = childBack,
                    Header = childBack.Name,
                };

                // Every child gets a placeholder and handler whether or not it has subfolders; an
                // empty child is found out only when it is expanded.
                childItem.Items.Add(null);
                childItem.Expanded += Folder_Expanded;
                item.Items.Add(childItem);
                // For local children, a checked parent checks the child directly unless the
                // child's path is an exception. Otherwise the child derives its own state from the
                // selection and exception lists.
                if (!IsExternalDriveByPath(child.Path))
                {
                    if (folder.IsChecked == true)
                    {
                        if (_exceptions == null || !_exceptions.Contains(childBack.Path))
                            childBack.SetCheckStateDirectly(true);
                    }
                    else
                    { childBack.SetOriginalSelection(_foldersSelectedList, _exceptions); }
                }

                folderChecked = folderChecked == childBack.IsChecked ? folderChecked : null;
            }

            #region USB
            // For external drives the folder's files are listed too, as leaf items with no
            // placeholder, so they cannot be expanded.
            if (IsExternalDriveByPath(folder.Path))
            {
                foreach (BackupFile child in folder.Files)
                {
                    var childItem = new TreeViewItem
                    {
                        DataContext = child,
                        Header = child.Name,
                    };
                    item.Items.Add(childItem);
                }
            }
            #endregion USB

            folder.IsChecked = folderChecked;
            BackupFolderTreeItem.SelectionMode = true;
            Cursor = cursor;
        }
        
        /// <summary>
        /// Gets subfolders and adds with each subfolder as a child
        /// </summary>
        /// <param name="folder">Parent folder</param>
        /// <returns>True if subfolders were added</returns>
        private bool FillChildren(BackupFolderTreeItem folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            // External paths use GetDirectoriesForUnpluggedDrive and others use GetDirectories to
            // fill the folder's children. A null folder throws ArgumentNullException.
            if (!IsExternalDriveByPath(folder.Path))
            {
                _fileManager.GetDirectories(folder);
            }
            else
            {
                _fileManager.GetDirectoriesForUnpluggedDrive(folder);
            }
            return true;
        }

        /// <summary>
        /// Resets list of exceptions and selected paths to zero. Does the same for those folders
        /// which are subfolders of exceptions and selected paths
        /// </summary>
        public void Reset()
        {
            // Both lists are cleared in place, so references from GetSelectedFolders and
            // GetExceptions see the empty state; the admin folder cache is kept.
            _exceptions?.Clear();
            _foldersSelectedList?.Clear();
            if (_fileManager.Folders != null)
            {
                foreach (BackupFolderTreeItem folder in _fileManager.Folders)
                {
                    folder.ResetSelection();
                }
            }
        }

        /// <summary>
        /// Called when buton "Cancel" is clicked
        /// </summary>
        /// <param name="sender">Button Cancel</param>
        /// <param name="e"></param>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            if (CancelButtonClick != null)
            {
                CancelButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Called when buton "Ok" is clicked
        /// </summary>
        /// <param name="sender">Button OK</param>
        /// <param name="e"></param>
        protected void btnOK_Click(object sender, EventArgs e)
        {
            if (OKButtonClick != null)
            {
                OKButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Clears the component before removing it from memory due to change of screen in main window
        /// </summary>
        public void Dispose()
        {
            // Only the tree items are cleared; the static event subscription is removed by
            // UserControl_Unloaded, not here.
            FolderSelectionTree.Items?.Clear();
        }

        /// <summary>
        /// Returns the live list, not a copy, so later ChangeFolder or Reset calls change what the
        /// caller holds.
        /// </summary>
        public List<string> GetSelectedFolders()
        {
            return _foldersSelectedList;
        }

        /// <summary>
        /// May return null before any restore runs or any exception is recorded. RestoreSettings
        /// assigns a new list on each first restore, so a reference taken earlier stops tracking
        /// the control.
        /// </summary>
        public List<string> GetExceptions()
        {
            return _exceptions;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching matters because the static event holds a reference to this control, which
            // would keep it alive and still receiving changes.
            FileManager.FolderSelectionChanged2 -= ChangeFolder;
        }

        private void cbShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Init rebuilds the FileManager with the new checkbox state and reloads both lists
            // from stored settings, so edits not yet saved are replaced.
            Init();
        }
    }
}
