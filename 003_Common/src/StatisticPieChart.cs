/*
 * Supplies data for a backup-usage chart by file type. StatisticByType pairs a name with a byte
 * count, and DictionaryOfTypes maps each ServerResponseFileTypes name to its localized label.
 */
using System;
using System.Collections.Generic;
using Common.Localization;
using System.Linq;

namespace Common
{

    [Serializable]
    public class StatisticByType
    {
        public string name;
        public long size;
    }


    public static class DictionaryOfTypes
    {
        /// <summary>
        /// Builds a new dictionary on every call, so the labels follow the language loaded at the
        /// moment of the call.
        /// </summary>
        public static Dictionary<string, string> GetDictionary()
        {
            return new Dictionary<string, string>
            {
                { ServerResponseFileTypes.documents.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageOfficeDocs") },
                { ServerResponseFileTypes.music.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageMusic") },
                { ServerResponseFileTypes.email.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageEmail") },
                { ServerResponseFileTypes.pictures.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsagePictures") },
                { ServerResponseFileTypes.video.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageVideo") },
                { ServerResponseFileTypes.others.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageOther") },
                { ServerResponseFileTypes.BackupFreeSpace.ToString(), DictionaryHelper.TryGetDictionaryLine("BackupUsageFreeSpace") }
            };

        }

        /// <summary>
        /// Reverse lookup from a label to its type name. An unknown label gives the default pair,
        /// whose Key is null.
        /// </summary>
        public static string GetDictCodeByKey(string Key) => GetDictionary().FirstOrDefault(x => x.Value == Key).Key;
    }
}
