using System.Collections.Generic;

namespace Common.Backup
{
    public class FileBlockComparer : IEqualityComparer<FileBlock>
    {
        // Blocks are equal if their lengths and checksums are equal
        public bool Equals(FileBlock x, FileBlock y)
        {
            if (ReferenceEquals(x, y)) return true;

            // Check whether the compared objects are null.
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;

            // Check whether the Length, SmallChecksum and Checksum values are equal.
            return x.Equals(y);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(FileBlock block)
        {
            // Check whether the object is null
            if (block == null) return 0;

            // Get hash codes for the checksums if they are not null.
            var chs = block.Checksum == null ? 0 : block.Checksum.GetHashCode();
            var hs = block.SmallChecksum == null ? 0 : block.SmallChecksum.GetHashCode();

            // Length is left out of the hash, which stays consistent with Equals since equal
            // blocks share both checksums.
            return chs ^ hs;
        }
    }
}
