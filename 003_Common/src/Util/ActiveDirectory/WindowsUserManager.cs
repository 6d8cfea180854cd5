/*
 * Reports Active Directory facts about the current process's user and machine, using the host's
 * DNS domain name and System.DirectoryServices.AccountManagement lookups by SAM account name. The
 * three public static fields are filled once, in declaration order, when the class is first used.
 * The machine and user names take a domain-qualified form only when multi-user support is
 * configured and CurrentUserInAD succeeds. That check queries the domain for the current user and
 * compares the domain name with the configured AD server name. Lookups that fail are logged at
 * trivial detail and turn into false, an empty string or null instead of exceptions.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Net.NetworkInformation;
using Common.Logger;

namespace Common.Util.ActiveDirectory // This all works within Active Directory!
{
    public static class WindowsUserManager
    {
        #region public fields
        /// <summary>
        /// Must stay declared before FullMachineName and FullUserName. Static initializers run in
        /// textual order, and both of those call CurrentUserInAD, which reads DomainName, so moving
        /// this field lower would make that comparison see null.
        /// </summary>
        public static string DomainName = GetDomainName();

        /// <summary>
        /// Computed once at type initialization, so a later change of configuration or domain
        /// membership is not reflected here or in FullUserName.
        /// </summary>
        public static string FullMachineName = GetFullMachineName();

        /// <summary>
        /// Can be null when GetFullUserName fails, so readers such as IsSystemUser may get a null
        /// value.
        /// </summary>
        public static string FullUserName = GetFullUserName();

        /// <summary>
        /// True when the current Windows user name is found as a SAM account in the host's domain.
        /// Each read opens a new domain context and queries it, so repeated reads repeat the
        /// lookup.
        /// </summary>
        public static bool WeAreInActiveDirectoryNow
        {
            get
            {
                try
                {
                    return DoesUserExist(Environment.UserName);
                }
                catch (UnauthorizedAccessException exp)
                {
                    LogWriter.LogEntry(string.Format("Exception in ActiveDirecotryManager.WeAreInActiveDirectoryNow.UnauthorizedAccessException: {0}", exp.ToString()), LogDetailLevel.Trivial);
                    return false; //in this case we are not in AD
                }
                catch (Exception exp)
                {
                    LogWriter.LogEntry(string.Format("Exception in ActiveDirecotryManager.WeAreInActiveDirectoryNow: {0}", exp.ToString()), LogDetailLevel.Trivial);
                    return false; //Not in AD
                }
            }

        }
        #endregion
        #region private methods

        private static string GetFullMachineName()
        {
            // Requires both the configuration flag and an AD match. With domain D and machine M
            // the result is "D\M"; otherwise it is just M.
            if (Systems.Configuration.Values.IsMultiUsersSupport && CurrentUserInAD())
            {
                return DomainName + "\\" + Environment.MachineName;
            }
            else
            {
                return Environment.MachineName;
            }
        }

        private static string GetFullUserName()
        {
            try
            {
                if (Systems.Configuration.Values.IsMultiUsersSupport && CurrentUserInAD())
                {
                    using (var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        if (windowsIdentity != null)
                            return windowsIdentity.Name;
                    }
                }

                // Reached when the AD conditions fail or the identity is null, and gives the bare
                // user name without a domain.
                return Environment.UserName;
            }
            catch (Exception exp)
            {
                LogWriter.LogEntry(string.Format("Exception in ActiveDirecotryManager.GetFullUserName: {0}", exp.ToString()), LogDetailLevel.Trivial);
                return null;
            }
        }



        public static bool CurrentUserInAD()
        {
            // Both conditions are needed: the user must resolve in the domain, and the domain name
            // must equal the configured AD server name exactly, by ordinal case-sensitive string
            // comparison.
            if (WeAreInActiveDirectoryNow && DomainName == Systems.Configuration.System.ADServerName)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static string GetDisplayUserName()
        {
            try
            {
                using (PrincipalContext domaincontext = new PrincipalContext(ContextType.Domain, DomainName))
                using (UserPrincipal foundUserPrincipal = UserPrincipal.FindByIdentity(domaincontext, IdentityType.SamAccountName, Environment.UserName))
                {
                    // When no account matches, FindByIdentity returns null and reading DisplayName
                    // throws. The catch logs this and the method returns an empty string.
                    return foundUserPrincipal.DisplayName;
                }
            }
            catch (Exception exp)
            {
                LogWriter.LogEntry(string.Format("Exception in ActiveDirecotryManager.GetDisplayUserName: {0}", exp.ToString()), LogDetailLevel.Trivial);
            }

            return "";
        }

        public static bool DoesUserExist(string userName)
        {
            try
            {
                // Any failure to reach the domain, such as on a machine outside one, is caught
                // below and reported as false. False therefore means either not found or not
                // checkable.
                using (PrincipalContext domaincontext = new PrincipalContext(ContextType.Domain, DomainName))
                using (UserPrincipal foundUserPrincipal = UserPrincipal.FindByIdentity(domaincontext, IdentityType.SamAccountName, userName))
                {
                    if (foundUserPrincipal != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception exp)
            {
                LogWriter.LogEntry(string.Format("Exception in ActiveDirecotryManager.DoesUserExist: {0}", exp.ToString()), LogDetailLevel.Trivial);
            }

            return false;
        }

        public static string GetDomainName()
        {
            // The DNS domain the host is configured with, read from the local network settings
            // rather than from a directory query.
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }
        /// <summary>
        /// returns true if the current user profile lies in the Windows folder (system account)
        /// </summary>
        public static bool IsSystemUser
        {
            // The SYSTEM account's profile lives under the Windows folder, for example under
            // System32, so a profile path that starts with the Windows folder path is taken as a
            // system account.
            get
            {
                // Logs the names and folders compared below to help diagnose the result;
                // FullUserName may be null here.
                LogWriter.LogEntry("Check for SYSTEM user", LogDetailLevel.Trivial);
                LogWriter.LogEntry("UserName = " + FullUserName, LogDetailLevel.Trivial);
                LogWriter.LogEntry("UserProfile = " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LogDetailLevel.Trivial);
                LogWriter.LogEntry("Windows = " + Environment.GetFolderPath(Environment.SpecialFolder.Windows), LogDetailLevel.Trivial);

                var currentVersion = WindowsVersion.CurrentVersion;
                // Off Windows there is no Windows folder (an empty path), so no profile lies in it.
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows) != "" &&
                       Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            }
        }
        #endregion
    }

}
