/*
 * Parses a directory header that follows the 32-byte common record header and writes all of it to
 * a MetadataSink. Besides plain fields it holds an embedded VolumeRecord, one primary and eight
 * secondary NameRecords, and a 256-byte title. One cursor advances through fixed widths, so every
 * later offset depends on the earlier ones. The nested records are parsed by their own
 * constructors at the cursor, which then moves on by their fixed sizes. A signature mismatch
 * throws ApplicationException before any other field is read.
 */
using System;
using System.Text;
using App.Resources;
using Core;

namespace App.Records;

public class DirectoryHeader : Adapters.RecordBase
{
	private const int SecondaryCount = 8;

	public string Signature;

	public string Title;

	public uint VolumeIndex;

	public ulong Features;

	public ulong ReadOnlyFeatures;

	public ulong IncompatibleFeatures;

	public DateTime UnmountTime;

	public ulong ReservedBlocks;

	public ulong QuotaBlocks;

	public ulong AllocatedBlocks;

	public VolumeRecord Volume;

	public uint RootTreeType;

	public uint ExtentTreeType;

	public uint SnapshotTreeType;

	public ulong ObjectMapId;

	public ulong RootTreeId;

	public ulong ExtentTreeId;

	public ulong SnapshotTreeId;

	public ulong RevertTransactionId;

	public ulong RevertSuperblockId;

	public ulong NextObjectId;

	public ulong FileCount;

	public ulong DirectoryCount;

	public ulong SymlinkCount;

	public ulong OtherCount;

	public ulong SnapshotCount;

	public ulong BlocksAllocated;

	public ulong BlocksFreed;

	public Guid Identifier;

	public DateTime ModifiedTime;

	public ulong VolumeFlags;

	public NameRecord Primary;

	public NameRecord[] Secondaries;

	public uint NextDocumentId;

	public ushort Role;

	public ulong RootTransactionId;

	public ulong EncryptionStateId;

	public DirectoryHeader(long offset, byte[] data, int start)
		: base(offset, data, start)
	{
		int num = checked(start + 32);
		Signature = Encoding.ASCII.GetString(data, num, 4);
		checked { num += 4; }
		// The comparison is ordinal, and the error uses the same StringTable entry that
		// ArchiveHeader uses for a bad magic.
		if (!Signature.Equals(StringTable.yV()))
		{
			throw new ApplicationException(StringTable.Yw());
		}
		VolumeIndex = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		Features = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		ReadOnlyFeatures = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		IncompatibleFeatures = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		// UnmountTime at start + 64 is converted by ContainerReader.ToDateTime, as are
		// ModifiedTime and each NameRecord date.
		UnmountTime = Forms.ContainerReader.ToDateTime(Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num)));
		checked { num += 8; }
		ReservedBlocks = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		QuotaBlocks = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		AllocatedBlocks = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		// VolumeRecord reads 18 bytes from start + 96, but the cursor skips its full 20-byte
		// RecordSize, so the next field sits at start + 116.
		Volume = new VolumeRecord(data, num);
		checked { num += 20; }
		RootTreeType = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		ExtentTreeType = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		SnapshotTreeType = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		// The three tree-type values end at start + 128, and the run of 64-bit ids and counts from
		// here reaches start + 240.
		ObjectMapId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		RootTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		ExtentTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		SnapshotTreeId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		RevertTransactionId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		RevertSuperblockId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		NextObjectId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		FileCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		DirectoryCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		SymlinkCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		OtherCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		SnapshotCount = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		BlocksAllocated = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		BlocksFreed = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		// Guid(byte[]) reads the first three groups little-endian. Identifier spans start + 240 to
		// 256.
		byte[] array = new byte[16];
		Array.Copy(data, num, array, 0, 16);
		Identifier = new Guid(array);
		checked { num += 16; }
		ModifiedTime = Forms.ContainerReader.ToDateTime(Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num)));
		checked { num += 8; }
		VolumeFlags = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		// The primary name entry starts at start + 272, and each NameRecord takes 48 bytes,
		// matching NameRecord.RecordSize.
		Primary = new NameRecord(data, num);
		checked { num += 48; }
		// The eight secondaries fill start + 320 to 704 in buffer order.
		Secondaries = new NameRecord[8];
		int i = 0;
		while (i < 8)
		{
			Secondaries[i] = new NameRecord(data, num);
			checked
			{
				num += 48;
				i++;
			}
		}
		// The title is read after the name entries although it is declared earlier. It is 256
		// ASCII bytes from start + 704, passed through TruncateAtNull and trimmed.
		Title = Utilities.TruncateAtNull(Encoding.ASCII.GetString(data, num, 256)).Trim();
		checked { num += 256; }
		NextDocumentId = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, num));
		checked { num += 4; }
		Role = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
		checked { num += 2; }
		// The two bytes after Role are skipped without being stored, so RootTransactionId starts
		// at start + 968 and EncryptionStateId ends the record at start + 984.
		checked { num += 2; }
		RootTransactionId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
		EncryptionStateId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
		checked { num += 8; }
	}

	/// <summary>
	/// Emits the base entries, then the signature, title and name entries before the numeric
	/// fields, which differs from parse order. Each secondary's keys carry a prefix with its index
	/// 0 to 7 appended.
	/// </summary>
	public override void Serialize(MetadataSink sink)
	{
		base.Serialize(sink);
		sink.Add3(StringTable.uR(), Signature);
		sink.Add3(StringTable.yv(), Title);
		Primary.Write(StringTable.yW(), sink);
		int i = 0;
		while (i < Secondaries.Length)
		{
			Secondaries[i].Write(StringTable.yw() + i.ToString(), sink);
			i++;
		}
		sink.Add4(StringTable.yX(), (long)VolumeIndex, true);
		sink.Add4(StringTable.yx(), (long)Features, true);
		sink.Add4(StringTable.yY(), (long)ReadOnlyFeatures, true);
		sink.Add4(StringTable.yy(), (long)IncompatibleFeatures, true);
		sink.Add3(StringTable.yZ(), UnmountTime.ToString());
		sink.Add4(StringTable.yz(), (long)ReservedBlocks, true);
		sink.Add4(StringTable.ZA(), (long)QuotaBlocks, true);
		sink.Add4(StringTable.Za(), (long)AllocatedBlocks, true);
		// The nested volume fields go out under their own prefix through VolumeRecord.Write.
		Volume.Write(StringTable.ZB(), sink);
		sink.Add4(StringTable.Zb(), (long)RootTreeType, true);
		sink.Add4(StringTable.ZC(), (long)ExtentTreeType, true);
		sink.Add4(StringTable.Zc(), (long)SnapshotTreeType, true);
		sink.Add4(StringTable.ZD(), (long)ObjectMapId, true);
		sink.Add4(StringTable.Zd(), (long)RootTreeId, true);
		sink.Add4(StringTable.ZE(), (long)ExtentTreeId, true);
		sink.Add4(StringTable.Ze(), (long)SnapshotTreeId, true);
		sink.Add4(StringTable.ZF(), (long)RevertTransactionId, true);
		sink.Add4(StringTable.Zf(), (long)RevertSuperblockId, true);
		sink.Add4(StringTable.ZG(), (long)NextObjectId, true);
		sink.Add4(StringTable.Zg(), (long)FileCount, true);
		sink.Add4(StringTable.ZH(), (long)DirectoryCount, true);
		sink.Add4(StringTable.Zh(), (long)SymlinkCount, true);
		sink.Add4(StringTable.ZI(), (long)OtherCount, true);
		sink.Add4(StringTable.Zi(), (long)SnapshotCount, true);
		sink.Add4(StringTable.ZJ(), (long)BlocksAllocated, true);
		sink.Add4(StringTable.Zj(), (long)BlocksFreed, true);
		sink.Add3(StringTable.ZK(), Identifier.ToString());
		sink.Add3(StringTable.Zk(), ModifiedTime.ToString());
		sink.Add4(StringTable.ZL(), (long)VolumeFlags, true);
		sink.Add4(StringTable.Zl(), (long)NextDocumentId, true);
		sink.Add4(StringTable.ZM(), (long)Role, true);
		sink.Add4(StringTable.Zm(), (long)RootTransactionId, true);
		sink.Add4(StringTable.ZN(), (long)EncryptionStateId, true);
	}
}
