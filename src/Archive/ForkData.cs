/*
 * Reads an 80-byte fork: 8-byte logical size, clump size, total blocks, then eight inline extents
 * of 8 bytes each (16 + 64 = 80).
 */
using System;
using Core;

namespace Archive
{	
	public class ForkData
	{
		public const int Size = 80;
		
		public ulong logicalSize;
		
		private long clumpSize;
		
		public long totalBlocks;
		
		private const int ExtentCount = 8;
		
		public ExtentDescriptor[] extents = new ExtentDescriptor[8];
		
		public ForkData(byte[] data, int offset)
		{
			int num = offset;
			this.logicalSize = Utilities.ToBigEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			this.clumpSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.totalBlocks = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// All eight slots are created, so callers index extents without null checks.
			for (int i = 0; i < 8; ++i)
			{
				this.extents[i] = new ExtentDescriptor(data, num);
				num += 8;
			}
		}
	}
}
