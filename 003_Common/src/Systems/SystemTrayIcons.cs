/*
 * Tray icon states 0 to 5. Main and Normal equal 0, Max equals 1 and Preparing equals 2.
 */
namespace Common.Systems
{
    public enum SystemTrayIcons
    {
        NormalConnectionOk = 0,
        BackupOngoing = 1,
        RecoveryOngoing = 2,
        Warning = 3,
        Error = 4,
        Colored = 5,
        Main = NormalConnectionOk,
        Normal = NormalConnectionOk,
        Max = BackupOngoing,
        Preparing = RecoveryOngoing,
    }
}
