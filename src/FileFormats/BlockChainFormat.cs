/*
 * Recognises a format by six signature bytes at offsets 7 to 12. It measures the file by walking a
 * chain of blocks until a header fails its checks, and it produces no preview image.
 */
using App;
using App.Resources;
using Core;
using ObriRa.Formats;
using System;
using System.Drawing;
using System.IO;

namespace FileFormats
{
	public class BlockChainFormat : Carver
	{
		public BlockChainFormat()
		{
			this.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.iX(), StringTable.iY()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream disk, long offset)
		{
			FormatDefinition format = null;
			if (buffer[7] == 42 && buffer[8] == 42 && buffer[9] == 65 && buffer[10] == 67 && buffer[11] == 69 && buffer[12] == 42)
			{
				format = this.Formats()[0];
			}
			return format;
		}

		public override void Extract(Stream stream, ref Image image, ref string text, ref ExtractStatus status, MetadataSink metadata, bool preview)
		{
			image = null;
			status = ExtractStatus.None;
		}

		public override void Carve(DiskStream disk, RecordSnapshot record)
		{
			disk.Seek(record.Id);
			record.FileSize = 0L;
			while (true)
			{
				// Each block starts with 7 bytes: 2 skipped, a 16-bit size, a type byte and 16-bit
				// flags. A block spans 4 + size bytes, so size - 3 remain after the 7 read.
				disk.Read(Carver.SharedBuffer, 0, 7);
				int offset = 0;
				offset += 2;
				ushort headerSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
				offset += 2;
				int headerType = Carver.SharedBuffer[offset++];
				ushort headerFlags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
				offset += 2;
				// A size outside 3 to 1024, or a type other than 0, 1, 2 or 5, ends the file
				// before this block.
				if (headerSize < 3 || headerSize > 1024 || (headerType != 0 && headerType != 1 && headerType != 2 && headerType != 5))
				{
					break;
				}
				record.FileSize += 4L + (long)((ulong)headerSize);
				long remaining = (long)headerSize - 3L;
				// Flag bit 0 adds a 32-bit extra length after the header. Example: size 13 with
				// extra 1000 adds 1017 to FileSize and skips 6 + 1000 bytes.
				if ((headerFlags & 1) != 0)
				{
					// With the flag set the header must hold those 4 bytes; when this stops the
					// walk, the block's 4 + size bytes are already counted.
					if (headerSize < 7)
					{
						break;
					}
					disk.Read(Carver.SharedBuffer, 0, 4);
					remaining -= 4L;
					uint addSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0));
					record.FileSize += (long)((ulong)addSize);
					remaining += (long)((ulong)addSize);
				}
				if (remaining > 0L)
				{
					disk.Advance(remaining);
				}
			}
		}
	}
}
