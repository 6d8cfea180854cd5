/*
 * Four serializable string sets of file types and folders to include or exclude, with a ToString
 * that reports only whether each set is null and how many entries it has.
 */
using System;
using System.Collections.Generic;


namespace Common.Systems
{
    [Serializable]
    public class SystemWideSelections
    {
        public HashSet<string> IncludeFileTypes;
        public HashSet<string> ExcludeFileTypes;
        public HashSet<string> ExcludeFolders;
        public HashSet<string> ExcludeFoldersByName;

        /// <summary>
        /// Parts are joined by commas with no spaces, as in System Wide Selections:Include types
        /// count = 2,Exclude types = null, and so on.
        /// </summary>
        public override string ToString()
        {
            string ret = "System Wide Selections:";
            if (IncludeFileTypes == null)
                ret += "Include types = null,";
            else
                ret += "Include types count = " + IncludeFileTypes.Count + ",";

            if (ExcludeFileTypes == null)
                ret += "Exclude types = null,";
            else
                ret += "Exclude types count = " + ExcludeFileTypes.Count + ",";

            if(ExcludeFolders == null)
                ret += "Exclude folders = null,";
            else
                ret += "Exclude folders count = " + ExcludeFolders.Count + ",";

            if(ExcludeFoldersByName == null)
                ret += "Exclude foldernames = null";
            else
                ret += "Exclude foldernames count = " + ExcludeFoldersByName.Count;

            return ret;
        }
    }
}
