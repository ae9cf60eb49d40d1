/*
 * Parses a 20-byte volume record and writes its six values to a sink under a caller prefix. The
 * first 18 bytes hold Index and Count (16-bit), First, Last and Total (32-bit) and Attributes
 * (16-bit). This class does not read the last two bytes: DirectoryHeader skips them, and
 * BlobRecord reads them as the length of the data that follows.
 */
using System;
using App.Resources;
using Core;

namespace App
{
	public class VolumeRecord
	{
		public const int RecordSize = 20;

		public ushort Index;

		public ushort Count;

		public uint First;

		public uint Last;

		public uint Total;

		public ushort Attributes;

		public VolumeRecord(byte[] data, int start)
		{
			int num = start;
			Index = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			Count = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			First = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			Last = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			Total = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			Attributes = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
		}

		public void Write(string prefix, MetadataSink sink)
		{
			sink.Add4(prefix + StringTable.GW(), (long)Index, true);
			sink.Add4(prefix + StringTable.Gw(), (long)Count, true);
			sink.Add4(prefix + StringTable.GX(), (long)First, true);
			sink.Add4(prefix + StringTable.Gx(), (long)Last, true);
			sink.Add4(prefix + StringTable.GY(), (long)Total, true);
			sink.Add4(prefix + StringTable.Gy(), (long)Attributes, true);
		}
	}
}
