using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Common.Util.ActiveDirectory;
using Communication.CommunicationResponse;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication
{
    /// <summary>
    /// The backup server's calls as the parts make them. Each request string comes from
    /// CommunicationParameters.GetHttpRequest and goes out through HttpCommunication; after a
    /// failed call LastErrorText, LastErrorType and HttpLastAnswer tell why. A server that cannot
    /// be reached gives ConnectionLost and marks the connection as down.
    /// </summary>
    public class CommunicationServer
    {
        #region Request fields that GetHttpRequest leaves open (the stand-in server in stubs/ reads the same)

        /// <summary>register, register_device, auth: the user's password, else the device word.</summary>
        private const string FieldPassword = "password";
        /// <summary>auth: the account's ClientId.</summary>
        private const string FieldClientId = "clientId";
        /// <summary>auth, get_folder, get_files_list, get_ver: a DeviceId; empty lists the devices.</summary>
        private const string FieldDevice = "device";
        /// <summary>get_folder, get_files_list: the backup path; empty lists the drives.</summary>
        private const string FieldPath = "path";
        /// <summary>get_folder_page, get_top10: the page, from 1.</summary>
        private const string FieldPage = "page";
        /// <summary>check_block: a JSON array of FileBlock.ToJSONString().</summary>
        private const string FieldBlocks = "blocks";
        /// <summary>upload_blocks: per block i a field block&lt;i&gt; (FileBlockToSend.ToJSONString()) and a file part file&lt;i&gt;.</summary>
        private const string FieldBlockHeader = "block";
        private const string FieldBlockBody = "file";
        /// <summary>upload_block: the MD5 of the body.</summary>
        private const string FieldChecksum = "checksum";
        /// <summary>upload_ver, delete, undelete: a backup path (repeated for lists).</summary>
        private const string FieldFile = "file";
        /// <summary>upload_ver: the file's last change, Constants.TimeFormat.</summary>
        private const string FieldModified = "modified";
        /// <summary>upload_ver: the file's length; delete: files larger than this.</summary>
        private const string FieldSize = "size";
        /// <summary>delete: an extension without the dot (repeated).</summary>
        private const string FieldExtension = "ext";
        private const string FieldToBackup = "toBackup";
        /// <summary>status, send_logs: the free text.</summary>
        private const string FieldInfo = "info";
        /// <summary>save_settings: the ServerSettingsType name.</summary>
        private const string FieldType = "type";
        /// <summary>register_aduser: the directory key standing for the password.</summary>
        private const string FieldKey = "key";
        private const string FieldSerial = "serial";
        private const string FieldUuid = "uuid";
        /// <summary>check_version: the running version; download_update: the version wanted.</summary>
        private const string FieldVersion = "version";

        #endregion

        private readonly HttpCommunication _http;
        private bool _authorized;

        public CommunicationServer(UserConfiguration config)
        {
            UserConfig = config ?? Configuration.CurrentUserConfiguration;
            _http = new HttpCommunication(UserConfig);
        }

        public UserConfiguration UserConfig { get; private set; }

        public string LastErrorText { get; private set; } = string.Empty;

        public FailedBackupErrorType LastErrorType { get; private set; } = FailedBackupErrorType.NoError;

        public HttpStatusCode HttpLastAnswer { get; private set; } = HttpStatusCode.OK;

        #region Session, login, device

        /// <summary>
        /// The connection is marked OK by HttpCommunication on any answer; otherwise it is marked
        /// down, telling a missing internet connection from a server that is down.
        /// </summary>
        public bool Ping()
        {
            if (Send(Request(RequestType.Ping)) != null)
                return true;
            if (LastErrorType != FailedBackupErrorType.ConnectionLost)
                Configuration.ConnectionStatus.SetNoConnection(!HttpCommunication.InternetPing());
            return false;
        }

        /// <summary>
        /// Signs the device in once per instance, or again when forced.
        /// </summary>
        public bool Authorize(bool force)
        {
            if (_authorized && !force)
                return true;
            var account = UserConfig.PersonalAccountSettings;
            _authorized = IsOk(Send(Request(RequestType.Authorize),
                Field(FieldClientId, account.ClientId) + "&" + Field(FieldDevice, account.DeviceId) + "&" + Field(FieldPassword, Security.ToInsecureString(account.Password))));
            return _authorized;
        }

        public StatusRegisterUser RegisterUser(string user, SecureString pass)
        {
            return Registered(Send(Request(RequestType.Register, user), Field(FieldPassword, Security.ToInsecureString(pass))));
        }

        public StatusRegisterUser RegisterSilent()
        {
            return Registered(Send(Request(RequestType.RegisterSilent, UserConfig.PersonalSettings.LicenseNumber)));
        }

        public bool RegisterADUser()
        {
            return Registered(Send(Request(RequestType.RegisterAD, WindowsUserManager.FullUserName), Field(FieldKey, Configuration.System.ADCheckKey))) == StatusRegisterUser.OK;
        }

        /// <summary>
        /// Binds this computer to the device (an existing one when it has an Id); the reply's
        /// Device gives the DeviceId and device word.
        /// </summary>
        public bool RegisterDevice(DeviceInfo device)
        {
            var account = UserConfig.PersonalAccountSettings;
            string request = CommunicationParameters.GetHttpRequest(RequestType.RegisterDevice, device.ToJson().ToString(Formatting.None), true, account.ClientId);
            string reply = Send(request, Field(FieldPassword, Security.ToInsecureString(account.Password)));
            return reply != null && Apply(reply, false);
        }

        public bool RenameDevice(string name)
        {
            return IsOk(Send(Request(RequestType.RenameDevice, name)));
        }

        public bool ForgotPassword(string login)
        {
            return IsOk(Send(Request(RequestType.ForgotPassword, login)));
        }

        /// <summary>
        /// A settings reply (JSON) signs the user in; any other reply is the server's reason.
        /// </summary>
        private StatusRegisterUser Registered(string reply)
        {
            if (reply == null)
                return LastErrorType == FailedBackupErrorType.ConnectionLost ? StatusRegisterUser.ServerOff : StatusRegisterUser.Error;
            if (!reply.TrimStart().StartsWith("{"))
            {
                LastErrorText = reply;
                return CommunicationResponseOperations.ConvertRegisterUserServerResult(reply);
            }
            if (!Apply(reply, true))
                return StatusRegisterUser.Error;
            UserConfig.Status = UserConfiguration.UserStatus.Ok;
            return StatusRegisterUser.OK;
        }

        #endregion

        #region Settings, status, support

        /// <summary>
        /// Unless forced, nothing is sent while the connection is down.
        /// </summary>
        public bool SendSettings(ServerSettingsType type, bool force = false)
        {
            if (!force && !Configuration.ConnectionStatus.IsCurrentOK)
                return false;
            string json;
            switch (type)
            {
                case ServerSettingsType.Client:
                    json = UserConfig.ClientToJson();
                    break;
                case ServerSettingsType.Backup:
                    json = UserConfig.BackupToJson();
                    break;
                case ServerSettingsType.Exclusions:
                    json = UserConfig.ExclusionToJson();
                    break;
                default:
                    json = UserConfig.ToJson(true);
                    break;
            }
            return IsOk(Send(Request(RequestType.SaveSettings, json), Field(FieldType, type.ToString())));
        }

        public bool LoadSettings(ServerSettingsType type)
        {
            string reply = Send(Request(RequestType.LoadSettings, type.ToString()));
            return reply != null && Apply(reply, false);
        }

        public bool SendSerialNumbers(string serialNumber, string computerUuid)
        {
            return IsOk(Send(Request(RequestType.SendSerialNumbers, Field(FieldSerial, serialNumber) + "&" + Field(FieldUuid, computerUuid), false)));
        }

        public bool SendStatus(string status, string info)
        {
            return IsOk(Send(Request(RequestType.SendStatus, status), Field(FieldInfo, info)));
        }

        /// <summary>
        /// Zips the log folders into FileHandler.LogZipName and uploads it, and the updater's log
        /// zip when there is one; the caller deletes both.
        /// </summary>
        public bool SendLogsToSupport(string info)
        {
            var logFolders = new[] { UserConfig.FileHandler.GetLogFileName(false), UserConfig.FileHandler.GetLogFileName(true) }
                .Select(Path.GetDirectoryName).Distinct().Where(Directory.Exists);
            Compressor.CompressFiles(FileHandler.LogZipName, logFolders.SelectMany(Directory.GetFiles).ToList(), 9);
            bool sent = true;
            foreach (var zip in new[] { FileHandler.LogZipName, FileHandler.UpdateLogZipName }.Where(File.Exists))
            {
                using (var stream = new FileStream(zip, FileMode.Open, FileAccess.Read))
                {
                    string results = string.Empty;
                    sent &= Done(_http.SendFilePostHttp(ServerUrl + "?" + Request(RequestType.SendLogs), Path.GetFileName(zip),
                        new Dictionary<string, string> { { FieldInfo, info } }, stream, true, ref results), results) && IsOk(results);
                }
            }
            return sent;
        }

        /// <summary>
        /// Reads the organisation's contact details into the user settings.
        /// </summary>
        public bool GetSupportInfo()
        {
            string reply = Send(Request(RequestType.GetSupportInfo));
            if (reply == null)
                return false;
            try
            {
                var info = JObject.Parse(reply);
                var settings = UserConfig.PersonalSettings;
                JsonHelper.parseJObjectItem(info, "OrganisationName", ref settings.OrganisationName);
                JsonHelper.parseJObjectItem(info, "OrganisationPhone", ref settings.OrganisationPhone);
                JsonHelper.parseJObjectItem(info, "OrganisationEmail", ref settings.OrganisationEmail);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = reply;
                LogWriter.LogEntry(string.Format("Exception in CommunicationServer.GetSupportInfo: {0}", ex), LogDetailLevel.Low);
                return false;
            }
        }

        /// <summary>
        /// The server answers its newest version; true when that is newer than this one.
        /// </summary>
        public bool IsUpdateAvailable(out Version newest)
        {
            newest = null;
            string reply = Send(Request(RequestType.CheckVersion), Field(FieldVersion, Configuration.System.ClientVersion));
            Version version;
            if (reply == null || !Version.TryParse(reply.Trim(), out version))
                return false;
            newest = version;
            return newest > Configuration.Values.AssemblyVersion;
        }

        /// <summary>
        /// The server names the file &lt;version&gt;.zip, which is filePath's name.
        /// </summary>
        public bool DownloadUpdate(Version newest, string filePath)
        {
            string results = string.Empty;
            string folder = Path.GetDirectoryName(filePath) + Path.DirectorySeparatorChar;
            return Done(_http.GetFileHttp(ServerUrl, Request(RequestType.DownloadUpdate) + "&" + Field(FieldVersion, newest.ToString()), folder, ref results), results)
                && File.Exists(filePath);
        }

        #endregion

        #region Listings and statistics

        /// <summary>
        /// Fills the folder with its children, asking for the following pages while there are
        /// more. Null when the server could not be asked.
        /// </summary>
        public BackupFolder GetFolderContents(BackupFolder folder)
        {
            string data = Field(FieldDevice, folder.DeviceId) + "&" + Field(FieldPath, folder.Path);
            string reply = Send(Request(RequestType.GetFolder), data);
            while (reply != null)
            {
                int page = CommunicationResponseOperations.ParseBackupedFolderFromServerResponse(reply, folder);
                if (page == -1)
                    return folder;
                reply = Send(Request(RequestType.GetFolderByPage), data + "&" + Field(FieldPage, page.ToString()));
            }
            return null;
        }

        /// <summary>
        /// Fills the folder with every file under it. Null when the server could not be asked.
        /// </summary>
        public BackupFolder GetFilesToRestore(BackupFolder folder)
        {
            string reply = Send(Request(RequestType.GetFilesList), Field(FieldDevice, folder.DeviceId) + "&" + Field(FieldPath, folder.Path));
            return reply == null ? null : CommunicationResponseOperations.ParseFilesFromServerResponse(reply, folder);
        }

        /// <summary>
        /// Empty when the server could not be asked.
        /// </summary>
        public StatisticByTypeList GetStatisticsByCategories()
        {
            return new StatisticByTypeList { Statistic = Statistics(Send(Request(RequestType.GetStatisticByCategories))) ?? new List<StatisticByType>() };
        }

        public List<StatisticByType> GetTop10(string fileType, int page)
        {
            return Statistics(Send(Request(RequestType.GetTop10, fileType), Field(FieldPage, page.ToString())));
        }

        private List<StatisticByType> Statistics(string reply)
        {
            if (reply == null)
                return null;
            try
            {
                return JsonConvert.DeserializeObject<List<StatisticByType>>(reply);
            }
            catch (Exception ex)
            {
                LastErrorText = reply;
                LogWriter.LogEntry(string.Format("Exception in CommunicationServer.Statistics: {0}", ex), LogDetailLevel.Low);
                return null;
            }
        }

        #endregion

        #region Files, versions, blocks

        /// <summary>
        /// Marks paths, extensions (without the dot) and files larger than size (-1: none) as
        /// deleted; nothing to delete needs no request.
        /// </summary>
        public bool DeleteFile(List<string> paths, List<string> extensions = null, long size = -1, bool immediately = true)
        {
            var rows = Fields(FieldFile, paths).Concat(Fields(FieldExtension, extensions)).ToList();
            if (size >= 0)
                rows.Add(Field(FieldSize, size.ToString()));
            return rows.Count == 0 || IsOk(Send(Request(RequestType.DeleteFile, immediately.ToString().ToLower()), string.Join("&", rows)));
        }

        public bool UnDeleteFile(List<string> paths)
        {
            var rows = Fields(FieldFile, paths).ToList();
            return rows.Count == 0 || IsOk(Send(Request(RequestType.UnDeleteFile), string.Join("&", rows)));
        }

        /// <summary>
        /// The version record of a file (revision -1: the newest) of this or another device. A
        /// version the server does not hold gives HttpLastAnswer NotFound.
        /// </summary>
        public bool GetFileVersionBin(string file, int revision, Stream output, bool toBackup = false, string deviceId = "")
        {
            string request = Request(RequestType.BackupGetFileVersion, file) + revision + "&" + Field(FieldToBackup, toBackup.ToString().ToLower());
            if (!string.IsNullOrEmpty(deviceId))
                request += "&" + Field(FieldDevice, deviceId);
            string results = string.Empty;
            return Done(_http.GetFileHttp(ServerUrl, request, output, ref results), results);
        }

        public bool UpdateFileVersion(string backupPath, MemoryStream data, DateTime lastChanged, long length)
        {
            var fields = new Dictionary<string, string>
            {
                { FieldFile, backupPath },
                { FieldModified, lastChanged.ToString(Constants.TimeFormat, CultureInfo.InvariantCulture) },
                { FieldSize, length.ToString() }
            };
            data.Seek(0, SeekOrigin.Begin);
            string results = string.Empty;
            return Done(_http.SendFilePostHttp(ServerUrl + "?" + Request(RequestType.BackupUploadFileVersion), "version", fields, data, true, ref results), results)
                && IsOk(results);
        }

        /// <summary>
        /// The blocks of the list the server does not hold; null when it could not be asked.
        /// </summary>
        public List<FileBlock> HasServerFileBlocks(List<FileBlock> blocks)
        {
            string reply = Send(Request(RequestType.CheckBlock), Field(FieldBlocks, "[" + string.Join(",", blocks.Select(b => b.ToJSONString())) + "]"));
            if (reply == null)
                return null;
            try
            {
                // The caller's own blocks are handed back, as it compares them whole (with the
                // MD5 the server never sees).
                var missing = FileBlock.FromJSONToArray(reply);
                return blocks.Where(b => missing.Any(m => m.Checksum == b.Checksum && m.Length == b.Length)).ToList();
            }
            catch (Exception ex)
            {
                LastErrorText = reply;
                LogWriter.LogEntry(string.Format("Exception in CommunicationServer.HasServerFileBlocks: {0}", ex), LogDetailLevel.Low);
                return null;
            }
        }

        public bool UploadDataBlockStream(FileBlockToSend block)
        {
            string target = ServerUrl + "?" + Request(RequestType.UploadDataBlock, block.Name) + block.Length + "&" + Field(FieldChecksum, block.Checksum);
            string results = string.Empty;
            using (var stream = new MemoryStream(block.Body))
            {
                return Done(_http.SendFileHttp(block.Name, target, stream, true, ref results), results)
                    && (results == Constants.ResponseBlockExists || IsOk(results));
            }
        }

        /// <summary>
        /// Sends the blocks in one multipart request; an empty list needs none.
        /// </summary>
        public bool UploadDataBlockList(List<FileBlockToSend> blocks)
        {
            if (blocks == null || blocks.Count == 0)
                return true;
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            using (var body = new MemoryStream())
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    Write(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}{2}\"\r\n\r\n{3}\r\n", boundary, FieldBlockHeader, i, blocks[i].ToJSONString()));
                    Write(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}{2}\"; filename=\"{3}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, FieldBlockBody, i, blocks[i].Name));
                    body.Write(blocks[i].Body, 0, blocks[i].Body.Length);
                    Write(body, "\r\n");
                }
                Write(body, "--" + boundary + "--\r\n");
                string results = string.Empty;
                return Done(_http.SendBoundaryArrayHttp(ServerUrl + "?" + Request(RequestType.UploadDataBlocks), boundary, body.ToArray(), ref results), results)
                    && IsOk(results);
            }
        }

        public bool DownloadDataBlock(string checksum, string length, Stream output, out bool wasCompressed)
        {
            wasCompressed = false;
            string results = string.Empty;
            if (!Done(_http.GetFileHttp(ServerUrl, Request(RequestType.GetDataBlock, checksum) + length, output, ref results), results))
                return false;
            string zipped = _http.GetHeaders()?[Constants.HeaderIsZipped];
            wasCompressed = zipped == "1" || string.Equals(zipped, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            return true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// SystemSettings.ContactServer with GeneralTransferProtocol, as the settings file says.
        /// </summary>
        private static string ServerUrl
        {
            get
            {
                return (Configuration.System.GeneralTransferProtocol == (int)TransferProtocol.Http ? Constants.HTTP : Constants.HTTPS)
                    + Configuration.System.ContactServer + Constants.ServerCallPage;
            }
        }

        /// <summary>
        /// Every request names the device by its DeviceId, which is the ClientId until a device is
        /// registered.
        /// </summary>
        private string Request(RequestType type, string info = null, bool encode = true)
        {
            return CommunicationParameters.GetHttpRequest(type, info, encode, UserConfig.PersonalAccountSettings.DeviceId);
        }

        private static string Field(string name, string value)
        {
            return name + "=" + Functions.UrlEncode(value);
        }

        private static IEnumerable<string> Fields(string name, IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>()).Select(v => Field(name, v));
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Posts a form; the reply text, or null after a failure.
        /// </summary>
        private string Send(string request, string data = null)
        {
            string results = string.Empty;
            return Done(_http.HttpTransmission(ServerUrl, request, data, ref results), results) ? results : null;
        }

        /// <summary>
        /// Records the outcome of a call. A server out of reach marks the connection down; a
        /// refused sign-in asks the user to log in again.
        /// </summary>
        private bool Done(HttpStatusCode status, string results)
        {
            HttpLastAnswer = status;
            LastErrorType = _http.LastErrorType;
            if (status == HttpStatusCode.OK)
            {
                LastErrorText = string.Empty;
                return true;
            }
            LastErrorText = results;
            LogWriter.LogEntry(string.Format("CommunicationServer: server answered {0} ({1}): {2}", (int)status, LastErrorType, results), LogDetailLevel.Low);
            if (LastErrorType == FailedBackupErrorType.ConnectionLost)
                Configuration.ConnectionStatus.SetNoConnection(!HttpCommunication.InternetPing());
            else if (LastErrorType == FailedBackupErrorType.AuthenticationFailed)
            {
                UserConfig.Status = UserConfiguration.UserStatus.WrongPass;
                CommonEvents.FireAuthorizeIsNeed();
            }
            return false;
        }

        private bool IsOk(string reply)
        {
            if (reply == Constants.ResponseOk)
                return true;
            if (reply != null)
                LastErrorText = reply;
            return false;
        }

        /// <summary>
        /// Applies a settings reply; fullReplace also takes the account's ids and keys.
        /// </summary>
        private bool Apply(string reply, bool fullReplace)
        {
            try
            {
                UserConfig.GetJsonParametersFromServer(reply, fullReplace);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = reply;
                LogWriter.LogEntry(string.Format("Exception in CommunicationServer.Apply: {0}", ex), LogDetailLevel.Low);
                return false;
            }
        }

        #endregion
    }
}
