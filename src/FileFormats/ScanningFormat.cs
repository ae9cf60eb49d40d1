/*
 * Recognises a picture format by a five-byte signature and reports two 16-bit header fields as
 * metadata. It sizes the file by scanning forward in chunks for one of three end markers and
 * produces no preview image.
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
	public class ScanningFormat : Carver
	{
		private int bufferSize = 2048;

		public ScanningFormat()
		{
			this.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.JA(), StringTable.Ja()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream disk, long offset)
		{
			FormatDefinition format = null;
			if (buffer[0] == 74 && buffer[1] == 71 && (buffer[2] == 4 || buffer[2] == 3) && buffer[3] == 14 && buffer[4] == 0)
			{
				format = this.Formats()[0];
			}
			return format;
		}

		public override void Extract(Stream stream, ref Image image, ref string text, ref ExtractStatus status, MetadataSink metadata, bool preview)
		{
			image = null;
			status = ExtractStatus.None;
			this.ReadMetadata(stream, metadata);
		}

		public void ReadMetadata(Stream stream, MetadataSink metadata)
		{
			// The 16-bit little-endian values at offsets 13 and 15 are reported as width and
			// height.
			stream.Read(Carver.SharedBuffer, 0, 64);
			ushort width = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 13));
			ushort height = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 15));
			metadata.Add3(Localizer.Translate(StringTable.JB()), width.ToString());
			metadata.Add3(Localizer.Translate(StringTable.Jb()), height.ToString());
		}

		public override void Carve(DiskStream disk, RecordSnapshot record)
		{
			record.FileSize = 0L;
			disk.Seek(record.Id);
			// Clears the lower half so the first pass does not match markers against bytes left by
			// an earlier use of the shared buffer.
			Array.Clear(Carver.SharedBuffer, 0, this.bufferSize);
			int half = this.bufferSize / 2;
			byte[] array = new byte[]
			{
				207,
				199,
				203
			};
			byte[] array2 = new byte[]
			{
				207,
				203
			};
			byte[] array3 = new byte[]
			{
				208,
				203,
				0,
				0
			};
			// Window of two 1024-byte halves: each pass moves the last chunk down and reads the
			// next into the upper half. At most 1024 passes run, so sizes stop at 1,048,576 bytes.
			for (int i = 0; i < 1024; i++)
			{
				Array.Copy(Carver.SharedBuffer, half, Carver.SharedBuffer, 0, half);
				disk.Read(Carver.SharedBuffer, half, half);
				int position;
				if (i == 0)
				{
					record.Index = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, half + 13));
					record.Length = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, half + 15));
				}
				// Searching from just before the boundary finds markers that straddle two chunks,
				// and only bytes past the boundary are added. Example: a three-byte marker at 1500
				// adds 479, while at 1022 it adds 1 because its first two bytes are already
				// counted. Patterns are tried in this fixed order.
				position = Utilities.IndexOfBytes(Carver.SharedBuffer, array, half - (array.Length + 1), this.bufferSize);
				if (position >= 0)
				{
					record.FileSize += (long)(position - half + array.Length);
					break;
				}
				position = Utilities.IndexOfBytes(Carver.SharedBuffer, array2, half - (array2.Length + 1), this.bufferSize);
				if (position >= 0)
				{
					record.FileSize += (long)(position - half + array2.Length);
					break;
				}
				position = Utilities.IndexOfBytes(Carver.SharedBuffer, array3, half - (array3.Length + 1), this.bufferSize);
				if (position >= 0)
				{
					record.FileSize += (long)(position - half + array3.Length);
					break;
				}
				record.FileSize += (long)half;
			}
		}
	}
}
