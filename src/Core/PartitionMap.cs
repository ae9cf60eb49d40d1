using System;
using System.Collections.Generic;
using App.Resources;

namespace Core
{
    /// <summary>
    /// A partition map: a driver descriptor in block 0, then one 512-byte entry a block from block
    /// 1 on, each read by ArchiveHeader ("PM" marker; Version holds the number of entries,
    /// Revision the first block of the partition).
    /// </summary>
    public class PartitionMap
    {
        private const int EntrySize = 512;

        public static bool IsPresent(DiskStream disk)
        {
            byte[] sector = new byte[EntrySize * 2];
            disk.Seek(0);
            disk.Read(sector, 0, sector.Length);
            return new ArchiveHeader(sector, EntrySize).Loaded;
        }

        /// <summary>
        /// Each entry's partition is probed with FileSystemBase.Create; entries whose volume is not
        /// recognised are left out. Reading stops at the first entry without the marker.
        /// </summary>
        public static List<FileSystemBase> ReadPartitions(DiskStream disk)
        {
            List<FileSystemBase> partitions = new List<FileSystemBase>();
            byte[] sector = new byte[EntrySize];
            try
            {
                disk.Seek(EntrySize);
                disk.Read(sector, 0, sector.Length);
                ArchiveHeader entry = new ArchiveHeader(sector, 0);
                long count = entry.Version;
                for (long i = 1; entry.Loaded && i <= count; i++)
                {
                    Utilities.WriteLog(StringTable.CachedText21() + entry.Revision.ToString());
                    FileSystemBase found = FileSystemBase.Create(disk, entry.Revision * EntrySize, false);
                    if (found != null)
                    {
                        partitions.Add(found);
                    }
                    disk.Seek((i + 1) * EntrySize);
                    disk.Read(sector, 0, sector.Length);
                    entry = new ArchiveHeader(sector, 0);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(StringTable.CachedText23() + ex.Message);
            }
            return partitions;
        }
    }
}
