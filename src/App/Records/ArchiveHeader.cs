/*
 * Parses the archive header that follows the 32-byte common record header and writes every field
 * to a MetadataSink. The constructor walks one cursor through the buffer in a fixed order, so each
 * field's position depends on every earlier width, and inserting or resizing a read shifts all
 * later fields. Two checks abort parsing with ApplicationException: the 4-byte magic must match a
 * fixed string, and SlotCount must lie in 1..100. The layout ends 1384 bytes after start, and
 * Serialize writes the fields back in parse order after the base entries.
 */
using System;
using System.Text;
using App.Resources;
using Core;

namespace App.Records
{
	public class ArchiveHeader : Adapters.RecordBase
	{
		/// <summary>
		/// The slot table always holds this many values, whatever SlotCount says.
		/// </summary>
		private const int MaxSlots = 100;

		private const int MagicLength = 4;

		private const int LongSize = 8;

		private const int IntSize = 4;

		/// <summary>
		/// Number of 64-bit values read between KeyStoreCount and TestId.
		/// </summary>
		private const int ExtraCount = 4;

		/// <summary>
		/// Number of 64-bit mark values read directly after the slot table.
		/// </summary>
		private const int MarkCount = 32;

		public string Magic;

		public uint Version;

		public long Created2;

		public ulong Modified2;

		public ulong Accessed2;

		public ulong Capacity;

		public Guid Identifier;

		public ulong NextObjectId;

		public ulong NextTransactionId;

		public uint DescriptorBlocks;

		public uint DataBlocks;

		public ulong DescriptorBase;

		public ulong DataBase;

		public uint DescriptorNext;

		public uint DataNext;

		public uint DescriptorIndex;

		public uint DescriptorLength;

		public uint DataIndex;

		public uint DataLength;

		public long SpaceManagerId;

		public long ObjectMapId;

		public long ReaperId;

		public uint TestType;

		public uint SlotCount;

		public long[] Slots;

		public long[] Marks;

		public ulong BlockedOutStart;

		public ulong BlockedOutCount;

		public ulong EvictMappingTreeId;

		public ulong ArchiveFlags;

		public ulong BootJumpstart;

		public Guid SecondaryIdentifier;

		public ulong KeyStoreStart;

		public ulong KeyStoreCount;

		public ulong[] Extras;

		public ulong TestId;

		public ulong FusionTreeId;

		public ulong FusionCacheId;

		public ulong FusionCacheStart;

		public ulong FusionCacheCount;

		public ArchiveHeader(long offset, byte[] data, int start)
			: base(offset, data, start)
		{
			// Positions in the comments below are relative to start.
			int num = start + 32;
			Magic = Encoding.ASCII.GetString(data, num, 4);
			num += 4;
			// The comparison is ordinal and case-sensitive, and on a mismatch nothing past the
			// magic is parsed.
			if (!Magic.Equals(StringTable.YW()))
			{
				throw new ApplicationException(StringTable.Yw());
			}
			Version = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			Created2 = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			Modified2 = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			Accessed2 = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			Capacity = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			// Guid(byte[]) reads the first three groups little-endian, so ToString shows those
			// bytes reversed relative to the buffer.
			byte[] array = new byte[16];
			Array.Copy(data, num, array, 0, 16);
			Identifier = new Guid(array);
			num += 16;
			NextObjectId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			NextTransactionId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			DescriptorBlocks = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DataBlocks = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DescriptorBase = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			DataBase = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			DescriptorNext = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DataNext = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DescriptorIndex = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DescriptorLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DataIndex = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			DataLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			SpaceManagerId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			ObjectMapId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			ReaperId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			TestType = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// SlotCount sits at start + 180, and the slot table begins at start + 184.
			SlotCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// Zero, or anything above 100, is rejected. The count only gates parsing: the loop
			// below still reads all 100 slots.
			if (SlotCount < 1u || SlotCount > 100u)
			{
				throw new ApplicationException(StringTable.YX());
			}
			// The slots take 800 bytes, so the marks run from start + 984 to start + 1240.
			Slots = new long[MaxSlots];
			for (int i = 0; i < MaxSlots; i++)
			{
				Slots[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
				num += 8;
			}
			Marks = new long[MarkCount];
			for (int i = 0; i < MarkCount; i++)
			{
				Marks[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
				num += 8;
			}
			BlockedOutStart = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			BlockedOutCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			EvictMappingTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			ArchiveFlags = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			BootJumpstart = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			// This reuses the 16-byte scratch array. Identifier is a Guid value already built from
			// the earlier bytes, so overwriting the array leaves it unchanged.
			Array.Copy(data, num, array, 0, 16);
			SecondaryIdentifier = new Guid(array);
			num += 16;
			KeyStoreStart = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			KeyStoreCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			// The extras start at start + 1312, and FusionCacheCount ends at start + 1384, the
			// least buffer length past start that this constructor reads.
			Extras = new ulong[ExtraCount];
			for (int i = 0; i < ExtraCount; i++)
			{
				Extras[i] = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
				num += 8;
			}
			TestId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			FusionTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			FusionCacheId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			FusionCacheStart = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
			FusionCacheCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			num += 8;
		}

		/// <summary>
		/// Emits the base entries first, then each field in parse order. Unsigned values are cast
		/// to long for Add4, so in an unchecked context values above long.MaxValue appear negative.
		/// </summary>
		public override void Serialize(MetadataSink sink)
		{
			base.Serialize(sink);
			sink.Add3(StringTable.uR(), Magic);
			sink.Add4(StringTable.Yx(), (long)Version, true);
			sink.Add4(StringTable.YY(), Created2, true);
			sink.Add4(StringTable.Yy(), (long)Modified2, true);
			sink.Add4(StringTable.YZ(), (long)Accessed2, true);
			sink.Add4(StringTable.Yz(), (long)Capacity, true);
			sink.Add3(StringTable.js(), Identifier.ToString());
			sink.Add4(StringTable.yA(), (long)NextObjectId, true);
			sink.Add4(StringTable.ya(), (long)NextTransactionId, true);
			sink.Add4(StringTable.yB(), (long)DescriptorBlocks, true);
			sink.Add4(StringTable.yb(), (long)DataBlocks, true);
			sink.Add4(StringTable.yC(), (long)DescriptorBase, true);
			sink.Add4(StringTable.yc(), (long)DataBase, true);
			sink.Add4(StringTable.yD(), (long)DescriptorNext, true);
			sink.Add4(StringTable.yd(), (long)DataNext, true);
			sink.Add4(StringTable.yE(), (long)DescriptorIndex, true);
			sink.Add4(StringTable.ye(), (long)DescriptorLength, true);
			sink.Add4(StringTable.yF(), (long)DataIndex, true);
			sink.Add4(StringTable.yf(), (long)DataLength, true);
			sink.Add4(StringTable.yG(), SpaceManagerId, true);
			sink.Add4(StringTable.yg(), ObjectMapId, true);
			sink.Add4(StringTable.yH(), ReaperId, true);
			sink.Add4(StringTable.yh(), (long)TestType, true);
			sink.Add4(StringTable.yI(), (long)SlotCount, true);
			// All 100 slots are emitted with their index 0 to 99 appended to the key, regardless
			// of SlotCount.
			for (int i = 0; i < Slots.Length; i++)
			{
				sink.Add4(StringTable.yi() + i.ToString(), Slots[i], true);
			}
			// The marks and extras follow the same indexed-key pattern, with 32 and 4 entries.
			for (int i = 0; i < Marks.Length; i++)
			{
				sink.Add4(StringTable.yJ() + i.ToString(), Marks[i], true);
			}
			sink.Add4(StringTable.yj(), (long)BlockedOutStart, true);
			sink.Add4(StringTable.yK(), (long)BlockedOutCount, true);
			sink.Add4(StringTable.yk(), (long)EvictMappingTreeId, true);
			sink.Add4(StringTable.yL(), (long)ArchiveFlags, true);
			sink.Add4(StringTable.yl(), (long)BootJumpstart, true);
			sink.Add3(StringTable.yM(), SecondaryIdentifier.ToString());
			sink.Add4(StringTable.ym(), (long)KeyStoreStart, true);
			sink.Add4(StringTable.yN(), (long)KeyStoreCount, true);
			for (int i = 0; i < Extras.Length; i++)
			{
				sink.Add4(StringTable.yn() + i.ToString(), (long)Extras[i], true);
			}
			sink.Add4(StringTable.yO(), (long)TestId, true);
			sink.Add4(StringTable.yo(), (long)FusionTreeId, true);
			sink.Add4(StringTable.yP(), (long)FusionCacheId, true);
			sink.Add4(StringTable.yp(), (long)FusionCacheStart, true);
			sink.Add4(StringTable.yQ(), (long)FusionCacheCount, true);
		}
	}
}
