/*
 * Parses one catalog B-tree node from a byte buffer: the 14-byte descriptor, then each record
 * located through the offset table at the node's end.
 */
using System;
using App.Forms;
using Archive;
using Core;

namespace App.Records
{
	public class BTreeNode : DirectoryBase.DirectoryNode
	{
		public int nodeIndex;

		public BTreeNodeDescriptor descriptor;

		public BTreeNode(FileSystemBase fileSystem, int nodeIndex, byte[] data, int offset, int length)
		{
			this.nodeIndex = nodeIndex;
			int num = offset;
			this.descriptor = new BTreeNodeDescriptor(data, num);
			num += 14;
			if (this.descriptor.kind == DirectoryBase.EntryKind.Directory || this.descriptor.kind == DirectoryBase.EntryKind.Regular)
			{
				base.blocks = new BTreeRecord[0];
				return;
			}
			// A record count that could not fit at 6 bytes per record is treated as damage and
			// leaves the node empty.
			if (this.descriptor.recordCount * 6 > length)
			{
				base.blocks = new BTreeRecord[0];
				return;
			}
			base.blocks = new BTreeRecord[this.descriptor.recordCount];
			for (int i = 0; i < this.descriptor.recordCount; i++)
			{
				// Offsets are stored backwards from the node's end: with length 4096, record 0's
				// offset is at byte 4094 and record 1's at 4092. An offset below 14 would point
				// into the descriptor and leaves that slot null.
				int recordOffset = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, offset + length - (i + 1) * 2));
				if (recordOffset >= 14)
				{
					this.blocks[i] = new BTreeRecord(fileSystem, nodeIndex, data, offset + recordOffset, this.descriptor.kind == DirectoryBase.EntryKind.None);
				}
			}
		}

		public override DirectoryBase.EntryKind Read()
		{
			return this.descriptor.kind;
		}
	}
}
