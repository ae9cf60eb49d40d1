/*
 * Recognizes two database formats by fixed header bytes and reports which of its two registered
 * definitions matched. Extract only clears the image and status, and Carve does nothing, so no
 * file size is set here.
 */
using System.Drawing;
using System.IO;
using App;
using App.Resources;
using Core;

namespace FormatHandlers
{
	public class AccessDatabaseHandler : Carver
	{
		public AccessDatabaseHandler()
		{
			// Registration order fixes the indices Detect returns: this definition is Formats()[0]
			// and the next one is Formats()[1].
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Documents, false, StringTable.DatabaseExtension(), StringTable.JetDatabaseDescription()));
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Documents, false, StringTable.DatabaseExtension(), StringTable.AceDatabaseDescription()));
		}

		public override FormatDefinition Detect(byte[] headerBuffer, DiskStream f, long imageSize)
		{
			FormatDefinition f2 = null;
			if (headerBuffer[0] == 0x00 && headerBuffer[1] == 0x01 && headerBuffer[2] == 0x00 && headerBuffer[3] == 0x00 && headerBuffer[16] == 0x20 && headerBuffer[17] == 0x44 && headerBuffer[18] == 0x42)
			{
				// The outer test matches both kinds, and bytes 13 to 15 then choose the
				// definition. A header that passes the outer test but matches neither pattern
				// leaves f2 null.
				if (headerBuffer[13] == 0x4A && headerBuffer[14] == 0x65 && headerBuffer[15] == 0x74)
				{
					f2 = Formats()[0];
				}
				else if (headerBuffer[13] == 0x41 && headerBuffer[14] == 0x43 && headerBuffer[15] == 0x45)
				{
					f2 = Formats()[1];
				}
			}
			return f2;
		}

		public override void Extract(Stream bwOut, ref Image bitmapImage, ref string strExtensionRealDot, ref ExtractStatus result, MetadataSink metaData, bool previewMode)
		{
			bitmapImage = null;
			result = ExtractStatus.None;
		}

		public override void Carve(DiskStream f, RecordSnapshot metaData)
		{
		}
	}
}
