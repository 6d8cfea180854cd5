/*
 * Holds progress data for one file. TotalProgress is the integer average of the two percentage
 * parts: for example, 81 and 40 give 121 / 2 = 60.
 */
using System;

namespace Common
{
    public class FileProgress
    {
        public string FileName { get; set; }
        public DateTime StartDate { get; set; }
        public long Size { get; set; }
        public long RealSize { get; set; }
        public FileOperation Operation { get; set; }
        /// <summary>
        /// в процентах 0-100
        /// </summary>
        public long HandlingProgress { get; set; }
        /// <summary>
        /// в процентах 0-100
        /// </summary>
        public long BlocksProgress { get; set; }
        /// <summary>
        /// суммарный прогресс
        /// </summary>
        public long TotalProgress => (HandlingProgress + BlocksProgress) / 2;

        public FileProgress()
        {
            Size = 0;
            RealSize = 0;
            Operation = FileOperation.Start;
            HandlingProgress = 0;
            BlocksProgress = 0;
        }
    }
}
