/*
 * One 8-byte run of blocks, start block then block count, each widened to long so byte offsets
 * computed from them stay 64-bit.
 */
using System;
using Core;

namespace Archive
{
	public class ExtentDescriptor
	{		
		public const int Size = 8;
		
		public long startBlock;
		
		public long blockCount;

		public ExtentDescriptor(byte[] data, int offset)
		{
			this.startBlock = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, offset));
			this.blockCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, offset + 4));
		}
	}
}
