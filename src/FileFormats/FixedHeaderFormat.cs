/*
 * Recognises a format by a four-byte signature followed by a 16-bit value strictly between 3000
 * and 8000. It sizes the file from one header field and produces no preview image.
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
	public class FixedHeaderFormat : Carver
	{
		public FixedHeaderFormat()
		{
			this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.iy(), StringTable.iz()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream disk, long offset)
		{
			FormatDefinition format = null;
			if (buffer[0] == 77 && buffer[1] == 65 && buffer[2] == 67 && buffer[3] == 32)
			{
				ushort version = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, 4));
				if (version > 3000 && version < 8000)
				{
					format = this.Formats()[0];
				}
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
			record.FileSize = 0L;
			disk.Seek(record.Id);
			disk.Read(Carver.SharedBuffer, 0, 256);
			// Size is 124 plus the little-endian 32-bit value at offset 24; for example, 5000
			// gives 5124.
			record.FileSize = 124L;
			record.FileSize += (long)((ulong)Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 24)));
		}
	}
}
