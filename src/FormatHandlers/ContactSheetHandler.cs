/*
 * Matches blocks that begin with CMMM and carry a small size field, then builds a four-by-four
 * preview grid from the matched data. Detect inspects only the block bytes. Extract and Carve both
 * open Archive.ArchiveReader over the data: Extract draws up to sixteen frames, and Carve takes
 * ScannedLength as the file size.
 */
using System;
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated CMMM files, previewing their first frames as a contact sheet.
    /// </summary>
	public class ContactSheetHandler : Core.Carver
	{
		public ContactSheetHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, App.Resources.StringTable.CachedText1040(), App.Resources.StringTable.CachedText1672()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x43 && //C
				b[1] == 0x4D && //M
				b[2] == 0x4D && //M
				b[3] == 0x4D ) //M
			{
				// The 32-bit field at offset 4 must lie between 20 and 34 for a match.
				uint size = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(b, 4));
				uint blockSize = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(b, 8));

				if(size >= 20 && size <= 34)
					returnKnownFile = this.Formats()[0];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream stream, ref Image content, ref string fileExtension, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			linkedFile = Core.ExtractStatus.None;

			Graphics g= null;
			content = null;

			int frameWidth = 0;
			int frameHeight = 0;

			int currentX = 0;
			int currentY = 0;

			int cols = 4;
			int rows = 4;

			try
			{

				// At most 32 frames are tried, fewer if the archive holds fewer; unreadable frames
				// are skipped by the inner catch.
				int maxFrames = 32;
				//draw first few frames

				using (global::Archive.ArchiveReader movie = new global::Archive.ArchiveReader(stream))
				{
					if(maxFrames > movie.Count)
						maxFrames = movie.Count;

					for(int i = 0; i < maxFrames; i++)
					{
						//find the first good frame
						try
						{
							Image frame = movie.GetImage(i);

							// The first frame with a width from 16 to 1023 sets the cell size,
							// swapped if needed so the cell is landscape. Example: a 120x160 frame
							// gives 160x120 cells and a 640x480 sheet.
							if(content == null && frame.Width >= 16 && frame.Width < 1024)
							{
								frameWidth = frame.Width;
								frameHeight = frame.Height;

								if(frameHeight > frameWidth)
								{
									frameWidth = frame.Height;
									frameHeight = frame.Width;
								}

								content = new Bitmap(frameWidth*cols, frameHeight*rows, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
								g = Graphics.FromImage(content);
							}

							// Skips frames seen before a suitable first frame, and every frame
							// when the cell is under 16 pixels tall.
							if(frameWidth < 16 || frameHeight < 16 || g == null)
								continue;

							// Frames are drawn at their own size without scaling, so a frame
							// larger than the cell overlaps its neighbours.
							g.DrawImage(frame, currentX * frameWidth , currentY * frameHeight); 

							currentX++;
							if(currentX >= cols)
							{
								currentX = 0;
								currentY++;
							}
							// Stops once all sixteen cells have been drawn.
							if(currentY >= rows)
								break;
					}catch{}
					}
				}
			}catch{}
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			info.FileSize = 0;

			using (global::Archive.ArchiveReader movie = new global::Archive.ArchiveReader(new Core.SliceStream(l, info.Id)))
			{
				info.FileSize = movie.ScannedLength;
			}
			// Negative scanned lengths become zero.
			if(info.FileSize <= 0)
				info.FileSize = 0;
		}
	}
}
