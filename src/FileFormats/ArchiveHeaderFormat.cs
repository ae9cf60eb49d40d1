/*
 * Recognises a format by a six-byte signature at offset 0 and sizes it from fields in its start
 * header. It produces no preview image, so the thumbnail worker marks such entries Failed.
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
	public class ArchiveHeaderFormat : Carver
	{
		public ArchiveHeaderFormat()
		{
			this.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.iX(), StringTable.ix()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream disk, long offset)
		{
			FormatDefinition format = null;
			if (buffer[0] == 55 && buffer[1] == 122 && buffer[2] == 188 && buffer[3] == 175 && buffer[4] == 39 && buffer[5] == 28)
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
			long length = 0L;
			disk.Seek(record.Id);
			disk.Read(Carver.SharedBuffer, 0, 36);
			int offset = 6;
			offset += 2;
			offset += 4;
			// Reads 36 bytes at the record start. At offset 12 comes a 64-bit next-header offset,
			// and at offset 20 a 64-bit size. Length is offset plus size plus 32; for example,
			// 1000 and 50 give 1082.
			ulong nextHeaderOffset = Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
			offset += 8;
			long nextHeaderSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
			length = (long)nextHeaderOffset + nextHeaderSize + 12L + 20L;
			record.FileSize = length;
		}
	}
}
