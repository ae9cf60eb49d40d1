/*
 * Parses one fixed 40-byte package entry from a buffer. PackageHeader creates one per entry after
 * checking that the buffer holds all of them.
 */
using System;

namespace App;

public class PackageEntry
{
	public const int EntrySize = 40;

	public ObjectType Kind;

	public ushort Reserved;

	public uint Offset;

	public uint Length;

	public uint Checksum;

	public ulong StartTime;

	public ulong EndTime;

	public ulong Pad;

	public PackageEntry(byte[] data, int start)
	{
		int num = start;
		// Offsets from start are Kind 0, Reserved 2, Offset 4, Length 8, Checksum 12, StartTime
		// 16, EndTime 24 and Pad 32, which totals EntrySize.
		Kind = (ObjectType)global::Core.Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
		checked { num += 2; }
		Reserved = global::Core.Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
		checked { num += 2; }
		Offset = global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		Length = global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		Checksum = global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		StartTime = global::Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		EndTime = global::Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		Pad = global::Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
	}
}
