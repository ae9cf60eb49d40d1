/*
 * Reads a FAT12, FAT16 or FAT32 volume from a DiskStream. The constructor parses the boot sector
 * at the given offset, works out where the FATs and the data area start, loads the FAT copies into
 * memory and reads the root directory. ReadDirectory turns 32-byte entries parsed by ParseEntry
 * into RecoveredFile children, joining the long-name fragments in front of each entry into a full
 * name. Extract copies an entry's data cluster by cluster, following the in-memory FAT through
 * GetOffset for live entries and scanning for free clusters for entries flagged Visible. Reset
 * walks the whole tree through LoadChildren and raises the progress and completion callbacks, and
 * each seek-and-read pair runs under a lock on the DiskStream.
 */
using App;
using App.Forms;
using App.Resources;
using Archive;
using Core;
using ObriRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Adapters
{
	public class FatVolume : ZipEntryBase
	{
		/// <summary>
		/// Subscribers of FileFound; Reset invokes it once with the collected files after the tree
		/// walk.
		/// </summary>
		private FileSystemBase.CompletedHandler finishedHandler;

		/// <summary>
		/// Subscribers of Progress; LoadChildren treats a false return as a request to stop
		/// descending.
		/// </summary>
		private FileSystemBase.ProgressHandler progressHandler;

		private string oemName;

		private int bytesPerSector;

		private int sectorsPerCluster;

		private int reservedSectors;

		private int fatCount;

		/// <summary>
		/// Index into fatTables of the copy that GetOffset reads; the constructor sets it to the
		/// first copy.
		/// </summary>
		private int activeFat;

		private int rootEntryCount;

		private byte mediaDescriptor;

		private int sectorsPerFat;

		private int sectorsPerTrack;

		private int headCount;

		private long hiddenSectors;

		/// <summary>
		/// Derived from the boot sector, then capped to the number of entries the loaded FAT holds;
		/// GetOffset treats any cluster at or above it as end of chain.
		/// </summary>
		private long clusterCount;

		private string volumeLabel;

		private string fileSystemType;

		/// <summary>
		/// Absolute byte position of the first FAT copy: the volume offset plus the reserved
		/// sectors.
		/// </summary>
		private long fatOffset;

		/// <summary>
		/// Absolute byte position of cluster 2, the first data cluster, used by ClusterToOffset.
		/// </summary>
		private long dataOffset;

		private long totalSectors;

		/// <summary>
		/// firstCluster 0 marks the fixed FAT12/16 root region; otherwise the root holds the FAT32
		/// root cluster.
		/// </summary>
		private RecoveredFile root;

		/// <summary>
		/// One cluster of scratch space (Index() bytes) reused by Extract under the disk lock.
		/// </summary>
		private byte[] clusterBuffer;

		/// <summary>
		/// The FAT copies read back to back from fatOffset, each of the same length.
		/// </summary>
		private byte[][] fatTables;

		/// <summary>
		/// 512-byte scratch area used by the constructor for the boot sector and by ParseEntry for
		/// one 32-byte entry at a time.
		/// </summary>
		private byte[] sectorBuffer;

		/// <summary>
		/// Keeps the low 28 bits of a FAT32 value, which form the cluster number.
		/// </summary>
		private const uint ClusterMask = 268435455u;

		/// <summary>
		/// Entry width in bits (12, 16 or 32); it selects FAT decoding, the end-of-chain thresholds
		/// and how cluster numbers are built.
		/// </summary>
		private int fatBits;

		/// <summary>
		/// Adds a handler without a lock: it combines against a snapshot and stores the result only
		/// if the field still holds that snapshot, otherwise it retries with the newer value, so
		/// concurrent changes are not lost.
		/// </summary>
		[SpecialName]
		public void AddFinished(FileSystemBase.CompletedHandler h)
		{
			FileSystemBase.CompletedHandler current = finishedHandler;
			FileSystemBase.CompletedHandler expected;
			do
			{
				expected = current;
				FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Combine(expected, h);
				current = Interlocked.CompareExchange<FileSystemBase.CompletedHandler>(ref finishedHandler, combined, expected);
			}
			while (current != expected);
		}

		/// <summary>
		/// Same compare-and-swap loop using Delegate.Remove; removing a handler that is not
		/// subscribed leaves the list unchanged.
		/// </summary>
		[SpecialName]
		public void RemoveFinished(FileSystemBase.CompletedHandler h)
		{
			FileSystemBase.CompletedHandler current = finishedHandler;
			FileSystemBase.CompletedHandler expected;
			do
			{
				expected = current;
				FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Remove(expected, h);
				current = Interlocked.CompareExchange<FileSystemBase.CompletedHandler>(ref finishedHandler, combined, expected);
			}
			while (current != expected);
		}

		/// <summary>
		/// Progress counterpart of AddFinished.
		/// </summary>
		[SpecialName]
		public void AddProgress(FileSystemBase.ProgressHandler h)
		{
			FileSystemBase.ProgressHandler current = progressHandler;
			FileSystemBase.ProgressHandler expected;
			do
			{
				expected = current;
				FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Combine(expected, h);
				current = Interlocked.CompareExchange<FileSystemBase.ProgressHandler>(ref progressHandler, combined, expected);
			}
			while (current != expected);
		}

		/// <summary>
		/// Progress counterpart of RemoveFinished.
		/// </summary>
		[SpecialName]
		public void RemoveProgress(FileSystemBase.ProgressHandler h)
		{
			FileSystemBase.ProgressHandler current = progressHandler;
			FileSystemBase.ProgressHandler expected;
			do
			{
				expected = current;
				FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Remove(expected, h);
				current = Interlocked.CompareExchange<FileSystemBase.ProgressHandler>(ref progressHandler, combined, expected);
			}
			while (current != expected);
		}

		public override event FileSystemBase.CompletedHandler FileFound
		{
			add { AddFinished(value); }
			remove { RemoveFinished(value); }
		}

		public override event FileSystemBase.ProgressHandler Progress
		{
			add { AddProgress(value); }
			remove { RemoveProgress(value); }
		}

		/// <summary>
		/// Order matters here: bytesPerSector must be repaired before the cluster size is set, the
		/// FAT32 offset shift must precede fatOffset, and the FATs must be loaded before
		/// ReadDirectory follows chains.
		/// </summary>
		public FatVolume(DiskStream disk, long offset) : base(disk, offset)
		{
			// Width kept when none of the signature or size tests below match.
			this.fatBits = 16;
			this.IsActive(true);
			this.sectorBuffer = new byte[512];
			// num is a byte cursor into the boot sector; each field read advances it by that
			// field's width.
			int num = 0;
			lock (disk)
			{
				disk.Seek(offset);
				disk.Read(this.sectorBuffer, 0, this.sectorBuffer.Length);
			}
			// Skip the 3-byte jump instruction at the start of the boot sector.
			num += 3;
			this.oemName = Encoding.ASCII.GetString(this.sectorBuffer, num, 8).Trim();
			num += 8;
			this.bytesPerSector = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.sectorsPerCluster = (int)this.sectorBuffer[num++];
			this.reservedSectors = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.fatCount = (int)this.sectorBuffer[num++];
			this.rootEntryCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			// 16-bit total-sector count, used only when the 32-bit count is zero.
			ushort num2 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.mediaDescriptor = this.sectorBuffer[num++];
			this.sectorsPerFat = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.sectorsPerTrack = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.headCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			this.hiddenSectors = (long)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
			num += 4;
			// After this read the cursor is at 36, where the FAT12/16 and FAT32 extended fields
			// diverge.
			long num3 = (long)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
			num += 4;
			if (this.bytesPerSector != disk.SectorSize())
			{
				Utilities.WriteLog(StringTable.xl() + this.bytesPerSector + StringTable.Vg() + disk.SectorSize());
			}
			// A zero sector size would make clusters zero bytes long, so the disk's own sector
			// size is used before the cluster size is derived from it.
			if (this.bytesPerSector == 0)
			{
				Utilities.WriteLog(StringTable.xM() + disk.SectorSize());
				this.bytesPerSector = (ushort)disk.SectorSize();
			}
			// Cluster size in bytes, read back later through Index(); for example, 8 sectors of
			// 512 bytes give 4096.
			this.Index(this.sectorsPerCluster * this.bytesPerSector);
			// Type detection tests, in order: signature bytes at offset 54 (the FAT12/16 type
			// field), bytes at offset 82 (the FAT32 type field), three OEM-name bytes at offset 8,
			// and finally a disk shorter than 1,600,000 bytes, which counts as 12-bit.
			if (this.sectorBuffer[54] == 70 && this.sectorBuffer[55] == 65 && this.sectorBuffer[56] == 84 && this.sectorBuffer[57] == 49 && this.sectorBuffer[58] == 50)
			{
				this.fatBits = 12;
			}
			else if (this.sectorBuffer[54] == 70 && this.sectorBuffer[55] == 65 && this.sectorBuffer[56] == 84 && this.sectorBuffer[57] == 49 && this.sectorBuffer[58] == 54)
			{
				this.fatBits = 16;
			}
			else if (this.sectorBuffer[82] == 70 && this.sectorBuffer[83] == 65 && this.sectorBuffer[84] == 84 && this.sectorBuffer[85] == 51 && this.sectorBuffer[86] == 50)
			{
				this.fatBits = 32;
			}
			else if (this.sectorBuffer[8] == 73 && this.sectorBuffer[9] == 72 && this.sectorBuffer[10] == 67)
			{
				this.fatBits = 12;
			}
			else if (disk.Length() < 1600000L)
			{
				this.fatBits = 12;
			}
			this.totalSectors = num3;
			if (this.totalSectors == 0L)
			{
				this.totalSectors = (long)num2;
			}
			// Checked before the division below.
			if (this.sectorsPerCluster == 0)
			{
				throw new Exception(StringTable.xm());
			}
			// Example: 1,000,000 sectors, 4 reserved, 2 FATs of 245 sectors and 16 sectors per
			// cluster give (1,000,000 − 4 − 490) / 16 = 62,469; a negative result means
			// inconsistent geometry and stops construction.
			this.clusterCount = (this.totalSectors - this.reservedSectors - this.fatCount * this.sectorsPerFat) / this.sectorsPerCluster;
			if (this.clusterCount < 0L)
			{
				throw new Exception(StringTable.xm());
			}
			this.PartitionKind((this.fatBits == 32) ? PartitionType.FAT32 : ((this.fatBits == 12) ? PartitionType.FAT12 : PartitionType.FAT16));
			this.root = new RecoveredFile(this);
			this.root.ExtendedInfo = EntryType.Directory;
			this.root.DisplayName = (this.root.Name = StringTable.h());
			// FAT12/16 layout: drive number, a reserved byte, the boot signature, and a 4-byte
			// serial that is discarded, followed by the label at 43 and the type at 54.
			if (this.fatBits < 32)
			{
				byte driveNumber = this.sectorBuffer[num++];
				byte reserved = this.sectorBuffer[num++];
				byte bootSignature = this.sectorBuffer[num++];
				BitConverter.ToUInt32(this.sectorBuffer, num);
				num += 4;
				this.volumeLabel = Encoding.ASCII.GetString(this.sectorBuffer, num, 11).Trim();
				num += 11;
				this.fileSystemType = Encoding.ASCII.GetString(this.sectorBuffer, num, 8).Trim();
				num += 8;
				// firstCluster 0 makes ReadDirectory read the fixed root region, whose size is
				// rootEntryCount entries of 32 bytes each.
				this.root.firstCluster = 0L;
				this.root.FileSize = (long)this.rootEntryCount * 32L;
				this.fatOffset = this.Offset() + (long)this.reservedSectors * (long)this.bytesPerSector;
				// Start of the fixed root directory, directly after all the FAT copies.
				long num4 = (long)this.fatCount * (long)this.sectorsPerFat * (long)this.bytesPerSector + this.fatOffset;
				this.dataOffset = num4 + (long)this.rootEntryCount * 32L;
				// A partial sector at the end of the root adds one whole sector: 500 entries give
				// 16,000 bytes, and 16,000 mod 512 = 128, so the data area starts 16,512 bytes
				// after the root. With 512 entries (16,384 bytes) nothing is added.
				if ((long)this.rootEntryCount * 32L % (long)this.bytesPerSector > 0L)
				{
					this.dataOffset += (long)this.bytesPerSector;
				}
			}
			else
			{
				// FAT32 stores the FAT size as 32 bits at offset 36, replacing the 16-bit value;
				// the root cluster is at 44 and the backup-boot-sector number at 50, and 12
				// reserved bytes follow.
				this.sectorsPerFat = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
				num += 4;
				Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
				num += 2;
				Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
				num += 2;
				long num5 = (long)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
				num += 4;
				Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
				num += 2;
				ushort num6 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
				num += 2;
				num += 12;
				byte driveNumber = this.sectorBuffer[num++];
				num++;
				byte bootSignature = this.sectorBuffer[num++];
				Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
				num += 4;
				this.volumeLabel = Encoding.ASCII.GetString(this.sectorBuffer, num, 11).Trim();
				num += 11;
				this.fileSystemType = Encoding.ASCII.GetString(this.sectorBuffer, num, 8).Trim();
				num += 8;
				long num7 = this.Offset() / (long)this.bytesPerSector;
				// If the current offset in sectors equals the backup-boot-sector field and is at
				// least 6, the volume start moves back 6 sectors; fatOffset below rereads
				// Offset(), so it sees the shift.
				if ((int)num6 == num7 && num7 >= 6L)
				{
					Utilities.WriteLog(StringTable.xN() + num7 + StringTable.xn() + (num7 - 6L));
					base.Offset((num7 - 6L) * (long)this.bytesPerSector);
				}
				// FileSize 0 lets Extract follow the root chain until it ends or the caller's
				// limit is reached.
				this.root.firstCluster = (num5 & 268435455L);
				this.root.FileSize = 0L;
				this.fatOffset = this.Offset() + (long)this.reservedSectors * (long)this.bytesPerSector;
				// FAT32 has no fixed root region, so the data area follows the FAT copies
				// directly.
				this.dataOffset = (long)this.fatCount * (long)this.sectorsPerFat * (long)this.bytesPerSector + this.fatOffset;
			}
			this.clusterBuffer = new byte[this.Index()];
			// The FAT count is clamped to the range 1 to 8 before any tables are allocated.
			if (this.fatCount < 0)
			{
				Utilities.WriteLog(StringTable.xO());
				this.fatCount = 1;
			}
			if (this.fatCount > 8)
			{
				Utilities.WriteLog(StringTable.xo() + this.fatCount);
				this.fatCount = 8;
			}
			// The length is bounded by the bytes left after fatOffset and by 2^28 entries of 4
			// bytes (1,073,741,824 bytes), which also keeps the int cast below in range.
			long fatLength = (long)this.bytesPerSector * (long)this.sectorsPerFat;
			long available = Math.Max(0L, disk.Length() - this.fatOffset);
			if (fatLength < 0L || fatLength > available)
			{
				fatLength = available;
			}
			if (fatLength > (ClusterMask + 1L) * 4L)
			{
				fatLength = (ClusterMask + 1L) * 4L;
			}
			// Keeps only as many whole copies as fit, and at least one: 1,000,000 available bytes
			// and 300,000-byte FATs keep 3.
			if (fatLength > 0L && (long)this.fatCount * fatLength > available)
			{
				this.fatCount = (int)Math.Max(1L, available / fatLength);
			}
			this.activeFat = 0;
			this.fatTables = new byte[this.fatCount][];
			int num8 = (int)fatLength;
			// The copies are read consecutively from fatOffset in one locked pass.
			lock (disk)
			{
				disk.Seek(this.fatOffset);
				for (int i = 0; i < this.fatCount; i++)
				{
					this.fatTables[i] = new byte[num8];
					disk.Read(this.fatTables[i], 0, num8);
				}
			}
			// Caps clusterCount at the number of entries the table holds: 12-bit entries take 1.5
			// bytes, 16-bit entries 2 and 32-bit entries 4. For example, a 125,440-byte FAT16
			// table holds 62,720 entries.
			if (this.fatBits == 12 && this.clusterCount > (long)(num8 * 2 / 3))
			{
				this.clusterCount = (long)(num8 * 2 / 3);
			}
			else if (this.fatBits == 16 && this.clusterCount > (long)(num8 / 2))
			{
				this.clusterCount = (long)(num8 / 2);
			}
			else if (this.fatBits == 32 && this.clusterCount > (long)(num8 / 4))
			{
				this.clusterCount = (long)(num8 / 4);
			}
			// The boot-sector label is used only when reading the root left Label unset or equal
			// to StringTable.h().
			this.ReadDirectory(this.root);
			if (this.Label == null || this.Label.Equals(StringTable.h()))
			{
				this.Label = this.volumeLabel;
			}
		}

		/// <summary>
		/// Example: 2,048,000 sectors of 512 bytes give 1,048,576,000 bytes.
		/// </summary>
		public override long GetSize()
		{
			return this.totalSectors * (long)this.bytesPerSector;
		}

		/// <summary>
		/// Publishes the parsed geometry and the derived offsets after the base-class properties;
		/// Index() is the cluster size in bytes.
		/// </summary>
		public override void WriteProperties(MetadataSink h)
		{
			base.WriteProperties(h);
			h.Add3(StringTable.Vh(), this.oemName);
			h.Add4(StringTable.VI(), (long)this.bytesPerSector, true);
			h.Add4(StringTable.xP(), (long)this.Index(), true);
			h.Add4(StringTable.VJ(), (long)this.reservedSectors, true);
			h.Add4(StringTable.xp(), this.clusterCount, true);
			h.Add4(StringTable.xQ(), (long)this.fatCount, true);
			h.Add4(StringTable.xq(), (long)this.rootEntryCount, true);
			h.Add4(StringTable.xR(), (long)this.mediaDescriptor, true);
			h.Add4(StringTable.xr(), (long)this.sectorsPerFat, true);
			h.Add4(StringTable.xS(), (long)this.sectorsPerTrack, true);
			h.Add4(StringTable.xs(), (long)this.headCount, true);
			h.Add4(StringTable.xT(), this.hiddenSectors, true);
			h.Add4(StringTable.xt(), this.fatOffset, true);
			h.Add4(StringTable.xU(), this.dataOffset, true);
			h.Add3(StringTable.xu(), this.volumeLabel);
			h.Add3(StringTable.xV(), this.fileSystemType);
		}

		/// <summary>
		/// Timestamps are formatted with DateTime.ToString, which uses the current culture.
		/// </summary>
		public override void WriteFileProperties(Record h, MetadataSink i)
		{
			RecoveredFile file = (RecoveredFile)h;
			i.Add3(StringTable.xv(), file.DisplayName);
			i.Add4(StringTable.xW(), file.firstCluster, true);
			i.Add4(StringTable.fE(), (long)file.recoveryFlags, true);
			i.Add3(StringTable.ff(), file.Created.ToString());
			i.Add3(StringTable.fG(), file.Modified.ToString());
			i.Add3(StringTable.uF(), file.Accessed.ToString());
		}

		/// <summary>
		/// Parses the record as a directory only if its data starts with a fixed 11-byte name whose
		/// attribute byte has bit 16 (directory) set; only 256 bytes are read, and read failures
		/// are swallowed.
		/// </summary>
		public override void OnFileFound(Record h)
		{
			bool flag = false;
			try
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					this.Extract(h, memoryStream, 256uL);
					byte[] array = memoryStream.ToArray();
					if (Encoding.ASCII.GetString(array, 0, 11) == StringTable.xw() && (array[11] & 16) != 0)
					{
						flag = true;
					}
				}
			}
			catch
			{
			}
			if (flag)
			{
				this.ReadDirectory((RecoveredFile)h);
			}
		}

		/// <summary>
		/// Reads one 32-byte entry from the disk (positioned by the caller) or from the stream,
		/// whichever is non-null; each call advances the source by 32 bytes, which lets
		/// ReadDirectory call it in a loop.
		/// </summary>
		private void ParseEntry(DiskStream disk, Stream input, RecoveredFile entry)
		{
			string text = StringTable.h();
			string text2 = StringTable.h();
			byte caseFlags = 0;
			int num = 0;
			if (disk != null)
			{
				disk.Read(this.sectorBuffer, 0, 32);
			}
			else if (input != null)
			{
				input.Read(this.sectorBuffer, 0, 32);
			}
			// A first byte of 0 ends the directory listing, and the entry keeps its defaults.
			if (this.sectorBuffer[0] == 0)
			{
				return;
			}
			// Checksum of the 11-byte short name, the value that long-name fragments carry to tie
			// them to it.
			entry.kind = this.Checksum(this.sectorBuffer, 0, 11);
			text = Encoding.GetEncoding(1252).GetString(this.sectorBuffer, num, 8);
			num += 8;
			text2 = Encoding.GetEncoding(1252).GetString(this.sectorBuffer, num, 3);
			num += 3;
			// Byte 11 is the attribute byte and byte 12 the case flags.
			entry.recoveryFlags = this.sectorBuffer[num++];
			caseFlags = this.sectorBuffer[num++];
			entry.status = this.sectorBuffer[num];
			byte createTenths = this.sectorBuffer[num++];
			// The remaining fields are at fixed offsets: create time 14, create date 16, access
			// date 18, cluster high word 20, modify time 22, modify date 24, cluster low word 26
			// and size 28.
			ushort createTime = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort createDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort accessDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort clusterHigh = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort modifyTime = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort modifyDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			ushort clusterLow = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.sectorBuffer, num));
			num += 2;
			entry.FileSize = (long)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.sectorBuffer, num));
			entry.Created = ZipEntryBase.DosToDateTime(createDate, createTime, createTenths);
			entry.Modified = ZipEntryBase.DosToDateTime(modifyDate, modifyTime, 0);
			entry.Accessed = ZipEntryBase.DosToDateTime(accessDate, 0, 0);
			// FAT12/16 use only the low word; FAT32 joins both words, so a high word of 1 and a
			// low word of 2 give cluster 65,538.
			if (this.fatBits < 32)
			{
				entry.firstCluster = (long)clusterLow;
			}
			else
			{
				entry.firstCluster = (uint)((clusterHigh << 16 | clusterLow) & 268435455);
			}
			// 229 in the first byte marks a deleted entry; the resulting Visible flag makes
			// Extract and ReadDirectory use free-cluster scanning.
			if (this.sectorBuffer[0] == 229)
			{
				entry.Visible = true;
			}
			// Code page 1252 decodes byte 229 as 'å', so the deleted marker and any '?' become
			// '_'. Byte 5, which FAT uses to store a leading 229, is turned back into 'å'
			// afterwards, so that this 'å' is not replaced as well.
			text = text.Replace('å', '_');
			text = text.Replace('?', '_');
			text = text.Replace('\u0005', 'å');
			// Setting either of the top two attribute bits throws, and ReadDirectory's inner catch
			// then stops parsing the rest of that directory.
			if ((entry.recoveryFlags & 192) != 0)
			{
				throw new ApplicationException(StringTable.xX());
			}
			// For a volume-label entry with no cluster and no size, all 11 bytes form the name,
			// which becomes the volume Label or is appended to it.
			if ((entry.recoveryFlags & 8) != 0 && entry.firstCluster == 0L && entry.FileSize == 0L)
			{
				entry.Name = (text + text2).Replace(StringTable.CachedText22(), StringTable.h()).Trim();
				if (this.Label == null || this.Label.Equals(StringTable.h()))
				{
					this.Label = entry.Name;
				}
				else
				{
					this.Label = this.Label + StringTable.CachedText144() + entry.Name;
				}
			}
			else
			{
				text = text.Trim();
				text2 = text2.Trim();
				// Case-flag bit 8 lowers the base name and bit 16 the extension.
				if ((caseFlags & 8) != 0)
				{
					text = text.ToLower();
				}
				if ((caseFlags & 16) != 0)
				{
					text2 = text2.ToLower();
				}
				entry.Name = text;
				if (text2 != StringTable.h())
				{
					entry.Name = entry.Name + StringTable.CachedText171() + text2;
				}
			}
			entry.DisplayName = entry.Name;
			// When all four low attribute bits are set, the entry is a long-name fragment; its 13
			// UTF-16 characters (bytes 1–10, 14–25 and 28–31) are packed into 26 bytes for
			// ReadDirectory to join.
			if ((entry.recoveryFlags & 15) == 15)
			{
				entry.ExtendedInfo = EntryType.LongName;
				entry.isDeleted = ((this.sectorBuffer[0] & 64) != 0);
				entry.contentBuffer = new byte[26];
				Array.Copy(this.sectorBuffer, 1, entry.contentBuffer, 0, 10);
				Array.Copy(this.sectorBuffer, 14, entry.contentBuffer, 10, 12);
				Array.Copy(this.sectorBuffer, 28, entry.contentBuffer, 22, 4);
				return;
			}
			// The tests run in this order, so an entry with both the directory and label bits
			// counts as a directory.
			if ((entry.recoveryFlags & 16) != 0)
			{
				entry.ExtendedInfo = EntryType.Directory;
				return;
			}
			if ((entry.recoveryFlags & 8) != 0)
			{
				entry.ExtendedInfo = EntryType.VolumeLabel;
				return;
			}
			entry.ExtendedInfo = EntryType.File;
		}

		/// <summary>
		/// Rebuilds h.Children; reading and parsing stay under the disk lock because each
		/// ParseEntry relies on the disk position left by the previous call.
		/// </summary>
		public void ReadDirectory(RecoveredFile h)
		{
			RecoveredFile[] array = null;
			if (h.Children == null)
			{
				h.Children = new List<Record>();
			}
			h.Children.Clear();
			try
			{
				lock (this.Disk())
				{
					try
					{
						if (h.firstCluster == 0L)
						{
							// Example: offset 0, 4 reserved sectors and 2 FATs of 245 sectors with
							// 512-byte sectors put the root at 494 × 512 = 252,928.
							long num = this.Offset() + ((long)(this.fatCount * this.sectorsPerFat + this.reservedSectors) * (long)this.bytesPerSector);
							this.Disk().Seek(num);
							array = new RecoveredFile[this.rootEntryCount];
							for (int i = 0; i < this.rootEntryCount; i++)
							{
								array[i] = new RecoveredFile(this);
								this.ParseEntry(this.Disk(), null, array[i]);
							}
						}
						else
						{
							using (MemoryStream memoryStream = new MemoryStream())
							{
								// Subdirectories are read through Extract, capped at 1,000,000
								// bytes; one 4096-byte cluster gives 128 entries.
								this.Extract(h, memoryStream, 1000000uL);
								int num2 = (int)(memoryStream.Length / 32L);
								memoryStream.Seek(0L, SeekOrigin.Begin);
								array = new RecoveredFile[num2];
								for (int j = 0; j < num2; j++)
								{
									array[j] = new RecoveredFile(this);
									this.ParseEntry(null, memoryStream, array[j]);
								}
							}
						}
					}
					catch
					{
					}
					RecoveredFile entry = null;
					// Room for 20 fragments of 26 bytes: 520 bytes, or 260 UTF-16 characters.
					byte[] array2 = new byte[520];
					for (int k = 0; k < array.Length; k++)
					{
						entry = array[k];
						if (entry != null && entry.ExtendedInfo != EntryType.LongName && entry.ExtendedInfo != EntryType.Invalid)
						{
							// A directory whose first cluster is below 2 cannot address the data
							// area, so it is treated as a file.
							if (entry.firstCluster < 2L && entry.ExtendedInfo == EntryType.Directory)
							{
								entry.ExtendedInfo = EntryType.File;
							}
							if (entry.Name == StringTable.h())
							{
								entry.Name = StringTable.xx();
							}
							// Entries named with either of these strings are skipped; the first is
							// also the separator between name and extension.
							if (!(entry.Name == StringTable.CachedText171()) && !(entry.Name == StringTable.Vb()))
							{
								int num3 = 0;
								// Walks back over the fragments directly before the entry; the
								// nearest fragment holds the start of the name. The walk stops at
								// a non-fragment or once more than 512 bytes have been copied, so
								// at most 20 fragments fill the buffer.
								for (int l = k - 1; l >= 0; l--)
								{
									if (array[l].ExtendedInfo != EntryType.LongName || num3 > 512)
									{
										break;
									}
									Array.Copy(array[l].contentBuffer, 0, array2, num3, 26);
									num3 += 26;
								}
								if (num3 > 0)
								{
									// Decoded as UTF-16LE and cut at the first NUL, which drops
									// the padding after the name; if nothing remains, the short
									// name is kept.
									string text = Encoding.Unicode.GetString(array2, 0, num3);
									int num4 = text.IndexOf('\0');
									if (num4 >= 0)
									{
										text = text.Substring(0, num4);
									}
									if (text.Length > 0)
									{
										entry.Name = text;
									}
								}
								// For a deleted FAT32 entry with bits 16–27 clear, the cluster
								// used is the first free one among the low value plus multiples of
								// 65,536 below clusterCount (5, 65,541, 131,077, …); if none is
								// free, the entry is left out.
								if (this.fatBits == 32 && entry.Visible && (entry.firstCluster & 268369920L) == 0L)
								{
									for (long num5 = entry.firstCluster; num5 < this.clusterCount; num5 += 65536L)
									{
										if (this.GetOffset(num5) == 0L)
										{
											entry.firstCluster = num5;
											h.Children.Add(entry);
											break;
										}
									}
								}
								else
								{
									h.Children.Add(entry);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Failures outside the inner catch are logged, and Children keeps whatever was
				// added before the failure.
				Utilities.WriteLog(StringTable.xY() + ex.Message);
			}
		}

		/// <summary>
		/// Writes up to j bytes (0 means no limit) to i. A FileSize of 0 is treated as
		/// 4,294,967,295 bytes, so the read runs until the chain ends or j is reached.
		/// </summary>
		public override void Extract(Record h, Stream i, ulong j)
		{
			RecoveredFile file = (RecoveredFile)h;
			long num = file.FileSize;
			if (num == 0L)
			{
				num = 4294967295L;
			}
			if (j > 0uL && num > (long)j)
			{
				num = (long)j;
			}
			lock (this.Disk())
			{
				long num2 = file.firstCluster;
				if (num2 == 0L)
				{
					return;
				}
				long lastCluster = num2;
				int num3;
				bool finished = false;
				do
				{
					// Each pass reads a whole cluster or whatever remains: a 10,000-byte file with
					// 4096-byte clusters reads 4096, 4096 and then 1808 bytes.
					if (num > (long)this.Index())
					{
						num3 = this.Index();
					}
					else
					{
						num3 = (int)num;
					}
					this.Disk().Seek(this.ClusterToOffset(num2));
					this.Disk().Read(this.clusterBuffer, 0, num3);
					num -= (long)num3;
					i.Write(this.clusterBuffer, 0, num3);
					if (num <= 0L)
					{
						finished = true;
						break;
					}
					lastCluster = num2;
					// Deleted entries have no chain to follow, so the next cluster is the next
					// free one, wrapping from clusterCount back to 2; the scan stops at the start
					// cluster or after a second wrap.
					if (file.Visible)
					{
						long start = num2;
						bool wrapped = false;
						while (true)
						{
							num2 += 1L;
							if (num2 >= this.clusterCount)
							{
								num2 = 2L;
								if (wrapped)
								{
									break;
								}
								wrapped = true;
							}
							long next = this.GetOffset(num2);
							{
								if (num2 == start)
								{
									break;
								}
								if (next == 0L)
								{
									break;
								}
							}
						}
					}
					else
					{
						// Values at or above the end-of-chain threshold for the width (4088,
						// 65,528 or 268,435,448) end the read normally; a free value (0) ends the
						// loop without finishing it.
						num2 = this.GetOffset(num2) & 268435455L;
						if ((this.fatBits == 12 && num2 >= 4088L) || (this.fatBits == 16 && num2 >= 65528L) || (this.fatBits == 32 && num2 >= 268435448L))
						{
							finished = true;
							break;
						}
					}
				}
				while (num2 != 0L);
				// Reached only when the chain hit a free entry before the size ran out. The rest
				// is copied contiguously from the cluster after the last one read, limited to 4096
				// bytes for directories.
				if (!finished)
				{
					if (file.ExtendedInfo == EntryType.Directory && num > 4096L)
					{
						num = 4096L;
					}
					num2 = lastCluster + 1L;
					num3 = (int)num;
					if (num3 > 0)
					{
						this.Disk().Seek(this.ClusterToOffset(num2));
						this.Disk().CopyTo(i, (long)num3);
					}
				}
				i.Flush();
			}
		}

		/// <summary>
		/// Returns the raw FAT value for cluster h, not a byte offset. A cluster past clusterCount
		/// gets an all-ones value, which Extract's end-of-chain checks treat as the end.
		/// </summary>
		public override long GetOffset(long h)
		{
			if (h >= this.clusterCount)
			{
				if (this.fatBits == 12)
				{
					return 4095L;
				}
				if (this.fatBits == 16)
				{
					return 65535L;
				}
				return 4294967295L;
			}
			else
			{
				uint num = 0u;
				if (this.fatBits == 12)
				{
					// Two 12-bit entries share three bytes: an even h takes the low 12 bits at
					// byte h*3/2, and an odd h takes bits 12–23 from one byte earlier. Both h = 2
					// and h = 3 read the word at byte 3.
					int num2 = (int)(h * 3L / 2L);
					if (h * 3L % 2L != 0L)
					{
						num = (Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.fatTables[this.activeFat], num2 - 1)) >> 12 & 4095u);
					}
					else
					{
						num = (Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.fatTables[this.activeFat], num2)) & 4095u);
					}
				}
				else if (this.fatBits == 16)
				{
					int num3 = (int)(h * 2L);
					num = Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.fatTables[this.activeFat], num3));
				}
				else if (this.fatBits == 32)
				{
					// FAT32 values are returned unmasked, and Extract applies the 28-bit mask
					// itself.
					long num4 = h * 4L;
					num = Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.fatTables[this.activeFat], (int)num4));
				}
				return (long)((ulong)num);
			}
		}

		public override string Describe(Record h)
		{
			// The label is the parent path that LoadChildren built.
			return h.Label;
		}

		public override long GetFileOffset(Record h)
		{
			RecoveredFile file = (RecoveredFile)h;
			return this.ClusterToOffset(file.firstCluster);
		}

		/// <summary>
		/// Clusters are numbered from 2: with a dataOffset of 1,048,576, 8 sectors of 512 bytes per
		/// cluster, cluster 5 is at 1,048,576 + 3 × 4096 = 1,060,864.
		/// </summary>
		private long ClusterToOffset(long h)
		{
			return this.dataOffset + (h - 2L) * (long)this.sectorsPerCluster * (long)this.bytesPerSector;
		}

		public override int GetCount()
		{
			return (int)this.clusterCount;
		}

		public override List<Record> ListFiles()
		{
			// Rereads the root from disk on every call, replacing its previous children.
			this.ReadDirectory(this.root);
			return this.root.Children;
		}

		public override bool Accepts(Record h)
		{
			return ((RecoveredFile)h).ExtendedInfo == EntryType.Directory;
		}

		public override int IndexOf(Record h)
		{
			// The first cluster, truncated to int, serves as the index.
			return (int)((RecoveredFile)h).firstCluster;
		}

		public override bool IsDirectory(Record h)
		{
			// Returns the Visible flag, which ParseEntry sets for entries whose first byte is 229.
			return ((RecoveredFile)h).Visible;
		}

		public override bool CanExpand(Record h)
		{
			return ((RecoveredFile)h).ExtendedInfo == EntryType.VolumeLabel;
		}

		public override void Reset()
		{
			// Both handlers are invoked without a null check, so each needs a subscriber before
			// Reset runs.
			this.progressHandler(StringTable.h(), 0.0, ProgressStage.Started);
			try
			{
				ClearFiles();
				this.root.Label = StringTable.h();
				this.LoadChildren(this.root, 0);
			}
			catch (Exception ex)
			{
				// Errors in the walk are logged, and completion is still reported with whatever
				// was collected.
				Utilities.WriteLog(StringTable.xy() + ex.Message);
				Utilities.WriteLog(ex.StackTrace);
			}
			this.finishedHandler(this.Files());
			this.progressHandler(StringTable.h(), 100.0, ProgressStage.Finished);
		}

		/// <summary>
		/// The depth limit of 64 stops cyclic or corrupt directory chains from recursing without
		/// bound.
		/// </summary>
		private void LoadChildren(RecoveredFile h, int depth)
		{
			if (h.Children == null)
			{
				return;
			}
			if (depth > 64)
			{
				return;
			}
			for (int j = 0; j < h.Children.Count; j++)
			{
				RecoveredFile child = (RecoveredFile)h.Children[j];
				// A child's path is the parent's prefix, then the parent's name, then the
				// separator.
				child.Label = h.Label + h.Name + Utilities.PathSeparator;
				// Any child whose lower-cased path contains a fixed marker string is marked
				// Deleted.
				if (child.Label.ToLower().Contains(StringTable.CachedText42()))
				{
					child.Deleted = true;
				}
				if (child.ExtendedInfo == default(EntryType))
				{
					this.AddMatchingFile(child);
				}
				// A directory pointing back at its parent's cluster is skipped; the others must
				// pass the same first-entry check as OnFileFound.
				if (child.ExtendedInfo == EntryType.Directory && child.firstCluster != h.firstCluster)
				{
					bool flag = false;
					try
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							this.Extract(child, memoryStream, 256uL);
							byte[] array = memoryStream.ToArray();
							if (Encoding.ASCII.GetString(array, 0, 11) == StringTable.xw() && (array[11] & 16) != 0)
							{
								flag = true;
							}
						}
					}
					catch
					{
					}
					if (flag)
					{
						// Progress is the share of siblings done: the 3rd of 12 children (j = 2)
						// reports 16.7%. A false return ends this call, and the parent goes on
						// with its next child.
						if (this.progressHandler != null && !this.progressHandler(StringTable.uh() + child.Name, (double)j * 100.0 / (double)h.Children.Count, ProgressStage.Running))
						{
							return;
						}
						try
						{
							this.ReadDirectory(child);
							this.LoadChildren(child, depth + 1);
						}
						catch (Exception ex)
						{
							// A failing subdirectory is logged and skipped, so its siblings are
							// still walked.
							Utilities.WriteLog(StringTable.xZ() + ex.Message);
							Utilities.WriteLog(ex.StackTrace);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a record for raw data starting at cluster h and measures its size by extracting
		/// up to 268,435,456 bytes along the FAT chain.
		/// </summary>
		public override Record GetItem(long h)
		{
			RecoveredFile file = new RecoveredFile(this);
			file.Created = DateTime.Now;
			file.Modified = file.Created;
			file.Accessed = file.Created;
			file.firstCluster = h;
			file.Name = StringTable.xz();
			file.DisplayName = file.Name;
			file.ExtendedInfo = EntryType.File;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				this.Extract(file, memoryStream, 268435456uL);
				file.FileSize = memoryStream.Length;
			}
			return file;
		}

		private byte Checksum(byte[] h, int i, int j)
		{
			byte b = 0;
			for (int k = i; k < i + j; k++)
			{
				// Rotates the running byte right by one and adds the next byte, wrapping at 256;
				// the bytes 65 and 66 give 65, then 128 + 32 + 66 = 226.
				b = (byte)((((b & 1) != 0) ? 128 : 0) + (b >> 1) + h[k]);
			}
			return b;
		}
	}
}
