/*
 * Carries a 64-bit position and length pair with no behaviour of its own.
 */
using System.Management;
using Common.Logger;
using AlphaFS = Alphaleonis.Win32.Filesystem;
using Common.FileOperations;

namespace Backup
{
    public class PdfBlock
    {
        public long Position { get; set; }
        public long Length { get; set; }
    }
}
