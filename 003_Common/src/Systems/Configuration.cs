using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Common.Systems
{
    /// <summary>
    /// The program's settings in one place: the system settings, the shared values, the connection
    /// state and the user configurations (the current user's, and one per user path for the
    /// service).
    /// </summary>
    public static class Configuration
    {
        public const string systemSettingsRootElement = "SystemSettings";

        private static readonly object Locker = new object();
        private static readonly Dictionary<string, UserConfiguration> UserConfigurations = new Dictionary<string, UserConfiguration>();
        private static UserConfiguration _currentUserConfiguration;

        public static SystemSettings System { get; } = new SystemSettings();

        public static SystemTempValues Values { get; } = new SystemTempValues();

        public static ConnectionStatus ConnectionStatus { get; } = new ConnectionStatus();

        /// <summary>
        /// The service is the default; the client sets false at its start.
        /// </summary>
        public static bool IsService { get; set; } = true;

        /// <summary>
        /// Blocks known on the server are kept in the SQLite cache rather than in memory.
        /// </summary>
        public static bool UseDBCashe = true;

        public static CultureInfo SystemCulture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// Created on first use. The instance is stored before Init runs, so the log writer, which
        /// reads it while the settings load, gets this one.
        /// </summary>
        public static UserConfiguration CurrentUserConfiguration
        {
            get
            {
                lock (Locker)
                {
                    if (_currentUserConfiguration == null)
                    {
                        _currentUserConfiguration = new UserConfiguration();
                        _currentUserConfiguration.Init();
                    }
                    return _currentUserConfiguration;
                }
            }
        }

        public static UserConfiguration GetUserConfiguration(string userConfigPath)
        {
            lock (Locker)
            {
                var key = userConfigPath ?? string.Empty;
                UserConfiguration userConfiguration;
                if (!UserConfigurations.TryGetValue(key, out userConfiguration))
                {
                    userConfiguration = new UserConfiguration(userConfigPath);
                    userConfiguration.Load();
                    UserConfigurations[key] = userConfiguration;
                }
                return userConfiguration;
            }
        }

        public static void Load()
        {
            CurrentUserConfiguration.Load();
        }

        public static void Save()
        {
            System.Save();
            CurrentUserConfiguration.PersonalSettings.Save();
            CurrentUserConfiguration.PersonalAccountSettings.Create();
        }

        public static void AllIdle()
        {
            lock (Locker)
            {
                foreach (var userConfiguration in UserConfigurations.Values)
                {
                    userConfiguration.ProgressSituation.Idle();
                }
            }
            CurrentUserConfiguration.ProgressSituation.Idle();
        }

        /// <summary>
        /// Reads the text of the child element name. A missing node or element leaves value as it
        /// was and returns false; so does an empty element unless the value is read as a string.
        /// </summary>
        public static bool GetElementParameter(XmlNode node, ref string value, string name, bool isString = false)
        {
            var element = node?[name];
            if (element == null || (!isString && string.IsNullOrEmpty(element.InnerText)))
            {
                return false;
            }
            value = element.InnerText;
            return true;
        }

        public static bool GetElementParameter(XmlNode node, ref bool value, string name, bool isString = false)
        {
            string text = null;
            bool parsed;
            if (!GetElementParameter(node, ref text, name) || !bool.TryParse(text, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        public static bool GetElementParameter(XmlNode node, ref int value, string name, bool isString = false)
        {
            string text = null;
            int parsed;
            if (!GetElementParameter(node, ref text, name) || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        public static bool GetElementParameter(XmlNode node, ref long value, string name, bool isString = false)
        {
            string text = null;
            long parsed;
            if (!GetElementParameter(node, ref text, name) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }
    }
}
