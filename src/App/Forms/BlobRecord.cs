/*
 * Reads a 16-bit length from bytes 18–19 of the 20-byte base record and copies that many following
 * bytes. DataOffset is set to the total bytes consumed, so a length of 5 gives DataOffset 25.
 */
using System;
using Core;

namespace App.Forms
{
	public class BlobRecord : VolumeRecord
	{
		public int DataOffset;

		private byte[] data;

		public BlobRecord(byte[] buffer, int start)
			: base(buffer, start)
		{
			int num = start + 20 - 2;
			int num2 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, num));
			num += 2;
			data = new byte[num2];
			Array.Copy(buffer, num, data, 0, num2);
			num += num2;
			DataOffset = num - start;
		}
	}
}
