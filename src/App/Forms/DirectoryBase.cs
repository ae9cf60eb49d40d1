/*
 * Abstract base for directory-style file systems. Subclasses fill the protected entries list and
 * supply CountEntries and GetDirectory, while ListFiles hands that list out and Describe shows a
 * node's Label. The nested classes model the stored pieces: a DirectoryNode holds EntryHeader
 * blocks and reads an EntryKind, and each header links up to two FileEntry records and a
 * NameRecord.
 */
namespace App.Forms {
    using App;
    using Core;
    using ObriRa;
    using System.Collections.Generic;
    using App.Resources;

    public abstract class DirectoryBase : FileSystemBase {
        public abstract int CountEntries();
        public abstract DirectoryNode GetDirectory(int index);
        /// <summary>
        /// ListFiles returns this very list, not a copy, so callers see later additions and any
        /// change they make reaches it.
        /// </summary>
        protected List<Record> entries = new List<Record>();
        public DirectoryBase(DiskStream disk, long offset) : base(disk, offset) {
        }

        public override List<Record> ListFiles() {
            return this.entries;
        }

        public override string Describe(Record node)
        {
            return node.Label;
        }

        public abstract class DirectoryNode {
            public EntryHeader[] blocks;
            public abstract EntryKind Read();
            protected DirectoryNode() {
            }
        }

        public class FileEntry : Record {
            public int Status;
            public uint StartCluster;
            public long Size;
            public int Extra;
            public uint Checksum;
            protected int Depth;
            public FileEntry(FileSystemBase fileSystem) : base(fileSystem) {
            }
        }

        public class EntryHeader {
            public uint Id;
            public uint Code;
            public FileEntry Primary;
            public FileEntry Secondary;
            public NameRecord NameRef;
            /// <summary>
            /// Each header starts out with this shared table text as its label until something
            /// assigns another.
            /// </summary>
            public string Label = StringTable.CachedText15();
        }

        public class NameRecord {
            public uint Hash;
            public string Text;
        }

        public enum EntryKind {
            Invalid = -1,
            None = 0,
            Directory = 1,
            Regular = 2
        }

        public struct DiskGeometry {
            public short Left;
            public short Top;
            public short Right;
            public short Bottom;
        }

        public struct ExtentPair {
            public short Width;
            public short Height;
        }
    }

}
