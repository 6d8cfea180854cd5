/*
 * Keeps the live state of one backup or restore session and reports it by passing itself to
 * CommonEvents.FireProgressUpdate. Callers run a Start method, then Prepare and UpdateFileSize
 * calls that set ProgressTotal, then block and file calls that raise ProgressValue, and finally a
 * Finished or Canceled call. Block calls and full-file completions also add to private byte
 * counters. Two timers, started by the Start methods and stopped by the Finished and Canceled
 * methods, turn those counters into NetworkSpeed, ProgressSpeed and Estimation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Common.Backup;
using Common.Logger;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    public class ProgressSituation 
    {
        /// <summary>
        /// BackupOperation and RestoreOperation have the same values as BackupInProgress and
        /// RestoreInProgress, so they compare equal to them and ToString may return either name.
        /// </summary>
        public enum ProgressActions
        {
            Idle,
            StartNewBackupSession,
            BackupInProgress,
            BackupFinished,
            StartNewRestoreSession,
            RestoreInProgress,
            RestoreFinished,
            RestoreCanceled,
            Canceling,
            Error,
            Pause,
            BackupOperation = BackupInProgress,
            RestoreOperation = RestoreInProgress
        }

        /// <summary>
        /// Only five distinct values exist here, Idle, Pause, Backup, Restore and empty; every
        /// other name shares one of them. A switch therefore cannot use an alias and the name it
        /// equals as separate case labels.
        /// </summary>
        public enum ServiceStatus
        {
            Idle,      //we have nothing to do so we done with it - files are synchronized
            Pause,      //the user pressed the button (pause) and we are not waiting event. We are waiting any command from user
            Backup,    //we have something to compare
            Restore,    //we have something to do with files we compare earlier
            empty,
            Paused = Pause,
            WorkerActive = Backup,
            Running = Backup,
            InProgress = Backup,
            BackupingFiles = Backup,
            start = Backup,
            RunningRestore = Restore,
            RestoreInProgress = Restore,
            RestoreRun = Backup,
            RestoringFiles = Restore
        }

        public bool IsServiceIdle => Status == ServiceStatus.Idle;

        public bool IsRestoring => Status == ServiceStatus.Restore;

        /// <summary>
        /// UserSettingsPath, LogSession, TotalBytesSent, StartTime, FailedFilesCount,
        /// ProgressFinished and IsInPrepare carry no DataMember, so data-contract serialization
        /// leaves them out.
        /// </summary>
        public string UserSettingsPath { get; set; }

        public Guid LogSession = Guid.Empty;

        public long TotalBytesSent { get; set; }

        public DateTime StartTime { get; set; }

        public int FailedFilesCount { get; set; }

        [DataMember]
        public ServiceStatus Status { get; set; }

        [DataMember]
        public DateTime Estimation { get; set; }

        [DataMember]
        public long ProgressTotal { get; set; }

        [DataMember]
        public long ProgressValue { get; set; }
        /// <summary>
        /// Bytes of backup files already completed. BackupPrepare and BackupProgressUpdate use it
        /// as a base: with 300 bytes finished and 700 still to send, ProgressTotal becomes 1000.
        /// </summary>
        public long ProgressFinished { get; set; }

        [DataMember]
        public long ProgressSpeed { get; set; }

        [DataMember]
        public long NetworkSpeed { get; set; }

        [DataMember]
        public long OverallTotal { get; set; }

        [DataMember]
        public ProgressActions Action { get; set; }

        /// <summary>
        /// While this is true, SpeedTimerProgress holds Estimation at DateTime.MinValue.
        /// </summary>
        public bool IsInPrepare { get; set; }

        /// <summary>
        /// Per-tick progress byte counts, sampled every 5 seconds by SpeedTimerProgress. At most 60
        /// samples are kept.
        /// </summary>
        private Queue<long> _progressQueue = new Queue<long>();

        /// <summary>
        /// Per-tick network byte counts, sampled and trimmed in the same way as _progressQueue.
        /// </summary>
        private Queue<long> _networkQueue = new Queue<long>();

        /// <summary>
        /// use to get average progress speed to evaluate approximate duration of bakup/restore
        /// </summary>
        private Queue<long> _estimationQueue = new Queue<long>();

        /// <summary>
        /// Ticks every 5 seconds into SpeedTimerProgress. It is created by StartTimers and stopped
        /// by StopTimers.
        /// </summary>
        private Timer _speedTimer;

        /// <summary>
        /// Ticks every 60 seconds into EvaluationTimerProgress.
        /// </summary>
        private Timer _evaluationTimer;

        /// <summary>
        /// Progress bytes counted since the last speed tick. SpeedTimerProgress moves the value
        /// into _progressQueue and zeroes it.
        /// </summary>
        private long _progressValueForSpeed;

        /// <summary>
        /// Progress bytes counted since the last evaluation tick. EvaluationTimerProgress moves the
        /// value into _estimationQueue and zeroes it.
        /// </summary>
        private long _progressValueForEstimation;

        /// <summary>
        /// Bytes actually transferred since the last speed tick. This excludes blocks that already
        /// existed on the server and the handling half of each block.
        /// </summary>
        private long _networkValueForSpeed;

        /// <summary>
        /// Resets the counters and starts the timers, but raises no progress event. The first event
        /// comes from a later call such as BackupPrepare.
        /// </summary>
        public void StartNewBackupSession()
        {
            FailedFilesCount = 0;
            LogWriter.LogEntry("Backup started", LogDetailLevel.General);
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            ProgressTotal = 0;
            ProgressValue = 0;
            ProgressFinished = 0;
            _progressValueForSpeed = _progressValueForEstimation = 0;
            _networkValueForSpeed = 0;
            OverallTotal = 0;
            StartTime = DateTime.Now;
            Estimation = DateTime.MinValue;
            IsInPrepare = false;

            StartTimers();
        }

        /// <summary>
        /// OverallTotal holds the number of files still to process, and FileBackupFinished counts
        /// it down.
        /// </summary>
        public void BackupPrepare(int filesCount, long allFilesSendSize)
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            ProgressTotal = ProgressFinished + allFilesSendSize;
            OverallTotal = filesCount;
            IsInPrepare = true;


            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// Like BackupPrepare, but also moves ProgressValue: 300 bytes finished and 120 in progress
        /// give a ProgressValue of 420.
        /// </summary>
        public void BackupProgressUpdate(int filesCount, long allFilesSendSize, long inProgress)
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            ProgressTotal = ProgressFinished + allFilesSendSize;
            ProgressValue = ProgressFinished + inProgress;
            OverallTotal = filesCount;
            IsInPrepare = true;


            CommonEvents.FireProgressUpdate(this);
        }

        public void BackupPrepareFinished()
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            IsInPrepare = false;

            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// Adjusts only the total, by the size difference. A file that shrinks from 100 to 40 bytes
        /// lowers ProgressTotal by 60.
        /// </summary>
        public void BackupUpdateFileSize(long oldSize, long newSize)
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            ProgressTotal += newSize - oldSize;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// Only Action changes. Status and the timers stay as they were.
        /// </summary>
        public void Error()
        {
            Action = ProgressActions.Error;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// this means file have been finished (copyied to server). Mean if are still have block at fly
        /// it just in parallel, no problem.
        /// 
        /// file means 100% but there some more aspects - block need also upload to the server, so actually
        /// it work's in parallel. Both work have a 50% part.
        /// </summary>
        /// <param name="file"></param>
        public void FileBackupFinished(ChangedFile file, bool fullFile = false)
        {
            ProgressFinished += file.Length; //file.Length was changed to correct file length by LZ4

            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            // OverallTotal counts the files left, so it falls by one for each finished file.
            OverallTotal--;

            // A file sent whole is credited in full here, instead of through the two half-block
            // credits below.
            if (fullFile)
            {
                ProgressValue += file.Length;  //file.Length ONLY count initial file size. but the we ONLY have 
                                               //compressed data to handle in DB.
                                               //Unfortunately we cannot correctly count length of file data that
                                               //handled in DB. Only increase bytes sent in NetworkProvider.SendMessage and NetworkProvider.WaitAnswer
                _progressValueForSpeed += file.Length;
                _progressValueForEstimation += file.Length;
            }
            CommonEvents.FireProgressUpdate(this);
        }

        public void BackupBlockUploaded(long blockLength, bool blockExistedOnServer = false)
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            // Upload and handling each credit half a block. A 1000-byte block adds 500 here and
            // 500 in BackupBlockHandled.
            ProgressValue += blockLength / 2;
            _progressValueForSpeed += blockLength / 2;
            _progressValueForEstimation += blockLength / 2;
            if (!blockExistedOnServer) //don't count blocks that existed on the server
            {
                _networkValueForSpeed += blockLength / 2;
            }
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// The handling half of a block. It adds nothing to the network counter.
        /// </summary>
        public void BackupBlockHandled(long blockLength)
        {
            Status = ServiceStatus.Backup;
            Action = ProgressActions.BackupInProgress;
            ProgressValue += blockLength / 2;
            _progressValueForSpeed += blockLength / 2;
            _progressValueForEstimation += blockLength / 2;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// The event is raised before the timers stop. NetworkSpeed, ProgressSpeed and Estimation
        /// then keep their last values.
        /// </summary>
        public void BackupFinished()
        {
            Status = ServiceStatus.Idle;
            Action = ProgressActions.BackupFinished;
            CommonEvents.FireProgressUpdate(this);
            StopTimers();
        }


        /// <summary>
        /// Unlike the backup start, this leaves ProgressTotal and OverallTotal for RestorePrepare
        /// to set, and it raises a progress event.
        /// </summary>
        public void StartNewRestoreSession()
        {
            ProgressValue = ProgressFinished = 0;
            FailedFilesCount = 0;
            LogWriter.LogEntry("Restore started", LogDetailLevel.General);
            Status = ServiceStatus.Restore;
            Action = ProgressActions.StartNewRestoreSession;
            StartTime = DateTime.Now;
            Estimation = DateTime.MinValue;
            StartTimers();
            IsInPrepare = false;

            CommonEvents.FireProgressUpdate(this);
        }

        public void RestorePrepare(int filesCount, long allFilesSendSize)
        {
            Status = ServiceStatus.Restore;
            Action = ProgressActions.RestoreInProgress;
            // The restore total is the new size alone, with no ProgressFinished base as in backup.
            // StartTime is reset again here.
            ProgressTotal = allFilesSendSize;
            OverallTotal = filesCount;
            StartTime = DateTime.Now;
            IsInPrepare = true;

            CommonEvents.FireProgressUpdate(this);
        }

        public void RestoreUpdateFileSize(long oldSize, long newSize)
        {
            Status = ServiceStatus.Restore;
            Action = ProgressActions.RestoreInProgress;
            ProgressTotal += newSize - oldSize;
            CommonEvents.FireProgressUpdate(this);
        }

        public void RestorePrepareFinished()
        {
            Status = ServiceStatus.Restore;
            Action = ProgressActions.RestoreInProgress;
            IsInPrepare = false;

            CommonEvents.FireProgressUpdate(this);
        }

        public void RestoreBlockDownloaded(long blockLength)
        {
            Status = ServiceStatus.Restore;
            Action = ProgressActions.RestoreInProgress;
            // Restore credits the whole block at once: to progress, to both timer counters, and to
            // the network counter.
            ProgressValue += blockLength;
            _progressValueForSpeed += blockLength;
            _progressValueForEstimation += blockLength;
            _networkValueForSpeed += blockLength;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// Takes a skipped file out of the counts. With a total of 1000 and a value of 300,
        /// skipping a 200-byte file with 50 bytes already counted leaves 800 and 250. The timer
        /// counters are not changed.
        /// </summary>
        public void RestoreSkipFile(long filesize, long offsetReverse)
        {
            Action = ProgressActions.RestoreInProgress;
            ProgressTotal -= filesize;
            ProgressValue -= offsetReverse;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// this means file have been finished (copyied and changed information about it is each client/server DB)
        /// </summary>
        public void FileRestoreFinished()
        {
            // Raises no event, so subscribers see the new count only with the next update.
            OverallTotal--;
        }

        public void RestoreFinished()
        {
            // A paused session keeps its Pause status, and only Action records the finish. The
            // same rule applies in RestoreCanceled.
            if (Status != ServiceStatus.Pause)
            {
                Status = ServiceStatus.Idle;
            }
            Action = ProgressActions.RestoreFinished;
            CommonEvents.FireProgressUpdate(this);
            StopTimers();
        }

        public void RestoreCanceled()
        {
            if (Status != ServiceStatus.Pause)
            {
                Status = ServiceStatus.Idle;
            }
            Action = ProgressActions.RestoreCanceled;
            CommonEvents.FireProgressUpdate(this);
            StopTimers();
        }

        /// <summary>
        /// Idle and Pause leave the timers running or stopped, just as they were.
        /// </summary>
        public void Idle()
        {
            Status = ServiceStatus.Idle;
            Action = ProgressActions.Idle;
            CommonEvents.FireProgressUpdate(this);
        }

        public void Pause()
        {
            Status = ServiceStatus.Pause;
            Action = ProgressActions.Pause;
            CommonEvents.FireProgressUpdate(this);
        }

        /// <summary>
        /// Raises no event, and leaves the timers, speeds, Estimation and ProgressFinished
        /// unchanged.
        /// </summary>
        public void CleanState()
        {
            Action = ProgressActions.Idle;
            FailedFilesCount = 0;
            ProgressTotal = ProgressValue = OverallTotal = 0;
            Status = ServiceStatus.Idle;
            TotalBytesSent = 0;
        }

        /// <summary>
        /// Copies eight properties. Speeds, Estimation, ProgressFinished, IsInPrepare, the queues
        /// and the timers are not carried over, so the copy does not update itself.
        /// </summary>
        public ProgressSituation Clone()
        {
            return new ProgressSituation
            {
                Action = Action,
                FailedFilesCount = FailedFilesCount,
                OverallTotal = OverallTotal,
                ProgressTotal = ProgressTotal,
                ProgressValue = ProgressValue,
                StartTime = StartTime,
                Status = Status,
                TotalBytesSent = TotalBytesSent
            };
        }

        /// <summary>
        /// An overload only; object.Equals and GetHashCode are unchanged. A null argument throws
        /// inside the try, is logged, and yields false.
        /// </summary>
        public bool Equals(ProgressSituation sit)
        {
            try
            {
                if ((Action == sit.Action) &&
                    (Status == sit.Status) &&
                    (OverallTotal == sit.OverallTotal) &&
                    (ProgressTotal == sit.ProgressTotal) &&
                    (ProgressValue == sit.ProgressValue))
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in ProgressSituation.Equals: {exc.ToString()}", LogDetailLevel.Trivial);
            }
            return false;
        }

        /// <summary>
        /// Speed counter
        /// </summary>
        private void StartTimers()
        {
            // Stopping first means that restarting a session does not leave the previous timers
            // ticking alongside the new ones.
            StopTimers();
            // The 5-second interval must match the divisor 5 used in SpeedTimerProgress.
            _speedTimer = new Timer(5 * 1000); //SPEED_COUNTER_TIMER_TIMEOUT
            _speedTimer.Elapsed += SpeedTimerProgress;
            _speedTimer.Start();

            // The 60-second interval matches the divisor 60.0 used in both estimation formulas.
            _evaluationTimer = new Timer(60 * 1000); //task completion time evaluation
            _evaluationTimer.Elapsed += EvaluationTimerProgress;
            _evaluationTimer.Start();
        }

        /// <summary>
        /// The null checks let this run before StartTimers has ever created the timers.
        /// </summary>
        private void StopTimers()
        {
            if (_speedTimer != null)
            {
                _speedTimer.Stop();
            }

            if (_evaluationTimer != null)
            {
                _evaluationTimer.Stop();
            }
        }

        private void SpeedTimerProgress(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_networkQueue == null)
                {
                    _networkQueue = new Queue<long>();
                }
                // The counter is enqueued and then zeroed, so each sample covers exactly one tick.
                // Averaging gives bytes per second: samples of 5000 and 10000 give 15000 / (2 * 5)
                // = 1500.
                _networkQueue.Enqueue(_networkValueForSpeed);
                _networkValueForSpeed = 0;
                if (_networkQueue.Count > 60) //keep 5 minutes in memory
                {
                    _networkQueue.Dequeue();
                }
                // A sample was just enqueued, so the count is at least 1 and the divisor is never
                // zero.
                NetworkSpeed = _networkQueue.Sum() / (_networkQueue.Count * 5); //SPEED_COUNTER_TIMER_TIMEOUT = 5 
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in ProgressSituation.SpeedTimerProgress.Network: {exc.ToString()}", LogDetailLevel.Trivial);
            }

            try
            {
                if (_progressQueue == null)
                {
                    _progressQueue = new Queue<long>();
                }
                _progressQueue.Enqueue(_progressValueForSpeed);
                _progressValueForSpeed = 0;
                if (_progressQueue.Count > 60) //keep 5 minutes in memory
                {
                    _progressQueue.Dequeue();
                }
                // Backup counts every byte in two halves, upload and handling, which together make
                // the full length.
                ProgressSpeed = _progressQueue.Sum() / (_progressQueue.Count * 5);//SPEED_COUNTER_TIMER_TIMEOUT = 5
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in ProgressSituation.SpeedTimerProgres.Progress: {exc.ToString()}", LogDetailLevel.Trivial);
            }
            try
            {
                // During preparation the estimate is cleared, and the method returns before any
                // recomputation.
                if (IsInPrepare)
                {
                    Estimation = DateTime.MinValue;
                    return;
                }
                // Every 5 seconds the finish time is recomputed from the latest per-minute
                // samples. It is skipped when nothing remains or no minute has been sampled yet.
                if (_estimationQueue != null && _estimationQueue.Count > 0 && ProgressTotal > ProgressValue)
                {
                    // Gives bytes per second: a single sample of 1,200,000 gives 20,000. With
                    // 600,000 bytes left, Estimation becomes now plus 30 seconds.
                    double speed = (_estimationQueue.Sum() / (_estimationQueue.Count * 60.0));
                    Estimation = DateTime.Now.AddSeconds((ProgressTotal - ProgressValue) / speed);
                }
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in ProgressSituation.SpeedTimerProgres: {exc.ToString()}", LogDetailLevel.Trivial);
            }


        }

        private void EvaluationTimerProgress(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_estimationQueue == null)
                {
                    _estimationQueue = new Queue<long>();
                }
                // A negative counter enters the queue as 0.
                _estimationQueue.Enqueue(_progressValueForEstimation > 0 ? _progressValueForEstimation : 0);
                _progressValueForEstimation = 0;
                if (_estimationQueue.Count > 60) //keep 60 minutes in memory
                {
                    _estimationQueue.Dequeue();
                }
                // Until any progress has been counted, the estimate stays at DateTime.MinValue.
                if (ProgressValue == 0)
                {
                    Estimation = DateTime.MinValue;
                    return;
                }
                // If every sample is 0 while bytes remain, the quotient is infinite and AddSeconds
                // throws. The catch logs it, and Estimation keeps its previous value.
                double speed = (_estimationQueue.Sum() / (_estimationQueue.Count * 60.0));


                Estimation = DateTime.Now.AddSeconds((ProgressTotal - ProgressValue) / speed);
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in ProgressSituation.EvaluationTimerProgress: {exc.ToString()}", LogDetailLevel.Trivial);
            }
        }
    }
}
