/*
 * Decodes a 40-byte object header: a 16-byte ChecksumBlock, 32-bit Type and Subtype, then 64-bit
 * Oid and Xid, all little-endian. WriteFields writes each of them under a caller prefix.
 */
using System;
using App;
using App.Resources;
using Core;

namespace Archive
{
	public class ObjectInfo
	{
		public const int HeaderSize = 40;
		public ChecksumBlock Header;
		public uint Type;
		public uint Subtype;
		public ulong Oid;
		public ulong Xid;

		/// <summary>
		/// The parameter named length is used as the starting offset, and the header occupies the
		/// 40 bytes from there.
		/// </summary>
		public ObjectInfo(byte[] data, int length)
		{
			int currentOffset = length;
			this.Header = new ChecksumBlock(data, currentOffset);
			currentOffset += 16;
			this.Type = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			this.Subtype = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			this.Oid = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			this.Xid = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
		}

		public void WriteFields(String prefix, MetadataSink _metaDataMap)
		{
			// The checksum words get their own nested prefix, formed from the caller prefix and
			// the header tag.
			Header.Serialize(prefix + StringTable.HeaderTag(), _metaDataMap);
			_metaDataMap.Add4(prefix + StringTable.TypeTag(), (long)Type, true);
			_metaDataMap.Add4(prefix + StringTable.SubtypeTag(), (long)Subtype, true);
			_metaDataMap.Add4(prefix + StringTable.OidTag(), (long)Oid, true);
			_metaDataMap.Add4(prefix + StringTable.XidTag(), (long)Xid, true);
		}
	}
}
