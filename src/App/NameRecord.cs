/*
 * Parses a 48-byte name entry and writes its three values to a sink under a caller-supplied key
 * prefix, which DirectoryHeader uses to keep its primary and secondary entries apart. The entry
 * holds a 32-byte ASCII name passed through TruncateAtNull and trimmed, an 8-byte time converted
 * by ContainerReader.ToDateTime, and an 8-byte stamp.
 */
using System;
using System.Text;
using App.Resources;
using Core;

namespace App
{
	public class NameRecord
	{
		public const int RecordSize = 48;

		public string Name;

		public DateTime Date;

		public ulong Stamp;

		public NameRecord(byte[] data, int start)
		{
			int num = start;
			Name = Utilities.TruncateAtNull(Encoding.ASCII.GetString(data, num, 32)).Trim();
			num += 32;
			Date = Forms.ContainerReader.ToDateTime(Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num)));
			num += 8;
			Stamp = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
		}

		public void Write(string prefix, MetadataSink sink)
		{
			sink.Add3(prefix + StringTable.Gu(), Name);
			sink.Add3(prefix + StringTable.GV(), Date.ToString());
			sink.Add4(prefix + StringTable.Gv(), (long)Stamp, true);
		}
	}
}
