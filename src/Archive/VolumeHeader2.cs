/*
 * Parses the 512-byte volume header buffer read by HfsPlusFileSystem and reports most of its
 * fields for display. The big-endian layout is fixed: identification and dates up to byte 32,
 * counts and sizes to byte 72, an 8-byte encodings bitmap and 32 bytes of Finder data to 112, then
 * five 80-byte forks ending exactly at byte 512. Only blockSize, totalBlocks and catalogFile are
 * read from outside.
 */
using System;
using System.Text;
using App.Resources;
using Core;

namespace Archive
{
	public class VolumeHeader2
	{		
		private string signature;		
		private ushort version;
		
		private uint attributes;
			
		private string lastMountedVersion;				
		private uint journalInfoBlock;
	
		private DateTime createDate;
		
		private DateTime modifyDate;
				
		private DateTime backupDate;
				
		private DateTime checkedDate;

		private uint fileCount;
		
		private uint folderCount;

		/// <summary>
		/// Bytes per allocation block, read from offset 40; scales every block number and count on
		/// the volume into bytes.
		/// </summary>
		public long blockSize;

		/// <summary>
		/// Read from offset 44; multiplied by blockSize it gives the volume size.
		/// </summary>
		public long totalBlocks;

		private uint freeBlocks;

		private uint nextAllocation;

		private uint resourceClumpSize;

		private uint dataClumpSize;

		private uint nextCatalogId;
	
		private uint writeCount;

		private ulong encodingsBitmap;
	
		private uint[] finderInfo = new uint[8];
		
		private ForkData allocationFile;
	
		private ForkData extentsFile;

		/// <summary>
		/// Fork whose extents locate the catalog B-tree, read from offset 272.
		/// </summary>
		public ForkData catalogFile;

		private ForkData attributesFile;
	
		private ForkData startupFile;

		public VolumeHeader2(byte[] data, int offset)
		{
			int num = offset;
			// The two-byte signature and the four-byte mount version are read as ASCII, with
			// CachedText22 replaced by CachedText15.
			this.signature = Encoding.ASCII.GetString(data, num, 2).Replace(StringTable.CachedText22(), StringTable.CachedText15());
			num += 2;
			this.version = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.attributes = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.lastMountedVersion = Encoding.ASCII.GetString(data, num, 4).Replace(StringTable.CachedText22(), StringTable.CachedText15());
			num += 4;
			this.journalInfoBlock = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;	
			// The four dates are 32-bit second counts converted with
			// Utilities.FromMacEpochSeconds.
			this.createDate = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num)));
			num += 4;
			this.modifyDate = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num)));
			num += 4;
			this.backupDate = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num)));
			num += 4;
			this.checkedDate = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num)));
			num += 4;
			this.fileCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.folderCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// blockSize and totalBlocks are unsigned 32-bit values stored in long fields, so their
			// product cannot wrap.
			this.blockSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.totalBlocks = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.freeBlocks = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.nextAllocation = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.resourceClumpSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.dataClumpSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.nextCatalogId = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.writeCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.encodingsBitmap = Utilities.ToBigEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			// Eight Finder words fill bytes 80 to 112.
			for (int i = 0; i < 8; i++)
			{
				this.finderInfo[i] = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
				num += 4;
			}
			// Forks start at 112: allocation, extents at 192, catalog at 272, attributes at 352
			// and startup at 432, each 80 bytes.
			this.allocationFile = new ForkData(data, num);
			num += 80;
			this.extentsFile = new ForkData(data, num);
			num += 80;
			this.catalogFile = new ForkData(data, num);
			num += 80;
			this.attributesFile = new ForkData(data, num);
			num += 80;
			this.startupFile = new ForkData(data, num);
			num += 80;
		}

		/// <summary>
		/// Adds nineteen fields in header order, the mount version and dates through Add3 and the
		/// rest through Add4; the signature, Finder words and forks are left out.
		/// </summary>
		public void WriteHeaderInfo(MetadataSink sink)
		{
			sink.Add4(StringTable.CachedText579(), (long)this.version, true);
			sink.Add4(StringTable.CachedText580(), (long)this.attributes, true);
			sink.Add3(StringTable.CachedText581(), this.lastMountedVersion);
			sink.Add4(StringTable.CachedText582(), (long)this.journalInfoBlock, true);
			sink.Add3(StringTable.CachedText583(), this.createDate.ToString());
			sink.Add3(StringTable.CachedText584(), this.modifyDate.ToString());
			sink.Add3(StringTable.CachedText585(), this.backupDate.ToString());
			sink.Add3(StringTable.CachedText586(), this.checkedDate.ToString());
			sink.Add4(StringTable.CachedText587(), (long)this.fileCount, true);
			sink.Add4(StringTable.CachedText588(), (long)this.folderCount, true);
			sink.Add4(StringTable.CachedText589(), this.blockSize, true);
			sink.Add4(StringTable.CachedText565(), this.totalBlocks, true);
			sink.Add4(StringTable.CachedText590(), (long)this.freeBlocks, true);
			sink.Add4(StringTable.CachedText591(), (long)this.nextAllocation, true);
			sink.Add4(StringTable.CachedText592(), (long)this.resourceClumpSize, true);
			sink.Add4(StringTable.CachedText593(), (long)this.dataClumpSize, true);
			sink.Add4(StringTable.CachedText594(), (long)this.nextCatalogId, true);
			sink.Add4(StringTable.CachedText595(), (long)this.writeCount, true);
			sink.Add4(StringTable.CachedText596(), (long)this.encodingsBitmap, true);
		}
	}
}
