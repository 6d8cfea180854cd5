/*
 * Records one file with its path, retry count, error, length and backup flag, formatted as
 * "|"-separated text by ToString and ToShortString.
 */
namespace Common.Backup
{
    public class ChangedFile
    {
        public string Path;
        public int TryCount;
        public string Error;

        public long Length;

        public bool OnBackup;

        public new string ToString()
        {
            return string.Format("{0}|{1}|{2}", Path, TryCount, Error);
        }

        internal string ToShortString()
        {
            return string.Format("{0}|{1}", Path, "Backup");
        }
    }
}
