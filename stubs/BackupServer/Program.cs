// Stand-in for the cloud backup server behind Communication.CommunicationServer, which also acts
// as its licence server (and as such always refuses). The real server cannot be had here; this
// one listens on 127.0.0.1, keeps everything in a store folder and does the work itself.
//
// Start:  mono bin/BackupServer.exe <port> <store folder>     (prints "listening <url>" when ready)
// Store:  state.json (accounts, devices, file versions, settings, statuses, serials),
//         blocks/<ClientId>/<SHA256>_<size>, versions/<DeviceId>/<id>.ver, logs/<DeviceId>/,
//         update/<version>.zip (an update is offered only when one is placed there).
//
// Protocol: POST /server.php. Fields come from the query string and from the urlencoded or
// multipart body (the client's closing "--boundary" without "--" is accepted). "request" names
// are those of CommunicationParameters.GetHttpRequest; the other field names are the ones
// CommunicationServer.Fields declares. Dates are yyyyMMdd HH:mm:ss.
//   guid                 the caller's DeviceId; an account's ClientId stands for its implicit
//                        first device (created on first use) until a device is registered
//   ping                 -> ok
//   register             username, password -> settings JSON (below) with ClientId, Password
//                        (account word), AccountCipher, UserCipher and Devices with Pass. The
//                        first register of a user name creates the account; another password
//                        -> wrongpas, an empty one -> passwordempty
//   register_silent      license -> licensenotexists (no licence is ever granted)
//   register_aduser      name, key -> as register, the directory key standing for the password
//   register_device      clientId, device (DeviceInfo JSON; known DeviceID = that device, else a
//                        new one), password (account word or a device's Pass)
//                        -> settings JSON with "Device" (as in Devices, with Pass)
//   auth                 clientId, device, password (the device's Pass, or the account word for
//                        the implicit device) -> ok, or 401
//   forgot_pas           user -> ok (request recorded) or usernotexists
//   save_settings        data (JSON), type -> ok; its keys are merged into the device's settings
//   load_settings        type -> settings JSON plus the device's saved keys
//   rename_device        name -> ok
//   status               type, info -> ok (kept per device)
//   send_serial_numbers  serial, uuid -> ok (kept per device)
//   send_logs            info + file part -> ok (kept under logs/)
//   get_support_info     -> {"OrganisationName","OrganisationPhone","OrganisationEmail"}
//   check_version        version -> the highest version in update/, or empty
//   download_update      version -> update/<version>.zip with Content-Disposition, or 404
//   get_folder           device, path -> {"page","pagesCount","data"}: no device = the account's
//   get_folder_page      devices, no path = the device's drives, else the folders and files
//                        directly under path; page (1-based) for get_folder_page
//   get_files_list       device, path -> [{"file","size","version","toDelete"}] under path
//   get_ver              file, version (-1 newest, else the 0-based index), device -> the
//                        version record as uploaded, or 404
//   upload_ver           file, modified, size, finalpart + file part (the record) -> ok; versions
//                        are kept per device and path in upload order
//   check_block          blocks ([{"size","checksum"}], {} ignored) -> the missing ones
//   upload_block         name, size, checksum (MD5 of the body), finalpart + file part -> ok or
//                        "block exists"
//   upload_blocks        per block i: field block<i> = {"name","size","checksum"}, file part
//                        file<i> = body -> ok
//   get_block            checksum, size -> the stored bytes, or 404
//   delete               immediately, file*, ext*, size -> ok: marks toDelete (paths cover the
//                        files under them, ext without dot, size = larger than)
//   undelete             file* -> ok: clears the marks
//   get_statistic_by_categories -> [{"name","size"}]: documents, music, email, pictures, video,
//                        others, BackupUsage (their sizes together), TotalStoredFilesCount,
//                        currentOverall (bytes stored)
//   get_top10            category, page -> the 10 largest files of that page [{"name","size"}]
// Requests split by the client (multipart=i&partcount=n, or finalpart=False..True) each get ok;
// finalpart pieces are joined in order before the request is handled.
// Settings JSON: Username, LicenseInactive=true, LisenseValidDate in the past, LicenseSpace=0
// (no licence granted), AlertFromFailedFilesAfterRetries, BackupTimingType, DeviceSupport, Devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace BackupServer
{
    /// <summary>
    /// One request: its fields (repeated names keep every value) and its file parts.
    /// </summary>
    internal class Request
    {
        public readonly Dictionary<string, List<string>> Fields = new Dictionary<string, List<string>>();
        public readonly List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>();

        public string this[string name] => Fields.TryGetValue(name, out var values) ? values[0] : null;

        public List<string> All(string name) => Fields.TryGetValue(name, out var values) ? values : new List<string>();

        public void Add(string name, string value)
        {
            if (!Fields.TryGetValue(name, out var values))
                Fields[name] = values = new List<string>();
            values.Add(value);
        }

        public byte[] File(string name) => Files.FirstOrDefault(f => f.Key == name).Value;

        public void AddUrlEncoded(string text)
        {
            foreach (var pair in text.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                Add(Decode(name), Decode(value));
            }
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        /// <summary>
        /// Parts are delimited by "\r\n--boundary"; the body may end with "--boundary--" or, as
        /// the client sends it, with "--boundary\r\n".
        /// </summary>
        public void AddMultipart(byte[] body, string boundary)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int pos = IndexOf(body, Encoding.ASCII.GetBytes("--" + boundary), 0);
            if (pos < 0)
                return;
            pos += delimiter.Length - 2;
            while (pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
            {
                pos += 2; // CRLF after the delimiter
                int next = IndexOf(body, delimiter, pos);
                if (next < 0)
                    break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), pos);
                if (headerEnd < 0 || headerEnd > next)
                    break;
                string headers = Encoding.UTF8.GetString(body, pos, headerEnd - pos);
                var content = new byte[next - headerEnd - 4];
                Array.Copy(body, headerEnd + 4, content, 0, content.Length);
                string name = HeaderParameter(headers, "name");
                if (HeaderParameter(headers, "filename") != null)
                    Files.Add(new KeyValuePair<string, byte[]>(name, content));
                else if (name != null)
                    Add(name, Encoding.UTF8.GetString(content));
                pos = next + delimiter.Length;
            }
        }

        private static string HeaderParameter(string headers, string parameter)
        {
            foreach (var prefix in new[] { " ", ";" })
            {
                string key = prefix + parameter + "=\"";
                int start = headers.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    continue;
                start += key.Length;
                int end = headers.IndexOf('"', start);
                return end < 0 ? null : headers.Substring(start, end - start);
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }

    internal class Reply
    {
        public int Status = 200;
        public byte[] Body = new byte[0];
        public string ContentType = "text/plain; charset=utf-8";
        public string FileName;

        public static Reply Text(string text, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(text) };

        public static Reply Data(byte[] data, string fileName = null) =>
            new Reply { Body = data, ContentType = "application/octet-stream", FileName = fileName };
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: BackupServer.exe <port> <store folder>");
                return 2;
            }
            var store = new Store(args[1]);
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("listening " + url);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(store, context));
            }
        }

        private static void Serve(Store store, HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = new Request();
                request.AddUrlEncoded(context.Request.Url.Query.TrimStart('?'));
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                string contentType = context.Request.ContentType ?? "";
                int boundaryAt = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
                if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && boundaryAt > 0)
                    request.AddMultipart(body, contentType.Substring(boundaryAt + 9).Trim('"'));
                else
                    request.AddUrlEncoded(Encoding.UTF8.GetString(body));

                reply = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/server.php"
                    ? store.Handle(request)
                    : Reply.Text("not found", 404);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = Reply.Text("error: " + e.Message, 500);
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (reply.FileName != null)
                    response.AddHeader("Content-Disposition", "attachment; filename=\"" + reply.FileName + "\"");
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }
    }
}
