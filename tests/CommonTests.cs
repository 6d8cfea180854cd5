/*
 * Tests for the Common library's helpers. Compressor zips backup data in two stream formats and
 * also packs or unpacks plain zip files and folders. DictionaryHelper looks up localized text and
 * lists the available languages. DiskManager and NetworkDriveStaticClass map file paths to drives
 * or shares, and ShadowCopyProviderHelper is checked on a machine without WMI. The drive
 * assertions expect a Unix-style root "/", so they only hold on such a machine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Backup;
using Common.Localization;
using Common.Util;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        static readonly byte[] Data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("1|C:\\Docs\\report.docx|5000\n", 400)));

        static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "common-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// UnZip fails the test unless UnZipFromStream reports success, then returns the bytes it
        /// wrote.
        /// </summary>
        static byte[] UnZip(byte[] zipped, bool isOldFormat)
        {
            var output = new MemoryStream();
            Assert.True(Compressor.UnZipFromStream(new MemoryStream(zipped), output, isOldFormat));
            return output.ToArray();
        }

        [Fact]
        public void ABlockOrVersionRecordZippedByZipPackageStreamUnzipsToTheSameBytesInBothFormats()
        {
            var zipped = new MemoryStream();
            string errorText = "";
            var errorType = FailedBackupErrorType.NoError;
            // errorText and errorType are passed by ref so that the call can report a failure
            // through them; here it is expected to succeed.
            Assert.True(Compressor.ZipPackageStream(new MemoryStream(Data), zipped, @"C:\Docs\report.docx", "application/octet-stream", ref errorText, ref errorType));
            Assert.True(zipped.Length < Data.Length);

            // Output of ZipPackageStream must read back to the same bytes whether it is read as
            // the new format or as the old one.
            Assert.Equal(Data, UnZip(zipped.ToArray(), isOldFormat: false));
            Assert.Equal(Data, UnZip(zipped.ToArray(), isOldFormat: true));
        }

        [Fact]
        public void APlainZipIsReadOnlyAsOldFormatAndDataThatIsNoZipGivesFalse()
        {
            var folder = NewFolder();
            var file = Path.Combine(folder, "0a1b2c");
            File.WriteAllBytes(file, Data);
            var plain = Path.Combine(folder, "plain.zip");
            // A plain zip file made with CompressFiles at level 9 from a single file.
            Compressor.CompressFiles(plain, new[] { file }.ToList(), 9);
            Assert.Equal(Data, UnZip(File.ReadAllBytes(plain), isOldFormat: true));

            // DeltaHandler then takes the bytes as they are.
            Assert.False(Compressor.UnZipFromStream(new MemoryStream(File.ReadAllBytes(plain)), new MemoryStream(), false));
            // Bytes that are not a zip at all give false even when read as the old format.
            Assert.False(Compressor.UnZipFromStream(new MemoryStream(Data), new MemoryStream(), true));
        }

        [Fact]
        public void AnUpdateZipIsUnpackedIntoItsFolderReplacingOldFiles()
        {
            var source = NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "Localization"));
            File.WriteAllBytes(Path.Combine(source, "Common.dll"), Data);
            File.WriteAllText(Path.Combine(source, "Localization", "Release notes.txt"), "notes");
            // CompressFolder keeps the Localization subfolder, and the test checks below that the
            // folder structure survives unpacking.
            var zipFile = Path.Combine(NewFolder(), "1.2.3.4.zip");
            Compressor.CompressFolder(zipFile, source, 9);

            var target = NewFolder();
            File.WriteAllText(Path.Combine(target, "Common.dll"), "old version");
            Compressor.UnZipFile(zipFile, target);

            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(target, "Common.dll")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(target, "Localization", "Release notes.txt")));
            // A file that is not a zip makes UnZipFile throw InvalidDataException, which the test
            // expects.
            Assert.Throws<InvalidDataException>(() => Compressor.UnZipFile(Path.Combine(source, "Common.dll"), target));
        }

        [Fact]
        public void DictionaryHelperAnswersFromTheLanguageDictionariesWithoutWpf()
        {
            // The UI culture picks the dictionary, so it is saved here and restored in finally to
            // keep other tests on their own culture.
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Cancel", DictionaryHelper.TryGetDictionaryLine("GeneralCancel"));
                // A key found in no dictionary comes back as the key itself.
                Assert.Equal("NoSuchKey", DictionaryHelper.TryGetDictionaryLine("NoSuchKey"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fi-FI");
                Assert.Equal("Peruuta", DictionaryHelper.TryGetDictionaryLine("GeneralCancel"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            var languages = DictionaryHelper.GetAvalibleLanguageList();
            // Four languages are expected; the map is keyed by display name, with the culture name
            // as the value.
            Assert.Equal(new[] { "en-US", "fi-FI", "ru-RU", "sv-SE" }, languages.Values.OrderBy(v => v));
            Assert.Equal("fi-FI", languages["Suomi"]);
        }

        [Fact]
        public void TheDrivesOfThisMachineAreListedWithTheRootAsAFixedDrive()
        {
            var drives = DiskManager.GetDrives();
            Assert.Contains(drives, d => d.DiskName == "/" && d.DiskType == DriveType.Fixed);
            // Every drive listed as external must be Removable; an empty list also passes.
            Assert.All(DiskManager.GetCurrentExternalHD(), d => Assert.Equal(DriveType.Removable, d.DiskType));
        }

        [Fact]
        public void APathWithNoMappedDriveIsLeftAsItIsAndAMappedOneGetsItsShare()
        {
            // A temp path lies on no mapped or USB drive, so all three lookups return it
            // unchanged.
            var path = Path.Combine(Path.GetTempPath(), "docs", "a.txt");
            Assert.Equal(path, DiskManager.GetUsbFileNameWithId(path));
            Assert.Equal(path, DiskManager.GetUsbFileNameWithLetter(path));
            Assert.Equal(path, NetworkDriveStaticClass.UpdateNetworkFileName(path, NetworkDriveStaticClass.GetNetworkDrives()));
            Assert.Equal("", NetworkDriveStaticClass.GetUNCPath("/"));

            // With Z:\ mapped to a share, a Z: path gets the share in place of the drive, while a
            // C: path, which has no mapping, is left as it is.
            var mapped = new[] { new NetworkDrive(@"Z:\", @"\\server\share") }.ToList();
            Assert.Equal(@"\\server\share\Docs\a.txt", NetworkDriveStaticClass.UpdateNetworkFileName(@"Z:\Docs\a.txt", mapped));
            Assert.Equal(@"C:\Docs\a.txt", NetworkDriveStaticClass.UpdateNetworkFileName(@"C:\Docs\a.txt", mapped));
            // A created file has no old name.
            Assert.Null(NetworkDriveStaticClass.UpdateNetworkFileName(null, mapped));
        }

        [Fact]
        public void WithoutWmiNoShadowCopyIsMadeAndTheLiveFileIsRead()
        {
            // Without WMI no shadow copy is made, so the path lookup gives an empty string and the
            // caller reads the live file.
            Assert.Equal("", ShadowCopyProviderHelper.GetVSSFilePath("/", "/etc/hostname"));
            ShadowCopyProviderHelper.ReloadDrives();
            Assert.False(ShadowCopyProviderHelper.HaveOldProviders);
            // ClearDrives resets the drive state loaded by ReloadDrives so other tests start
            // empty.
            ShadowCopyProviderHelper.ClearDrives();
        }
    }
}
