namespace Common.Util
{
    /// <summary>
    /// A mapped network drive: its root ("Z:\") and the share it maps ("\\server\share").
    /// </summary>
    public class NetworkDrive
    {
        public string DiskName;
        public string UNCPath;

        public NetworkDrive(string diskName, string uncPath)
        {
            DiskName = diskName;
            UNCPath = uncPath;
        }
    }
}
