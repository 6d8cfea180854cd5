/*
 * Builds display data for one file from a '/'-separated path and a byte size: name, folder,
 * 70-character shortened forms, formatted size and uppercase extension.
 */
using System;
using System.Linq;

namespace Common.FileOperations
{
    public class FilesStat
    {
        public string FullName { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Size { get; set; }

        public string ShortName { get; set; }

        public string ShortPath { get; set; }

        public string ImagePath { get; set; }

        public string Extension { get; set; }

        public string ShortError { get; set; }

        public string Error { get; set; }

        public bool IsSelect { get; set; }

        public FilesStat(string file, long size)
        {
            this.FullName = file;
            // Only '/' separates, so a backslash path becomes its own Name.
            Name = file.Split('/').LastOrDefault();
            // A path ending in '/' gives an empty Name, and every field but FullName stays null.
            if (string.IsNullOrEmpty(Name))
            {
                return;
             }
            if (Name != null)
            {
                // Only the trailing Name is removed from the path.
                Path = file.Substring(0, file.Length - Name.Length);

                // An 85-character name becomes its first 70 characters plus "...", 73 in all.
                if (Name.Length > 70)
                    ShortName = Name.Substring(0, 70) + "...";
                else
                    ShortName = Name;

                if (Path.Length > 70)
                {
                    ShortPath = Path.Substring(0, 70) + "...";
                }
                else
                    ShortPath = Path;

                Size = Util.Functions.FormatSize(size);

                // "a.tar.gz" gives "GZ"; a name with no dot yields the whole name uppercased.
                string ext = Name.Split('.').LastOrDefault();

                if(ext != null)
                {
                    Extension = ext.ToUpper();
                }
            }
        }
    }
}
