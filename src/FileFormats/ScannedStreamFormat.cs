/*
 * Recognises a frame-based stream by a five-byte signature and measures it frame by frame from the
 * end of its header. Frame sizes come from one of two tables picked by the header variant. Carve
 * measures from the record start on the disk, and Extract yields no preview.
 */
using App;
using App.Resources;
using Core;
using ObriRa.Formats;
using System.Drawing;
using System.IO;

namespace FileFormats
{
	public class ScannedStreamFormat : Carver
	{
		/// <summary>
		/// Upper bound on the measured length; the frame loop stops once it is passed.
		/// </summary>
		private int maxLength = 50000000;

		/// <summary>
		/// Payload bytes per frame, indexed by the 4-bit mode; -1 marks modes that end the scan.
		/// </summary>
		private int[] narrowFrameSizes = new int[]
		{
			12,
			13,
			15,
			17,
			19,
			20,
			26,
			31,
			5,
			6,
			5,
			5,
			-1,
			-1,
			-1,
			0
		};

		private int[] wideFrameSizes = new int[]
		{
			18,
			23,
			33,
			37,
			41,
			47,
			51,
			59,
			61,
			6,
			-1,
			-1,
			-1,
			-1,
			0,
			0
		};

		public ScannedStreamFormat()
		{
			this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.iy(), StringTable.iZ()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream disk, long offset)
		{
			FormatDefinition format = null;
			if (buffer[0] == 35 && buffer[1] == 33 && buffer[2] == 65 && buffer[3] == 77 && buffer[4] == 82)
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
			using (SliceStream stream = new SliceStream(disk, record.Id))
			{
				this.MeasureStream(stream, ref record.FileSize, null);
			}
		}

		/// <summary>
		/// Header length depends on where byte value 10 sits in the first 16 bytes: 5, 8, 11 or 14.
		/// Positions 8 and 14 select the wide table, and 11 and 14 add 4 extra bytes. If none
		/// match, framing starts at 0.
		/// </summary>
		public void MeasureStream(Stream stream, ref long length, MetadataSink metadata)
		{
			length = 0L;
			int headerLength = 0;
			bool multiChannel = false;
			bool wideband = false;
			stream.Read(Carver.SharedBuffer, 0, 16);
			if (Carver.SharedBuffer[5] == 10)
			{
				headerLength = 6;
			}
			else if (Carver.SharedBuffer[8] == 10)
			{
				headerLength = 9;
				wideband = true;
			}
			else if (Carver.SharedBuffer[11] == 10)
			{
				multiChannel = true;
				headerLength = 12;
			}
			else if (Carver.SharedBuffer[14] == 10)
			{
				multiChannel = true;
				wideband = true;
				headerLength = 15;
			}
			stream.Seek((long)headerLength, SeekOrigin.Begin);
			length += (long)headerLength;
			if (multiChannel)
			{
				stream.Read(Carver.SharedBuffer, 0, 4);
				length += 4L;
			}
			int firstMode = -1;
			do
			{
				stream.Read(Carver.SharedBuffer, 0, 1);
				// A frame header with bit 0, 1 or 7 set ends the stream.
				if ((Carver.SharedBuffer[0] & 131) != 0)
				{
					break;
				}
				// Example: header 0x3C gives mode 7, which on the narrow table is 31 bytes, so
				// length grows by 32.
				int mode = Carver.SharedBuffer[0] >> 3 & 15;
				int frameSize = wideband ? this.wideFrameSizes[mode] : this.narrowFrameSizes[mode];
				// The first mode below 8 is fixed for the stream. A later, different mode below 8
				// ends the scan, while modes 8 and up may appear in between.
				if (firstMode == -1 && mode < 8)
				{
					firstMode = mode;
				}
				if ((firstMode != -1 && mode != firstMode && mode < 8) || frameSize == -1)
				{
					break;
				}
				stream.Seek((long)frameSize, SeekOrigin.Current);
				length += (long)(1 + frameSize);
			}
			while (length <= (long)this.maxLength);
		}
	}
}
