/*
 * Builds the query-string fragment for each kind of client HTTP request and maps file extensions
 * to MIME type strings. GetHttpRequest chooses a request keyword for the RequestType, optionally
 * URL-encodes the single extra argument, and puts a guid parameter built from the client id in
 * front unless that request type clears it. GetMimeType lowercases the extension and falls back to
 * a generic binary type. Both methods are static and share no state.
 */
using Common.Util;
using System;

namespace Communication
{
    public static class CommunicationParameters
    {
        /// <summary>
        /// Returns guid + rt, so the request's fragment is glued directly to
        /// "guid=&lt;clientId&gt;". For example, GetFolder with clientId "abc" gives
        /// "guid=abc&amp;request=get_folder", while Ping gives just "request=ping".
        /// </summary>
        public static string GetHttpRequest(RequestType action, string additionalInfo, bool encode, string clientId)
        {
            string guid = "guid=" + clientId;
            string s = string.Empty;

            // A null or empty additionalInfo leaves s empty, so Register then yields
            // "request=register&username=" with no value.
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                // Only additionalInfo is encoded; clientId is always inserted as given, both in
                // guid and in RegisterDevice.
                s = encode ? Functions.UrlEncode(additionalInfo) : additionalInfo;
            }

            string rt;

            switch (action)
            {
                case RequestType.Ping:
                    // Cases that blank guid send no client id, and their fragments start without
                    // '&' so the result does not begin with a stray separator.
                    guid = "";
                    rt = "request=ping";
                    break;

                case RequestType.Register:
                    guid = "";
                    rt = "request=register&username=" + s;
                    break;

                case RequestType.RegisterSilent:
                    guid = "";
                    rt = "request=register_silent&license=" + s;
                    break;

                case RequestType.RegisterAD:
                    guid = "";
                    rt = "request=register_aduser&name=" + s;
                    break;

                case RequestType.RegisterDevice:
                    guid = "";
                    // The client id goes into its own clientId parameter here because guid has
                    // been cleared.
                    rt = "request=register_device&clientId=" + clientId + "&device=" + s;
                    break;

                case RequestType.RenameDevice:
                    // Fragments that keep guid start with '&' to separate it from the guid value.
                    rt = "&request=rename_device&name=" + s;
                    break;

                case RequestType.ForgotPassword:
                    guid = "";
                    rt = "request=forgot_pas&user=" + s;
                    break;

                case RequestType.GetUserDetails:
                    rt = "&request=get_account";
                    break;

                case RequestType.Authorize:
                    guid = string.Empty;
                    rt = "request=auth";
                    break;

                case RequestType.GetSpeedLimit:
                    rt = "&request=get_speed";
                    break;

                case RequestType.SaveSettings:
                    rt = "&request=save_settings&data=" + s;
                    break;

                case RequestType.LoadSettings:
                    rt = "&request=load_settings&type=" + s;
                    break;

                case RequestType.GetFolder:
                    rt = "&request=get_folder";
                    break;

                case RequestType.GetFolderByPage:
                    rt = "&request=get_folder_page";
                    break;

                case RequestType.GetFilesList:
                    rt = "&request=get_files_list";
                    break;

                case RequestType.UploadDataBlock:
                    // This fragment ends in an open "size=" parameter, so the returned string is
                    // only complete once a size value is appended; BackupGetFileVersion and
                    // GetDataBlock end the same way.
                    rt = "&request=upload_block&name=" + s + "&size=";
                    break;

                case RequestType.UploadDataBlocks:
                    rt = "&request=upload_blocks";
                    break;

                case RequestType.BackupUploadFileVersion:
                    rt = "&request=upload_ver";
                    break;

                case RequestType.BackupGetFileVersion:
                    rt = "&request=get_ver&file=" + s + "&version=";
                    break;

                case RequestType.GetDataBlock:
                    rt = "&request=get_block&checksum=" + s + "&size=";
                    break;

                case RequestType.CheckBlock:
                    rt = "&request=check_block";
                    break;

                case RequestType.DeleteFile:
                    rt = "&request=delete&immediately=" + s;
                    break;

                case RequestType.UnDeleteFile:
                    rt = "&request=undelete";
                    break;

                case RequestType.GetTop10:
                    rt = "&request=get_top10&category=" + s;
                    break;

                case RequestType.GetStatisticByCategories:
                    rt = "&request=get_statistic_by_categories";
                    break;

                case RequestType.DownloadUpdate:
                    rt = "&request=download_update";
                    break;

                case RequestType.CheckVersion:
                    rt = "&request=check_version";
                    break;

                case RequestType.GetSupportInfo:
                    rt = "&request=get_support_info";
                    break;

                case RequestType.SendStatus:
                    rt = "&request=status&type=" + s;
                    break;

                case RequestType.SendSerialNumbers:
                    // s follows the '&' directly, so it is sent as raw parameter text rather than
                    // as the value of a named key.
                    rt = "&request=send_serial_numbers&" + s;
                    break;

                case RequestType.SendLogs:
                    rt = "&request=send_logs";
                    break;

                default:
                    // Any RequestType value not listed above throws a plain Exception naming the
                    // action, so adding an enum member requires a matching case here.
                    throw new Exception("Invalid target in GetHttpRequest: " + action);
            }
            return guid + rt;
        }

        public static string GetMimeType(string extension)
        {
            // The extension must include its leading dot, since ".PDF" matches but "pdf" falls to
            // the default; a null extension throws on ToLower.
            switch (extension.ToLower())
            {
                case ".xml": return "text/xml";
                case ".txt": return "text/plain";
                case ".rtf": return "application/rtf";
                case ".gif": return "image/gif";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".tiff": return "image/tiff";
                case ".pdf": return "application/pdf";
                case ".doc":
                case ".docx":
                case ".ppt":
                // All four of these extensions share one type; ".docx" is included but ".pptx" and
                // ".xlsx" are not, so they reach the default.
                case ".xls": return "text/richtext";
                case ".zip": return "application/zip";
                // Any unlisted extension, including ".png" and the empty string, is reported as
                // generic binary data.
                default: return "application/octet-stream";
            }
        }
    }
}
