/*
 * Matches text that starts with five dashes followed by one of two resource-defined headings, and
 * sizes it by finding a closing marker within the first 32768 bytes. Extract and Carve both read
 * into Core.Carver.SharedBuffer and call FindHeaderEnd. Extract uses the result to cut the
 * returned ASCII text, and Carve uses it to set info.FileSize.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace FormatHandlers
{
	/// <summary>
	/// Surfs the FileStream or byte array and captures unallocated text files that start with a dashed header line.
	/// </summary>
	public class TextHeaderHandler : Core.Carver
	{
		private const int maxBytesPerFile = 32768; // up to 32 KB of text

		public TextHeaderHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, App.Resources.StringTable.CachedText365(), App.Resources.StringTable.CachedText1552()));
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, App.Resources.StringTable.CachedText365(), App.Resources.StringTable.CachedText1553()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x2D && //-
				b[1] == 0x2D && //-
				b[2] == 0x2D && //-
				b[3] == 0x2D && //-
				b[4] == 0x2D)   //-
			{
				// Reads the 64 bytes after the dashes, so b must hold at least 69 bytes.
				string header = Encoding.ASCII.GetString(b, 5, 64);
				if(header.StartsWith(App.Resources.StringTable.CachedText1554(), StringComparison.InvariantCulture))
					returnKnownFile = this.Formats()[0];
				else if(header.StartsWith(App.Resources.StringTable.CachedText1555(), StringComparison.InvariantCulture))
					returnKnownFile = this.Formats()[1];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream stream, ref Image content, ref string textContent, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			content = null;
			linkedFile = Core.ExtractStatus.Text;

			stream.Read(Core.Carver.SharedBuffer, 0, maxBytesPerFile);
			long size = 0;
			// size starts at 0 here, so without a marker the returned text is empty.
			FindHeaderEnd(Core.Carver.SharedBuffer, ref size);
			textContent = Encoding.ASCII.GetString(Core.Carver.SharedBuffer, 0, (int)size);
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			l.Seek(info.Id);
			l.Read(Core.Carver.SharedBuffer, 0, maxBytesPerFile);
			// Carve passes info.FileSize as the starting value, so it is kept unchanged when no
			// marker is found.
			FindHeaderEnd(Core.Carver.SharedBuffer, ref info.FileSize);
		}

		private void FindHeaderEnd(byte[] buffer, ref long size)
		{
			string text = Encoding.ASCII.GetString(buffer, 0, maxBytesPerFile);

			int pos = text.IndexOf(App.Resources.StringTable.CachedText1556(), StringComparison.InvariantCulture);
			// The first marker takes priority and must appear past position 0; the second is tried
			// only when the first is absent. Example: the first marker at 1000 gives a size of
			// 1029.
			if(pos > 0)
			{
				size = pos + 29;
			}
			else
			{
				pos = text.IndexOf(App.Resources.StringTable.CachedText1557(), StringComparison.InvariantCulture);
				if(pos > 0)
					size = pos + 25;
			}

			// include the line break after the footer
			if(buffer[size] == 0x0D || buffer[size] == 0x0A)
				size++;
			// Up to two CR or LF bytes are added after the marker end. Example: 1029 followed by
			// CR LF gives 1031.
			if(buffer[size] == 0x0D || buffer[size] == 0x0A)
				size++;
		}
	}
}
