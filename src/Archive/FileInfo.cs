/*
 * Reads a 16-byte Finder block for files: four-character type and creator codes read as ASCII, a
 * 16-bit flag word and a signed location.
 */
using System;
using System.Text;
using App.Forms;
using App.Resources;
using Core;

namespace Archive
{
	public class FileInfo
	{
		public const int Size = 16;

		private string fileType;

		private string fileCreator;

		private int finderFlags;

		private DirectoryBase.ExtentPair location;

		public FileInfo(byte[] data, int offset)
		{
			int num = offset;
			// Each four-byte code has CachedText22 replaced by CachedText15 before it is stored.
			this.fileType = Encoding.ASCII.GetString(data, num, 4).Replace(StringTable.CachedText22(), StringTable.CachedText15());
			num += 4;
			this.fileCreator = Encoding.ASCII.GetString(data, num, 4).Replace(StringTable.CachedText22(), StringTable.CachedText15());
			num += 4;
			// Flags and location take six more bytes, so 14 of the 16 bytes are read.
			this.finderFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.location.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.location.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
		}
	}
}
