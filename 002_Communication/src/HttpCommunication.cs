/*
 * Sends HTTP POST requests to a backup server and reads its answers, with form-encoded messages,
 * multipart file uploads and downloads to a stream or to a file. Every public transfer method
 * follows one path: reset LastErrorType, build a request through GetBaseRequest, write the body,
 * read the response, store its headers for GetHeaders, and report success to
 * Configuration.ConnectionStatus. Failures are caught rather than thrown. A server error status is
 * returned as-is with its body in results, and most other failures return Conflict with
 * LastErrorType set. Payloads over 5,000,000 bytes can be split into several requests. Upload
 * methods also pass through a process-wide throttle driven by the configured upload bandwidth.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.NetworkInformation;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Common;
using Common.Backup;
using Common.Logger;
using Common.Systems;
using System.Collections.Generic;

namespace Communication
{
    /// <summary>
    /// One instance keeps its own cookie jar and last response headers, so cookies received by one
    /// request are sent again on later requests from the same instance until Reset is called.
    /// </summary>
    public class HttpCommunication : IDisposable
    {
        /// <summary>
        /// Set to NoError at the start of each public transfer method and changed only when that
        /// call fails, so callers should read it right after a non-OK return to choose between
        /// retrying and reporting an authentication or connection problem.
        /// </summary>
        public FailedBackupErrorType LastErrorType = FailedBackupErrorType.NoError;

        /// <summary>
        /// InternetPing tries these addresses in order and stops at the first successful reply
        /// (SystemSettings.InternetPingAddresses, by default 8.8.8.8 and 8.8.4.4).
        /// </summary>
        private static string[] PingAddress => Common.Systems.Configuration.System.InternetPingAddresses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Built once per instance from the configured client version, and sent as the User-Agent
        /// on every request because GetBaseRequest sets it.
        /// </summary>
        private readonly string _userAgentHeader = "Garsalix Windows Client / " + Common.Systems.Configuration.System.ClientVersion;

        /// <summary>
        /// Holds the headers of the most recent successful response from HttpTransmission, the
        /// stream overload of GetFileHttp or any upload method. It stays null until one of them
        /// succeeds and becomes null again after Reset.
        /// </summary>
        private WebHeaderCollection _responseHeaders;
        /// <summary>
        /// Backing field for CookieJar, which creates the container on first use so it is never
        /// null when a request is built.
        /// </summary>
        private CookieContainer _cookieJar;

        /// <summary>
        /// For tracking current speed limit
        /// </summary>
        private static long _byteCount = 0;
        /// <summary>
        /// _byteCount and _start are static, so every instance shares one throttling window and
        /// every upload in the process counts against the same limit. Both start at zero, so the
        /// first throttled upload starts a new window.
        /// </summary>
        private static long _start = 0;
        /// <summary>
        /// Static, so across all instances an exception during InternetPing is logged only once
        /// until a later ping succeeds and clears it.
        /// </summary>
        private static bool pingErrorInLog = false;

        /// <summary>
        /// Lazily created container that GetBaseRequest attaches to each request, so HttpWebRequest
        /// sends the stored cookies and keeps those the server sets.
        /// </summary>
        private CookieContainer CookieJar
        {
            get
            {
                if (_cookieJar == null)
                    _cookieJar = new CookieContainer();
                return _cookieJar;
            }
            set { _cookieJar = value; }
        }

        /// <summary>
        /// Progress object taken from the configuration at construction; each transfer adds both
        /// the bytes it sends and the bytes it receives to its TotalBytesSent.
        /// </summary>
        private ProgressSituation Situation { get; set; }

        /// <summary>
        /// The configuration is read only for its ProgressSituation; config must not be null or the
        /// first line throws.
        /// </summary>
        public HttpCommunication(Common.Systems.UserConfiguration config)
        {

            Situation = config.ProgressSituation;
            // The setting changed here lives in a static internal section, so it is process-wide
            // and every new instance just sets the same flag again; the bool result is ignored.
            ToggleAllowUnsafeHeaderParsing(true);
        }

        #region Public Functions
        /// <summary>
        /// Enables HTTPWebRequest to parse unsafe request headers.
        /// Implementation issue caused by Microsoft fix on Jan-2012(KB2416472).
        /// IIS 7.5 issue regarding HTTPWebRequest 
        /// </summary>
        /// <param name="enable">bool enable</param>
        /// <returns></returns>
        public static bool ToggleAllowUnsafeHeaderParsing(bool enable)
        {
            // The internal settings type lives in the same assembly as the public SettingsSection,
            // which is why that type is used to find it.
            Assembly assembly = Assembly.GetAssembly(typeof(SettingsSection));
            if (assembly != null)
            {
                Type type = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (type != null)
                {
                    // Reads the static non-public "Section" property to get the live settings
                    // instance whose private field is then changed.
                    object obj = type.InvokeMember("Section",
                      BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
                    if (obj != null)
                    {
                        // The field is an instance field of that settings object, so it must be
                        // set on obj and not on the type.
                        FieldInfo useUnsafeHeaderParsing = type.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (useUnsafeHeaderParsing != null)
                        {
                            useUnsafeHeaderParsing.SetValue(obj, enable);
                            return true;
                        }
                    }
                }
            }
            // Reached when any reflection step finds nothing, for example on a runtime without
            // this internal type; nothing is changed in that case.
            return false;
        }

        /// <summary>
        /// Returns null before any successful request and after Reset, so callers must check for
        /// null before reading a header.
        /// </summary>
        public WebHeaderCollection GetHeaders() { return _responseHeaders; }

        /// <summary>
        /// Static, so it can be called without an instance; it returns true only when at least one
        /// configured address replies with IPStatus.Success.
        /// </summary>
        public static bool InternetPing()
        {
            try
            {
                LogWriter.LogEntry(string.Format("try to ping {0}", PingAddress), LogDetailLevel.Verbose);
                var ping = new Ping();
                // Select is lazy and Any stops at the first success, so Send is called only until
                // one reply succeeds. An exception from any Send ends the whole check in the catch
                // and returns false, even if a later address would have answered.
                var isAvailable = PingAddress
                            .Select(addr => ping.Send(addr))
                            .Any(pingReply => pingReply != null && pingReply.Status == IPStatus.Success);
                LogWriter.LogEntry(isAvailable ? "Internet connection OK" : "No internet connection", LogDetailLevel.Detail);

                // Clearing the flag only on success means the next exception after a good
                // connection is logged again.
                if (isAvailable)
                    pingErrorInLog = false;
                return isAvailable;
            }
            catch (Exception ex)
            {
                // Logs the message and any inner message once per run of failures, so repeated
                // polling while offline does not fill the log.
                if (!pingErrorInLog)
                {
                    LogWriter.LogEntry("Exception in ping connection: " + ex.Message + (ex.InnerException == null ? "" : "-->" + ex.InnerException.Message), LogDetailLevel.Detail);
                    pingErrorInLog = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Clears the last headers and swaps in an empty cookie jar, so later requests start with
        /// no cookies from earlier ones; requests already built keep the old container.
        /// </summary>
        public void Reset()
        {
            _responseHeaders = null;
            CookieJar = new CookieContainer();
        }

        #endregion

        #region HTTPRequests

        /// <summary>
        /// Every request is a POST with the shared cookie jar, the configured proxy and a
        /// form-urlencoded content type that the multipart overload of GetRequest replaces.
        /// </summary>
        private HttpWebRequest GetBaseRequest(string target)
        {
            var request = (HttpWebRequest)WebRequest.Create(target);
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = _userAgentHeader;
            request.Method = "POST";
            request.CookieContainer = CookieJar;
            // The proxy is fetched from configuration on each call, so a proxy change takes effect
            // on the next request without creating a new instance.
            request.Proxy = Common.Systems.Configuration.System.Proxy.GetProxy();

            return request;
        }

        /// <summary>
        /// Used for multipart uploads, where uriString is the complete request URL and may carry
        /// query data. The boundary must be the same one used to write the body parts.
        /// </summary>
        private HttpWebRequest GetRequest(string uriString, string boundary)
        {
            var r = GetBaseRequest(uriString);
            r.ContentType = "multipart/form-data; boundary=" + boundary;
            r.Timeout = 600000; // Ten minutes. Default 100000 (100 seconds)
            // With buffering off, ContentLength must be set before GetRequestStream and exactly
            // that many bytes written, so the upload methods compute the full body size before
            // they open the stream.
            r.AllowWriteStreamBuffering = false;
            return r;
        }

        /// <summary>
        /// timeOut applies both to waiting for the response and to each read or write on the
        /// streams.
        /// </summary>
        private HttpWebRequest GetRequest(string target, int timeOut)
        {
            var r = GetBaseRequest(target);
            r.ReadWriteTimeout = timeOut;
            r.Timeout = timeOut;
            return r;
        }

        /// <summary>
        /// Posts baseData, followed by "&amp;" and data when data is not empty, as one form-encoded
        /// message, and puts the response body into results. It returns OK, the server's error
        /// status, RequestTimeout after a timeout, or Conflict for other failures and for a
        /// rejected part of a split message.
        /// </summary>
        public HttpStatusCode HttpTransmission(string target, string baseData, string data, ref string results, int timeOut = 60000)
        {
            LastErrorType = FailedBackupErrorType.NoError;
            try
            {
                // With the default of one part the loop below sends a single request holding all
                // of data.
                var multipartCount = 1;

                int rowsInMultipartSend = 0;

                string[] dataPartAtOnce = null;
                int rowsAdded = 0;
                if (!string.IsNullOrEmpty(data))
                {
                    // Size is measured in UTF-8 bytes, not characters, because multibyte
                    // characters make the body larger than data.Length.
                    var deviceByteCount = Encoding.UTF8.GetBytes(data);
                    if (deviceByteCount.Length >= 5000000) // We should split in parts if over 5 MB data..
                    {
                        // Only timeouts of five minutes or less are raised to ten minutes; a
                        // longer timeout passed by the caller is kept.
                        if (timeOut <= 300000)
                            timeOut = 600000; // Lets make it 10 mins
                                              // Some requests take the server minutes to handle, so we need to just give it a longer time in this case.
                        LogWriter.LogEntry("Data length over 5MB " + deviceByteCount.Length + ", sending it in multiple transmissions... Timeout set to:" + timeOut.ToString(), LogDetailLevel.Detail);
                        // Ceiling division: 12,000,000 bytes gives (12,000,000 + 4,999,999) /
                        // 5,000,000 = 3 parts. The rows are then split on "&" and spread evenly,
                        // so 1000 rows in 3 parts gives 334 rows per part and 332 in the last.
                        multipartCount = (deviceByteCount.Length + 5000000 - 1) / 5000000;

                        //split rows separately since we do not want to split row in the middle or there can be unpredictable consequences.
                        dataPartAtOnce = data.Split(new[] { "&" }, StringSplitOptions.RemoveEmptyEntries);

                        //get 100/multipart... so 200 rows becomes (in 2 multiparts) 100... in 3 it would be 67 (we need to round it up)
                        rowsInMultipartSend = (dataPartAtOnce.Length + multipartCount - 1) / multipartCount;
                    }
                }

                // Each pass is a separate request, and results is overwritten each time, so after
                // a full run it holds the last part's answer.
                for (int i = 0; i < multipartCount; i++)
                {
                    // Every part starts again from baseData, so each request carries the same base
                    // fields on its own.
                    var l_lstrSendData = baseData;

                    if (multipartCount > 1 && dataPartAtOnce != null)
                    {
                        LogWriter.LogEntry("Adding data to part. Target size (rows) is:" + rowsInMultipartSend.ToString(), LogDetailLevel.Verbose);
                        StringBuilder sb = new StringBuilder();
                        // Rows for part i start at i * rowsInMultipartSend, and the loop bound
                        // stops at the end of the array, so the last part may hold fewer rows.
                        var index = i * rowsInMultipartSend;
                        for (int rowCounter = 0; rowCounter < rowsInMultipartSend && index + rowCounter < dataPartAtOnce.Length; rowCounter++)
                        {
                            sb.Append("&");
                            sb.Append(dataPartAtOnce[index + rowCounter]);
                            rowsAdded++;
                        }

                        //if something is left (if the number of lines in one part gets divided in imprecise way we might have something left)
                        //we will send it along the last part (hopefully there isn't hundreds of lines left then more than that it wouldn't fit into the part...
                        if (i == multipartCount && rowsAdded < dataPartAtOnce.Length)
                        {
                            LogWriter.LogEntry("Adding leftover rows to last http transmission, so far added " + rowsAdded.ToString() + " rows, total was " + dataPartAtOnce.Length.ToString() + ".", LogDetailLevel.Verbose);
                            for (int rowCounter = rowsAdded; rowCounter < dataPartAtOnce.Length; rowCounter++)
                            {
                                sb.Append(dataPartAtOnce[index + rowCounter]);
                                rowsAdded++;
                            }
                        }
                        // Part numbers are 1-based, so a message split in three is sent with
                        // multipart=1, 2 and 3, each with partcount=3.
                        l_lstrSendData = string.Format("{0}&multipart={1}&partcount={2}&{3}", l_lstrSendData, i + 1, multipartCount, sb.ToString());
                    }
                    else
                    {
                        // The unsplit path appends data after a single "&" only when it is not
                        // empty, so a call with no data sends baseData alone.
                        if (!string.IsNullOrEmpty(data))
                        {
                            l_lstrSendData += "&" + data;
                        }
                        // Forcing one part ends the loop after this pass and turns off the
                        // per-part "ok" check below.
                        multipartCount = 1;
                    }

                    // ContentLength below is set from this byte array, not from the string length,
                    // so it matches what is written.
                    var bytes = Encoding.UTF8.GetBytes(l_lstrSendData);
                    var request = GetRequest(target, timeOut);

                    request.ContentLength = bytes.Length;
                    // Counted before the request is sent, so these bytes are added even if the
                    // request then fails.
                    Situation.TotalBytesSent += bytes.Length;

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    // GetResponse throws WebException for error statuses, which moves control to
                    // the catch blocks instead of continuing the loop.
                    var response = (HttpWebResponse)request.GetResponse();
                    // Adds the response cookies to the shared jar so later requests from this
                    // instance send them.
                    CookieJar.Add(response.Cookies);
                    _responseHeaders = response.Headers;

                    var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    results = sr.ReadToEnd();
                    // The decoded response body is also added to the byte total, measured again as
                    // UTF-8.
                    Situation.TotalBytesSent += Encoding.UTF8.GetByteCount(results);
                    response.Close();
                    sr.Close();
                    sr.Dispose();
                    // For split messages each part must be answered with an empty body or exactly
                    // "ok". Any other answer stops the loop, leaves later parts unsent and returns
                    // Conflict with that answer in results.
                    if (multipartCount > 1 && !string.IsNullOrEmpty(results) && results != "ok")
                        return HttpStatusCode.Conflict;
                }

                if (dataPartAtOnce != null)
                    LogWriter.LogEntry("Http transmission contained " + dataPartAtOnce.Length + " rows and we parsed together " + rowsAdded + " rows.", LogDetailLevel.Verbose);

                // Reports success to the shared connection status before returning OK.
                Configuration.ConnectionStatus.SetOK(false);
                return HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                LogWriter.LogEntry("HttpTransmission WebException exception " + e.ToString(), LogDetailLevel.Minimal);
                results = "Web exception in http transmission: " + e;

                // ProtocolError means the server did answer, so e.Response holds its status code
                // and body.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    switch (responseCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            LastErrorType = FailedBackupErrorType.AuthenticationFailed;
                            break;
                        // ServiceUnavailable returns at once without reading the error body, so
                        // results keeps the exception text set above.
                        case HttpStatusCode.ServiceUnavailable:
                            LastErrorType = FailedBackupErrorType.NoInternetConnection;
                            return responseCode;
                        default:
                            LastErrorType = FailedBackupErrorType.RetryNeeded;
                            break;
                    }
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    // The error body is read so that results carries the server's own message
                    // whenever it sent one.
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();

                    if (!string.IsNullOrEmpty(readToEnd))
                        results = readToEnd;
                    return responseCode;
                }
                else if (e.Status == WebExceptionStatus.Timeout)
                {
                    LastErrorType = FailedBackupErrorType.RetryNeeded;
                    results = "timeout";
                    return HttpStatusCode.RequestTimeout;
                }
                // Any other web failure, such as a name resolution or connect error, is treated as
                // no connection and ends at the Conflict return below.
                LastErrorType = FailedBackupErrorType.NoInternetConnection;
                results = "Web exception in http transmission: " + e;
            }
            catch (ProtocolViolationException e)
            {
                // A protocol violation, for example from writing a body that does not match
                // ContentLength, is marked as needing a retry.
                LogWriter.LogEntry("HttpTransmission ProtocolViolationException exception " + e.ToString(), LogDetailLevel.Minimal);
                LastErrorType = FailedBackupErrorType.RetryNeeded;
                results = "Protocol violation in http transmission: " + e;
            }
            catch (ObjectDisposedException e)
            {
                LogWriter.LogEntry("HttpTransmission ObjectDisposedException exception " + e.ToString(), LogDetailLevel.Minimal);
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "Object disposed in http transmission: " + e;
            }
            catch (TimeoutException e)
            {
                LogWriter.LogEntry("HttpTransmission TimeoutException exception " + e.ToString(), LogDetailLevel.Minimal);
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "TimeoutException in http transmission: " + e;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("HttpTransmission Exception exception " + e.ToString(), LogDetailLevel.Minimal);
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "General exception in http transmission: " + e;
            }
            // Shared return for every caught failure that did not return its own status code.
            return HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Posts baseData as a form and copies the response body into localStream in 2048-byte
        /// chunks. The caller owns localStream and its position; if the copy fails partway, the
        /// bytes already written stay in it.
        /// </summary>
        public HttpStatusCode GetFileHttp(string target, string baseData, Stream localStream, ref string results)
        {
            LastErrorType = FailedBackupErrorType.NoError;
            try
            {
                var request = GetBaseRequest(target);
                var bytes = new UTF8Encoding().GetBytes(baseData);

                request.ContentLength = bytes.Length;
                Situation.TotalBytesSent += bytes.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                var response = (HttpWebResponse)request.GetResponse();
                _responseHeaders = response.Headers;

                using (var stream = response.GetResponseStream())
                {
                    var buffer = new byte[2048];
                    int bytesRead;
                    // Read returns 0 only at the end of the response body, which ends the copy.
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        localStream.Write(buffer, 0, bytesRead);
                        // Downloaded bytes are added to the same TotalBytesSent counter as
                        // uploads.
                        Situation.TotalBytesSent += bytesRead;
                    }
                    stream.Close();
                }
                Configuration.ConnectionStatus.SetOK(false);
                return HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                // On a server error, results gets the server's body on its own, or the exception
                // text when the body is empty.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();
                    results = "Web exception in http transmission: " + e;
                    if (!string.IsNullOrEmpty(readToEnd))
                        results = readToEnd;
                    return responseCode;
                }
                else
                {
                    LastErrorType = FailedBackupErrorType.NoInternetConnection;
                    results = "Web exception in http transmission: " + e;
                }
                // Reached only for web failures without a server response; those are logged and
                // fall through to Conflict.
                LogWriter.LogEntry(string.Format("WebException in HttpCommunication.GetFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (Exception e)
            {
                results = "Exception in download: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.GetFileHttp: {0}", results), LogDetailLevel.Verbose);
                // Any other exception, such as a failed write to localStream, is also reported as
                // no connection.
                LastErrorType = FailedBackupErrorType.NoInternetConnection;
            }
            return HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Downloads into a file named by the response's Content-Disposition header. directory is
        /// joined by plain string concatenation, so it must end with a path separator. When no
        /// usable name is found, nothing is written and the call ends at the Conflict return.
        /// </summary>
        public HttpStatusCode GetFileHttp(string target, string baseData, string directory, ref string results)
        {
            LastErrorType = FailedBackupErrorType.NoError;
            try
            {
                var request = GetBaseRequest(target);
                var bytes = new UTF8Encoding().GetBytes(baseData);

                request.ContentLength = bytes.Length;
                Situation.TotalBytesSent += bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                var response = (HttpWebResponse)request.GetResponse();
                var documentFileName = "";
                try
                {
                    // Without a Content-Disposition header documentFileName stays empty and no
                    // file is created.
                    if (response.Headers["Content-Disposition"] != null)
                    {
                        var dispositionHeader = response.Headers["Content-Disposition"];
                        // The name is taken from after the first "=" in the header, up to any
                        // later parameter and without its quotes.
                        var headerFileName = dispositionHeader.Substring(dispositionHeader.IndexOf('=') + 1, dispositionHeader.Length - dispositionHeader.IndexOf('=') - 1);
                        headerFileName = headerFileName.Split(';')[0].Trim().Trim('"');
                        // For a header value of attachment; filename="sub\a.txt", the steps above
                        // give sub\a.txt and this call leaves a.txt, so the name holds no
                        // directory part.
                        headerFileName = Path.GetFileName(headerFileName);
                        // "." or ".." would name the directory itself or its parent, so these are
                        // cleared and treated as no name.
                        if (headerFileName == "." || headerFileName == "..")
                            headerFileName = "";
                        documentFileName = headerFileName;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in HttpCommunication.GetFileHttp: {0}", ex.ToString()), LogDetailLevel.Verbose);
                }
                if (documentFileName != "")
                {
                    documentFileName = directory + documentFileName;
                    // FileMode.Create overwrites an existing file of the same name, and
                    // FileShare.None keeps other openers out while it is written.
                    using (var fileStream = new FileStream(documentFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            var buffer = new byte[2048];
                            int bytesRead;
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);

                                Situation.TotalBytesSent += bytesRead;
                            }
                            stream.Close();
                        }
                    }
                    Configuration.ConnectionStatus.SetOK(false);
                    return HttpStatusCode.OK;
                }
            }
            catch (WebException e)
            {
                // Unlike the stream overload, results keeps the exception text and the server body
                // is added after " server returns ".
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();
                    results = "Web exception in http transmission: " + e;
                    if (!string.IsNullOrEmpty(readToEnd))
                        results += " server returns " + readToEnd;
                    return responseCode;
                }
                else
                {
                    LastErrorType = FailedBackupErrorType.NoInternetConnection;
                    results = "Web exception in http transmission: " + e;
                }
                LogWriter.LogEntry(string.Format("WebException in HttpCommunication.GetFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (Exception e)
            {
                // Errors such as a file that cannot be created end here with the exception text in
                // results.
                results = "Exception in download: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.GetFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            return HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Transfer the file
        /// </summary>
        /// <param name="fileName">Name of file transported</param>
        /// <param name="getData">http payload</param>
        /// <param name="sourceStream">read stream</param>
        /// <param name="multiPartHandling">true to send streams over 5MB in several parts</param>
        /// <param name="results">Transfer results</param>
        /// <returns></returns>
        public HttpStatusCode SendFileHttp(string fileName, string getData, Stream sourceStream, bool multiPartHandling, ref string results)
        {
            // finalPart stays true while another pass of the upload loop is needed; each branch
            // below sets it to false on the pass that sends the last bytes.
            LastErrorType = FailedBackupErrorType.NoError;
            var finalPart = true;
            try
            {
                // Flushes pending writes before Length is read, so data the caller has just
                // written is counted and sent.
                sourceStream.Flush();

                // An empty stream returns OK without any request, leaving results and the stored
                // headers unchanged.
                if (sourceStream.Length == 0) //No point to send empty files.
                {
                    return HttpStatusCode.OK;
                }

                // Each pass sends from the stream's current Position, so the stream must support
                // Length and Position and be positioned where sending should start.
                do
                {
                    long dataSize = sourceStream.Length; //Max 5MB per send (backend can handle up to 6MB, but lets not take any risks)
                    var partData = getData;
                    // Splitting happens only when the caller asks for it and the stream is over
                    // 5,000,000 bytes; each part then adds a finalpart flag to the query.
                    if (multiPartHandling && sourceStream.Length > 5000000)
                    {
                        partData += "&finalpart=";
                        // For a 12,000,000-byte stream: at position 0 and 5,000,000 the parts are
                        // 5,000,000 bytes with finalpart=False; at 10,000,000 the sum reaches the
                        // length, so 2,000,000 bytes are sent with finalpart=True and the loop
                        // stops.
                        if (sourceStream.Position + 5000000 >= sourceStream.Length)
                        {
                            finalPart = false;
                            partData += "True";
                            dataSize = sourceStream.Length - sourceStream.Position;
                        }
                        else
                        {
                            partData += "False";
                            dataSize = 5000000;
                        }
                    }
                    else
                    {
                        // Without splitting the whole stream length is sent in a single pass.
                        finalPart = false;
                    }

                    // A new boundary is made for each pass from the current tick count in hex.
                    var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                    // partData, the caller's getData plus any finalpart flag, is used as the full
                    // request URL.
                    var request = GetRequest(partData, boundary);

                    var headerBytes = GetHeaderBytes(fileName, boundary);
                    var boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                    // The declared length is the part header, the data and the closing boundary;
                    // it must equal the bytes written because write buffering is off.
                    var totalFileBytes = headerBytes.Length + dataSize + boundaryBytes.Length;

                    request.ContentLength = totalFileBytes;

                    /*Acording to best practices from Microsoft we should not use wirteBuffering, but writeNonBuffering method.
                        Because of too much memory. BUT! this method requires total size. */

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(headerBytes, 0, headerBytes.Length);
                        // The buffer holds a whole part, so up to 5,000,000 bytes per pass when
                        // splitting, or the whole stream when not.
                        byte[] bytes = new byte[Math.Min(dataSize, sourceStream.Length)];
                        long inSize = 0;
                        int bytesToRead = bytes.Length;
                        bool lastRead = false;
                        int numBytesRead;
                        // Reads stop once dataSize bytes are sent. With dataSize 5,000,000 and a
                        // first read of 3,000,000, bytesToRead drops to 2,000,000 and lastRead
                        // breaks after that write. If the first read fills the buffer, bytesToRead
                        // becomes 0 and the next Read returns 0.
                        while ((numBytesRead = sourceStream.Read(bytes, 0, bytesToRead)) != 0)
                        {
                            stream.Write(bytes, 0, numBytesRead);
                            inSize += numBytesRead;
                            if (lastRead) //Last read, since size was same as in dataSize.
                            {
                                break;
                            }

                            // The final read that will have lesser data - this will be used to test against dataSize
                            if (inSize + bytesToRead >= dataSize)
                            {
                                bytesToRead = (int)(dataSize - inSize);
                                lastRead = true;
                            }
                        }
                        // The closing boundary goes after the data and is already counted in
                        // ContentLength.
                        stream.Write(boundaryBytes, 0, boundaryBytes.Length);

                        //Status update
                        Situation.TotalBytesSent += totalFileBytes;
                    }

                    // Waiting for the response before throttling means the sleep happens after the
                    // server has the part, delaying the next pass rather than this one.
                    using (var response = request.GetResponse())
                    {
                        Throttle((int)(request.ContentLength)); //Throttling should occur after request is synchreminized to Web Server side so it should throtlet correct row everytime.

                        using (Stream s = response.GetResponseStream())
                        {
                            using (var sr = new StreamReader(s))
                            {
                                // Each pass overwrites results, so on success it holds the answer
                                // to the last part.
                                results = sr.ReadToEnd();
                            }
                            Situation.TotalBytesSent += Encoding.UTF8.GetByteCount(results);
                        }

                        //Response headers
                        _responseHeaders = response.Headers;
                    }
                } while (finalPart);

                Configuration.ConnectionStatus.SetOK(false);
                return HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                // On a server error the part loop ends, and results holds the exception text with
                // any server body after " server returns ".
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();
                    results = "Web exception in http transmission: " + e;
                    if (!string.IsNullOrEmpty(readToEnd))
                        results += " server returns " + readToEnd;
                    return responseCode;
                }
                // Other web failures are treated as no connection, logged, and end at the Conflict
                // return.
                LastErrorType = FailedBackupErrorType.NoInternetConnection;
                results = "Web exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("WebException in HttpCommunication.SendFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ProtocolViolationException e)
            {
                LastErrorType = FailedBackupErrorType.RetryNeeded;
                results = "Protocol violation in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ObjectDisposedException e)
            {
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "Object disposed in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (TimeoutException e)
            {
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "TimeoutException in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (Exception e)
            {
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "General exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFileHttp: {0}", results), LogDetailLevel.Verbose);
            }
            return HttpStatusCode.Conflict;
        }
        #endregion
        /// <summary>
        /// Uploads sourceStream to target as multipart form data, sending each entry of parameters
        /// as a form field before the file part. Splitting into 5,000,000-byte parts follows the
        /// same rules and trace as SendFileHttp.
        /// </summary>
        public HttpStatusCode SendFilePostHttp(string target, string fileName, Dictionary<string, string> parameters, Stream sourceStream, bool multiPartHandling, ref string results)
        {
            LastErrorType = FailedBackupErrorType.NoError;
            bool finalPart = true;
            try
            {
                sourceStream.Flush();

                // An empty stream returns OK without any request being sent.
                if (sourceStream.Length == 0) // Do not send empty files
                    return HttpStatusCode.OK;

                do
                {
                    // Each pass starts from the stream's current Position, so the caller must
                    // position the stream before calling.
                    long dataSize = sourceStream.Length;
                    if (multiPartHandling && sourceStream.Length > 5000000)
                    {
                        string lastPartBool;
                        if (sourceStream.Position + 5000000 >= sourceStream.Length)
                        {
                            finalPart = false;
                            lastPartBool = "True";
                            dataSize = sourceStream.Length - sourceStream.Position;
                        }
                        else
                        {
                            lastPartBool = "False";
                            dataSize = 5000000;
                        }
                        // The finalpart entry is written into the caller's dictionary, so it is
                        // sent as a form field and is still there after the call returns.
                        parameters["finalpart"] = lastPartBool;
                    }
                    else
                        finalPart = false;
                    // A new boundary per pass, built from the current tick count in hex.
                    string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                    // Here target is the URL, and the caller's fields travel in the body rather
                    // than in the query string.
                    var request = GetRequest(target, boundary);
                    //No header with POST
                    byte[] headerBytes = new byte[0];
                    // Closing boundary written after the file data, matching the one used for each
                    // part header.
                    var boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

                    var stringKeyHeader = new StringBuilder();
                    // Each parameter becomes its own form-data part, in the dictionary's
                    // enumeration order.
                    foreach (KeyValuePair<string, string> pair in parameters)
                        stringKeyHeader.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, pair.Key, pair.Value);

                    // The file name is written as given, unlike GetHeaderBytes, which keeps only
                    // the name part of a path.
                    stringKeyHeader.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, fileName);
                    byte[] postHeaderBytes = new UTF8Encoding().GetBytes(stringKeyHeader.ToString());
                    // The declared length is the field parts, the file part header, the data and
                    // the closing boundary; the empty headerBytes adds 0.
                    var postFileBytes = headerBytes.Length + dataSize + boundaryBytes.Length + postHeaderBytes.Length;

                    request.ContentLength = postFileBytes;

                    /*Acording to best practices from Microsoft we should not use wirteBuffering, but writeNonBuffering method.
                        Because of too much memory. BUT! this method requires total size. */

                    using (var stream = request.GetRequestStream())
                    {
                        // Writes the empty headerBytes array, which sends nothing; the field and
                        // file headers follow.
                        stream.Write(headerBytes, 0, headerBytes.Length);
                        stream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                        // The buffer holds one whole part, so memory use grows with the part size.
                        byte[] bytes = new byte[Math.Min(dataSize, sourceStream.Length)];
                        long inSize = 0;
                        int bytesToRead = bytes.Length;
                        bool lastRead = false;
                        int numBytesRead;
                        // Same bounded read loop as SendFileHttp: bytesToRead shrinks to what is
                        // left of dataSize, and lastRead ends the loop after that read.
                        while ((numBytesRead = sourceStream.Read(bytes, 0, bytesToRead)) != 0)
                        {
                            stream.Write(bytes, 0, numBytesRead);
                            inSize += numBytesRead;
                            if (lastRead)//Last read, since size was same as in datasize.
                                break;

                            // The final read that will have lesser data - this will be used to test against dataSize
                            if (inSize + bytesToRead >= dataSize)
                            {
                                bytesToRead = (int)(dataSize - inSize);
                                lastRead = true;
                            }
                        }
                        stream.Write(boundaryBytes, 0, boundaryBytes.Length);

                        //Status update
                        Situation.TotalBytesSent += postFileBytes;
                    }

                    // Throttling runs after the server has answered, so any wait delays the next
                    // pass.
                    using (var response = request.GetResponse())
                    {
                        // Throttling should occur after request is synchronized to Web Server side so it should throtlet correct row everytime.
                        Throttle((int)(request.ContentLength));

                        using (Stream s = response.GetResponseStream())
                        {
                            using (var sr = new StreamReader(s))
                            {
                                // Overwritten on each pass, so on success results holds the answer
                                // to the last part.
                                results = sr.ReadToEnd();
                            }
                            Situation.TotalBytesSent += Encoding.UTF8.GetByteCount(results);
                        }

                        //Response headers
                        _responseHeaders = response.Headers;
                    }
                } while (finalPart);

                Configuration.ConnectionStatus.SetOK(false);
                return HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    // On a server error the loop ends, and results gets the server body, or the
                    // exception text when the body is empty.
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();
                    if (!string.IsNullOrEmpty(readToEnd))
                        results = readToEnd;
                    else results = "Web exception in http transmission: " + e;
                    return responseCode;
                }
                // Failures without a server response are treated as no connection, logged, and end
                // at the Conflict return.
                LastErrorType = FailedBackupErrorType.NoInternetConnection;
                results = "Web exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFilePostHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ProtocolViolationException e)
            {
                // A body that does not match the declared ContentLength surfaces as a protocol
                // violation and is marked for retry.
                LastErrorType = FailedBackupErrorType.RetryNeeded;
                results = "Protocol violation in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFilePostHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ObjectDisposedException e)
            {
                // no good but what else...?
                LastErrorType = FailedBackupErrorType.TooManyFiles;
                results = "Object disposed in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFilePostHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (TimeoutException e)
            {
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "TimeoutException in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFilePostHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (Exception e)
            {
                LastErrorType = FailedBackupErrorType.TooManyFiles; //no good but what else...?
                results = "General exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendFilePostHttp: {0}", results), LogDetailLevel.Verbose);
            }
            // Shared return for all caught failures that did not return a server status.
            return HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Transfer files by boundary
        /// </summary>
        /// <param name="getData">http payload</param>
        /// <param name="boundary">file content boundary separating the files</param>
        /// <param name="sourceStream">source stream</param>
        /// <param name="results">results</param>
        /// <returns></returns>
        public HttpStatusCode SendBoundaryArrayHttp(string getData, string boundary, byte[] sourceStream, ref string results)
        {
            // Sends a body the caller has already built as multipart data, using the given
            // boundary, in one request with no splitting. getData is used as the request URL.
            LastErrorType = FailedBackupErrorType.NoError;
            try
            {
                // A null or empty body returns OK without a request, the same as the empty-stream
                // case in the other upload methods.
                if (sourceStream == null || sourceStream.Length == 0) // don't send 0 bytes
                    return HttpStatusCode.OK;

                var request = GetRequest(getData, boundary);

                // The byte array's length is exact, which the unbuffered request needs.
                request.ContentLength = sourceStream.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(sourceStream, 0, sourceStream.Length);
                    // Counted after the write completes, so a failed write adds nothing here.
                    Situation.TotalBytesSent += sourceStream.Length;
                }

                using (var response = request.GetResponse())
                {
                    // The throttle is charged with the whole body length after the server has
                    // answered.
                    Throttle((int)(request.ContentLength));

                    using (Stream s = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(s))
                        {
                            results = sr.ReadToEnd();
                        }
                        Situation.TotalBytesSent += Encoding.UTF8.GetByteCount(results);
                    }

                    //Response headers
                    _responseHeaders = response.Headers;
                }

                Configuration.ConnectionStatus.SetOK(false);
                return HttpStatusCode.OK;
            }
            catch (WebException e)
            {
                // On a server error, results gets the server body, or the exception text when the
                // body is empty.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var responseCode = ((HttpWebResponse)e.Response).StatusCode;
                    LastErrorType = responseCode == HttpStatusCode.Unauthorized ? FailedBackupErrorType.AuthenticationFailed : FailedBackupErrorType.RetryNeeded;
                    var sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8);
                    string readToEnd = sr.ReadToEnd();
                    e.Response.Close();
                    sr.Close();
                    sr.Dispose();
                    if (!string.IsNullOrEmpty(readToEnd))
                        results = readToEnd;
                    else results = "Web exception in http transmission: " + e;
                    return responseCode;
                }
                // Failures without a server response are treated as no connection and end at the
                // Conflict return.
                LastErrorType = FailedBackupErrorType.NoInternetConnection;
                results = "Web exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendBoundaryArrayHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ProtocolViolationException e)
            {
                LastErrorType = FailedBackupErrorType.RetryNeeded;
                results = "Protocol violation in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendBoundaryArrayHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (ObjectDisposedException e)
            {
                // no good but what else...?
                LastErrorType = FailedBackupErrorType.TooManyFiles;
                results = "Object disposed in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendBoundaryArrayHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (TimeoutException e)
            {
                // no good but what else...?
                LastErrorType = FailedBackupErrorType.TooManyFiles;
                results = "TimeoutException in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendBoundaryArrayHttp: {0}", results), LogDetailLevel.Verbose);
            }
            catch (Exception e)
            {
                // no good but what else...?
                LastErrorType = FailedBackupErrorType.TooManyFiles;
                results = "General exception in http transmission: " + e;
                LogWriter.LogEntry(string.Format("Exception in HttpCommunication.SendBoundaryArrayHttp: {0}", results), LogDetailLevel.Verbose);
            }
            return HttpStatusCode.Conflict;
        }

        #region Private Functions
        /// <summary>
        /// Builds the opening form-data header for the file part in SendFileHttp. Path.GetFileName
        /// keeps only the name, so C:\data\a.txt is sent as filename="a.txt".
        /// </summary>
        private byte[] GetHeaderBytes(string fileName, string boundary)
        {
            // Build up the post message header
            var sb = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, Path.GetFileName(fileName));
            // UTF-8 encoded, and its length goes into ContentLength, so names with non-ASCII
            // characters are counted by bytes.
            return Encoding.UTF8.GetBytes(sb);
        }
        #endregion
        /// <summary>
        /// Nothing to release at present.
        /// </summary>
        public void Dispose()
        {
        }

        #region NetworkThrottling

        /// <summary>
        /// Milliseconds since system start
        /// </summary>
        private static long CurrentMilliseconds
        {
            // Environment.TickCount is an int count of milliseconds since system start, widened
            // here to long.
            get { return Environment.TickCount; }
        }

        /// <summary>
        /// Resets the byte count once more than a second has passed.
        /// </summary>
        private void ResetLimit()
        {
            // Starts a new one-second window: with _start at 10,000 and the clock at 11,200 the
            // count is cleared and _start becomes 11,200; at 10,900 the window goes on.
            if (CurrentMilliseconds - _start > 1000)
            {
                _byteCount = 0;
                _start = CurrentMilliseconds;
            }
        }

        /// <summary>
        /// Slows the network transfer speed to within AVAILABLE_BANDWIDTH.
        /// </summary>
        private void Throttle(int bufferSizeInBytes)
        {
            //Ensure that the other thread won't change the value in the middle of the function.
            int availableBandwidth = Common.Systems.Configuration.System.BandwithUpload;
            // Bandwidth is in bytes per second, and zero or negative means no limit, so the method
            // returns without sleeping or counting.
            if (availableBandwidth <= 0 || bufferSizeInBytes <= 0)
                return;

            // The window is checked before the bytes are added, so a transfer after a quiet second
            // starts a fresh count.
            ResetLimit();
            _byteCount += bufferSizeInBytes;

            //Milliseconds in this window.
            var elapsedMilliseconds = CurrentMilliseconds - _start;
            // Right after a reset elapsed time is 0, so the first call in a window never sleeps.
            if (elapsedMilliseconds > 0)
            {
                //calculate the current bps
                if (_byteCount * 1000 / elapsedMilliseconds <= availableBandwidth)
                    return;

                //calculate the amount of time to sleep based on how much bytes we read.
                var sleepMilliseconds =
                    (int)(_byteCount * 1000 / availableBandwidth - elapsedMilliseconds);

                // For a 1,000,000 bytes per second limit, 500,000 bytes counted and 200 ms
                // elapsed: the rate 2,500,000 is over the limit, and the sleep is 500,000 * 1000 /
                // 1,000,000 - 200 = 300 ms.
                if (sleepMilliseconds <= 1)
                    return;

                // The sleep is cut into 100 slices of sleepMilliseconds / 100 with integer
                // division, so 300 ms sleeps 100 × 3 ms and 250 ms sleeps 100 × 2 = 200 ms.
                try
                {
                    for (int i = 0; i < 100; i++)
                    {
                        Thread.Sleep(sleepMilliseconds / 100);
                    }
                }
                catch (ThreadAbortException e)
                {
                    // The abort is logged here; the runtime raises ThreadAbortException again at
                    // the end of the catch block.
                    LogWriter.LogEntry(string.Format("Exception in HttpCommunication.Throttle: {0}", e.ToString()), LogDetailLevel.Verbose);
                }
                // The window resets before each count and after a sleep, each time only if more
                // than a second has passed since _start.
                ResetLimit();
            }
        }
        #endregion
    }
}
