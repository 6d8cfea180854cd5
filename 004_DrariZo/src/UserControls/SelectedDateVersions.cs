/*
 * Holds a version number with its date and a checked flag.
 */
using System;

namespace DrariZo.UserControls
{
    public class SelectedDateVersions
    {
        public int Version { get; set; }
        public DateTime Date { get; set; }
        public bool IsChecked { get; set; }
    }
}
