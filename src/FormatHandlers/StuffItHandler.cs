/*
 * Matches blocks with Stuff at bytes 0 to 4 and (c at bytes 8 to 9, and in Carve reads the archive
 * size from the header. Extract produces no content.
 */
using System;
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated StuffIt archives.
    /// </summary>
	public class StuffItHandler : Core.Carver
	{
		public StuffItHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, App.Resources.StringTable.CachedText930(), App.Resources.StringTable.CachedText1669()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x53 && //S
				b[1] == 0x74 && //t
				b[2] == 0x75 && //u
				b[3] == 0x66 && //f
				b[4] == 0x66 && //f
				b[8] == 0x28 && //(
				b[9] == 0x63 )  //c
			{
				//file
				returnKnownFile = this.Formats()[0];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream stream, ref Image content, ref string fileExtension, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			linkedFile = Core.ExtractStatus.None;
			content = null;
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			info.FileSize = 0;
			l.Seek(info.Id);

			l.Read(Core.Carver.SharedBuffer, 0, 256);

			// Looks for a CR LF pair within the first 200 of the 256 bytes read; without one,
			// FileSize stays 0.
			int pos = Core.Utilities.IndexOfBytes(Core.Carver.SharedBuffer, new byte[]{0x0D, 0x0A }, 0, 200);
			if(pos == -1)
				return;

			// The 32-bit size starts six bytes after the CR. Example: a CR at offset 60 gives a
			// size read from bytes 66 to 69.
			pos+=6;

			info.FileSize = (Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos)));
		}
	}
}
