/*
 * Records which file blocks are already known, either through the SQLite helper when
 * Configuration.UseDBCashe is set or in a process-wide static dictionary otherwise. Every public
 * method checks that flag first and forwards to the helper, so the in-memory map is read and
 * written only while the flag is off. Blocks arrive either as FileBlock objects or as
 * FileBlockToSend entries converted by name.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Backup;
using Communication;

namespace Backup
{
    public class FileBlocksDictionary
    {
        /// <summary>
        /// Two-level map whose outer key is SizeClassName and inner key is Checksum; when a
        /// checksum is already present under a size class, the first block stored for it is kept.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, FileBlock>> FileBlocks = new Dictionary<int, Dictionary<string, FileBlock>>();

        /// <summary>
        /// Checks if a file block is exists in list.
        /// </summary>
        /// <param name="block">Get the created fileBlock</param>
        public static bool IsExists(FileBlock block)
        {
            if (Common.Systems.Configuration.UseDBCashe)
            {
                var checkBlock = new List<FileBlock> { block };
                var resultBlocks = Common.Util.SQLiteHelper.CheckBlocks(checkBlock);
                // In cache mode the answer is true when the helper returns null or an empty list
                // for the single-block query.
                return (resultBlocks == null) || (resultBlocks.Count == 0);
            }

            // Small blocks are never reported as existing, which matches AddBlock never storing
            // them.
            if (block.IsSmallBlock || !FileBlocks.ContainsKey(block.SizeClassName) || !FileBlocks[block.SizeClassName].ContainsKey(block.Checksum))
                return false;

            return true;
        }

        /// <summary>
        /// In memory mode this returns the blocks IsExists rejects, so for two blocks where only
        /// one is stored it yields the other; in cache mode it returns whatever the helper returns.
        /// </summary>
        internal static List<FileBlock> IsBlocksExists(List<FileBlock> blocks)
        {
            if (Common.Systems.Configuration.UseDBCashe)
                return Common.Util.SQLiteHelper.CheckBlocks(blocks);
            else
                return blocks.Where(fileBlock => !IsExists(fileBlock)).ToList();
        }

        /// <summary>
        /// Checks if a file blocks is exists in list.
        /// </summary>
        /// <param name="list">Get the list of FileBlocks</param>
        /// <returns>A new list of FileBlocks exists in SQLite</returns>
        public static List<FileBlock> CheckBlocks(List<FileBlock> list)
        {
            if (Common.Systems.Configuration.UseDBCashe)
            {
                return Common.Util.SQLiteHelper.CheckBlocks(list);
            }
            else
            {
                // Keeps the blocks IsExists accepts, in input order; an empty input gives an empty
                // list.
                var existingList = new List<FileBlock>();
                for (var i = 0; i < list.Count; i++)
                {
                    if (IsExists(list[i]))
                        existingList.Add(list[i]);
                }

                return existingList;
            }
        }

        public static void AddBlock(FileBlock block)
        {
            if (Common.Systems.Configuration.UseDBCashe)
            {
                var addList = new List<FileBlock> { block };
                Common.Util.SQLiteHelper.AddBlocks(addList);
            }
            else
            {
                // Small blocks are dropped silently, so later lookups never find them.
                if (block.IsSmallBlock)
                    return;
                
                if (!FileBlocks.ContainsKey(block.SizeClassName))
                    FileBlocks.Add(block.SizeClassName, new Dictionary<string, FileBlock>());

                if (!FileBlocks[block.SizeClassName].ContainsKey(block.Checksum))
                    FileBlocks[block.SizeClassName].Add(block.Checksum, block);
            }
        }

        /// <summary>
        /// Add Blocks into list.
        /// </summary>
        public static void AddList(List<FileBlock> list)
        {
            if (Common.Systems.Configuration.UseDBCashe)
            {
                Common.Util.SQLiteHelper.AddBlocks(list);
            }
            else
            {
                for (var i = 0; i < list.Count; i++)
                {
                    AddBlock(list[i]);
                }
            }
        }

        public static void AddList(List<FileBlockToSend> list)
        {
            // A trailing .nxzip suffix, six characters, is cut from the name to form the checksum,
            // so abc.nxzip becomes abc; only Checksum and Length are set.
            AddList(list.Select(b => new Common.Backup.FileBlock
            {
                Checksum = b.Name.EndsWith(".nxzip") ? b.Name.Substring(0, b.Name.Length - 6) : b.Name,
                Length = b.Length,
            }).ToList());
        }
    }
}
