/*
 * Matches blocks starting with {\rtf and returns the whole stream as rich text from Extract. Carve
 * sizes the document by tracking brace depth until the outermost group closes.
 */
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated RTF documents.
    /// </summary>
	public class RtfHandler : Core.Carver
	{
		public RtfHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Documents, true, App.Resources.StringTable.CachedText365(), App.Resources.StringTable.CachedText1558()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x7B && //{
				b[1] == 0x5C && //\
				b[2] == 0x72 && //r
				b[3] == 0x74 && //t
				b[4] == 0x66)   //f
			{
				returnKnownFile = this.Formats()[0];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream stream, ref Image content, ref string textContent, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			linkedFile = Core.ExtractStatus.RichText;
			StreamReader reader = new StreamReader(stream);
			textContent = reader.ReadToEnd();
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			info.FileSize = 0;
			l.Seek(info.Id);

			int depth = 0;
			byte previous = 0;
			// Reads 2048-byte chunks, at most 8192 of them, so a document that never closes is
			// capped at 16,777,216 bytes.
			int chunkSize = 2048;

			for(int i = 0; i < 8192; i++)
			{
				l.Read(Core.Carver.SharedBuffer, 0, chunkSize);

				int pos = 0;
				bool finished = false;
				while(pos < chunkSize)
				{
					// count braces that are not escaped
					if(Core.Carver.SharedBuffer[pos] == 0x7B && previous != 0x5C)
						depth++;
					if(Core.Carver.SharedBuffer[pos] == 0x7D && previous != 0x5C)
						depth--;

					previous = Core.Carver.SharedBuffer[pos];
					pos++;

					// Depth is checked after every byte, and the opening brace that Detect
					// requires sets it to 1 at once. Example: {\rtf1 x} reaches depth 0 at its
					// ninth byte, giving FileSize 9.
					if(depth <= 0)
					{
						finished = true;
						break;
					}
				}

				// pos counts the bytes scanned in this chunk, up to and including the closing
				// brace when finished.
				info.FileSize += pos;
				if(finished)
					break;
			}
		}
	}
}
