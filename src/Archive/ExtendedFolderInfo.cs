/*
 * Reads the 16-byte extended Finder block of a catalog record: a signed scroll position, a 16-bit
 * flag word and a 32-bit put-away folder id.
 */
using System;
using App.Forms;
using Core;

namespace Archive
{
	public class ExtendedFolderInfo
	{
		
		public const int Size = 16;

		public DirectoryBase.ExtentPair scrollPosition;
		
		public int extendedFlags;
		
		public int putAwayFolderId;
	
		public ExtendedFolderInfo(byte[] data, int offset)
		{
			int num = offset;
			this.scrollPosition.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.scrollPosition.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			// Four bytes are skipped before the flags and two after, so the fields sit at offsets
			// 0, 2, 8 and 12.
			num += 4;
			this.extendedFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			num += 2;
			this.putAwayFolderId = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
		}
	}
}
