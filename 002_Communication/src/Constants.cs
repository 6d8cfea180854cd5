/*
 * Enumerations shared by the communication layer for request kinds, settings kinds and
 * registration results.
 */
namespace Communication {
    public enum RequestType {
        Register,
        RegisterSilent,
        RegisterAD,
        RegisterDevice,
        RenameDevice,
        ForgotPassword,
        GetUserDetails,
        Authorize,
        Ping,
        GetSpeedLimit,
        SaveSettings,
        LoadSettings,
        GetStatisticByCategories,
        BackupUploadFileVersion,
        UploadDataBlock,
        UploadDataBlocks,
        BackupGetFileVersion,
        GetDataBlock,
        CheckBlock,
        DeleteFile,
        UnDeleteFile,
        GetTop10,
        GetFolder,
        GetFolderByPage,
        GetFilesList,
        DownloadUpdate,
        CheckVersion,
        GetSupportInfo,
        SendStatus,
        SendSerialNumbers,
        SendLogs

    }

    public enum ServerSettingsType {
        ClientFull,
        Client,
        Backup,
        Exclusions,
        /// <summary>
        /// PlacesSelection is an alias with the same value as Exclusions, so the two can't be told
        /// apart at run time.
        /// </summary>
        PlacesSelection = Exclusions
    }

    public enum StatusRegisterUser {
        OK,
        ServerOff,
        Error,
        WrongPas,
        PasswordEmpty,
        LicenseFull,
        LicenseExpired,
        InstallationIdentifyUsed,
        Empty,
        /// <summary>
        /// These aliases share values with OK, ServerOff and LicenseFull, so a switch or comparison
        /// treats each pair as the same status.
        /// </summary>
        InstallationIdentifyFailed = OK,
        ServerFail = ServerOff,
        NoRoomForEndpointInstallationInLicense = LicenseFull
    }
}
