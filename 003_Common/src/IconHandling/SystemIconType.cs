/*
 * Icon codes with explicit values, where NetworkHardDrive takes 9 by following HardDrive's 8.
 */
namespace Common.IconHandling
{
    public enum SystemIconType
    {
        Default,
        Folder = 4,
        HardDrive = 8,
        NetworkHardDrive,
        MyDocuments = 128,
        Favorites = 43,
        Desktop = 34,
        Trash = 31,
        File = 258
    }
}
