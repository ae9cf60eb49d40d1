/*
 * Recognises an image container by six fixed bytes at offset 128 and walks its tagged elements to
 * measure its length and collect text metadata. ParseChunks reads a 144-byte preamble and then a
 * metadata group whose little-endian length sits at bytes 140–143. A marker string in that group
 * chooses one of two walks. The first walk reads a two-letter representation code with each
 * element, and the list the code falls in sets the size of its length field. The second walk uses
 * fixed 8-byte headers and a list of allowed group numbers. Extract also rewinds the stream and
 * decodes a bitmap from it, while Carve records only the size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FileFormats
{
	public class PictureHandler : Carver
	{
		/// <summary>
		/// Representation codes followed by a 2-byte little-endian length, giving an 8-byte element
		/// header.
		/// </summary>
		private List<string> _idKeepList = new List<string>()
		{
            StringTable.CachedText1058(),
            StringTable.CachedText1059(),
            StringTable.CachedText1060(),
            StringTable.CachedText1061(),
            StringTable.CachedText1062(),
            StringTable.CachedText1063(),
            StringTable.CachedText1064(),
            StringTable.CachedText1065(),
            StringTable.CachedText1066(),
            StringTable.CachedText1067(),
            StringTable.CachedText1068(),
            StringTable.CachedText1069(),
            StringTable.CachedText1070(),
            StringTable.CachedText1071(),
            StringTable.CachedText1072(),
            StringTable.CachedText1073(),
            StringTable.CachedText1074(),
            StringTable.CachedText1075(),
            StringTable.CachedText1076(),
            StringTable.CachedText1077(),
            StringTable.CachedText1078(),
            StringTable.CachedText1079(),
            StringTable.CachedText1080(),
            StringTable.CachedText1081(),
            StringTable.CachedText1082(),
            StringTable.CachedText1083(),
            StringTable.CachedText1084()
		};

        /// <summary>
        /// Codes followed by two unused bytes and a 4-byte length, giving a 12-byte header. This
        /// list is checked before _idKeepList, which also contains every code here, so these codes
        /// always take the 32-bit path.
        /// </summary>
        private List<string> _idReplaceList = new List<string>()
		{
            StringTable.CachedText1070(),
            StringTable.CachedText1072(),
            StringTable.CachedText1071(),
            StringTable.CachedText1076(),
            StringTable.CachedText1084(),
            StringTable.CachedText1082()
		};

        /// <summary>
        /// Group numbers accepted by the fixed-header walk. Groups whose high byte is 0x50, 0x60,
        /// 0x70 or 0x7F are also accepted without being listed.
        /// </summary>
        private List<int> _idKeepBlockList = new List<int>()
		{
			8,
			16,
			18,
			24,
			32,
			34,
			40,
			49,
			50,
			56,
			58,
			64,
			66,
			68,
			70,
			80,
			84,
			96,
			98,
			100,
			102,
			112,
			114,
			116,
			136,
			256,
			1024,
			4096,
			4112,
			8192,
			8208,
			8224,
			8240,
			8256,
			8272,
			8448,
			8464,
			8480,
			8496,
			8704,
			12290,
			12292,
			12294,
			12296,
			12298,
			12300,
			12302,
			16384,
			16392,
			20478,
			20992,
			21504,
			22016,
			65530,
			65532,
			65534,
		};

		#region Constructor

		public PictureHandler()
		{
		    Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText936(), StringTable.CachedText1085()));
		}

		#endregion
		#region Generic Reader Methods

		public override FormatDefinition Detect(byte[] header, DiskStream drive, long offset)
		{
			FormatDefinition retVal = null;
			// Only bytes 128–133 are checked, so the header buffer must be at least 134 bytes
			// long.
			if (header[128] == 68 && header[129] == 73 && header[130] == 67 && header[131] == 77 && header[132] == 2 && header[133] == 0)
			{
				retVal = Formats()[0];
			}

			return retVal;
		}

		public override void Extract(Stream source, ref Image bmp, ref string extension, ref ExtractStatus fileType, MetadataSink fileInfo, bool carveFiles)
		{
			bmp = null;
			fileType = ExtractStatus.Other;

			long fileLength = source.Length;
			string type = StringTable.CachedText15();
			ParseChunks(source, ref fileLength, fileInfo, ref type);
			// ParseChunks leaves the stream at the end of the last element it walked, so the
			// bitmap reader needs it rewound to the start.
			source.Seek(0, SeekOrigin.Begin);
			bmp = BitmapStreamReader.ReadBitmap(source);
		}
        #endregion

        public override void Carve(DiskStream source, RecordSnapshot file)
        {
            using (var s = new SliceStream(source, file.Id))
            {
                ParseChunks(s, ref file.FileSize, new MetadataSink(), ref file.Name);
            }
        }

        /// <summary>
        /// fileLength is overwritten, not added to, starting from 144. The fileName parameter is
        /// never assigned here, so Carve's record name stays unchanged.
        /// </summary>
        public void ParseChunks(Stream input, ref long fileLength, MetadataSink fileInfo, ref string fileName)
		{
			if (input.Position >= input.Length)
				return;
			input.Read(SharedBuffer, 0, 144);
			fileLength = 144;

			ushort group, element;
			string valueRepresentation;
			uint valueLength;
			bool explicitSyntax = true;

			// The metadata group length is read little-endian at bytes 140–143. Groups under 32768
			// bytes are read and scanned as ASCII for a marker string, and larger ones are skipped
			// unread.
			uint metaLength = BitConverter.ToUInt32(SharedBuffer, 140);
			if (metaLength < 32768)
			{
				if (input.Position >= input.Length)
					return;
				// SharedBuffer is reused when it is big enough; otherwise a temporary array of
				// exactly metaLength bytes is allocated.
				byte[] metaBuffer = metaLength <= SharedBuffer.Length ? SharedBuffer : new byte[metaLength];
				input.Read(metaBuffer, 0, (int)metaLength);
				if (Encoding.ASCII.GetString(metaBuffer, 0, (int)metaLength).Contains(StringTable.CachedText397()))
					explicitSyntax = false;
			}
			else
			{
				input.Seek(metaLength, SeekOrigin.Current);
			}
			fileLength += metaLength;

			if (explicitSyntax)
			{
				while (true)
				{
					if (input.Position >= input.Length)
						break;
					input.Read(SharedBuffer, 0, 4);
					group = BitConverter.ToUInt16(SharedBuffer, 0);
					element = BitConverter.ToUInt16(SharedBuffer, 2);
					if (input.Position >= input.Length)
						break;
					input.Read(SharedBuffer, 0, 2);
					valueRepresentation = Encoding.ASCII.GetString(SharedBuffer, 0, 2);

					// Each branch consumes a different header size: 4 tag bytes and 2 code bytes,
					// plus 6 bytes (12 in total) or 2 bytes (8 in total).
					if (_idReplaceList.Contains(valueRepresentation))
					{
						if (input.Position >= input.Length)
							break;
						input.Read(SharedBuffer, 0, 6);
						valueLength = BitConverter.ToUInt32(SharedBuffer, 2);
						// A length of all ones is treated as zero, so nothing is skipped for that
						// element. Odd lengths are rounded up to even, so 7 becomes 8.
						if (valueLength == uint.MaxValue)
							valueLength = 0;
						if (valueLength % 2 != 0)
							valueLength++;
						fileLength += 12;
					}
					else if (_idKeepList.Contains(valueRepresentation))
					{
						if (input.Position >= input.Length)
							break;
						input.Read(SharedBuffer, 0, 2);
						valueLength = BitConverter.ToUInt16(SharedBuffer, 0);
						if (valueLength % 2 != 0)
							valueLength++;
						fileLength += 8;
					}
					else
					{
						// With an unknown code, only group 65534 with one of three element numbers
						// is accepted. Any other pair ends the walk, which fixes the measured
						// length.
						if (group != 65534)
							break;
						if (element != 57344 && element != 57357 && element != 57565)
							break;
						if (input.Position >= input.Length)
							break;
						// The two bytes read as a code stay at SharedBuffer[0..1], and two more
						// are read after them, so the 32-bit length is built from all four bytes.
						input.Read(SharedBuffer, 2, 2);
						valueLength = BitConverter.ToUInt32(SharedBuffer, 0);
						if (valueLength == uint.MaxValue)
							valueLength = 0;
						if (valueLength % 2 != 0)
							valueLength++;
						fileLength += 8;
					}

					if (valueLength != 0)
					{
						// Values under 512 bytes are read, decoded with code page 1252, trimmed,
						// and stored under a label chosen by their code. Longer values are skipped
						// by seeking.
						if (valueLength < 512)
						{
							if (input.Position >= input.Length)
								break;
							input.Read(SharedBuffer, 0, (int)valueLength);
							string value = Encoding.GetEncoding(1252).GetString(SharedBuffer, 0, (int)valueLength).Trim();
							if (valueRepresentation == StringTable.CachedText1059())
								fileInfo.Add3(StringTable.CachedText1086(), value);
							else if (valueRepresentation == StringTable.CachedText1061())
								fileInfo.Add3(StringTable.CachedText1087(), value);
							else if (valueRepresentation == StringTable.CachedText1062())
								fileInfo.Add3(StringTable.CachedText1088(), value);
							else if (valueRepresentation == StringTable.CachedText1064())
								fileInfo.Add3(StringTable.CachedText1089(), value);
							else if (valueRepresentation == StringTable.CachedText1068())
								fileInfo.Add3(StringTable.CachedText1090(), value);
							else if (valueRepresentation == StringTable.CachedText1069())
								fileInfo.Add3(StringTable.CachedText1091(), value);
							else if (valueRepresentation == StringTable.CachedText1073())
								fileInfo.Add3(StringTable.CachedText1092(), value);
							else if (valueRepresentation == StringTable.CachedText1074())
								fileInfo.Add3(StringTable.CachedText1093(), value);
							else if (valueRepresentation == StringTable.CachedText1078())
								fileInfo.Add3(StringTable.CachedText1094(), value);
							else if (valueRepresentation == StringTable.CachedText1079())
								fileInfo.Add3(StringTable.CachedText1095(), value);
							else if (valueRepresentation == StringTable.CachedText1084())
								fileInfo.Add3(StringTable.CachedText1096(), value);
						}
						else
						{
							input.Seek(valueLength, SeekOrigin.Current);
						}
						fileLength += valueLength;
					}
				}
			}
			else
			{
				while (true)
				{
					if (input.Position >= input.Length)
						break;
					// In this walk every element has a fixed 8-byte header: group, element and a
					// 32-bit little-endian length.
					input.Read(SharedBuffer, 0, 8);
					group = BitConverter.ToUInt16(SharedBuffer, 0);
					element = BitConverter.ToUInt16(SharedBuffer, 2);
					valueLength = BitConverter.ToUInt32(SharedBuffer, 4);
					if (!_idKeepBlockList.Contains(group) && (group & 65280) != 32512 && (group & 65280) != 24576 && (group & 65280) != 20480 && (group & 65280) != 28672)
						break;
					if (valueLength == uint.MaxValue)
						valueLength = 0;
					// Lengths over 16 MiB stop the walk. For example, an accepted group with
					// length 10 adds 8 + 10 = 18 bytes.
					if (valueLength > 16777216)
						break;
					fileLength += 8;
					if (valueLength != 0)
					{
						input.Seek(valueLength, SeekOrigin.Current);
						fileLength += valueLength;
					}
				}
			}
		}
	}
}
