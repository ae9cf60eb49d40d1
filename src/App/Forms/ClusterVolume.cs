/*
 * Parses a cluster-addressed volume whose metadata is a tree of record tables stored in blocks,
 * and exposes its directories and files through FileSystemBase. GetClusterOffset turns a cluster
 * number into a byte position by splitting it into a band, looked up in bandOffsets, and an offset
 * inside that band. ReadBlocks and ReadCluster read whole clusters while holding a lock on the
 * shared disk stream. Directories load lazily: FindObject resolves a node's nodeId to an
 * IndirectEntry, whose BlockLocator names the blocks holding a RecordTable of NamedEntry items,
 * and the node's Children list is handed through to those items. Reset walks the tree depth-first,
 * adds non-directory nodes as files, reports progress and then raises the completed callback.
 */
using Core;
using App;
using App.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Forms
{
    public partial class ClusterVolume : FileSystemBase
    {
        private const int VolumeInfoObjectId = 1280;
        private const int VolumeLabelRowKey = 1296;
        private const int TertiaryHeaderOffset = 1312;
        private const int RootDirectoryObjectId = 1536;
        private const int MinimumVersion = 0;
        private const int LegacyMinorVersionLimit = 7;
        private byte[] signature = new byte[] { 65, 84, 65, 84, 55, 48, 48, 48 };
        /// <summary>
        /// Length of the volume in disk sectors. GetSize multiplies it by the disk's sector size,
        /// not by the cluster size.
        /// </summary>
        private long sectorCount;
        private string volumeLabel;
        private byte majorVersion;
        private byte minorVersion;
        private long firstReference;
        private long secondReference;
        private RecordTable<IndirectEntry> objectTable;
        /// <summary>
        /// Divisor that splits a cluster number into a band and a remainder. It must be non-zero
        /// before GetClusterOffset runs, or the % and / throw.
        /// </summary>
        private long clustersPerBand;
        private ExtentTable extentTable;

        /// <summary>
        /// Multicast callbacks behind the FileFound and Progress events. The Add and Remove methods
        /// below update them without taking a lock.
        /// </summary>
        private CompletedHandler completed;

        private ProgressHandler progress;

        /// <summary>
        /// Lock-free add. The handler is combined with a snapshot of the field, and the result is
        /// published only if the field still holds that snapshot. If another thread changed the
        /// field in between, CompareExchange returns the newer value and the loop retries on it, so
        /// no concurrent subscription is lost.
        /// </summary>
        public void AddCompleted(CompletedHandler handler)
        {
            CompletedHandler current = this.completed;
            CompletedHandler previous;
            do
            {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<CompletedHandler>(ref this.completed, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same compare-and-swap retry as AddCompleted, using Delegate.Remove. Removing a handler
        /// that is not subscribed leaves the delegate unchanged, so the exchange succeeds and the
        /// loop ends after one pass.
        /// </summary>
        public void RemoveCompleted(CompletedHandler handler)
        {
            CompletedHandler current = this.completed;
            CompletedHandler previous;
            do
            {
                previous = current;
                CompletedHandler reduced = (CompletedHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<CompletedHandler>(ref this.completed, reduced, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Progress counterpart of AddCompleted, with the same retry on a concurrent change.
        /// </summary>
        public void AddProgress(ProgressHandler handler)
        {
            ProgressHandler current = this.progress;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<ProgressHandler>(ref this.progress, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Progress counterpart of RemoveCompleted.
        /// </summary>
        public void RemoveProgress(ProgressHandler handler)
        {
            ProgressHandler current = this.progress;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler reduced = (ProgressHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<ProgressHandler>(ref this.progress, reduced, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Both events route through the lock-free helpers, so subscribing through the event or
        /// through the helper methods updates the same field.
        /// </summary>
        public override event CompletedHandler FileFound
        {
            add { AddCompleted(value); }
            remove { RemoveCompleted(value); }
        }

        public override event ProgressHandler Progress
        {
            add { AddProgress(value); }
            remove { RemoveProgress(value); }
        }

        /// <summary>
        /// Top-level nodes. ListFiles returns them and Reset walks from them.
        /// </summary>
        private List<Record> rootNodes;

        private Dictionary<long, IndirectEntry> objectIndex;
        /// <summary>
        /// Maps a band number to the cluster position where that band starts. GetClusterOffset
        /// reads it with TryGetValue, so a band with no entry counts as starting at zero.
        /// </summary>
        private Dictionary<long, long> bandOffsets;

        /// <summary>
        /// Example: with 1024 clusters per band, cluster 2050 is band 2 with remainder 2. If band 2
        /// starts at 5000 and clusters are 4096 bytes, the result is Offset() + 5002 × 4096. If
        /// band 2 has no entry, the result is Offset() + 2 × 4096.
        /// </summary>
        private long GetClusterOffset(long cluster)
        {
            long remainder = cluster % this.clustersPerBand;
            long band = cluster / this.clustersPerBand;
            long bandStart;
            this.bandOffsets.TryGetValue(band, out bandStart);
            // Index() serves as the cluster size in bytes here and in every read below.
            return this.Offset() + (remainder + bandStart) * (long)((ulong)this.Index());
        }

        /// <summary>
        /// Reads exactly one cluster into buffer, so the caller must supply at least Index() bytes.
        /// Seek and Read run under one lock on the shared disk, so no other thread can move the
        /// position between them.
        /// </summary>
        private void ReadCluster(long cluster, byte[] buffer)
        {
            lock (this.Disk())
            {
                this.Disk().Seek(this.GetClusterOffset(cluster));
                this.Disk().Read(buffer, 0, this.Index());
            }
        }

        /// <summary>
        /// Returns one cluster-sized slot per id, in order. Example: ids {10, 11, 0, 0} with
        /// 4096-byte clusters give a 16384-byte buffer whose first 8192 bytes hold clusters 10 and
        /// 11.
        /// </summary>
        private byte[] ReadBlocks(long[] blockIds)
        {
            byte[] buffer = new byte[blockIds.Length * (long)this.Index()];
            lock (this.Disk())
            {
                for (int i = 0; i < blockIds.Length; i++)
                {
                    // A zero id ends the list. Its slot and every later slot stay zero, even if a
                    // non-zero id follows.
                    if (blockIds[i] == 0L)
                    {
                        break;
                    }
                    this.Disk().Seek(this.GetClusterOffset(blockIds[i]));
                    this.Disk().Read(buffer, i * this.Index(), this.Index());
                }
            }
            return buffer;
        }

        /// <summary>
        /// Reads the blocks named by locator and checks the 4-byte signature of the FileHeader at
        /// their start. It then parses the record table that follows the 80-byte header.
        /// </summary>
        private void LoadDirectory(BlockLocator locator, List<Record> children)
        {
            byte[] buffer = this.ReadBlocks(locator.blockIds);
            // On a signature mismatch nothing is added to children, so the directory stays empty.
            if (new FileHeader(buffer, 0).signature != StringTable.uQ())
            {
                Utilities.WriteLog(StringTable.uq());
                return;
            }
            // The table object itself is discarded. Its results reach the caller only through the
            // children list handed down to each NamedEntry.
            new RecordTable<NamedEntry>(this, buffer, 80, children);
        }

        public override List<Record> ListFiles()
        {
            return this.rootNodes;
        }

        /// <summary>
        /// Loads a directory's children on demand. Non-directories are skipped, and so are
        /// directories whose Children already has entries, so a filled directory is never parsed
        /// twice. An empty directory is read again on each call.
        /// </summary>
        public override void OnFileFound(Record node)
        {
            VolumeNode volumeNode = (VolumeNode)node;
            if (!this.Accepts(volumeNode) || (volumeNode.Children != null && volumeNode.Children.Count > 0))
            {
                return;
            }
            if (volumeNode.Children == null)
            {
                volumeNode.Children = new List<Record>();
            }
            // FindObject maps the node id to the IndirectEntry whose block locator points at the
            // directory's record table.
            IndirectEntry entry = this.FindObject(volumeNode.nodeId);
            this.LoadDirectory(entry.block, volumeNode.Children);
        }

        public override long GetSize()
        {
            return this.sectorCount * (long)((ulong)this.Disk().SectorSize());
        }

        /// <summary>
        /// Emits the volume fields after the base ones. Extent values are written only when an
        /// extent table was parsed, one per extent in table order.
        /// </summary>
        public override void WriteProperties(MetadataSink sink)
        {
            base.WriteProperties(sink);
            sink.Add3(StringTable.uR(), this.volumeLabel);
            sink.Add4(StringTable.ur(), this.sectorCount, true);
            sink.Add4(StringTable.uS(), (long)((ulong)this.Index()), true);
            sink.Add4(StringTable.us(), (long)((ulong)this.majorVersion), true);
            sink.Add4(StringTable.uT(), (long)((ulong)this.minorVersion), true);
            sink.Add4(StringTable.ut(), this.firstReference, true);
            sink.Add4(StringTable.uU(), this.secondReference, true);
            if (this.extentTable != null)
            {
                sink.Add4(StringTable.uu(), this.extentTable.totalLength, true);
                for (int i = 0; i < this.extentTable.extents.Length; i++)
                {
                    sink.Add4(StringTable.uV(), this.extentTable.extents[i], true);
                }
            }
        }

        /// <summary>
        /// For each extent, writes its starting cluster, the byte position GetClusterOffset maps
        /// that cluster to, and its cluster count.
        /// </summary>
        public override void WriteFileProperties(Record node, MetadataSink sink)
        {
            VolumeNode volumeNode = (VolumeNode)node;
            sink.Add4(StringTable.fE(), (long)volumeNode.flags, true);
            sink.Add4(StringTable.uv(), volumeNode.nodeId, true);
            if (volumeNode.extentRecords != null)
            {
                foreach (ExtentRecord extent in volumeNode.extentRecords)
                {
                    sink.Add4(StringTable.uW(), extent.offset, true);
                    sink.Add4(StringTable.uw(), this.GetClusterOffset(extent.offset), true);
                    sink.Add4(StringTable.uX(), extent.count, true);
                }
            }
        }

        /// <summary>
        /// Copies a file's extents in order, up to the smallest of three limits: the extents' total
        /// size, FileSize, and maxLength when it is non-zero. Example: extents of 3 and 2 clusters
        /// at 4096 bytes total 20480. With a FileSize of 18000, the first extent copies 12288 bytes
        /// and the second 5712.
        /// </summary>
        public override void Extract(Record node, Stream output, ulong maxLength)
        {
            VolumeNode volumeNode = (VolumeNode)node;
            if (volumeNode.extentRecords == null)
            {
                return;
            }
            long remaining = 0L;
            for (int i = 0; i < volumeNode.extentRecords.Count; i++)
            {
                // Extents with a count of zero or less add nothing to the total.
                if (volumeNode.extentRecords[i].count > 0L)
                {
                    remaining += volumeNode.extentRecords[i].count * (long)((ulong)this.Index());
                }
            }
            if (remaining > (long)volumeNode.FileSize)
            {
                remaining = (long)volumeNode.FileSize;
            }
            // A maxLength of zero sets no extra limit.
            if (maxLength > 0uL && remaining > (long)maxLength)
            {
                remaining = (long)maxLength;
            }
            // The whole copy holds the disk lock, so the seek-then-copy pairs for different
            // extents cannot interleave with other readers.
            lock (this.Disk())
            {
                for (int i = 0; i < volumeNode.extentRecords.Count; i++)
                {
                    long position = this.GetClusterOffset(volumeNode.extentRecords[i].offset);
                    this.Disk().Seek(position);
                    long chunk = volumeNode.extentRecords[i].count * (long)((ulong)this.Index());
                    if (chunk > remaining)
                    {
                        chunk = remaining;
                    }
                    this.Disk().CopyTo(output, chunk);
                    remaining -= chunk;
                    // Stops once the limit is used up, so later extents are not even seeked to.
                    if (remaining <= 0L)
                    {
                        break;
                    }
                }
            }
            output.Flush();
        }

        public override string Describe(Record node)
        {
            return ((VolumeNode)node).Label;
        }

        /// <summary>
        /// Byte position of the first extent, or 0 when the node has no extents.
        /// </summary>
        public override long GetFileOffset(Record node)
        {
            VolumeNode volumeNode = (VolumeNode)node;
            if (volumeNode.extentRecords != null && volumeNode.extentRecords.Count > 0)
            {
                return this.GetClusterOffset(volumeNode.extentRecords[0].offset);
            }
            return 0L;
        }

        /// <summary>
        /// True only when the data is split over two or more extents.
        /// </summary>
        public override bool SupportsFile(Record node)
        {
            VolumeNode volumeNode = (VolumeNode)node;
            return volumeNode.extentRecords != null && volumeNode.extentRecords.Count > 1;
        }

        /// <summary>
        /// Directory test used by OnFileFound and ScanNodes: a node is a directory when bit 28
        /// (value 268435456) of its flags is set.
        /// </summary>
        public override bool Accepts(Record node)
        {
            return (((VolumeNode)node).flags & 268435456) != 0;
        }

        /// <summary>
        /// Rebuilds the found-file list: it clears the list, walks from rootNodes, then fires
        /// completed with Files() and a final 100% progress report. An exception during the walk is
        /// logged and ends the walk, but completed still fires with whatever was collected.
        /// </summary>
        public override void Reset()
        {
            this.progress(StringTable.CachedText15(), 0.0, ProgressStage.Started);
            try
            {
                this.ClearFiles();
                this.ScanNodes(this.rootNodes, StringTable.CachedText15(), 0);
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(StringTable.ux() + ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }
            this.completed(this.Files());
            this.progress(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Depth-first walk that stops descending past depth 64. Each node's Label becomes path +
        /// separator, and a directory's children receive Label + Name as their path. Example: path
        /// P and directory D give the children path P + separator + D.
        /// </summary>
        private void ScanNodes(List<Record> nodes, string path, int depth)
        {
            if (nodes == null)
            {
                return;
            }
            if (depth > 64)
            {
                return;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                VolumeNode volumeNode = (VolumeNode)nodes[i];
                volumeNode.Label = path + Utilities.PathSeparator;
                // Non-directories go to AddMatchingFile, and directories are recursed into.
                if (!this.Accepts(volumeNode))
                {
                    this.AddMatchingFile(volumeNode);
                }
                else
                {
                    // The percentage is this node's index over the number of siblings at this
                    // level. A callback that returns false ends only this level's loop; the
                    // callers above carry on with their own siblings.
                    if (this.progress != null && !this.progress(StringTable.uh() + volumeNode.Name, (double)i * 100.0 / (double)nodes.Count, ProgressStage.Running))
                    {
                        break;
                    }
                    if (volumeNode.Children == null)
                    {
                        volumeNode.Children = new List<Record>();
                    }
                    // Children are loaded here only when none are present yet. A node whose id has
                    // no object entry is walked as empty.
                    if (volumeNode.Children.Count == 0)
                    {
                        IndirectEntry entry = this.FindObject(volumeNode.nodeId);
                        if (entry != null)
                        {
                            this.LoadDirectory(entry.block, volumeNode.Children);
                        }
                    }
                    this.ScanNodes(volumeNode.Children, volumeNode.Label + volumeNode.Name, depth + 1);
                }
            }
        }

        /// <summary>
        /// Parses a list of 64-bit extent values. After a fixed 112-byte prefix it reads the list's
        /// offset, relative to start, and its count. The two 32-bit fields that follow are read and
        /// ignored.
        /// </summary>
        private class ExtentTable
        {
            public const int HeaderSize = 48;
            public long[] extents;
            public long totalLength;

            public ExtentTable(byte[] buffer, int start)
            {
                int position = start;
                position += 80;
                position += 16;
                position += 8;
                position += 8;
                int extentsOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                int extentCount = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                position = start + extentsOffset;
                // The count is clamped so every 8-byte read stays inside buffer. Example: a
                // 4096-byte buffer with the list at 4000 and a count of 20 keeps (4096 − 4000) / 8
                // = 12 extents. A negative count or an out-of-range position gives an empty array.
                if (extentCount < 0 || position < 0 || position > buffer.Length)
                {
                    extentCount = 0;
                }
                else if (extentCount > (buffer.Length - position) / 8)
                {
                    extentCount = (buffer.Length - position) / 8;
                }
                this.extents = new long[extentCount];
                for (int i = 0; i < extentCount; i++)
                {
                    this.extents[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                    position += 8;
                }
            }
        }

        /// <summary>
        /// Reads a format version, a header length and a list of 32-bit offsets. Each offset,
        /// relative to start, points at a BlockLocator.
        /// </summary>
        private class SectionTable
        {
            public int FormatVersion;

            public int HeaderLength;

            public BlockLocator[] sections;

            public SectionTable(byte[] buffer, int start)
            {
                int position = start;
                position += 80;
                position += 4;
                this.FormatVersion = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.HeaderLength = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                position += 48;
                int sectionCount = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                // Only format version 3 with a header length of at least 12 carries an explicit
                // list offset. That value replaces position as an absolute buffer index, not one
                // relative to start. In every other case the list starts right after the count.
                if (this.FormatVersion == 3 && this.HeaderLength >= 12)
                {
                    uint listOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                    position += 4;
                    position = (int)listOffset;
                }
                // Same clamp as the extent table, but for 4-byte offsets. A negative count or an
                // out-of-range position gives no sections.
                if (sectionCount < 0 || position < 0 || position > buffer.Length)
                {
                    sectionCount = 0;
                }
                else if (sectionCount > (buffer.Length - position) / 4)
                {
                    sectionCount = (buffer.Length - position) / 4;
                }
                this.sections = new BlockLocator[sectionCount];
                for (int i = 0; i < sectionCount; i++)
                {
                    int sectionOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                    position += 4;
                    // Each locator reads four 64-bit ids, 32 bytes, starting at start + offset.
                    this.sections[i] = new BlockLocator(buffer, start + sectionOffset);
                }
            }
        }

        /// <summary>
        /// Parses one node of the record tree into items of type T. The first 32-bit value at start
        /// gives the table header's position relative to start. The header's flags decide how
        /// entries are read: bit 0 means they point to child tables in other blocks, bit 2 means
        /// they are extent records, and otherwise each is an entry of type T.
        /// </summary>
        private class RecordTable<T> where T : EntryBase
        {
            public List<T> items;

            public byte[] trailer;

            private int flags;

            public bool IsIndirect()
            {
                return (this.flags & 1) != 0;
            }

            public bool IsInline()
            {
                return (this.flags & 4) != 0;
            }

            public RecordTable(ClusterVolume volume, byte[] buffer, int start, List<Record> children)
            {
                this.items = new List<T>();
                int position = start;
                int tableOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                // A table offset below 4 or above 65536 leaves items empty and trailer null.
                if (tableOffset < 4)
                {
                    return;
                }
                if (tableOffset > 65536)
                {
                    return;
                }
                tableOffset += position;
                position += 4;
                int trailerOffset = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                // The trailer is the tail of buffer from start + trailerOffset, capped at 512
                // bytes. Example: a 4096-byte buffer with start 80 and trailerOffset 3900 copies
                // 4096 − 80 − 3900 = 116 bytes.
                if (trailerOffset > 0 && buffer.Length > start + trailerOffset)
                {
                    int trailerLength = buffer.Length - start - trailerOffset;
                    if (trailerLength > 512)
                    {
                        trailerLength = 512;
                    }
                    this.trailer = new byte[trailerLength];
                    Array.Copy(buffer, start + trailerOffset, this.trailer, 0, trailerLength);
                }
                // Header layout from tableOffset: two ignored 32-bit values, 5 skipped bytes and
                // the flags byte at +13. After 2 more skipped bytes come the entries offset at +16
                // (relative to tableOffset) and the entry count at +20.
                position = tableOffset;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                position += 4;
                position++;
                this.flags = (int)buffer[position++];
                position += 2;
                int entriesOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                int entryCount = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                position += 4;
                position = tableOffset + entriesOffset;
                // The count is clamped to the number of 4-byte entry offsets that fit in the rest
                // of the buffer.
                if (entryCount < 0 || position < 0 || position > buffer.Length)
                {
                    entryCount = 0;
                }
                else if (entryCount > (buffer.Length - position) / 4)
                {
                    entryCount = (buffer.Length - position) / 4;
                }
                for (int i = 0; i < entryCount; i++)
                {
                    int entryOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                    position += 4;
                    // From major version 3 on, only the low 16 bits of each entry offset are used.
                    // Example: 0x00030120 becomes 0x0120, and tableOffset is then added to it.
                    if (volume.majorVersion >= 3)
                    {
                        entryOffset &= 65535;
                    }
                    entryOffset += tableOffset;
                    // Indirect tables hold no items of their own. Each entry's payload starts with
                    // a BlockLocator; those blocks are read, parsed as a nested table after their
                    // 80-byte header, and the nested items are appended in order. Here a signature
                    // mismatch is only logged, and the nested buffer is still parsed.
                    if (this.IsIndirect())
                    {
                        EntryBase entry = new EntryBase(volume, buffer, entryOffset);
                        BlockLocator locator = new BlockLocator(entry.payload, 0);
                        byte[] childBuffer = volume.ReadBlocks(locator.blockIds);
                        if (new FileHeader(childBuffer, 0).signature != StringTable.uQ())
                        {
                            Utilities.WriteLog(StringTable.uq());
                        }
                        RecordTable<T> childTable = new RecordTable<T>(volume, childBuffer, 80, children);
                        this.items.AddRange(childTable.items);
                    }
                    else
                    {
                        // Inline entries are cast with as. For a T that ExtentRecord cannot be
                        // assigned to, the cast yields null, and that value is what gets added.
                        if (this.IsInline())
                        {
                            ExtentRecord extent = new ExtentRecord(buffer, entryOffset);
                            this.items.Add((object)extent as T);
                        }
                        else
                        {
                            T item;
                            // The entry class is picked by testing the runtime type of items,
                            // which matches only when T is exactly that class. Any other T gets a
                            // plain EntryBase.
                            if (this.items is List<IndirectEntry>)
                            {
                                item = ((object)new IndirectEntry(volume, buffer, entryOffset) as T);
                            }
                            else if (this.items is List<NamedEntry>)
                            {
                                // Only NamedEntry receives the children list.
                                item = ((object)new NamedEntry(volume, buffer, entryOffset, children) as T);
                            }
                            else
                            {
                                if (this.items is List<TimestampRecord>)
                                {
                                    item = ((object)new TimestampRecord(volume, buffer, entryOffset) as T);
                                }
                                else
                                {
                                    if (this.items is List<ExtendedEntry>)
                                    {
                                        item = ((object)new ExtendedEntry(volume, buffer, entryOffset) as T);
                                    }
                                    else
                                    {
                                        item = ((object)new EntryBase(volume, buffer, entryOffset) as T);
                                    }
                                }
                            }
                            this.items.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds one little-endian 64-bit address read at start.
        /// </summary>
        private class AddressRecord
        {
            public const int HeaderSize = 48;

            public long address;

            public AddressRecord(byte[] buffer, int start)
            {
                int position = start;
                this.address = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                position += 8;
            }
        }

        /// <summary>
        /// Block header: a 4-byte ASCII signature cut at the first null, 28 skipped bytes, then
        /// four 64-bit ids at bytes 32 to 63. Callers compare the signature with StringTable.uQ()
        /// and then parse from offset 80.
        /// </summary>
        private class FileHeader
        {
            public const int HeaderSize = 80;

            public string signature;

            public long[] ids = new long[4];

            public FileHeader(byte[] buffer, int start)
            {
                int position = start;
                this.signature = Utilities.TruncateAtNull(Encoding.ASCII.GetString(buffer, position, 4));
                position += 4;
                position += 28;
                for (int i = 0; i < this.ids.Length; i++)
                {
                    this.ids[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                    position += 8;
                }
            }
        }

        /// <summary>
        /// Four 64-bit block ids read back to back, 32 bytes in all. ReadBlocks treats the first
        /// zero id as the end of the list.
        /// </summary>
        private class BlockLocator
        {
            public const int HeaderSize = 48;

            public long[] blockIds = new long[4];

            public BlockLocator(byte[] buffer, int start)
            {
                int position = start;
                for (int i = 0; i < this.blockIds.Length; i++)
                {
                    this.blockIds[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                    position += 8;
                }
            }
        }

        /// <summary>
        /// Common entry header, every offset relative to start: an ignored 32-bit value, then
        /// 16-bit data offset, data length, kind, payload offset and payload size. The data bytes
        /// become key when they are 1, 2, 4 or 8 bytes long; any other length leaves key at 0.
        /// </summary>
        private class EntryBase
        {
            public long key;

            public int kind;

            public byte[] data;

            public byte[] payload;

            protected int dataOffset;

            protected int dataLength;

            protected int payloadOffset;

            protected int payloadSize;

            public EntryBase()
            {
                this.data = new byte[0];
                this.payload = new byte[0];
            }

            public EntryBase(ClusterVolume volume, byte[] buffer, int start)
            {
                int position = start;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
                position += 4;
                this.dataOffset = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.dataLength = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.kind = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.payloadOffset = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.payloadSize = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                position = start + this.dataOffset;
                // With a data length of 0, this constructor leaves data null. The parameterless
                // constructor sets empty arrays instead.
                if (this.dataLength > 0)
                {
                    this.data = new byte[this.dataLength];
                    Array.Copy(buffer, position, this.data, 0, this.dataLength);
                }
                if (this.dataLength == 1)
                {
                    this.key = (long)((ulong)this.data[0]);
                }
                else
                {
                    if (this.dataLength == 2)
                    {
                        this.key = (long)((ulong)Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.data, 0)));
                    }
                    else
                    {
                        if (this.dataLength == 4)
                        {
                            this.key = (long)((ulong)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.data, 0)));
                        }
                        else
                        {
                            if (this.dataLength == 8)
                            {
                                this.key = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.data, 0));
                            }
                        }
                    }
                }
                // The payload array is always allocated, even at size 0, so derived classes can
                // rely on payload.Length.
                position = start + this.payloadOffset;
                this.payload = new byte[this.payloadSize];
                Array.Copy(buffer, position, this.payload, 0, this.payloadSize);
            }
        }

        /// <summary>
        /// Takes bandId from the first 8 data bytes, and the first cluster and cluster count from
        /// the last 16 payload bytes. Example: a 48-byte payload supplies them from bytes 32 and
        /// 40. The data needs at least 8 bytes and the payload at least 16, or the reads throw.
        /// </summary>
        private class TimestampRecord : EntryBase
        {
            public long bandId;

            public long firstCluster;

            public long clusterCount;

            public TimestampRecord(ClusterVolume volume, byte[] buffer, int start) : base(volume, buffer, start)
            {
                int position = 0;
                this.bandId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.data, position));
                position += 8;
                position = this.payload.Length - 16;
                this.firstCluster = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position));
                position += 8;
                this.clusterCount = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position));
                position += 8;
            }

            /// <summary>
            /// Joins the three numbers with StringTable.Yp(), formatting each with
            /// StringTable.CachedText38().
            /// </summary>
            public override string ToString()
            {
                return this.bandId.ToString(StringTable.CachedText38()) + StringTable.Yp() + this.firstCluster.ToString(StringTable.CachedText38()) + StringTable.Yp() + this.clusterCount.ToString(StringTable.CachedText38());
            }
        }

        /// <summary>
        /// Object-table entry. With 16 data bytes, the key becomes the second 64-bit half (data
        /// bytes 8 to 15). Other lengths are logged and keep the key EntryBase set. The block
        /// locator is read from payload offset 32, so the payload needs at least 64 bytes.
        /// </summary>
        private class IndirectEntry : EntryBase
        {
            public BlockLocator block;

            public IndirectEntry(ClusterVolume volume, byte[] buffer, int start) : base(volume, buffer, start)
            {
                int position = start + this.dataOffset;
                if (this.dataLength == 16)
                {
                    base.key = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position + 8));
                }
                else
                {
                    Utilities.WriteLog(StringTable.YQ() + this.dataLength);
                }
                this.block = new BlockLocator(this.payload, 32);
            }
        }

        /// <summary>
        /// With at least 12 data bytes, reads a 64-bit reference, then a length whose width depends
        /// on the volume version. Version 3 with a minor below 7 uses a 32-bit value at data bytes
        /// 8 to 11; every other version uses a 16-bit value at bytes 12 to 13. Example: 3.5 takes
        /// the 32-bit form, while 3.7 and 4.0 take the 16-bit one. Shorter data leaves reference
        /// and length at 0.
        /// </summary>
        private class ExtendedEntry : EntryBase
        {
            private long reference;

            public long length;

            public ExtendedEntry(ClusterVolume volume, byte[] buffer, int start) : base(volume, buffer, start)
            {
                int position = start + this.dataOffset;
                if (this.dataLength >= 12)
                {
                    this.reference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                    position += 8;
                    if (volume.majorVersion == 3 && volume.minorVersion < 7)
                    {
                        this.length = (long)((ulong)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position)));
                        position += 4;
                        return;
                    }
                    position += 4;
                    this.length = (long)((ulong)Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position)));
                    position += 2;
                }
            }
        }

        private partial class NamedEntry : EntryBase
        {
            private int firstValue;

            private int secondValue;

            private string entryName;
        }

        /// <summary>
        /// Tree node for this volume. flags decides directory status through Accepts, nodeId is
        /// resolved by FindObject when children load, and extentRecords lists the data runs used by
        /// Extract and the offset methods.
        /// </summary>
        private class VolumeNode : Record
        {
            public int flags;

            public long nodeId;

            public List<ExtentRecord> extentRecords;

            public VolumeNode(ClusterVolume volume) : base(volume)
            {
            }
        }

        /// <summary>
        /// 24-byte run descriptor: the starting cluster at byte 0, a 64-bit flag value at 8, 4
        /// skipped bytes, and a 32-bit cluster count at 20. It uses EntryBase's parameterless
        /// constructor, so data and payload are empty arrays.
        /// </summary>
        private class ExtentRecord : EntryBase
        {
            public long offset;

            public long count;

            public long flagValue;

            public ExtentRecord(byte[] buffer, int start)
            {
                int position = start;
                this.offset = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                position += 8;
                this.flagValue = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                position += 8;
                position += 4;
                this.count = (long)((ulong)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position)));
                position += 4;
            }
        }
    }
}
