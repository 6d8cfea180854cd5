/*
 * Holds one proxy configuration, loads it from an XML node, writes it to the Connecting section of
 * the system settings, and builds the matching IWebProxy. GetProxy creates the proxy once and
 * caches it. Save fires CommonEvents.SetProxy, and every instance subscribes to that event in its
 * constructor. As a result, all cached proxies are rebuilt on their next GetProxy call after a
 * save.
 */
using System;
using System.Net;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using Common.Logger;
using Common.Systems;

namespace Common
{
    [Serializable]
    public class ProxySettings
    {
        /// <summary>
        /// Kept out of XML serialization; Load and Save move it as an encrypted string instead.
        /// </summary>
        [XmlIgnore] public SecureString Password = null;
        /// <summary>
        /// The cached proxy; null means GetProxy must build it again.
        /// </summary>
        private IWebProxy _proxy;

        public ProxyTypes CurrentType = ProxyTypes.SystemProxy;
        public string Server = string.Empty;
        public string Port = string.Empty;
        public string Username = string.Empty;
        public string Domain = string.Empty;

        public ProxySettings()
        {
            // Every instance subscribes, so a Save anywhere clears this instance's cache.
            CommonEvents.SetProxy += () =>
            {
                _proxy = null;
            };
        }

        internal static ProxySettings Load(XmlNode xmlElement)
        {
            ProxySettings proxySettings = new ProxySettings();

            try
            {
                string strProxyType = "";
                Configuration.GetElementParameter(xmlElement, ref strProxyType, "ProxyType", false);

                // A missing ProxyType means the system proxy, and no other fields are read.
                if (string.IsNullOrEmpty(strProxyType))
                {
                    proxySettings.CurrentType = ProxyTypes.SystemProxy;
                    return proxySettings;
                }

                // The stored value is the enum's integer: 0 is off, 1 is system, 2 is manual.
                proxySettings.CurrentType = (ProxyTypes)Convert.ToInt32(strProxyType);

                // The remaining fields are read when the ProxyServer call returns true or the type
                // is not OffProxy. The stored password is decrypted into a SecureString.
                if (Configuration.GetElementParameter(xmlElement, ref proxySettings.Server, "ProxyServer", false) || proxySettings.CurrentType != ProxyTypes.OffProxy)
                {
                    string strProxyPassWordString = "";

                    Configuration.GetElementParameter(xmlElement, ref strProxyPassWordString, "ProxyPassWordString", false);
                    if (string.IsNullOrEmpty(strProxyPassWordString) == false)
                    {
                        proxySettings.Password = Util.Security.DecryptSecureString(strProxyPassWordString);
                    }
                    Configuration.GetElementParameter(xmlElement, ref proxySettings.Port, "ProxyPort", false);
                    Configuration.GetElementParameter(xmlElement, ref proxySettings.Username, "ProxyUsername", false);
                    Configuration.GetElementParameter(xmlElement, ref proxySettings.Domain, "ProxyDomain", false);
                }
            }
            catch (Exception err)
            {
                // A failure is only logged. Fields parsed before it are kept in the returned
                // settings.
                LogWriter.LogEntry(string.Format("Exception in ProxySettings.Load: {0}", err.ToString()), LogDetailLevel.Trivial);
            }

            return proxySettings;
        }

        /// <summary>
        /// Writes every field, including the encrypted password, then saves the settings file and
        /// tells listeners to drop cached proxies. Returns false on null input or any exception.
        /// </summary>
        public static bool Save(ProxySettings settings)
        {
            if (settings == null)
                return false;

            try
            {
                Configuration.System.SaveParameter("Connecting", "ProxyPassWordString", Util.Security.EncryptSecureString(settings.Password));
                Configuration.System.SaveParameter("Connecting", "ProxyServer", settings.Server);
                Configuration.System.SaveParameter("Connecting", "ProxyPort", settings.Port);
                Configuration.System.SaveParameter("Connecting", "ProxyUsername", settings.Username);
                Configuration.System.SaveParameter("Connecting", "ProxyDomain", settings.Domain);
                Configuration.System.SaveParameter("Connecting", "ProxyType", ((int)settings.CurrentType).ToString());
                Configuration.System.SaveSettingsFile();
                CommonEvents.FireSetProxy();

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in saving proxy settings to db: " + ex?.ToString(), LogDetailLevel.Important);
            }
            return false;
        }

        /// <summary>
        /// Removes the stored fields and stores type 0, which Load reads as OffProxy. It returns
        /// false in every case.
        /// </summary>
        public static bool Empty()
        {
            Configuration.System.RemoveParameter("Connecting", "ProxyPassWordString");
            Configuration.System.RemoveParameter("Connecting", "ProxyServer");
            Configuration.System.RemoveParameter("Connecting", "ProxyPort");
            Configuration.System.RemoveParameter("Connecting", "ProxyUsername");
            Configuration.System.RemoveParameter("Connecting", "ProxyDomain");
            Configuration.System.SaveParameter("Connecting", "ProxyType", "0");
            Configuration.System.SaveSettingsFile();

            return false;
        }

        /// <summary>
        /// The types must match. For ManualProxy, the four strings must also match ordinally and
        /// both passwords must be null, so manual settings holding a password never compare equal.
        /// Other types ignore the remaining fields.
        /// </summary>
        public bool Equals(ProxySettings obj)
        {
            if (CurrentType  != obj.CurrentType)
            {
                return false;
            }
            if (CurrentType == ProxyTypes.ManualProxy)
            {
                if (string.Equals(Server, obj.Server) == false ||
                    string.Equals(Port, obj.Port) == false ||
                    string.Equals(Username, obj.Username) == false ||
                    string.Equals(Domain, obj.Domain) == false ||
                    string.Equals(Server, obj.Server) == false)
                {
                    return false;
                }
                return Password == null && obj.Password == null;
            } 

            return true;
        }
        /// <summary>
        /// None, Auto and Manual are aliases with the same values as the first three.
        /// </summary>
        public enum ProxyTypes
        {
            OffProxy = 0,
            SystemProxy = 1, 
            ManualProxy = 2,
            None = OffProxy,
            Auto = SystemProxy,
            Manual = ManualProxy
        }

        public void ResetProxy()
        {
            _proxy = null;
        }

        /// <summary>
        /// Returns the cached proxy or builds it. SystemProxy uses the process default, OffProxy
        /// uses an empty WebProxy with no address, and any other type uses Server:Port with local
        /// addresses bypassed.
        /// </summary>
        public IWebProxy GetProxy()
        {
            if (_proxy != null)
                return _proxy;

            if (CurrentType == ProxyTypes.SystemProxy)
            {
                _proxy = WebRequest.DefaultWebProxy;
                LogWriter.LogEntry("Set proxy: System Proxy:" + Util.Helper.Address(_proxy), LogDetailLevel.Trivial);
                return _proxy;
            }
            if (CurrentType == ProxyTypes.OffProxy)
            {
                _proxy = new WebProxy();
                LogWriter.LogEntry("Set proxy: No Proxy", LogDetailLevel.Trivial);
                return _proxy;
            }

            // Credentials are set only when Username is given, and Domain is added when it is not
            // empty. The password is turned back into a plain string for NetworkCredential.
            _proxy = new WebProxy(Server + ":" + Port, true)
            {
                Credentials =
                        string.IsNullOrEmpty(Username)
                            ? null
                            : string.IsNullOrEmpty(Domain)
                                ? new NetworkCredential(Username,
                                    Util.Security.ToInsecureString(Password))
                                : new NetworkCredential(Username,
                                    Util.Security.ToInsecureString(Password), Domain)
            };
            LogWriter.LogEntry("Set proxy: manual " + Server + ":" + Port, LogDetailLevel.Trivial);
            return _proxy;
        }
    }
}
