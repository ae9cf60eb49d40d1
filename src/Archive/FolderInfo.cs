/*
 * Reads a 16-byte Finder block for folders: window bounds as four signed 16-bit edges, a flag word
 * and a signed location, listed by HfsPlusFileSystem among a record's properties.
 */
using System;
using App.Forms;
using Core;

namespace Archive
{
	public class FolderInfo
	{
		public const int Size = 16;

		public DirectoryBase.DiskGeometry windowBounds;
	
		public int finderFlags;

		public DirectoryBase.ExtentPair location;

		public FolderInfo(byte[] data, int offset)
		{
			int num = offset;
			// Bounds are read in left, top, right, bottom order; location follows the flags at
			// offset 10, and the last two bytes of Size are not read.
			this.windowBounds.Left = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.windowBounds.Top = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.windowBounds.Right = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.windowBounds.Bottom = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.finderFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.location.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.location.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
		}
	}
}
