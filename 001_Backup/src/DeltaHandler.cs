/*
 * Stores files on the server as encrypted blocks plus a version record for each file, and restores
 * them by downloading and reassembling those blocks. A backup cuts the file into blocks with
 * CreateBlocksList, or, for a changed file, with SplitBlocks and CreateBlockListNextVersion, which
 * reuse previous blocks whose MD5 and SHA-256 still match. CreateNewBlocks asks CheckBlocksExists
 * which blocks the server lacks and queues them through SendDataBlock. CheckAllBlocks then flushes
 * the queue and re-sends anything still missing before UpdateFileVersion uploads the record. A
 * restore reads the record with GetFileVersion and ParseFileVersionInfo, then writes each part
 * block by block through GetDataBlock into a temp file that can be resumed. Each instance holds
 * the state of one file operation at a time (_file, the upload queue, FileProgress, the error
 * fields and WrongBlocks), and the work loops poll Cancel, SkipFile and Pause.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Communication;

namespace Backup
{
    public class DeltaHandler
    {
        /// <summary>
        /// Size of the read buffer in CreateBlocksList and of the BufferedStream wrappers. Each
        /// read of up to this many bytes is cut into blocks on its own, so block boundaries start
        /// again at every multiple of it.
        /// </summary>
        const int BufferSize = 6144000;

        /// <summary>
        /// Encrypted blocks waiting to be uploaded as one batch. SendDataBlock fills it,
        /// FlushBlocksToServer and SendDataBlock empty it, and BackUpFile drops whatever is left
        /// when it returns.
        /// </summary>
        private List<FileBlockToSend> _blocksToSend;
        /// <summary>
        /// Sum of FullLength over _blocksToSend. It is compared with
        /// Configuration.Values.BlockPacketSize to decide when the batch must be sent before the
        /// next block is added.
        /// </summary>
        private long _blockSizesToSend;

        /// <summary>
        /// Progress of the current file. RestoreFile, BackUpFile and RestoreSystemState replace it
        /// at their start, and it stays null until one of them has run.
        /// </summary>
        public FileProgress FileProgress;
        CommunicationServer _server;

        /// <summary>
        /// Polled by the backup and restore loops. Setting it from another thread makes the running
        /// operation return false at its next check. While restoring, it is checked only after a
        /// block that had to be downloaded.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// During a restore, stops the part after the current downloaded block, deletes its temp
        /// file and reports the skipped remainder to ProgressSituation.
        /// </summary>
        public volatile bool SkipFile;
        /// <summary>
        /// During a restore, stops after the current downloaded block but keeps the .nxtemp file,
        /// so a later restore of the same target resumes from the blocks already written.
        /// </summary>
        public volatile bool Pause;
        /// <summary>
        /// Last error message. Compressor.ZipPackageStream also receives it by ref, together with
        /// ErrorType.
        /// </summary>
        public string ErrorText;
        public FailedBackupErrorType ErrorType;
        /// <summary>
        /// Description of the file being backed up or restored. The private helpers read and fill
        /// its parts and blocks, so a public entry point must set it before they run.
        /// </summary>
        private FileDesc _file;
        /// <summary>
        /// Server-side name that BackUpFile reads the previous version record from and uploads the
        /// new one under.
        /// </summary>
        private string _backupPath;
        private readonly UserConfiguration _userConfig;

        /// <summary>
        /// If no server was assigned, one is created on first access with no user configuration.
        /// Every constructor assigns a server, so this lazy branch runs only after _server has been
        /// set back to null.
        /// </summary>
        private CommunicationServer Server
        {
            get { return _server ?? (_server = new CommunicationServer(null)); }
            set { _server = value; }
        }

        /// <summary>
        /// Minimum time between the server version and the local file before BackUpFile uploads a
        /// new version. _oneDay is the same limit for Outlook and application data files.
        /// </summary>
        private readonly TimeSpan _oneSecond = new TimeSpan(0, 0, 0, 1);
        private readonly TimeSpan _oneDay = new TimeSpan(1, 0, 0, 0);
        /// <summary>
        /// Blocks that GetDataBlock gave up on as corrupt. This class only adds to the list, so on
        /// a reused instance, entries from earlier restores also make RestoreFile and
        /// RestoreSystemState report failure.
        /// </summary>
        public List<FileBlock> WrongBlocks = new List<FileBlock>();
        /// <summary>
        /// Prefix removed from part names once their blocks are confirmed, and a directory deleted
        /// after a backup if it exists. BackUpFile resets it to empty for every file.
        /// </summary>
        private string _tempDir = string.Empty;

        /// <summary>
        /// Uses the current user configuration and a new server connection, calling
        /// Authorize(false) on it before any request is made.
        /// </summary>
        public DeltaHandler()
        {
            ErrorType = new FailedBackupErrorType();
            _blockSizesToSend = 0;
            _userConfig = Configuration.CurrentUserConfiguration;
            Server = new CommunicationServer(null);
            Server.Authorize(false);
        }

        public DeltaHandler(UserConfiguration userConfiguration)
        {
            ErrorType = new FailedBackupErrorType();
            _blockSizesToSend = 0;
            _userConfig = userConfiguration;
            Server = new CommunicationServer(userConfiguration);
            Server.Authorize(false);
        }

        /// <summary>
        /// Shares an existing connection and takes its user configuration. Unlike the other
        /// constructors it does not call Authorize, so authorization is left to whoever created the
        /// server.
        /// </summary>
        public DeltaHandler(CommunicationServer server)
        {
            _userConfig = server.UserConfig;
            ErrorType = new FailedBackupErrorType();
            _blockSizesToSend = 0;
            Server = server;
        }

        /// <summary>
        /// The deletion criteria map onto the arguments of Server.DeleteFile: a path list, an
        /// extension list and a size. Unused criteria get null, and the size gets -1.
        /// </summary>
        public bool DeleteFile(string filePath)
        {
            var filePaths = new List<string> { filePath };
            return Server.DeleteFile(filePaths, null, -1, false);
        }

        /// <summary>
        /// A null or empty list returns false without contacting the server.
        /// </summary>
        public bool DeleteFile(List<string> filePath)
        {
            if (filePath == null || filePath.Count == 0) return false;
            return Server.DeleteFile(filePath, null, -1, false);
        }

        /// <summary>
        /// BackgroundWorker handler. e.Argument is read as a List&lt;string&gt; of paths, and the
        /// server's result is discarded.
        /// </summary>
        public void DeleteFileByPath(object sender, DoWorkEventArgs e)
        {
            var list = e.Argument as List<string>;
            Server.DeleteFile(list, null, -1, false);
        }

        /// <summary>
        /// Sizes of zero or less are rejected here. The other calls pass -1 when no size filter
        /// applies.
        /// </summary>
        public bool DeleteFilesBySize(long fileSize)
        {
            if (fileSize <= 0) return false;
            return Server.DeleteFile(null, null, fileSize, false);
        }

        /// <summary>
        /// BackgroundWorker variant. Convert.ToInt64 throws if e.Argument cannot be converted, and
        /// no lower bound is checked here.
        /// </summary>
        public void DeleteFilesBySize(object sender, DoWorkEventArgs e)
        {
            long fileSize = Convert.ToInt64(e.Argument);
            Server.DeleteFile(null, null, fileSize, false);
        }

        /// <summary>
        /// Extensions are passed on exactly as given; the worker variant below strips a leading dot
        /// first.
        /// </summary>
        public bool DeleteFilesByExtension(List<string> fileExtension)
        {
            return fileExtension != null && fileExtension.Count > 0 && Server.DeleteFile(null, fileExtension, -1, false);
        }

        /// <summary>
        /// Turns ".txt" into "txt" and leaves "txt" unchanged. A null or non-list argument returns
        /// without contacting the server.
        /// </summary>
        public void DeleteFilesByExtension(object sender, DoWorkEventArgs e)
        {
            var list = e.Argument as List<string>;
            List<string> fileExtension;
            if (list != null)
                fileExtension = list.Select(str => str.StartsWith(".") ? str.Substring(1, str.Length - 1) : str).ToList();
            else return;
            Server.DeleteFile(null, fileExtension, -1, false);
        }

        /// <summary>
        /// Restores one version of a backed-up file to backupFile.PathToRestore and returns true
        /// only if every block arrived intact. A version with zero parts produces an empty file, a
        /// single part is written straight to the target, and several parts are written through
        /// RestoreFile(string), which assembles them from a temp folder. After a successful write,
        /// the file gets the version's date. If the backup filter accepts the restored path, the
        /// version record is uploaded again under the restored name.
        /// </summary>
        public bool RestoreFile(BackupFile backupFile)
        {
            FileProgress = new FileProgress { StartDate = DateTime.Now, Operation = FileOperation.Unknown, FileName = backupFile.Path };

            // SelectedVersion picks the revision and DeviceId the source machine. Null means no
            // record could be read, and the reason is in the server's last error.
            _file = GetFileVersion(backupFile.Path, backupFile.SelectedVersion, deviceId: backupFile.DeviceId);

            if (_file == null)
            {
                LogWriter.LogEntry("Error: :" + backupFile.Path + " server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                ErrorType = Server.LastErrorType;
                return false;
            }

            LogWriter.LogEntry(string.Format("Start to restore file {0} with size {1} to {2}", backupFile.Path,
                _file.Length, backupFile.PathToRestore), LogDetailLevel.Error);
            // A version with no parts stands for an empty file, so any existing file at the target
            // is replaced by a zero-length one.
            if (_file.FileParts.Count == 0)
            {
                if (File.Exists(backupFile.PathToRestore))
                    File.Delete(backupFile.PathToRestore);
                FileStream fsw = File.Create(backupFile.PathToRestore);
                fsw.Flush();
                fsw.Close();
                FileProgress.Operation = FileOperation.Completed;
                return true;
            }
            FileProgress.RealSize = _file.Length;
            // RealSize is the file length from the record, while Size is the sum of its part
            // lengths.
            FileProgress.Size = _file.FileParts.Sum(p => p.Length);
            FileProgress.Operation = FileOperation.Uploading;

            bool restoreResult;
            // A single part is restored directly to the target path; several parts are written
            // separately and combined by RestoreFile(string).
            if (_file.FileParts.Count == 1)
                restoreResult = RestoreFile(backupFile.PathToRestore, _file.FileParts[0]);
            else
                restoreResult = RestoreFile(backupFile.PathToRestore);
            if (restoreResult)
            {
                // Any block that GetDataBlock could not fetch intact makes the restore count as
                // failed, even though the file was written. Each such block is logged in
                // version-record form.
                if (WrongBlocks.Count > 0)
                {
                    ErrorType = FailedBackupErrorType.UnKnown;
                    ErrorText = "File can be broken. Some blocks corrupt";
                    StringBuilder log = new StringBuilder();
                    log.AppendLine("this blocks are are corrupt:");
                    foreach (var fileBlock in WrongBlocks)
                    {
                        log.AppendLine(fileBlock.ToVerFileString());
                    }
                    LogWriter.LogEntry(log.ToString(), LogDetailLevel.Debug);

                    FileProgress.Operation = FileOperation.Failed;
                    return false;
                }

                var fi = new FileInfo(backupFile.PathToRestore);
                // Gives the restored file the modification time of the chosen version rather than
                // the time of the restore.
                fi.LastWriteTime = _file.GetVersionDate(backupFile);

                FileProgress.Operation = FileOperation.Done;

                // Failures while registering the restored file again are only logged; the restore
                // is still reported as completed.
                try
                {
                    
                    if (_userConfig.BackupFilter.CheckFile(backupFile.PathToRestore))
                    {
                        // LastChangedData is read back from the restored file, so the uploaded
                        // record carries the date just set. If a later BackUpFile is given this
                        // same name, it finds a difference under one second and treats the file as
                        // already backed up.
                        _file.LastChangedData = Functions.GetFileDateTime(backupFile.PathToRestore);
                        var fileNames = backupFile.PathToRestore;
                        // A path on a currently attached external disk is renamed to use the
                        // disk's serial number in place of the drive letter. With E:\ listed,
                        // E:\docs\a.txt becomes the serial number followed by :\docs\a.txt. Paths
                        // on other drives keep their letter.
                        var devices = DiskManager.GetCurrentExternalHD();
                        var index = fileNames.IndexOf(":", StringComparison.Ordinal);
                        if (index > 0)
                        {
                            var originalFileNameRoot = fileNames.Substring(0, index);
                            var originalFileNameSuffix = fileNames.Substring(index + 1, fileNames.Length - index - 1);
                            var diskInfo = devices.FindIndex(l => l.DiskName == originalFileNameRoot + @":\");
                            if (diskInfo != -1)
                            {
                                fileNames = devices[diskInfo].SerialNumber + ":" + originalFileNameSuffix;
                            }
                        }
                        _file.FileName = fileNames;
                        UpdateFileVersion(_file, _file.FileName);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(string.Format("Exception in DeltaHandler.RestoreFile: {0}", e.ToString()), LogDetailLevel.Detailed);
                }

                FileProgress.Operation = FileOperation.Completed;

                return true;
                
            }
            
            FileProgress.Operation = FileOperation.Failed;
            return false;
        }

        /// <summary>
        /// Restores every part of a multi-part file into the temp folder under the part names, then
        /// ZipCompoundFile builds filePath from that folder. A failed part deletes the folder and
        /// returns false. A cancel returns false and leaves the folder in place. The progress
        /// totals are first set to the real length and the sum of the part lengths.
        /// </summary>
        private bool RestoreFile(string filePath)
        {
            _userConfig.ProgressSituation.RestoreUpdateFileSize(_file.Length, _file.FileParts.Sum(p => p.Length));
            string folder = Helper.GetTempPath();
            Directory.CreateDirectory(folder);
            bool restoreResult = true;
            foreach (var part in _file.FileParts)
            {
                if (Cancel)
                    return false;
                // folder and part.PartName are joined without a separator, so the stored part
                // names decide the layout under the folder.
                restoreResult &= RestoreFile(folder + part.PartName, part);
                if (!restoreResult)
                {
                    Directory.Delete(folder, true);
                    return false;
                }
            }
            // Each pair of consecutive backslashes in the target path is collapsed to one before
            // the compound file is built.
            CompoundFileOperations.ZipCompoundFile(filePath.Replace("\\\\", "\\"), folder, 1);
            Directory.Delete(folder, true);
            return true;
        }

        /// <summary>
        /// Writes one part from its block list. Data goes to filePath plus ".nxtemp", and only when
        /// every block is written is that temp file moved over filePath, replacing any existing
        /// file. An existing temp file is treated as an earlier partial attempt:
        /// SwitchBlocksInRestore counts its leading blocks that still match, and writing resumes
        /// after them. Returns false on a failed block, on Cancel, SkipFile or Pause, and on
        /// exceptions; all of these except Pause delete the temp file.
        /// </summary>
        private bool RestoreFile(string filePath, FilePart desc)
        {
            // A part without blocks becomes an empty file, with any missing directory created
            // first.
            if (desc.FileBlocks.Count() == 0)
            {
                try
                {
                    var fi = new FileInfo(filePath);
                    if (fi.Exists)
                        fi.Delete();
                    if (!fi.Directory.Exists)
                        fi.Directory.Create();
                    FileStream fsw = fi.Create();
                    fsw.Flush();
                    fsw.Close();
                    return true;
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not create empty file " + e, LogDetailLevel.Error);
                    return false;
                }
            }

            var startHandler = 0;
            var tempFile = filePath + ".nxtemp";
            FileMode fileMode = FileMode.Create;
            if (File.Exists(tempFile))
            {
                // OpenOrCreate keeps the bytes already on disk, so the matched blocks are not
                // downloaded again.
                startHandler = SwitchBlocksInRestore(tempFile, desc);
                fileMode = FileMode.OpenOrCreate;
                
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
                using (var fs = new FileStream(tempFile, fileMode))
                {
                    // Example: with blocks of 100, 100 and 50 bytes of which the first two are
                    // still valid, startHandler is 2. Writing then resumes at offset 200, and 200
                    // bytes are credited to progress at once.
                    if (startHandler != 0)
                    {
                        long curoffset = 0;
                        for (int i = 0; i < startHandler; i++)
                        {
                            curoffset += desc.FileBlocks[i].Length;
                        }
                        fs.Seek(curoffset, SeekOrigin.Begin);
                        FileProgress.BlocksProgress += curoffset;
                        _userConfig.ProgressSituation.RestoreBlockDownloaded(curoffset);
                    }
                    for (int i = startHandler; i < desc.FileBlocks.Count; i++)
                    {
                        var block = desc.FileBlocks[i];

                        // SendDataBlock never uploads small blocks. Their Checksum field carries
                        // the data itself as hex, and the decoded length must equal the block
                        // length or the part fails.
                        if (block.IsSmallBlock)
                        {
                            byte[] data = BytesFromHex(block.Checksum);
                            if (data.Length != block.Length)
                            {
                                LogWriter.LogEntry("Error: Inconsistent file block", LogDetailLevel.Error);
                                return false;
                            }
                            fs.Write(data, 0, data.Length);
                            FileProgress.BlocksProgress += data.Length;
                        }
                        else
                        {
                            // GetDataBlock downloads, decrypts, decompresses and verifies the
                            // block, then writes it at the stream's current position.
                            if (!GetDataBlock(fs, block))
                            {
                                fs.Flush();
                                fs.Close();
                                File.Delete(tempFile);
                                return false;
                            }
                            FileProgress.BlocksProgress += block.Length;
                            if (Cancel)
                            {
                                fs.Flush();
                                fs.Close();
                                File.Delete(tempFile);
                                return false;
                            }
                            // Reports the length of the whole part and the bytes before block i.
                            // For example, blocks of 10, 20 and 30 bytes skipped at i = 1 give 60
                            // and 10.
                            if (SkipFile)
                            {
                                fs.Flush();
                                fs.Close();
                                File.Delete(tempFile);
                                long curdPosition = 0;
                                long curFullLength = 0;
                                for (int j = 0; j < desc.FileBlocks.Count; j++)
                                {
                                    curFullLength += desc.FileBlocks[j].Length;
                                    if (j >= i) continue;
                                    curdPosition += desc.FileBlocks[j].Length;
                                }
                                _userConfig.ProgressSituation.RestoreSkipFile(curFullLength, curdPosition);
                                return false;
                            }
                            // Pause closes the stream but leaves the temp file, which the next
                            // call for this path resumes from.
                            if (Pause)
                            {
                                fs.Flush();
                                fs.Close();
                                return false;
                            }
                        }
                        _userConfig.ProgressSituation.RestoreBlockDownloaded(block.Length);
                    }
                    // Truncates the file to what has been written, dropping stale bytes that a
                    // longer earlier temp file left beyond the last block.
                    fs.SetLength(fs.Position);
                    fs.Flush();
                    fs.Close();
                }

                var fin = new FileInfo(filePath);
                if (!Directory.Exists(fin.DirectoryName))
                    Directory.CreateDirectory(fin.DirectoryName);
                if (fin.Exists)
                    fin.Delete();
                File.Move(tempFile, filePath);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                // Access errors also mark the failure as Backup_Fail and take ErrorText from the
                // server's last error.
                LogWriter.LogEntry("Error: Exception in restore file: " + filePath + " exception: " + e, LogDetailLevel.Error);
                ErrorText = Server.LastErrorText;
                ErrorType = FailedBackupErrorType.Backup_Fail;
                File.Delete(tempFile);
                return false;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in restore file: " + filePath + " exception: " + e, LogDetailLevel.Error);
                File.Delete(tempFile);
                return false;
            }
        }

        /// <summary>
        /// Returns how many leading blocks of desc the temp file already holds correctly, comparing
        /// each block's bytes with its MD5 SmallChecksum. It stops at the first short read,
        /// mismatch, end of file or Cancel. The result therefore runs from 0 to the block count,
        /// and the caller resumes writing at that block.
        /// </summary>
        private int SwitchBlocksInRestore(string tempFile, FilePart desc)
        {
            var buffer = new byte[2048000];
            int read;
            int i = 0;
            using (var fs = new FileStream(tempFile, FileMode.Open))
            {
                using (var bs = new BufferedStream(fs, DeltaHandler.BufferSize))
                {
                    while (i < desc.FileBlocks.Count && (read = bs.Read(buffer, 0, desc.FileBlocks[i].Length)) > 0 && !Cancel)
                    {
                        var block = desc.FileBlocks[i];
                        if (read < block.Length || !block.SmallChecksum.Equals(Functions.GetMD5(buffer, 0, block.Length)))
                        {
                            break;
                        }
                        i++;
                    }
                }
            }
            return i;
        }

        /// <summary>
        /// Backs up one file and returns true when the server holds a current version afterwards,
        /// including when nothing needed uploading. filePath is the file that is read, originalPath
        /// is the name whose timestamp and metadata are recorded, and backupPath is the name the
        /// version record is stored under. Files changed less than a second after the server record
        /// (a day for Outlook and application data files) are skipped. Otherwise either a whole new
        /// block list or only the changed blocks are uploaded.
        /// </summary>
        public bool BackUpFile(string filePath, long fileLength, string originalPath, string backupPath)
        {
            _backupPath = backupPath;
            LogWriter.LogEntry(string.Format("Start to backup file {0}({1}) with size {2}", originalPath, filePath, fileLength), LogDetailLevel.Debug);
            ErrorType = FailedBackupErrorType.NoError;
            ErrorText = string.Empty;
            _tempDir = string.Empty;
            try
            {
                FileProgress = new FileProgress { StartDate = DateTime.Now, Operation = FileOperation.Unknown, FileName = originalPath };
                FileProgress.RealSize = fileLength;
                FileProgress.Size = fileLength;
                // toBackup is passed as true. A null result covers both a file with no version yet
                // and a failed lookup, and both lead to a full backup below.
                var fileOnServer = GetFileVersion(_backupPath, -1, true);
                if (Cancel)
                    return false;
                _file = new FileDesc { FileName = originalPath, Length = fileLength, LastChangedData = Functions.GetFileDateTime(originalPath) };
                
                // The difference is local time minus server time, so a local file older than the
                // server record also counts as unchanged. Example: local 10:00:00.4 against server
                // 10:00:00.0 gives 0.4 s, below the limit, so the file is only counted as handled
                // and uploaded in the progress totals.
                if (fileOnServer != null && _file.LastChangedData - fileOnServer.LastChangedData < _oneSecond)
                {
                    if (!Cancel)
                    {
                        _userConfig.ProgressSituation.BackupBlockHandled(_file.Length);
                        _userConfig.ProgressSituation.BackupBlockUploaded(_file.Length, true);
                    }
                    return true;
                }

                if (_file.IsOutlookFile || _file.IsAppDataFile)
                {
                    //outlook and application data files are backed up at most once a day
                    if (fileOnServer != null && _file.LastChangedData - fileOnServer.LastChangedData < _oneDay)
                    {
                        LogWriter.LogEntry(string.Format("File {0} won't be backed up, because .pst files must be backed up not more one in day", originalPath), LogDetailLevel.Debug);
                        if (!Cancel)
                        {
                            _userConfig.ProgressSituation.BackupBlockHandled(_file.Length);
                            _userConfig.ProgressSituation.BackupBlockUploaded(_file.Length, true);
                        }
                        return true;
                    }
                }
                
                // When the description has no parts yet, the whole file becomes one part named by
                // filePath with the given length.
                if (!_file.FileParts.Any())
                {
                  _file.FileParts.Add(new FilePart
                        {
                            PartName = filePath,
                            Length = fileLength
                        });
                }
                // A zero-length file always takes the new-file path, as does a file with no server
                // record.
                return fileOnServer == null || _file.Length == 0
                           ? BackUpNewFile()
                           : BackUpNextVersion(fileOnServer);
            }
            catch (UnauthorizedAccessException e)
            {
                ErrorType = FailedBackupErrorType.Backup_Fail;
                ErrorText = "Unauthorized exception in DeltaHanlder.Backup: " + e.Message;
                LogWriter.LogEntry("Unauthorized exception in DeltaHanlder.Backup: " + e, LogDetailLevel.Error);
            }
            catch (Exception e)
            {
                ErrorType = FailedBackupErrorType.UnKnown;
                ErrorText = "Exception in DeltaHanlder.Backup: " + e.Message;
                LogWriter.LogEntry("Exception in DeltaHanlder.Backup: " + e, LogDetailLevel.Error);
            }
            finally
            {
                // Clears any queued blocks. On the upload paths that succeed, CheckAllBlocks has
                // already flushed them, so only blocks from a failed or cancelled run are dropped
                // here.
                if (_blocksToSend != null && _blocksToSend.Count > 0)
                {
                    _blocksToSend.Clear();
                    _blocksToSend = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Cuts every part into blocks from scratch, uploading the ones the server lacks while
        /// reading. CheckAllBlocks then confirms that all blocks are present before the version
        /// record is uploaded. If any part fails to read or any block stays missing, the record is
        /// not uploaded.
        /// </summary>
        private bool BackUpNewFile()
        {
            LogWriter.LogEntry("Backup New file", LogDetailLevel.Detailed);
            DateTime time = DateTime.Now;
            try
            {
                FileProgress.Operation = FileOperation.Handling;

                LogWriter.LogEntry("Backup New file. Childfiles:" + _file.FileParts.Count().ToString(), LogDetailLevel.Detailed);
                foreach (var p in _file.FileParts)
                {
                    if ((Cancel))
                        return false;
                    LogWriter.LogEntry(p.PartName, LogDetailLevel.Detailed);
                    using (var fileWrapper = new AlphaFileWrapper(p.PartName))
                    using (var bs = new BufferedStream(fileWrapper.AlphaStream, DeltaHandler.BufferSize))
                    {
                        // For PDF files, blocks that follow the file's internal regions are tried
                        // first; CreateBlocksList falls back to fixed-size blocks when that yields
                        // nothing.
                        p.FileBlocks = CreateBlocksList(bs, _file.IsPdfFile);
                        if (p.FileBlocks == null)
                            return false;

                        if (Cancel)
                            return false;
                    }
                }

                if (!CheckAllBlocks())
                {
                    LogWriter.LogEntry("File was not backed up.", LogDetailLevel.Debug);
                    return false;
                }
                LogWriter.LogEntry("a ver file", LogDetailLevel.Detailed);
                if (!UpdateFileVersion(_file, _backupPath))
                    return false;
                LogWriter.LogEntry("File version uploaded.", LogDetailLevel.Debug);
                LogWriter.LogEntry("Clear temp dirs", LogDetailLevel.Detailed);
                if (!string.IsNullOrEmpty(_tempDir) && Directory.Exists(_tempDir))
                    Directory.Delete(_tempDir, true); 
                
                // Total block count over all parts, logged together with the elapsed time and the
                // optimum block size for this length.
                var count = _file.FileParts.Aggregate(0L, (current, part) => current + part.FileBlocks.Count);
                LogWriter.LogEntry(string.Format("TimeCheck. Backup file {0} with size {1} finished\nTime: {2}.\nBlock count:{3}\nOptimalSize:{4}",
                    _file.FileName, _file.Length, DateTime.Now - time, count, FileBlock.GetOptimumBlockSize(_file.Length)), LogDetailLevel.Debug);
            }
            catch (Exception e)
            {
                // Every exception here is reported as Size_Error, whatever its cause.
                ErrorText = "Error: Could not Backup new file:" + e.Message;
                ErrorType = FailedBackupErrorType.Size_Error;
                LogWriter.LogEntry("Error: Could not Backup new file:" + e, LogDetailLevel.Error);
                return false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(_tempDir) && Directory.Exists(_tempDir))
                    Directory.Delete(_tempDir, true);
            }
            return true;
        }

        /// <summary>
        /// Flushes the pending batch, then asks which blocks of each part the server still lacks,
        /// rereads those from the part's file and queues them again. Each round that finds missing
        /// blocks calls itself with tryNo + 1, and a tryNo above AlertFromFailedFilesAfterRetries
        /// fails. With a setting of 2, this allows at most rounds 0, 1 and 2. Returns true only
        /// after a round finds nothing missing.
        /// </summary>
        private bool CheckAllBlocks(int tryNo = 0)
        {
            if (tryNo > _userConfig.PersonalSettings.AlertFromFailedFilesAfterRetries)
                return false;

            // Queued blocks are sent first so that the check below takes them into account.
            if (!FlushBlocksToServer())
                return false;

            if (Cancel) return false;

            bool foundNew = false;
            // In Checking mode, CheckBlocksExists does not add to progress, because these bytes
            // were already counted when the blocks were first handled.
            FileProgress.Operation = FileOperation.Checking;
            foreach (var part in _file.FileParts)
            {
                if (Cancel) return false;
                var list = CheckBlocksExists(part.FileBlocks);

                if (list == null)
                {
                    LogWriter.LogEntry("Exception in addition Check blocks" + ErrorText, LogDetailLevel.Debug);
                    return false;
                }
                if (list.Count <= 0)
                {
                    // A part with nothing missing is finished, and the temp directory prefix is
                    // removed from its name before the record is written.
                    if (!string.IsNullOrEmpty(_tempDir))
                        part.PartName = part.PartName.Replace(_tempDir, string.Empty);
                    continue;
                }

                // The missing bytes were credited as uploaded earlier. They are taken back here
                // and credited again block by block as each one is queued, so the totals do not
                // count them twice.
                var blocksSize = list.Sum(b => (long)b.Length);
                FileProgress.BlocksProgress -= blocksSize;
                _userConfig.ProgressSituation.BackupBlockUploaded(-blocksSize, true);
                foundNew = true;

                using (var fileWrapper = new AlphaFileWrapper(part.PartName))
                using (var bs = new BufferedStream(fileWrapper.AlphaStream, 2048000 * 6))
                {
                    if (Cancel) return false;

                    LogWriter.LogEntry("Additional upload blocks", LogDetailLevel.Detailed);
                    foreach (var block in list)
                    {
                        if (Cancel)
                            return false;
                        // The missing blocks are reread, counted in progress and queued for upload
                        // again; the next round checks the server again.
                        var data = new byte[block.Length];
                        // Block offsets are relative to the part, so they index directly into the
                        // part's file.
                        bs.Seek(block.Offset, SeekOrigin.Begin);
                        bs.Read(data, 0, block.Length);
                        using (var blockData = new MemoryStream(data))
                        {
                            // A block that cannot be queued is only logged. The next round finds
                            // it still missing and tries again, up to the retry limit.
                            if (!SendDataBlock(blockData, block))
                                LogWriter.LogEntry("Exception in CheckAllBlocks. Can not upload blocks" + ErrorText, LogDetailLevel.Debug);
                        }

                        FileProgress.BlocksProgress += block.Length;
                        if (!Cancel)
                            _userConfig.ProgressSituation.BackupBlockUploaded(block.Length, false);
                    }
                    if (Cancel) return false;
                }
            }
            if (foundNew)
            {
                LogWriter.LogEntry("Not all blocks was sended to server. Trying to send it again. Try no " + tryNo.ToString(), LogDetailLevel.Debug);
                return CheckAllBlocks(tryNo + 1);
            }
            return true;
        }

        /// <summary>
        /// Builds each part's new block list against the blocks of the previous server version, so
        /// that only changed regions become new blocks. PDFs and previous versions without parts
        /// take the full new-file path, and an identical timestamp counts as already backed up.
        /// Parts with no changed blocks keep the previous block list. If no part changed at all,
        /// nothing is uploaded and true is returned.
        /// </summary>
        private bool BackUpNextVersion(FileDesc previousMainFile)
        {
            LogWriter.LogEntry("Backup Next version", LogDetailLevel.Detailed);
            if (previousMainFile == null || previousMainFile.FileParts.Count == 0 || _file.IsPdfFile)
                return BackUpNewFile();
            if (_file.LastChangedData == previousMainFile.LastChangedData)
            {
                if (!Cancel)
                {
                    _userConfig.ProgressSituation.BackupBlockHandled(_file.Length);
                    _userConfig.ProgressSituation.BackupBlockUploaded(_file.Length, true);
                }
                return true;
            }

            DateTime time = DateTime.Now;

            try
            {
                bool fileChanged = false;
                var unchangedParts = new List<KeyValuePair<FilePart, List<FileBlock>>>();
                foreach (var part in _file.FileParts)
                {
                    if (Cancel) return false;
                    // Every current part is compared with the previous version's first part,
                    // whichever part of the file it is.
                    var previousPart = previousMainFile.FileParts.FirstOrDefault();
                    var optimumBlockSize = FileBlock.GetOptimumBlockSize(part.Length);

                    var previousFileBlocks = new List<FileBlock>();
                    var updatedFileBlocks = part.FileBlocks;

                    int maxSize = 0;

                    if (previousPart != null)
                    {
                        previousFileBlocks = previousPart.FileBlocks;

                        // The largest previous block is taken as the block size the previous
                        // version used; it is 0 when there were no blocks.
                        maxSize = previousFileBlocks.Count != 0 ? previousFileBlocks.Max(fb => fb.Length) : 0;

                        updatedFileBlocks = part.FileBlocks;
                    }

                    FileProgress.Operation = FileOperation.Handling;

                    using (var fileWrapper = new AlphaFileWrapper(part.PartName))
                    using (var bufferedFileStream = new BufferedStream(fileWrapper.AlphaStream, DeltaHandler.BufferSize))
                    {

                        if (Cancel)
                            return false;

                        // Falls back to a full block list when there is nothing to compare with,
                        // when the part is under 16000 bytes, or when the block size would change
                        // and the length moved by more than ten optimum blocks. Example: with an
                        // optimum of 64000, a largest previous block of 32000 and a part 700000
                        // bytes longer than before, 700000 > 640000, so the part is cut again from
                        // scratch.
                        if (previousPart == null || previousFileBlocks.Count == 0 || part.Length < 16000 || (optimumBlockSize != maxSize && Math.Abs(part.Length - previousPart.Length) > 10 * optimumBlockSize))
                        {
                            LogWriter.LogEntry("Creating blocklist", LogDetailLevel.Detailed);

                            updatedFileBlocks.Clear();
                            var blocks = CreateBlocksList(bufferedFileStream, false);
                            if (blocks == null)
                                return false;
                            updatedFileBlocks.AddRange(blocks);
                        }
                        else
                        {
                            // The delta pass keeps the previous block size, with a floor of 16000.
                            optimumBlockSize = Math.Max(maxSize, 16000);
                            LogWriter.LogEntry("Creating blocklist Next version", LogDetailLevel.Detailed);
                            // For Outlook files whose stream length equals the part length, a
                            // version whose only changed block is the first one is treated as
                            // unchanged.
                            if (!CreateBlockListNextVersion(bufferedFileStream, optimumBlockSize,
                                                    previousFileBlocks, updatedFileBlocks, _file.IsOutlookFile && part.Length == bufferedFileStream.Length))
                                return false;

                        }
                        if (Cancel)
                            return false;

                        // An empty block list after the delta pass means the part is unchanged; an
                        // empty stream still counts as a change.
                        if (updatedFileBlocks.Count > 0 || bufferedFileStream.Length == 0)
                            fileChanged = true;
                        else
                            unchangedParts.Add(new KeyValuePair<FilePart, List<FileBlock>>(part, previousFileBlocks));
                    }
                }

                if (!fileChanged)
                {
                    LogWriter.LogEntry("File was not changed." + _file.FileName, LogDetailLevel.Debug);
                    return true;
                }

                // Unchanged parts get the previous blocks back, so the new record still describes
                // the whole file.
                foreach (var unchanged in unchangedParts)
                    unchanged.Key.FileBlocks.AddRange(unchanged.Value);

                if (!CheckAllBlocks())
                {
                    LogWriter.LogEntry("File was not backed up.", LogDetailLevel.Debug);
                    return false;
                }

                LogWriter.LogEntry("Upload ver file", LogDetailLevel.Detailed);
                if (!UpdateFileVersion(_file, _backupPath))
                    return false;
                LogWriter.LogEntry("File version uploaded.", LogDetailLevel.Debug);
                var count = _file.FileParts.Aggregate(0L, (current, part) => current + part.FileBlocks.Count);
                LogWriter.LogEntry(string.Format("TimeCheck. Backup file {0} with size {1} finished\nTime: {2}.\nBlock count:{3}\nOptimalSize:{4}",
                    _file.FileName, _file.Length, DateTime.Now - time, count, FileBlock.GetOptimumBlockSize(_file.Length)), LogDetailLevel.Debug);
                return true;

            }
            catch (Exception e)
            {
                ErrorText = "Error: Could not upload blocks.\n" + e.Message;
                ErrorType = FailedBackupErrorType.Size_Error;
                LogWriter.LogEntry("Error: Could not upload blocks.\n" + e, LogDetailLevel.Error);
            }
            finally
            {
                LogWriter.LogEntry("Clear temp dirs", LogDetailLevel.Detailed);
                if (!string.IsNullOrEmpty(_tempDir) && Directory.Exists(_tempDir))
                {
                    Directory.Delete(_tempDir, true);
                    _tempDir = string.Empty;
                }
            }
            return false;
        }

        /// <summary>
        /// Cuts the whole stream into blocks from offset 0, uploading missing ones through
        /// CreateNewBlocks as it goes. The blocks are returned with Offset and Position numbered in
        /// order. Each buffer read is split on its own: with an optimum size of 1000000, a
        /// 6144000-byte read gives six full blocks and one block of 144000 bytes. Returns null if a
        /// chunk fails, on an exception, or when the block lengths do not add up to the stream
        /// length, which also happens when Cancel ends the loop early.
        /// </summary>
        private List<FileBlock> CreateBlocksList(Stream stream, bool isPdfFile = false)
        {
            try
            {
                if (isPdfFile)
                {
                    var pdfResults = CreateBlocksListForPdf(stream);
                    // A null PDF result, for instance when no region is larger than 4000 bytes,
                    // falls through to plain blocking.
                    if (pdfResults != null)
                        return pdfResults;
                }
                int optimumBlockSize = FileBlock.GetOptimumBlockSize(stream.Length);
                var blockList = new List<FileBlock>(FileBlock.GetBlocksCount(stream.Length));
                int read;
                long fullOffset = 0;
                var buffer = new byte[DeltaHandler.BufferSize];
                stream.Seek(0, SeekOrigin.Begin);
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0 && !Cancel)
                {
                    _userConfig.ProgressSituation.BackupBlockHandled(read);
                    FileProgress.HandlingProgress += read;
                    var newBlocks = CreateNewBlocks(buffer, read, fullOffset, optimumBlockSize);
                    if (newBlocks == null)
                        return null;
                    blockList.AddRange(newBlocks);
                    // fullOffset advances by exactly the bytes read, since CreateNewBlocks covers
                    // the whole length it is given.
                    fullOffset += newBlocks.Sum(t => t.Length);
                }
                long positionCounter = 0;
                for (int i = 0; i < blockList.Count; i++)
                {
                    blockList[i].Offset = positionCounter;
                    blockList[i].Position = i;
                    positionCounter += blockList[i].Length;
                }
                if (positionCounter != stream.Length)
                {
                    ErrorText = "Error in handling file, all blocks size not equal than file Length";
                    ErrorType = FailedBackupErrorType.Size_Error;
                    LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                    FileProgress.Operation = FileOperation.Failed;
                    return null;
                }

                return blockList;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in handling file:" + e, LogDetailLevel.Debug);
                ErrorText = "Error in handling file:" + e.Message;
                ErrorType = FailedBackupErrorType.Size_Error;
            }
            return null;
        }

        /// <summary>
        /// Aligns block boundaries with the regions PdfHelper reports, ignoring regions of 4000
        /// bytes or less. The stream is blocked as alternating gaps and regions, each with its own
        /// optimum block size, and then the tail after the last region. Example: regions at 1000
        /// (length 5000) and 20000 (length 8000) give the pieces 0-1000, 1000-6000, 6000-20000,
        /// 20000-28000 and 28000 to the end. Null means no usable region or an error, and the
        /// caller then blocks the stream normally.
        /// </summary>
        private List<FileBlock> CreateBlocksListForPdf(Stream stream)
        {
            try
            {
                var blockList = new List<FileBlock>();

                //get pdf blocks positions
                var listOfUpperPartOfPdfFile = PdfHelper.ListOfPositionsAndLengths(stream);

                if (listOfUpperPartOfPdfFile == null)
                    return null;

                listOfUpperPartOfPdfFile =
                    listOfUpperPartOfPdfFile.Where(PdfBlock => PdfBlock.Length > 4000).ToList();
                if (listOfUpperPartOfPdfFile.Count == 0)
                    return null;
                
                long pointer = 0;

                for (int i = 0; i < listOfUpperPartOfPdfFile.Count; i++)
                {
                    var d = CreateBlocksListForPdf(pointer, listOfUpperPartOfPdfFile[i].Position - pointer, stream);

                    blockList.AddRange(d);

                    var d1 = CreateBlocksListForPdf(listOfUpperPartOfPdfFile[i].Position, listOfUpperPartOfPdfFile[i].Length, stream);

                    blockList.AddRange(d1);
                    pointer = listOfUpperPartOfPdfFile[i].Position + listOfUpperPartOfPdfFile[i].Length;
                }

                var d2 = CreateBlocksListForPdf(pointer, stream.Length - pointer, stream);

                blockList.AddRange(d2);

                long positionCounter = 0;
                for (int i = 0; i < blockList.Count; i++)
                {
                    blockList[i].Offset = positionCounter;
                    blockList[i].Position = i;
                    positionCounter += blockList[i].Length;
                }
                if (positionCounter != stream.Length)
                {
                    ErrorText = "Error in handling file, all blocks size not equal than file Length";
                    ErrorType = FailedBackupErrorType.Size_Error;
                    LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                    FileProgress.Operation = FileOperation.Failed;
                    return null;
                }

                return blockList;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Exception in DeltaHandler.CreateBlocksListForPdf: {0}", e.ToString()), LogDetailLevel.Detailed);
                return null;
            }
        }

        /// <summary>
        /// Blocks the byte range starting at position with length partLength, in chunks of at most
        /// BufferSize. The last chunk holds exactly the remaining bytes: a 10000000-byte range is
        /// read as 6144000 bytes and then 3856000. A range of exactly BufferSize bytes is read in
        /// one final round. Block offsets are absolute stream positions, and the caller numbers
        /// them again afterwards.
        /// </summary>
        private List<FileBlock> CreateBlocksListForPdf(long position, long partLength, Stream stream)
        {
            var optimumBlockSize = FileBlock.GetOptimumBlockSize(partLength);
            var blockList = new List<FileBlock>();

            int read;
            long readData = 0;
            int bufferSize;

            bufferSize = (int)Math.Min(partLength, BufferSize);

            stream.Seek(position, SeekOrigin.Begin);

            var buffer = new byte[bufferSize];
         
            bool endReached = false;
            
            while (!endReached)
            {
                if (readData + bufferSize < partLength)
                    read = stream.Read(buffer, 0, bufferSize);
                else
                {
                    // last round reduce buffer to remaining bytes
                    read = stream.Read(buffer, 0, (int)(partLength - readData));
                    endReached = true;
                }

                var newBlocks = CreateNewBlocks(buffer, read, readData + position, optimumBlockSize);
                blockList.AddRange(newBlocks);
                readData += newBlocks.Sum(t => t.Length);
                _userConfig.ProgressSituation.BackupBlockHandled(read);
                FileProgress.HandlingProgress += read;
                // Seeks to the next unread byte so the following read starts right after the
                // blocks just created.
                if (!endReached)
                    stream.Seek(position + readData, SeekOrigin.Begin);
            }
            return blockList;
        }

        /// <summary>
        /// Fills updatedFileBlocks with the new version's blocks, reusing previous blocks that
        /// SplitBlocks still finds intact and cutting new blocks only for the bytes between them.
        /// An empty updatedFileBlocks on return means the part is unchanged. The stream is read
        /// into a working buffer. When a read passes the offset of the next unchanged block, the
        /// bytes before that block become new blocks, the run of adjacent unchanged blocks is
        /// appended, and reading jumps past it. Offsets and positions are numbered again at the
        /// end.
        /// </summary>
        private bool CreateBlockListNextVersion(BufferedStream stream, int optimumBlockSize,
            List<FileBlock> previousFileBlocks, List<FileBlock> updatedFileBlocks, bool notBackupFirstBlock)
        {
            var changedBlocks = new List<FileBlock>();
            var unchangedBlocks = new List<FileBlock>();
            SplitBlocks(stream, previousFileBlocks, out changedBlocks, out unchangedBlocks);
            // No changed block and the same total length mean identical content, which is
            // signalled by clearing the list.
            if (changedBlocks.Count == 0 && stream.Length == previousFileBlocks.Sum(t => (long)t.Length))
            {
                updatedFileBlocks.Clear();
                return true;
            }
            if (notBackupFirstBlock && changedBlocks.Count == 1 && changedBlocks[0].Position == 0)
            {
                updatedFileBlocks.Clear();
                return true;
            }

            // Small blocks are dropped from both lists, and only the remaining blocks steer the
            // scan below.
            changedBlocks = changedBlocks.Where(b => !b.IsSmallBlock).ToList();
            unchangedBlocks = unchangedBlocks.Where(b => !b.IsSmallBlock).ToList();
            var upperUnchangedBlocksCount = unchangedBlocks.Count;
            var upperChangedBlocksCount = changedBlocks.Count;


            LogWriter.LogEntry(string.Format("Unchanged upper parts {0}, changed upper parts {1}, optimum block size {2}", upperUnchangedBlocksCount, upperChangedBlocksCount, optimumBlockSize), LogDetailLevel.Detailed);
            int workingSetSize = changedBlocks.Any() ? changedBlocks.Max(c => c.Length) : 0;

            // The buffer holds one optimum block plus two of whichever is larger, the optimum size
            // or the largest changed block. Example: an optimum of 16000 with a largest changed
            // block of 20000 gives 16000 + 2 * 20000 = 56000 bytes.
            var workingSet = new byte[optimumBlockSize + 2 * Math.Max(optimumBlockSize, workingSetSize)];
            int bytesLeft = 0;
            long position = 0;
            int read;
            int blockCounter = 0;
            stream.Seek(0, SeekOrigin.Begin);
            int findBlockCounter = 0;
            // Each read appends after the bytesLeft bytes carried over, so byteCount is everything
            // currently in the buffer.
            while ((read = stream.Read(workingSet, bytesLeft, workingSet.Length - bytesLeft)) > 0)
            {
                if (Cancel)
                    return false;
                position += read;
                int byteCount = bytesLeft + read;
                // stream.Position is the end of what has been read. Once it reaches the next
                // unchanged block's offset in the new file, that block starts inside the buffer.
                if (blockCounter < unchangedBlocks.Count && stream.Position >= unchangedBlocks[blockCounter].Offset)
                {
                    findBlockCounter = 0;
                    var unchainged = unchangedBlocks[blockCounter];
                    LogWriter.LogEntry("We find unchanged block. Offset :" + unchainged.Offset.ToString(), LogDetailLevel.Detailed);
                    // Trace: with position 0, nothing carried over and 100 bytes read, an
                    // unchanged block at 60 leaves stream.Position at 100. position becomes 60,
                    // and the first 60 buffered bytes are cut into new blocks before the unchanged
                    // run is added.
                    position -= (stream.Position - unchainged.Offset);
                    int lastByteToHandle = byteCount - (int)(stream.Position - unchainged.Offset);
                    if (lastByteToHandle > 0)
                    {
                        var workingSet1 = new byte[lastByteToHandle];
                        Buffer.BlockCopy(workingSet, 0, workingSet1, 0, lastByteToHandle);
                        bytesLeft = lastByteToHandle;
                        while (bytesLeft > 0)
                        {
                            DoByteHandling(workingSet1, optimumBlockSize, bytesLeft, out bytesLeft, updatedFileBlocks, changedBlocks);
                            if (Cancel)
                                return false;
                        }
                    }
                    long lastOldPosition = 0;
                    // position moves past the whole run of adjacent unchanged blocks, and
                    // blockCounter now points at the next separate one.
                    position += AddUnchangedBlocksToCurrent(updatedFileBlocks, ref blockCounter, ref lastOldPosition, unchangedBlocks, stream);
                    if (Cancel)
                        return false;
                    // Changed blocks at or before the old position of the last reused block are
                    // removed from the list handed to later calls.
                    changedBlocks.RemoveAll(b => b.Position <= lastOldPosition);
                    bytesLeft = 0;
                    // Reading resumes right after the run, with nothing carried over.
                    stream.Seek(position, SeekOrigin.Begin);
                    _userConfig.ProgressSituation.BackupBlockHandled(workingSet.Length - bytesLeft + position);
                }
                else
                {
                    if (Cancel)
                        return false;
                    // findBlockCounter cycles through 1, 2, 3, 4, 5, 6 and 0. In three rounds out
                    // of seven (values 1, 2 and 0) the DoByteHandling branch runs, provided the
                    // next unchanged block is less than 51200000 bytes ahead. The other rounds cut
                    // the whole buffer into optimum-size blocks.
                    findBlockCounter++;
                    if (findBlockCounter > 6)
                        findBlockCounter = 0;
                    if (findBlockCounter < 3 && blockCounter < unchangedBlocks.Count && (unchangedBlocks[blockCounter].Offset - position < 51200000))
                    {
                        LogWriter.LogEntry(string.Format("Try to find unchanged block. Offset {0}, findBlockCounter = {1}", position, findBlockCounter), LogDetailLevel.Detailed);
                        if (DoByteHandling(workingSet, optimumBlockSize, byteCount, out bytesLeft, updatedFileBlocks, changedBlocks, false))
                            findBlockCounter = 0;
                    }
                    else
                    {
                        LogWriter.LogEntry(string.Format("Create new blocks. Offset {0}, findBlockCounter = {1}", position, findBlockCounter), LogDetailLevel.Detailed);
                        // The offset passed here is provisional; the numbering loop after reading
                        // assigns the real Offset and Position.
                        var newBlocks = CreateNewBlocks(workingSet, byteCount, byteCount, optimumBlockSize);
                        if (newBlocks != null && newBlocks.Count > 0)
                        {
                            updatedFileBlocks.AddRange(newBlocks);
                            int addedBytes = newBlocks.Sum(t => t.Length);
                            FileProgress.HandlingProgress += addedBytes;
                            bytesLeft = byteCount - addedBytes;
                            if (bytesLeft > 0)
                                Buffer.BlockCopy(workingSet, addedBytes, workingSet, 0, bytesLeft);
                        }

                    }
                    _userConfig.ProgressSituation.BackupBlockHandled(workingSet.Length - bytesLeft);
                }
                if (Cancel)
                    return false;
                // Guards the next read, whose count would be negative if the carried-over bytes
                // exceeded the buffer.
                if (workingSet.Length - bytesLeft < 0)
                {
                    LogWriter.LogEntry("Error in reading through file, bytesLeft greater than buf.Length", LogDetailLevel.Error);
                    LogWriter.LogEntry("Details: streamlength:" + stream.Length.ToString() + ", position:" + stream.Position.ToString() +
                        ", buf.Length:" + workingSet.Length.ToString() + ", bytesleft:" + bytesLeft.ToString() + ", bytecount:" + byteCount.ToString() +
                        ", bytesread:" + read.ToString(), LogDetailLevel.Error);
                    ErrorText = "Bytesleft greater than buf.Length en deltahandling";
                    ErrorType = FailedBackupErrorType.Size_Error;
                    return false;
                }
            }
            // Any bytes still carried over when the stream ends are turned into blocks.
            while (bytesLeft > 0)
            {
                DoByteHandling(workingSet, optimumBlockSize, bytesLeft, out bytesLeft, updatedFileBlocks, changedBlocks);
                if (Cancel)
                    return false;
            }

            long positionCounter = 0;
            for (int i = 0; i < updatedFileBlocks.Count; i++)
            {
                updatedFileBlocks[i].Offset = positionCounter;
                updatedFileBlocks[i].Position = i;
                positionCounter += updatedFileBlocks[i].Length;
            }
            // More block bytes than stream bytes means the list cannot describe the file, so the
            // part is cut again with CreateBlocksList.
            if (positionCounter > stream.Length)
            {
                LogWriter.LogEntry("Error in handling file next version, all blocks size greater than file Length. Try to First backup blocks", LogDetailLevel.Debug);
                updatedFileBlocks.Clear();
                var blocklist = CreateBlocksList(stream, false);
                if (blocklist == null || blocklist.Count == 0)
                    return false;
                updatedFileBlocks.AddRange(blocklist);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Turns the first byteCount bytes of buf into new blocks appended to updatedFileBlocks,
        /// moves any unhandled remainder to the front of buf and reports its length in bytesLeft.
        /// Callers loop while bytesLeft is positive, so every call must make progress. When nothing
        /// could be handled it throws, unless Cancel is set, in which case it returns false with
        /// bytesLeft 0. The return value is true only when an existing block was matched.
        /// </summary>
        private bool DoByteHandling(byte[] buf, int blockSize, int byteCount, out int bytesLeft, List<FileBlock> updatedFileBlocks, List<FileBlock> changedBlocks, bool lastBlockHandling = true)
        {
            int bytesHandled = 0;
            int skipped = 0;
            lastBlockHandling = true;
            FileBlock match = null;
            if (Cancel)
            {
                bytesLeft = 0;
                return false;
            }
            if (match != null)
            {
                bytesHandled = match.Length;
                if (bytesHandled + skipped > buf.Length)
                {
                    LogWriter.LogEntry("Error in reading through file, handled bytes greater than buf.Length", LogDetailLevel.Error);
                    LogWriter.LogEntry("Details: bytesHandled:" + bytesHandled.ToString() + ", skipped:" + skipped.ToString() +
                        ", workingSet.Length:" + buf.Length.ToString() + ", match.Length:" + match.Length.ToString() + ", bytecount:" + byteCount.ToString() +
                        ", blockSize:" + blockSize.ToString() + ", finalblock:" + lastBlockHandling.ToString(), LogDetailLevel.Error);
                }
            }
            else
            {
                if (lastBlockHandling)
                {
                    skipped = byteCount;
                }
                else
                {
                    if (skipped > blockSize)
                        skipped = (skipped / blockSize) * blockSize;
                    if (skipped + blockSize <= byteCount)
                        skipped += blockSize;
                    LogWriter.LogEntry(string.Format("blocks not founded skipped {0} bytes", skipped), LogDetailLevel.Detailed);
                }
                if (skipped == 0)
                    skipped = Math.Min(blockSize, byteCount);
            }
            if (bytesHandled <= 0 && skipped <= 0)
            {
                if (!Cancel)
                    throw new Exception("No bytes handled and no bytes skipped at delta comparison (handleblock) resulting an endless loop. Please contact support.");
                bytesLeft = 0;
                return false;
            }
            if (skipped != 0)
            {
                // The handled bytes are cut as one block whose size is the byte count itself.
                var newBlocks = CreateNewBlocks(buf, skipped, skipped, skipped);
                if (newBlocks != null && newBlocks.Count > 0)
                {
                    updatedFileBlocks.AddRange(newBlocks);
                    bytesHandled += newBlocks.Sum(b => b.Length);
                    LogWriter.LogEntry(string.Format("New {0} blocks created", newBlocks.Count), LogDetailLevel.Detailed);
                }
                else
                {
                    if (!Cancel)
                    {
                        if (newBlocks != null)
                            throw new Exception("Addition zero length at delta comparison (handleblock) resulting an endless loop. Please contact support.");
                        throw new Exception("Addition null at delta comparison (handleblock) resulting an endless loop. Please contact support.");
                    }
                    bytesLeft = 0;
                    return false;
                }
            }
            if (match != null)
            {
                updatedFileBlocks.Add(match);
            }

            if (bytesHandled <= 0)
            {
                if (!Cancel)
                    throw new Exception("No bytes handled at delta comparison (ending bytes) resulting an endless loop. Please contact support.");
                bytesLeft = 0;
                return false;
            }
            bytesLeft = byteCount - bytesHandled;
            FileProgress.HandlingProgress += bytesHandled;
            if (bytesLeft > 0)
                Buffer.BlockCopy(buf, bytesHandled, buf, 0, bytesLeft);
            return match != null;
        }

        /// <summary>
        /// Slides a window one byte at a time over buf, looking for a changed block longer than
        /// 16000 bytes that reappears at that offset. It returns the block, with skipped set to the
        /// offset where it starts. Buffers of 16000 bytes or less, or lists without such blocks,
        /// return null with skipped equal to byteCount. Exceptions at a single offset are logged,
        /// and the search moves on.
        /// </summary>
        private FileBlock FindBlock(byte[] buf, List<FileBlock> changedBlocks, out int skipped, int byteCount, int blockSize)
        {
            LogWriter.LogEntry(string.Format("Start to find blocks in array {0} bytes. BlockSize {1}", byteCount, blockSize), LogDetailLevel.Detailed);
            if (byteCount <= 16000 || changedBlocks.Count == 0)
            {
                skipped = byteCount;
                return null;
            }
            // Sorting largest first lets the sizes and the blocks line up for the single pass in
            // HasPartMatchingBlock.
            var sortedBlocks = changedBlocks.Where(b => b.Length > 16000).OrderByDescending(b => b.Length).ToList();
            if (sortedBlocks.Count == 0)
            {
                skipped = byteCount;
                return null;
            }
            var sizes = sortedBlocks.Select(c => c.Length).Distinct().ToList();
            DateTime startSearch = DateTime.Now;
            skipped = 0;
            while (skipped < byteCount - sizes.Min())
            {
                try
                {
                    // Checked once every 65536 offsets. The search ends with skipped set to
                    // byteCount when the Minutes component of the elapsed time exceeds 20.
                    if ((skipped & 0xffff) == 0xffff)
                    {
                        if ((DateTime.Now - startSearch).Minutes > 20)
                        {
                            skipped = byteCount;
                            break;
                        }
                    }
                    var block = HasPartMatchingBlock(buf, sortedBlocks, sizes, skipped, byteCount);
                    if (block != null)
                    {
                        LogWriter.LogEntry(string.Format("unchanged block founded skipped {0} bytes", skipped), LogDetailLevel.Detailed);
                        return block;
                    }
                    if (Cancel)
                        return null;
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(string.Format("Exception in DeltaHandler.FindBlock: {0}", e.ToString()), LogDetailLevel.Detailed);
                }
                skipped++;
            }
            LogWriter.LogEntry(string.Format("blocks not founded skipped {0} bytes", skipped), LogDetailLevel.Detailed);
            return null;
        }

        /// <summary>
        /// Checks whether the bytes at offset skipped equal one of sortedBlocks, trying each
        /// distinct size from largest to smallest. Candidates of the current size are filtered by
        /// their first and last check ints, then by MD5 against SmallChecksum, then by SHA-256
        /// against Checksum, and each hash is computed at most once per size. Windows that run past
        /// byteCount, or whose first and last check ints are both 0, are not compared.
        /// </summary>
        private FileBlock HasPartMatchingBlock(byte[] buf, List<FileBlock> sortedBlocks, List<int> sizes, int skipped, int byteCount)
        {

            int firstCheckInt = FileBlock.GetFirstCheckInt(buf, skipped);
            int i = -1;
            foreach (var size in sizes)
            {
                if (Cancel)
                    return null;
                if (skipped + size > byteCount)
                    continue;

                int lastCheckInt = FileBlock.GetLastCheckInt(buf, skipped, size);
                if (firstCheckInt == 0 && lastCheckInt == 0) continue;

                string md5 = string.Empty;
                string sha256 = string.Empty;
                // The index i walks sortedBlocks once across all sizes. It skips longer blocks and
                // stops at the first shorter one, and the step back below makes the next size
                // start at that shorter block.
                while (i + 1 < sortedBlocks.Count)
                {
                    i++;
                    if (sortedBlocks[i].Length > size)
                        continue;
                    if (sortedBlocks[i].Length < size)
                        break;
                    var checkBlock = sortedBlocks[i];
                    if (checkBlock.FirstCheckInt != firstCheckInt || checkBlock.LastCheckInt != lastCheckInt)
                        continue;
                    LogWriter.LogEntry(string.Format("Skipped {0} blocks with firstInt={1} and LastInt={2}. TryMD5", skipped, firstCheckInt, lastCheckInt), LogDetailLevel.Detailed);
                    if (md5.Length < 32)
                        md5 = Functions.GetMD5(buf, skipped, size);
                    if (!checkBlock.SmallChecksum.Equals(md5))
                        continue;
                    LogWriter.LogEntry(string.Format("blocks with MD5{0}. Try SHA256", md5), LogDetailLevel.Detailed);
                    if (sha256.Length < 32)
                        sha256 = Functions.GetSHA256(buf, skipped, size);
                    if (checkBlock.Checksum.Equals(sha256))
                        return checkBlock;
                }
                i--;
            }
			return null;
        }

        /// <summary>
        /// Appends unchangedBlocks[blockCounter] and every following block that starts exactly
        /// where the previous one ends, and returns their total length. Afterwards blockCounter
        /// points at the first block not appended, and lastOldPosition holds the Position of the
        /// last block appended. Example: blocks at 0 (10 bytes), 10 (10 bytes) and 30 append the
        /// first two, return 20 and leave blockCounter at the third. On Cancel it returns 0.
        /// </summary>
        private long AddUnchangedBlocksToCurrent(List<FileBlock> updatedFileBlocks, ref int blockCounter, ref long lastOldPosition, List<FileBlock> unchangedBlocks, BufferedStream stream)
        {
            long bytesHandled = 0;
            var currentBlock = unchangedBlocks[blockCounter];
            while (currentBlock != null)
            {
                if (Cancel)
                {
                    return 0;
                }
                long nextBlockPosition = unchangedBlocks[blockCounter].Offset + currentBlock.Length;
                updatedFileBlocks.Add(currentBlock);
                bytesHandled += currentBlock.Length;
                lastOldPosition = currentBlock.Position;
                if (blockCounter + 1 >= unchangedBlocks.Count)
                {
                    break;
                }
                if (nextBlockPosition != unchangedBlocks[blockCounter + 1].Offset)
                {
                    break;
                }
                blockCounter++;
                currentBlock = unchangedBlocks[blockCounter];
            }
            blockCounter++;
            FileProgress.HandlingProgress += bytesHandled;
            return bytesHandled;
        }

        /// <summary>
        /// Sorts the previous version's blocks into those whose bytes still appear in the stream
        /// and those that do not. Each block is looked for first at its old offset, then at that
        /// offset shifted by the change in total length, which finds content moved by bytes added
        /// or removed before it. Example: a 300-byte file with blocks at 0, 100 and 200 gets 50
        /// bytes inserted at the front. The new length of 350 gives a shift of 50, so the blocks
        /// are found at 50, 150 and 250. A match needs equal MD5 and SHA-256.
        /// </summary>
        private void SplitBlocks(Stream stream, List<FileBlock> previousFileBlocks, out List<FileBlock> changedBlocks, out List<FileBlock> unchangedBlocks)
        {
            changedBlocks = new List<FileBlock>();
            unchangedBlocks = new List<FileBlock>();
            if (previousFileBlocks == null || previousFileBlocks.Count <= 0)
            {
                LogWriter.LogEntry("No previous file on server, sending the file completely.", LogDetailLevel.Debug);
                return;
            }
            long unchangedPosition = 0;
            try
            {
                long serverPositionToStart = previousFileBlocks.Last().Offset + previousFileBlocks.Last().Length;
                long moveOnTheServer = stream.Length - serverPositionToStart;
                for (int i = 0; i < previousFileBlocks.Count; i++)
                {
                    var block = previousFileBlocks[i];
                    if (block.Offset + block.Length <= stream.Length)
                    {
                        // Blocks that start before the end of the last match are skipped, so
                        // reused blocks never overlap and always move forward through the stream.
                        // Such a block, or one that cannot be read in full, ends up in neither
                        // list.
                        if (block.Offset < 0 || unchangedPosition > block.Offset)
                            continue;
                        stream.Seek(block.Offset, SeekOrigin.Begin);
                        byte[] data = new byte[block.Length];
                        if (stream.Read(data, 0, block.Length) != block.Length)
                            continue;
                        if (Functions.GetMD5(data, 0, block.Length).Equals(block.SmallChecksum) &&
                            Functions.GetSHA256(data, 0, block.Length).Equals(block.Checksum))
                        {
                            unchangedPosition = block.Offset + block.Length;
                            unchangedBlocks.Add(block);
                            continue;
                        }
                    }
                    if (block.Offset + block.Length + moveOnTheServer <= stream.Length)
                    {
                        if (block.Offset + moveOnTheServer < 0 || unchangedPosition > block.Offset + moveOnTheServer)
                            continue;
                        stream.Seek(block.Offset + moveOnTheServer, SeekOrigin.Begin);
                        byte[] data = new byte[block.Length];
                        if (stream.Read(data, 0, block.Length) != block.Length)
                            continue;
                        if (Functions.GetMD5(data, 0, block.Length).Equals(block.SmallChecksum) &&
                            Functions.GetSHA256(data, 0, block.Length).Equals(block.Checksum))
                        {
                            // Offset is changed on the previous version's block object itself, so
                            // the callers see its offset in the new file.
                            block.Offset += moveOnTheServer;
                            unchangedPosition = block.Offset + block.Length;
                            unchangedBlocks.Add(block);
                            continue;
                        }
                    }
                    // Blocks that fit in the stream at neither offset, or whose hashes differ, are
                    // counted as changed.
                    changedBlocks.Add(previousFileBlocks[i]);
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in Backup Next Version, SplitBlocks() method." + e, LogDetailLevel.Debug);
            }
        }

        /// <summary>
        /// Uploads the record for details under backupPath, together with its last-change date and
        /// length. With a user encryption key, the record is zipped and the smaller of the zipped
        /// and plain text is encrypted with that key; if zipping fails, the plain text is used.
        /// Without a key, the plain UTF-8 text is sent. The two memory streams swap roles so that
        /// the encrypted output lands in whichever one is not the source.
        /// </summary>
        bool UpdateFileVersion(FileDesc details, string backupPath)
        {
            string str = FormatFileVersionInfo(details);
            byte[] informationArray = Encoding.UTF8.GetBytes(str);
            var informationStream = new MemoryStream(informationArray.Length); //from here the memory will be loaded into zip compressed stream
            var zippedStream = new MemoryStream(informationArray.Length); //zipped version data stream
            try
            {
                informationStream.Write(informationArray, 0, informationArray.Length); //loading all the meta data information in zip stream
                informationStream.Seek(0, SeekOrigin.Begin);

                MemoryStream softwareProfileStreamOut;

                if (_userConfig.PersonalAccountSettings.UserEncryptionKey != null)
                {
                    bool zippedVersionsIsLarger = true;
                    if (!Compressor.ZipPackageStream(informationStream, zippedStream, details.FileName, 
                        "application/octet-stream", ref ErrorText, ref ErrorType))
                    {
                        LogWriter.LogEntry("Error: Could not compress ver file.", LogDetailLevel.Error);
                        zippedVersionsIsLarger = true;
                    }
                    else
                    {
                        // A zipped result of equal or greater length counts as larger, so the
                        // plain text is encrypted instead.
                        zippedVersionsIsLarger = zippedStream.Length >= informationStream.Length;
                    }
                    if (Cancel)
                        return false;
                    string cryptResult;
                    if (zippedVersionsIsLarger)
                    {
                        zippedStream.SetLength(0);
                        zippedStream.Position = 0;
                        informationStream.Seek(0, SeekOrigin.Begin);
                        cryptResult = Security.EncryptStream(informationStream, zippedStream,
                        _userConfig.PersonalAccountSettings.UserEncryptionKey);
                        softwareProfileStreamOut = zippedStream;
                    }
                    else
                    {
                        informationStream.SetLength(0);
                        informationStream.Position = 0;
                        zippedStream.Seek(0, SeekOrigin.Begin);
                        cryptResult = Security.EncryptStream(zippedStream, informationStream,
                            _userConfig.PersonalAccountSettings.UserEncryptionKey);
                        softwareProfileStreamOut = informationStream;
                    }
                    // EncryptStream reports success with the string "ok"; any other text fails the
                    // upload.
                    if (cryptResult != "ok")
                    {
                        LogWriter.LogEntry("Error: Could not encrypt data block (3), result:" + cryptResult, LogDetailLevel.Error);
                        return false;
                    }
                }
                else
                    softwareProfileStreamOut = informationStream;

                if (Cancel)
                    return false;
                if (!Server.UpdateFileVersion(backupPath, softwareProfileStreamOut, details.LastChangedData, details.Length))
                {
                    LogWriter.LogEntry("Error: Could not upload ver file to server, server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                    LogWriter.LogEntry("Error details filename: " + details.FileName + " size: " + details.Length.ToString(), LogDetailLevel.Error);
                    ErrorText = "Could not upload ver file to server, server returned:" + Server.LastErrorText;
                    ErrorType = Server.LastErrorType;
                    return false;
                }
            }
            catch (Exception e)
            {
                ErrorType = FailedBackupErrorType.Size_Error;
                ErrorText = "Error: Could not upload verfile to server, Exception:" + e.Message;
                LogWriter.LogEntry("Error: Could not upload verfile to server, Exception:" + e, LogDetailLevel.Error);
                return false;
            }
            finally
            {
                informationStream.Close();
                informationStream.Dispose();
                zippedStream.Close();
                zippedStream.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Uploads the queued batch in one call and starts a new empty queue. On failure the queue
        /// is kept, and the server's error is copied into ErrorText and ErrorType. An empty or
        /// missing queue succeeds without a request.
        /// </summary>
        private bool FlushBlocksToServer()
        {
            if (_blocksToSend == null || _blocksToSend.Count == 0)
                return true;
            if (!Server.UploadDataBlockList(_blocksToSend))
            {
                LogWriter.LogEntry("Error: Could not upload data block list to server, server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                ErrorText = Server.LastErrorText;
                ErrorType = Server.LastErrorType;
                return false;
            }
            else
            {
                _blocksToSend = new List<FileBlockToSend>();
                _blockSizesToSend = 0;
            }
            return true;
        }

        /// <summary>
        /// Downloads a version record and parses it into a FileDesc, or returns null when the
        /// server has none or any step fails. The bytes are decrypted with the user key and then
        /// unzipped. If unzipping fails the decrypted bytes are used as they are, and if decryption
        /// does not return "ok" the downloaded bytes are parsed directly. This matches the forms
        /// UpdateFileVersion can store: zipped and encrypted, plain and encrypted, or plain.
        /// </summary>
        FileDesc GetFileVersion(string file, int revision, bool toBackup = false, string deviceId = "")
        {
            var decryptedStream = new MemoryStream();
            using (var encryptedStream = new MemoryStream())
            using (decryptedStream)
            {
                try
                {
                    if (Server.GetFileVersionBin(file, revision, encryptedStream,toBackup: toBackup, deviceId: deviceId))
                    {
                        encryptedStream.Seek(0, SeekOrigin.Begin);
                        var stream = new MemoryStream();
                        if (Security.DecryptStream(encryptedStream, decryptedStream,
                            _userConfig.PersonalAccountSettings.UserEncryptionKey) == "ok")
                        {
                            decryptedStream.Seek(0, SeekOrigin.Begin);

                            if (!Compressor.UnZipFromStream(decryptedStream, stream, isOldFormat: false))
                            {
                                decryptedStream.Seek(0, SeekOrigin.Begin);
                                stream.Write(decryptedStream.ToArray(), 0, (int)decryptedStream.Length);
                            }
                        }
                        else
                            stream = encryptedStream;
                        return ParseFileVersionInfo(Encoding.UTF8.GetString(stream.ToArray()));
                    }
                    else
                    {
                        ErrorType = Server.LastErrorType;
                        if (Server.LastErrorType == FailedBackupErrorType.Connection_Closed)
                        {
                            ErrorText = "Connection lost";
                        }
                        // A NotFound answer means no record exists for this name. It is reported
                        // as "ver file not found", and BackUpFile then treats the file as new.
                        if (Server.HttpLastAnswer == HttpStatusCode.NotFound)
                        {
                            ErrorText = "ver file not found";
                            return null;
                        }
                        LogWriter.LogEntry("Error: Could not get file version. Server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not get file version from server, Exception:" + e, LogDetailLevel.Error);
                }
            }
            return null;
        }

        /// <summary>
        /// Splits the first length bytes of buf into blocks of optimalBlockSize, with a shorter
        /// last block and offsets counted from fullOffset. Each block the server lacks is queued
        /// for upload. Example: a length of 250 with a size of 100 gives blocks of 100, 100 and 50
        /// at fullOffset, +100 and +200. A length of 0 still produces one zero-length block.
        /// Returns null when the existence check fails; upload errors are only logged, and
        /// CheckAllBlocks retries those blocks later.
        /// </summary>
        private List<FileBlock> CreateNewBlocks(byte[] buf, int length, long fullOffset, int optimalBlockSize)
        {
            var list = new List<FileBlock>();
            int start = 0;
            do
            {
                var addition = new FileBlock(buf, start, Math.Min(optimalBlockSize, length - start), fullOffset + start);
                start += addition.Length;
                list.Add(addition);
            } while (start != length);
            start = 0;
            // CheckBlocksExists returns the blocks that still have to be uploaded, not the ones
            // already stored.
            var alreadyExists = CheckBlocksExists(list);
            if (alreadyExists == null)
            {
                LogWriter.LogEntry("Exception in CreateNewBlocks. Can not check blocks exists" + ErrorText, LogDetailLevel.Debug);
                return null;
            }
            FileProgress.Operation = FileOperation.Uploading;
            for (int i = 0; i < list.Count; i++)
            {
                // A block is not queued again if the pending batch already holds one whose name
                // starts with its checksum. start tracks the block's position in buf, so the
                // MemoryStream covers exactly that block's bytes.
                if (alreadyExists.Any(item => list[i].Equals(item)))
                {
                    if ((_blocksToSend == null || !_blocksToSend.Any(b => b.Name.StartsWith(list[i].Checksum))))
                    {

                        var blockData = new MemoryStream(buf, start, list[i].Length);
                        if (!SendDataBlock(blockData, list[i]))
                        {
                            blockData.Close();
                            LogWriter.LogEntry("Exception in CreateNewBlocks. Can not upload blocks" + ErrorText, LogDetailLevel.Debug);
                        }
                        blockData.Close();
                    }
                }
                start += list[i].Length;
            }
            FileProgress.Operation = FileOperation.Handling;
            return list;
        }

        /// <summary>
        /// Returns the blocks of updatedFile that the server does not hold, or null on an error.
        /// Duplicates are removed first, and blocks already recorded in the local
        /// FileBlocksDictionary count as present. The rest are asked of the server in groups of
        /// Constants.BlocksInCheck, so 250 unknown blocks with a group size of 100 take three
        /// requests of 100, 100 and 50. Blocks the server already has are added to the local
        /// dictionary, so later checks skip the request for them. Outside Checking mode, the bytes
        /// of blocks found present are credited to progress.
        /// </summary>
        private List<FileBlock> CheckBlocksExists(List<FileBlock> updatedFile)
        {
            try
            {
                LogWriter.LogEntry("Start blocks check. Block count = " + updatedFile.Count.ToString(),
                                    LogDetailLevel.Detailed);
                var filteredFile = updatedFile.Distinct(new FileBlockComparer()).ToList();
                var notPushedBlocks = new List<FileBlock>();
                notPushedBlocks = FileBlocksDictionary.IsBlocksExists(filteredFile);

                LogWriter.LogEntry("Blocks not in datatbase" + notPushedBlocks.Count.ToString(), LogDetailLevel.Detailed);
                if (FileProgress.Operation != FileOperation.Checking)
                {
                    var blocksSize = updatedFile.Sum(b => (long)b.Length) - notPushedBlocks.Sum(b => (long)b.Length);
                    FileProgress.BlocksProgress += blocksSize;
                    _userConfig.ProgressSituation.BackupBlockUploaded(blocksSize, true);
                }
                var result = new List<FileBlock>();
                int n = 0;
                while (n < notPushedBlocks.Count)
                {
                    var fileBlocks = notPushedBlocks.Skip(n).Take(Constants.BlocksInCheck).ToList();
                    n += Constants.BlocksInCheck;
                    var checkBlocks = Server.HasServerFileBlocks(fileBlocks);
                    if (checkBlocks == null)
                    {
                        ErrorType = Server.LastErrorType;
                        ErrorText = "Can not check if blocks exists on server. Server returns:" + Server.LastErrorText;
                        return null;
                    }
                    result.AddRange(checkBlocks);
                }
                LogWriter.LogEntry(result.Count.ToString() + " blocks to upload from " + notPushedBlocks.Count.ToString(), LogDetailLevel.Detailed);
                // A block counts as needing upload when the server's answer holds one with the
                // same Checksum and SizeClassName.
                var blocksToInsertInDB = notPushedBlocks.Where(b => !result.Any(ub => ub.Checksum == b.Checksum && ub.SizeClassName == b.SizeClassName)).ToList();
                if (blocksToInsertInDB.Count != 0)
                {
                    LogWriter.LogEntry(blocksToInsertInDB.Count.ToString() + " blocks to insert in DB", LogDetailLevel.Detailed);

                    FileBlocksDictionary.AddList(blocksToInsertInDB);

                    if (!Cancel && FileProgress.Operation != FileOperation.Checking)
                    {
                        var blocksNotExistSize = blocksToInsertInDB.Sum(b => (long)b.Length);
						FileProgress.BlocksProgress += blocksNotExistSize;
                        _userConfig.ProgressSituation.BackupBlockUploaded(blocksNotExistSize, true);
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                ErrorText = "Can not check if blocks exists on server:" + e.Message;
                ErrorType = FailedBackupErrorType.Size_Error;
                LogWriter.LogEntry("Can not check if blocks exists on server:" + e, LogDetailLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Downloads the block named by target's Checksum and length and decrypts it with the
        /// account key. It decompresses the data when the server reports compression or the result
        /// is shorter than target.Length, verifies it with CheckBlockData and writes it to
        /// targetStream. Up to TryingCount attempts are made, with a 500 ms pause before each
        /// retry, and a closed connection ends at once. If every attempt fails and at least one of
        /// them saw bad data, the block goes into WrongBlocks and is removed from the local SQLite
        /// store.
        /// </summary>
        public bool GetDataBlock(Stream targetStream, FileBlock target)
        {
            string error = "";
            bool isCorrupt = false;

            // A TryingCount of zero or less makes no attempt, so the block is reported as failed
            // without being marked corrupt.
            for (int tryNo = 0; tryNo < _userConfig.PersonalSettings.TryingCount; tryNo++)
            {

                if (Cancel) return false;
                using (var stream = new MemoryStream(target.Length))
                using (var decriptedStream = new MemoryStream(target.Length))
                {
                    try
                    {
                        if (tryNo > 0)
                        {
                            Thread.Sleep(500);
                            LogWriter.LogEntry("Retrying download and decryption (retry " + (tryNo).ToString() + " of 4)",
                                LogDetailLevel.Detailed);
                        }

                        bool wasCompressed;
                        
                        if (Server.DownloadDataBlock(target.Checksum, target.Length.ToString(), stream, out wasCompressed))
                        {
                            stream.Seek(0, SeekOrigin.Begin);
                            // Blocks are decrypted with the account key, while version records use
                            // the user key.
                            var decryptResult = Security.DecryptStream(stream, decriptedStream, _userConfig.PersonalAccountSettings.AccountEncryptionKey);
                            var unzippedStream = new MemoryStream(target.Length);
                            if (decryptResult == "ok")
                            {

                                if (wasCompressed || decriptedStream.Length < target.Length)
                                {
                                    decriptedStream.Seek(0, SeekOrigin.Begin);
                                    if (!Compressor.UnZipFromStream(decriptedStream, unzippedStream, true))
                                    {
                                        error = "Error: Could not decompress data block";
                                        isCorrupt = true;
                                    }
                                }
                                else
                                    unzippedStream.Write(decriptedStream.ToArray(), 0, (int)decriptedStream.Length);

                                var data = unzippedStream.ToArray();
                                if (!CheckBlockData(data, target))
                                {
                                    error = "Error: Wrong data in block named:" + target.Checksum;
                                    isCorrupt = true;
                                    // Data that fails verification is retried in the same way as a
                                    // failed download.
                                    continue;
                                }
                                targetStream.Write(data, 0, (int)unzippedStream.Length);
                                ErrorText = "";
                                return true;

                            }
                            else
                            {
                                error = "Error: Could not decrypt data block named:" + target.Checksum + " with size " + target.Length.ToString() +
                                ", (stage " + tryNo.ToString() + "), result:" + decryptResult;
                                isCorrupt = true;
                                ErrorType = FailedBackupErrorType.UnKnown;
                                ErrorText = "CryptographicException:" + decryptResult;
                                try
                                {
                                    if (stream.Length < 1024)
                                    {
                                        UTF8Encoding encoding = new UTF8Encoding();
                                        stream.Position = 0;
                                        LogWriter.LogEntry(error + " Block content: " + encoding.GetString(stream.ToArray()), LogDetailLevel.Detailed);
                                    } else {
                                        LogWriter.LogEntry(error + " Block content is too long", LogDetailLevel.Detailed);
                                    }
                                } catch (Exception e)
                                {
                                    LogWriter.LogEntry(string.Format("Exception in DeltaHandler.GetDataBlock: {0}", e.ToString()), LogDetailLevel.Detailed);
                                }
                            }
                            continue;
                        }
                        else
                        {
                            LogWriter.LogEntry("Error: Could not get part datablock " + target.Checksum + " with size " + target.Length.ToString() +
                                " server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                            // Only a FileBlock_Corrupt answer from the server marks the block as
                            // corrupt; other server errors are retried without that mark.
                            if (Server.LastErrorType == FailedBackupErrorType.FileBlock_Corrupt)
                                isCorrupt = true;
                            ErrorType = Server.LastErrorType;
                            ErrorText = Server.LastErrorText;
                            if (ErrorType == FailedBackupErrorType.Connection_Closed)
                            {
                                ErrorText = "Connection lost";
                                return false;
                            }
                        }
                    }                    
                    catch (Exception e)
                    {
                        error = "Error: Could not download data block from server, Exception:" + e;
                        ErrorText = "Error: Could not download data block from server";
                        LogWriter.LogEntry(string.Format("Exception in DeltaHandler.GetDataBlock: {0}", error), LogDetailLevel.Detailed);
                        continue;
                    }
                }
            }
            LogWriter.LogEntry(error, LogDetailLevel.Error);

            if (isCorrupt)
            {
                WrongBlocks.Add(target);
                SQLiteHelper.RemoveBlock(target);
            }
            return false;
        }

        /// <summary>
        /// Produces the encrypted upload form of one block, named by its Checksum and carrying its
        /// uncompressed length. The data must be at least addition.Length bytes long and pass
        /// CheckBlockData. It is zipped, but the raw bytes are used instead when zipping fails,
        /// saves nothing, or the block is under 4000 bytes; the result is then encrypted with the
        /// account key. Null means a check failed, Cancel was set or an exception occurred.
        /// </summary>
        private FileBlockToSend CreateBlockToUpload(MemoryStream data, FileBlock addition)
        {
            if (data == null || data.Length < addition.Length)
            {
                ErrorType = FailedBackupErrorType.UnKnown;
                ErrorText = "Error: Not enough data for wanted data block.";
                LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                return null;
            }
            if (!CheckBlockData(data.ToArray(), addition))
            {
                ErrorType = FailedBackupErrorType.UnKnown;
                ErrorText = "Error: block array contains wrong data. md5 not equals";
                LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                return null;
            }
            var inputData = new MemoryStream(addition.Length);
            var outputData = new MemoryStream(addition.Length); //zipped version data stream
            var sendName = addition.Checksum;

            try
            {
                data.Seek(0, SeekOrigin.Begin);

                bool notZippedVersionIsSmaller;
                if (!Compressor.ZipPackageStream(data, outputData, addition.Checksum, 
                    "application/octet-stream", 
                    ref ErrorText, ref ErrorType))
                {
                    LogWriter.LogEntry("Error: Could not compress data block.", LogDetailLevel.Error);
                    notZippedVersionIsSmaller = true;
                }
                else
                {
                    // Example: a 3000-byte block is always sent unzipped, and so is a 10000-byte
                    // block that zips to 10000 bytes or more.
                    notZippedVersionIsSmaller = outputData.Length >= data.Length || data.Length < 4000;
                }
                if (Cancel)
                    return null;
                if (notZippedVersionIsSmaller)
                {
                    // outputData then refers to the caller's stream, which the finally block
                    // closes together with the local streams.
                    outputData = data;
                }

                inputData.SetLength(0);
                inputData.Position = 0;
                outputData.Seek(0, SeekOrigin.Begin);
                var fullLength = outputData.Length;
                var md5A = Functions.GetMD5(outputData.ToArray(), 0, (int)outputData.Length);
                outputData.Seek(0, SeekOrigin.Begin);
                var cryptResult = Security.EncryptStream(outputData, inputData, 
                    _userConfig.PersonalAccountSettings.AccountEncryptionKey);
                // If the length and MD5 are the same before and after encryption, EncryptStream
                // left the bytes unchanged, so the block is rejected instead of being uploaded
                // unencrypted.
                if (fullLength == inputData.Length && md5A == Functions.GetMD5(inputData.ToArray(), 0, (int)inputData.Length))
                {
                    ErrorType = FailedBackupErrorType.UnKnown;
                    ErrorText = "Error: Could not encrypt data block (2), Block not encrypted";
                    LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                    return null;
                }
                if (cryptResult != "ok")
                {
                    ErrorType = FailedBackupErrorType.UnKnown;
                    ErrorText = "Error: Could not encrypt data block (3), result:" + cryptResult;
                    LogWriter.LogEntry(ErrorText, LogDetailLevel.Error);
                    return null;
                }
                if (Cancel)
                    return null;
                inputData.Seek(0, SeekOrigin.Begin);
                return new FileBlockToSend
                {
                    Name = sendName,
                    Length = addition.Length,
                    Body = inputData.ToArray()
            };
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Could not create datablock to upload, Exception:" + e, LogDetailLevel.Error);
                return null;
            }
            finally
            {
                inputData.Close();
                inputData.Dispose();
                outputData.Close();
                outputData.Dispose();
            }
        }

        /// <summary>
        /// Small blocks report success without an upload, because their bytes travel in the block's
        /// Checksum, as RestoreFile reads them. Larger blocks are encrypted by CreateBlockToUpload
        /// and either sent alone, when their FullLength exceeds BlockPacketSize, or added to the
        /// pending batch. A batch that is full, by size or by reaching Constants.BlocksInUpload
        /// entries, is sent before the new block is added.
        /// </summary>
        private bool SendDataBlock(MemoryStream data, FileBlock addition)
        {
            if (addition.IsSmallBlock)
                return true;
            try
            {
                var safeBlock = CreateBlockToUpload(data, addition);
                if (safeBlock == null)
                    return false;
               
                if (_blocksToSend == null)
                {
                    _blocksToSend = new List<FileBlockToSend>();
                    _blockSizesToSend = 0;
                }

                if (safeBlock.FullLength > Configuration.Values.BlockPacketSize)
                {
                    if (!Server.UploadDataBlockStream(safeBlock))
                    {
                        LogWriter.LogEntry("Error: Could not upload data block to server, server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                        LogWriter.LogEntry("Error details sendName: " + safeBlock.Name + " size class: " + addition.SizeClassName.ToString() +
                            " length: " + data.Length.ToString(), LogDetailLevel.Error);
                        ErrorText = Server.LastErrorText;
                        ErrorType = Server.LastErrorType;
                        return false;
                    }
                    return true;
                }
                else if (_blockSizesToSend + safeBlock.FullLength > Configuration.Values.BlockPacketSize || _blocksToSend.Count >= Constants.BlocksInUpload)
                {
                    if (!Server.UploadDataBlockList(_blocksToSend))
                    {
                        LogWriter.LogEntry("Error: Could not upload data block list to server, server returned:" + Server.LastErrorText + "real block sizes:" +
                            string.Join(", ", _blocksToSend.Select(b => b.FullLength.ToString()).ToList()), LogDetailLevel.Error);
                        ErrorText = Server.LastErrorText;
                        ErrorType = Server.LastErrorType;
                    }
                    // Even when that send fails, the batch is replaced and its bytes are counted;
                    // CheckAllBlocks later finds and re-sends whatever the server lacks.
                    FileProgress.BlocksProgress += _blocksToSend.Sum(b => b.Length);
                    _blocksToSend = new List<FileBlockToSend>();
                    _blockSizesToSend = 0;
                }
                _blocksToSend.Add(safeBlock);
                _blockSizesToSend += safeBlock.FullLength;
                return true;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Could not upload data block to server, Exception:" + e, LogDetailLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Compares data with a block's recorded fingerprints, cheapest first: the first and last
        /// check ints, then MD5 against SmallChecksum and SHA-256 against Checksum over
        /// addition.Length bytes. All four must match.
        /// </summary>
        private bool CheckBlockData(byte[] data, FileBlock addition)
        {
            if (FileBlock.GetFirstCheckInt(data, 0) != addition.FirstCheckInt)
                return false;
            if (FileBlock.GetLastCheckInt(data, 0, addition.Length) != addition.LastCheckInt)
                return false;
            if (!addition.SmallChecksum.Equals(Functions.GetMD5(data, 0, addition.Length)) ||
                !addition.Checksum.Equals(Functions.GetSHA256(data, 0, addition.Length)))
                return false;
            return true;
        }

        /// <summary>
        /// Decodes two hex digits per byte, so "0aFF" becomes { 0x0A, 0xFF }. An odd-length string
        /// makes Substring throw on the last digit, and a pair that is not hex makes Convert.ToByte
        /// throw.
        /// </summary>
        public static byte[] BytesFromHex(string hexStr)
        {
            var retval = new byte[hexStr.Length / 2];

            for (int i = 0; i < hexStr.Length; i += 2)
                retval[i / 2] = Convert.ToByte(hexStr.Substring(i, 2), 16);

            return retval;
        }

        /// <summary>
        /// Serializes a FileDesc through ToVerFileString followed by a line break. An exception is
        /// logged and yields an empty string.
        /// </summary>
        string FormatFileVersionInfo(FileDesc file)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(file.ToVerFileString());
                return sb.ToString();
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in parsing file version info, exception: " + e, LogDetailLevel.Error);
            }
            return String.Empty;
        }

        /// <summary>
        /// Rebuilds a FileDesc from record text. The first line is the file header, lines starting
        /// with '1' open a new part, and lines starting with '2' add a block to the latest part.
        /// Offsets and positions are recomputed for each part from the block lengths, so blocks of
        /// 100 and 50 bytes get offsets 0 and 100 and positions 0 and 1. Blank lines, other lines
        /// and blocks before any part are skipped. An unreadable header returns null.
        /// </summary>
        public FileDesc ParseFileVersionInfo(string info)
        {
            if (string.IsNullOrEmpty(info))
                return null;
            FilePart part = null;
            string[] lines = info.Split('\n');
            int partCounter = 0;
            long fullOffset = 0;
            FileDesc result = FileDesc.FromVerFileString(lines[0]);
            if (result == null)
            {
                LogWriter.LogEntry("Error in parse ver file. Server returns" + info, LogDetailLevel.Debug);
                return null;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                switch (line[0])
                {
                    case '1':
                        part = FilePart.FromVerFileString(line);
                        // After a part line that cannot be read, part is null, so the block lines
                        // that follow are dropped until the next valid part line.
                        if (part == null)
                            continue;
                        result.FileParts.Add(part);
                        fullOffset = 0;
                        partCounter = 0;
                        break;
                    case '2':
                        if (part != null)
                        {
                            var fileBlock = FileBlock.FromVerFileString(line);
                            if (fileBlock != null)
                            {
                                fileBlock.Offset = fullOffset;
                                fullOffset += fileBlock.Length;
                                fileBlock.Position = partCounter;
                                partCounter++;
                                part.FileBlocks.Add(fileBlock);
                            }
                        }
                        break;

                }
            }
            return result;
        }

        /// <summary>
        /// Restores the record stored under the fixed name SystemState. Each part is written to
        /// PathToRestore followed by the part name minus its first PathToRestore.Length characters,
        /// so with PathToRestore D:\y the part C:\x\reg.dat goes to D:\y\reg.dat. A part name
        /// shorter than PathToRestore makes Substring throw. Returns the version's last-change date
        /// on success, and null for a missing record, zero parts, a failed part, Cancel or corrupt
        /// blocks.
        /// </summary>
        internal DateTime? RestoreSystemState(BackupFile backupFile)
        {
            FileProgress = new FileProgress { StartDate = DateTime.Now, Operation = FileOperation.Unknown, FileName = backupFile.Path };

            _file = GetFileVersion(@"SystemState", backupFile.SelectedVersion, deviceId: backupFile.DeviceId);

            if (_file == null)
            {
                LogWriter.LogEntry("Error: " + backupFile.Path + " server returned:" + Server.LastErrorText, LogDetailLevel.Error);
                ErrorType = Server.LastErrorType;
                return null;
            }
            if (_file.FileParts.Count == 0)
            {
                LogWriter.LogEntry("Restore system state. File is Zero size", LogDetailLevel.Error);
                return null;
            }
            LogWriter.LogEntry(string.Format("Start to restore system state {0} with size {1} to {2}", backupFile.Path,
                _file.Length, backupFile.PathToRestore), LogDetailLevel.Error);
            FileProgress.RealSize = _file.Length;
            FileProgress.Size = _file.FileParts.Sum(p => p.Length);
            FileProgress.Operation = FileOperation.Uploading;
            _userConfig.ProgressSituation.RestoreUpdateFileSize(_file.Length, _file.FileParts.Sum(p => p.Length));
            foreach (var part in _file.FileParts)
            {
                string newname = backupFile.PathToRestore +
                                 part.PartName.Substring(backupFile.PathToRestore.Length);
                if (Cancel)
                    return null;
                if (!RestoreFile(newname, part))
                    return null;
            }
            if (WrongBlocks.Count > 0)
            {
                ErrorType = FailedBackupErrorType.UnKnown;
                ErrorText = "File can be broken. Some blocks corrupt";
                StringBuilder log = new StringBuilder();
                log.AppendLine("this blocks are are corrupt:");
                foreach (var fileBlock in WrongBlocks)
                {
                    log.AppendLine(fileBlock.ToVerFileString());
                }
                LogWriter.LogEntry(log.ToString(), LogDetailLevel.Debug);

                FileProgress.Operation = FileOperation.Failed;
                return null;
            }

            FileProgress.Operation = FileOperation.Completed;
            return _file.LastChangedData;
        }
    }
}
