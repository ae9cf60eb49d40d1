/*
 * Reads a sector-based volume and exposes it as a tree of IndexAdapter nodes. The constructor
 * reads a header from sector 1, checks its sizes, loads record entries and builds the root from
 * index number 2. Each index number maps to a 64-byte record, located either through the record
 * entries or in a flat run starting at sector 2. Parsed records are kept in indexCache, and every
 * disk seek and read locks the shared disk object. Directory contents are read with Extract and
 * split into 16-byte slots. Reset walks the tree to assign path labels, loading children as it
 * goes, and reports through the Progress and FileFound handlers.
 */
namespace Recovery.Volumes {
    using Archive;
    using Core;
    using App;
    using App.Forms;
    using Adapters;
    using ObriRa;
    using System;
    using System.Collections.Generic;
    using System.IO;

    using App.Resources;

    public class RecordVolume : UnixFileBase {
	        
        /// <summary>
        /// Unit for every block address in this class; the constructor defaults it to 1024 bytes.
        /// </summary>
        public int SectorSize;
        /// <summary>
        /// Byte order used to read the 2-byte index number at the start of each directory slot.
        /// </summary>
        public Utilities.ByteOrder ByteOrder;
        public Archive.VolumeLayout Strategy;
        private FileHeader header;
        private IndexAdapter root;
        /// <summary>
        /// Backing delegates for FileFound and Progress, invoked directly by Reset and BuildPaths.
        /// </summary>
        private FileSystemBase.CompletedHandler completed;
        private FileSystemBase.ProgressHandler progress;

        [System.Runtime.CompilerServices.SpecialName]
        public void AddCompleted(FileSystemBase.CompletedHandler handler) {
            FileSystemBase.CompletedHandler current = this.completed;
            FileSystemBase.CompletedHandler previous;
            do {
                previous = current;
                FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.completed, combined, previous);
            } while (current != previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void RemoveCompleted(FileSystemBase.CompletedHandler handler) {
            FileSystemBase.CompletedHandler current = this.completed;
            FileSystemBase.CompletedHandler previous;
            do {
                previous = current;
                FileSystemBase.CompletedHandler remaining = (FileSystemBase.CompletedHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.completed, remaining, previous);
            } while (current != previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void AddProgress(FileSystemBase.ProgressHandler handler) {
            FileSystemBase.ProgressHandler current = this.progress;
            FileSystemBase.ProgressHandler previous;
            do {
                previous = current;
                FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.progress, combined, previous);
            } while (current != previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void RemoveProgress(FileSystemBase.ProgressHandler handler) {
            FileSystemBase.ProgressHandler current = this.progress;
            FileSystemBase.ProgressHandler previous;
            do {
                previous = current;
                FileSystemBase.ProgressHandler remaining = (FileSystemBase.ProgressHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.progress, remaining, previous);
            } while (current != previous);
        }

        public override event FileSystemBase.CompletedHandler FileFound {
            add { AddCompleted(value); }
            remove { RemoveCompleted(value); }
        }

        public override event FileSystemBase.ProgressHandler Progress {
            add { AddProgress(value); }
            remove { RemoveProgress(value); }
        }

        /// <summary>
        /// Order matters here: SectorSize must be set before the first ReadBlock, and recordEntries
        /// must be filled before GetNode, because LoadIndex reads them to locate records.
        /// </summary>
        public RecordVolume(DiskStream disk, long offset, int sectorSize = 1024, Archive.VolumeLayout strategy = Archive.VolumeLayout.Embedded, Utilities.ByteOrder byteOrder = Utilities.ByteOrder.LittleEndian)
            : base(disk, offset) {
			recordEntries = new List<RecordEntry>();
            indexCache = new Dictionary<int, PageIndex>();
            this.Strategy = strategy;
            this.ByteOrder = byteOrder;
            this.PartitionKind(PartitionType.Xenix);
            this.SectorSize = sectorSize;
            byte[] buffer = new byte[this.SectorSize];
            this.ReadBlock(1, buffer, 0, this.SectorSize);
            this.header = new FileHeader(buffer, this);
            // The header must satisfy EndOffset >= PayloadSize >= DataLength, otherwise
            // construction fails.
            if ((this.header.EndOffset < this.header.PayloadSize) || (this.header.PayloadSize < this.header.DataLength))
                throw new ApplicationException(StringTable.CachedText2398());
            this.Label = this.header.FirstCode;
            // Entry blocks are spaced RecordCount sectors apart starting at sector 2; with FlagB 3
            // and RecordCount 4, sectors 2, 6 and 10 are read.
            for (int block = 0; block < this.header.FlagB; block++) {
                this.ReadBlock(2 + (block * this.header.RecordCount), buffer, 0, this.SectorSize);
                this.recordEntries.Add(new RecordEntry(buffer, this));
            }
            // Index number 2 becomes the root, and its direct children are loaded immediately.
            this.root = (IndexAdapter) this.GetNode(2L);
            this.root.Name = StringTable.CachedText101();
            this.LoadChildren(this.root, 0);
        }

        private List<RecordEntry> recordEntries;
        private Dictionary<int, PageIndex> indexCache;

        /// <summary>
        /// Computes an absolute position of Offset plus block times SectorSize; the lock keeps the
        /// seek and the read together when other code uses the same disk.
        /// </summary>
        private void ReadBlock(int block, byte[] buffer, int offset, int count) {
            lock (this.Disk()) {
                this.Disk().Seek(this.Offset() + (block * this.SectorSize));
                this.Disk().Read(buffer, offset, count);
            }
        }

        /// <summary>
        /// Returns the cached PageIndex when there is one, so repeated lookups of a number share
        /// one instance. Numbers are 1-based. With FieldWidth 16, number 20 gives position 19,
        /// which is entry 1, slot 3, so the record sits at entry 1's EndPosition sector plus 192
        /// bytes. Without record entries, records are laid out contiguously from sector 2.
        /// </summary>
        private PageIndex LoadIndex(int number) {
            if (this.indexCache.ContainsKey(number))
                return this.indexCache[number];
            int position = number - 1;
            long address;
            if (this.recordEntries.Count > 0) {
                int entry = position / this.header.FieldWidth;
                int slot = position % this.header.FieldWidth;
                if (entry >= this.recordEntries.Count) {
                    throw new ApplicationException(StringTable.CachedText2399());
                }
                address = this.Offset() + (this.recordEntries[entry].EndPosition * this.SectorSize) + (slot * 64);
            }
            else
                address = this.Offset() + (2 * this.SectorSize) + (position * 64);
            // The seek and the PageIndex construction share one lock, so no ReadBlock can move the
            // disk position between them.
            lock (this.Disk()) {
                this.Disk().Seek(address);
                PageIndex index = new PageIndex(number, this);
                this.indexCache[number] = index;
                return index;
            }
        }

        public override void OnFileFound(Record node) {
			// Loads children only for accepted nodes that have none yet.
			if (this.Accepts(node)) {
				if (node.Children.Count == 0) {
					this.LoadChildren((IndexAdapter) node, 0);
				}
			}
		}

        /// <summary>
        /// True only when the node has at least two pages and some neighbouring pair is not
        /// consecutive: [5,6,9] gives true, while [5,6,7] or a single page gives false.
        /// </summary>
        public override bool SupportsFile(Record node) {
			IndexAdapter entry = (IndexAdapter) node;
			if (entry.Index.PageNumbers.Count < 2)
				return false;
			for (int page = 1; page < entry.Index.PageNumbers.Count; page++) {
				if (entry.Index.PageNumbers[page] - entry.Index.PageNumbers[page - 1] != 1) {
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Depths above 64 throw. Nodes that are not accepted, have no pages or already have
        /// children are left unchanged.
        /// </summary>
        private void LoadChildren(IndexAdapter node, int depth = 0) {
            if (depth > 64) {
                throw new ApplicationException(StringTable.CachedText2400());
            }
            if ((!this.Accepts(node)) || (node.Index.PageNumbers.Count == 0))
                return;
            if (node.Children?.Count > 0)
                return;
            node.Children = new List<Record>();
            byte[] data;
            // The node's whole content is read, since a limit of 0 disables the cut-off in
            // Extract.
            using (MemoryStream stream = new MemoryStream()) {
                this.Extract(node, stream, 0);
                stream.Seek(0L, SeekOrigin.Begin);
                data = stream.ToArray();
            }
            // Each slot is 16 bytes: a 2-byte index number, then a 14-byte ASCII name. Trailing
            // bytes that do not fill a slot are ignored, so 100 bytes give 6 slots.
            int count = data.Length / 16;
            for (int slot = 0; slot < count; slot++) {
                ushort number = Utilities.ReadUInt16Ordered(data, slot * 16, this.ByteOrder);
                // A zero number marks an empty slot, which is skipped.
                if (number != 0) {
                    string name = Utilities.SanitizeFileName(System.Text.Encoding.ASCII.GetString(data, (slot * 16) + 2, 14).Replace(StringTable.CachedText22(), StringTable.CachedText15()));
                    // Two fixed names from the string table are skipped and never become children.
                    if ((name == StringTable.CachedText171()) || (name == StringTable.CachedText2187()))
                        continue;
                    IndexAdapter child = (IndexAdapter) this.GetNode(number);
                    child.Name = name;
                    node.Children.Add(child);
                }
            }
        }

        /// <summary>
        /// Writes the node's pages in order, each up to one sector, and clips the data to
        /// CompressedSize. With SectorSize 1024 and CompressedSize 2500, the writes are 1024, 1024
        /// and 452 bytes. A nonzero limit stops after the sector that reaches it, so the output can
        /// exceed the limit by part of a sector.
        /// </summary>
        public override void Extract(Record node, Stream output, ulong limit) {
            IndexAdapter entry = (IndexAdapter) node;
            byte[] buffer = new byte[this.SectorSize];
            int written = 0;
            for (int page = 0; page < entry.Index.PageNumbers.Count; page++) {
                int chunk = this.SectorSize;
                int remaining = (int)entry.Index.CompressedSize - written;
                if (remaining < 0)
                    break;
                if (chunk > remaining)
                    chunk = remaining;
                this.ReadBlock(entry.Index.PageNumbers[page], buffer, 0, chunk);
                written += chunk;
                output.Write(buffer, 0, chunk);
                if ((limit > 0) && ((ulong) written >= limit))
                    break;
            }
        }

        /// <summary>
        /// Without record entries, the count is LeadingSize sectors of 64-byte records: LeadingSize
        /// 4 with SectorSize 1024 gives 64. Otherwise it is FieldWidth records per entry.
        /// </summary>
        public override int CountItems() {
			if (this.recordEntries.Count <= 0)
				return this.header.LeadingSize * this.SectorSize / 64;
			return this.header.FieldWidth * this.recordEntries.Count;
		}

        /// <summary>
        /// Each call creates a new adapter, but the PageIndex comes from the cache. Its timestamps
        /// are copied exactly as assigned below.
        /// </summary>
        public override Record GetNode(long number) {
            IndexAdapter node = new IndexAdapter(this) {
                Index = this.LoadIndex((int) number)
            };
            node.FileSize = node.Index.CompressedSize;
            node.Accessed = node.Index.Accessed;
            node.Created = node.Index.Modified;
            node.Modified = node.Index.Changed;
            return node;
        }

        public override FileRecord GetRecord(long number) {
			return this.LoadIndex((int) number);
		}

        public override List<Record> ListFiles() {
            // Returns the root's live child list, creating an empty one if none was loaded.
            if (this.root.Children == null)
                this.root.Children = new List<Record>();
            return this.root.Children;
        }

        public override string Describe(Record node) {
            return node.Label;
        }

        public override long GetSize() {
            // PayloadSize is counted in sectors.
            return this.header.PayloadSize * this.SectorSize;
        }

        public override void WriteProperties(MetadataSink sink) {
            base.WriteProperties(sink);
            this.header.WriteTo(sink);
        }

        public override void WriteFileProperties(Record node, MetadataSink sink) {
            IndexAdapter entry = (IndexAdapter) node;
            if (entry != null)
                entry.WriteSize(sink);
            if (entry.Index != null)
                PageIndex.Serialize(entry.Index, sink);
        }

        /// <summary>
        /// Absolute disk offset of the first page, or 0 for a node without pages.
        /// </summary>
        public override long GetFileOffset(Record node) {
			IndexAdapter entry = (IndexAdapter) node;
			if (entry.Index.PageNumbers.Count == 0)
				return 0L;
			return this.Offset() + (entry.Index.PageNumbers[0] * this.SectorSize);
		}

        /// <summary>
        /// An exception during the walk is only logged, so FileFound and the finishing Progress
        /// call still run with whatever files were collected.
        /// </summary>
        public override void Reset() {
            this.progress(StringTable.CachedText15(), 0.0, ProgressStage.Started);
            try {
                this.ClearFiles();
                this.root.Label = StringTable.CachedText15();
                this.BuildPaths(this.root, 0);
            }
            catch (Exception ex) {
                Utilities.WriteLog(StringTable.CachedText2401() + ex.Message);
            }
            this.completed(this.Files());
            this.progress(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Each child's Label is its parent's Label plus the parent's Name and a separator.
        /// Accepted children are expanded and walked recursively, and the rest go to
        /// AddMatchingFile. Progress is reported as index*100/count, so child 3 of 12 reports 25. A
        /// false return from the handler ends only this level's loop, and the caller's loop carries
        /// on. Depths above 64 stop silently.
        /// </summary>
        private void BuildPaths(IndexAdapter node, int depth) {
            if (node.Children == null)
                return;
            if (depth > 64)
                return;
            for (int index = 0; index < node.Children.Count; index++) {
                IndexAdapter child = (IndexAdapter) node.Children[index];
                child.Label = node.Label + node.Name + Utilities.PathSeparator.ToString();
                if (this.Accepts(child)) {
                    if ((this.progress != null) && (!this.progress(StringTable.CachedText2147() + child.Name, ((double) index * 100) / node.Children.Count, ProgressStage.Running)))
                        return;
                    this.LoadChildren(child, 0);
                    this.BuildPaths(child, depth + 1);
                    continue;
                }
                this.AddMatchingFile(child);
            }
        }
    }

}
