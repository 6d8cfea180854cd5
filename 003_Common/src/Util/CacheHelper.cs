/*
 * Collects the cache folders of the current user's browsers: the system internet cache, fixed
 * folders under local application data, and one cache2 folder for each Firefox profile. Only the
 * Firefox profiles folder is checked for existence.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.Util
{
    public static class CacheHelper
    {
        /// <summary>
        /// Browser cache folders of this user, which are never backed up; paths without a
        /// trailing separator.
        /// </summary>
        public static List<string> GetCachePaths()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var result = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.InternetCache),
                Path.Combine(local, "Microsoft", "Windows", "INetCache"),
                Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"),
                Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache")
            };
            var firefoxProfiles = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
            // GetDirectories throws on a missing folder, so the Firefox profiles are listed only
            // when the folder is there.
            if (Directory.Exists(firefoxProfiles))
            {
                foreach (var profile in Directory.GetDirectories(firefoxProfiles))
                    result.Add(Path.Combine(profile, "cache2"));
            }
            // GetFolderPath can return an empty string for an unavailable special folder; such
            // entries are dropped here.
            result.RemoveAll(string.IsNullOrEmpty);
            return result;
        }
    }
}
