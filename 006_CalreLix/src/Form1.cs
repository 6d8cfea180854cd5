/*
 * Shows a small progress window while a background worker checks a lock file every 100 ms. When
 * the file is gone, or once more than 1200 checks have passed and the file could be deleted, it
 * launches GarsalixBackupLaptop.exe from the program's own directory and exits. The worker reports
 * its check count as progress, and the UI thread moves the bar to match.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CalreLix
{
    public partial class Form1 : Form
    {
        private string lockFile;
        private string exeFile;
        private int _count;

        public Form1()
        {
            InitializeComponent();
        }

        public Form1(string[] args)
        {
            WriteToLog("Client part start");
            InitializeComponent();
            // args[1] is the lock file path, so this constructor needs at least two arguments or
            // the indexing throws.
            lockFile = args[1];
            exeFile = AppDomain.CurrentDomain.BaseDirectory + "\\GarsalixBackupLaptop.exe";

            var bw = new BackgroundWorker();
            bw.DoWork += BwOnDoWork;
            bw.ProgressChanged += BwOnProgressChanged;
            bw.WorkerReportsProgress = true;
            bw.RunWorkerAsync();
        }

        private void BwOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            // Clamped because the count keeps rising past Maximum (1200) when the timeout delete
            // fails, and a larger Value would throw.
            progressBar1.Value = Math.Min(progressChangedEventArgs.ProgressPercentage, progressBar1.Maximum);
        }

        private void BwOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            while (true)
            {
                System.Threading.Thread.Sleep(100);
                WriteToLog($"Client part. Wait {_count * 100}ms");
                _count++;
                // Timeout after 1200 checks, about 120 s. If the delete fails, the loop goes on
                // and tries the delete again on each later pass.
                if (_count > 1200 && DeleteExistingLockFile(lockFile))
                {
                    WriteToLog("Can not more wait. Start app");
                    startApp();
                    break;
                }
                (sender as BackgroundWorker).ReportProgress(_count);
                if (File.Exists(lockFile) == false)
                {
                    WriteToLog("Update finished start app");
                    startApp();
                    break;
                }
            }
        }

        private bool DeleteExistingLockFile(string existingLockFile)
        {
            try
            {
                if (File.Exists(existingLockFile))
                {
                    File.Delete(existingLockFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteToLog(ex);
                return false;
            }
        }

        private static void WriteToLog(string text)
        {
            Program.WriteToLog(text);
        }
        private static void WriteToLog(Exception ex)
        {
            Program.WriteToLog(ex);
        }
        void startApp()
        {
            Process.Start(new ProcessStartInfo { FileName = exeFile });
            // Launching first and then exiting leaves the new process running after this window
            // closes.
            Application.Exit();
        }

    }
}
