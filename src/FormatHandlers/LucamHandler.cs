/*
 * Recognises blocks beginning with LUCAM- and reads a fixed 178-byte header to size and describe
 * the recording. Extract and Carve both call ParseHeader. Extract keeps only the metadata, while
 * Carve passes info.FileSize, info.Index, info.Length and info.Name by reference as the size,
 * height, width and duration slots. ParseHeader reads through Core.Carver.SharedBuffer, so the
 * header bytes there are replaced on each call.
 */
using System;
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated LUCAM recording files.
    /// </summary>
	public class LucamHandler : Core.Carver
	{
		/// <summary>
		/// 14-byte id, seven 32-bit fields, three 40-byte text fields and two 64-bit fields: 14 +
		/// 28 + 120 + 16 = 178.
		/// </summary>
		private const int headerLength = 178; //hardcoded

		public LucamHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, App.Resources.StringTable.CachedText1057(), App.Resources.StringTable.CachedText1559()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x4c && //L
				b[1] == 0x55 && //U
				b[2] == 0x43 && //C
				b[3] == 0x41 && //A
				b[4] == 0x4D && //M
				b[5] == 0x2D)// -
			{
				//LUCAM recording
				returnKnownFile = this.Formats()[0];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream stream, ref Image content, ref string fileExtension, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			content = null;
			linkedFile = Core.ExtractStatus.None;

			long size = stream.Length;
			int height = 0;
			int width = 0;
			string duration = App.Resources.StringTable.CachedText15();

			ParseHeader(stream, ref size, metaData, ref height, ref width, ref duration);
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			using (Core.SliceStream stream = new Core.SliceStream(l, info.Id))
			{
				ParseHeader(stream, ref info.FileSize, new Core.MetadataSink(), ref info.Index, ref info.Length, ref info.Name);
			}
		}

		public void ParseHeader(Stream stream, ref long size, Core.MetadataSink metaData, ref int height, ref int width, ref string duration)
		{
			size = 0;

			stream.Read(Core.Carver.SharedBuffer, 0, headerLength);

			int pos = 0;
			string id = System.Text.Encoding.ASCII.GetString(Core.Carver.SharedBuffer, pos, 14);
			pos+=14;

			// On a mismatched id the method returns with size still 0 and no metadata added.
			if(id != App.Resources.StringTable.CachedText1664())
				return;

			uint Unknown1 = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;

			uint version = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;

			uint Unknown2 = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;
			
			height = (int)Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;

			width = (int)Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;
			
			int unknownFourCC = (int)Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;

			uint frameCount = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
			pos+=4;

			// Each 40-byte text field is cut at its first null byte.
			string sourceURL = Core.Utilities.TruncateAtNull(System.Text.Encoding.ASCII.GetString(Core.Carver.SharedBuffer, pos, 40));
			pos+=40;

			string finalURL = Core.Utilities.TruncateAtNull(System.Text.Encoding.ASCII.GetString(Core.Carver.SharedBuffer, pos, 40));
			pos+=40;

			string referer = Core.Utilities.TruncateAtNull(System.Text.Encoding.ASCII.GetString(Core.Carver.SharedBuffer, pos, 40));
			pos+=40;

			long dateTicks = (long)Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(Core.Carver.SharedBuffer, pos));
			pos+=8;

			ulong Unknown3 = Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(Core.Carver.SharedBuffer, pos));
			pos+=8;

			// Bytes per pixel is the field at offset 34 divided by 8 with integer division,
			// tripled when the version is 100 or more. Example: 24 gives 9 at version 100 and 3 at
			// version 99.
			int BPP = (version >= 100 ? 3 : 1) * (unknownFourCC/8);

			// Example: 10 frames of 100x50 at 3 bytes per pixel give 178 + 150000 = 150178 bytes.
			size = headerLength + frameCount * height * width * BPP;

			// A positive timestamp adds 8 bytes per frame to the size. Ticks outside DateTime's
			// range make the constructor throw, which only drops the date entry.
			if(dateTicks > 0)
			{
				size += (frameCount * 8);
				try
				{
					metaData.Add3(App.Resources.StringTable.CachedText1192(), new DateTime(dateTicks).ToString());
				}catch{}
			}

			metaData.Add3(App.Resources.StringTable.CachedText1665(), sourceURL);
			metaData.Add3(App.Resources.StringTable.CachedText1666(), finalURL);
			metaData.Add3(App.Resources.StringTable.CachedText1667(), referer);
			metaData.Add3(Core.Localizer.Translate(App.Resources.StringTable.CachedText1042()), height.ToString());
			metaData.Add3(Core.Localizer.Translate(App.Resources.StringTable.CachedText1043()), width.ToString());
			metaData.Add3(App.Resources.StringTable.CachedText1668(), frameCount.ToString());
		}
	}
}
