/*
 * Tracks a tri-state check mark for each folder in a backup tree and keeps it consistent in both
 * directions. Setting IsChecked pushes a definite value down to every child folder and file, then
 * asks the parent to recompute its state from its children and files, which climbs toward the
 * root. The static SelectionMode flag is cleared during this cascade so that only the folder where
 * the change began reports it to FileManager. Plain BackupFolder children are converted into tree
 * items on demand, and SetOriginalSelection seeds the marks from the notBackup and toBackup path
 * lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Common.Backup;
using Common.Logger;

namespace Backup
{
    /// <summary>
    /// Gui Item extends <see cref="BackupFolder"/> and implements the INotifyPropertyChanged interface.
    /// </summary>
    public class BackupFolderTreeItem : BackupFolder, INotifyPropertyChanged
    {
        public bool IsEnabled { get; set; }
        public string CauseForDenial;

        public bool? IsChecked
        {
            get { return _isChecked;}
            set { SetIsChecked(value, true, true); }
        }

        public Visibility Visibility { get; set; }
        
        /// <summary>
        /// Shared by all instances; while true, a check change is forwarded to FileManager.
        /// SetIsChecked turns it off during its cascade and restores it afterwards.
        /// </summary>
        public static bool SelectionMode = true;

        /// <summary>
        /// Sets the backing field without cascading, calling FileManager or raising
        /// PropertyChanged.
        /// </summary>
        public void SetCheckStateDirectly(bool? state)
        {
            _isChecked = state;
        }

        public void SetCheckStateDirectly(bool? state, HashSet<string> exceptions)
        {
            // The mark becomes indeterminate when any exception path starts with this folder's
            // Path, ignoring case; for example, Path C:\Data with exception C:\Data\Tmp gives
            // null.
            if (exceptions == null || exceptions.Count == 0) _isChecked = state;
            else _isChecked = exceptions.Any(s => s.StartsWith(Path, StringComparison.InvariantCultureIgnoreCase)) ? null : state;
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // An unchanged value returns here, which also ends the upward VerifyCheckState chain
            // and raises no notification.
            if (value == _isChecked) return;

            //before the state in the model starts being updated, 
            //remember the selection mode so that it can be updated if needed
            bool currentMode = SelectionMode;

            // A null value only records the indeterminate state; children, files and FileManager
            // are left as they are.
            if (value != null)
            {
                SelectionMode = false;

                if (updateChildren && Children != null)
                {
                    for (int i = 0; i < Children.Count; i++)
                    {
                        var child = Children[i];
                        BackupFolderTreeItem bfti;
                        // A child that is still a plain BackupFolder fails the cast; it is
                        // converted, stored back in the list and the failure logged.
                        try { bfti = (BackupFolderTreeItem)child; }
                        catch (Exception ex) 
                        { 
                            bfti = FromBackUpFolder(child);
                            Children[i] = bfti;
                            LogWriter.LogEntry($"Exception in BackupFolderTreeItem.SetIsChecked: {ex.ToString()}", LogDetailLevel.High); 
                        }
                        // updateParent is false so the children do not each re-verify this folder
                        // mid-loop; this folder's own parent check runs once below.
                        bfti.SetIsChecked(value, true, false);
                    }
                }

                if (Files != null)
                {
                    foreach (var file in Files)
                    {
                        file.IsSelected = value.Value;
                        file.IsChecked = value.Value;
                    }
                }
                
                //If selection mode is on, tell FileManager
                if (currentMode) FileManager.ChangeFolder(this, value.Value);
            }

            _isChecked = value;
            
            // The parent must be a BackupFolderTreeItem for this cast to succeed.
            if (updateParent && ParentFolder != null) ((BackupFolderTreeItem)ParentFolder).VerifyCheckState();

            //after the state in the model is updated, restore selection mode
            SelectionMode = currentMode;
            OnPropertyChanged("IsChecked");
        }

        public void VerifyCheckState()
        {
            // All children must agree: true, true, false gives null; with no children the state
            // starts as null.
            bool? state = null;
            for (int i = 0; i < Children.Count; ++i)
            {
                var current = ChildItem(i).IsChecked;
                if (i == 0) state = current;
                else if (state != current) { state = null; break; }
            }

            if (state != null || Children.Count == 0)
            {
                // With agreeing children, or none, the files must agree with each other and with
                // the children. Children all true with files selected true and false yields null;
                // no children and all files selected yields true.
                if (Files is { Count: > 0 })
                {
                    bool? filesState = null;
                    for (int j = 0; j < Files.Count; j++)
                    {
                        bool? currentFileState = Files[j].IsSelected;
                        if (j == 0) filesState = currentFileState;
                        else if (filesState != currentFileState) { filesState = null; break; }
                    }

                    state ??= filesState;
                    if (state != filesState) state = null; // If some files are selected but not others, set to indeterminate
                }
            }

            // Children are not touched, but the result propagates to this folder's parent in turn.
            SetIsChecked(state, false, true);
        }

        public void ResetSelection()
        {
            IsChecked = false;
            if (Children == null) return;

            // The setter skips folders already false, so this walk still resets descendants below
            // such a folder.
            for (int i = 0; i < Children.Count; i++)
            {
                ChildItem(i).ResetSelection();
            }
        }

        public bool SetOriginalSelection(List<string> notBackup, List<string> toBackup)
        {
            // Disabled folders are unchecked and report false without visiting their children.
            if (!IsEnabled)
            {
                IsChecked = false;
                return false;
            }

            bool? selected = false;

            string currentFolderPath = Path.EndsWith("\\") ? Path : Path + "\\";

            // Entries get a trailing backslash before matching, so C:\Da does not match C:\Data\.
            // LastOrDefault takes the last matching entry in list order, not the longest.
            var greatestExceptionPath = notBackup.LastOrDefault(s => currentFolderPath.StartsWith(s.EndsWith("\\") ? s : s + "\\", StringComparison.InvariantCultureIgnoreCase));
            var greatestInclusionPath = toBackup.LastOrDefault(s => currentFolderPath.StartsWith(s.EndsWith("\\") ? s : s + "\\", StringComparison.InvariantCultureIgnoreCase));
            if (!string.IsNullOrEmpty(greatestInclusionPath)) greatestInclusionPath = greatestInclusionPath.EndsWith("\\") ? greatestInclusionPath : greatestInclusionPath + "\\";

            // For C:\Data, a notBackup entry C:\ gives true, but a toBackup entry C:\Data is
            // longer (8 vs 3 characters after normalising) and gives false.
            if (!string.IsNullOrEmpty(greatestExceptionPath))
            {
                greatestExceptionPath = greatestExceptionPath.EndsWith("\\") ? greatestExceptionPath : greatestExceptionPath + "\\";
                selected = true;
                if (!string.IsNullOrEmpty(greatestInclusionPath) && greatestInclusionPath.Length > greatestExceptionPath.Length) selected = false;
            }

            // If a listed path of the opposite kind lies inside this folder (a case-sensitive
            // prefix test here), the folder is only partly selected and becomes null.
            if ((selected == false && notBackup.Any(s => s.StartsWith(currentFolderPath))) ||
                (selected == true && toBackup.Any(s => s.StartsWith(currentFolderPath)))
                )
            {
                selected = null;
            }

            if (Children == null) { IsChecked = selected; return false; }

            // Any stops at the first child that returns true, leaving later children unvisited;
            // Cast requires every child to already be a BackupFolderTreeItem.
            if (Children.Cast<BackupFolderTreeItem>().Any(child => child.SetOriginalSelection(notBackup, toBackup)))
            {
                if(Children.Cast<BackupFolderTreeItem>().All(child2 => child2.IsChecked is true)) IsChecked = true;
                return true;
            }
            // Assigning through the setter after the children were processed pushes a non-null
            // value back down over their individual marks and may notify FileManager.
            IsChecked = selected;

            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private bool? _isChecked = false;

        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        private BackupFolderTreeItem ChildItem(int i)
        {
            // Converted children replace the originals in the list so later lookups return the
            // same instance.
            if (Children[i] is BackupFolderTreeItem item) return item;
            item = FromBackUpFolder(Children[i]);
            Children[i] = item;
            return item;
        }

        public static BackupFolderTreeItem FromBackUpFolder(BackupFolder subFolder)
        {
            // Files receives the source's reference and is re-parented to the new item below; the
            // check mark starts false.
            var bfti = new BackupFolderTreeItem
            {
                DeviceId = subFolder.DeviceId,
                DeviceName = subFolder.DeviceName,
                DeviceType = subFolder.DeviceType,
                Name = subFolder.Name,
                Path = subFolder.Path,
                Size = subFolder.Size,
                Type = subFolder.Type,
                Files = subFolder.Files,
                ParentFolder = subFolder.ParentFolder,
                IsEnabled = true,
                ToDelete = subFolder.ToDelete,
                ItemsFetched = subFolder.ItemsFetched
            };


            if (bfti.Files != null)
            {
                foreach (var file in bfti.Files)
                {
                    file.ParentFolder = bfti;
                }
            }

            if (subFolder.Children != null)
            {
                foreach (var child in subFolder.Children)
                {
                    // Children are converted recursively, and their ParentFolder is pointed at the
                    // new item instead of the source folder.
                    var converted = FromBackUpFolder(child);
                    converted.ParentFolder = bfti;
                    bfti.Children.Add(converted);
                }
            }

            return bfti;
        }
    }
}
