/*
 * Coordinates the client's two channels: a WCF duplex connection to a local service that runs
 * backups, and a CommunicationServer connection for settings, statistics, registration, logs and
 * deletions. Start subscribes to events and launches background threads. One thread, in the client
 * process only, keeps reopening the service connection and polls its situation. The other pings
 * the server at a configured interval. Most public calls first check
 * Configuration.ConnectionStatus.IsCurrentOK, and usually ClientOk, and otherwise return false or
 * null or show a "server off" dialog. Deletion requests run on a BackgroundWorker that asks the
 * server to delete, falls back to local deletion, then fires a statistics update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Communication.WCF;
using Newtonsoft.Json;

namespace Communication
{
	public static class CommunicationManager
	{
		/// <summary>
		/// Carries one deletion request to DeleteFiles. Each caller sets just one of the three
		/// criteria, so the lists it leaves alone stay null and Size stays at -1.
		/// </summary>
		private class ParamsForDeleting
		{
			public List<string> Extensions;
			public List<string> Path;
			/// <summary>
			/// -1 means no size criterion; DeleteFilesBySize only ever sends a positive size.
			/// </summary>
			public long Size = -1;
		}
		/// <summary>
		/// Receives callbacks from the local service over the duplex channel. A new instance is
		/// created with every new WCFClient.
		/// </summary>
		public class CallbackHandler : IClientCallback
		{
			/// <summary>
			/// Declines an update while a backup is running; any other status counts as ready.
			/// </summary>
			public bool ClientIsReady()
			{
				LogWriter.LogEntry("Is client ready to update?", LogDetailLevel.High);
				if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.Backup) return false;
				return true;
			}

			/// <summary>
			/// Reacts only to the "ConnectStatus" and "Close" messages; any other text does
			/// nothing. For "ConnectStatus", path carries the integer form of a ConnectionState,
			/// e.g. "1" becomes (ConnectionState)1, and a non-numeric path makes int.Parse throw.
			/// </summary>
			public void Message(string message, string path = null)
			{
				if (message == "ConnectStatus")
				{
					Configuration.ConnectionStatus.ServiceState = (ConnectionState)int.Parse(path);
					CommonEvents.FireServerConnectionChanged();
				}

				// "Close" always requests shutdown. When a path is given, the updater is started
				// first.
				if (message == "Close")
				{
					if (path != null)
					{
						LogWriter.LogEntry("All ready to update, start NXUpdater.exe", LogDetailLevel.High);
						// Splitting the command line on quotes and dropping empty parts leaves the
						// executable path first when it was quoted, e.g. "\"C:\\App\\client.exe\"
						// -x" gives "C:\\App\\client.exe". That path goes to the updater quoted,
						// followed by the update path, quoted too.
						var str = Environment.CommandLine.Split(new char[] { '\"' },StringSplitOptions.RemoveEmptyEntries);
						System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
						{
							Arguments = "\""+str[0] + "\" \"" + path + "\"",
							FileName = AppDomain.CurrentDomain.BaseDirectory + "NXUpdater.exe"
						});
					}
					LogWriter.LogEntry("Ask to shutdown", LogDetailLevel.High);
					CommonEvents.FireShutdown();
				}
			}
		}

		/// <summary>
		/// Thread running ConnectionServiceManager. It exists only outside service mode and is
		/// aborted by StopConnections.
		/// </summary>
		private static Thread connectionServiceManagedThread;

		/// <summary>
		/// Backing field for ServiceConnection. ConnectionServiceManager overwrites it with a fresh
		/// client whenever the connection is not open.
		/// </summary>
		private static WCFClient serviceConnection;
		private static Thread connectionServerThread;
		private static CommunicationServer server;

		/// <summary>
		/// Lets ServiceIsOff send "serviceoff" once per outage. A successful reopen clears it so
		/// the next outage is reported again.
		/// </summary>
		private static bool serviceOffSended = false;

		/// <summary>
		/// Creates the WCF client on first use with a new CallbackHandler. There is no lock, so
		/// callers on any thread use whichever instance is current at that moment.
		/// </summary>
		private static WCFClient ServiceConnection
		{
			get
			{
				if (serviceConnection == null)
				{
					serviceConnection = new WCFClient(new InstanceContext(new CallbackHandler()));
				}

				return serviceConnection;
			}
		}

		/// <summary>
		/// Created once, on first use, from the current user configuration, and reused for every
		/// later server call.
		/// </summary>
		public static CommunicationServer Server
		{
			get
			{
				return server ?? (server = new CommunicationServer(Configuration.CurrentUserConfiguration));
			}
		}
		 
		public static bool SaveCommonSettings()
		{
            return Configuration.System.SaveCommonInfo();
        }

		private static void Join()
		{
			ServiceConnection.Join();
		}

		/// <summary>
		/// With saveToServer, the local save and the upload of client settings run only when both
		/// the connection and the client are OK; otherwise the result is false. The result is
		/// reported through FireUserSettingsSaved. Without saveToServer, only the local save runs
		/// and no event fires.
		/// </summary>
		public static bool SaveUserSettings(bool saveToServer = true)
		{
			if (saveToServer)
			{
				var result = false;
				if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
				{
					// && short-circuits, so settings are sent to the server only after the local
					// save succeeds.
					result = Configuration.CurrentUserConfiguration.PersonalSettings.SaveUserInfo() && Server.SendSettings(ServerSettingsType.Client);
				}

				CommonEvents.FireUserSettingsSaved(result);
				return result;
			}
			return Configuration.CurrentUserConfiguration.PersonalSettings.SaveUserInfo();
		}

		/// <summary>
		/// Uses the same gate as SaveUserSettings but sends the backup settings type. The event
		/// fires with false when offline.
		/// </summary>
		public static bool SaveBackupSettings()
		{
			var result = false;
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				result = Configuration.CurrentUserConfiguration.PersonalSettings.SaveUserInfo() && Server.SendSettings(ServerSettingsType.Backup);
			}

			CommonEvents.FireUserSettingsSaved(result);
			return result;
		}

		public static void Start()
		{
			CommonEvents.ForceSendLogs += SendLogsToSupport;
			CommonEvents.ForceSendIBAS += CommonEvents_ForceSendIBAS;
			// In the client process, a thread keeps the local service connection alive. In the
			// service process, server connection changes are forwarded to ServiceContract instead.
			if (!Configuration.IsService)
			{
				connectionServiceManagedThread = new Thread(ConnectionServiceManager)
				{
					Priority = ThreadPriority.Lowest,
					IsBackground = true,
					CurrentCulture = Thread.CurrentThread.CurrentCulture,
					CurrentUICulture = Thread.CurrentThread.CurrentUICulture
				};
				connectionServiceManagedThread.Start();
				SystemStatusHelper.Init();
			}
			else
			{
				CommonEvents.ServerConnectionChanged += ServiceContract.ServerConnectionChanged;
			}

			// The ping thread runs in both modes. Being a background thread, it does not keep the
			// process alive.
			connectionServerThread = new Thread(ConnectionServerPing)
			{
				Priority = ThreadPriority.Lowest,
				IsBackground = true,
				CurrentCulture = Thread.CurrentThread.CurrentCulture,
				CurrentUICulture = Thread.CurrentThread.CurrentUICulture
			};
			connectionServerThread.Start();
		}

		private static void CommonEvents_ForceSendIBAS()
		{
			Server.SendSerialNumbers(Configuration.CurrentUserConfiguration.PersonalAccountSettings.SerialNumber, Configuration.CurrentUserConfiguration.PersonalAccountSettings.ComputerUUID);
		}

		/// <summary>
		/// Pings only while IsNeedPing is set, then waits PingSleepDelay. Otherwise it rechecks
		/// every 10 seconds.
		/// </summary>
		private static void ConnectionServerPing(object obj)
		{
			while (true)
			{
				if (Configuration.ConnectionStatus.IsNeedPing)
				{
					Server.Ping();
					Thread.Sleep(Configuration.ConnectionStatus.PingSleepDelay);
				}

				else
				{
					Thread.Sleep(10000);
				}
			}
		}

		public static void ClientIsDeleted()
		{
			ServiceConnection.ClientDeleted();
		}
			 
		/// <summary>
		/// Every pass ends with the 1-second sleep in finally, including passes that leave through
		/// continue. Because of that, the first-run and Opening checks poll once a second rather
		/// than spinning.
		/// </summary>
		private static void ConnectionServiceManager(Object obj)
		{
			while (true)
			{
				try
				{
					if (Configuration.CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
					{
						continue;
					}

					// ServiceAlive is refreshed from the channel state on each pass.
					Configuration.Values.ServiceAlive = ServiceConnection.State == CommunicationState.Opened;
					if (ServiceConnection.State == CommunicationState.Opening)
					{
						continue;
					}

					if (ServiceConnection.State == CommunicationState.Opened)
					{
						// CheckSituation is skipped while a backup is in progress.
						if (Configuration.CurrentUserConfiguration.ProgressSituation.Status != ProgressSituation.ServiceStatus.Backup)
						ServiceConnection.CheckSituation();
					}
					else
					{
						// A closed or faulted WCF client cannot be opened again, so a new client
						// with a new callback handler replaces it before Open.
						serviceConnection = new WCFClient(new InstanceContext(new CallbackHandler()));
						ServiceConnection.Open();
							// Reports recovery to the server, clears the outage flag, then calls
							// Join on the new client.
							SendStatus("serviceok");
						serviceOffSended = false;
						Join();
					}
				}
				catch (EndpointNotFoundException e)
				{
					// Every failure marks the service off and the loop retries.
					LogWriter.LogEntry(string.Format("EndpointNotFoundException - Exception in ConnectionManager.ConnectionServiceManager: {0}", e), LogDetailLevel.High);
					ServiceIsOff();
				}
				catch (CommunicationException e)
				{
					LogWriter.LogEntry(string.Format("CommunicationException - Exception in ConnectionManager.ConnectionServiceManager: {0}", e), LogDetailLevel.High);
					ServiceIsOff();
				}
				catch (TimeoutException e)
				{
					// Timeouts and unexpected exceptions wait an extra 5 seconds, on top of the 1
					// second in finally, before the next attempt.
					LogWriter.LogEntry(string.Format("TimeoutException - Exception in ConnectionManager.ConnectionServiceManager: {0}",e), LogDetailLevel.High);
					ServiceIsOff();
					Thread.Sleep(5000);
				}
				catch (Exception e)
				{
					LogWriter.LogEntry(string.Format("Exception in ConnectionManager.ConnectionServiceManager: {0}", e), LogDetailLevel.High);
					ServiceIsOff();
					LogWriter.LogEntry("Exception in CommunicationManager.ConnectionManager: " + e, LogDetailLevel.Medium);
					Thread.Sleep(5000);
				}
				finally
				{
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Sends "serviceoff" only once until a successful reopen resets the flag, but clears
		/// ServiceAlive on every call.
		/// </summary>
		private static void ServiceIsOff()
		{
			if (!serviceOffSended)
			{
				SendStatus("serviceoff");
				serviceOffSended = true;
			}

			Configuration.Values.ServiceAlive = false;
		}

		/// <summary>
		/// Only the client process owns the managing thread and the service client; in service mode
		/// nothing is stopped here.
		/// </summary>
		public static void StopConnections()
		{
			if (!Configuration.IsService)
			{
				if (connectionServiceManagedThread != null)
					connectionServiceManagedThread.Abort();

				if (serviceConnection != null)
					serviceConnection.Close();
			}
		}

		/// <summary>
		/// After cancelling, the last backup is recorded as failed and saved locally. Backup
		/// settings are then pushed to the server only when online.
		/// </summary>
		public static void CancelBackup()
		{
			ServiceConnection.CancelBackup();

        	Configuration.CurrentUserConfiguration.PersonalSettings.LastBackupIsSuccess = false;
			Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();
			SaveBackupSettings();
		}

		/// <summary>
		/// Always returns false.
		/// </summary>
		public static bool SkipFileRestore()
		{
            return false;
		}

		/// <summary>
		/// When there are no files to back up, the service is not called and the run is still
		/// recorded as a success. If the service returns false, nothing is saved and false is
		/// returned. When offline, ServiceAlive is forced to false.
		/// </summary>
		public static bool StartBackup()
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				if (Configuration.CurrentUserConfiguration.PersonalSettings.IsFullBackupNeed)
				{
					// Listeners are notified before the service is asked to start.
					CommonEvents.FireForceFullBackup();
				}
				if (!DetectedFiles.HaveFilesToBackup() || ServiceConnection.StartBackup())
				{
					Configuration.CurrentUserConfiguration.PersonalSettings.LastBackupIsSuccess = true;
					Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime = DateTime.Now;
					Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();
					CommonEvents.FireProgramStatusChanged();
					return true;
				}
			}
			else
			{
				Configuration.Values.SetServiceAliveForce(false);
			}
			return false;
		}

		public static void OnPause()
		{
			ServiceConnection.PauseBackup();
		}

		public static void ResumeBackup()
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				// Example: last update at 10:00 and now 11:30 gives 1.5 hours, which is more than
				// 1, so the timestamp is set and all three settings groups are reloaded.
				if ((DateTime.Now - Configuration.Values.LastSettingsUpdateTime).TotalHours > 1) // update settings every hour
				{

					Configuration.Values.LastSettingsUpdateTime = DateTime.Now;
					LoadClientSettings();
					LoadExclusions();
					LoadBackupSettings();
				}

				var needToRestartService = ServiceConnection.ResumeBackup();

				// A true result records a successful backup time, the same way StartBackup does.
				if (needToRestartService)
				{
					Configuration.CurrentUserConfiguration.PersonalSettings.LastBackupIsSuccess = true;
					Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime = DateTime.Now;
					Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();
				}
			}
		}

		internal static void UpdateServiceSettings()
		{
			ServiceConnection.UpdateSettings();
		}

		public static void CleanState()
		{
			ServiceConnection.CleanState();
		}

		public static void UpdateAvailable(string path)
		{
			ServiceConnection.UpdateAvailable(path);
		}

		/// <summary>
		/// When offline, shows the error dialog and returns null, so callers must handle null.
		/// </summary>
		public static List<StatisticByType> GetTop10(string fileType, int page = 1)
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				return Server.GetTop10(fileType, page);
			}else
			{
				CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"),CommonEvents.DialogType.Error);
			}

			return null;
		}

		/// <summary>
		/// Needs only a live connection, not ClientOk. When offline it returns ServerOff without a
		/// dialog.
		/// </summary>
		public static StatusRegisterUser RegisterUser(string user, SecureString pass)
		{
			if (Configuration.ConnectionStatus.IsCurrentOK)
			{
				return Server.RegisterUser(user, pass);
			}
		
			return StatusRegisterUser.ServerOff;
		}
		public static bool ForgotPassword(string login)
		{
			
			if (Configuration.ConnectionStatus.IsCurrentOK)
			{
				return Server.ForgotPassword(login);
			}else
			{
				CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"), CommonEvents.DialogType.Error);
			}

			return false;
		}

		/// <summary>
		/// Runs the upload on a BackgroundWorker. The "LogsHaveBeenSent" dialog appears on
		/// completion whether or not the upload threw, because SendLogs catches and logs upload
		/// errors.
		/// </summary>
		public static void SendLogsToSupport(string additionInfo)
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				var sendingLogsWorker = new BackgroundWorker();
				sendingLogsWorker.DoWork += SendLogs;
				sendingLogsWorker.RunWorkerCompleted += SendLogs_Finished;
				sendingLogsWorker.RunWorkerAsync(additionInfo);
			}else
			{
				CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"), CommonEvents.DialogType.Error);
			}
		}

		private static void SendLogs(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			var additionInfo = (string) e.Argument;
			try
			{
				Server.SendLogsToSupport(additionInfo);
			}
			catch (Exception expNew)
			{
				LogWriter.LogEntry("SendLogsToSupport error " + expNew, LogDetailLevel.Low);
			}

			// After sending, each zipped log file is deleted once it can be opened exclusively,
			// checking every 3 seconds.
			if (File.Exists(FileHandler.LogZipName))
			{
				//wait if the file is still accesible
				while (IsFileLocked(new FileInfo(FileHandler.LogZipName)))
				{
					Thread.Sleep(3000);
				}
				File.Delete(FileHandler.LogZipName);
			}

			if (File.Exists(FileHandler.UpdateLogZipName))
			{
				//wait if the file is still accesible
				while (IsFileLocked(new FileInfo(FileHandler.UpdateLogZipName)))
				{
					Thread.Sleep(3000);
				}
				File.Delete(FileHandler.UpdateLogZipName);
			}	
		}

		private static void SendLogs_Finished(object sender, RunWorkerCompletedEventArgs e)
		{
			CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("LogsHaveBeenSent"));
		}

		/// <summary>
		/// Tries to open the file with FileShare.None; any IOException is reported as locked. The
		/// stream is closed in finally so this check leaves no handle open.
		/// </summary>
		private static bool IsFileLocked(FileInfo file)
		{
			FileStream stream = null;

			try
			{
				stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
			}
			catch (IOException e)
			{
				LogWriter.LogEntry(string.Format("Exception in ConnectionManager.IsFileLocked: {0}", e), LogDetailLevel.High);
				//the file is unavailable because it is:
				//still being written to
				//being processed by another thread
				//does not exist (has already been processed)
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			//file is not locked
			return false;
		}

		/// <summary>
		/// Returns false without calling the server when the connection or client is not OK.
		/// ConnectionServiceManager uses it to send "serviceok" and "serviceoff".
		/// </summary>
		public static bool SendStatus(string status, string additionInfo = "")
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				return Server.SendStatus(status, additionInfo);
			}

			return false;
		}

		public static BackupFolder GetFolderContent(BackupFolder folder)
		{
			return Server.GetFolderContents(folder);
		}

		public static BackupFolder GetFilesToRestore(BackupFolder folder)
		{
			return Server.GetFilesToRestore(folder);
		}

		/// <summary>
		/// When online and useOffline is false, a non-empty server result is cached, and the size
		/// of its currentOverall entry becomes LicenseTypeSpaceUsed. An empty server list, an
		/// offline state or useOffline all return the cached statistics instead.
		/// </summary>
		public static CommunicationResponse.StatisticByTypeList GetStatisticsByCategories(bool useOffline = false)
        {
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk && !useOffline)
			{
				var statistic = Server.GetStatisticsByCategories();
				if(statistic.Statistic.Count > 0)
				{
					OfflineStats.SaveOfflineStatistic(statistic.Statistic);

					var currentTypeSpace = statistic.Statistic.FirstOrDefault(x => x.name == ServerResponseFileTypes.currentOverall.ToString());
					if (currentTypeSpace != null)
						Configuration.Values.LicenseTypeSpaceUsed = currentTypeSpace.size;
					return statistic;
				}
			}

			return new CommunicationResponse.StatisticByTypeList() { Statistic = OfflineStats.LoadOfflineStatistic() };
		}

		public static void DeleteFilesByExtension(List<string> extensionsToDelete)
		{
			if (extensionsToDelete.Count <= 0)
				return;

			// Keeps only entries that start with a dot and strips the dot, e.g. [".jpg", "png"]
			// becomes ["jpg"].
			var extensions = extensionsToDelete.Where(str => str.StartsWith(@".")).Select(str => str.Substring(1, str.Length - 1)).ToList();

			// The backgroundWorker field holds only the most recently started worker; earlier
			// workers keep running on their own.
			backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += DeleteFiles;
			backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
			backgroundWorker.RunWorkerAsync(new ParamsForDeleting
			{
				Extensions = extensions
			});
		}

		private static BackgroundWorker backgroundWorker;

		private static void DeleteFilesBySize(long size)
		{
			if (size > 0)
			{
				backgroundWorker = new BackgroundWorker();
				backgroundWorker.DoWork += DeleteFiles;
				backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
				backgroundWorker.RunWorkerAsync(new ParamsForDeleting
				{
					Size = size
				});
			}
		}

		public static void DeleteFilesByPath(List<string> folders)
		{
			if (folders.Count <= 0)
				return;
			backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += DeleteFiles;
			backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
			backgroundWorker.RunWorkerAsync(new ParamsForDeleting
			{
				Path = folders
			});
		}

		/// <summary>
		/// Asks the server to delete first. If that returns false, DetectedFiles deletes locally
		/// using the folder and extension lists, whichever of them is set. The 10-second sleep also
		/// delays the completion handler, so FireUpdateStat runs only after this pause.
		/// </summary>
		public static void DeleteFiles(object sender, DoWorkEventArgs e)
		{
			var parameters = e.Argument as ParamsForDeleting;
			if (parameters == null) return;

			if (!Server.DeleteFile(parameters.Path, parameters.Extensions, parameters.Size))
			{
				var detectedFiles = new DetectedFiles();
				detectedFiles.DeleteFolders(parameters.Path);
				detectedFiles.DeleteFilesByExtension(parameters.Extensions);
			}
			Thread.Sleep(10000);
		}

		/// <summary>
		/// Shared completion handler for every deletion worker.
		/// </summary>
		private static void BackgroundWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
		{
			CommonEvents.FireUpdateStat();
		}

		public static void ApplyNewBackupFolderSettings(List<string> excludeDirectories, List<string> includeDirectories,
			List<string> listExternalhdid, List<string> listExternalHDInSettings)
		{
			var extenstions = Configuration.CurrentUserConfiguration.Extensions;

			// Both lists are read before UpdateSettingsXmlByFolders and passed on as the previous
			// folder state.
			var oldBackupFolders = extenstions.BackupFolders;

			var oldNotBackupFolders = extenstions.NotBackupFolders;

			extenstions.UpdateSettingsXmlByFolders(includeDirectories, excludeDirectories);

			List<string> removeTheseFolders;

			extenstions.ApplyNewBackupFolderSettings(excludeDirectories, includeDirectories, oldBackupFolders,
				oldNotBackupFolders, listExternalhdid, extenstions.GetExternalHDIds(), out removeTheseFolders,Configuration.CurrentUserConfiguration.PersonalSettings);

			// Exclusions are sent to the server before any deletion is queued.
			Server.SendSettings(ServerSettingsType.Exclusions);

			if (removeTheseFolders != null && removeTheseFolders.Count > 0)
			{
				// Loops over a copy so that Remove can change the list during the loop. A folder
				// on an external drive stays marked for deletion only if its prefix before ':' is
				// listed in listExternalHDInSettings.
				foreach (var folder in removeTheseFolders.ToArray())
				{
					if (IsExternalDriveByPath(folder))
					{
						if (!listExternalHDInSettings.Contains(folder.Split(':')[0]))
							removeTheseFolders.Remove(folder);
					}
				}

				DeleteFilesByPath(removeTheseFolders);
			}
		}

		/// <summary>
		/// A prefix before the first ':' that is longer than one character counts as external, e.g.
		/// "12:\Docs" gives "12". A one-character prefix counts only if it is a digit, so "C:\Docs"
		/// gives false and "3:\Docs" gives true.
		/// </summary>
		private static bool IsExternalDriveByPath(string path)
		{
			if (path.Split(':')[0].Length > 1)
				return true;
			
			return Char.IsNumber(char.Parse(path.Split(':')[0]));
		}

		public static void ApplyNewBackupSizeSettings(long size)
		{
			var extenstions = Configuration.CurrentUserConfiguration.Extensions;

			// The returned value is passed to DeleteFilesBySize, which starts a deletion only when
			// it is positive.
			var removeTheseFiles = extenstions.ApplyNewBackupSizeSettings(size);

			Server.SendSettings(ServerSettingsType.Exclusions);

			DeleteFilesBySize(removeTheseFiles);
		}

		public static void ApplyNewBackupExtensionSettings(List<string> externalHd,
			Dictionary<string, List<string>> backupExtensionList, List<string> includedFilePathsList, bool backupExtenalHD)
		{
			var extenstions = Configuration.CurrentUserConfiguration.Extensions;

			// Runs only when the counts differ. Previously excluded paths that are missing from
			// the new list are added back through DetectedFiles.AddFile, then the XML is updated.
			if (includedFilePathsList.Count != extenstions.NotBackupFilePaths.Count)
			{
				var filePathsToExclude = extenstions.NotBackupFilePaths.Where(s => !includedFilePathsList.Contains(s)).ToList();

				if (filePathsToExclude.Count > 0)
				{
					var detectedFiles = new DetectedFiles();
					foreach (var s in filePathsToExclude)
					{
						detectedFiles.AddFile(s, true);
					}
				}
                extenstions.UpdateSettingsXmlByFilePaths(includedFilePathsList);
			}


			List<string> removedExternalDrives;

			extenstions.ApplyNewBackupExternalDrivesSettings(externalHd, backupExtenalHD, out removedExternalDrives);

			if (removedExternalDrives != null && removedExternalDrives.Count > 0)
			{
				var oldBackupFolders = extenstions.BackupFolders;
				var oldNotBackupFolders = extenstions.NotBackupFolders;
				var newBackupFolders = new List<string>();
				var newNotBackupFolders = new List<string>();

				foreach (var backupFolder in oldBackupFolders)
				{
                    // The drive key is the text up to ':' plus one more character, e.g.
                    // "E:\Photos" gives "E:\". Folders whose key is among the removed drives are
                    // dropped.
                    if (!removedExternalDrives.Contains(backupFolder.Substring(0, backupFolder.IndexOf(':') + 2)))
                    {
                        newBackupFolders.Add(backupFolder);
                    }
				}

				foreach (var notBackupFolder in oldNotBackupFolders)
				{
                    if (!removedExternalDrives.Contains(notBackupFolder.Substring(0, notBackupFolder.IndexOf(':') + 2)))
                    {
                        newNotBackupFolders.Add(notBackupFolder);
                    }
				}

				extenstions.UpdateSettingsXmlByFolders(newNotBackupFolders, newBackupFolders);
			}

			// The old category lists are read before the XML update so that
			// ApplyNewExtensionSettings can compare old with new.
			var oldExtensionLists = extenstions.GetExtensionsWithCategory();

			extenstions.UpdateSettingsXmlByExtensions(backupExtensionList, externalHd);

			var toBeDeletedFiles = extenstions.ApplyNewExtensionSettings(backupExtensionList, oldExtensionLists);

			Server.SendSettings(ServerSettingsType.Exclusions);

			// Extension deletion and removed-drive deletion run as two separate workers.
			DeleteFilesByExtension(toBeDeletedFiles);
			DeleteFilesByPath(removedExternalDrives);
		}


		/// <summary>
		/// Applies the same removed-drive filtering as ApplyNewBackupExtensionSettings, without
		/// touching file paths or extensions.
		/// </summary>
		public static void ApplyNewBackupExtensionSettingsForExternalDrivesOnly(List<string> externalHd, bool backupExtenalHD)
		{
			var extenstions = Configuration.CurrentUserConfiguration.Extensions;

			List<string> removedExternalDrives;

			extenstions.ApplyNewBackupExternalDrivesSettings(externalHd, backupExtenalHD, out removedExternalDrives);

			if (removedExternalDrives != null && removedExternalDrives.Count > 0)
			{
				var oldBackupFolders = extenstions.BackupFolders;
				var oldNotBackupFolders = extenstions.NotBackupFolders;
				var newBackupFolders = new List<string>();
				var newNotBackupFolders = new List<string>();

				foreach (var backupFolder in oldBackupFolders)
				{
                    if (!removedExternalDrives.Contains(backupFolder.Substring(0, backupFolder.IndexOf(':') + 2)))
                    {
                        newBackupFolders.Add(backupFolder);
                    }
				}

				foreach (var notBackupFolder in oldNotBackupFolders)
				{
                    if (!removedExternalDrives.Contains(notBackupFolder.Substring(0, notBackupFolder.IndexOf(':') + 2)))
                    {
                        newNotBackupFolders.Add(notBackupFolder);
                    }
				}

				extenstions.UpdateSettingsXmlByFolders(newNotBackupFolders, newBackupFolders);
			}
            extenstions.UpdateSettingsXmlForExternalDrives(externalHd);

			Server.SendSettings(ServerSettingsType.Exclusions);
			DeleteFilesByPath(removedExternalDrives);
		}

		public static bool SendExclusions()
		{
			// Authorizes before sending the exclusions with the extra true flag.
			Server.Authorize(true);
			return Server.SendSettings(ServerSettingsType.Exclusions, true);
		}

		public static bool SendClientSettings()
		{
			return Server.SendSettings(ServerSettingsType.Client);
		}

		public static void LoadExclusions()
		{
			LogWriter.LogEntry("LoadExclusions", LogDetailLevel.High);
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				Server.LoadSettings(ServerSettingsType.Exclusions);
			}
		}

		
		public static void LoadBackupSettings()
		{
			LogWriter.LogEntry("LoadBackupSettings", LogDetailLevel.High);

			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				Server.LoadSettings(ServerSettingsType.Backup);
			}
		}

		public static void LoadClientSettings()
		{
			LogWriter.LogEntry("LoadClientSettings", LogDetailLevel.High);
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				Server.LoadSettings(ServerSettingsType.Client);
			}
		}

		public static void LoadSettings()
		{
			LogWriter.LogEntry("LoadSettings2", LogDetailLevel.High);
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				// ClientFull loads the full client settings type in one request.
				Server.LoadSettings(ServerSettingsType.ClientFull);
			}
		}

		/// <summary>
		/// Needs only the connection. When offline it shows the error dialog and returns false.
		/// </summary>
		public static bool RegisterAdUser()
		{
			if (Configuration.ConnectionStatus.IsCurrentOK)
			{
				return Server.RegisterADUser();
			}
			
			CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"), CommonEvents.DialogType.Error);
			return false;
		}
		public static bool RegisterDevice(DeviceInfo device)
		{
			// && short-circuits, so the server is never called while offline.
			return Configuration.ConnectionStatus.IsCurrentOK && Server.RegisterDevice(device);
		}

		public static void RenameCurrentDevice(string newDeviceName)
		{
			if (Configuration.ConnectionStatus.IsCurrentOK)
			{
				// When online but ClientOk is false, the rename is silently skipped, with no
				// dialog.
				if(Configuration.CurrentUserConfiguration.ClientOk)
				Server.RenameDevice(newDeviceName);
			}
			else
			{
				CommonEvents.FireCommonDialog(DictionaryHelper.TryGetDictionaryLine("StatusTextServerOff"), CommonEvents.DialogType.Error);
			}
		}

		public static void GetSupportInfo()
		{
			if (Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk)
			{
				Server.GetSupportInfo();
			}
		}

		public static bool IsUpdateAvailable(out Version newest)
		{
			// newest stays null unless every check passes and the server call runs.
			newest = null;
			
			return Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk && Server.IsUpdateAvailable(out newest);
		}
		public static bool DownloadUpdate(Version newest, string filePath)
		{
			return Configuration.ConnectionStatus.IsCurrentOK && Configuration.CurrentUserConfiguration.ClientOk && Server.DownloadUpdate(newest,filePath);
		}

		public static bool RegisterSilent()
		{
			if (Configuration.ConnectionStatus.IsCurrentOK)
			{
				bool validated = false;

				// The first attempt registers with the stored username and a non-empty one-time
				// password.
				if (!String.IsNullOrEmpty(Configuration.CurrentUserConfiguration.PersonalSettings.Username) && Configuration.Values.OneTimePass != null && Configuration.Values.OneTimePass.Length > 0)
				{
					validated = CommunicationManager.Server.RegisterUser(Configuration.CurrentUserConfiguration.PersonalSettings.Username, Configuration.Values.OneTimePass) == StatusRegisterUser.OK;
				}

				// If a license number is set, this second attempt runs too, and its result
				// replaces the first.
				if (!string.IsNullOrEmpty(Configuration.CurrentUserConfiguration.PersonalSettings.LicenseNumber))
				{
					validated = CommunicationManager.Server.RegisterSilent()==StatusRegisterUser.OK;
				}
				if (validated)
				{
                    // On success, settings are saved locally and also sent to the server.
                    SaveUserSettings();
				}
				return validated;
			}

			return false;
		}
	}
}
