/*
 * Tests for CommandLinesConfig, which reads switches such as -lang, -license, -nxname, -password,
 * -silent and -proxy from the argument array and saves them to FileHandler.CommandLineParamsFile.
 * A later run given only the program name reads its values back from that file. Each test deletes
 * the file first, because any saved switches would otherwise fill in values the test expects to be
 * empty.
 */
using System.IO;
using Common.FileOperations;
using DrariZo;
using Xunit;

namespace Tests
{
    public class CommandLinesConfigTests
    {
        /// <summary>
        /// The folder is created first because File.Delete throws DirectoryNotFoundException when
        /// the folder is missing. A missing file in an existing folder is not an error.
        /// </summary>
        static void RemoveSavedSwitches()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileHandler.CommandLineParamsFile));
            File.Delete(FileHandler.CommandLineParamsFile);
        }

        [Fact]
        public void SwitchesAreSavedEncryptedAndReadBackOnARunWithoutSwitches()
        {
            RemoveSavedSwitches();
            var first = new CommandLinesConfig(new[] { "client.exe", "-lang=Finnish", "-license=LIC-42", "-nxname=anna",
                "-password=one-time", "-silent=TRUE", "-proxy=puser:ppass@proxy.local:3128" });
            Assert.Equal("LIC-42", first.LicenseNo);
            // The license number must not appear as plain text in the saved file.
            Assert.DoesNotContain("LIC-42", File.ReadAllText(FileHandler.CommandLineParamsFile));

            // Only the program name is given here, so every value comes from the file written
            // above; "-lang=Finnish" is read back as the culture name "fi-FI".
            var next = new CommandLinesConfig(new[] { "client.exe" });
            Assert.Equal("fi-FI", next.Language);
            Assert.Equal("LIC-42", next.LicenseNo);
            Assert.Equal("anna", next.Username);
            Assert.Equal("one-time", next.OneTimePassword);
            Assert.True(next.Silent);
            Assert.Equal("proxy.local", next.ProxyAddress);
            Assert.Equal("3128", next.ProxyPort);
            Assert.Equal("puser", next.ProxyUser);
            Assert.Equal("ppass", next.ProxyPassword);
            RemoveSavedSwitches();
        }

        [Fact]
        public void ProxyWithoutCredentialsOrWithAUserOnly()
        {
            RemoveSavedSwitches();
            // Without an '@' the whole value is read as host:port and no user is set.
            var bare = new CommandLinesConfig(new[] { "client.exe", "-proxy=proxy.local:8080" });
            Assert.Equal("proxy.local", bare.ProxyAddress);
            Assert.Equal("8080", bare.ProxyPort);
            Assert.Null(bare.ProxyUser);

            // With "user@" but no ':' before the '@', the user is kept and the password stays
            // null.
            var userOnly = new CommandLinesConfig(new[] { "client.exe", "-proxy=puser@proxy.local:8080" });
            Assert.Equal("puser", userOnly.ProxyUser);
            Assert.Null(userOnly.ProxyPassword);
            RemoveSavedSwitches();
        }

        [Fact]
        public void AnArgumentThatDoesNotSplitIntoNameAndValueIsIgnored()
        {
            RemoveSavedSwitches();
            // "-license" has no '=' and "-nxname=anna=bob" has two, so neither yields a value;
            // "-lang=sv-SE" is still taken.
            var config = new CommandLinesConfig(new[] { "client.exe", "-license", "-nxname=anna=bob", "-lang=sv-SE" });
            Assert.Null(config.LicenseNo);
            Assert.Null(config.Username);
            Assert.Equal("sv-SE", config.Language);
            // Even with a language taken, this run writes no switch file, so there is nothing to
            // remove afterwards.
            Assert.False(File.Exists(FileHandler.CommandLineParamsFile));
        }
    }
}
