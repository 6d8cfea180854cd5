// Stand-in for the Excel COM interop (Microsoft.Office.Interop.Excel), which is not served here.
// The client only reads and sets Excel's AutoRecover options. Excel is a host program, so this
// creates no COM object: it holds the values it is given, for the whole process, as Excel keeps
// its own settings. The starting values are Excel's defaults (enabled, every 10 minutes).
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        AutoRecover AutoRecover { get; }
    }

    public class ApplicationClass : Application
    {
        private static readonly AutoRecover autoRecover = new AutoRecover();

        public AutoRecover AutoRecover
        {
            get { return autoRecover; }
        }
    }

    public class AutoRecover
    {
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Minutes between AutoRecover saves.
        /// </summary>
        public int Time { get; set; } = 10;
    }
}
