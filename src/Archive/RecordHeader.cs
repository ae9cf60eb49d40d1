/*
 * Reads two values from a 16-byte block: a 16-bit value at offset 8 into keyField and a 32-bit
 * value at offset 12 into valueField; the other bytes are skipped.
 */
using System;
using Core;

namespace Archive
{
	public class RecordHeader
	{		
		public const int Size = 16;

		public int keyField;
		
		public int valueField;
	
		public RecordHeader(byte[] data, int offset)
		{
			int num = offset;
			num += 8;
			this.keyField = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			num += 2;
			this.valueField = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
		}
	}
}
