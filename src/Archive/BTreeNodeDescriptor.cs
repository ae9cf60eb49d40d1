/*
 * Reads the 14-byte header found at the start of each B-tree node: links to neighbouring nodes,
 * the node kind, its height and its record count.
 */
using System;
using App.Forms;
using Core;

namespace Archive
{
	public class BTreeNodeDescriptor
	{
		public const int Size = 14;
		
		public uint forwardLink;
		
		public uint backwardLink;

		public DirectoryBase.EntryKind kind;
		
		public byte height;
		
		public int recordCount;
		
		public BTreeNodeDescriptor(byte[] data, int offset)
		{
			int num = offset;
			this.forwardLink = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.backwardLink = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// The kind byte is read as signed, so 0xFF becomes -1.
			this.kind = (DirectoryBase.EntryKind)(sbyte)data[num++];
			this.height = data[num++];
			// Record count is the last field read; the two bytes after it complete the 14-byte
			// Size unread.
			this.recordCount = (int)Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
		}
	}
}
