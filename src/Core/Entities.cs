/*
 * Defines the description of one recoverable file format and the abstract base that every
 * format-specific carver derives from. A carver owns a list of FormatDefinition objects, and each
 * one points back to it. Each carver implements three steps: Detect matches leading bytes, Carve
 * measures a file on disk into its record, and Extract reads metadata and a thumbnail from a
 * stream. The base class also builds names for recovered files and provides two static routines
 * that copy file bytes from a disk while holding a lock on that disk.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Resources;

namespace Core
{
    public class FormatDefinition
    {
        private ObriRa.Formats.FormatType kind;
        public ObriRa.Formats.FormatType Kind()
        {
            return this.kind;
        }
        private void SetKind(ObriRa.Formats.FormatType value)
        {
            this.kind = value;
        }
        private string extension;
        public string Extension()
        {
            return this.extension;
        }
        private void SetExtension(string value)
        {
            this.extension = value;
        }
        string name;
        public string Name()
        {
            return this.name;
        }
        private void SetName(string value)
        {
            this.name = value;
        }

        /// <summary>
        /// Shorthand for the full constructor that gives the format a priority of 0.
        /// </summary>
        public FormatDefinition(Carver carver, ObriRa.Formats.FormatType kind, bool isPreferred, string extension, string name) : this(carver, kind, isPreferred, extension, name, 0)
        {
        }

        private bool isPreferred;
        public bool IsPreferred()
        {
            return this.isPreferred;
        }
        private void SetPreferred(bool value)
        {
            this.isPreferred = value;
        }
        private int priority;
        public int Priority()
        {
            return this.priority;
        }
        private void SetPriority(int value)
        {
            this.priority = value;
        }

        public bool isEnabled = true;
        private string label;
        /// <summary>
        /// Without an explicit label, builds a lookup key from a fixed prefix plus the invariant
        /// lowercase Name() and returns its translation. Setting the label back to null restores
        /// this behaviour.
        /// </summary>
        public string Label()
        {
            if (this.label == null)
            {
                return Localizer.Translate(StringTable.CachedText502() + this.Name().ToLowerInvariant());
            }
            return this.label;
        }

        public void Label(string value)
        {
            this.label = value;
        }

        public Carver carver;

        public FormatDefinition(Carver carver, ObriRa.Formats.FormatType kind, bool isPreferred, string extension, string name, int priority)
        {
            this.SetKind(kind);
            this.SetName(name);
            this.SetExtension(extension);
            this.SetPreferred(isPreferred);
            this.SetPriority(priority);
            this.carver = carver;
        }
    }

    public abstract class Carver
    {
        public const int BufferSize = 64 * 1024; // size of the I/O buffer

        public abstract FormatDefinition Detect(byte[] bytes, DiskStream disk, long offset);
        public abstract void Extract(Stream stream, ref Image thumbnail, ref string thumbInfo, ref ExtractStatus status, MetadataSink properties, bool createThumbnail);
        public abstract void Carve(DiskStream disk, App.RecordSnapshot record);

        /// <summary>
        /// Gives every carver an empty format list before the derived constructor body runs, so
        /// subclasses can call Formats().Add right away.
        /// </summary>
        public Carver()
        {
            this.Formats(new List<FormatDefinition>());
        }

        private List<FormatDefinition> formats;
        public virtual List<FormatDefinition> Formats()
        {
            return this.formats;
        }
        protected virtual void Formats(List<FormatDefinition> value)
        {
            this.formats = value;
        }

        /// <summary>
        /// For records without a name, the prefix defaults to the owning object's name plus a fixed
        /// suffix.
        /// </summary>
        public virtual string GetFileName(DiskStream disk, RecordBase record)
        {
            return this.BuildFileName(disk, record, record.Owner.Name() + StringTable.CachedText503());
        }

        /// <summary>
        /// A non-empty record name is returned as is. Otherwise the name ends in the sector number
        /// of the record's start, e.g. Id 1048576 on 512-byte sectors gives 2048.
        /// </summary>
        protected string BuildFileName(DiskStream disk, RecordBase record, string prefix)
        {
            if (record.Name != null && record.Name.Length > 0)
            {
                return record.Name;
            }

            return prefix + StringTable.CachedText504() + (record.Id / disk.SectorSize()).ToString();
        }

        /// <summary>
        /// This is one static buffer for every carver and thread; the parsers do not take any
        /// lock while using it.
        /// </summary>
        protected static byte[] SharedBuffer = new byte[BufferSize];

        /// <summary>
        /// Copies length bytes starting at the record's offset, in chunks of at most BufferSize,
        /// e.g. 150000 bytes go out as 65536, 65536 and 18928. Locking the disk object keeps the
        /// seek and the reads together against other code that locks the same object. A local
        /// buffer is used here rather than SharedBuffer.
        /// </summary>
        public static void WriteRange(DiskStream disk, RecordBase record, Stream output, long length)
        {
            lock (disk)
            {
                disk.Seek(record.Id);

                var buffer = new byte[BufferSize];

                var remaining = length;

                while (remaining > 0)
                {
                    int chunk;
                    // A length at or above int.MaxValue cannot be cast to int, so it goes straight
                    // to a full buffer. The check below clamps every other length.
                    if (remaining >= int.MaxValue)
                    {
                        chunk = BufferSize;
                    }
                    else
                    {
                        chunk = (int)remaining;
                    }

                    if (chunk > BufferSize)
                    {
                        chunk = BufferSize;
                    }

                    disk.Read(buffer, 0, chunk);
                    output.Write(buffer, 0, chunk);

                    remaining -= chunk;
                }
            }
            output.Flush();
        }

        /// <summary>
        /// Writes every fragment, in list order, as exactly one whole cluster read from Cluster *
        /// ClusterSize. The output is therefore Fragments.Count * ClusterSize bytes, e.g. three
        /// 4096-byte clusters give 12288 bytes.
        /// </summary>
        public static void WriteFragments(DiskStream disk, App.Forms.FragmentedFile file, Stream output)
        {
            lock (disk)
            {
                var buffer = new byte[file.ClusterSize];
                for (var i = 0; i < file.Fragments.Count; i++)
                {
                    disk.Seek(file.Fragments[i].Cluster * file.ClusterSize);
                    disk.Read(buffer, 0, file.ClusterSize);
                    output.Write(buffer, 0, file.ClusterSize);
                }
            }
            output.Flush();
        }
    }
}
