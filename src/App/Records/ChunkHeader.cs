/*
 * Parses a chunk header that follows the 32-byte common record header and emits its fields after
 * the base entries. Four 32-bit fields occupy start + 32 to 48 and five 64-bit fields follow, so
 * the record ends at start + 88. The checked additions make a cursor overflow throw
 * OverflowException instead of wrapping.
 */
using System;
using App.Resources;
using Core;

namespace App.Records
{
	public class ChunkHeader : Adapters.RecordBase
	{
		public uint ChunkId;

		public uint ChunkSize;

		public uint ChunkFlags;

		public uint ChunkLevel;

		public ulong TreeId;

		public ulong SnapshotTreeId;

		public ulong LatestSnapshot;

		public ulong RevertStart;

		public ulong ChunkOffset;

		public ChunkHeader(long offset, byte[] data, int start)
			: base(offset, data, start)
		{
			int num = checked(start + 32);
			ChunkId = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			checked { num += 4; }
			ChunkSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			checked { num += 4; }
			ChunkFlags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			checked { num += 4; }
			ChunkLevel = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			checked { num += 4; }
			TreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			SnapshotTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			LatestSnapshot = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			RevertStart = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			ChunkOffset = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
		}

		/// <summary>
		/// Fields go out in constructor order. Unsigned values are cast to long for Add4, so in an
		/// unchecked context values above long.MaxValue appear negative.
		/// </summary>
		public override void Serialize(MetadataSink sink)
		{
			base.Serialize(sink);
			sink.Add4(StringTable.yq(), (long)ChunkId, true);
			sink.Add4(StringTable.yR(), (long)ChunkSize, true);
			sink.Add4(StringTable.yr(), (long)ChunkFlags, true);
			sink.Add4(StringTable.yS(), (long)ChunkLevel, true);
			sink.Add4(StringTable.ys(), (long)TreeId, true);
			sink.Add4(StringTable.yT(), (long)SnapshotTreeId, true);
			sink.Add4(StringTable.yt(), (long)LatestSnapshot, true);
			sink.Add4(StringTable.yU(), (long)RevertStart, true);
			sink.Add4(StringTable.yu(), (long)ChunkOffset, true);
		}
	}
}
