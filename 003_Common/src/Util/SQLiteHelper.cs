/*
 * Keeps two local SQLite databases: a cache of block checksums with sizes and last-use stamps, and
 * a table of files whose backup failed, keyed by path and tagged with a device id. Each database
 * has one static connection that its property getter opens on first use, creating the folder, file
 * and tables when they are missing. Block lookups group blocks by equal length into parameterized
 * IN queries, and inserts are sent in batches of up to 500 rows. The cache is trimmed when a
 * running row estimate passes MaxRecordCount. Update241V and SetDbVersion add the lastretried
 * column to older error tables and record that the schema is current.
 */
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Util
{
	public class SQLiteHelper
	{
		/// <summary>
		/// Base for the lastretried stamps, which are stored as whole minutes elapsed since this
		/// moment.
		/// </summary>
		private static DateTime basedTime = new DateTime(2016, 1, 1);
		/// <summary>
		/// Cap on cache rows; above it CheckCasheCount deletes the oldest entries.
		/// </summary>
		private const int MaxRecordCount = 1000000;
		/// <summary>
		/// Largest group of blocks CheckBlocks sends in one IN query, so each query binds at most
		/// this many parameters.
		/// </summary>
		private const int MaxParamsInSQLiteQuery = 500;
		/// <summary>
		/// Running estimate of cache rows, raised by each batch AddBlocks sends and reset by
		/// CheckCasheCount. Replaced rows are counted too, so it can run higher than the real
		/// count.
		/// </summary>
		private static int _recordCount;

		/// <summary>
		/// Guards creation of the cache connection so that two threads cannot both open it.
		/// </summary>
		private static readonly object _dbConectionLocker = new object();

		private static SQLiteConnection _backupConnection = null;
		/// <summary>
		/// Reopens the backup database whenever the connection is missing or not open, so callers
		/// always get an open connection.
		/// </summary>
		private static SQLiteConnection BackupConnection
		{
			get
			{
				if (_backupConnection == null || _backupConnection.State != System.Data.ConnectionState.Open)
				{
					ConnectBackupDb();
				}
				return _backupConnection;
			}
		}

		private static SQLiteConnection _casheConnection = null;
		/// <summary>
		/// The lock is re-entrant, so CheckCasheCount can read this property again from inside
		/// ConnectCasheDb. By then the connection is open, so no second connect happens.
		/// </summary>
		private static SQLiteConnection CasheConnection
		{
			get
			{
				lock (_dbConectionLocker)
				{
					if (_casheConnection == null || _casheConnection.State != System.Data.ConnectionState.Open)
					{
						ConnectCasheDb();
					}
					return _casheConnection;
				}
			}
		}

		/// <summary>
		/// Creates the file and its folder if needed, then runs CREATE TABLE IF NOT EXISTS, so a
		/// connect on an existing database leaves its rows unchanged.
		/// </summary>
		private static void ConnectBackupDb()
		{
			var filePath = FileHandler.SQLiteDbFileName;
			FileInfo fileInfo = new FileInfo(filePath);
			if (!fileInfo.Exists)
			{
				if (!fileInfo.Directory.Exists)
				{
					fileInfo.Directory.Create();
				}
				SQLiteConnection.CreateFile(filePath);
			}
			_backupConnection = new SQLiteConnection("Data Source = " + filePath);
			_backupConnection.Open();

			using (SQLiteCommand dbCommand = new SQLiteCommand(_backupConnection))
			{
				dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [backuperror] 
						( [filepath] text PRIMARY KEY NOT NULL, 
						  [count] int NOT NULL,
						  [length] long NOT NULL,
						  [errortext] text,
                          [guid] char(64) NOT NULL,
                          [lastretried] long NOT NULL
                        );";
				dbCommand.CommandType = CommandType.Text;
				dbCommand.ExecuteNonQuery();

				dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [version] 
						( 
                            [id] int PRIMARY KEY NOT NULL,
                            [major] int NOT NULL,
                            [minor] int NOT NULL,
                            [build] int NOT NULL,
                            [revision] int NOT NULL
                        );";
				dbCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Besides opening the connection and creating the table, this seeds _recordCount from a
		/// real count, trimming first if the table is already over the cap.
		/// </summary>
		private static void ConnectCasheDb()
		{
			var filePath = FileHandler.SQLiteCasheDbFileName;
			FileInfo fileInfo = new FileInfo(filePath);
			if (!fileInfo.Exists)
			{
				if (!fileInfo.Directory.Exists)
				{
					fileInfo.Directory.Create();
				}
				SQLiteConnection.CreateFile(filePath);
			}
			_casheConnection = new SQLiteConnection("Data Source = " + filePath );
			_casheConnection.Open();

			using (SQLiteCommand dbCommand = new SQLiteCommand(_casheConnection))
			{
				dbCommand.CommandText = $@"CREATE TABLE IF NOT EXISTS [cashe] 
						( [id] char(64) PRIMARY KEY NOT NULL, 
						  [size] int NOT NULL,
						  [date] int NOT NULL);";
				dbCommand.CommandType = CommandType.Text;
				dbCommand.ExecuteNonQuery();
			}

			_recordCount = CheckCasheCount();
		}

		/// <summary>
		/// With readCount true, it counts rows and trims only above MaxRecordCount. With false, it
		/// trims at once. After a trim it recurses to recount, and trims again while still over the
		/// cap.
		/// </summary>
		private static int CheckCasheCount(bool readCount = true)
		{
			using (SQLiteCommand dbCommand = new SQLiteCommand(CasheConnection))
			{
				dbCommand.CommandType = CommandType.Text;
				int count = 0;
				if (readCount)
				{
					dbCommand.CommandText = "select count(*) from cashe;";
					count = Convert.ToInt32(dbCommand.ExecuteScalar());
				}
				if (count > MaxRecordCount || !readCount)
				{
					// OFFSET 1000 LIMIT 1 picks the 1001st oldest date. Every row dated at or
					// before it is deleted, which removes at least 1001 rows, or more when dates
					// tie.
					dbCommand.CommandText = $"delete from cashe where [date] <= (select [date] from cashe order by [date] limit 1000,1);";
					dbCommand.ExecuteNonQuery();
					return CheckCasheCount();
				}
				return count;
			}
		}

		/// <summary>
		/// Serializes writes to the cache table.
		/// </summary>
		private static object _lockCashe = new object();
		/// <summary>
		/// Serializes commands on the backup error table.
		/// </summary>
		private static object _lockBackup = new object();

		/// <summary>
		/// Stores checksums of blocks of 4000 bytes or more in the cache, with their size and a
		/// current time stamp. Failures are logged and not thrown.
		/// </summary>
		public static void AddBlocks(List<FileBlock> list)
		{
			try
			{
				StringBuilder sb = new StringBuilder("insert or replace into cashe (id, size, date) " +
					" values ");
				int temp = 0;
				lock (_lockCashe)
				{
					using (SQLiteCommand dbCommand = new SQLiteCommand(CasheConnection))
					{
						dbCommand.CommandType = CommandType.Text;

						for (int i = 0; i < list.Count; i++)
						{
							if (list[i].Length >= 4000)
							{
								// The stamp is a 12-digit number built from the current time and
								// written into the SQL unquoted. Only the checksum is bound as a
								// parameter.
								sb.AppendFormat("(@id{0}, {1}, {2}), ", temp, list[i].Length, DateTime.Now.ToString("yyyyMMddhhmm"));
								dbCommand.Parameters.AddWithValue("id" + temp, list[i].Checksum);
								temp++;
							}
							// Flushes when 500 rows are pending or the last block is reached. For
							// 1200 large blocks that gives batches of 500, 500 and 200. It also
							// flushes when the last block itself was skipped for size.
							if (temp > 0 && (temp == 500 || i == list.Count - 1))
							{
								_recordCount += temp;
								temp = 0;
								// Drops the trailing ", " left by the last appended row.
								dbCommand.CommandText = (sb.Remove(sb.Length - 2, 2)).ToString();
								dbCommand.ExecuteNonQuery();
								dbCommand.Parameters.Clear();
								sb.Clear();
								sb.Append("insert or replace into cashe (id, size, date) " +
								" values ");
							}
						}
					}
					// Once the estimate passes the cap, it trims at once and replaces the estimate
					// with a fresh count.
					if (_recordCount > MaxRecordCount)
					{
						_recordCount = CheckCasheCount(false);
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.AddBlocks. " + ex, LogDetailLevel.General);
			}
		}

		/// <summary>
		/// Returns the blocks whose checksum and length are not yet in the cache, skipping small
		/// blocks. For example, lengths 5, 5, 7 give one query for the two 5s and one for the 7. If
		/// anything throws, the whole input list comes back, so every block counts as uncached.
		/// </summary>
		public static List<FileBlock> CheckBlocks(List<FileBlock> list)
		{
			try
			{
				var sortedList = list.Where(b => !b.IsSmallBlock).OrderBy(b => b.Length).ToList();
				List<FileBlock> resultList = new List<FileBlock>();
				if (sortedList.Count == 0)
				{
					return resultList;
				}
				List<FileBlock> tempList = new List<FileBlock>(Math.Min(MaxParamsInSQLiteQuery + 2, list.Count)) { sortedList[0] };
				int lastSize = sortedList[0].Length;
				int i = 0;
				while (tempList.Count > 0)
				{
					i++;
					// Ends the current group when the input runs out, when it reaches
					// MaxParamsInSQLiteQuery, or when the next length differs. After the last
					// group is flushed nothing is added, so the loop ends.
					if (i == sortedList.Count || tempList.Count == MaxParamsInSQLiteQuery || sortedList[i].Length != lastSize)
					{
						// CheckBlocksInDB returns the same list object it was given, so it must be
						// copied into resultList before the Clear below.
						resultList.AddRange(CheckBlocksInDB(tempList));
						tempList.Clear();
						tempList = new List<FileBlock>(Math.Min(MaxParamsInSQLiteQuery + 2, list.Count));
					}
					if (i < sortedList.Count)
					{
						tempList.Add(sortedList[i]);
						lastSize = sortedList[i].Length;
					}
				}
				return resultList;
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.CheckBlocks. " + ex, LogDetailLevel.General);
				return list;
			}
		}

		/// <summary>
		/// Expects a non-empty list of blocks that all share one length, since the size filter uses
		/// only the first block. It removes each block found in the cache from tempList in place
		/// and returns that list.
		/// </summary>
		private static IEnumerable<FileBlock> CheckBlocksInDB(List<FileBlock> tempList)
		{
			StringBuilder sb = new StringBuilder();
			// Builds the placeholder list "@id0, @id1, ..." to match the parameters bound below.
			for (int j = 0; j < tempList.Count - 1; j++)
			{
				sb.AppendFormat("@id{0}, ", j);
			}
			sb.AppendFormat("@id{0}", tempList.Count - 1);


			using (SQLiteCommand dbCommand = new SQLiteCommand(CasheConnection))
			{
				for (int j = 0; j < tempList.Count; j++)
				{
					dbCommand.Parameters.AddWithValue("id" + j, tempList[j].Checksum);
				}
				dbCommand.CommandText = $"select [id], [size] from [cashe] where [size] = {tempList[0].Length} and [id] in ({sb}); ";
				dbCommand.CommandType = CommandType.Text;
				using (SQLiteDataReader reader = dbCommand.ExecuteReader())
				{
					if (reader != null && reader.HasRows)
					{
						while (reader.Read())
						{
							// Removes the first block whose checksum and length match the row, so
							// duplicates in the input drop out one per matching row.
							tempList.Remove(tempList.FirstOrDefault(b => b.Checksum.Equals(reader.GetString(0)) && b.Length == reader.GetInt32(1)));
						}
						// The reader must be closed before the same command can run the update.
						reader.Close();

						// Refreshes the last-use stamp of the group's ids so the trim in
						// CheckCasheCount removes them later. It runs only when at least one row
						// matched.
						dbCommand.CommandText = $"update [cashe] set [date] = {DateTime.Now.ToString("yyyyMMddhhmm")} where [id] in ({sb});";
						dbCommand.CommandType = CommandType.Text;
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			return tempList;
		}

		/// <summary>
		/// Deletes the cache row only when both the checksum and the size match.
		/// </summary>
		public static void RemoveBlock(FileBlock block)
		{
			try
			{
				lock (_lockCashe)
				{
					using (SQLiteCommand dbCommand = new SQLiteCommand(CasheConnection))
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"delete from [cashe] where [size] = @size and [id] = @id;";
						dbCommand.Parameters.AddWithValue("id", block.Checksum);
						dbCommand.Parameters.AddWithValue("size", block.Length);
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.RemoveBlock. " + ex, LogDetailLevel.General);
			}
		}

		/// <summary>
		/// Records a failed file, falling back to this device's id when no guid is given. Since
		/// filepath is the primary key, a later error for the same path replaces the earlier row,
		/// whatever its guid.
		/// </summary>
		public static void AddBackupError(ChangedFile file, string guid = "")
		{
			var id = string.IsNullOrEmpty(guid) ? Configuration.CurrentUserConfiguration.PersonalAccountSettings.DeviceId : guid;
			try
			{
				lock (_lockBackup)
				{
					using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"insert or replace into backuperror (filepath, count, length, errortext, guid, lastretried) values (@filepath, @count, @length, @error, @id, @lastretried)";
						dbCommand.Parameters.AddWithValue("filepath", file.Path);
						dbCommand.Parameters.AddWithValue("count", file.TryCount);
						dbCommand.Parameters.AddWithValue("length", file.Length);
						dbCommand.Parameters.AddWithValue("error", file.Error);
						dbCommand.Parameters.AddWithValue("id", id);
						dbCommand.Parameters.AddWithValue("lastretried", (long)(DateTime.Now - basedTime).TotalMinutes);
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.AddBackupError. " + ex, LogDetailLevel.General);
			}
		}

		/// <summary>
		/// Deletes only the row for this path under the given guid, or under this device's id by
		/// default.
		/// </summary>
		public static void RemoveBackupError(string filepath, string guid = "")
		{
			var id = string.IsNullOrEmpty(guid) ? Configuration.CurrentUserConfiguration.PersonalAccountSettings.DeviceId : guid;
			try
			{
				using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
				{
					lock (_lockBackup)
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"DELETE FROM [backuperror] WHERE [guid] = @id and [filepath] = @path;";
						dbCommand.Parameters.AddWithValue("path", filepath);
						dbCommand.Parameters.AddWithValue("id", id);
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.RemoveRestoringFile. " + ex, LogDetailLevel.General);
			}
		}

		/// <summary>
		/// With useTryings, it returns this device's errors whose retry count has reached the
		/// user's TryingCount. Otherwise it returns those with fewer than 3 tries or a last try
		/// more than 60 minutes ago. For example, a row with 5 tries last stamped 90 minutes
		/// earlier is returned. On failure it returns whatever rows were read before the error.
		/// </summary>
		public static List<ChangedFile> GetErrorList(bool useTryings, UserSettings userSettings = null, AccountSettings accountSettings = null)
		{
			var userSet = userSettings ?? Configuration.CurrentUserConfiguration.PersonalSettings;
			var accountSet = accountSettings ?? Configuration.CurrentUserConfiguration.PersonalAccountSettings;
			List<ChangedFile> list = new List<ChangedFile>();
			try
			{
				using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
				{
					lock (_lockBackup)
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = useTryings ? $"select filepath, count, length, errortext FROM [backuperror] WHERE [guid] = @id and [count] >= @count;" :
							$"select filepath, count, length, errortext FROM [backuperror] WHERE [guid] = @id and ([count] < 3 or (@lastretried - [lastretried]) > 60);";
						if (useTryings)
						{
							dbCommand.Parameters.AddWithValue("count", userSet.TryingCount);
						}
						dbCommand.Parameters.AddWithValue("id", accountSet.DeviceId);
						dbCommand.Parameters.AddWithValue("lastretried", (long)(DateTime.Now - basedTime).TotalMinutes);
						using (SQLiteDataReader reader = dbCommand.ExecuteReader())
						{
							if (reader != null && reader.HasRows)
							{
								while (reader.Read())
								{
									list.Add(new ChangedFile
									{
										Path = reader.GetString(0),
										TryCount = reader.GetInt32(1),
										Length = reader.GetInt64(2),
										Error = reader.GetString(3)
									});
								}
								reader.Close();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.RemoveRestoringFile. " + ex, LogDetailLevel.General);
			}
			return list;
		}

		/// <summary>
		/// Counts the same rows GetErrorList would return for the same arguments, and returns 0 if
		/// the query fails.
		/// </summary>
		public static long CountErrorsInBackup(bool useTryings, UserSettings userSettings = null, AccountSettings accountSettings = null)
		{
			var userSet = userSettings ?? Configuration.CurrentUserConfiguration.PersonalSettings;
			var accountSet = accountSettings ?? Configuration.CurrentUserConfiguration.PersonalAccountSettings;
			try
			{
				using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
				{
					lock (_lockBackup)
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = useTryings ? $"select count(*) FROM [backuperror] WHERE  [guid] = @id and [count] >= @count;" :
							$"select count(*) FROM [backuperror] WHERE  [guid] = @id and ([count] < 3 or (@lastretried - [lastretried]) > 60);";
						if (useTryings)
						{
							dbCommand.Parameters.AddWithValue("count", userSet.TryingCount);
						}
						dbCommand.Parameters.AddWithValue("id", accountSet.DeviceId);
						dbCommand.Parameters.AddWithValue("lastretried", (long)(DateTime.Now - basedTime).TotalMinutes);
						return (Int64)dbCommand.ExecuteScalar();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.RemoveRestoringFile. " + ex, LogDetailLevel.General);
			}
			return 0;
		}

		/// <summary>
		/// Empties the whole cache, then removes only this device's error rows. Each step has its
		/// own try, so a failure in the first step does not skip the second.
		/// </summary>
		public static void ClearCashe()
		{
			AccountSettings accountSet = Configuration.CurrentUserConfiguration.PersonalAccountSettings;
			try
			{
				lock (_lockCashe)
				{
					using (SQLiteCommand dbCommand = new SQLiteCommand(CasheConnection))
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"delete from [cashe];";
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.ClearCashe. " + ex, LogDetailLevel.General);
			}

			// remove backup errors
			try
			{
				using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
				{
					lock (_lockBackup)
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"delete from [backuperror] WHERE  [guid] = @id;";
						dbCommand.Parameters.AddWithValue("id", accountSet.DeviceId);
						dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Exception in SQLite.ClearCashe.RemoveRestoringFiles. " + ex, LogDetailLevel.General);
			}

		}

		/// <summary>
		/// Does nothing when the backup database file is absent, so it never creates that file.
		/// With no version row, it assumes an older table and adds the lastretried column. Once
		/// SetDbVersion has written a row, this step is skipped.
		/// </summary>
		public static void Update241V()
		{
            if (!new FileInfo(FileHandler.SQLiteDbFileName).Exists)
            {
                return;
            }
			if (GetDbVersion() == null)
			{
				using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
				{
					try
					{
						dbCommand.CommandType = CommandType.Text;
						dbCommand.CommandText = $"alter table [backuperror] add [lastretried] long";
						dbCommand.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						LogWriter.LogEntry("Exception in SQLiteHelper.Update241V(): " + ex, LogDetailLevel.Important); // not exception if column already exists
					}
				}
			}
		}

		/// <summary>
		/// Always writes id 1, so INSERT OR REPLACE keeps a single row holding the current settings
		/// version.
		/// </summary>
		public static void SetDbVersion()
		{
			using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
			{
				try
				{
					dbCommand.CommandType = CommandType.Text;
					var vrs = Configuration.System.SettingsVersion;
					dbCommand.CommandText = $"insert or replace into [version] ([id], [major], [minor], [build], [revision]) values (1, @major, @minor, @build, @revision);";
					dbCommand.Parameters.AddWithValue("major", vrs.Major);
					dbCommand.Parameters.AddWithValue("minor", vrs.Minor);
					dbCommand.Parameters.AddWithValue("build", vrs.Build);
					dbCommand.Parameters.AddWithValue("revision", vrs.Revision);
					dbCommand.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					LogWriter.LogEntry("Exception in SQLiteHelper.SetDbVersion(): " + ex, LogDetailLevel.Important);
				}
			}
		}

		/// <summary>
		/// Builds a Version from the first four columns of the first row. It returns null when the
		/// table is empty or the read fails, and Update241V checks only for null.
		/// </summary>
		private static Version GetDbVersion()
		{
			using (SQLiteCommand dbCommand = new SQLiteCommand(BackupConnection))
			{
				try
				{
					dbCommand.CommandType = CommandType.Text;
					dbCommand.CommandText = $"select * from [version]";
					using (SQLiteDataReader reader = dbCommand.ExecuteReader())
					{
						if (reader != null && reader.HasRows)
						{
							reader.Read();
							int id = reader.GetInt32(0);
							int major = reader.GetInt32(1);
							int minor = reader.GetInt32(2);
							int build = reader.GetInt32(3);
							reader.Close();
							return new Version(id, major, minor, build);
						}
					}
				}
				catch (Exception ex)
				{
					LogWriter.LogEntry("Exception in SQLiteHelper.GetDbVersion(): " + ex, LogDetailLevel.Important);
				}
				return null;
			}
		}
	}
}
