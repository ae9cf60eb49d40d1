/*
 * Decodes an ext4-style on-disk inode into a FileRecord: mode, owner ids, four 32-bit timestamps,
 * counts, flags, and the high halves of several values stored later in the record. Where the
 * file's data lives is chosen from the flags and mode: an extent tree, inline bytes, a short
 * symlink-style target, or the classic map of 12 direct pointers plus single, double and triple
 * indirect blocks. Both parsers append Extent2 runs to one list, which is then sorted by logical
 * block. The block-map parser merges adjacent blocks into runs and tracks the logical position in
 * a thread-static counter shared across its recursive calls. Serialize writes the fields and each
 * extent to a MetadataSink.
 */
namespace App.Forms
{
    using System;
	using System.Collections.Generic;
	using Adapters;
	using App.Resources;
	using Archive;
    using Core;

	public class InodeRecord : FileRecord
	{
		public DateTime ChangedAt;
		public DateTime ModifiedAt;

		ushort linkCount;
		long blockCount;

		uint inodeFlags;
		long generation;
		uint projectId;

		long fileAcl;
		uint checksum;
		public List<Extent2> Extents;
		/// <summary>
		/// Filled only by the inline-flag and short-target branches. In those cases Extents stays
		/// null, and in the other cases InlineData stays null.
		/// </summary>
		public byte[] InlineData;

		/// <summary>
		/// Largest extent tree depth defined by the format.
		/// </summary>
		private const int MaxExtentTreeDepth = 5;

		/// <summary>
		/// Logical block number of the next block-map entry being parsed.
		/// </summary>
		[ThreadStatic]
		private static long nextMapBlock;

		/// <summary>
		/// Field offsets are relative to offset. The extra area after 144 bytes is read only when
		/// the whole array is longer than 144 bytes.
		/// </summary>
		public InodeRecord(long size, byte[] data, int offset, Ext4Volume volume)
		{
			Size = size;
			int i = offset;
			Mode = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			Uid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			// Holds only the low 32 bits of the size at this point. The high 32 bits are added
			// later, after the 60-byte block area.
			CompressedSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
			i += 4;

			Accessed = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)));
			i += 4;

			ModifiedAt = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)));
			i += 4;

			Changed = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)));
			i += 4;

			ChangedAt = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)));
			i += 4;

			Gid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

            linkCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			blockCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
			i += 4;

			inodeFlags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
			i += 4;

			// Skips 4 bytes that are not kept.
			i += 4;
			// Marks the start of the 60-byte block area. Parsing resumes at blockStart + 60
			// however many bytes the chosen branch consumed.
			int blockStart = i;
			// Flag 0x00080000 means the block area starts with an extent tree header.
			if ((inodeFlags & 0x00080000) != 0)
			{
				Extents = new List<Extent2>();
				ParseExtents(Extents, data, i, volume);
			}
			else if ((inodeFlags & 0x10000000) != 0)
			{
				// Flag 0x10000000 means the data is stored in the block area itself. At most 60
				// bytes are copied, even when the low size word is larger.
				InlineData = new byte[Math.Min(CompressedSize, 60)];
				Array.Copy(data, i, InlineData, 0, InlineData.Length);
				i += InlineData.Length;
			}
			else if ((Mode & 0xA000) == 0XA000 && CompressedSize < 60)
			{
				// Mode bits 0xA000 set together with a size under 60 means the content is stored
				// directly in the block area. For example, size 11 copies 11 bytes.
				InlineData = new byte[CompressedSize];
				Array.Copy(data, i, InlineData, 0, CompressedSize);
				i += (int)CompressedSize;
			}
			else
			{
				// Otherwise the area is treated as the block map, starting at level 0 with its 12
				// direct pointers.
				Extents = new List<Extent2>();
				ParseExtents(Extents, 0, data, i, volume);
			}
			// Gives consumers a list ordered by LogicalBlock whichever parser filled it. The
			// null-conditional call skips the inline branches.
			Extents?.Sort((x, y) => x.LogicalBlock.CompareTo(y.LogicalBlock));

			i = blockStart + 60;
			generation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
			i += 4;

			fileAcl = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
			i += 4;

			// Example: high word 1 and low word 5 give (1 << 32) + 5 = 4,294,967,301 bytes.
			CompressedSize = ((long)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)) << 32) + CompressedSize;
			i += 4;

			// Skips 4 bytes that are not kept.
			i += 4;
			blockCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) + blockCount;
			i += 2;

			this.fileAcl = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) + this.fileAcl;
			i += 2;

            // The high 16 bits are shifted above the low half. For example, high 1 and low 2 give
            // 65,538. Gid is built the same way below.
            Uid = ((uint)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) << 16) + Uid;
			i += 2;

			Gid = ((uint)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) << 16) + Gid;
			i += 2;

            // Only the low 16 bits are here. The high half is added only when the extra area is
            // present.
            checksum = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			i += 2;

			// Arrays longer than 144 bytes carry an extra area with a second Modified time and
			// projectId. Shorter ones reuse Changed as Modified.
			if (data.Length > 144)
			{
				i += 2;
				checksum = ((uint)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) << 16) + checksum;
				i += 2;

				// Skips 12 bytes before the Modified timestamp.
				i += 4;
				i += 4;
				i += 4;
				Modified = UnixFileBase.FromUnixTime(Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i)));
				i += 4;

				i += 4;
				i += 4;
				projectId = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
				i += 4;
			}
			else
			{
				Modified = Changed;
			}
		}

		/// <summary>
		/// Walks an extent tree whose 12-byte header holds the magic, the entry count, a skipped
		/// 16-bit field, the depth, and 4 further skipped bytes. It appends leaf extents in the
		/// order it visits them.
		/// </summary>
		private static void ParseExtents(List<Extent2> extents, byte[] data, int offset, Ext4Volume volume)
		{
			int i = offset;
			ushort magic = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			// Without the 0xF30A magic the method returns and leaves the list as it was.
			if (magic != 0xF30A)
			{
				return;
			}
			ushort usedCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			i += 2;
			ushort depth = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
			i += 2;

			// A depth above 5 is rejected without reading any entries.
			if (depth > MaxExtentTreeDepth)
			{
				return;
			}

            i += 4;
            if (depth == 0)
			{
				// Each 12-byte leaf entry holds a 32-bit logical block, a 16-bit length, the high
				// 16 bits of the start block and its low 32 bits.
				for (int i1 = 0; i1 < usedCount; i1++)
				{
					Extent2 extent = new Extent2();
					extents.Add(extent);

					extent.LogicalBlock = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;

					extent.Length = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
					i += 2;

					// Lengths above 32768 mark an uninitialized extent whose real length is the
					// value minus 32768. For example, 32800 means 32 blocks.
					if (extent.Length > 32768)
					{
						extent.Length -= 32768;
					}

					extent.StartBlock = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i));
					i += 2;

					extent.StartBlock <<= 32;
					extent.StartBlock += Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
				}
				return;
			}

			// Each 12-byte index entry holds a skipped logical block, the child block's low 32
			// bits and high 16 bits, then 2 unused bytes. Every recursion level allocates its own
			// buffer, so e can be reused for each child once the child's walk has finished.
			byte[] e = new byte[volume.superBlock.BlockSize];
			for (int i1 = 0; i1 < usedCount; i1++)
			{
				Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
				i += 4;

				long tnext = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
				i += 4;
				tnext |= (long)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, i)) << 32;
				i += 2;
				i += 2;

				volume.ReadBlockInto(tnext, e, 0);
				ushort childDepth = Utilities.ToLittleEndian16(BitConverter.ToUInt16(e, 6));
				// A child must be strictly shallower than its parent. If it is not, the whole walk
				// stops, which bounds the recursion even when the blocks form a cycle.
				if (childDepth >= depth)
				{
					return;
				}
				ParseExtents(extents, e, 0, volume);
			}
		}

		/// <summary>
		/// level2 0 is the inode's own 15 pointers, level2 1 is a block of data-block pointers, and
		/// levels 2 and 3 are blocks of pointers to the next level down. nextMapBlock carries the
		/// logical block number across all of these calls.
		/// </summary>
		private static void ParseExtents(List<Extent2> extents, int level2, byte[] data, int offset, Ext4Volume volume)
		{
			uint vaddr;
			int i = offset;
			if (level2 == 0)
			{
				bool all = true;
				// The counter is reset at the start of each inode. Because it is thread-static,
				// parses running on different threads do not share it.
				nextMapBlock = 0;
				for (int i1 = 0; i1 < 12; i1++)
				{
					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
					long logical = nextMapBlock++;
					// A zero pointer is a hole. Its logical number is already consumed, so later
					// blocks keep their correct positions.
					if (vaddr == 0)
					{
						continue;
					}

					// Grows the last run when the new block continues it both physically and
					// logically. Example: a run with logical 4, start 100 and length 2, followed
					// by logical 6 at physical 102, becomes length 3.
					if (extents.Count > 0 && extents[extents.Count - 1].StartBlock + extents[extents.Count - 1].Length == vaddr && extents[extents.Count - 1].LogicalBlock + extents[extents.Count - 1].Length == logical)
					{
						extents[extents.Count - 1].Length += 1;
					}
					else
					{
						Extent2 extent = new Extent2();
						extents.Add(extent);
						extent.LogicalBlock = logical;
						extent.StartBlock = vaddr;
						extent.Length = 1;
					}
				}

				if (all)
				{
					// The 13th pointer is the single indirect block. A zero here ends the map, and
					// the double and triple pointers are not read.
					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
					if (vaddr == 0)
					{
						return;
					}

					// This buffer is reused for the double and triple levels once the recursive
					// call has finished with it.
					byte[] e = new byte[volume.superBlock.BlockSize];
					volume.ReadBlockInto(vaddr, e, 0);
					ParseExtents(extents, 1, e, 0, volume);

					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
					if (vaddr == 0)
					{
						return;
					}

					volume.ReadBlockInto(vaddr, e, 0);
					ParseExtents(extents, 2, e, 0, volume);

					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
					if (vaddr == 0)
					{
						return;
					}

					volume.ReadBlockInto(vaddr, e, 0);
					ParseExtents(extents, 3, e, 0, volume);
					return;
				}
			}
			else if (level2 == 1)
			{
				// Pointers per block, for example 4096 / 4 = 1024.
				long length = volume.superBlock.BlockSize / 4;
				for (int j = 0; j < length; j++)
				{
					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;
					long logical = nextMapBlock++;

					if (vaddr == 0)
					{
						continue;
					}

					if (extents.Count > 0 && extents[extents.Count - 1].StartBlock + extents[extents.Count - 1].Length == vaddr && extents[extents.Count - 1].LogicalBlock + extents[extents.Count - 1].Length == logical)
					{
						extents[extents.Count - 1].Length += 1;
					}
					else
					{
						Extent2 extent = new Extent2();
						extents.Add(extent);
						extent.LogicalBlock = logical;
						extent.StartBlock = vaddr;
						extent.Length = 1;
					}
				}
			}
			else
			{
				// span is the number of logical blocks one entry covers, length raised to the
				// power level2 - 1. Example: level 3 with 1024 entries per block gives 1,048,576.
				long length = volume.superBlock.BlockSize / 4;
				long span = 1;
				for (int k = 1; k < level2; k++)
				{
					span *= length;
				}

				byte[] e = new byte[volume.superBlock.BlockSize];
				for (int j = 0; j < length; j++)
				{
					vaddr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, i));
					i += 4;

					if (vaddr == 0)
					{
						// A missing lower-level block advances the logical counter by its whole
						// span, so the blocks after it keep correct logical numbers.
						nextMapBlock += span;
						continue;
					}
					volume.ReadBlockInto(vaddr, e, 0);
					ParseExtents(extents, level2 - 1, e, 0, volume);
				}
			}
		}

		/// <summary>
		/// Writes the base FileRecord fields, then the inode fields, then three keys per extent,
		/// each built from the extent prefix, the extent's index and a suffix tag.
		/// </summary>
		public static void Serialize(InodeRecord item, MetadataSink wtr)
		{
			FileRecord.WriteFields(item, wtr);
			wtr.Add3(StringTable.ChangedAtTag(), item.ChangedAt.ToString());
			wtr.Add3(StringTable.ModifiedAtTag(), item.ModifiedAt.ToString());
			wtr.Add4(StringTable.LinkCountTag(), (long)item.linkCount, true);
			wtr.Add4(StringTable.BlockCountTag(), item.blockCount, true);
			wtr.Add4(StringTable.InodeFlagsTag(), (long)item.inodeFlags, true);
			wtr.Add4(StringTable.GenerationTag(), item.generation, true);
			wtr.Add4(StringTable.ProjectIdTag(), (long)item.projectId, true);
			wtr.Add4(StringTable.FileAclTag(), item.fileAcl, true);

			if (item.Extents != null)
			{
				for (int i = 0; i < item.Extents.Count; i++)
				{
					wtr.Add4(StringTable.ExtentPrefixTag() + i.ToString() + StringTable.ExtentOffsetTag(), item.Extents[i].LogicalBlock, true);
					wtr.Add4(StringTable.ExtentPrefixTag() + i.ToString() + StringTable.ExtentStartTag(), item.Extents[i].StartBlock, true);
					wtr.Add4(StringTable.ExtentPrefixTag() + i.ToString() + StringTable.ExtentLengthTag(), item.Extents[i].Length, true);
				}
			}
		}
	}
}
