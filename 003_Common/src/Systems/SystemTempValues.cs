/*
 * Holds values worked out while the program runs: uptime since this object was created, whether
 * the signed-in user has an admin-like role, the device list, and the service's alive flag.
 * ServiceAlive and SetServiceAliveForce reset the shared progress state in Configuration when the
 * service is marked down and raise CommonEvents.FireProgramStatusChanged. The account settings
 * registry key is built from a base path that is chosen once, on first use, and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Principal;

using Common.Logger;

namespace Common.Systems
{
    [Serializable]
    public class SystemTempValues
    {
        /// <summary>
        /// Set when the object is built; Uptime counts from here, not from process start.
        /// </summary>
        private readonly DateTime _startDate = DateTime.Now;
       
        public long BlockPacketSize;

        public DateTime LastSettingsUpdateTime;

        public int MaxDevicesCount;

        public bool LicenseValid;
        public bool HasDiskSpace;
        public bool IsAdmin;

        public long LicenseTypeSpaceUsed = -1;

        public SystemTempValues()
        {
            IsMultiDevicesSupport = false;
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Members of either the Administrators or the Backup Operators group count as admin.
            IsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator) || principal.IsInRole(WindowsBuiltInRole.BackupOperator);
        }

        public string ServerDebug { get; set; }

        public TimeSpan Uptime
        {
            get { return DateTime.Now - _startDate; }
        }


        public SecureString OneTimePass { get; set; }

        public List<DeviceInfo> UserDevices { get; set; }

        /// <summary>
        /// Counts devices whose DeviceType is not None; a null or empty list gives 0, and three
        /// devices with one of type None count as 2.
        /// </summary>
        public int UsedDeviceCount
        {
            get
            {
                if (UserDevices == null || UserDevices.Count == 0)
                {
                    return 0;
                }

                return UserDevices.Count(d => d.DeviceType != DeviceType.None);
                
            }
        }

        /// <summary>
        /// Returns the first device in list order that either passes CheckCurrentEncripting or has
        /// the local full machine name. UserDevices must be set before calling, because a null list
        /// throws here.
        /// </summary>
        public DeviceInfo TryGetCurrentDevice()
        {
            foreach (var d in UserDevices)
            {
                if (d.CheckCurrentEncripting())
                    return d;
                if (Util.ActiveDirectory.WindowsUserManager.FullMachineName == d.ComputerName)
                {
                    return d;
                }
            }

            return null;
        }

        public Version AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public bool IsMultiDevicesSupport { get; set; }

        public bool IsMultiUsersSupport
        {
            get
            {
                return false;
            }
        }

        private bool _serviceAlive = true;

        /// <summary>
        /// Setting false during the first 60 seconds of Uptime is ignored, so a false at 30 s
        /// leaves the flag true. Only a real change is stored and announced, and going down also
        /// resets the shared progress status and action to Idle.
        /// </summary>
        public bool ServiceAlive
        {
            get { return _serviceAlive; }
            set
            {
                if (!value)
                {
                    if (Uptime.TotalSeconds < 60)
                    {
                        //we sometimes get null responses from the main server... when user changes network to?
                        return;
                    }
                }
                if (_serviceAlive != value)
                {
                    _serviceAlive = value;
                    //when service down cleanup any dispalyed progress actions
                    if (!_serviceAlive)
                    {
                        Configuration.CurrentUserConfiguration.ProgressSituation.Status = ProgressSituation.ServiceStatus.Idle;
                        Configuration.CurrentUserConfiguration.ProgressSituation.Action = ProgressSituation.ProgressActions.Idle;
                    }
                    CommonEvents.FireProgramStatusChanged();

                }

            }
        }

        /// <summary>
        /// Skips the grace period and the change check: the value is always stored and the status
        /// event always fires.
        /// </summary>
        public void SetServiceAliveForce(bool value)
        {
            _serviceAlive = value;
            //when service down cleanup any dispalyed progress actions
            if (!_serviceAlive)
            {
                Configuration.CurrentUserConfiguration.ProgressSituation.Status = ProgressSituation.ServiceStatus.Idle;
                Configuration.CurrentUserConfiguration.ProgressSituation.Action = ProgressSituation.ProgressActions.Idle;
            }
            CommonEvents.FireProgramStatusChanged();

        }



        private string registryPath = string.Empty;

        internal string GetUserFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        private void GetRegistryPath()
        {
            if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WOW6432Node\Garsalix") != null)
            {
                registryPath = @"SOFTWARE\WOW6432Node\Garsalix";
                return;
            }
            registryPath = @"SOFTWARE\Garsalix";

        }

        /// <summary>
        /// The base path is chosen on first read and cached: the WOW6432Node path when that key
        /// exists under the current user, otherwise the same path without WOW6432Node; the
        /// account-settings suffix is then appended.
        /// </summary>
        public string AccountSettingsRegistryKey
        {
            get
            {
                if (registryPath == string.Empty)
                {
                    GetRegistryPath();
                }
                return string.Format("{0}\\Shield\\AccountSettings", registryPath);
            }
        }
    }
}
