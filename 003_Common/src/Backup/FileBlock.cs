/*
 * Describes one block of a file by its length, offset and checksums, and converts it to and from a
 * colon-separated version-file line and a small JSON form. Blocks of 256 bytes or less store
 * Functions.HexStr of their raw bytes in place of hashes. Static helpers pick block sizes for a
 * stream and count its blocks. Two integers read near the block's start and end are stored
 * alongside the checksums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Common.Util;

namespace Common.Backup
{
    public class FileBlock
    {
        public string Checksum = string.Empty;
        public string SmallChecksum = string.Empty;
        public int FirstCheckInt;
        public int LastCheckInt;

        /// <summary>
        /// Index within the owning FilePart. It stays -1 until FilePart.ToVerFileString numbers the
        /// blocks or a line is parsed.
        /// </summary>
        public int Position = -1;

        public bool IsMissingBlock = false;

        private const int BlocksInFile = 100;

        public long Offset;

        private int _length;

        public FileBlock()
        {

        }

        /// <summary>
        /// The length is capped to a size tier by GetBlockSize. A length of 300000 gives Length
        /// 256000, so only the first 256000 bytes are hashed, while 5000 stays 5000.
        /// </summary>
        public FileBlock(byte[] buf, int offset, int length, long fullOffset)
        {
            Length = GetBlockSize(length);
            Offset = fullOffset;
            if (IsSmallBlock)
            {
                Checksum = Functions.HexStr(buf, offset, length);
                SmallChecksum = string.Empty;
            }
            else
            {
                FirstCheckInt = GetFirstCheckInt(buf, offset);
                LastCheckInt = GetLastCheckInt(buf, offset, Length);
                Checksum = Util.Functions.GetSHA256(buf, offset, Length);
                SmallChecksum = Util.Functions.GetMD5(buf, offset, Length);
            }
        }

        /// <summary>
        /// Setting Length also recomputes SizeClassName, so the parsers assign through this
        /// property and not the field.
        /// </summary>
        public int Length
        {
            get
            { 
                return _length;
            }
            set
            {
                _length = value;
                SizeClassName = GetSizeClassName(_length);
            }
        }
        public bool IsSmallBlock => Length <= 256;
        public int SizeClassName { get; private set; }

        /// <summary>
        /// Small blocks serialize as an empty object, so this form keeps neither their length nor
        /// their checksum.
        /// </summary>
        public string ToJSONString()
        {
            if (Length <= 256)
                return "{}";

            return "{" + string.Format("\"size\": {0}, \"checksum\":\"{1}\"", Length, Checksum) + "}"; 

        }
        /// <summary>
        /// A leading 2 marks the line as a block record, followed by Position, Checksum, Length,
        /// SmallChecksum, FirstCheckInt and LastCheckInt.
        /// </summary>
        public string ToVerFileString()
        {
            return string.Format("2:{0}:{1}:{2}:{3}:{4}:{5}", Position, Checksum, Length, SmallChecksum, FirstCheckInt, LastCheckInt);
        }

        /// <summary>
        /// Returns null for a line not tagged 2 or with an unreadable Position or Length. The two
        /// check integers are read only when the line has more than five fields, and stay 0 if they
        /// don't parse.
        /// </summary>
        public static FileBlock FromVerFileString(string verFileLine)
        {
            if (verFileLine[0] != '2')
                return null;

            var parts = verFileLine.Trim().Split(':');
            if (parts[0] != "2")
                return null;
            var fp = new FileBlock();

            if (!int.TryParse(parts[1], out var val))
                return null;
            fp.Position = val;

            if (!int.TryParse(parts[3], out var i))
            {
                return null;
            }
            fp.Checksum = parts[2];
            fp.Length = i;
            fp.SmallChecksum = parts[4];
            if (parts.Length > 5)
            {
                int.TryParse(parts[5], out fp.FirstCheckInt);
                int.TryParse(parts[6], out fp.LastCheckInt);
            }

            return fp;
        }

        /// <summary>
        /// Parses by hand: it strips spaces, commas and braces from both ends, splits on commas,
        /// then splits each pair on ':'. Only size and checksum are read and other keys are
        /// ignored. An unparseable size gives Length 0.
        /// </summary>
        public static FileBlock FromJSONString(string json)
        {
            var fp = new FileBlock();

            var elements = json.Trim(new char[] { ' ', ',', '{', '}' }).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var valsList = elements.Select(element => element.Trim().Split(':'));
            foreach (var vals in valsList)
            {
                switch (vals[0].Trim(new char[] { ' ', '"' }))
                {
                    case "size":
                        int.TryParse(vals[1].Trim(), out var i);
                        fp.Length = i;
                        break;
                    case "checksum":
                        fp.Checksum = vals[1].Trim(new char[] { ' ', '"' });
                        break;
                }
            }

            return fp;
        }

        public static List<FileBlock> FromJSONToArray(string json)
        {
            var result = new List<FileBlock>();
            // Every array element must be a JSON object, since the foreach casts each one to
            // JObject.
            var array = Newtonsoft.Json.Linq.JArray.Parse(json);
            if (array == null || array.Count <= 0) return result;
            foreach (JObject jObject in array)
            {
                var fp = new FileBlock();
                var i = 0;
                JsonHelper.parseJObjectItem(jObject, "size", ref i);
                fp.Length = i;
                JsonHelper.parseJObjectItem(jObject, "checksum", ref fp.Checksum);
                result.Add(fp);
            }
            return result;
        }

        public bool Equals(object obj)
        {
            if (!(obj is FileBlock fb))
                return false;

            // Two blocks match only when their length and both checksums are equal. The check
            // integers and Position are not compared.
            return Length == fb.Length && SmallChecksum.Equals(fb.SmallChecksum) && Checksum.Equals(fb.Checksum);
        }

        private static int GetBlockSize(long length)
        {
            if (length >= 2048000)
                return 2048000;

            if (length >= 1024000)
                return 1024000;

            if (length >= 256000)
                return 256000;

            return (int)length;
        }

        /// <summary>
        /// Maps a length to a size class. 256 or less gives -1, anything below 4000 gives 0, and an
        /// exact tier such as 256000 gives 256. Any other length, such as 5000, gives -1.
        /// </summary>
        private static int GetSizeClassName(int length)
        {
            if (length <= 256)
                return -1;

            if (length < 4000)
                return 0;

            switch(length)
            {
                case 4000:
                case 8000:
                case 16000:
                case 32000:
                case 64000:
                case 128000:
                case 256000:
                case 512000:
                case 1024000:
                case 2048000:
                    return length / 1000;
            }

            return -1;
        }

        /// <summary>
        /// Aims at about 100 blocks per stream, rounded to one of three sizes. A 150000000-byte
        /// stream gives 1500000 per block, which becomes 1024000. Anything under 102400000 bytes
        /// gets 256000.
        /// </summary>
        public static int GetOptimumBlockSize(long streamLength)
        {
            var res = streamLength / BlocksInFile;
            if (res >= 2048000)
                return 2048000;

            if (res >= 1024000)
                return 1024000;

            return 256000;
        }

        /// <summary>
        /// Reads the integer starting 8 bytes before the block's end. Returns 0 when fewer than 8
        /// bytes remain in buf past offset.
        /// </summary>
        public static int GetLastCheckInt(byte[] buf, int offset, int length)
        {
            if ((buf.Length - offset) < 8)
                return 0;

            var res = GetIntFromBytes(buf, offset + length - 8);
            return res;
        }

        /// <summary>
        /// Reads the integer at bytes 4 to 7 of the block, or returns 0 under the same 8-byte rule.
        /// </summary>
        public static int GetFirstCheckInt(byte[] buf, int offset)
        {
            if ((buf.Length - offset) < 8)
                return 0;

            var res = GetIntFromBytes(buf, offset + 4);
            return res;
        }

        /// <summary>
        /// Falls back to a 16-bit value or a single byte near the end of buf. BitConverter reads in
        /// the machine's byte order.
        /// </summary>
        private static int GetIntFromBytes(byte[] buf, int offset)
        {
            if (buf.Length >= offset + 4)
                return BitConverter.ToInt32(buf, offset);

            if (buf.Length >= offset + 2)
                return BitConverter.ToInt16(buf, offset);

            return buf[offset];
        }

        /// <summary>
        /// Streams up to 1024000 bytes count as 4 blocks. Larger ones count whole blocks of the
        /// optimum size plus the count for the remainder. For 3000000 bytes the size is 256000,
        /// giving 11 blocks and a remainder of 184000, which adds 4, for 15 in all.
        /// </summary>
        public static int GetBlocksCount(long streamLength)
        {
            if (streamLength <= 1024000)
                return 4;

            var optimumBlockSize = GetOptimumBlockSize(streamLength);
            return (int)(streamLength / optimumBlockSize + GetBlocksCount(streamLength % optimumBlockSize));
        }
    }
}
