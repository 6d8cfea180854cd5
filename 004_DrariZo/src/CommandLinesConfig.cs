/*
 * Reads startup options from command-line arguments and carries them over to later runs through an
 * encrypted file. The constructor parses the given arguments first. If they hold a license, user
 * name, password, proxy address or the silent flag, the arguments after the first are joined with
 * tabs, encrypted and written to the parameters file, and access rights are granted on it.
 * Otherwise, unless the process runs as the system user, the saved file is decrypted, split on
 * tabs and parsed again, so the saved values fill the properties.
 */
using Common;
using Common.FileOperations;
using Common.Logger;
using Common.Util;
using System;
using System.IO;
using System.Linq;
using Common.Util.ActiveDirectory;

namespace DrariZo
{
    public class CommandLinesConfig
    {
        public string Language { get; private set; }
        public string LicenseNo { get; private set; }
        public string Username { get; private set; }
        public string OneTimePassword { get; private set; }
        public bool Silent { get; private set; }
        public string ProxyPort { get; private set; }
        public string ProxyAddress { get; private set; }
        public string ProxyUser { get; private set; }
        public string ProxyPassword { get; private set; }

        /// <summary>
        /// Language, proxy port, proxy user and proxy password don't count on their own, so a run
        /// with only -lang reads the saved file instead of writing one.
        /// </summary>
        private bool HaveData
        {
            get
            {
                return !string.IsNullOrEmpty(LicenseNo) ||
                       !string.IsNullOrEmpty(Username) ||
                       !string.IsNullOrEmpty(OneTimePassword) ||
                       !string.IsNullOrEmpty(ProxyAddress) ||
                       Silent;
            }
        }

        public CommandLinesConfig(string[] args)
        {


            ParseCommandLine(args);

            if (HaveData)
            {
                // The first argument is left out of the saved text; tab is the separator because
                // the reload splits on it.
                var p = string.Join("\t", args.Skip(1));
                File.WriteAllText(FileHandler.CommandLineParamsFile, Common.Util.Security.EncryptString(p));

                FileHandler.GrantRightsToFile(FileHandler.CommandLineParamsFile);
            }
            else  if (!WindowsUserManager.IsSystemUser && File.Exists(FileHandler.CommandLineParamsFile))
            {
                // The second parse only overwrites properties that the saved arguments set, apart
                // from Silent, which each parse resets. A language from the current arguments
                // stays unless the file has its own -lang.
                var d = Common.Util.Security.DecryptString(File.ReadAllText(FileHandler.CommandLineParamsFile));
                if (string.IsNullOrEmpty(d))
                {
                    // An empty decrypted text leaves the values from the first parse in place.
                    return;
                }
                var paramz = d.Split('\t');

                ParseCommandLine(paramz);
            }
        }

        private void ParseCommandLine(string[] args)
        {
            Silent = false;
            foreach (string arg in args)
            {
                var argValue = Functions.GetArgValue(arg);
                // Only arguments that GetArgValue splits into exactly a name and a value are used;
                // anything else, including unknown names, is ignored.
                if (argValue != null && argValue.Length == 2)
                {
                    switch (argValue[0])
                    {
                        case "-lang":
                            var language = argValue[1];
                            LogWriter.LogEntry("-lang=" + language, LogDetailLevel.Debug);
                            // Three English language names map to culture codes, such as Finnish
                            // to fi-FI; any other value is kept as given.
                            switch (language)
                            {
                                case "Finnish":
                                    Language = "fi-FI";
                                    break;
                                case "Swedish":
                                    Language = "sv-SE";
                                    break;
                                case "Russian":
                                    Language = "ru-RU";
                                    break;
                                default:
                                    Language = language;
                                    break;
                            }
                            break;
                        case "-license":
                            LicenseNo = argValue[1];
                            // An empty value still sets the property to empty, but continue moves
                            // to the next argument without logging.
                            if (string.IsNullOrEmpty(LicenseNo))
                                continue;
                            LogWriter.LogEntry("-license=" + LicenseNo,
                                LogDetailLevel.Debug);
                            break;
                        case "-nxname":
                            Username = argValue[1];
                            if (string.IsNullOrEmpty(Username))
                                continue;
                            // The whole argument is logged as given, unlike the password below,
                            // which is masked.
                            LogWriter.LogEntry(arg, LogDetailLevel.Debug);
                            break;
                        case "-password":
                            OneTimePassword = argValue[1];
                            if (string.IsNullOrEmpty(OneTimePassword))
                                continue;
                            LogWriter.LogEntry("-password=********", LogDetailLevel.Debug);
                            break;
                        case "-silent":
                            // Only "true", in any letter case, turns the flag on; a later -silent
                            // argument overrides an earlier one.
                            Silent = "true".Equals(argValue[1], StringComparison.InvariantCultureIgnoreCase);
                            break;
                        case "-proxy":
                            // Worked example: "user:pw@host:8080" splits on '@' into "user:pw" and
                            // "host:8080". The last part gives address host and port 8080, and the
                            // first part gives user "user" and password pw. "host:8080" alone sets
                            // only the address and port, and a last part without exactly one colon
                            // sets nothing.
                            var proxyValue = argValue[1].Split('@');
                            var splitPortAndAddr = proxyValue[proxyValue.Length - 1].Split(':');
                            if (splitPortAndAddr.Length == 2)
                            {
                                ProxyAddress = splitPortAndAddr[0];
                                ProxyPort = splitPortAndAddr[1];

                                // User and password are read only when exactly one '@' is present;
                                // with more, only the address and port are set.
                                if (proxyValue.Length == 2)
                                {
                                    splitPortAndAddr = proxyValue[0].Split(':');
                                    ProxyUser = splitPortAndAddr[0];
                                    if (splitPortAndAddr.Length == 2)
                                    {
                                        ProxyPassword = splitPortAndAddr[1];
                                    }
                                }
                            }
                            break;


                    }
                }
            }
        }
    }
}
