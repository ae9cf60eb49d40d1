/*
 * Matches blocks starting with SQLite that have a 3 at byte 14, and in Carve sizes them from the
 * header's page size and page count. Extract produces no content.
 */
using System;
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated SQLite database files.
    /// </summary>
	public class SqliteHandler : Core.Carver
	{
		public SqliteHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, App.Resources.StringTable.CachedText997(), App.Resources.StringTable.CachedText1670()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x53 && //S
				b[1] == 0x51 && //Q
				b[2] == 0x4c && //L
				b[3] == 0x69 && //i
				b[4] == 0x74 && //t
				b[5] == 0x65 && //e
				b[14]== 0x33) //3
			{
				//SQLite file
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

			// Page size is the 16-bit value at offset 16. A stored 1 is mapped to 65536, which
			// cannot be held in 16 bits.
			int pageSize = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(Core.Carver.SharedBuffer, 16));
			if(pageSize == 1)
				pageSize = 65536;

			// Page count is the 32-bit value at offset 28.
			int pageCount = (int)Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, 28));
			
			// The long cast keeps the product from overflowing int. Example: 4096-byte pages times
			// 10 pages gives 40960 bytes.
			info.FileSize = (long)pageSize * pageCount;

		}
	}
}
