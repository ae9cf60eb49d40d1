/*
 * Reads an ISO 9660 image, with Joliet names when a supplementary descriptor is present, from a
 * disk stream at a byte offset, and lists and extracts its files. The constructor sets the sector
 * size, then reads the volume descriptor at sector 16 and scans the sectors after it for a
 * supplementary descriptor. It then loads the root directory's entries. Reset walks the tree
 * depth-first through ScanDirectory and ReadDirectoryRecords, raising Progress events and handing
 * files to AddMatchingFile. All disk reads lock on Disk(), so each seek and its read stay paired.
 */
using App.Resources;
using Core;
using ObriRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Forms
{
  public class IsoFileSystem : FileSystemBase
  {
    /// <summary>
    /// Invoked by Reset once the scan ends, and added to or removed from only through the
    /// compare-exchange loops below.
    /// </summary>
    private FileSystemBase.CompletedHandler completedHandler;
    private FileSystemBase.ProgressHandler progressHandler;
    private const int FirstDescriptorSector = 16;
    /// <summary>
    /// The primary descriptor read from sector 16, or the last valid supplementary descriptor found
    /// after it; its RootDirectory is the top of every listing.
    /// </summary>
    private IsoFileSystem.VolumeDescriptor descriptor;
    /// <summary>
    /// Set only during the constructor's descriptor scan.
    /// </summary>
    private readonly bool hasUdf;

    /// <summary>
    /// Lock-free add: if another thread swaps the field between the read and CompareExchange, the
    /// exchange returns that newer value and the loop retries against it, so no concurrent
    /// subscription is lost.
    /// </summary>
    public void AddCompletedHandler(FileSystemBase.CompletedHandler handler)
    {
      FileSystemBase.CompletedHandler current = this.completedHandler;
      FileSystemBase.CompletedHandler previous;
      do
      {
        previous = current;
        FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler) Delegate.Combine(previous, handler);
        current = Interlocked.CompareExchange(ref this.completedHandler, combined, previous);
      }
      while (current != previous);
    }

    /// <summary>
    /// Same retry loop as the add; removing a handler that is not subscribed leaves the delegate
    /// unchanged.
    /// </summary>
    public void RemoveCompletedHandler(FileSystemBase.CompletedHandler handler)
    {
      FileSystemBase.CompletedHandler current = this.completedHandler;
      FileSystemBase.CompletedHandler previous;
      do
      {
        previous = current;
        FileSystemBase.CompletedHandler remaining = (FileSystemBase.CompletedHandler) Delegate.Remove(previous, handler);
        current = Interlocked.CompareExchange(ref this.completedHandler, remaining, previous);
      }
      while (current != previous);
    }

    public void AddProgressHandler(FileSystemBase.ProgressHandler handler)
    {
      FileSystemBase.ProgressHandler current = this.progressHandler;
      FileSystemBase.ProgressHandler previous;
      do
      {
        previous = current;
        FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler) Delegate.Combine(previous, handler);
        current = Interlocked.CompareExchange(ref this.progressHandler, combined, previous);
      }
      while (current != previous);
    }

    public void RemoveProgressHandler(FileSystemBase.ProgressHandler handler)
    {
      FileSystemBase.ProgressHandler current = this.progressHandler;
      FileSystemBase.ProgressHandler previous;
      do
      {
        previous = current;
        FileSystemBase.ProgressHandler remaining = (FileSystemBase.ProgressHandler) Delegate.Remove(previous, handler);
        current = Interlocked.CompareExchange(ref this.progressHandler, remaining, previous);
      }
      while (current != previous);
    }

    public override event FileSystemBase.CompletedHandler FileFound
    {
      add { AddCompletedHandler(value); }
      remove { RemoveCompletedHandler(value); }
    }

    public override event FileSystemBase.ProgressHandler Progress
    {
      add { AddProgressHandler(value); }
      remove { RemoveProgressHandler(value); }
    }

    public bool HasUdf()
    {
      return this.hasUdf;
    }

    public IsoFileSystem(DiskStream disk, long offset, bool scanDescriptors = true)
      : base(disk, offset)
    {
      this.PartitionKind(PartitionType.ISO9660);
      // The sector size must be stored before anything else, because the buffer size and every
      // byte offset in ReadSectors are multiplied by Index().
      this.Index(disk.SectorSize());
      byte[] buffer = new byte[this.Index()];
      this.ReadSectors(16L, buffer, this.Index());
      this.descriptor = new IsoFileSystem.VolumeDescriptor(this, buffer, 0);
      if (scanDescriptors)
      {
        try
        {
          // Checks up to 99 further sectors (17 to 115). A valid supplementary descriptor replaces
          // the current one, so the last one found wins. An identifier outside the accepted
          // StringTable set ends the loop, and any read or parse exception ends it silently.
          for (int index = 1; index < 100; ++index)
          {
            this.ReadSectors(16 + index, buffer, this.Index());
            IsoFileSystem.VolumeDescriptor next = new IsoFileSystem.VolumeDescriptor(this, buffer, 0);
            if (next.IsValid() && next.DescriptorType == IsoFileSystem.VolumeDescriptorType.SupplementaryVolume)
            {
              this.descriptor = next;
              // Joliet is set here, before the root is read below, so DirectoryRecord decodes
              // entry names in that read as UTF-16 big-endian.
              this.PartitionKind(PartitionType.Joliet);
            }
            if (next.StandardId.Equals(StringTable.ui()) || next.StandardId.Equals(StringTable.uJ()))
              this.hasUdf = true;
            else if (!next.StandardId.Equals(StringTable.MA()) && !next.StandardId.Equals(StringTable.uj()) && !next.StandardId.Equals(StringTable.uK()) && !next.StandardId.Equals(StringTable.uk()) && !next.StandardId.Equals(StringTable.uL()))
              break;
          }
        }
        catch
        {
        }
      }
      this.Label = this.descriptor.VolumeName;
      this.ReadDirectoryRecords(this.descriptor.RootDirectory);
    }

    /// <summary>
    /// Seeks to Offset() + sector * Index() and reads count bytes, not count sectors; for example,
    /// offset 0, sector 16 and 2048-byte sectors start at byte 32768.
    /// </summary>
    public void ReadSectors(long sector, byte[] buffer, int count)
    {
      lock (this.Disk())
      {
        this.Disk().Seek(this.Offset() + sector * this.Index());
        this.Disk().Read(buffer, 0, count);
      }
    }

    public override void OnFileFound(Record record)
    {
      // The cast throws InvalidCastException for any record that is not a DirectoryRecord.
      this.ReadDirectoryRecords((IsoFileSystem.DirectoryRecord) record);
    }

    public override List<Record> ListFiles()
    {
      // Rereads the root on each call, so the returned list is a fresh one rather than the list
      // from an earlier call.
      this.ReadDirectoryRecords(this.descriptor.RootDirectory);
      return this.descriptor.RootDirectory.Children;
    }

    public void ReadDirectoryRecords(IsoFileSystem.DirectoryRecord directory)
    {
      // Non-directories return here with Children left as it was, possibly null; directories
      // always get a new empty list first.
      if (!this.Accepts(directory))
        return;
      directory.Children = new List<Record>();
      // Directories of 256 MiB (268435456 bytes) or more keep an empty child list instead of
      // allocating a buffer that large.
      if (directory.FileSize >= 268435456L)
        return;
      // FileSize holds the data length read from the record (the size field), so this buffer spans
      // the directory's whole extent.
      byte[] buffer = new byte[directory.FileSize];
      this.ReadSectors(directory.ExtentLocation, buffer, (int) directory.FileSize);
      int position = 0;
      while (position < buffer.Length)
      {
        IsoFileSystem.DirectoryRecord record = new IsoFileSystem.DirectoryRecord(this, buffer, position);
        // A record shorter than 34 bytes, such as zero padding at the end of a sector, means the
        // rest of that sector is empty. With 2048-byte sectors, position 2100 jumps to 4096. A
        // position already on a sector boundary stops the walk.
        if (!record.Visible)
        {
          if (position % this.Index() <= 0)
            break;
          position += this.Index() - position % this.Index();
        }
        else
        {
          position += record.RecordLength;
          // Entries whose name equals either StringTable string are kept out of Children.
          if (!record.Name.Equals(StringTable.CachedText22()) && !record.Name.Equals(StringTable.ul()))
            directory.Children.Add(record);
        }
      }
    }

    public override long GetSize()
    {
      // Volume size in blocks times the sector size, e.g. 100000 blocks * 2048 = 204800000 bytes;
      // LogicalBlockSize is not used here.
      return this.descriptor.VolumeSpaceSize * this.Index();
    }

    public override void WriteProperties(MetadataSink sink)
    {
      base.WriteProperties(sink);
      this.descriptor.WriteFields(sink);
    }

    public override void WriteFileProperties(Record record, MetadataSink sink)
    {
      IsoFileSystem.DirectoryRecord entry = (IsoFileSystem.DirectoryRecord) record;
      // VersionNumber stays null for names that had no version suffix.
      sink.Add3(StringTable.uM(), entry.VersionNumber);
      sink.Add4(StringTable.um(), (long) entry.FileFlags, true);
      sink.Add4(StringTable.uN(), (long) entry.ExtendedAttributeLength, true);
      sink.Add3(StringTable.ff(), entry.Created.ToString());
    }

    public override void Extract(Record record, Stream output, ulong maxLength)
    {
      IsoFileSystem.DirectoryRecord entry = (IsoFileSystem.DirectoryRecord) record;
      long length = entry.FileSize;
      // Empty files return without writing or flushing the output.
      if (length == 0L)
        return;
      // A maxLength of 0 means no limit; otherwise the copy is cut short, e.g. a 5000-byte file
      // with maxLength 1000 copies 1000 bytes.
      if (maxLength > 0UL && length > (long) maxLength)
        length = (long) maxLength;
      // The lock keeps another reader from moving the shared stream between the seek and the copy.
      lock (this.Disk())
      {
        this.Disk().Seek(this.GetFileOffset(entry));
        this.Disk().CopyTo(output, length);
      }
      output.Flush();
    }

    public override string Describe(Record record)
    {
      return ((IsoFileSystem.DirectoryRecord) record).Label;
    }

    public override long GetFileOffset(Record record)
    {
      IsoFileSystem.DirectoryRecord entry = (IsoFileSystem.DirectoryRecord) record;
      // Byte position of the extent, e.g. extent 20 with 2048-byte sectors lies 40960 bytes past
      // the partition offset.
      return this.Offset() + entry.ExtentLocation * this.Index();
    }

    public override bool Accepts(Record record)
    {
      // Tests the directory bit (value 2) of the flags: flags 3 gives true and flags 1 gives
      // false.
      return (((IsoFileSystem.DirectoryRecord) record).FileFlags & 2) != 0;
    }

    /// <summary>
    /// Exceptions from the scan are logged and swallowed, so the completed handler and the Finished
    /// progress report still run after a failed scan.
    /// </summary>
    public override void Reset()
    {
      this.progressHandler(StringTable.CachedText15(), 0.0, ProgressStage.Started);
      try
      {
        this.ClearFiles();
        // The root's label is the prefix every child path is built from in ScanDirectory.
        this.descriptor.RootDirectory.Label = StringTable.CachedText15();
        this.ScanDirectory(this.descriptor.RootDirectory, 0);
      }
      catch (Exception ex)
      {
        Utilities.WriteLog(StringTable.un() + ex.Message);
        Utilities.WriteLog(ex.StackTrace);
      }
      this.completedHandler(this.Files());
      this.progressHandler(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
    }

    private void ScanDirectory(IsoFileSystem.DirectoryRecord directory, int depth)
    {
      // Recursion stops below depth 64, so a looping or very deep directory chain cannot grow the
      // stack without bound.
      if (directory.Children == null || depth > 64)
        return;
      for (int index = 0; index < directory.Children.Count; ++index)
      {
        IsoFileSystem.DirectoryRecord entry = (IsoFileSystem.DirectoryRecord) directory.Children[index];
        // An entry's Label is the path of the folder that holds it: the parent's own label, then
        // the parent's name and a separator.
        entry.Label = directory.Label + directory.Name + Utilities.PathSeparator.ToString();
        if (!this.Accepts(entry))
        {
          this.AddMatchingFile(entry);
        }
        else
        {
          // Percent is the position within this directory only, e.g. entry 3 of 12 gives 25. A
          // handler returning false ends this call, which skips the remaining siblings.
          if (this.progressHandler != null && !this.progressHandler(StringTable.uh() + entry.Name, (double) index * 100.0 / (double) directory.Children.Count, ProgressStage.Running))
            return;
          try
          {
            // Children must be loaded before recursing, since ScanDirectory returns at once on a
            // null list.
            this.ReadDirectoryRecords(entry);
            this.ScanDirectory(entry, depth + 1);
          }
          catch (Exception ex)
          {
            Utilities.WriteLog(StringTable.uO() + ex.Message);
            Utilities.WriteLog(ex.StackTrace);
          }
        }
      }
    }

    /// <summary>
    /// Decodes the first six bytes of a 7-byte record date; the year byte counts from 1900, so 100
    /// gives 2000. Any out-of-range field, or a day past the month's end such as February 30,
    /// yields the Unix epoch in UTC; valid dates have unspecified kind.
    /// </summary>
    public static DateTime ReadRecordDate(byte[] data, int offset)
    {
      int year = data[offset] + 1900;
      int month = data[offset + 1];
      int day = data[offset + 2];
      int hour = data[offset + 3];
      int minute = data[offset + 4];
      int second = data[offset + 5];
      try
      {
        if (month >= 1 && month <= 12 && day >= 1 && hour <= 23 && minute <= 59 && second <= 59)
        {
          if (day <= DateTime.DaysInMonth(year, month))
            return new DateTime(year, month, day, hour, minute, second);
        }
      }
      catch
      {
      }
      return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Parses one 2048-byte volume descriptor. Fields are filled only for a primary or
    /// supplementary type whose identifier matches StringTable.MA(); otherwise IsValid stays false
    /// and the fields keep their defaults.
    /// </summary>
    public class VolumeDescriptor
    {
      private bool valid;
      public IsoFileSystem.VolumeDescriptorType DescriptorType;
      public string StandardId;
      public int Version;
      public int Reserved;
      public string SystemName;
      public string VolumeName;
      public long VolumeSpaceSize;
      public long VolumeSetSize;
      public uint VolumeSequenceNumber;
      public long LogicalBlockSize;
      public long PathTableSize;
      public long PathTableLocation;
      public long OptionalPathTableLocation;
      public long BigEndianPathTableLocation;
      public long OptionalBigEndianPathTableLocation;
      public string VolumeSetId;
      public string PublisherId;
      public string DataPreparerId;
      public string ApplicationId;
      public string CopyrightFileId;
      public string AbstractFileId;
      public string BibliographicFileId;
      public string CreatedAt;
      public string ModifiedAt;
      public string ExpiresAt;
      public string EffectiveAt;
      public int FileStructureVersion;
      public IsoFileSystem.DirectoryRecord RootDirectory;

      public bool IsValid()
      {
        return this.valid;
      }

      public VolumeDescriptor()
      {
      }

      public VolumeDescriptor(IsoFileSystem fileSystem, byte[] data, int offset)
      {
        this.valid = false;
        int position = offset;
        this.DescriptorType = (IsoFileSystem.VolumeDescriptorType) data[position++];
        // The 8-byte header is the type, a 5-byte identifier, the version and a reserved byte, so
        // the system name starts at byte 8.
        this.StandardId = Encoding.ASCII.GetString(data, position, 5);
        position += 5;
        this.Version = data[position++];
        this.Reserved = data[position++];
        if (this.StandardId.Equals(StringTable.MA()) && (this.DescriptorType == IsoFileSystem.VolumeDescriptorType.PrimaryVolume || this.DescriptorType == IsoFileSystem.VolumeDescriptorType.SupplementaryVolume))
        {
          // Supplementary descriptors store text as UTF-16 big-endian, so each 32-byte field holds
          // 16 characters; primary descriptors use ASCII.
          if (this.DescriptorType == IsoFileSystem.VolumeDescriptorType.SupplementaryVolume)
          {
            this.SystemName = Encoding.BigEndianUnicode.GetString(data, position, 32).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 32;
            this.VolumeName = Encoding.BigEndianUnicode.GetString(data, position, 32).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 32;
          }
          else
          {
            this.SystemName = Encoding.ASCII.GetString(data, position, 32).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 32;
            this.VolumeName = Encoding.ASCII.GetString(data, position, 32).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 32;
          }
          // Skips 8 unused bytes to reach the volume space size at byte 80; only the first 4 bytes
          // of that 8-byte field are read.
          position += 8;
          this.VolumeSpaceSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
          position += 8;
          // 32 more bytes are skipped, so VolumeSetSize is read at byte 120.
          position += 32;
          this.VolumeSetSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, position));
          position += 4;
          this.VolumeSequenceNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, position));
          position += 4;
          this.LogicalBlockSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, position));
          position += 4;
          this.PathTableSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
          position += 8;
          this.PathTableLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
          position += 4;
          this.OptionalPathTableLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
          position += 4;
          // The two path table locations after the little-endian pair are converted from
          // big-endian.
          this.BigEndianPathTableLocation = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, position));
          position += 4;
          this.OptionalBigEndianPathTableLocation = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, position));
          position += 4;
          // The root directory record is embedded at byte 156 and occupies 34 bytes, so the
          // identifier strings begin at byte 190.
          this.RootDirectory = new IsoFileSystem.DirectoryRecord(fileSystem, data, position);
          position += 34;
          if (this.DescriptorType == IsoFileSystem.VolumeDescriptorType.SupplementaryVolume)
          {
            this.VolumeSetId = Encoding.BigEndianUnicode.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.PublisherId = Encoding.BigEndianUnicode.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.DataPreparerId = Encoding.BigEndianUnicode.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.ApplicationId = Encoding.BigEndianUnicode.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.CopyrightFileId = Encoding.BigEndianUnicode.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
            this.AbstractFileId = Encoding.BigEndianUnicode.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
            this.BibliographicFileId = Encoding.BigEndianUnicode.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
          }
          else
          {
            this.VolumeSetId = Encoding.ASCII.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.PublisherId = Encoding.ASCII.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.DataPreparerId = Encoding.ASCII.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.ApplicationId = Encoding.ASCII.GetString(data, position, 128).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 128;
            this.CopyrightFileId = Encoding.ASCII.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
            this.AbstractFileId = Encoding.ASCII.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
            this.BibliographicFileId = Encoding.ASCII.GetString(data, position, 37).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            position += 37;
          }
          // For dates the whitespace is trimmed before the StringTable replacement, the reverse of
          // the order used for the other strings.
          this.CreatedAt = Encoding.ASCII.GetString(data, position, 17).Trim().Replace(StringTable.CachedText22(), StringTable.CachedText15());
          position += 17;
          this.ModifiedAt = Encoding.ASCII.GetString(data, position, 17).Trim().Replace(StringTable.CachedText22(), StringTable.CachedText15());
          position += 17;
          this.ExpiresAt = Encoding.ASCII.GetString(data, position, 17).Trim().Replace(StringTable.CachedText22(), StringTable.CachedText15());
          position += 17;
          this.EffectiveAt = Encoding.ASCII.GetString(data, position, 17).Trim().Replace(StringTable.CachedText22(), StringTable.CachedText15());
          position += 17;
          // After four 128-byte and three 37-byte strings and four 17-byte dates, this byte sits
          // at offset 881.
          this.FileStructureVersion = data[position];
          this.valid = true;
        }
      }

      /// <summary>
      /// Writes a subset of the parsed fields to the sink; the 4-argument Add4 calls pass numeric
      /// values with true as the last argument.
      /// </summary>
      public void WriteFields(MetadataSink sink)
      {
        sink.Add3(StringTable.uR(), this.StandardId);
        sink.Add4(StringTable.Xw(), (long) (int) this.DescriptorType, true);
        sink.Add3(StringTable.Ma(), this.SystemName);
        sink.Add3(StringTable.MB(), this.VolumeName);
        sink.Add4(StringTable.XX(), this.VolumeSpaceSize, true);
        sink.Add4(StringTable.Xx(), this.VolumeSetSize, true);
        sink.Add4(StringTable.XY(), (long) this.VolumeSequenceNumber, true);
        sink.Add4(StringTable.Xh(), this.LogicalBlockSize, true);
        sink.Add4(StringTable.Xy(), this.PathTableSize, true);
        sink.Add4(StringTable.XZ(), this.PathTableLocation, true);
        sink.Add4(StringTable.Xz(), this.BigEndianPathTableLocation, true);
        sink.Add3(StringTable.Xm(), this.VolumeSetId);
        sink.Add3(StringTable.xA(), this.PublisherId);
        sink.Add3(StringTable.xa(), this.DataPreparerId);
        sink.Add3(StringTable.lA(), this.ApplicationId);
        sink.Add3(StringTable.xB(), this.CopyrightFileId);
        sink.Add3(StringTable.xb(), this.AbstractFileId);
        sink.Add3(StringTable.xC(), this.BibliographicFileId);
        sink.Add3(StringTable.xc(), this.CreatedAt);
        sink.Add3(StringTable.xD(), this.ModifiedAt);
        sink.Add3(StringTable.xd(), this.ExpiresAt);
        sink.Add3(StringTable.xE(), this.EffectiveAt);
      }
    }

    /// <summary>
    /// One directory entry, holding 33 fixed bytes before the name, which is why 34 is the smallest
    /// usable record.
    /// </summary>
    public class DirectoryRecord : Record
    {
      public const int MinimumRecordLength = 34;
      public int RecordLength;
      public int ExtendedAttributeLength;
      public long ExtentLocation;
      public int FileFlags;
      public int FileUnitSize;
      public int InterleaveGapSize;
      public uint VolumeSequence;
      public string VersionNumber;

      /// <summary>
      /// Hides the base member; ReadDirectoryRecords reads it through a DirectoryRecord reference,
      /// so it sees this value.
      /// </summary>
      public new bool Visible { get; private set; }

      public DirectoryRecord(IsoFileSystem fileSystem, byte[] data, int offset)
        : base(fileSystem)
      {
        this.Visible = false;
        int position = offset;
        this.RecordLength = data[position++];
        // Too-short records, including the zero bytes padding a sector, stay invisible with the
        // remaining fields at their defaults.
        if (this.RecordLength < MinimumRecordLength)
          return;
        this.ExtendedAttributeLength = data[position++];
        // The 8-byte extent and size fields are each read from their first 4 bytes only.
        this.ExtentLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
        position += 8;
        this.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, position));
        position += 8;
        this.Created = IsoFileSystem.ReadRecordDate(data, position);
        this.Modified = this.Created;
        this.Accessed = this.Created;
        position += 7;
        this.FileFlags = data[position++];
        this.FileUnitSize = data[position++];
        this.InterleaveGapSize = data[position++];
        this.VolumeSequence = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, position));
        position += 4;
        // Names longer than one byte use UTF-16 big-endian under Joliet; one-byte names stay
        // ASCII. A length that runs past the buffer gives the StringTable default name.
        int nameLength = data[position++];
        if (position + nameLength <= data.Length)
        {
          if (fileSystem.PartitionKind() == PartitionType.Joliet && nameLength > 1)
            this.Name = Encoding.BigEndianUnicode.GetString(data, position, nameLength).Trim();
          else
            this.Name = Encoding.ASCII.GetString(data, position, nameLength).Trim();
        }
        else
          this.Name = StringTable.CachedText15();
        if (this.Name.Length > 0)
        {
          // A name containing the StringTable.xe() string is split at ';' into the bare name and
          // VersionNumber.
          if (this.Name.Contains(StringTable.xe()))
          {
            string[] parts = this.Name.Split(';');
            this.Name = parts[0];
            this.VersionNumber = parts[1];
          }
          // A single trailing character matching StringTable.CachedText171() is removed.
          if (this.Name.EndsWith(StringTable.CachedText171()))
            this.Name = this.Name.Substring(0, this.Name.Length - 1);
        }
        this.Visible = true;
      }
    }

    /// <summary>
    /// Values of the first byte of a volume descriptor; only PrimaryVolume and SupplementaryVolume
    /// lead to a parsed descriptor.
    /// </summary>
    public enum VolumeDescriptorType
    {
      BootRecord = 0,
      PrimaryVolume = 1,
      SupplementaryVolume = 2,
      VolumePartition = 3,
      Terminator = 255,
    }
  }
}
