/*
 * Registers one picture format and recognises it when the buffer starts with "SIMPLE", has '=' at
 * index 8 and has 'T' at index 29. Extract and Carve both run FitsReader.ReadFitsImage from a
 * length counter of 0. Extract asks for a thumbnail and fills the sink, while Carve passes a
 * throwaway sink and keeps the byte count.
 */
using System;
using System.Drawing;
using System.IO;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FileFormats
{
	public class FitsExtractor : Carver
	{
		public FitsExtractor()
		{
			Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.JA(), StringTable.LT()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream diskReader, long cluster)
		{
			FormatDefinition rtn = null;
			
			if (buffer[0] == 'S' && buffer[1] == 'I' && buffer[2] == 'M' && buffer[3] == 'P' && buffer[4] == 'L' && buffer[5] == 'E' && buffer[8] == '=' && buffer[29] == 'T')
					rtn = Formats()[0];
					
				
			return rtn;
		}

		public override void Extract(System.IO.Stream stream, ref System.Drawing.Image thumbnail, ref string name, ref ExtractStatus info, MetadataSink settings, bool abort)
		{
			info = ExtractStatus.None;
			long length = 0;
			int w = 0, h = 0;
			thumbnail = FitsReader.ReadFitsImage(stream, ref length, settings, ref w, ref h, true);
			
		}

		/// <summary>
		/// Carving writes the byte length into FileSize; Index and Length receive the image width
		/// and height.
		/// </summary>
		public override void Carve(DiskStream reader, RecordSnapshot recoveredFile)
		{
			using (SliceStream data = new SliceStream(reader, recoveredFile.Id))
			{
				// With createThumb false no pixels are decoded. Only the headers and data sizes
				// are walked.
				FitsReader.ReadFitsImage(data, ref recoveredFile.FileSize, new MetadataSink(), ref recoveredFile.Index, ref recoveredFile.Length, false);
			}
		}

	}
}
