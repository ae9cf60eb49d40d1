/*
 * Decodes an ext4-style superblock field by field from a byte array, reading 336 bytes from the
 * start offset. It covers counts, block and fragment sizes, group sizes, timestamps, mount and
 * error state, revision, reserved ids, feature masks, two UUIDs, the volume name and last mount
 * path, journal data, hash seed, and the journal block backup. Block size, block and inode counts,
 * per-group counts, inode size and descriptor size are public for other code to use. The remaining
 * fields reach callers only through WriteTo, which writes them to a MetadataSink. GetGroupCount
 * and two feature-bit tests derive values from the decoded fields.
 */
namespace Archive
{
    using System;
    using System.Text;
    using App.Forms;
    using App.Resources;
    using Core;

    public class VolumeSuperblock
    {
		/// <summary>
		/// Fallback block size used when the stored exponent is out of range.
		/// </summary>
		public const int DefaultChunkSize = 1024;

		/// <summary>
		/// Largest block size exponent defined by the format (1024 &lt;&lt; 6 = 64 KiB).
		/// </summary>
		private const uint MaxLogChunkSize = 6;

		public long InodeCount;
		public long BlockCount;
		private long reservedCount;
		private long freeCount;
		private long freeInodes;
		private long firstDataBlock;
		public long BlockSize;
		private long fragmentSize;
		public long BlocksPerGroup;
		private long fragmentsPerGroup;
		public long InodesPerGroup;

		private DateTime mountTime;
		private DateTime writeTime;
		private DateTime lastCheckTime;
		private DateTime createdTime;

		private int mounts;
		private int maxMounts;
		private int state;
		private int errorBehavior;
		private int minorRevision;

		private long checkInterval;
		private long creatorOs;
		private long revision;
		private ushort reservedUid;
		private ushort reservedGid;
		private long firstInode;
		public int InodeSize;
		private int groupNumber;

		private long compatibleFeatures;
		private long incompatibleFeatures;
		private long readOnlyFeatures;

		private Guid volumeId;
		private Guid journalId;

		private string volumeName;
		private string lastMountPath;

		private long compressionAlgorithms;
		private byte preallocBlocks;
		private byte preallocDirBlocks;
		private int reservedGdtBlocks;

		private long journalInode;
		private long journalDevice;
		private long lastOrphan;

		private byte hashVersion;
		private byte journalBackupType;
		public int DescriptorSize;
		private long defaultMountOptions;
		private long firstMetaGroup;

		/// <summary>
		/// The lengths of these two arrays set how many 32-bit words the constructor reads: 4 and
		/// 17.
		/// </summary>
		private uint[] hashSeed = new uint[4];
		private uint[] journalBlocks = new uint[17];

		public string GetVolumeName()
		{
			return volumeName;
		}

		private void SetVolumeName(string value)
		{
			volumeName = value;
		}

		/// <summary>
		/// data must hold 336 bytes from start, because the last 17-word array ends at start + 336.
		/// </summary>
		public VolumeSuperblock(byte[] data, int start)
		{
			int offset = start;

			this.InodeCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.BlockCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.reservedCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.freeCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.freeInodes = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.firstDataBlock = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			uint logChunkSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			// In C#, + binds tighter than <<, so this computes 1 << (exponent + 10). Exponent 2
			// gives 4096 and exponent 6 gives 65,536. Anything above 6 falls back to 1024.
			this.BlockSize = logChunkSize <= MaxLogChunkSize
				? (UInt32)(1 << (int)logChunkSize + 10)
				: DefaultChunkSize;
			offset += 4;

			// Unlike BlockSize, this exponent is not range-checked. C# masks an int shift count to
			// its low five bits, so an exponent of 22 gives 1 << 32, which becomes 1 << 0 = 1.
			this.fragmentSize = (UInt32)(1 << (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset)) + 10);
			offset += 4;

			this.BlocksPerGroup = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.fragmentsPerGroup = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.InodesPerGroup = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.mountTime = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset)));
			offset += 4;

			this.writeTime = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset)));
			offset += 4;

			this.mounts = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.maxMounts = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			// The value is read and dropped. Only the 2-byte advance matters.
			Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.state = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.errorBehavior = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.minorRevision = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.lastCheckTime = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset)));
			offset += 4;

			this.checkInterval = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.creatorOs = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.revision = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.reservedUid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.reservedGid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.firstInode = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.InodeSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.groupNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.compatibleFeatures = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.incompatibleFeatures = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.readOnlyFeatures = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			// Guid is a value type built from these bytes, so this array can be refilled for the
			// journal id below. The Guid(byte[]) constructor takes its first three groups as
			// little-endian.
			byte[] uuidArray = new byte[16];
			Array.Copy(data, offset, uuidArray, 0, 16);
			this.volumeId = new Guid(uuidArray);
			offset += 16;

			// The name is a fixed 16-byte UTF-8 field. One StringTable string is replaced by
			// another and the result is trimmed. The last mount path below gets the same treatment
			// over 64 bytes.
			this.SetVolumeName(Encoding.UTF8.GetString(data, offset, 16).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim());
			offset += 16;

			this.lastMountPath = Encoding.UTF8.GetString(data, offset, 64).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
			offset += 64;

			this.compressionAlgorithms = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			// Single bytes are read directly and need no byte-order conversion.
			this.preallocBlocks = data[offset++];
			this.preallocDirBlocks = data[offset++];

			this.reservedGdtBlocks = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			Array.Copy(data, offset, uuidArray, 0, 16);
			this.journalId = new Guid(uuidArray);
			offset += 16;

			this.journalInode = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.journalDevice = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.lastOrphan = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			for (int i1 = 0; i1 < this.hashSeed.Length; i1++)
			{
				this.hashSeed[i1] = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
				offset += 4;
			}

			this.hashVersion = data[offset++];
			this.journalBackupType = data[offset++];

			this.DescriptorSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.defaultMountOptions = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.firstMetaGroup = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.createdTime = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset)));
			offset += 4;

			// After this loop the cursor sits at start + 336.
			for (int i1 = 0; i1 < this.journalBlocks.Length; i1++)
			{
				this.journalBlocks[i1] = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
				offset += 4;
			}
		}

		/// <summary>
		/// Tests bit 0x80 of the incompatible-feature mask.
		/// </summary>
		public bool IsEncrypted()
		{
			return (this.incompatibleFeatures & 0x00000080) != 0;
		}

		/// <summary>
		/// Tests bit 0x02 of the incompatible-feature mask.
		/// </summary>
		public bool IsSealed()
		{
			return (this.incompatibleFeatures & 0x00000002) != 0;
		}

		/// <summary>
		/// Takes the larger of two truncating divisions. Example: 65,536 inodes / 8192 = 8 and
		/// 100,000 blocks / 32,768 = 3, giving 8. A zero per-group count throws
		/// DivideByZeroException.
		/// </summary>
		public long GetGroupCount()
		{
			return Math.Max(
				(this.InodeCount / this.InodesPerGroup),
				(this.BlockCount / this.BlocksPerGroup)
			);
		}

		/// <summary>
		/// Writes every decoded field except the hash seed and the journal block array. The times
		/// are written with DateTime.ToString, so their text follows the current culture.
		/// </summary>
		public void WriteTo(MetadataSink item)
		{
			item.Add3(StringTable.VolumeNameTag(), this.GetVolumeName());
			item.Add3(StringTable.LastMountPathTag(), this.lastMountPath);
			item.Add3(StringTable.MountTimeTag(), this.mountTime.ToString());
			item.Add3(StringTable.WriteTimeTag(), this.writeTime.ToString());
			item.Add4(StringTable.TotalBytesTag(), this.InodeCount, true);
			item.Add4(StringTable.UsedBytesTag(), this.BlockCount, true);
			item.Add4(StringTable.ReservedCountTag(), this.reservedCount, true);
			item.Add4(StringTable.FreeCountTag(), this.freeCount, true);
            item.Add4(StringTable.FreeInodesTag(), this.freeInodes, true);
            item.Add4(StringTable.FirstDataBlockTag(), this.firstDataBlock, true);
            item.Add4(StringTable.ChunkSizeTag(), this.BlockSize, true);
            item.Add4(StringTable.FragmentSizeTag(), this.fragmentSize, true);
            item.Add4(StringTable.ClusterSizeTag(), this.BlocksPerGroup, true);
            item.Add4(StringTable.FragmentsPerGroupTag(), this.fragmentsPerGroup, true);
            item.Add4(StringTable.BlockSizeTag(), this.InodesPerGroup, true);
            item.Add4(StringTable.MountsTag(), (long)this.mounts, true);
            item.Add4(StringTable.MaxMountsTag(), (long)this.maxMounts, true);
            item.Add4(StringTable.StateTag(), (long)this.state, true);
            item.Add4(StringTable.ErrorBehaviorTag(), (long)this.errorBehavior, true);
            item.Add4(StringTable.MinorRevisionTag(), (long)this.minorRevision, true);
            item.Add3(StringTable.LastCheckTimeTag(), this.lastCheckTime.ToString());
            item.Add4(StringTable.CheckIntervalTag(), this.checkInterval, true);
            item.Add4(StringTable.CreatorOsTag(), this.creatorOs, true);
            item.Add4(StringTable.RevisionTag(), this.revision, true);
            item.Add4(StringTable.ReservedUidTag(), (long)this.reservedUid, true);
            item.Add4(StringTable.ReservedGidTag(), (long)this.reservedGid, true);
            item.Add4(StringTable.FirstInodeTag(), this.firstInode, true);
            item.Add4(StringTable.MountCountTag(), (long)this.InodeSize, true);
            item.Add4(StringTable.GroupNumberTag(), (long)this.groupNumber, true);
            item.Add4(StringTable.CompatibleFeaturesTag(), this.compatibleFeatures, true);
            item.Add4(StringTable.IncompatibleFeaturesTag(), this.incompatibleFeatures, true);
            item.Add4(StringTable.ReadOnlyFeaturesTag(), this.readOnlyFeatures, true);
            item.Add3(StringTable.VolumeIdTag(), this.volumeId.ToString());
            item.Add4(StringTable.CompressionTag(), this.compressionAlgorithms, true);
            item.Add4(StringTable.PreallocBlocksTag(), (long)this.preallocBlocks, true);
            item.Add4(StringTable.PreallocDirBlocksTag(), (long)this.preallocDirBlocks, true);
            item.Add4(StringTable.ReservedGdtBlocksTag(), (long)this.reservedGdtBlocks, true);
            item.Add3(StringTable.JournalIdTag(), this.journalId.ToString());
            item.Add4(StringTable.JournalInodeTag(), this.journalInode, true);
            item.Add4(StringTable.JournalDeviceTag(), this.journalDevice, true);
            item.Add4(StringTable.LastOrphanTag(), this.lastOrphan, true);
            item.Add4(StringTable.HashVersionTag(), (long)this.hashVersion, true);
            item.Add4(StringTable.JournalBackupTypeTag(), (long)this.journalBackupType, true);
            item.Add4(StringTable.EntryCountTag(), (long)this.DescriptorSize, true);
            item.Add4(StringTable.DefaultMountOptionsTag(), this.defaultMountOptions, true);
            item.Add4(StringTable.FirstMetaGroupTag(), this.firstMetaGroup, true);
            item.Add3(StringTable.CreatedTimeTag(), this.createdTime.ToString());
        }
    }
}
