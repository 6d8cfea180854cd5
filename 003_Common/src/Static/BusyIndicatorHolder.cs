/*
 * Keeps one BusyIndicator, created on first use, for the whole program; Click toggles its IsBusy
 * flag.
 */
namespace Common.Static
{
    public static class BusyIndicatorHolder
    {
        private static BusyIndicator _busyIndicator;

        public static BusyIndicator BusyIndicator
        {
            get
            {
                return _busyIndicator ?? (_busyIndicator = new BusyIndicator());
            }
        }

        public static void Click()
        {
            BusyIndicator.IsBusy = !BusyIndicator.IsBusy;
        }
    }
}
