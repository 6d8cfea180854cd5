/*
 * Only Off 0, Continuous 1 and Daily 3 are distinct, and the aliases rename these, so no member is
 * 2.
 */
namespace Common.Util
{
    public enum BackupTimingType
    {
        Off = 0,
        Continuous = 1,
        Daily = 3,
        None = Off,
        Regular = Continuous,
        Permanent = Continuous,
        Timed = Daily
    }
}
