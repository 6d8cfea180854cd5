/*
 * Classifies the running Windows release from the ProductName registry value and records whether
 * it is a server edition. The static constructor reads it once. CurrentVersion reads it again on
 * every access while the result is still Unknown. IsServer is set as a side effect of that read
 * and stays false until a read reaches the product name.
 */
using System;
using Microsoft.Win32;
using Common.Logger;

namespace Common
{
    /// <summary>
    /// This class will get the Windows version of the computer.
    /// </summary>
    public static class WindowsVersion
    {        
        /// <summary>
        /// Set only inside GetFromReg, once a product name has been read.
        /// </summary>
        private static bool _isServer;

        private static WindowsVersionType _currentVersion = WindowsVersionType.Unknown;
        static WindowsVersion()
        {
            try
            {
                _currentVersion = GetFromReg();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in WindowsVersion.WindowsVersion: {0}", ex.ToString()), Logger.LogDetailLevel.Trivial);
                _currentVersion = WindowsVersionType.Unknown;
            }
        }

        public static WindowsVersionType CurrentVersion
        {
            get
            {
                // Unknown triggers another registry read, so an unrecognised product name is
                // looked up again on every access.
                if (_currentVersion == WindowsVersionType.Unknown)
                {
                    try
                    {
                        _currentVersion = GetFromReg();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.LogEntry(string.Format("Exception in WindowsVersion.WindowsVersionType: {0}", ex.ToString()), Logger.LogDetailLevel.Trivial);
                        _currentVersion = WindowsVersionType.Unknown;
                    }
                }
                return _currentVersion;
            }
        }

        private static WindowsVersionType GetFromReg()
        {
            //get the key
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            using (RegistryKey result = Registry.LocalMachine.OpenSubKey(key))
            {
                if (result != null)
                {

                    // A missing ProductName value throws on ToString here, and both callers turn
                    // that into Unknown.
                    string value = result.GetValue("ProductName").ToString();
                    LogWriter.LogEntry("Windows Name: " + value, Logger.LogDetailLevel.Trivial);

                    //check the server versions
                    if (value.Contains("Server"))
                    {
                        _isServer = true;
                        if (value.Contains("Server 2003"))
                            return WindowsVersionType.WindowsServer2003;

                        // The Contains checks run in order, so each R2 release must be tested
                        // before its base name. Otherwise "Windows Server 2012 R2 Standard" would
                        // match "Server 2012".
                        if (value.Contains("Server 2012 R2"))
                            return WindowsVersionType.WindowsServer2012R2;
                        if (value.Contains("Server 2008 R2"))
                            return WindowsVersionType.WindowsServer2008R2;
                        if (value.Contains("Server 2012"))
                            return WindowsVersionType.WindowsServer2012;
                        if (value.Contains("Server 2008"))
                            return WindowsVersionType.WindowsServer2008;
                        // A server name matching none of the listed releases stays a server
                        // whose release is not listed.
                        return WindowsVersionType.Unknown;
                    }
                    _isServer = false;
                    //else check the desktop versions
                    if (value.Contains("XP"))
                        return WindowsVersionType.WindowsXP;

                    // Desktop names are matched by bare digits in this order. For example,
                    // "Windows 8.1 Pro" has no 7 and matches "Windows 8.1" before the plain 8
                    // test, and "Windows 10 Pro" reaches the 10 test.
                    if (value.Contains("7"))
                        return WindowsVersionType.Windows7;

                    if (value.Contains("Windows 8.1"))
                        return WindowsVersionType.Windows81;

                    if (value.Contains("8"))
                        return WindowsVersionType.Windows8;
                    if (value.Contains("10"))
                        return WindowsVersionType.Windows10;

                    if (value.Contains("Vista"))
                        return WindowsVersionType.WindowsVista;
                }
                // A key that cannot be opened, or a desktop name matching no test, gives Unknown.
                return WindowsVersionType.Unknown;
            }
        }

        public static bool IsServer
        {
            get
            {
                return _isServer;
            }
        }
    }
}
