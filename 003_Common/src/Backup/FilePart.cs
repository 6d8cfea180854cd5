/*
 * Names one part of a file and its length, and writes it as version-file text: a line tagged 1
 * followed by one line per FileBlock. FromVerFileString reads only that header line, so the caller
 * adds the blocks.
 */
using Common.Util;
using System;
using System.Collections.Generic;
using System.Text;

namespace Common.Backup
{
    public class FilePart
    {
        public string PartName = string.Empty;
        public long Length;
        public List<FileBlock> FileBlocks = new List<FileBlock>();

        /// <summary>
        /// Renumbers each block's Position to its index while writing. When FileBlocks is null,
        /// only the header comes back, without a line break.
        /// </summary>
        public string ToVerFileString()
        {
            var sb = new StringBuilder();
            var result = string.Format("1|{0}|{1}", PartName, Length);
            if(FileBlocks == null)
            {
                return result;
            }
            sb.AppendLine(result);
            if (FileBlocks != null)
            {
                for (var i = 0; i < FileBlocks.Count; i++)
                {
                    FileBlocks[i].Position = i;
                    sb.AppendLine(FileBlocks[i].ToVerFileString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for an empty line or one not tagged 1. A length that doesn't parse stays 0.
        /// </summary>
        public static FilePart FromVerFileString(string verFileLine)
        {
            if (verFileLine.Length == 0 || verFileLine[0] != '1')
                return null;

            var els = verFileLine.Trim().Split('|');
            var fp = new FilePart { PartName = els[1] };
            if (long.TryParse(els[2], out var l))
                fp.Length = l;
            if (fp.FileBlocks == null)
                fp.FileBlocks = new List<FileBlock>();

            return fp;
        }
    }
}
