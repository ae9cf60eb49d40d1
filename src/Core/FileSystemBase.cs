/*
 * Finds the volumes on a DiskStream and picks a parser class for each one. Scan fills
 * disk.Observers from FindPartitions, which probes offset 0, reads GPT entries when present, and
 * then reads the first of the MBR, PartitionMap or XboxPartitionTable layouts it detects. The GPT
 * and MBR readers hand each start offset to Create, which reads the first sectors there and tests
 * signature bytes in a fixed order, returning a new FileSystemBase subclass or null. When nothing
 * turns up, Scan probes early sectors and a few fixed sectors one at a time, then drops entries
 * with repeated offsets and adds extra ISO and UDF parsers. Every reader seeks the shared disk
 * position and reads right after; MetadataSink collects the name and value text pairs that
 * WriteProperties adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;
using System.Xml.Serialization;
using App;
using Core;
using App.Forms;
using App.Resources;
using Archive;
using Adapters;
using Recovery.Volumes;
using ObriRa;

namespace Core
{
    /// <summary>
    /// Holds the fields of a GUID Partition Table header read from LBA 0 or LBA 1; ReadPartitions
    /// relies on the entry location, entry size, entry count and first usable LBA.
    /// </summary>
    public class GptHeader
    {
        private const string Signature = "EFI PART";
        private string signature;
        private uint revision;
        private uint headerSize;
        private uint headerCrc;
        private Int64 currentLba;
        private Int64 backupLba;
        private Int64 firstUsableLba;
        private Int64 lastUsableLba;
        private Guid diskGuid;
        private Int64 partitionEntryLba;
        private UInt32 partitionEntryCount;
        private Int32 partitionEntrySize;
        private UInt32 partitionEntriesCrc;

        /// <summary>
        /// Returns true when the first eight bytes of sector 0 or sector 1, read as ASCII, equal
        /// the StringTable signature text. A failed Seek or Read at one LBA is logged and the other
        /// LBA is still tried, so those failures never leave this method.
        /// </summary>
        public static bool Detect(DiskStream disk)
        {
            bool found = false;
            byte[] sector = new byte[disk.SectorSize()];
            Int64[] lbas = new Int64[] { 0, 1 }; // LBAs to search for the GPT header
            foreach (Int64 lba in lbas)
            {
                try
                {
                    disk.Seek(lba * disk.SectorSize());
                    disk.Read(sector, 0, disk.SectorSize());

                    // The comparison is an exact, case-sensitive match of eight ASCII characters
                    // taken from the start of the sector.
                    if (System.Text.Encoding.ASCII.GetString(sector, 0, 8).Equals(StringTable.CachedText17()))
                    {
                        found = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.LogException(ex);
                }
            }

            return found;
        }

        /// <summary>
        /// Reads LBA 0 and, unless it matched, LBA 1, stopping at the first match; if neither
        /// matches, the LBA 1 bytes are what gets parsed. Unlike Detect, read errors here reach the
        /// caller.
        /// </summary>
        public GptHeader(DiskStream disk)
        {
            byte[] sector = new byte[disk.SectorSize()];
            foreach (Int64 lba in new Int64[] { 0, 1 })
            {
                disk.Seek(lba * disk.SectorSize());
                disk.Read(sector, 0, disk.SectorSize());
                if (System.Text.Encoding.ASCII.GetString(sector, 0, 8).Equals(StringTable.CachedText17()))
                {
                    break;
                }
            }

            // Fields are read in order from byte 0: signature 0-7, revision 8, header size 12,
            // header CRC 16, four skipped bytes at 20, current LBA 24, backup LBA 32, first usable
            // LBA 40, last usable LBA 48, disk GUID 56-71, entry LBA 72, entry count 80, entry
            // size 84 and entries CRC 88, ending at byte 92.
            int position = 0;

            this.signature = System.Text.Encoding.ASCII.GetString(sector, position, 8);
            position += 8;
            this.revision = Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;
            this.headerSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;
            this.headerCrc = Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;

            // skip the unused field
            position += 4;

            this.currentLba = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(sector, position));
            position += 8;
            this.backupLba = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(sector, position));
            position += 8;
            this.firstUsableLba = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(sector, position));
            position += 8;
            this.lastUsableLba = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(sector, position));
            position += 8;
            byte[] guidBytes = new byte[16];
            Array.Copy(sector, position, guidBytes, 0, 16);
            this.diskGuid = new Guid(guidBytes);
            position += 16;
            this.partitionEntryLba = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(sector, position));
            position += 8;
            this.partitionEntryCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;
            this.partitionEntrySize = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;
            this.partitionEntriesCrc = Utilities.ToLittleEndian32(BitConverter.ToUInt32(sector, position));
            position += 4;
        }

        /// <summary>
        /// Reads the partition entry array and returns a parsed volume for each entry whose start
        /// Create recognizes. Each sanity check below logs the offending value and returns an empty
        /// list when it fails.
        /// </summary>
        public List<FileSystemBase> ReadPartitions(DiskStream disk)
        {
            List<FileSystemBase> partitions = new List<FileSystemBase>();

            // The entry array must begin inside the disk; e.g. entry LBA 2 on a disk of 1000
            // sectors passes.
            if (this.partitionEntryLba >= disk.SectorCount()) // don't try to go beyond the disk
            {
                Utilities.WriteLog(StringTable.CachedText18() + this.partitionEntryLba.ToString());
                return partitions;
            }
            // Entry sizes outside 128 to 4096 bytes are rejected, which also bounds the single
            // buffer allocated below.
            if (this.partitionEntrySize < 128 || this.partitionEntrySize > 4096)
            {
                Utilities.WriteLog(StringTable.CachedText19() + this.partitionEntrySize.ToString());
                return partitions;
            }
            // More than 10000 entries is treated as an unusable header, capping how much is read.
            if (this.partitionEntryCount > 10000)
            {
                Utilities.WriteLog(StringTable.CachedText20() + this.partitionEntryCount.ToString());
                return partitions;
            }
            byte[] entryBytes = new byte[partitionEntrySize]; // each index entry is 128 bytes (could be as high as 4 kilobytes)
            List<GptEntry> entries = new List<GptEntry>();
            // All entries are read back to back after one seek, so each Read must move the
            // position on by partitionEntrySize; e.g. entry LBA 2 with 512-byte sectors starts at
            // byte 1024, and the third 128-byte entry starts at 1280.
            disk.Seek(this.partitionEntryLba * disk.SectorSize());
            for (int i = 0; i < (Int64)partitionEntryCount; i++)
            {
                disk.Read(entryBytes, 0, this.partitionEntrySize);
                // Reusing entryBytes for every entry works because GptEntry copies the GUIDs, LBAs
                // and name into its own fields.
                GptEntry entry = new GptEntry(entryBytes);
                // E.g. with firstUsableLba 34, an entry reporting first LBA 0 is dropped here and
                // never probed.
                if (entry.FirstLba() >= this.firstUsableLba) // skip entries that start before the first usable LBA
                {
                    entries.Add(entry);
                }
            }
            foreach (GptEntry entry in entries)
            {
                Utilities.WriteLog(StringTable.CachedText21() + entry.FirstLba().ToString());
                // The byte offset is first LBA times sector size, e.g. 2048 × 512 = 1048576.
                // Passing requireSignature false skips Create's marker gate, since the table entry
                // itself marks a partition start.
                FileSystemBase found = FileSystemBase.Create(disk, entry.FirstLba() * disk.SectorSize(), false);

                if (found != null)
                {
                    // The GPT entry name is used only when the parser left Label empty, so a label
                    // read from the volume itself wins.
                    if (found.Label.Length == 0 && entry.Name().Length > 0)
                    {
                        found.Label = entry.Name();
                    }
                    partitions.Add(found);
                }
            }
            return partitions;
        }

        /// <summary>
        /// Parses the header and its entry array in one call; FindPartitions calls this only after
        /// Detect has returned true.
        /// </summary>
        public static List<FileSystemBase> Load(DiskStream disk)
        {
            GptHeader header = new GptHeader(disk);
            return header.ReadPartitions(disk);
        }
    }

    /// <summary>
    /// One entry of the GPT partition array, parsed from a buffer of the header's entry size.
    /// </summary>
    public class GptEntry
    {
        private Guid uniqueId;
        private Guid typeId;
        private Int64 firstLba;
        private Int64 lastLba;
        private Int64 attributes;
        private string name;

        public Int64 FirstLba()
        {
            return this.firstLba;
        }
        private void FirstLba(Int64 value)
        {
            this.firstLba = value;
        }
        public string Name()
        {
            return this.name;
        }
        private void Name(string value)
        {
            this.name = value;
        }

        /// <summary>
        /// Layout from byte 0: first GUID 0-15, second GUID 16-31, first LBA 32, last LBA 40,
        /// attributes 48, and the name from 56 to the end of the buffer decoded as UTF-16LE, which
        /// is 36 characters for a 128-byte entry.
        /// </summary>
        public GptEntry(byte[] data)
        {
            int position = 0;
            byte[] guidBytes = new byte[16];
            Array.Copy(data, position, guidBytes, 0, 16); // Unique ID for this partition
            this.uniqueId = new Guid(guidBytes);
            position += 16;
            Array.Copy(data, position, guidBytes, 0, 16); // Partition Type Guid
            this.typeId = new Guid(guidBytes);
            position += 16;
            this.FirstLba((Int64)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, position))); // First LBA
            position += 8;
            this.lastLba = (Int64)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, position)); // Last LBA (inclusive, usually odd)
            position += 8;
            this.attributes = (Int64)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, position)); // Attributes
            position += 8;
            // After decoding, every occurrence of one StringTable text in the name is replaced by
            // another.
            this.Name(Encoding.Unicode.GetString(data, position, data.Length - position).Replace(StringTable.CachedText22(), StringTable.CachedText15())); // Partition Name
        }
    }
}

namespace Core
{
    /// <summary>
    /// Reads the four-slot partition table in sector 0 and follows extended partitions through
    /// their chained boot records.
    /// </summary>
    public class MbrReader
    {
        /// <summary>
        /// True when bytes 510-511 or the last two bytes of sector 0 are 0x55 0xAA; with 512-byte
        /// sectors both tests look at the same bytes, with 4096-byte sectors the second looks at
        /// bytes 4094-4095.
        /// </summary>
        public static bool HasMbrSignature(DiskStream disk)
        {
            bool found = false;
            byte[] sector = new byte[disk.SectorSize()];
            disk.Seek(0);
            disk.Read(sector, 0, disk.SectorSize());

            if ((sector[510] == 0x55 && sector[511] == 0xaa)
                || (sector[disk.SectorSize() - 2] == 0x55 && sector[disk.SectorSize() - 1] == 0xaa))
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Probes each primary slot with Create. A slot that yields no parser but carries one of
        /// the three extended type bytes is followed into its chain of extended boot records. An
        /// exception in one slot is logged and the next slot is still processed.
        /// </summary>
        public static List<FileSystemBase> ReadPartitions(DiskStream disk)
        {
            List<FileSystemBase> partitions = new List<FileSystemBase>();

            byte[] buffer = new byte[disk.SectorSize()]; // one sector at a time, don't want to read too much (errors) looking for a partition table
            disk.Seek(0);
            disk.Read(buffer, 0, buffer.Length); // read sector 0
            MbrPartitionEntry[] entries = new MbrPartitionEntry[4]; // primary partition table has four partitions

            const Int32 entrySize = 16;
            // Slots start at byte 446 and take 16 bytes each, at 446, 462, 478 and 494, ending at
            // 510 where the boot signature begins.
            int position = 446;
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = new MbrPartitionEntry(buffer, position);
                position += entrySize;
            }
            foreach (MbrPartitionEntry entry in entries)
            {
                try
                {
                    Utilities.WriteLog(StringTable.CachedText21() + entry.RelativeStart.ToString());
                    // Every slot is probed, empty ones too; a slot whose start is 0 probes offset
                    // 0 again, and FindPartitions later drops such repeats by offset.
                    FileSystemBase found = FileSystemBase.Create(disk, entry.RelativeStart * disk.SectorSize(), false);
                    if (found != null)
                    {
                        partitions.Add(found);
                    }
                    else
                    {
                        // Only a slot with no recognizable volume at its start is treated as an
                        // extended container.
                        if (entry.Type == 0x0F || entry.Type == 0x0C || entry.Type == 0x05)
                        {
                            // The first record is read at the extended partition's own first
                            // sector, which is also the base for the first level of logical
                            // starts.
                            ExtendedBootRecord ebr = new ExtendedBootRecord(disk, entry.RelativeStart); // start looking at the extended partition
                            Int64 baseSector = entry.RelativeStart;
                            // At most 100 records are followed, bounding the walk even when the
                            // links form a cycle.
                            for (int depth = 0; depth < 100; depth++)
                            {
                                bool descended = false;
                                foreach (MbrPartitionEntry logical in ebr.Entries)
                                {
                                    // Each logical start is added to the sector of the record
                                    // being read, e.g. a record at sector 1000 with RelativeStart
                                    // 63 probes sector 1063, byte 544256 with 512-byte sectors.
                                    // A link to the next record (types 0x05 and 0x0F) counts
                                    // from the extended partition's start instead.
                                    Int64 origin = logical.Type == 0x0F || logical.Type == 0x05 ? entry.RelativeStart : baseSector;
                                    found = FileSystemBase.Create(disk, (origin + logical.RelativeStart) * disk.SectorSize(), false);
                                    if (found != null)
                                    {
                                        partitions.Add(found);
                                    }
                                    else
                                    {
                                        // A link that also yields no volume replaces ebr and
                                        // baseSector; the foreach keeps walking the array it
                                        // started with, and the new record is read on the next
                                        // pass.
                                        if (logical.Type == 0x0F || logical.Type == 0x0C || logical.Type == 0x05)
                                        {
                                            ebr = new ExtendedBootRecord(disk, origin + logical.RelativeStart);
                                            baseSector = origin + logical.RelativeStart;
                                            descended = true;
                                        }
                                    }
                                }
                                // The chain ends at the first record in which no link is followed.
                                if (!descended)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while walking one slot ends that slot only; volumes already
                    // added stay in the list.
                    Utilities.WriteLog(StringTable.CachedText23() + ex.Message);
                }
            }
            return partitions;
        }
    }
}

namespace Core
{
    /// <summary>
    /// One 16-byte slot: status at 0, start head, sector and cylinder at 1-3, type at 4, end head,
    /// sector and cylinder at 5-7, relative start sector at 8-11 and sector count at 12-15.
    /// </summary>
    public class MbrPartitionEntry
    {
        public Int64 StartLba;
        public byte Status;
        public byte StartHead;
        public byte StartSector;
        public byte StartCylinder;
        public byte Type; // partition type
        public byte EndHead;
        public byte EndSector;
        public byte EndCylinder;
        public UInt32 RelativeStart;
        public UInt32 SectorCount;
        public const Int32 EntrySize = 16; // 16 bytes per partition table entry

        public MbrPartitionEntry(byte[] bytes, int offset)
        {
            int bytesOffset = offset;
            this.Status = bytes[bytesOffset]; bytesOffset++;
            this.StartHead = bytes[bytesOffset]; bytesOffset++;
            this.StartSector = bytes[bytesOffset]; bytesOffset++;
            this.StartCylinder = bytes[bytesOffset]; bytesOffset++;
            this.Type = bytes[bytesOffset]; bytesOffset++;
            this.EndHead = bytes[bytesOffset]; bytesOffset++;
            this.EndSector = bytes[bytesOffset]; bytesOffset++;
            this.EndCylinder = bytes[bytesOffset]; bytesOffset++;
            this.RelativeStart = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, bytesOffset)); bytesOffset += 4;
            this.SectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, bytesOffset)); bytesOffset += 4;

            this.StartLba = this.RelativeStart;
        }
    }

    /// <summary>
    /// Reads the given sector number and parses its four slots at the same offsets as sector 0;
    /// e.g. sector 1000 is read from byte 512000 with 512-byte sectors.
    /// </summary>
    public class ExtendedBootRecord
    {
        public MbrPartitionEntry[] Entries;
        public ExtendedBootRecord(DiskStream disk, Int64 sectorNumber)
        {
            byte[] sector = new byte[disk.SectorSize()];
            disk.Seek(sectorNumber * disk.SectorSize()); // don't forget to multiply the starting number of sectors to get the actual starting sector in bytes
            disk.Read(sector, 0, sector.Length);

            Int32 position = 446; // starting position of partition 1 in the partition table 
            this.Entries = new MbrPartitionEntry[4]; // primary partition table always has 4 partitions at most

            for (int i = 0; i < this.Entries.Length; i++)
            {
                this.Entries[i] = new MbrPartitionEntry(sector, position);
                position = position + MbrPartitionEntry.EntrySize;
            }
        }
    }
}

namespace Core
{
    /// <summary>
    /// Base for every volume parser. It keeps the disk, the byte offset, the label, the partition
    /// kind, the index, the active flag, and a list of records that subclasses fill through
    /// AddMatchingFile.
    /// </summary>
    public abstract class FileSystemBase
    {
        public delegate void CompletedHandler(List<Record> records);

        public delegate bool ProgressHandler(string message, double progress, ProgressStage stage);

        public abstract void Extract(Record record, Stream output, UInt64 maxLength);

        public abstract string Describe(Record record);

        public abstract Int64 GetSize();

        public abstract void WriteFileProperties(Record record, MetadataSink sink);

        public abstract List<Record> ListFiles();

        public abstract event CompletedHandler FileFound;

        public abstract event ProgressHandler Progress;

        /// <summary>
        /// Static and shared by all instances. Scan clears it at its start and checks it after each
        /// probe, so another thread can end the sector walk by setting it.
        /// </summary>
        public static bool StopRequested;

        /// <summary>
        /// Byte offset of the volume's start within the disk, as given to the constructor.
        /// </summary>
        private Int64 offset;

        public Int64 Offset()
        {
            return this.offset;
        }
        protected void Offset(Int64 value)
        {
            this.offset = value;
        }

        private DiskStream disk;

        public DiskStream Disk()
        {
            return this.disk;
        }
        private void Disk(DiskStream value)
        {
            this.disk = value;
        }

        public string Label;

        /// <summary>
        /// Returns Label passed through SanitizeFileName, or a StringTable default text when the
        /// sanitized result is empty.
        /// </summary>
        public string GetLabel()
        {
            string label = Utilities.SanitizeFileName(this.Label);

            if (label.Length > 0)
            {
                return label;
            }
            else
            {
                return StringTable.CachedText24();
            }
        }

        /// <summary>
        /// Set by subclasses through the protected setter; ToString shows it, and Scan reads it to
        /// find Joliet ISO parsers.
        /// </summary>
        private ObriRa.PartitionType partitionKind;

        public ObriRa.PartitionType PartitionKind()
        {
            return this.partitionKind;
        }
        protected void PartitionKind(ObriRa.PartitionType value)
        {
            this.partitionKind = value;
        }

        private Int32 index;

        public Int32 Index()
        {
            return this.index;
        }
        protected void Index(Int32 value)
        {
            this.index = value;
        }

        /// <summary>
        /// Both ends are excluded: for a volume at 1000 with size 500, positions 1000 and 1500
        /// return false and 1001 to 1499 return true.
        /// </summary>
        public bool ContainsOffset(Int64 position)
        {
            return (position > this.Offset() && position < this.Offset() + this.GetSize());
        }

        /// <summary>
        /// Scan sets this on volumes found by probing sectors rather than through a partition
        /// table.
        /// </summary>
        public bool FoundByScan = false;
        private bool isActive = false;
        /// <summary>
        /// Chooses between the two branches of AddMatchingFile and starts out true.
        /// </summary>
        private bool exhaustiveSearch = true;

        public bool IsActive()
        {
            return this.isActive;
        }
        protected void IsActive(bool value)
        {
            this.isActive = value;
        }

        /// <summary>
        /// Records collected for this volume; Files returns this same list object rather than a
        /// copy, so callers see ClearFiles and later additions.
        /// </summary>
        private List<Record> files;

        /// <summary>
        /// Label starts as a StringTable text that ToString compares against to tell whether a
        /// label was ever set.
        /// </summary>
        public FileSystemBase(DiskStream disk, Int64 offset)
        {
            this.Disk(disk);
            this.Offset(offset);
            this.Label = StringTable.CachedText15();
            this.IsActive(false);

            this.files = new List<Record>();
        }

        protected void ClearFiles()
        {
            this.files.Clear();
        }

        /// <summary>
        /// With exhaustiveSearch set, every record is kept; otherwise a record is kept only when
        /// its name's extension matches an enabled format of a registered carver.
        /// </summary>
        protected void AddMatchingFile(Record record)
        {
            if (this.exhaustiveSearch) // perform exhaustive signature search
            {
                this.files.Add(record);
            }
            else // quickly look for filenames ending in these extensions
            {
                // The extension is the text after the last dot, lowercased, e.g. "photo.JPG" gives
                // "jpg"; a name without a dot is skipped, and a record matching two enabled
                // formats is added twice.
                string[] parts = record.Name.Split(new char[] { '.' });
                if (parts.Length > 1)
                {
                    string extension = parts[parts.Length - 1].ToLower();
                    foreach (Carver carver in CarverRegistry.Carvers())
                    {
                        foreach (FormatDefinition format in carver.Formats())
                        {
                            if (format.isEnabled)
                            {
                                if (extension == format.Name().ToLower())
                                {
                                    this.files.Add(record);
                                }
                            }
                        }
                    }
                }
            }
        }

        protected List<Record> Files()
        {
            return this.files;
        }

        /// <summary>
        /// Adds the size and the start offset, each with the extra rendering that Add4 appends by
        /// default.
        /// </summary>
        public virtual void WriteProperties(MetadataSink sink) // put properties of this class into an XML document
        {
            sink.Add4(StringTable.CachedText25(), this.GetSize());
            sink.Add4(StringTable.CachedText26(), this.Offset());
        }

        /// <summary>
        /// The virtual defaults here accept and support no record, report file offset 0, and do
        /// nothing in OnFileFound or Reset; only overrides change these answers.
        /// </summary>
        public virtual bool Accepts(Record record)
        {
            return false;
        }

        public virtual Int64 GetFileOffset(Record record)
        {
            return 0;
        }

        public virtual bool SupportsFile(Record record)
        {
            return false;
        }

        public virtual void OnFileFound(Record record)
        {
        }

        public virtual void Reset()
        {
        }

        /// <summary>
        /// Builds a translated format filled with PartitionKind and a separator. It then adds a
        /// translated placeholder when Label still equals the constructor's initial text; otherwise
        /// it adds the label between two copies of one StringTable text.
        /// </summary>
        public override string ToString()
        {
            string text = String.Format(Localizer.Translate(StringTable.CachedText27()), this.PartitionKind().ToString()) + StringTable.CachedText28();
            if (this.Label == StringTable.CachedText15())
            {
                text = text + Localizer.Translate(StringTable.CachedText29());
            }
            else
            {
                text = text + StringTable.CachedText30() + this.Label + StringTable.CachedText30();
            }
            return text;
        }

        /// <summary>
        /// Probes one byte offset and returns a new parser for the first known layout found there,
        /// or null. An exception from a signature test or a parser constructor is logged and gives
        /// null, but errors in the read before the try reach the caller.
        /// </summary>
        public static FileSystemBase Create(DiskStream disk, Int64 offset, bool requireSignature) // check all signatures for a logical partition, return the most appropriate class
        {
            // Sector sizes below FallbackSectorSize are refused before any read.
            if (disk.SectorSize() < DiskStream.FallbackSectorSize)
            {
                return null;
            }
            // A small image whose path ends with a StringTable suffix and that is under 200000
            // bytes is tried as D64Volume at offset 0, whatever offset was asked for; if that
            // constructor throws, probing goes on as usual.
            if (disk.DevicePath().ToLower().EndsWith(StringTable.CachedText31()) && disk.Length() < 200000) // small disk image file
            {
                try
                {
                    return new D64Volume(disk, 0);
                }
                catch { } // just treat normally, it's not a valid image
            }
            // The highest byte tested below is 1081, the ext magic at 1080-1081, so the buffer has
            // to reach past it; e.g. a 4096-byte sector that is not below DefaultSectorSize makes
            // a 16384-byte read.
            byte[] header = new byte[4 * (disk.SectorSize() < DiskStream.DefaultSectorSize ? DiskStream.DefaultSectorSize : disk.SectorSize())]; // four sectors, so we can get the whole boot sector and the end signature for FAT
            // Seek and Read share the disk's position, which is why Scan wraps its calls to Create
            // in lock(disk).
            disk.Seek(offset);
            disk.Read(header, 0, header.Length);

            FileSystemBase result = null;
            try
            {
                // With requireSignature false, every layout test below runs. With true, one of the
                // listed markers must be present first, so arbitrary sectors probed by Scan are
                // passed over.
                if (requireSignature == false || ((header[510] == 0x55 && header[511] == 0xaa)
                    || (header[disk.SectorSize() - 2] == 0x55 && header[disk.SectorSize() - 1] == 0xaa)
                    || (header[0] == 0x01 && header[1] == 0x43 && header[2] == 0x44 && header[3] == 0x30 && header[4] == 0x30 && header[5] == 0x31) // ISO9660 volume descriptor header "\x01CD001"
                    || (header[0] == 0x00 && header[1] == 0x42 && header[2] == 0x45 && header[3] == 0x41 && header[4] == 0x30 && header[5] == 0x31) // "BEA01" extended area descriptor (UDF)
                    || (header[504] == 0x44 && header[505] == 0x55 && header[506] == 0x2b) // "DU+" signature, in two byte orders
                    || (header[506] == 0x44 && header[507] == 0x55 && header[504] == 0x2b)))
                {
                    // The tests run in this order and the first match wins, so a boot sector
                    // carrying FAT text at 54 is parsed as FAT even if later markers would also
                    // match.
                    if ((header[54] == 0x46 && header[55] == 0x41 && header[56] == 0x54 && header[57] == 0x31 && header[58] == 0x32) // FAT12, at offset 54, always
                        || (header[54] == 0x46 && header[55] == 0x41 && header[56] == 0x54 && header[57] == 0x31 && header[58] == 0x36)) // FAT16
                    {
                        result = new FatVolume(disk, offset);
                    }
                    else if (header[82] == 0x46 && header[83] == 0x41 && header[84] == 0x54 && header[85] == 0x33 && header[86] == 0x32) // FAT32, at offset 82, always
                    {
                        if (header[44] > 0) // and root directory cluster always > 0
                        {
                            result = new FatVolume(disk, offset);
                        }
                    }
                    else if (header[8] == 0x49 && header[9] == 0x48 && header[10] == 0x43) // "IHC" in the OEM name
                    {
                        result = new FatVolume(disk, offset);
                    }
                    else if (header[3] == 0x4e && header[4] == 0x54 && header[5] == 0x46 && header[6] == 0x53) // NTFS signature at beginning of partition
                    {
                        result = new WofCompressedVolume(disk, offset);
                    }
                    else if (header[3] == 0x45 && header[4] == 0x58 && header[5] == 0x46 && header[6] == 0x41 && header[7] == 0x54) // EXFAT signature
                    {
                        result = new ExFatVolume(disk, offset);
                    }
                    else if (header[1024] == 0x48 && (header[1025] == 0x2b || header[1025] == 0x58)) // HFS+ or HFSX signature at offset 0x400
                    {
                        result = new HfsPlusFileSystem(disk, offset);
                    }
                    else if (header[1024] == 0x42 && header[1025] == 0x44) // HFS volume signature
                    {
                        result = new HfsPartition(disk, offset);
                    }
                    else if (header[1080] == 0x53 && header[1081] == 0xef) // EXT2/3/4 signature at offset 1080
                    {
                        result = new Ext4Volume(disk, offset);
                    }
                    else if (header[3] == 0x4f && header[4] == 0x53 && header[5] == 0x32 && header[6] == 0x20) // OS/2 boot sector signature
                    {
                        result = new HpfsVolume(disk, offset);
                    }
                    else if (header[32] == 0x4E && header[33] == 0x58 && header[34] == 0x53 && header[35] == 0x42) // container signature "NXSB"
                    {
                        result = new ContainerReader(disk, offset);
                    }
                    else if (header[3] == 0x52 && header[4] == 0x65 && header[5] == 0x46 && header[6] == 0x53) // ReFS signature
                    {
                        result = new ClusterVolume(disk, offset);
                    }
                    else if (header[0] == 0x01 && header[1] == 0x43 && header[2] == 0x44 && header[3] == 0x30 && header[4] == 0x30 && header[5] == 0x31) // ISO9660 volume descriptor header "\x01CD001"
                    {
                        // The base is moved back 16 sectors when the offset allows it, e.g. a
                        // match at 32768 with 2048-byte sectors gives base 0; nearer the start of
                        // the disk the offset is used unchanged.
                        bool hasLeadIn = offset >= 16 * disk.SectorSize();
                        result = new IsoFileSystem(disk, hasLeadIn ? offset - 16 * disk.SectorSize() : offset, true);
                    }
                    else if (header[0] == 0x00 && header[1] == 0x42 && header[2] == 0x45 && header[3] == 0x41 && header[4] == 0x30 && header[5] == 0x31 && offset == 0x8000) // "BEA01" extended area descriptor (UDF)
                    {
                        // UDF is accepted only when the probe offset is 0x8000 (32768), and the
                        // volume is then built at offset 0.
                        result = new UdfVolume(disk, 0);
                    }
                    else if (header[504] == 0x44 && header[505] == 0x55 && header[506] == 0x2b && header[507] == 0x00 && (header[508] == 0x01 || header[508] == 0x02)) // "DU+\0" signature
                    {
                        // Byte 508 selects the block size, 2 giving 1024 and anything else 512.
                        // The volume begins two blocks before the end of the probed sector, e.g.
                        // offset 1048576 with 512-byte sectors and blocks gives 1048576 + 512 −
                        // 1024 = 1048064.
                        Int32 blockSize = header[508] == 0x02 ? 1024 : 512;
                        result = new RecordVolume(disk, offset + disk.SectorSize() - blockSize * 2, blockSize, VolumeLayout.Embedded, Utilities.ByteOrder.LittleEndian);
                    }
                    else if (header[504] == 0x2b && header[505] == 0x00 && header[506] == 0x44 && header[507] == 0x55 && (header[510] == 0x01 || header[510] == 0x02)) // "+\0DU" signature
                    {
                        // Same as the case above for the other byte order, with the block size
                        // taken from byte 510 instead.
                        Int32 blockSize = header[510] == 0x02 ? 1024 : 512;
                        result = new RecordVolume(disk, offset + disk.SectorSize() - blockSize * 2, blockSize, VolumeLayout.Embedded, Utilities.ByteOrder.MixedEndian);
                    }
                    else if (header[3] == 0x49 && header[4] == 0x42 && header[5] == 0x4d && header[6] == 0x20) // boot sector OEM name "IBM "
                    {
                        result = new FatVolume(disk, offset);
                    }
                    else if (header[3] == 0x88 && header[4] == 0x00 && header[5] == 0x00 && header[6] == 0x00 && header[510] == 0x55 && header[511] == 0xaa)
                    {
                        result = new LinearVolume(disk, offset);
                    }
                    else if (requireSignature == false && disk.Length() < 1600000)
                    {
                        result = new FatVolume(disk, offset);
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(StringTable.CachedText32() + offset.ToString() + StringTable.CachedText28() + ex.Message);
                Utilities.LogException(ex);
            }
            return result;
        }

        /// <summary>
        /// Collects volumes from each source in turn: the whole disk at offset 0, the GPT when
        /// Detect finds it, then the first present of the MBR, PartitionMap and XboxPartitionTable
        /// layouts. GPT sits outside that chain, so a disk with both GPT and MBR signatures is read
        /// by both readers.
        /// </summary>
        private static List<FileSystemBase> FindPartitions(DiskStream disk) // find all logical partitions
        {
            Utilities.WriteLog(StringTable.CachedText33());
            List<FileSystemBase> partitions = new List<FileSystemBase>();
            if (disk.SectorSize() < DiskStream.FallbackSectorSize)
            {
                return partitions;
            }
            Utilities.WriteLog(StringTable.CachedText34());
            // Offset 0 is probed first, so an unpartitioned volume or image is found and listed
            // ahead of any table entries.
            FileSystemBase whole = Create(disk, 0, false);
            if (whole != null)
            {
                partitions.Add(whole);
            }

            if (GptHeader.Detect(disk))
            {
                partitions.AddRange(GptHeader.Load(disk));
            }
            if (MbrReader.HasMbrSignature(disk))
            {
                partitions.AddRange(MbrReader.ReadPartitions(disk));
            }
            else if (PartitionMap.IsPresent(disk))
            {
                partitions.AddRange(PartitionMap.ReadPartitions(disk));
            }
            else if (XboxPartitionTable.IsPresent(disk))
            {
                partitions.AddRange(XboxPartitionTable.ReadPartitions(disk));
            }

            // Only the first volume at each offset is kept. Later ones, e.g. an MBR slot repeating
            // a GPT entry's start, are gathered and removed after the loop, because changing a
            // List while a foreach enumerates it throws.
            System.Collections.Generic.HashSet<Int64> offsets = new System.Collections.Generic.HashSet<Int64>();
            List<FileSystemBase> duplicates = new List<FileSystemBase>();
            foreach (FileSystemBase partition in partitions)
            {
                if (offsets.Contains(partition.Offset()))
                {
                    duplicates.Add(partition);
                }
                else
                {
                    offsets.Add(partition.Offset());
                }
            }
            foreach (FileSystemBase duplicate in duplicates)
            {
                partitions.Remove(duplicate);
            }
            return partitions;
        }

        /// <summary>
        /// Tries to locate known filesystems.
        /// </summary>
        /// <param name="disk">The disk to search.</param>
        /// <param name="addPlainIso">When true, a non-Joliet parser is added in front of each Joliet one.</param>
        public static void Scan(DiskStream disk, bool addPlainIso = false) // prepare a list of all valid partitions
        {
            // Reset here so that a stop requested during an earlier scan doesn't end this one.
            StopRequested = false;
            disk.Observers.Clear();
            try // add all found partitions to the list
            {
                // The list from FindPartitions replaces Observers; if it throws, the error is
                // logged and Observers stays the list cleared above, which leads into the fallback
                // probing.
                disk.Observers = FileSystemBase.FindPartitions(disk);
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }

            // Fallback probing runs only when no volume was found, and with requireSignature true
            // each probe must pass Create's marker gate.
            if (disk.Observers.Count == 0 && disk.SectorSize() >= DiskStream.FallbackSectorSize) // still no partitions found, check at certain fixed offsets
            {
                // The walk covers 20000 sectors or the disk's sector count, whichever is smaller,
                // e.g. at most 10240000 bytes with 512-byte sectors.
                Int64 maxSector = 20000; // only do this up to the first 20,000 sectors
                if (disk.SectorCount() < maxSector)
                {
                    maxSector = disk.SectorCount();
                }
                for (Int64 sector = 0; sector < maxSector; sector++) // walk sector by sector
                {
                    try
                    {
                        FileSystemBase found = null;
                        lock (disk) // prevent other threads from passing until we set the offset and call Read()
                        {
                            found = FileSystemBase.Create(disk, sector * disk.SectorSize(), true);
                        }

                        if (found != null)
                        {
                            found.FoundByScan = true; // flag it as non-standard
                            disk.Observers.Add(found);
                        }

                        // The flag is checked after the probe, so the sector in progress is
                        // finished and any volume found there is kept.
                        if (StopRequested)
                        {
                            break;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // A thread abort ends Scan at once, skipping the duplicate removal and ISO
                        // handling below.
                        return;
                    }
                    catch (IOException)
                    {
                        // An IOException ends the walk, while any other error is logged and the
                        // next sector is tried.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Utilities.WriteLog(StringTable.CachedText35() + ex.Message);
                        Utilities.LogException(ex);
                    }
                }

                // These three sector numbers are also probed, each only when it lies inside the
                // disk.
                foreach (Int64 fixedSector in new Int64[] { 411648, 411660, 1026048 }) // logical offsets
                {
                    if (fixedSector < disk.SectorCount())
                    {
                        try
                        {
                            FileSystemBase found = null;
                            lock (disk) // prevent other threads from passing until we set the offset and call Read()
                            {
                                found = FileSystemBase.Create(disk, fixedSector * disk.SectorSize(), true);
                            }

                            if (found != null)
                            {
                                found.FoundByScan = true; // flag it as non-standard
                                disk.Observers.Add(found);
                            }

                            if (StopRequested)
                            {
                                break;
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            return;
                        }
                        catch (IOException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            Utilities.WriteLog(StringTable.CachedText35() + ex.Message);
                            Utilities.WriteLog(ex.StackTrace);
                        }
                    }
                }
            }
            // Each pass removes some other entry with the same offset, and i-- with break makes
            // the same i be checked again. Earlier entries are already unique by then, so the
            // later duplicate is the one removed, e.g. offsets [0, 0, 2048] become [0, 2048].
            for (Int32 i = 0; i < disk.Observers.Count; i++) // get rid of duplicates
            {
                for (Int32 j = 0; j < disk.Observers.Count; j++)
                {
                    if (i != j && disk.Observers[i].Offset() == disk.Observers[j].Offset())
                    {
                        disk.Observers.RemoveAt(j);
                        i--;
                        break;
                    }
                }
            }
            // For each ISO parser, extra parsers at the same offset are inserted in front of it,
            // and i steps past each insert so it still points at the original. E.g. a Joliet
            // parser with UDF present ends as [plain ISO, UDF, Joliet]. Running after the
            // duplicate removal keeps these same-offset entries in the list.
            for (Int32 i = 0; i < disk.Observers.Count; i++)
            {
                try
                {
                    if (disk.Observers[i] is IsoFileSystem)
                    {
                        if (addPlainIso == true && disk.Observers[i].PartitionKind() == PartitionType.Joliet)
                        { // prepend a non-Joliet parser in cases where the Joliet extension parser gets invoked
                            disk.Observers.Insert(i, new IsoFileSystem(disk, disk.Observers[i].Offset(), false));
                            i++;
                        }
                        if (((IsoFileSystem)disk.Observers[i]).HasUdf())
                        {
                            disk.Observers.Insert(i, new UdfVolume(disk, disk.Observers[i].Offset()));
                            i++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error on one entry is logged and the remaining entries are still handled.
                    Utilities.WriteLog(StringTable.CachedText35() + ex.Message);
                    Utilities.WriteLog(ex.StackTrace);
                }
            }
        }
    }
}

namespace Core
{
    /// <summary>
    /// Recognizes the header by seven ASCII bytes at 0x180-0x186 of sector 0 and builds two
    /// RecordVolume instances from fields of that sector.
    /// </summary>
    public class XboxPartitionTable
    {
        public static bool IsPresent(DiskStream disk)
        {
            bool found = false;
            byte[] sector = new byte[disk.SectorSize()];
            disk.Seek(0);
            disk.Read(sector, 0, disk.SectorSize());
            if (sector[0x180] == 0x78 && sector[0x181] == 0x65 && sector[0x182] == 0x6e && sector[0x183] == 0x69 && sector[0x184] == 0x78 && sector[0x185] == 0x62 && sector[0x186] == 0x64) // header signature "xenixbd"
            {
                found = true;
            }
            return found;
        }

        public static List<FileSystemBase> ReadPartitions(DiskStream disk)
        {
            List<FileSystemBase> partitions = new List<FileSystemBase>();
            byte[] sector = new byte[disk.SectorSize()];
            disk.Seek(0);
            disk.Read(sector, 0, sector.Length);

            try
            {
                // The block size is the 16-bit field at 0x19C; it must be a multiple of 512 and no
                // more than 32768, otherwise no volumes are returned.
                int blockSize = BitConverter.ToUInt16(sector, 0x19C);
                if (blockSize % 512 != 0 || blockSize > 32768)
                {
                    return partitions;
                }

                // The first volume starts at the 16-bit block number at 0x1CE times the block
                // size, e.g. block 100 of 512 bytes gives byte 51200.
                int start = BitConverter.ToUInt16(sector, 0x1CE) * blockSize;
                Utilities.WriteLog(StringTable.CachedText36() + start.ToString());
                partitions.Add(new RecordVolume(disk, start, blockSize, VolumeLayout.Partitioned, Utilities.ByteOrder.LittleEndian));

                // The second volume is always placed at block 13329, e.g. 13329 × 512 = 6824448
                // with 512-byte blocks.
                start = 13329 * blockSize; // second header
                Utilities.WriteLog(StringTable.CachedText36() + start.ToString());
                partitions.Add(new RecordVolume(disk, start, blockSize, VolumeLayout.Partitioned, Utilities.ByteOrder.LittleEndian));
            }
            catch (Exception ex)
            {
                // An exception while reading the fields or building a RecordVolume is logged, and
                // any volume added before it is still returned.
                Utilities.WriteLog(StringTable.CachedText23() + ex.Message);
            }

            return partitions;
        }
    }
}

namespace Core
{
    /// <summary>
    /// Ordered list of name and value text pairs. Add4 and Add2 format a number and then pass it
    /// through Add3, which appends without checking for repeated names.
    /// </summary>
    public class MetadataSink
    {
        private readonly List<MetadataSink.ReportEntry> entries;

        public List<MetadataSink.ReportEntry> Entries()
        {
            return this.entries;
        }

        public MetadataSink()
        {
            this.entries = new List<MetadataSink.ReportEntry>();
        }

        public void Add3(string name, string value)
        {
            this.Entries().Add(new MetadataSink.ReportEntry(name, value));
        }

        /// <summary>
        /// Renders the value in decimal and, when showHex is true, appends a second rendering made
        /// with a StringTable format string, placed between two StringTable texts.
        /// </summary>
        public void Add4(string name, Int64 value, bool showHex = true)
        {
            string text = value.ToString();
            if (showHex)
            {
                text = text + StringTable.CachedText37() + value.ToString(StringTable.CachedText38()) + StringTable.CachedText9();
            }
            this.Add3(name, text);
        }

        /// <summary>
        /// Works like Add4, but a non-null description replaces the decimal text; the second
        /// rendering of value is still appended when showHex is true.
        /// </summary>
        public void Add2(string name, string description, Int64 value, bool showHex = true)
        {
            string text = description == null ? value.ToString() : description;
            if (showHex)
            {
                text = text + StringTable.CachedText37() + value.ToString(StringTable.CachedText38()) + StringTable.CachedText9();
            }
            this.Add3(name, text);
        }

        /// <summary>
        /// The pair can't change once built, because the setters are private and only the
        /// constructor calls them.
        /// </summary>
        public class ReportEntry
        {
            private string key;

            public string Key()
            {
                return this.key;
            }

            private void Key(string value)
            {
                this.key = value;
            }

            private string value;

            public string Value()
            {
                return this.value;
            }
            private void Value(string value)
            {
                this.value = value;
            }

            public ReportEntry(string key, string value)
            {
                this.Key(key);
                this.Value(value);
            }
        }
    }
}
