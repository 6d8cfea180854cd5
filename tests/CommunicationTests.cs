/*
 * Calls the client's communication layer against a local StandInServer, one server and one fresh
 * sign-in per test. The tests cover account registration, block upload and download with the
 * bandwidth limit, version records and folder listings, statistics, settings, update download, and
 * the error codes and flags that callers read. CommunicationManager.Server and
 * Configuration.CurrentUserConfiguration carry the signed-in state between the calls within each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Common;
using Common.Backup;
using Common.Systems;
using Common.Util;
using Communication;
using Xunit;

namespace Tests
{
    public class CommunicationTests
    {
        static UserConfiguration User => Configuration.CurrentUserConfiguration;

        /// <summary>
        /// Wraps text as the UTF-8 bytes of a version record body.
        /// </summary>
        static MemoryStream Record(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void SignInAndDeviceRegistrationSaveTheAccountsIdsAndKeysButNoLicence()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("sign-in");

                // Reloading from the config path checks what was written to disk, not only what is
                // in memory.
                var saved = new UserConfiguration(User.UserConfigPath);
                saved.Load();
                var account = saved.PersonalAccountSettings;
                Assert.Equal(User.PersonalAccountSettings.ClientId, account.ClientId);
                Assert.NotEqual(account.ClientId, account.DeviceId);
                // Both keys are read back as plain strings and must be 32 characters long.
                Assert.Equal(32, account.AccountEncryptionKey.ToInsecureString().Length);
                Assert.Equal(32, account.UserEncryptionKey.ToInsecureString().Length);
                Assert.True(new CommunicationServer(saved).Authorize(true));
                // Sign-in leaves the account without a licence: it is marked inactive, and its
                // valid date lies in the past.
                Assert.True(saved.PersonalSettings.LicenseInactive);
                Assert.True(saved.PersonalSettings.LicenseValidDate < DateTime.Now);
            }
        }

        [Fact]
        public void BlocksUploadedAloneOrInAListAreReportedPresentAndComeBackByteForByte()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("blocks");
                var random = new Random(1);
                // Three random 300,000-byte blocks from seed 1. The bodies sent are only 1,000,
                // 1,001 and 1,002 bytes long, so each download must return exactly what was sent
                // under the block's checksum name.
                var blocks = Enumerable.Range(0, 3).Select(i =>
                {
                    var data = new byte[300000];
                    random.NextBytes(data);
                    var block = new FileBlock(data, 0, data.Length, 0);
                    return new { Block = block, Sent = new FileBlockToSend { Name = block.Checksum, Length = block.Length, Body = data.Take(1000 + i).ToArray() } };
                }).ToList();
                var server = CommunicationManager.Server;

                // Before any upload, the server reports all three blocks as missing.
                Assert.Equal(3, server.HasServerFileBlocks(blocks.Select(b => b.Block).ToList()).Count);
                Assert.True(server.UploadDataBlockStream(blocks[0].Sent));
                Assert.True(server.UploadDataBlockList(blocks.Skip(1).Select(b => b.Sent).ToList()));
                // After one single upload and one list upload of two, no block is reported
                // missing.
                Assert.Empty(server.HasServerFileBlocks(blocks.Select(b => b.Block).ToList()));
                foreach (var b in blocks)
                {
                    var stream = new MemoryStream();
                    // The length goes over as a string.
                    Assert.True(server.DownloadDataBlock(b.Block.Checksum, b.Block.Length.ToString(), stream, out bool zipped));
                    Assert.Equal(b.Sent.Body, stream.ToArray());
                }

                // Uploads keep to the bandwidth limit: 200,000 bytes at 100,000 bytes a second.
                var limit = Configuration.System.BandwithUpload;
                Configuration.System.BandwithUpload = 100000;
                try
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    for (int i = 0; i < 10; i++)
                    {
                        Assert.True(server.UploadDataBlockList(new[] { new FileBlockToSend { Name = "a" + i, Length = 20000, Body = new byte[20000] } }.ToList()));
                    }
                    // Ten uploads of 20,000 bytes make 200,000 bytes, about 2 seconds at the
                    // limit. The range from 1.2 to 3 seconds allows for timing slack.
                    Assert.InRange(watch.Elapsed.TotalSeconds, 1.2, 3);
                }
                finally
                {
                    // The original limit is put back even when an assertion fails, so later tests
                    // upload at full speed.
                    Configuration.System.BandwithUpload = limit;
                }
            }
        }

        [Fact]
        public void VersionsUploadedAreListedByFolderPagesAndByTheFileListAndKeepTheirDeleteMarks()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("versions");
                var server = CommunicationManager.Server;
                var changed = new DateTime(2024, 1, 5, 14, 3, 9);
                // Two versions of the same path, one hour apart, with sizes 10 and 20.
                Assert.True(server.UpdateFileVersion(@"C:\docs\a.txt", Record("first"), changed, 10));
                Assert.True(server.UpdateFileVersion(@"C:\docs\a.txt", Record("second"), changed.AddHours(1), 20));
                // More entries than one page of the listing holds.
                for (int i = 0; i < 510; i++)
                    Assert.True(server.UpdateFileVersion(@"C:\docs\many\f" + i + ".bin", Record("x"), changed, 1));
                string device = User.PersonalAccountSettings.DeviceId;

                // A folder with no path lists the device's drives.
                var drives = CommunicationManager.GetFolderContent(new BackupFolder { DeviceId = device });
                Assert.Equal(@"C:\", drives.Children.Single().Path);
                var docs = CommunicationManager.GetFolderContent(new BackupFolder { DeviceId = device, Path = @"C:\docs" });
                Assert.True(docs.ItemsFetched);
                var file = docs.Files.Single();
                Assert.Equal("a.txt", file.Name);
                // Versions come back oldest first.
                Assert.Equal(new[] { changed, changed.AddHours(1) }, file.Versions.Select(v => v.Date));
                // The file's size is the newest version's size, 20.
                Assert.Equal(20, file.Size);
                // All 510 entries come back, even though they span more than one listing page.
                Assert.Equal(510, CommunicationManager.GetFolderContent(new BackupFolder { DeviceId = device, Path = @"C:\docs\many" }).Files.Count);

                // GetFilesToRestore returns the whole tree below C:\ with nested children, unlike
                // the one-level folder listing.
                var tree = CommunicationManager.GetFilesToRestore(new BackupFolder { DeviceId = device, Path = @"C:\" });
                var listed = tree.Children.Single(c => c.Name == "docs");
                Assert.Equal("a.txt", listed.Files.Single().Name);
                Assert.Equal(510, listed.Children.Single().Files.Count);

                // Deleting only sets the delete mark, and undeleting clears it. The file stays
                // listed in both cases.
                Assert.True(server.DeleteFile(new[] { @"C:\docs\a.txt" }.ToList()));
                Assert.True(CommunicationManager.GetFolderContent(new BackupFolder { DeviceId = device, Path = @"C:\docs" }).Files.Single().ToDelete);
                Assert.True(server.UnDeleteFile(new[] { @"C:\docs\a.txt" }.ToList()));
                Assert.False(CommunicationManager.GetFolderContent(new BackupFolder { DeviceId = device, Path = @"C:\docs" }).Files.Single().ToDelete);

                var version = new MemoryStream();
                // Version index 0 returns the oldest record's body.
                Assert.True(server.GetFileVersionBin(@"C:\docs\a.txt", 0, version));
                Assert.Equal("first", Encoding.UTF8.GetString(version.ToArray()));
            }
        }

        [Fact]
        public void StatisticsHoldTheUsageAndALabelForEveryEntryTheDashboardDraws()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("statistics");
                Assert.True(CommunicationManager.Server.UpdateFileVersion(@"C:\docs\a.txt", Record("text"), DateTime.Now, 4));
                Assert.True(CommunicationManager.Server.UpdateFileVersion(@"C:\docs\b.bin", Record("binary"), DateTime.Now, 6));

                var statistic = CommunicationManager.GetStatisticsByCategories(false);
                // Entries of size zero are cleared before the checks.
                statistic.ClearZero();
                // Backup usage sums the sizes given with the two versions: 4 + 6 = 10.
                Assert.Equal(10, statistic.Statistic.Single(s => s.name == ServerResponseFileTypes.BackupUsage.ToString()).size);
                // These three totals are excluded from the check. Every other remaining entry must
                // have a label in the dictionary.
                var notDrawn = new[] { ServerResponseFileTypes.TotalStoredFilesCount, ServerResponseFileTypes.BackupUsage, ServerResponseFileTypes.currentOverall }.Select(t => t.ToString());
                var labels = DictionaryOfTypes.GetDictionary();
                Assert.All(statistic.Statistic.Where(s => !notDrawn.Contains(s.name)), s => Assert.True(labels.ContainsKey(s.name), s.name));
            }
        }

        [Fact]
        public void SettingsSentComeBackWithLoadSettings()
        {
            using (new StandInServer())
            {
                StandInServer.SignIn("settings");
                User.PersonalSettings.UserFirstName = "Sent";
                Assert.True(CommunicationManager.SendClientSettings());
                // The local change is overwritten by what LoadClientSettings fetches back.
                User.PersonalSettings.UserFirstName = "Changed here";
                CommunicationManager.LoadClientSettings();
                Assert.Equal("Sent", User.PersonalSettings.UserFirstName);
            }
        }

        [Fact]
        public void AnUpdateTheServerOffersIsDownloadedUnderItsName()
        {
            using (var standIn = new StandInServer())
            {
                StandInServer.SignIn("update");
                // The server offers updates found in its Updates folder, named by version.
                File.WriteAllBytes(Path.Combine(standIn.Updates, "9.9.9.9.zip"), new byte[] { 1, 2, 3 });
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"))).FullName;
                try
                {
                    Assert.True(CommunicationManager.IsUpdateAvailable(out Version newest));
                    // Version.ToString gives all four parts here, so the saved name is
                    // 9.9.9.9.zip.
                    Assert.True(CommunicationManager.DownloadUpdate(newest, Path.Combine(folder, newest + ".zip")));
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "9.9.9.9.zip")));
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void AWrongPasswordAnUnknownVersionAndAStoppedServerGiveTheErrorsTheCallersTestFor()
        {
            using (var standIn = new StandInServer())
            {
                StandInServer.SignIn("errors");
                // The account already exists, so registering it with another password gives
                // WrongPas, and an empty password gives PasswordEmpty.
                Assert.Equal(StatusRegisterUser.WrongPas, CommunicationManager.RegisterUser("errors", "other".ToSecureString()));
                Assert.Equal(StatusRegisterUser.PasswordEmpty, CommunicationManager.RegisterUser("errors", "".ToSecureString()));

                var server = CommunicationManager.Server;
                Assert.True(server.UpdateFileVersion(@"C:\a.txt", Record("v"), DateTime.Now, 1));
                // Only one version exists, so index 1 is not found. An unknown file with index -1
                // is not found either.
                Assert.False(server.GetFileVersionBin(@"C:\a.txt", 1, new MemoryStream()));
                Assert.Equal(HttpStatusCode.NotFound, server.HttpLastAnswer);
                Assert.False(server.GetFileVersionBin(@"C:\other.txt", -1, new MemoryStream()));
                Assert.Equal(HttpStatusCode.NotFound, server.HttpLastAnswer);

                // Once the server is stopped, a status call fails, the error type is set to
                // ConnectionLost, NoConnection is raised, and registration reports ServerOff.
                standIn.Stop();
                Assert.False(server.SendStatus("backupstart", ""));
                Assert.Equal(FailedBackupErrorType.ConnectionLost, server.LastErrorType);
                Assert.True(Configuration.ConnectionStatus.NoConnection);
                Assert.Equal(StatusRegisterUser.ServerOff, CommunicationManager.RegisterUser("errors", "secret".ToSecureString()));
            }
        }
    }
}
