/*
 * Tests for settings persistence. SystemSettings and UserSettings are saved and loaded, and a
 * missing file gives their defaults. Configuration applies the JSON parameters sent by the server,
 * and a sign-in through StandInServer is read back by a new UserConfiguration, as a later process
 * would read it. Other tests cover ExtensionsHelper's categories for a new installation and
 * Configuration.GetElementParameter's handling of missing elements. Tests that clear
 * Configuration.IsService always set it back to true in finally, so each test starts in service
 * mode.
 */
using System;
using System.IO;
using System.Xml;
using Common.FileOperations;
using Common.Systems;
using Common.Util;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// File.Delete does not throw for a missing file, so a test may clear files that were never
        /// written.
        /// </summary>
        static void DeleteFiles(params string[] files)
        {
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SystemSettingsSurviveASaveAndALoadAndAMissingFileGivesTheDefaults()
        {
            
            // Both the settings file and its backup are removed, so Load finds neither, returns
            // false and leaves the defaults in place.
            DeleteFiles(FileHandler.SystemSettingsFileName, FileHandler.SystemSettingsBackupFileName);
            var fresh = new SystemSettings();
            Assert.False(fresh.Load());
            Assert.Equal("shield.example", fresh.ContactServer);

            // Three values that differ from the defaults, so the assertions after Load show that
            // each one was read from the file.
            var saved = new SystemSettings { ContactServer = "127.0.0.1:5123", GeneralTransferProtocol = 1, _LogDetailLevel = 2 };
            saved.Save();
            var loaded = new SystemSettings();
            Assert.True(loaded.Load());
            Assert.Equal("127.0.0.1:5123", loaded.ContactServer);
            Assert.Equal(1, loaded.GeneralTransferProtocol);
            Assert.Equal(2, loaded._LogDetailLevel);
            DeleteFiles(FileHandler.SystemSettingsFileName, FileHandler.SystemSettingsBackupFileName);
        }

        [Fact]
        public void UserSettingsSurviveASaveAndALoadAndAMissingFileGivesTheDefaults()
        {
            // A separate UserConfiguration over the current user's local path supplies the user
            // settings file name for this test.
            var configuration = new UserConfiguration(Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
            var fileName = configuration.FileHandler.UserSettingsFileName;
            DeleteFiles(fileName);
            // Built over a deleted file, UserSettings keeps its defaults: a minimum license date
            // and Continuous timing.
            var defaults = new UserSettings(fileName);
            Assert.Equal(DateTime.MinValue, defaults.LicenseValidDate);
            Assert.Equal(BackupTimingType.Continuous, defaults.BackupTimingType);

            var settings = configuration.PersonalSettings;
            settings.BackupTimingType = BackupTimingType.Daily;
            settings.BackupTimingTime = new TimeSpan(18, 30, 0);
            settings.BackupLastBackupTime = new DateTime(2026, 5, 4, 3, 2, 1);
            // A negative LicenseSpace is set to check that the sign survives the round trip.
            settings.LicenseSpace = -1;
            settings.UserRights = UserSettings.AccessRight.ViewOnly;
            settings.UserSelectedLanguage = "fi-FI";
            Assert.True(settings.Save());

            // A new UserConfiguration built from UserConfigPath reads from disk, so the asserts
            // below check the saved file and not the object changed above.
            configuration.Load();
            var loaded = new UserConfiguration(configuration.UserConfigPath).PersonalSettings;
            Assert.Equal(BackupTimingType.Daily, loaded.BackupTimingType);
            Assert.Equal(new TimeSpan(18, 30, 0), loaded.BackupTimingTime);
            Assert.Equal(new DateTime(2026, 5, 4, 3, 2, 1), loaded.BackupLastBackupTime);
            Assert.Equal(-1, loaded.LicenseSpace);
            Assert.Equal(UserSettings.AccessRight.ViewOnly, loaded.UserRights);
            // UserSelectedLanguage comes back through UserCulture as a culture with the same name.
            Assert.Equal("fi-FI", loaded.UserCulture.Name);
            DeleteFiles(fileName);
        }

        [Fact]
        public void ServerSettingsAreAppliedAndAMissingKeyLeavesTheValueAlone()
        {
            var configuration = Configuration.CurrentUserConfiguration;
            configuration.PersonalSettings.Username = "kept";
            configuration.PersonalSettings.BackupHiddenFiles = true;

            configuration.GetJsonParametersFromServer("{\"ClientId\":\"account-1\",\"AccountCipher\":\"abc\",\"Password\":\"word\"," +
                "\"LicenseInactive\":true,\"LisenseValidDate\":\"20000101 00:00:00\",\"LicenseSpace\":7,\"AlertFromFailedFilesAfterRetries\":4," +
                "\"Device\":{\"DeviceID\":\"device-1\",\"Pass\":\"device-word\",\"Name\":\"PC\",\"DeviceType\":1,\"DeviceEncripting\":\"\"}}", true);

            Assert.Equal("account-1", configuration.PersonalAccountSettings.ClientId);
            Assert.Equal("device-1", configuration.PersonalAccountSettings.DeviceId);
            // The test expects the 3-character AccountCipher to yield a key of 48 characters, the
            // cipher repeated 16 times.
            Assert.Equal("abcabcabcabcabcabcabcabcabcabcabcabcabcabcabcabc", configuration.PersonalAccountSettings.AccountEncryptionKey.ToInsecureString());
            Assert.True(configuration.PersonalSettings.LicenseInactive);
            // The JSON key is spelled "LisenseValidDate"; its compact date-time string is expected
            // as midnight of that day.
            Assert.Equal(new DateTime(2000, 1, 1), configuration.PersonalSettings.LicenseValidDate);
            Assert.Equal(7, configuration.PersonalSettings.LicenseSpace);
            // AlertFromFailedFilesAfterRetries from the server is stored as TryingCount.
            Assert.Equal(4, configuration.PersonalSettings.TryingCount);
            Assert.Equal("kept", configuration.PersonalSettings.Username);
            Assert.True(configuration.PersonalSettings.BackupHiddenFiles);
            // After the server's parameters are applied, the account no longer counts as running
            // for the first time.
            Assert.False(configuration.PersonalAccountSettings.IsFirstTimeRun);
        }

        [Fact]
        public void ASignInLastsIntoTheNextClientProcess()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("next-process");
                var signedIn = Configuration.CurrentUserConfiguration.PersonalAccountSettings;
                // Service mode is switched off while a fresh UserConfiguration loads, so it reads
                // as a client process would; the finally block puts it back.
                Configuration.IsService = false;
                try
                {
                    var loaded = new UserConfiguration(Configuration.CurrentUserConfiguration.UserConfigPath).PersonalAccountSettings;
                    Assert.Equal(signedIn.DeviceId, loaded.DeviceId);
                    // The loaded values use ?. so that a missing password or key fails the
                    // assertion instead of throwing.
                    Assert.Equal(signedIn.Password.ToInsecureString(), loaded.Password?.ToInsecureString());
                    Assert.Equal(signedIn.AccountEncryptionKey.ToInsecureString(), loaded.AccountEncryptionKey?.ToInsecureString());
                }
                finally
                {
                    Configuration.IsService = true;
                }
            }
        }

        [Fact]
        public void ANewInstallationsBackupSettingsHoldEveryCategoryAndLeaveNoFileTypeOut()
        {
            var configuration = Configuration.CurrentUserConfiguration;
            // Deleting the extension file makes ExtensionsHelper start as on a new installation.
            DeleteFiles(configuration.FileHandler.BackupCommonExtensionFileName);
            Configuration.IsService = false;
            try
            {
                var categories = new ExtensionsHelper(configuration).GetExtensionsWithCategory();
                // Every category is expected in the same order as ExtensionsCategories, each with
                // an empty extension list.
                Assert.Equal(ExtensionsHelper.ExtensionsCategories, categories.Keys);
                Assert.All(categories.Values, Assert.Empty);
            }
            finally
            {
                Configuration.IsService = true;
            }
        }

        [Fact]
        public void GetElementParameterLeavesTheValueOfAMissingOrEmptyElement()
        {
            // Port holds a number, Empty has no text, and there is no Missing element, which
            // covers the three cases checked below.
            var document = new XmlDocument { InnerXml = "<SystemSettings><Connecting><Port>81</Port><Empty /></Connecting></SystemSettings>" };
            var node = document.DocumentElement["Connecting"];
            int port = 5, empty = 6, missing = 7;
            string text = "as it was";

            // A present, numeric element returns true and overwrites the ref value with 81.
            Assert.True(Configuration.GetElementParameter(node, ref port, "Port"));
            // An empty element and a missing element both return false and leave the ref values at
            // 6 and 7.
            Assert.False(Configuration.GetElementParameter(node, ref empty, "Empty"));
            Assert.False(Configuration.GetElementParameter(node, ref missing, "Missing"));
            // A null node also gives false and leaves the string untouched.
            Assert.False(Configuration.GetElementParameter(null, ref text, "Port", true));
            Assert.Equal(81, port);
            Assert.Equal(6, empty);
            Assert.Equal(7, missing);
            Assert.Equal("as it was", text);
        }
    }
}
