/*
 * Saves a list of StatisticByType records to the file named by FileHandler.OfflineStat using
 * BinaryFormatter, and loads that list back. Loading goes through a nested binder that refuses
 * types outside this assembly and the core library. Both methods log errors instead of throwing.
 * Loading returns an empty list when the file is missing or unreadable.
 */
using Common.Logger;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Common.FileOperations
{
	public static class OfflineStats
	{
		/// <summary>
		/// This is read once, when the class is first used, so both methods always work on the same
		/// file.
		/// </summary>
		private static readonly string path = FileHandler.OfflineStat;

		public static System.Collections.Generic.List<StatisticByType> LoadOfflineStatistic()
		{
			try
			{
				if (!File.Exists(path))
				{
					return new System.Collections.Generic.List<StatisticByType>();
				}

				MemoryStream memory = new MemoryStream(File.ReadAllBytes(path));
				BinaryFormatter format = new BinaryFormatter();
				format.Binder = new StatisticBinder();
				memory.Position = 0;
				// If the file holds a different root type, this cast fails, and the catch below
				// logs it and returns an empty list.
				return (System.Collections.Generic.List<StatisticByType>)format.Deserialize(memory);
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Could not load offline statistic:" + ex, LogDetailLevel.Important);
			}
			return new System.Collections.Generic.List<StatisticByType>();
		}

		public static void SaveOfflineStatistic(System.Collections.Generic.List<StatisticByType> statistic)
		{
			try
			{
				if (statistic == null)
				{
					return;
				}

				BinaryFormatter format = new BinaryFormatter();
				MemoryStream memory = new MemoryStream();
				format.Serialize(memory, statistic);
				byte[] file = memory.ToArray();

				File.WriteAllBytes(path, file);
			}
			catch (Exception ex)
			{
				LogWriter.LogEntry("Could not save offline statistic:" + ex, LogDetailLevel.Important);
			}
		}

		private sealed class StatisticBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Passing false makes an unknown type come back as null, which is then rejected
				// like a disallowed type.
				Type type = Type.GetType(typeName + ", " + assemblyName, false);
				if (type == null || !IsAllowed(type))
				{
					throw new SerializationException("Type not allowed: " + typeName);
				}
				return type;
			}

			private static bool IsAllowed(Type type)
			{
				if (type.IsArray)
				{
					return IsAllowed(type.GetElementType());
				}
				// For List<StatisticByType>, the argument passes through the assembly check, and
				// then List itself passes the core-library check below.
				if (type.IsGenericType)
				{
					foreach (Type argument in type.GetGenericArguments())
					{
						if (!IsAllowed(argument))
						{
							return false;
						}
					}
				}
				if (type.Assembly == typeof(StatisticByType).Assembly)
				{
					return true;
				}
				// Core-library types pass unless they are delegates or belong to a System.Security
				// namespace.
				return type.Assembly == typeof(object).Assembly
					&& !typeof(Delegate).IsAssignableFrom(type)
					&& (type.Namespace == null || !type.Namespace.StartsWith("System.Security", StringComparison.Ordinal));
			}
		}
	}
}
