/*
 * Finds the file position and length of each stream body longer than 4000 bytes in a PDF, and also
 * hashes a directory's files with SHA-256 and offers small byte and hex helpers.
 * ListOfPositionsAndLengths walks the cross-reference tables in two passes, the first from an
 * "xref" near the file start and the second from the table named near the file end. Each pass
 * collects object offsets from every table and follows each trailer's Prev value to the next
 * table. Those offsets split the file into segments, and each segment is scanned for stream
 * keywords. A stream's data start and length come from its Length entry or, failing that, from the
 * last endstream marker. All parsing is byte-level pattern search over buffers read from the
 * caller's stream.
 */
namespace Backup
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Common.Logger;

    internal static class PdfHelper
    {
        private static readonly byte[] Stream = { 0x73, 0x74, 0x72, 0x65, 0x61, 0x6D };                           //stream
        private static readonly byte[] endstream = { 0x65, 0x6E, 0x64, 0x73, 0x74, 0x72, 0x65, 0x61, 0x6D };     // endstream
        /// <summary>
        /// IndexOfSubArrayReverse matches this from the final 'm' backward, so a hit gives the
        /// index of the last byte of the keyword, not its first.
        /// </summary>
        private static readonly byte[] endstream_reverse = { 0x6D, 0x61, 0x65, 0x72, 0x74, 0x73, 0x64, 0x6E, 0x65 };  //    maertsdne
        /// <summary>
        /// A reverse match of this returns the index of the space after the Length key, which is
        /// where the number parser starts.
        /// </summary>
        private static readonly byte[] length_reverse = { 0x20, 0x68, 0x74, 0x67, 0x6E, 0x65, 0x4C };           // _htgneL
        /// <summary>
        /// Largest read window in bytes (6,000 × 1024) used when pulling cross-reference data into
        /// memory.
        /// </summary>
        private const int Maxblocksize = 6144000;
        /// <summary>
        /// Has three roles in ListOfPositionsAndLengths: the minimum stream length reported, the
        /// minimum segment size scanned, and the step by which a trailer search window grows.
        /// </summary>
        private const int Filesize = 4000;
        /// <summary>
        /// Bytes that end a Length number; the space counts only when it is not the first byte
        /// examined, since parsing starts on the space after the key.
        /// </summary>
        private const byte length_end1 = 0x3E;                           //  >
        private const byte length_end2 = 0x2F;                           //  /
        private const byte length_end3 = 0x20;                           //  space

        /// <summary>
        /// CrossReferenceTableIsLast compares only the first four bytes of this, but the full form
        /// with its space is used when locating the offset that follows it.
        /// </summary>
        private static readonly byte[] PREVarray = { 0x50, 0x72, 0x65, 0x76, 0x20 };                           //  Prev
        private static byte[] prev_reverse = { 0x20, 0x76, 0x65, 0x72, 0x50 };                                 //   verP
        /// <summary>
        /// Terminators for the Prev offset, handled the same way as the Length terminators.
        /// </summary>
        private const byte PREV_end1 = 0x3E;                           //  >
        private const byte PREV_end2 = 0x2F;                           //  /
        private const byte PREV_end3 = 0x20;

        private static readonly byte[] trailer = { 0x74, 0x72, 0x61, 0x69, 0x6C, 0x65, 0x72 };                  // trailer
        private static byte[] trailer_reverse = { 0x72, 0x65, 0x6C, 0x69, 0x61, 0x72, 0x74 };                  // reliart

        private static readonly byte[] xref = { 0x78, 0x72, 0x65, 0x66 };                                   // xref
        private static readonly byte[] xref_reverse = { 0x66, 0x65, 0x72, 0x78 };                              // ferx

        /// <summary>
        /// Line-end bytes counted around stream data to find where the data begins and ends.
        /// </summary>
        private const byte Streamend1 = 0x0A;                          // \n
        private const byte Streamend2 = 0x0D;                          // \r

        /// <summary>
        /// Naive forward search: returns the first index at or after startPosition where every byte
        /// of array2 follows, or -1. Bytes that would lie past the end of array1 are not counted,
        /// so a partial match at the tail never succeeds. A negative startPosition is treated as 0.
        /// </summary>
        private static int IndexOfSubArray(byte[] array1, byte[] array2, int startPosition)
        {
            for (int i = Math.Max(startPosition, 0); i < array1.Length; i++)
            {
                int match = 0;
                if (array1[i] == array2[0])
                {
                    match++;
                    for (int j = 1; j < array2.Length; j++)
                    {
                        if (i + j < array1.Length && array1[i + j] == array2[j])
                        {
                            match++;
                        }
                    }
                }
                if (match == array2.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Backward search where array2 is the pattern written back to front: at each i it compares
        /// array2[j] with array1[i - j], so the returned index is the position of the pattern's
        /// last byte in forward order. Scanning starts at startPosition, clamped to the last index,
        /// and stops before index 0, returning -1 when nothing matches. Example: "xref" at
        /// 100..103, sought by its reversed form, returns 103.
        /// </summary>
        private static int IndexOfSubArrayReverse(byte[] array1, byte[] array2, int startPosition)
        {
            for (int i = Math.Min(startPosition, array1.Length - 1); i > 0; i--)
            {
                int match = 0;
                if (array1[i] == array2[0])
                {
                    match++;
                    for (int j = 1; j < array2.Length; j++)
                    {
                        if (j <= i && i + j < array1.Length && array1[i - j] == array2[j])
                        {
                            match++;
                        }
                    }
                }
                if (match == array2.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Parses a decimal number that starts one byte after startPosition and runs up to the
        /// first byte1 or byte2, or up to byte3 if that is not at startPosition itself. Example:
        /// with startPosition on the space in "Length 1234&gt;", i stops at '&gt;' and the text
        /// "1234" gives 1234. Text that is not a number makes Convert.ToInt32 throw, and reaching
        /// the end without a terminator returns -1.
        /// </summary>
        private static int IndexOfSubArrayForEndingBytes(byte[] array1, byte byte1, byte byte2, byte byte3, int startPosition)
        {
            int k = -1;
            for (int i = startPosition; i < array1.Length; i++)
            {
                if (array1[i] == byte1 || array1[i] == byte2 || (array1[i] == byte3 && i != startPosition))
                {
                    byte[] array2 = new byte[i - 1 - startPosition];
                    Array.Copy(array1, startPosition + 1, array2, 0, i - 1 - startPosition);
                    k = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(array2));
                }
                if (k != -1)
                {
                    return k;
                }
            }
            return -1;
        }

        /// <summary>
        /// Counts how many of the two bytes right after the six-byte stream keyword are CR or LF,
        /// so "stream\r\n" gives 2 and "stream\n" followed by data gives 1; the result is the gap
        /// between the keyword and the data.
        /// </summary>
        private static int CountOfBytesStreamNewLine(byte[] array1, int startIndex)
        {
            int i = 0;
            for (int k = startIndex + 6; k < startIndex + 8 && k < array1.Length; k++)
            {
                if (array1[k] == Streamend1 || array1[k] == Streamend2)
                {
                    i++;
                }
            }
            return i;
        }

        /// <summary>
        /// Counts CR or LF bytes among the two that directly follow length bytes of stream data,
        /// where the data begins at startIndex + 6 + snl. The window is clipped to the array end
        /// and a negative start is raised to 0. Used both to measure the gap before endstream and
        /// to correct a length derived from the endstream position.
        /// </summary>
        private static int CountOfBytesEndStreamNewLine(byte[] array1, int startIndex, int snl, int length)
        {
            int i = 0;
            long k = startIndex + Stream.Length + snl + length + 2;
            if (array1.Length < k)
            {
                k = array1.Length;
            }
            for (int n = Math.Max(startIndex + Stream.Length + snl + length, 0); n < k; n++)
            {
                if (array1[n] == Streamend1 || array1[n] == Streamend2)
                {
                    i++;
                }
            }
            return i;
        }
        /// <summary>
        /// Extracts byte offsets from cross-reference text: each run of exactly ten non-whitespace
        /// bytes (LF, CR and space count as whitespace) is read as a decimal number by ArrayToInt.
        /// In an entry such as "0000000017 00000 n" this yields 17, while the five-digit generation
        /// number and the flag never reach ten. A longer run yields only its first ten bytes, and
        /// an all-zero offset gives 0, which the caller drops.
        /// </summary>
        private static IEnumerable<long> GetListOfOffsetsFromCrossReferenceTable(byte[] table)
        {
            List<long> result = new List<long>();
            byte[] buffor = new byte[10];
            int i = 0;
            int n = 0;
            foreach (byte b in table)
            {
                if (b == 0x0A || b == 0x0D || b == 0x20)
                {
                    i = 0;
                }
                else
                {
                    i++;
                }

                if (i == 10)
                {
                    Array.Copy(table, n - 9, buffor, 0, 10);
                    result.Add(ArrayToInt(buffor));
                }
                n++;
            }
            return result;
        }
        /// <summary>
        /// Decides whether the trailer after startPosition ends the chain. It finds the "Size "
        /// key, then scans forward and returns false if "Prev" appears before the "&gt;&gt;" that
        /// closes the dictionary, or true if "&gt;&gt;" comes first. Without a "Size " key it
        /// returns false, which sends callers looking for a Prev offset.
        /// </summary>
        private static bool CrossReferenceTableIsLast(byte[] table, int startPosition)
        {
            byte[] Size = { 0x53, 0x69, 0x7a, 0x65, 0x20 };    // Size
            long index = IndexOfSubArray(table, Size, startPosition);
            if (index != -1)
            {
                for (long i = index; i < table.Length - 3; i++)
                {
                    if (table[i] == PREVarray[0] && table[i + 1] == PREVarray[1] && table[i + 2] == PREVarray[2] && table[i + 3] == PREVarray[3])
                    {
                        return false;
                    }
                    if (table[i] == 0x3E && table[i + 1] == 0x3E)   //   > >
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Tells a direct Length value from an indirect one: scanning forward, a '&gt;' or '/'
        /// before any 'R' means a plain number, while an 'R' first means a reference such as "12 0
        /// R", whose digits are not the byte count. Reaching the end returns false.
        /// </summary>
        private static bool LengthIsCorrect(byte[] array, int startPosition)
        {
            for (int i = startPosition; i < array.Length; i++)
            {
                if (array[i] == 0x3E || array[i] == 0x2F)  // '>' or '/'
                {
                    return true;
                }
                if (array[i] == 0x52)  // 'R'
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Turns hex text into bytes two characters at a time after dropping dashes, so "0A-FF"
        /// gives {0x0A, 0xFF}; an odd trailing character is ignored and non-hex characters make
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Replace("-", "");
            byte[] raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return raw;
        }
        private static string HexStr(byte[] p)
        {
            return HexStr(p, 0, p.Length);
        }

        /// <summary>
        /// BitConverter.ToString joins bytes with dashes, so removing them gives plain uppercase
        /// hex, for example "0AFF".
        /// </summary>
        private static string HexStr(byte[] p, int offset, int length)
        {
            return BitConverter.ToString(p, offset, length).Replace("-", String.Empty);
        }
        /// <summary>
        /// Reads ASCII digits as a decimal number, accumulating from the last byte with a place
        /// value that grows tenfold each step, so "0000000123" gives 123. Bytes are not checked, so
        /// a non-digit adds its distance from '0' times its place value.
        /// </summary>
        private static long ArrayToInt(byte[] array)
        {
            int q = 1;
            long value = 0;
            for (int i = 1; i <= array.Length; i++)
            {
                value += (array[array.Length - i] - 48) * q;
                q *= 10;
            }
            return value;
        }
        /// <summary>
        /// Hashes each file directly inside path (subdirectories are not searched) with SHA-256 and
        /// returns lines of the form "name: HEX". Files are opened with FileShare.ReadWrite, so
        /// files that others hold open for writing can still be read. A missing directory or an I/O
        /// error is logged and the lines gathered so far are returned; other exceptions propagate.
        /// </summary>
        public static List<string> ComputeHash(string path)
        {
            List<string> s = new List<string>();
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] files = dir.GetFiles();
                System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
                foreach (FileInfo file in files)
                {
                    using (FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileStream.Position = 0;
                        byte[] hashValue = sha256.ComputeHash(fileStream);
                        s.Add(file.Name + ": " + HexStr(hashValue));
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                // DirectoryNotFoundException derives from IOException, so its catch has to come
                // before the general one to be reached.
                LogWriter.LogEntry(string.Format("Exception in PDFHelper.RestoreSettings - DirectoryNotFoundException: {0}", ex.ToString()), Common.Logger.LogDetailLevel.Low);
            }
            catch (IOException ex)
            {
                LogWriter.LogEntry(string.Format("Exception in PDFHelper.RestoreSettings - IOException: {0}", ex.ToString()), Common.Logger.LogDetailLevel.Low);
            }
            return s;
        }

        /// <summary>
        /// Strips trailing zero bytes but always keeps the first byte: {1,2,0,0} gives {1,2},
        /// {0,0,0} gives {0}, and an empty array gives an empty array.
        /// </summary>
        public static byte[] Decode(byte[] packet)
        {
            int last = packet.Length - 1;
            while (last > 0 && packet[last] == 0)
            {
                last--;
            }
            byte[] finalpacket = new byte[last + 1];
            System.Array.Copy(packet, finalpacket, last + 1);
            return finalpacket;
        }

        /// <summary>
        /// Returns file positions and lengths of stream bodies over 4000 bytes, or null once a
        /// trailer search has widened past 1,000,000 extra bytes. Offsets from the cross-reference
        /// tables split the file into segments, and streams are sought only in segments of at least
        /// 4000 bytes. The position of fs is moved throughout.
        /// </summary>
        public static List<PdfBlock> ListOfPositionsAndLengths(Stream fs)
        {
            if (fs == null)
            {
                throw new ArgumentNullException("fs");
            }

            List<PdfBlock> resultList = new List<PdfBlock>();
            // tempResult gathers object offsets from every table read; trailers records visited
            // table positions, which guards against loops in the Prev chain and later adds segment
            // boundaries.
            List<long> tempResult = new List<long>();
            long nextPosition = -1;
            // Extra bytes added to the read window whenever no trailer keyword is found; it is
            // never reset, so a widening carries over to later reads in both passes.
            int countToRead2 = 0;
            int CountToRead = Backup.PdfHelper.Maxblocksize;
            int count = PdfHelper.Maxblocksize;
            int prevIndex = -1;
            int indexOfEndStream = -1;
            int indexOfXref = -1;
            byte[] buffer = new byte[PdfHelper.Maxblocksize];
            byte[] buffer2 = new byte[200];
            List<long> trailers = new List<long>();

            // Phase one: an "xref" within the first 200 bytes marks a table at the start of the
            // file, which is followed before the tables named at the end.
            CountToRead = 200;
            fs.Position = 0;
            BufferedStream bs2 = new BufferedStream(fs, CountToRead);
            bs2.Read(buffer2, 0, CountToRead);
            indexOfXref = Backup.PdfHelper.IndexOfSubArray(buffer2, Backup.PdfHelper.xref, 0);
            if (indexOfXref != -1)
            {
                trailers.Add(indexOfXref);
                while (true)
                {
                    CountToRead = PdfHelper.Maxblocksize;
                    if (nextPosition == -1)
                    {
                        fs.Position = 0;

                        if (fs.Length - 1 < CountToRead)
                        {
                            CountToRead = Convert.ToInt32((fs.Length - 1));
                            count = CountToRead;

                            buffer = new byte[CountToRead];
                        }

                        BufferedStream bs = new BufferedStream(fs, CountToRead);
                        bs.Read(buffer, 0, count);
                        // The trailer search starts at the xref keyword; a missing trailer (-1),
                        // like one too close to leave any table bytes, ends phase one.
                        indexOfEndStream = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, indexOfXref);
                        if (indexOfEndStream < indexOfXref + 7)
                        {
                            break;
                        }
                        // The table slice starts at the xref keyword and stops seven bytes before
                        // the trailer keyword, so xref at 10 and trailer at 500 copy 483 bytes.
                        byte[] table = new byte[indexOfEndStream - 7 - indexOfXref];
                        Array.Copy(buffer, indexOfXref, table, 0, indexOfEndStream - 7 - indexOfXref);
                        tempResult.AddRange(Backup.PdfHelper.GetListOfOffsetsFromCrossReferenceTable(table));

                        if (Backup.PdfHelper.CrossReferenceTableIsLast(buffer, indexOfEndStream + 7))
                        {
                            break;
                        }

                        prevIndex = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.PREVarray, indexOfEndStream + 7);
                        // Adding 4 moves from 'P' to the space after the Prev key, where the
                        // number parser expects to start, so "/Prev 5678>" yields 5678.
                        prevIndex += 4;
                        nextPosition = Backup.PdfHelper.IndexOfSubArrayForEndingBytes(buffer, Backup.PdfHelper.PREV_end1, Backup.PdfHelper.PREV_end2, Backup.PdfHelper.PREV_end3, prevIndex);
                        // An offset outside the file ends the pass, and so does one already in
                        // trailers, which keeps a cyclic Prev chain from looping forever.
                        if (nextPosition < 0 || nextPosition >= fs.Length)
                        {
                            break;
                        }

                        if (trailers.Contains(Convert.ToInt32(nextPosition)))
                        {
                            break;
                        }

                        trailers.Add(Convert.ToInt32(nextPosition));
                        fs.Position = nextPosition;
                    }
                    else
                    {
                        // Follow-up reads start at the Prev offset and take the full window plus
                        // any widening, clipped at the file end.
                        count = PdfHelper.Maxblocksize + countToRead2;
                        buffer = new byte[count];

                        if (fs.Length - 1 < nextPosition + PdfHelper.Maxblocksize + countToRead2)
                        {
                            count = Convert.ToInt32(fs.Length - 1 - nextPosition + countToRead2);
                            CountToRead = count;

                            buffer = new byte[count];
                        }
                        fs.Position = nextPosition;
                        BufferedStream bs = new BufferedStream(fs, CountToRead);
                        bs.Read(buffer, 0, count);

                        int startIndex = 0;
                        // With no widening, the trailer is sought from index 4, past the xref
                        // keyword. After widening, the search starts ten bytes before
                        // buffer.Length - countToRead2, which is the end of the unwidened window
                        // when the read is not clipped, so a keyword straddling that end is still
                        // found.
                        indexOfEndStream = (countToRead2 == 0) ? Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, startIndex + 4) : Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, buffer.Length - countToRead2 - 10);
                        if (indexOfEndStream != -1)
                        {
                            byte[] table = new byte[indexOfEndStream - 7 - startIndex];
                            Array.Copy(buffer, startIndex, table, 0, indexOfEndStream - 7 - startIndex);
                            tempResult.AddRange(Backup.PdfHelper.GetListOfOffsetsFromCrossReferenceTable(table));

                            if (Backup.PdfHelper.CrossReferenceTableIsLast(buffer, indexOfEndStream + 7))
                            {
                                break;
                            }

                            prevIndex = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.PREVarray, indexOfEndStream + 7);
                            prevIndex += 4;
                            nextPosition = Backup.PdfHelper.IndexOfSubArrayForEndingBytes(buffer, Backup.PdfHelper.PREV_end1, Backup.PdfHelper.PREV_end2, Backup.PdfHelper.PREV_end3, prevIndex);
                            if (nextPosition < 0 || nextPosition >= fs.Length)
                            {
                                break;
                            }
                            if (trailers.Contains(Convert.ToInt32(nextPosition)))
                            {
                                break;
                            }

                            trailers.Add(Convert.ToInt32(nextPosition));
                            fs.Position = nextPosition;
                        }
                        else
                        {
                            // No trailer in the window: widen it by 4000 bytes and reread from the
                            // same offset; beyond 1,000,000 extra bytes the method gives up with
                            // null.
                            countToRead2 += Backup.PdfHelper.Filesize;
                            if (countToRead2 > 1000000)
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            // Phase two repeats the chain walk from the table named near the end of the file,
            // searching the last window of the file backwards.
            nextPosition = -1;
            buffer = new byte[PdfHelper.Maxblocksize];
            fs.Position = 0;
            while (true)
            {
                CountToRead = PdfHelper.Maxblocksize;
                count = CountToRead;
                if (nextPosition == -1)
                {
                    if (fs.Length - 1 < CountToRead)
                    {
                        CountToRead = Convert.ToInt32((fs.Length - 1));
                        count = CountToRead;

                        buffer = new byte[CountToRead];
                    }

                    else
                    {
                        // For large files, the window is the last Maxblocksize bytes before the
                        // final byte.
                        fs.Position = (fs.Length - 1) - CountToRead;
                    }
                    BufferedStream bs = new BufferedStream(fs, CountToRead);
                    bs.Read(buffer, 0, count);
                    // The reverse search returns the index of the 'f'. If the byte four places
                    // back is 't', the hit is the "startxref" pointer rather than a table, so the
                    // search resumes from that 't' to find the table's own keyword.
                    indexOfXref = Backup.PdfHelper.IndexOfSubArrayReverse(buffer, Backup.PdfHelper.xref_reverse, buffer.Length - 1);
                    if (indexOfXref >= 4)
                    {
                        if (buffer[indexOfXref - 4] == 0x74) //   t  - previous xref is like - startxref
                        {
                            indexOfXref = Backup.PdfHelper.IndexOfSubArrayReverse(buffer, Backup.PdfHelper.xref_reverse, indexOfXref - 4);
                        }
                    }

                    // Subtracting 4 moves from the 'f' to the byte just before 'x': "xref" at
                    // 100..103 gives 103, then 99. A failed search leaves -5, which the next check
                    // treats as the end of the pass.
                    indexOfXref -= 4;

                    if (trailers.Contains(indexOfXref) || indexOfXref <= -1)
                    {
                        break;
                    }

                    trailers.Add(indexOfXref + Convert.ToInt32(fs.Position));
                    indexOfEndStream = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, indexOfXref);
                    if (indexOfEndStream != -1)
                    {
                        byte[] table = new byte[indexOfEndStream - 7 - indexOfXref];
                        Array.Copy(buffer, indexOfXref, table, 0, indexOfEndStream - 7 - indexOfXref);
                        tempResult.AddRange(Backup.PdfHelper.GetListOfOffsetsFromCrossReferenceTable(table));
                        if (Backup.PdfHelper.CrossReferenceTableIsLast(buffer, indexOfEndStream + 7))
                        {
                            break;
                        }

                        prevIndex = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.PREVarray, indexOfEndStream + 7);
                        prevIndex += 4;
                        nextPosition = Backup.PdfHelper.IndexOfSubArrayForEndingBytes(buffer, Backup.PdfHelper.PREV_end1, Backup.PdfHelper.PREV_end2, Backup.PdfHelper.PREV_end3, prevIndex);
                        if (nextPosition < 0 || nextPosition >= fs.Length)
                        {
                            break;
                        }

                        if (trailers.Contains(Convert.ToInt32(nextPosition)))
                        {
                            // Unlike the other passes, an already visited offset does not end this
                            // loop; it continues, and the next iteration reads from that offset
                            // through the else branch.
                            continue;
                        }

                        trailers.Add(Convert.ToInt32(nextPosition));

                        fs.Position = nextPosition;
                    }
                    else
                    {
                        // The tail read in this branch ignores countToRead2, so widening here
                        // makes the loop search the same bytes again until the counter passes
                        // 1,000,000 and null is returned.
                        countToRead2 += Backup.PdfHelper.Filesize;
                        if (countToRead2 > 1000000)
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    count = PdfHelper.Maxblocksize + countToRead2;
                    buffer = new byte[count];

                    if (fs.Length - 1 < nextPosition + PdfHelper.Maxblocksize + countToRead2)
                    {
                        count = Convert.ToInt32(fs.Length - 1 - nextPosition + countToRead2);
                        CountToRead = count;
                        buffer = new byte[count];
                    }
                    fs.Position = nextPosition;
                    BufferedStream bs = new BufferedStream(fs, CountToRead);
                    bs.Read(buffer, 0, count);

                    int startIndex = 0;
                    indexOfEndStream = (countToRead2 == 0) ? Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, startIndex + 4) : Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.trailer, buffer.Length - countToRead2 - 10);
                    if (indexOfEndStream != -1)
                    {
                        byte[] table = new byte[indexOfEndStream - 7 - startIndex];
                        Array.Copy(buffer, startIndex, table, 0, indexOfEndStream - 7 - startIndex);
                        tempResult.AddRange(Backup.PdfHelper.GetListOfOffsetsFromCrossReferenceTable(table));

                        if (Backup.PdfHelper.CrossReferenceTableIsLast(buffer, indexOfEndStream + 7))
                        {
                            break;
                        }

                        prevIndex = Backup.PdfHelper.IndexOfSubArray(buffer, Backup.PdfHelper.PREVarray, indexOfEndStream + 7);
                        // Here the +4 past the Prev key is applied inline rather than stored in
                        // prevIndex.
                        nextPosition = Backup.PdfHelper.IndexOfSubArrayForEndingBytes(buffer, Backup.PdfHelper.PREV_end1, Backup.PdfHelper.PREV_end2, Backup.PdfHelper.PREV_end3, prevIndex + 4);
                        if (nextPosition < 0 || nextPosition >= fs.Length)
                        {
                            break;
                        }
                        if (trailers.Contains(Convert.ToInt32(nextPosition)))
                        {
                            break;
                        }

                        trailers.Add(Convert.ToInt32(nextPosition));
                        fs.Position = nextPosition;
                    }
                    else
                    {
                        countToRead2 += Backup.PdfHelper.Filesize;
                        if (countToRead2 > 1000000)
                        {
                            return null;
                        }
                    }
                }
            }
            // Visited table positions also become segment boundaries; -1 and 0 are dropped and
            // duplicates are removed before merging.
            trailers = trailers.Where(l => l != -1 && l != 0).ToList();
            trailers = trailers.Distinct().ToList();
            trailers.Sort();
            tempResult.AddRange(trailers);
            // Only offsets strictly inside the file are kept, deduplicated and sorted ascending,
            // and then the index of the last byte is appended.
            tempResult = tempResult.Where(l => l > 0 && l < fs.Length - 1).ToList();
            tempResult = tempResult.Distinct().ToList();
            tempResult.Sort();
            tempResult.Add(Convert.ToInt32(fs.Length) - 1);
            fs.Position = 0;
            // previousIndex is the start of the current segment and each entry k ends one.
            // Segments are read back to back from position 0, so buffer index x maps to file
            // offset previousIndex + x. Example: a segment from 5000 to 12000 reads 7000 bytes,
            // and a stream keyword at buffer index 300 lies at 5300.
            long previousIndex = 0;
            for (int j = 0; j < tempResult.Count - 1; j++)
            {
                long k = tempResult[j];
                int newCount = (int)(k - previousIndex);
                BufferedStream bs = new BufferedStream(fs, newCount);
                count = newCount;
                buffer = new byte[count];
                bs.Read(buffer, 0, Convert.ToInt32(count));

                bool stop = false;
                int countOfBytesStreamNewLine = 0;
                int countOfBytesEndStreamNewLine = 0;
                int indexEndStream = -1;
                int start = 0;
                int index = -1;
                while (!stop)
                {
                    // Segments under 4000 bytes cannot hold a reportable stream, and segments that
                    // start at a recorded table position are skipped.
                    if (newCount < Backup.PdfHelper.Filesize || trailers.Contains(previousIndex))
                    {
                        break;
                    }

                    int index1 = Backup.PdfHelper.IndexOfSubArray(buffer, PdfHelper.Stream, start);
                    if (index1 != -1)
                    {
                        countOfBytesStreamNewLine = Backup.PdfHelper.CountOfBytesStreamNewLine(buffer, index1);
                        // The Length key is sought backwards from the stream keyword, so the
                        // nearest preceding match is used.
                        index = Backup.PdfHelper.IndexOfSubArrayReverse(buffer, Backup.PdfHelper.length_reverse, index1);
                        int length = -1;
                        if (index != -1 && Backup.PdfHelper.LengthIsCorrect(buffer, index))
                        {
                            length = Backup.PdfHelper.IndexOfSubArrayForEndingBytes(buffer, Backup.PdfHelper.length_end1, Backup.PdfHelper.length_end2, Backup.PdfHelper.length_end3, index);
                        }
                        // A direct Length is used only if the data it describes fits in this
                        // segment; the end then lies after the data and its trailing line-end
                        // bytes.
                        if (length >= 0 && (long)index1 + PdfHelper.Stream.Length + countOfBytesStreamNewLine + length <= buffer.Length)
                        {
                            countOfBytesEndStreamNewLine = Backup.PdfHelper.CountOfBytesEndStreamNewLine(buffer, index1, countOfBytesStreamNewLine, length);
                            indexEndStream = index1 + PdfHelper.Stream.Length + countOfBytesStreamNewLine + length + countOfBytesEndStreamNewLine;
                        }
                        else
                        {
                            // Otherwise the length comes from the last endstream in the segment:
                            // its start is found from its final 'm', two line-end bytes are
                            // assumed, and the count of real CR or LF bytes corrects the guess.
                            // Example: data from 100 with endstream at 1000 gives 898, which stays
                            // 898 if bytes 998 and 999 are "\r\n" and becomes 899 if only 999 is
                            // "\n".
                            indexEndStream = Backup.PdfHelper.IndexOfSubArrayReverse(buffer, Backup.PdfHelper.endstream_reverse, newCount - 1) - PdfHelper.endstream.Length + 1;
                            length = indexEndStream - index1 - PdfHelper.Stream.Length - countOfBytesStreamNewLine - 2;
                            countOfBytesEndStreamNewLine = Backup.PdfHelper.CountOfBytesEndStreamNewLine(buffer, index1, countOfBytesStreamNewLine, length);
                            length = length + 2 - countOfBytesEndStreamNewLine;
                        }
                        // index1 now points at the first data byte.
                        index1 += PdfHelper.Stream.Length + countOfBytesStreamNewLine;
                        // Only bodies over 4000 bytes are reported, at their absolute file
                        // position.
                        if (length > Backup.PdfHelper.Filesize)
                        {
                            resultList.Add(new PdfBlock() { Position = previousIndex + index1, Length = length });
                        }
                        start = index1;

                        // Moving past the whole endstream keyword keeps the next search from
                        // matching the "stream" inside it; if the computed end is not beyond the
                        // data start, the search resumes from the data start instead.
                        indexEndStream = indexEndStream + PdfHelper.endstream.Length;
                        if (indexEndStream > start)
                        {
                            start = indexEndStream;
                        }
                    }
                    else
                    {
                        stop = true;
                    }
                }
                // The next segment begins where this one ended.
                previousIndex = k;
            }
            return resultList;
        }
    }
}
