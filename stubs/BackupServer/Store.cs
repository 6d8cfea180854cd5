// Stand-in for the cloud backup server's store and request handling; the protocol is described at
// the top of Program.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackupServer
{
    internal class Account
    {
        public string User, Password, ClientId, Word, AccountCipher, UserCipher;
        public string OrgName = "", OrgPhone = "", OrgEmail = "";
        public List<string> PasswordRequests = new List<string>();
        public List<Device> Devices = new List<Device>();
    }

    internal class Device
    {
        public string Id, Pass, Name = "", ComputerName = "", SerialNumber = "", ComputerUUID = "", DeviceEncripting = "", ClientVersion = "";
        public int DeviceType;
        public JObject Settings = new JObject();
        public List<string> Statuses = new List<string>();
        /// <summary>Keyed by the lower-case path without a trailing backslash.</summary>
        public Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();
    }

    internal class StoredFile
    {
        public string Path;
        public bool ToDelete;
        public List<StoredVersion> Versions = new List<StoredVersion>();
        [JsonIgnore]
        public long Size => Versions.Last().Size;
    }

    internal class StoredVersion
    {
        public long Size;
        public string Modified;
        public string Blob;
    }

    internal class Store
    {
        private const string TimeFormat = "yyyyMMdd HH:mm:ss";
        private const int FolderPageSize = 500;
        private static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>
        {
            { "documents", new[] { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pdf", "txt", "rtf", "odt", "ods", "odp", "csv" } },
            { "music", new[] { "mp3", "wav", "wma", "flac", "aac", "ogg", "m4a" } },
            { "email", new[] { "pst", "ost", "eml", "msg" } },
            { "pictures", new[] { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "heic" } },
            { "video", new[] { "mp4", "avi", "mkv", "mov", "wmv", "mpg", "mpeg", "flv" } },
        };

        private readonly string _root;
        private readonly object _lock = new object();
        private readonly List<Account> _accounts;
        /// <summary>Upload pieces (finalpart=False) waiting for their last piece.</summary>
        private readonly Dictionary<string, MemoryStream> _pieces = new Dictionary<string, MemoryStream>();

        public Store(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
            string state = Path.Combine(root, "state.json");
            _accounts = File.Exists(state)
                ? JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(state))
                : new List<Account>();
        }

        public Reply Handle(Request r)
        {
            lock (_lock)
            {
                string name = r["request"] ?? "";
                if (r["finalpart"] != null && r.Files.Count == 1)
                {
                    string key = r["guid"] + "|" + name + "|" + (r["file"] ?? r["name"]);
                    if (!_pieces.TryGetValue(key, out var joined))
                        _pieces[key] = joined = new MemoryStream();
                    joined.Write(r.Files[0].Value, 0, r.Files[0].Value.Length);
                    if (!r["finalpart"].Equals("True", StringComparison.OrdinalIgnoreCase))
                        return Reply.Text("ok");
                    _pieces.Remove(key);
                    r.Files[0] = new KeyValuePair<string, byte[]>(r.Files[0].Key, joined.ToArray());
                }
                Reply reply = Dispatch(name, r);
                if (!(name == "ping" || name.StartsWith("get_") || name.StartsWith("check_") || name == "load_settings" || name == "download_update"))
                    Save();
                return reply;
            }
        }

        private Reply Dispatch(string name, Request r)
        {
            switch (name)
            {
                case "ping": return Reply.Text("ok");
                case "register": return Register(r["username"], r["password"]);
                case "register_aduser": return Register(r["name"], r["key"]);
                // The licence server: no licence number ever exists.
                case "register_silent": return Reply.Text("licensenotexists");
                case "register_device": return RegisterDevice(r);
                case "auth": return Authorize(r);
                case "forgot_pas":
                    var user = FindUser(r["user"]);
                    if (user == null)
                        return Reply.Text("usernotexists");
                    user.PasswordRequests.Add(DateTime.Now.ToString(TimeFormat));
                    return Reply.Text("ok");
            }

            var device = DeviceOf(r["guid"], out Account account);
            if (device == null)
                return Reply.Text("unknown client", 401);
            switch (name)
            {
                case "save_settings":
                    foreach (var property in JObject.Parse(r["data"] ?? "{}").Properties())
                        device.Settings[property.Name] = property.Value;
                    return Reply.Text("ok");
                case "load_settings": return Json(Settings(account, device));
                case "rename_device":
                    if (string.IsNullOrEmpty(r["name"]))
                        return Reply.Text("name empty", 400);
                    device.Name = r["name"];
                    return Reply.Text("ok");
                case "status":
                    device.Statuses.Add(DateTime.Now.ToString(TimeFormat) + "|" + r["type"] + "|" + r["info"]);
                    return Reply.Text("ok");
                case "send_serial_numbers":
                    device.SerialNumber = r["serial"] ?? "";
                    device.ComputerUUID = r["uuid"] ?? "";
                    return Reply.Text("ok");
                case "send_logs": return SaveLogs(r, device);
                case "get_support_info":
                    return Json(new JObject { ["OrganisationName"] = account.OrgName, ["OrganisationPhone"] = account.OrgPhone, ["OrganisationEmail"] = account.OrgEmail });
                case "check_version":
                    var newest = Updates().OrderBy(v => v).LastOrDefault();
                    return Reply.Text(newest == null ? "" : newest.ToString());
                case "download_update":
                    var wanted = Updates().FirstOrDefault(v => v.ToString() == r["version"]);
                    return wanted == null
                        ? Reply.Text("no such update", 404)
                        : Reply.Data(File.ReadAllBytes(Path.Combine(_root, "update", wanted + ".zip")), wanted + ".zip");
                case "get_folder": return Folder(r, account, 1);
                case "get_folder_page": return Folder(r, account, int.TryParse(r["page"], out int page) ? page : 1);
                case "get_files_list": return FilesList(r, account);
                case "get_ver": return GetVersion(r, account, device);
                case "upload_ver": return UploadVersion(r, device);
                case "check_block": return CheckBlocks(r, account);
                case "upload_block": return SaveBlock(account, r["name"], r["size"], r["checksum"], r.File("file"));
                case "upload_blocks":
                    for (int i = 0; r["block" + i] != null; i++)
                    {
                        var header = JObject.Parse(r["block" + i]);
                        var saved = SaveBlock(account, (string)header["name"], (string)header["size"], (string)header["checksum"], r.File("file" + i));
                        if (saved.Status != 200)
                            return saved;
                    }
                    return Reply.Text("ok");
                case "get_block":
                    string block = BlockPath(account, r["checksum"], r["size"]);
                    return block != null && File.Exists(block) ? Reply.Data(File.ReadAllBytes(block)) : Reply.Text("no such block", 404);
                case "delete":
                    long size = long.TryParse(r["size"], out long s) ? s : -1;
                    var extensions = r.All("ext");
                    foreach (var file in device.Files.Values)
                    {
                        if (Covers(r.All("file"), file)
                            || extensions.Any(e => e.Equals(Path.GetExtension(file.Path).TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                            || (size >= 0 && file.Size > size))
                            file.ToDelete = true;
                    }
                    return Reply.Text("ok");
                case "undelete":
                    foreach (var file in device.Files.Values.Where(f => Covers(r.All("file"), f)))
                        file.ToDelete = false;
                    return Reply.Text("ok");
                case "get_statistic_by_categories": return Statistics(account);
                case "get_top10":
                    int top = int.TryParse(r["page"], out int p) && p > 0 ? p : 1;
                    var largest = Stored(account)
                        .Where(f => string.IsNullOrEmpty(r["category"]) || Category(f.Path) == r["category"])
                        .OrderByDescending(f => f.Size).Skip((top - 1) * 10).Take(10)
                        .Select(f => new JObject { ["name"] = f.Path, ["size"] = f.Size });
                    return Json(new JArray(largest));
            }
            return Reply.Text("unknown request", 400);
        }

        private Reply Register(string user, string password)
        {
            if (string.IsNullOrEmpty(user))
                return Reply.Text("usernotexists");
            if (string.IsNullOrEmpty(password))
                return Reply.Text("passwordempty");
            var account = FindUser(user);
            if (account == null)
            {
                account = new Account
                {
                    User = user, Password = password, ClientId = NewId("C"), Word = Secret(24),
                    AccountCipher = Secret(32), UserCipher = Secret(32)
                };
                _accounts.Add(account);
            }
            else if (account.Password != password)
                return Reply.Text("wrongpas");

            var settings = Settings(account, null);
            settings["ClientId"] = account.ClientId;
            settings["Password"] = account.Word;
            settings["AccountCipher"] = account.AccountCipher;
            settings["UserCipher"] = account.UserCipher;
            settings["Devices"] = new JArray(account.Devices.Select(d => DeviceJson(d, true)));
            return Json(settings);
        }

        private Reply RegisterDevice(Request r)
        {
            var account = _accounts.FirstOrDefault(a => a.ClientId == r["clientId"]);
            string password = r["password"];
            if (account == null || string.IsNullOrEmpty(password) || !(password == account.Word || account.Devices.Any(d => d.Pass == password)))
                return Reply.Text("wrong client or password", 401);
            var info = JObject.Parse(r["device"] ?? "{}");
            var device = account.Devices.FirstOrDefault(d => d.Id == (string)info["DeviceID"]);
            if (device == null)
            {
                device = new Device { Id = NewId("D"), Pass = Secret(24) };
                account.Devices.Add(device);
            }
            device.Name = (string)info["Name"] ?? device.Name;
            device.ComputerName = (string)info["ComputerName"] ?? device.ComputerName;
            device.SerialNumber = (string)info["SerialNumber"] ?? device.SerialNumber;
            device.ComputerUUID = (string)info["ComputerUUID"] ?? device.ComputerUUID;
            device.DeviceEncripting = (string)info["DeviceEncripting"] ?? device.DeviceEncripting;
            device.ClientVersion = (string)info["ClientVersion"] ?? device.ClientVersion;
            device.DeviceType = (int?)info["DeviceType"] ?? device.DeviceType;

            var settings = Settings(account, device);
            settings["Device"] = DeviceJson(device, true);
            return Json(settings);
        }

        private Reply Authorize(Request r)
        {
            var account = _accounts.FirstOrDefault(a => a.ClientId == r["clientId"]);
            var device = account?.Devices.FirstOrDefault(d => d.Id == r["device"]);
            string expected = device != null ? device.Pass
                : account != null && (string.IsNullOrEmpty(r["device"]) || r["device"] == account.ClientId) ? account.Word : null;
            return expected != null && r["password"] == expected ? Reply.Text("ok") : Reply.Text("not authorized", 401);
        }

        /// <summary>
        /// The settings the server holds for the account and device. The licence fields come last,
        /// so nothing the client saved can change them: no licence is granted.
        /// </summary>
        private JObject Settings(Account account, Device device)
        {
            var settings = new JObject
            {
                ["AlertFromFailedFilesAfterRetries"] = 3,
                ["BackupTimingType"] = 1,
            };
            if (device != null)
                foreach (var property in device.Settings.Properties())
                    settings[property.Name] = property.Value;
            settings["Username"] = account.User;
            settings["DeviceSupport"] = true;
            settings["Devices"] = new JArray(account.Devices.Select(d => DeviceJson(d, false)));
            settings["LicenseInactive"] = true;
            settings["LisenseValidDate"] = "20000101 00:00:00";
            settings["LicenseSpace"] = 0;
            settings.Remove("LicenseType");
            settings.Remove("LicenseNumber");
            return settings;
        }

        private static JObject DeviceJson(Device d, bool withPass)
        {
            var json = new JObject
            {
                ["Name"] = d.Name, ["DeviceID"] = d.Id, ["ComputerName"] = d.ComputerName, ["SerialNumber"] = d.SerialNumber,
                ["ComputerUUID"] = d.ComputerUUID, ["DeviceEncripting"] = d.DeviceEncripting, ["DeviceType"] = d.DeviceType,
                ["ClientVersion"] = d.ClientVersion
            };
            if (withPass)
                json["Pass"] = d.Pass;
            return json;
        }

        private Account FindUser(string user) =>
            _accounts.FirstOrDefault(a => string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The device a guid names; an account's ClientId names its implicit first device, created
        /// here on first use.
        /// </summary>
        private Device DeviceOf(string guid, out Account account)
        {
            account = null;
            if (string.IsNullOrEmpty(guid))
                return null;
            foreach (var a in _accounts)
            {
                account = a;
                var device = a.Devices.FirstOrDefault(d => d.Id == guid);
                if (device != null)
                    return device;
                if (a.ClientId == guid)
                {
                    device = new Device { Id = a.ClientId, Pass = a.Word, Name = a.User };
                    a.Devices.Add(device);
                    return device;
                }
            }
            account = null;
            return null;
        }

        /// <summary>The device named by the "device" field (any device of the account), else the caller's.</summary>
        private Device Listed(Request r, Account account, Device caller)
        {
            if (string.IsNullOrEmpty(r["device"]))
                return caller;
            var device = DeviceOf(r["device"], out Account owner);
            return owner == account ? device : null;
        }

        private static string Key(string path) => (path ?? "").Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();

        private static bool Covers(List<string> paths, StoredFile file)
        {
            string key = Key(file.Path);
            return paths.Any(p => key == Key(p) || key.StartsWith(Key(p) + "\\"));
        }

        private static JObject FileJson(StoredFile file, string name) => new JObject
        {
            ["file"] = name,
            ["size"] = file.Size,
            ["version"] = new JArray(file.Versions.Select((v, i) => new JObject { ["number"] = i, ["size"] = v.Size, ["modified"] = v.Modified })),
            ["toDelete"] = file.ToDelete
        };

        private Reply Folder(Request r, Account account, int page)
        {
            var items = new List<JObject>();
            if (string.IsNullOrEmpty(r["device"]))
            {
                items.AddRange(account.Devices.Select(d => new JObject
                {
                    ["device"] = new JObject { ["id"] = d.Id, ["name"] = d.Name, ["deviceType"] = d.DeviceType }
                }));
            }
            else
            {
                var device = Listed(r, account, null);
                if (device == null)
                    return Reply.Text("unknown device", 404);
                string path = Key(r["path"]);
                if (path == "")
                {
                    foreach (var drive in device.Files.Values.Where(f => f.Path.IndexOf(":\\", StringComparison.Ordinal) > 0)
                                 .GroupBy(f => f.Path.Substring(0, f.Path.IndexOf(":\\", StringComparison.Ordinal) + 1), StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                        items.Add(new JObject { ["drive"] = drive.First().Path.Substring(0, drive.Key.Length), ["toDelete"] = drive.All(f => f.ToDelete) });
                }
                else
                {
                    var under = device.Files.Where(f => f.Key.StartsWith(path + "\\")).Select(f => f.Value)
                        .Select(f => new { File = f, Rest = f.Path.Substring(path.Length).Replace('/', '\\').TrimStart('\\') }).ToList();
                    foreach (var folder in under.Where(u => u.Rest.Contains('\\'))
                                 .GroupBy(u => u.Rest.Substring(0, u.Rest.IndexOf('\\')), StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                        items.Add(new JObject { ["folder"] = folder.Key, ["toDelete"] = folder.All(u => u.File.ToDelete) });
                    foreach (var file in under.Where(u => !u.Rest.Contains('\\')).OrderBy(u => u.Rest, StringComparer.OrdinalIgnoreCase))
                        items.Add(FileJson(file.File, file.Rest));
                }
            }
            int pages = Math.Max(1, (items.Count + FolderPageSize - 1) / FolderPageSize);
            page = Math.Min(Math.Max(page, 1), pages);
            return Json(new JObject
            {
                ["page"] = page,
                ["pagesCount"] = pages,
                ["data"] = new JArray(items.Skip((page - 1) * FolderPageSize).Take(FolderPageSize))
            });
        }

        private Reply FilesList(Request r, Account account)
        {
            var device = Listed(r, account, null);
            if (device == null)
                return Reply.Text("unknown device", 404);
            string path = Key(r["path"]);
            return Json(new JArray(device.Files.Where(f => path == "" || f.Key.StartsWith(path + "\\"))
                .OrderBy(f => f.Key).Select(f => FileJson(f.Value, f.Value.Path))));
        }

        private Reply GetVersion(Request r, Account account, Device caller)
        {
            var device = Listed(r, account, caller);
            if (device == null || !device.Files.TryGetValue(Key(r["file"]), out var file))
                return Reply.Text("no such file", 404);
            int number = int.TryParse(r["version"], out int n) ? n : -1;
            if (number == -1)
                number = file.Versions.Count - 1;
            if (number < 0 || number >= file.Versions.Count)
                return Reply.Text("no such version", 404);
            return Reply.Data(File.ReadAllBytes(Path.Combine(_root, "versions", device.Id, file.Versions[number].Blob)));
        }

        private Reply UploadVersion(Request r, Device device)
        {
            byte[] record = r.File("file");
            if (string.IsNullOrEmpty(r["file"]) || record == null || !long.TryParse(r["size"], out long size)
                || !DateTime.TryParseExact(r["modified"], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return Reply.Text("file, size, modified and the record are needed", 400);
            if (!device.Files.TryGetValue(Key(r["file"]), out var file))
                device.Files[Key(r["file"])] = file = new StoredFile { Path = r["file"].TrimEnd('\\') };
            string folder = Path.Combine(_root, "versions", device.Id);
            Directory.CreateDirectory(folder);
            string blob = Guid.NewGuid().ToString("N") + ".ver";
            File.WriteAllBytes(Path.Combine(folder, blob), record);
            file.Versions.Add(new StoredVersion { Size = size, Modified = r["modified"], Blob = blob });
            file.ToDelete = false;
            return Reply.Text("ok");
        }

        private Reply CheckBlocks(Request r, Account account)
        {
            var missing = new JArray();
            foreach (JObject block in JArray.Parse(r["blocks"] ?? "[]"))
            {
                if (block["checksum"] == null)
                    continue;
                string path = BlockPath(account, (string)block["checksum"], (string)block["size"]);
                if (path == null)
                    return Reply.Text("bad block " + block, 400);
                if (!File.Exists(path))
                    missing.Add(new JObject { ["size"] = block["size"], ["checksum"] = block["checksum"] });
            }
            return Json(missing);
        }

        private Reply SaveBlock(Account account, string name, string size, string checksum, byte[] body)
        {
            string path = BlockPath(account, name, size);
            if (path == null || body == null)
                return Reply.Text("name, size and body are needed", 400);
            if (checksum != null && !checksum.Equals(BitConverter.ToString(MD5.Create().ComputeHash(body)).Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                return Reply.Text("checksum mismatch for " + name, 400);
            if (File.Exists(path))
                return Reply.Text("block exists");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path + ".tmp", body);
            File.Move(path + ".tmp", path);
            return Reply.Text("ok");
        }

        private string BlockPath(Account account, string checksum, string size)
        {
            if (string.IsNullOrEmpty(checksum) || !checksum.All(Uri.IsHexDigit) || !long.TryParse(size, out long length) || length < 0)
                return null;
            return Path.Combine(_root, "blocks", account.ClientId, checksum.ToUpperInvariant() + "_" + length);
        }

        private Reply SaveLogs(Request r, Device device)
        {
            if (r.Files.Count == 0)
                return Reply.Text("no file", 400);
            string folder = Path.Combine(_root, "logs", device.Id);
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            File.WriteAllText(Path.Combine(folder, stamp + "_info.txt"), r["info"] ?? "");
            foreach (var file in r.Files)
                File.WriteAllBytes(Path.Combine(folder, stamp + "_" + file.Key + ".zip"), file.Value);
            return Reply.Text("ok");
        }

        private IEnumerable<Version> Updates()
        {
            string folder = Path.Combine(_root, "update");
            if (!Directory.Exists(folder))
                yield break;
            foreach (var file in Directory.GetFiles(folder, "*.zip"))
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file), out var version))
                    yield return version;
        }

        private static IEnumerable<StoredFile> Stored(Account account) =>
            account.Devices.SelectMany(d => d.Files.Values).Where(f => !f.ToDelete);

        private static string Category(string path)
        {
            string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            return Categories.FirstOrDefault(c => c.Value.Contains(extension)).Key ?? "others";
        }

        private Reply Statistics(Account account)
        {
            var files = Stored(account).ToList();
            var result = new JArray();
            foreach (var category in Categories.Keys.Concat(new[] { "others" }))
                result.Add(new JObject { ["name"] = category, ["size"] = files.Where(f => Category(f.Path) == category).Sum(f => f.Size) });
            // No licence space is granted, so the usage is what the categories hold: no free space.
            result.Add(new JObject { ["name"] = "BackupUsage", ["size"] = files.Sum(f => f.Size) });
            result.Add(new JObject { ["name"] = "TotalStoredFilesCount", ["size"] = files.Count });
            long stored = account.Devices.Sum(d => d.Files.Values.SelectMany(f => f.Versions)
                .Sum(v => new FileInfo(Path.Combine(_root, "versions", d.Id, v.Blob)).Length));
            string blocks = Path.Combine(_root, "blocks", account.ClientId);
            if (Directory.Exists(blocks))
                stored += Directory.GetFiles(blocks).Sum(f => new FileInfo(f).Length);
            result.Add(new JObject { ["name"] = "currentOverall", ["size"] = stored });
            return Json(result);
        }

        private static Reply Json(JToken json) =>
            new Reply { Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), ContentType = "application/json; charset=utf-8" };

        private static string NewId(string prefix) => prefix + Secret(12).ToUpperInvariant();

        private static string Secret(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        private void Save()
        {
            string state = Path.Combine(_root, "state.json");
            File.WriteAllText(state + ".tmp", JsonConvert.SerializeObject(_accounts, Formatting.Indented));
            if (File.Exists(state))
                File.Delete(state);
            File.Move(state + ".tmp", state);
        }
    }
}
