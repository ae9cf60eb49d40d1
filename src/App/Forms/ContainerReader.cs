/*
 * Opens a container volume that lies at a given offset in a disk stream. The constructor reads
 * block 0 using a default 4096-byte block size and decodes it as the container header. It then
 * switches to the block size that header reports and reads the object at block DescriptorBlocks -
 * 1 to take the volume label. ReadObject reads one block into a shared buffer and chooses a record
 * subtype from the object type in the generic header. Reset reports the whole volume as a single
 * Record through FileFound, between a started and a finished Progress event.
 */
namespace App.Forms
{
    using System;
    using System.Collections.Generic;
    using App.Records;
    using App.Resources;
    using Core;

	public class ContainerReader : FileSystemBase
	{
		public override event CompletedHandler FileFound;

		public override event ProgressHandler Progress;

		/// <summary>
		/// Block size used until the superblock has been read.
		/// </summary>
		const int DefaultBlockSize = 4096;

		/// <summary>
		/// Bytes per block, used both for the read length and for block-to-byte offsets. It is 4096
		/// until the superblock has been decoded.
		/// </summary>
		int blockSize;

		/// <summary>
		/// Shared read buffer that every ReadBlock call made through ReadObject overwrites. It is
		/// reallocated whenever blockSize changes, so a full block always fits.
		/// </summary>
		byte[] buffer;

		public App.Records.ArchiveHeader Superblock;

		public DirectoryHeader CheckpointMap;

		public ContainerReader(DiskStream stream, long offset)
			: base(stream, offset)
		{
			PartitionKind(ObriRa.PartitionType.APFS);
			blockSize = DefaultBlockSize;
			buffer = new byte[DefaultBlockSize];

			// Block 0 must be read before the real block size is known, so this read uses the
			// default size.
			ReadBlock(0, buffer);

			Superblock = new App.Records.ArchiveHeader(0, buffer, 0);

			// A Version of zero falls back to 4096. For example, Version 16384 makes every later
			// block read 16384 bytes long.
			blockSize = Superblock.Version > 0 ? (int)Superblock.Version : DefaultBlockSize;
			buffer = new byte[blockSize];
			Index(blockSize);

			// The cast assumes the object at this block has type ApfsSuperblock, which is the only
			// type for which ReadObject builds a DirectoryHeader.
			CheckpointMap = (DirectoryHeader)ReadObject(Superblock.DescriptorBlocks - 1);
			Label = CheckpointMap.Title;
		}

		private void ReadBlock(long sector, byte[] bytes)
		{
			// The lock on the disk object keeps this seek and read together, so another thread
			// sharing the stream cannot move the position between them.
			lock (Disk())
			{
				Disk().Seek(GetBlockOffset(sector));
				Disk().Read(bytes, 0, blockSize);
			}
		}

		public override List<Record> ListFiles()
		{
			List<Record> items = new List<Record>();
			return items;
		}

		public override long GetSize()
		{
			return Superblock.Created2 * Index();
		}

		public override void WriteProperties(MetadataSink w)
		{
			Superblock.Serialize(w);
		}

		public override void WriteFileProperties(Record _item, MetadataSink outputPath)
		{
			((Adapters.RecordBase)_item).Serialize(outputPath);
		}

		public override void Extract(Record _item, System.IO.Stream _zipFile, ulong uncompressedSize)
		{

		}

		public override string Describe(Record _item)
		{
			return StringTable.CachedText15();
		}

		public override long GetFileOffset(Record _item)
		{
			return 0;
		}

		public override void Reset()
		{
			// Progress and FileFound are invoked directly, so both need subscribers before Reset
			// is called. The first Progress call is outside the try.
			Progress(StringTable.CachedText15(), 0, ProgressStage.Started);

			try
			{
				FileFound(
					new List<Record>()
					{
						new Record(this)
					}
				);
			}
			catch (Exception experiment)
			{
				// An exception from a FileFound handler is logged with its message and stack
				// trace, and the finished Progress event still fires afterwards.
				Utilities.WriteLog(StringTable.StartErrorPrefix() + experiment.Message);
				Utilities.WriteLog(experiment.StackTrace);
			}

			Progress(StringTable.CachedText15(), 100, ProgressStage.Finished);
		}

		/// <summary>
		/// Treats the value as nanoseconds since the Unix epoch in UTC. Integer division by
		/// 1,000,000 drops the sub-millisecond part: 2,500,000 becomes 2 ms.
		/// </summary>
		public static DateTime ToDateTime(ulong appleTimestamp)
		{
			DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			try
			{
				date = date.AddMilliseconds(appleTimestamp / 1000000);
			}
			catch
			{
			}

			return date;
		}

		/// <summary>
		/// Reads the block into the shared buffer and decodes the generic header to get KindA. It
		/// then decodes the same bytes again as the matching subtype. Any other kind is returned as
		/// a plain RecordBase.
		/// </summary>
		public Adapters.RecordBase ReadObject(long sector)
		{
			ReadBlock(sector, buffer);
			Adapters.RecordBase nxsb = new Adapters.RecordBase(sector, buffer, 0);

			if (nxsb.KindA == ObjectType.NxSuperblock)
			{
				nxsb = new App.Records.ArchiveHeader(sector, buffer, 0);
			}
			else if (nxsb.KindA == ObjectType.ApfsSuperblock)
			{
				nxsb = new DirectoryHeader(sector, buffer, 0);
			}
			else if (nxsb.KindA == ObjectType.btnode)
			{
				nxsb = new NodeHeader(sector, buffer, 0);
			}
			else if (nxsb.KindA == ObjectType.PrBtnodeIndex)
			{
				nxsb = new PackageHeader(sector, buffer, 0);
			}
			else if (nxsb.KindA == ObjectType.PrBtnode)
			{
				nxsb = new ChunkHeader(sector, buffer, 0);
			}

			return nxsb;
		}

		public long GetBlockOffset(long sector)
		{
			// Example: volume offset 1,048,576, block 10 and block size 4096 give 1,048,576 +
			// 40,960 = 1,089,536.
			return Offset() + sector * blockSize;
		}
	}
}
