/*
 * Parses a package header: after the 32-byte common header come a 32-bit flags value and an entry
 * count, then that many 40-byte PackageEntry records. Serialize emits the flags and six values per
 * entry.
 */
using System;
using App.Resources;
using Core;

namespace App.Records;

public class PackageHeader : Adapters.RecordBase
{
	public uint Flags;

	public PackageEntry[] Entries;

	public PackageHeader(long offset, byte[] data, int start)
		: base(offset, data, start)
	{
		int num = checked(start + 32);
		Flags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		// The count is read unsigned and cast to int, so in an unchecked context values above
		// int.MaxValue turn negative and are rejected below.
		int num2 = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		// The check is computed in long so that a huge count cannot overflow. For example, start 0
		// and count 3 put the entries at 40 and need 160 bytes.
		if (num2 < 0 || (long)num2 * 40 + num > data.Length)
		{
			throw new ApplicationException(StringTable.YS());
		}
		Entries = new PackageEntry[num2];
		int i = 0;
		while (i < num2)
		{
			Entries[i] = new PackageEntry(data, num);
			checked
			{
				num += 40;
				i++;
			}
		}
	}

	public override void Serialize(MetadataSink sink)
	{
		base.Serialize(sink);
		sink.Add4(StringTable.um(), (long)Flags, true);
		int i = 0;
		while (i < Entries.Length)
		{
			// Reserved and Checksum are not emitted. Each key is a fixed prefix, the entry index
			// and a per-field suffix.
			sink.Add4(StringTable.Ys() + i.ToString() + StringTable.YT(), (long)Entries[i].StartTime, true);
			sink.Add4(StringTable.Ys() + i.ToString() + StringTable.Yt(), (long)Entries[i].EndTime, true);
			sink.Add4(StringTable.Ys() + i.ToString() + StringTable.YU(), (long)Entries[i].Pad, true);
			sink.Add4(StringTable.Ys() + i.ToString() + StringTable.Yu(), (long)Entries[i].Length, true);
			sink.Add3(StringTable.Ys() + i.ToString() + StringTable.YV(), Entries[i].Kind.ToString());
			sink.Add4(StringTable.Ys() + i.ToString() + StringTable.Yv(), (long)Entries[i].Offset, true);
			i++;
		}
	}
}
