/*
 * Shared helpers covering localized size and date formatting and parsing, hex digests, URL
 * encoding, file time and deletion utilities, symmetric stream encryption, DPAPI-protected
 * strings, a certificate validation callback, and a check for a missed scheduled backup. Many
 * helpers log failures through LogWriter and return a fallback value (an empty string, null, false
 * or a fixed date) instead of throwing. Security holds one lock object, so stream encryption runs
 * one call at a time, and it derives the AES key and IV from the caller's SecureString.
 * TimingOptions stores the last moment a backup should have happened in a static field that each
 * check overwrites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Localization;
using Common.Logger;
using Common.Systems;
using Alphaleonis.Win32.Filesystem;
using System.Security.Cryptography;
using System.Text;

namespace Common.Util
{
    public static class Functions
    {
        /// <summary>
        /// Picks the largest unit whose threshold the size reaches and divides by 1024 per unit
        /// step. The matching dictionary line supplies the localized format, so a size reaching the
        /// kilo branch, such as 1536, is passed in as 1.5.
        /// </summary>
        public static string FormatSize(long size)
        {
            string result;
            float sizeInKByte;

            if (size >= Constants.GB)
            {
                sizeInKByte = (float)size / 1024 / 1024 / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringGiga"), sizeInKByte);
            }
            else if (size >= Constants.MB)
            {
                sizeInKByte = (float)size / 1024 / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringMega"), sizeInKByte);
            }
            else if (size >= 1024)
            {
                sizeInKByte = (float)size / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringKilo"), sizeInKByte);
            }
            else
            {
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringByte"), size);
            }
            return result;
        }

        /// <summary>
        /// Works like FormatSize but switches units earlier, at 1000 bytes and at 1000*1024 bytes,
        /// while still dividing by 1024. So 1000 bytes is shown as about 0.98 in the kilo format
        /// and 1,024,000 bytes as about 0.98 in the mega format. It also uses the "2" variants of
        /// the dictionary lines.
        /// </summary>
        public static string FormatSize2(long size)
        {
            string result;
            float sizeInMByte;

            if (size >= Constants.GB)
            {
                sizeInMByte = (float)size / 1024 / 1024 / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringGiga2"), sizeInMByte);
            }
            else if (size >= 1000 * 1024)
            {
                sizeInMByte = (float)size / 1024 / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringMega2"), sizeInMByte);
            }
            else if (size >= 1000)
            {
                sizeInMByte = (float)size / 1024;
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringKilo2"), sizeInMByte);
            }
            else
            {
                result = string.Format(DictionaryHelper.TryGetDictionaryLine("SizeStringByte"), size);
            }
            return result;
        }

        public static string FormatModifiedTime(DateTime modified)
        {    
            // Writes hour|minute|second|month|day|year without zero padding or milliseconds, so
            // 14:05:09 begins as "14|5|9|". ParseModifiedDateTime reads this field order back.
            return String.Format("{0}|{1}|{2}|{3}|{4}|{5}", modified.Hour, modified.Minute, modified.Second, modified.Month, modified.Day, modified.Year);
        }

        /// <summary>
        /// Accepts three inputs. Null or empty gives DateTime.MinValue, text without a pipe is
        /// parsed as "yyyyMMdd HH:mm:ss", and pipe text is split into the six fields written by
        /// FormatModifiedTime. Any parse failure is logged and yields the fixed fallback date at
        /// the end.
        /// </summary>
        public static DateTime ParseModifiedDateTime(string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
                if (!value.Contains("|"))//it means that date was saved in DGIndex format
                {
                    return DateTime.ParseExact(value, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                else
                {

                    int[] dim = (from item in value.Split('|') select int.Parse(item)).ToArray();
                    // Maps the stored order back to the constructor: index 5 is the year, 3 the
                    // month, 4 the day, 0 the hour, 1 the minute and 2 the second. Fewer than six
                    // parts throws and lands in the catch.
                    return new DateTime(dim[5], dim[3], dim[4], dim[0], dim[1], dim[2]);
                }
            }
            catch(Exception exc)
            {//this code is very old
                LogWriter.LogEntry(string.Format("Error in ParseModifiedDateTime(string value) for value= {0} and format={1}. Returned date: 1/1/2000. Exception: {2}", value, "yyyyMMdd HH:mm:ss", exc), LogDetailLevel.General);
            }

            return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Settings dates use the exact invariant format. A value that fails and contains a dot has
        /// its dots turned into colons and is reparsed through ParseModifiedDateTime, so "yyyyMMdd
        /// HH.mm.ss" is also accepted. Null or other bad input is logged and returns the fallback
        /// date.
        /// </summary>
        public static DateTime ParseSettingsDateTime(string value)
        {
            try
            {
                return DateTime.ParseExact(value, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (Exception exc)
            {
                if (!string.IsNullOrEmpty(value) && value.Contains("."))
                {//this code added to compatibility with 3.1.26 version
                    return ParseModifiedDateTime(value.Replace(".",":"));
                }
                else
                {
                    LogWriter.LogEntry(string.Format("Error in parse date: {0}. Format: {1}. Exception: {2}", value, "yyyyMMdd HH:mm:ss", exc), LogDetailLevel.Important);
                }
            }
            
            return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Form a Hexadecimal string representation from a Byte Array.
        /// </summary>
        public static string HexStr ( byte [ ] p )
        {
            // Covers the whole array; a null p throws on p.Length.
            return HexStr ( p, 0, p.Length ).ToUpper ( );
        }
        /// <summary>
        /// Form portion of a Hexadecimal string representation from a Byte Array.
        /// </summary>
        public static string HexStr ( byte [ ] p, int offset, int length )
        {
            // BitConverter yields dash-separated uppercase pairs such as "0A-FF". Removing the
            // dashes gives "0AFF", two characters per byte.
            return BitConverter.ToString ( p, offset, length ).Replace("-",string.Empty);
        }


        public static DateTime GetFileDateTime(string fileName)
        {
            try
            {
                var modified = Alphaleonis.Win32.Filesystem.File.GetLastWriteTime(fileName);
                var created = Alphaleonis.Win32.Filesystem.File.GetCreationTime(fileName);

                // The later of the two times is used because either can be the more recent one;
                // for example, a copied file keeps its last-write time but gets a new creation
                // time.
                return modified > created ? modified : created;
            }
            catch(Exception exp)
            {
                LogWriter.LogEntry(string.Format("Exception in Functions.GetFileDateTime: {0}", exp.ToString()), LogDetailLevel.Trivial);
                // This fallback call sits outside the try, so if it fails too, its exception
                // reaches the caller.
                return Alphaleonis.Win32.Filesystem.File.GetCreationTime(fileName);
            }
            
        }

        /// URL encodes taking into account up to 65520 character long limit 
        public static string UrlEncode(string text)
        {
            // Null and empty both encode to an empty string.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            else if (text.Length > 60000)
            {
                // Encodes 60000-character chunks recursively so that each EscapeDataString call
                // stays under its length limit. A 130000-character text becomes three calls of
                // 60000, 60000 and 10000 characters, and the pieces are concatenated. Recursion
                // depth grows by one per chunk.
                return System.Uri.EscapeDataString(text.Substring(0, 60000)) + UrlEncode(text.Substring(60000));
            }
            else
            {
                return System.Uri.EscapeDataString(text);
            }
        }

        /// <summary>
        /// Выдает SHA256 массива байт
        /// </summary>
        public static string GetSHA256(byte[] buf, int offset, int length)
        {
            // Hashes only the length bytes starting at offset and returns 64 uppercase hex
            // characters.
            SHA256 hash = SHA256Managed.Create();
            byte[] sha = hash.ComputeHash(buf, offset, length);            
            return HexStr(sha);
        }

        /// <summary>
        /// Выдает хеш массива байт в формате Md5
        /// </summary>
        public static string GetMD5(byte[] buf, int offset, int length)
        {
            // Same slice rules; the MD5 digest gives 32 uppercase hex characters.
            MD5 hash = MD5.Create();
            byte[] md5 = hash.ComputeHash(buf, offset, length);
            return HexStr(md5);
        }

        public static string ToShortSystemDateTimeString(this DateTime dt)
        {
            try
            {
                // The thread culture is switched so that ToShortDateString and ToShortTimeString
                // use the system patterns. Afterwards it is set to the user's culture, not to
                // whatever culture the thread had before the call.
                Thread.CurrentThread.CurrentCulture = Configuration.SystemCulture;

                var ret = dt.ToShortDateString() + " " + dt.ToShortTimeString();

                Thread.CurrentThread.CurrentCulture = Configuration.CurrentUserConfiguration.PersonalSettings.UserCulture;

                return ret;
            }
            catch (Exception exp)
            {
                // If formatting throws, the thread is left on the system culture and an empty
                // string is returned.
                LogWriter.LogEntry(string.Format("Exception in Functions.ToShortSystemDateTimeString: {0}", exp.ToString()), LogDetailLevel.Trivial);
            }

            return String.Empty;
        }

        /// <summary>
        /// Разделяет строку типа "d=e" на "d" и "e"
        /// </summary>
        /// <param name="arg"></param>
        public static string[] GetArgValue(string arg)
        {
            try
            {
                // Splits on every '=', so "a=b=c" gives three parts and a string without '=' gives
                // a single element. A null arg throws, is logged and yields null.
                return arg.Split('=');
            }
            catch (Exception exp)
            {
                LogWriter.LogEntry(string.Format("Exception in Functions.GetArgValue: {0}", exp.ToString()), LogDetailLevel.Trivial);
            }
            return null;
        }

        public static bool DeleteFileIfExists(string filename)
        {
            try
            {
                // Returns true both when the file was deleted and when it did not exist. Returns
                // false only when the check or the deletion throws.
                if (Alphaleonis.Win32.Filesystem.File.Exists(filename))
                {
                    Alphaleonis.Win32.Filesystem.File.Delete(filename);
                }

                return true;
            }
            catch(Exception exc)
            {
                LogWriter.LogEntry("Error in deleteing file " + filename + " exception:" + exc, LogDetailLevel.Trivial);
            }
            return false;
        }
    }

    /// <summary>
    /// Содержит функции безопасности: шифрование потоков и строк.
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// Both wrappers report the outcome as a string instead of throwing: "ok" on success, "No
        /// input" for an empty input, or an error message.
        /// </summary>
        public static string EncryptStream(Stream sInput, Stream sOutput, System.Security.SecureString key)
        {
            return AESforStream(sInput, sOutput, key, true);
        }

        public static string DecryptStream(Stream sInput, Stream sOutput, System.Security.SecureString key)
        {
            return AESforStream(sInput, sOutput, key, false);
        }

        /// <summary>
        /// Shared by every AESforStream call, so concurrent encryptions and decryptions run one at
        /// a time.
        /// </summary>
        static readonly private object O = new object();
        private static string AESforStream(Stream sInput, Stream sOutput, System.Security.SecureString key, bool toEncrypt)
        {
            lock (O)
            {
                System.Security.Cryptography.AesCryptoServiceProvider aes = null;

                try
                {
                    // Reading Length requires a seekable input. An empty stream stops here, before
                    // any key handling.
                    if (sInput.Length <= 0) return "No input";
                    byte[] data = new byte[4096];
                    sInput.Flush();
                    sOutput.Flush();

                    // With no key, the input is copied to the output unchanged from its current
                    // position. Encryption with an empty key is therefore a plain copy, and
                    // decryption with one expects plain data.
                    if (key == null || key.Length == 0)
                    {
                        int r;
                        while ((r = sInput.Read(data, 0, 4096)) > 0)
                        {
                            sOutput.Write(data, 0, r);
                        }
                        return "ok";
                    }

                    string error;
                    aes = InitAES(key, out error);
                    if (aes == null)
                    {
                        return "Provider null " + error;
                    }

                    // The whole input is buffered in memory from its start, so peak memory is the
                    // input size. The output is written from its current position and is never
                    // rewound.
                    MemoryStream mem = new MemoryStream();
                    sInput.Seek(0, SeekOrigin.Begin);
                    sInput.CopyTo(mem);
                    mem.Seek(0, SeekOrigin.Begin);

                    // The CryptoStream reads from the buffer, so the transform runs as blocks are
                    // pulled. In decrypt mode, a wrong key or damaged data surfaces from Read as a
                    // CryptographicException, for example for invalid padding.
                    using (Stream stream = toEncrypt ? new System.Security.Cryptography.CryptoStream(mem, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Read) : new System.Security.Cryptography.CryptoStream(mem, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        int r;
                        while ((r = stream.Read(data, 0, 4096)) > 0)
                        {
                            sOutput.Write(data, 0, r);
                        }
                    }
                    return "ok";

                }
                catch (System.Security.Cryptography.CryptographicException exc)
                {
                    LogWriter.LogEntry("CryptographicException " + exc, LogDetailLevel.Important);
                    return exc.Message;
                }
                catch (IOException exc)
                {
                    LogWriter.LogEntry("Cryptographic IOException " + exc, LogDetailLevel.Important);
                    return exc.Message;
                }
                catch (Exception exc)
                {
                    LogWriter.LogEntry("Cryptographic Exception " + exc, LogDetailLevel.Important);
                    return exc.Message;
                }
                finally
                {
                    // Runs on every path, including the early returns, and releases the provider.
                    ClearAES(aes);
                }
            }
        }

        /// <summary>
        /// Derives both key and IV from the same secret. The text is doubled until it has at least
        /// 32 characters; the last 32 become the UTF-8 key and the first 16 the ASCII IV. A
        /// 5-character secret grows 5, 10, 20, 40, so the key is characters 8 to 39 and the IV is
        /// characters 0 to 15. An empty secret must not reach this loop, and AESforStream handles
        /// length zero before calling it.
        /// </summary>
        private static System.Security.Cryptography.AesCryptoServiceProvider InitAES(System.Security.SecureString k, out string error)
        {
            if (k == null)
            {
                error = string.Empty;
                return null;
            }

            string key = ToInsecureString(k);

            while (key.Length < 32)
            {
                key += key;
            }
            error = string.Empty;
            try
            {
                System.Security.Cryptography.AesCryptoServiceProvider objAES = new System.Security.Cryptography.AesCryptoServiceProvider();
                objAES.Mode = System.Security.Cryptography.CipherMode.CBC;
                objAES.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                objAES.KeySize = 256;
                // Non-ASCII characters among the last 32 encode to more than 32 UTF-8 bytes.
                // Setting Key then throws, and the catch returns null with the error text.
                objAES.Key = System.Text.Encoding.UTF8.GetBytes(key.Substring(key.Length - 32, 32));
                objAES.IV = System.Text.Encoding.ASCII.GetBytes(key.Substring(0, 16));
                return objAES;
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry("InitAES Exception " + exc, LogDetailLevel.Important);
                error = exc.ToString();
                return null;
            }
        }

        private static void ClearAES(System.Security.Cryptography.AesCryptoServiceProvider aes)
        {
            // Clearing failures are ignored, so cleanup in AESforStream's finally cannot replace
            // the result being returned.
            try { if (aes != null) aes.Clear(); }
            catch { }
            finally { aes = null; }
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature.
        /// </summary>
        public static bool CustomCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (error == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            // Accepts a name mismatch only when it is the sole error flag and the subject is
            // exactly "CN=archive". Chain or availability errors, alone or combined with a
            // mismatch, are rejected.
            return error == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch && cert.Subject == "CN=archive";
        }


        /// <summary>
        /// Entropy is optional, but should be used in production XAML applications.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("xx0 IoLinker s4lT yy");

        /// <summary>
        /// Protects with DPAPI in machine scope using the fixed Entropy bytes, then Base64-encodes
        /// the result. Any account on the same machine can unprotect it; another machine cannot.
        /// Null input gives an empty string, which DecryptSecureString turns back into null.
        /// </summary>
        public static string EncryptSecureString(this System.Security.SecureString input)
        {
            if (input == null) return string.Empty;
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                Entropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);

        }

        public static System.Security.SecureString DecryptSecureString(this string encryptedData)
        {
            if (string.IsNullOrEmpty(encryptedData)) return null;
            // Bad Base64 or data protected elsewhere throws FormatException or
            // CryptographicException to the caller, since nothing here catches it.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
            // Entropy must be identical to the value used when protecting, so changing it makes
            // every stored value unreadable.
            byte[] decryptedData = ProtectedData.Unprotect(
                encryptedBytes,
                Entropy,
                DataProtectionScope.LocalMachine);
            // Decrypted empty text comes back as null, because ToSecureString returns null for
            // empty input.
            return ToSecureString(Encoding.Unicode.GetString(decryptedData));

        }

        /// <summary>
        /// Plain-string counterpart of EncryptSecureString, with the same scope and Entropy. Both
        /// protect UTF-16 bytes, so output from either pair can be read by the other pair.
        /// </summary>
        public static string EncryptString(string input)
        {
            if (input == null) return string.Empty;
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input),
                Entropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        public static string DecryptString(string encryptedData)
        {
            // Null or empty gives null, not an empty string.
            if (string.IsNullOrEmpty(encryptedData)) return null;
            byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
            byte[] decryptedData = ProtectedData.Unprotect(
                encryptedBytes,
                Entropy,
                DataProtectionScope.LocalMachine);
            return Encoding.Unicode.GetString(decryptedData);

        }


        public static System.Security.SecureString ToSecureString(this string input)
        {
            // Null and empty both give null instead of an empty SecureString.
            if (string.IsNullOrEmpty(input))
                return null;

            var secure = new System.Security.SecureString();
            foreach (var c in input)
            {
                secure.AppendChar(c);
            }
            // Made read-only so the result cannot be appended to later.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(this System.Security.SecureString input)
        {
            if (input == null) return string.Empty;
            string returnValue = string.Empty;
            // The secret is copied to an unmanaged BSTR and read into a managed string. The BSTR
            // is then zeroed and freed in finally, even if reading fails, while the returned
            // managed string stays in memory.
            IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }

            return returnValue;
        }
    }
    
    public class TimingOptions
    {
        /// <summary>
        /// Overwritten by each LastBackupSkipped call with the moment a backup should last have
        /// happened. It starts as the current time on every call and stays there for types without
        /// a branch below.
        /// </summary>
        public static DateTime LastPossibleBackup = DateTime.MinValue;

        //Проверяется что последний бэкап был в запланированное время и если не был, то нужно начать бэкап. 
        //Дополнительно проверяется, что LastPossibleBackup является последней возможной датой. Если например больше, чем теущее время, то LastPossibleBackup уменьшают на 1 день
        public static bool LastBackupSkipped(UserSettings settings)
        {
            try
            {
                // Set before the None check, so even a None type leaves the field at the current
                // time.
                LastPossibleBackup = DateTime.Now;
                BackupTimingType type = settings.BackupTimingType;
                TimeSpan timespan = settings.BackupTimingTime;

                if (type == BackupTimingType.None) return false;

                if (type == BackupTimingType.Continuous)
                {
                    // For Continuous, the last backup must be newer than now minus
                    // ContiniouslyBackupTimeStamp, taken as minutes. With 30 and a last backup 45
                    // minutes ago, the check returns true.
                    LastPossibleBackup = DateTime.Now.AddMinutes(-settings.ContiniouslyBackupTimeStamp);
                }
                else if (type == BackupTimingType.Daily)
                {
                    LastPossibleBackup = DateTime.Now.Date;
                    // Today's date plus the scheduled time of day, so a 22:00 setting gives today
                    // at 22:00.
                    LastPossibleBackup = LastPossibleBackup.Add(timespan);

                    // With BackupOnSetTime, the result is true only in the minute before the
                    // scheduled time. With 09:00 set: at 08:59:30 it is 0.5 minutes ahead, so
                    // true; at 09:00:10 it is already past, so false; at 08:57 it is 3 minutes
                    // ahead, so false. The last backup time is not consulted.
                    if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupOnSetTime)
                    {
                        if (LastPossibleBackup < DateTime.Now) return false;
                        if ((LastPossibleBackup - DateTime.Now).TotalMinutes > 1) return false;
                        return true;
                    }

                    // Otherwise, a scheduled time still ahead today means the latest due moment
                    // was yesterday. At 10:00 with 22:00 set, it becomes yesterday at 22:00, and a
                    // last backup at yesterday 21:00 then counts as skipped.
                    if (LastPossibleBackup > DateTime.Now) LastPossibleBackup = LastPossibleBackup.AddDays(-1);
                } 
                
                // Any type other than None, Continuous and Daily keeps the current time here, so
                // every earlier last backup counts as skipped.
                if (settings.BackupLastBackupTime.CompareTo(LastPossibleBackup) < 0) return true;
            }
            catch (Exception exc)
            {
                // Errors, for example from reading the configuration, are logged and reported as
                // not skipped.
                LogWriter.LogEntry("Error in formatting last scheduled backup time, exception: " + exc, LogDetailLevel.Important);
            }

            return false;
        }
    }
}
