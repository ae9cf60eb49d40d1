/*
 * Reads the 16-byte ownership and permission block of a catalog record: owner and group ids, two
 * flag bytes, the mode and one final 4-byte value.
 */
using System;
using Core;

namespace Archive
{	
	public class BsdInfo
	{
		public const int Size = 16;
		public uint ownerId;
		
		public uint groupId;
		
		public byte adminFlags;
		
		public byte ownerFlags;
		
		public ushort fileMode;
		
		private uint special;
		
		private uint linkCount;
		
		private uint rawDevice;

		public BsdInfo(byte[] data, int offset)
		{
			int num = offset;
			this.ownerId = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.groupId = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.adminFlags = data[num++];
			this.ownerFlags = data[num++];
			this.fileMode = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.special = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// The final four bytes are one value shared by special, linkCount and rawDevice, so
			// all three hold the same number.
			this.linkCount = this.special;
			this.rawDevice = this.special;
		}
	}
}
