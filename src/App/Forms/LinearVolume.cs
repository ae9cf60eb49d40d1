/*
 * Reads a volume made of blocks the size of a disk sector, whose directories are arrays of 64-byte
 * entries and whose files are single contiguous runs. The constructor parses the boot sector at
 * the partition offset, builds a synthetic root pointing at the root block and loads that block's
 * entries. Deeper directories load on demand, either through OnFileFound or during Reset's
 * depth-first walk. Extract copies a file's bytes straight from its starting block, passing them
 * through LzwDecoder first when the name ends with the suffix from StringTable.Va().
 */
using Core;
using App;
using App.Resources;
using Archive;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Forms
{
    public class LinearVolume : FileSystemBase
    {
        /// <summary>
        /// One 64-byte directory entry: 16-bit attributes, a 38-byte code-page 1252 name cut at the
        /// first null, the starting block, the size in bytes and a packed timestamp.
        /// </summary>
        public class LinearNode : Record
        {
            public const int HeaderSize = 64;

            /// <summary>
            /// False after parsing an entry with an empty name, which is where LoadChildren stops
            /// reading a directory. The parameterless constructor sets it true for the synthetic
            /// root.
            /// </summary>
            public bool isValid;

            public ushort attributes;

            public long offset;

            public LinearNode()
            {
                this.isValid = true;
            }

            public LinearNode(FileSystemBase volume, byte[] buffer, int start) : base(volume)
            {
                int position = start;
                this.attributes = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
                position += 2;
                this.Name = Utilities.TruncateAtNull(Encoding.GetEncoding(1252).GetString(buffer, position, 38));
                position += 38;
                // An empty name ends parsing before isValid is set, so the entry marks the end of
                // the directory.
                if (this.Name.Length == 0)
                {
                    return;
                }
                this.offset = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                position += 8;
                this.FileSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                position += 8;
                ulong timestamp = Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
                try
                {
                    // The high 32 bits are a day count and the low 32 bits are scaled to ticks.
                    // Example: a low part of 49710 gives 49710 × 10,000,000 / 49710 = 10,000,000
                    // ticks, one second. The product fits in a ulong for any 32-bit value.
                    long days = (long)(timestamp >> 32 & uint.MaxValue);
                    long ticks = (long)((timestamp & uint.MaxValue) * 10000000uL) / 49710L;
                    DateTime created = new DateTime(0L);
                    created = created.AddDays((double)days);
                    // Days are added to tick zero and a year is then subtracted. A day count under
                    // 365 makes AddYears throw, and the empty catch then leaves the three times
                    // unset.
                    created = created.AddYears(-1);
                    created = created.AddTicks(ticks);
                    this.Created = created;
                    this.Modified = created;
                    this.Accessed = created;
                }
                catch
                {
                }
                this.isValid = true;
            }
        }

        private CompletedHandler completed;

        private ProgressHandler progress;

        /// <summary>
        /// Boot-sector fields, all block numbers or counts except signature. Only blockCount and
        /// rootBlock affect behaviour; the others are only reported by WriteProperties.
        /// </summary>
        private long blockCount;

        private long signature;

        private long bootBlock;

        private long rootBlock;

        private long bitmapBlock;

        private long bitmapSize;

        private LinearNode root;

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
        /// Boot-sector layout: 3 skipped bytes, a 32-bit signature at byte 3 and one skipped byte.
        /// Five 64-bit fields follow from byte 8: boot block, block count, root block, bitmap block
        /// and bitmap size.
        /// </summary>
        public LinearVolume(DiskStream stream, long offset) : base(stream, offset)
        {
            this.PartitionKind(ObriRa.PartitionType.RedSea);
            byte[] buffer = new byte[stream.SectorSize()];
            int position = 0;
            lock (stream)
            {
                stream.Seek(offset);
                stream.Read(buffer, 0, stream.SectorSize());
            }
            position += 3;
            this.signature = (long)((ulong)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position)));
            position += 4;
            position++;
            this.bootBlock = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
            position += 8;
            this.blockCount = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
            position += 8;
            this.rootBlock = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
            position += 8;
            this.bitmapBlock = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
            position += 8;
            this.bitmapSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position));
            position += 8;
            // The block size is set to the sector size, so every seek below places block n at n ×
            // SectorSize().
            this.Index(stream.SectorSize());
            LinearNode rootNode = new LinearNode();
            rootNode.offset = this.rootBlock;
            // Attribute 16 is the bit Accepts tests, so the root counts as a directory. Its
            // FileSize of 0 sets no byte limit, so reading stops only at an empty name, and
            // includeAll keeps the first two entries.
            rootNode.attributes = 16;
            rootNode.Name = StringTable.CachedText15();
            rootNode.Label = StringTable.CachedText15();
            this.root = rootNode;
            this.LoadChildren(this.root, true);
        }

        public override long GetSize()
        {
            return this.blockCount * (long)((ulong)this.Index());
        }

        public override List<Record> ListFiles()
        {
            return this.root.Children;
        }

        public override void WriteProperties(MetadataSink sink)
        {
            base.WriteProperties(sink);
            sink.Add4(StringTable.uR(), (long)this.signature, true);
            sink.Add4(StringTable.Fw(), this.blockCount, true);
            sink.Add4(StringTable.uY(), this.bootBlock, true);
            sink.Add4(StringTable.uy(), this.rootBlock, true);
            sink.Add4(StringTable.uZ(), this.bitmapBlock, true);
            sink.Add4(StringTable.uz(), this.bitmapSize, true);
        }

        public override void WriteFileProperties(Record node, MetadataSink sink)
        {
            LinearNode linearNode = (LinearNode)node;
            sink.Add4(StringTable.fE(), (long)linearNode.attributes, true);
            sink.Add4(StringTable.VA(), linearNode.offset, true);
        }

        /// <summary>
        /// Files whose lowercased name ends with StringTable.Va() are read whole into memory and
        /// decompressed into output. Any exception on that path is logged, and the raw bytes are
        /// copied instead. Both paths copy FileSize bytes from offset × block size.
        /// </summary>
        public override void Extract(Record node, Stream output, ulong maxLength)
        {
            LinearNode linearNode = (LinearNode)node;
            lock (this.Disk())
            {
                try
                {
                    if (linearNode.Name.ToLower().EndsWith(StringTable.Va()))
                    {
                        this.Disk().Seek(linearNode.offset * (long)((ulong)this.Index()));
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            this.Disk().CopyTo(memoryStream, linearNode.FileSize);
                            byte[] compressed = memoryStream.ToArray();
                            new LzwDecoder().Decompress(compressed, compressed.Length, output);
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.WriteLog(StringTable.VB());
                    Utilities.LogException(ex);
                }
                this.Disk().Seek(linearNode.offset * (long)((ulong)this.Index()));
                this.Disk().CopyTo(output, linearNode.FileSize);
            }
        }

        public override string Describe(Record node)
        {
            return node.Label;
        }

        public override long GetFileOffset(Record node)
        {
            return ((LinearNode)node).offset * (long)((ulong)this.Index());
        }

        public override bool Accepts(Record node)
        {
            return (((LinearNode)node).attributes & 16) != 0;
        }

        /// <summary>
        /// Loads children on demand only for directories that have none yet.
        /// </summary>
        public override void OnFileFound(Record node)
        {
            LinearNode linearNode = (LinearNode)node;
            if (!this.Accepts(linearNode) || (linearNode.Children != null && linearNode.Children.Count > 0))
            {
                return;
            }
            this.LoadChildren(linearNode, false);
        }

        public override bool SupportsFile(Record node)
        {
            return false;
        }

        /// <summary>
        /// Reads a directory one block at a time, Index() / 64 entries per block (8 for 512-byte
        /// blocks). Reading stops at the first empty-named entry. When the directory has a non-zero
        /// FileSize, it also stops once that many bytes of entries have been consumed.
        /// </summary>
        private void LoadChildren(LinearNode node, bool includeAll = false)
        {
            if (!this.Accepts(node) || (node.Children != null && node.Children.Count > 0))
            {
                return;
            }
            // Children is created before reading, so a later call on a non-empty directory returns
            // early. An empty directory keeps Count 0 and is read again.
            node.Children = new List<Record>();
            lock (this.Disk())
            {
                byte[] buffer = new byte[4096];
                this.Disk().Seek(node.offset * (long)((ulong)this.Index()));
                int entriesPerSector = this.Index() / 64;
                bool reading = true;
                int entryIndex = 0;
                int bytesRead = 0;
                while (reading)
                {
                    this.Disk().Read(buffer, 0, this.Index());
                    for (int i = 0; i < entriesPerSector; i++)
                    {
                        if (node.FileSize > 0L && (long)bytesRead >= node.FileSize)
                        {
                            reading = false;
                            break;
                        }
                        LinearNode entry = new LinearNode(this, buffer, i * 64);
                        bytesRead += 64;
                        if (!entry.isValid)
                        {
                            reading = false;
                            break;
                        }
                        entryIndex++;
                        // Entries named StringTable.CachedText171() or Vb() are never added.
                        // Without includeAll, the first two valid entries are dropped as well,
                        // counted before the name test. Example: entries A, B, C yield only C.
                        if (!(entry.Name == StringTable.CachedText171()) && !(entry.Name == StringTable.Vb()))
                        {
                            if (includeAll || entryIndex > 2)
                            {
                                node.Children.Add(entry);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the found files, resets the root label and walks the tree. It then fires
        /// completed and a final 100% progress report even if the walk threw, in which case the
        /// exception is logged.
        /// </summary>
        public override void Reset()
        {
            this.progress(StringTable.CachedText15(), 0.0, ProgressStage.Started);
            try
            {
                this.ClearFiles();
                this.root.Label = StringTable.CachedText15();
                this.ScanNodes(this.root, 0);
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }
            this.completed(this.Files());
            this.progress(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Depth-first walk capped at depth 64. Each child's Label is the parent's Label + Name +
        /// separator, so the root's children start with CachedText15() twice. A progress callback
        /// that returns false ends only this level's loop.
        /// </summary>
        private void ScanNodes(LinearNode node, int depth)
        {
            if (node.Children == null)
            {
                return;
            }
            if (depth > 64)
            {
                return;
            }
            for (int i = 0; i < node.Children.Count; i++)
            {
                LinearNode child = (LinearNode)node.Children[i];
                child.Label = node.Label + node.Name + Utilities.PathSeparator;
                if (!this.Accepts(child))
                {
                    this.AddMatchingFile(child);
                }
                else
                {
                    if (this.progress != null && !this.progress(StringTable.uh() + child.Name, (double)i * 100.0 / (double)node.Children.Count, ProgressStage.Running))
                    {
                        break;
                    }
                    // Children are loaded before recursing. LoadChildren returns at once if the
                    // directory already has entries.
                    this.LoadChildren(child, false);
                    this.ScanNodes(child, depth + 1);
                }
            }
        }
    }
}
