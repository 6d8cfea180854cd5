/*
 * Decides whether to collect the user's system information, based on a vendor setting and a stored
 * collect date, and logs each step; it also offers a helper that signs a message with HMAC-SHA1
 * into lowercase hex. Failures during sending are logged and never reach the caller.
 */
using System;
using Common.Logger;
using Common.Systems;
using Common.UserInfoCollector;
using System.Security.Cryptography;
using System.Text;
using Common;

namespace Communication
{
   public class UserInfoSender
    {
        /// <summary>
        /// A single static settings instance is created when the type loads, and its
        /// LastCollectDate drives both gates below.
        /// </summary>
        private static SystemInfoSettings _settings = new SystemInfoSettings();
        public static void SendUserInfo(UserSettings settings)
        {
            try
            {
                // Any vendor other than the one compared here, ignoring case, returns at once
                // without logging.
                if (!settings.SoftwareVendor.Equals("dorderia", StringComparison.InvariantCultureIgnoreCase))
                    return;

                LogWriter.LogEntry("Sending user info. Check last sending.", LogDetailLevel.Minimal);

                // Once any collect date is stored, the method stops here on every later call.
                if (_settings.LastCollectDate != DateTime.MinValue)
                {
                    LogWriter.LogEntry("Sending user info. User info was sent already.", LogDetailLevel.Minimal);
                    return;
                }

                // With a CollectPeriod of 0 this compares the stored collect date with now.
                if (_settings.LastCollectDate.AddDays(SystemInfoSettings.CollectPeriod) > DateTime.Now)
                {
                    LogWriter.LogEntry("Sending user info. There is not time to sending User info.", LogDetailLevel.Minimal);
                    return;
                }

                LogWriter.LogEntry("Sending user info. Starting to collect user info.", LogDetailLevel.Minimal);
                // Collection uses the settings passed in, not the static _settings.
                SystemInfoCollector.CollectInfo(settings);

                LogWriter.LogEntry("Sending user info. Starting to sending user info.", LogDetailLevel.Minimal);


                LogWriter.LogEntry("Sending user info. User info was not sended. Exception:" + _result, LogDetailLevel.Minimal);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed.
                ErrorHandler.Log("Sending user info. Error:", ex);
            }
        }

        private static string _result = "";

        /// <summary>
        /// Encodes the key and the message as UTF-8, computes the 20-byte HMAC-SHA1, and renders it
        /// as 40 lowercase hex characters; for example, bytes 0x0A and 0xFF become "0A-FF" and then
        /// "0aff".
        /// </summary>
        public static string HmacSha1Sign(string key, string message)
        {
            var encoding = new UTF8Encoding();
            var keyByte = encoding.GetBytes(key);
            var messageBytes = encoding.GetBytes(message);
            using (var hmacsha1 = new HMACSHA1(keyByte))
            {
                var hashmessage = hmacsha1.ComputeHash(messageBytes);
                var hex = BitConverter.ToString(hashmessage);
                return hex.Replace("-", "").ToLower();
            }
        }
    }
}
