/*
 * Reads the 88 bytes shared by catalog file and folder records, big-endian, using the inherited
 * Depth as a cursor. The cursor ends just past these bytes, so CatalogFile continues its forks
 * from there.
 */
using System;
using App.Forms;
using Archive;
using Core;

namespace App.Records
{
	public class CatalogRecord2 : DirectoryBase.FileEntry
	{
		public ushort recordType;
		/// <summary>
		/// Kept raw next to the converted dates, so WriteFileProperties can show it as its own
		/// value.
		/// </summary>
		public uint accessDate;

		public BsdInfo bsdInfo;

		public FolderInfo folderInfo;

		public ExtendedFolderInfo extendedFolderInfo;
	
		private uint textEncoding;
	
		public CatalogRecord2(FileSystemBase fileSystem, byte[] data, int offset) : base(fileSystem)
		{
			this.Depth = offset;
			this.recordType = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, this.Depth));
			this.Depth += 2;
			base.Extra = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, this.Depth));
			this.Depth += 2;
			this.Size = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth));
			this.Depth += 4;
			// StartCluster takes the id field that HfsPlusFileSystem matches against key parent
			// ids to find children.
			this.StartCluster = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth));
			this.Depth += 4;
			this.Created = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth)));
			this.Depth += 4;
			this.Modified = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth)));
			this.Depth += 4;
			this.accessDate = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth));
			this.Depth += 4;
			this.Accessed = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth)));
			this.Depth += 4;
			this.Checksum = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth));
			this.Depth += 4;
			this.bsdInfo = new BsdInfo(data, this.Depth);
			this.Depth += 16;
			this.folderInfo = new FolderInfo(data, this.Depth);
			this.Depth += 16;
			this.extendedFolderInfo = new ExtendedFolderInfo(data, this.Depth);
			this.Depth += 16;
			this.textEncoding = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, this.Depth));
			// The last four bytes are skipped, bringing the total to 88.
			this.Depth += 4;
			this.Depth += 4;
		}
	}
}
