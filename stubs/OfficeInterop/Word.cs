// Stand-in for the Word COM interop (Microsoft.Office.Interop.Word), which is not served here.
// The client only reads and sets Word's save interval. Word is a host program, so this creates
// no COM object: it holds the value it is given, for the whole process, as Word keeps its own
// settings. The starting value is Word's default (10 minutes).
namespace Microsoft.Office.Interop.Word
{
    public interface Application
    {
        Options Options { get; }
    }

    public class ApplicationClass : Application
    {
        private static readonly Options options = new Options();

        public Options Options
        {
            get { return options; }
        }
    }

    public class Options
    {
        /// <summary>
        /// Minutes between AutoRecover saves.
        /// </summary>
        public int SaveInterval { get; set; } = 10;
    }
}
