/*
 * Measures a chunked light-field picture file by summing its block headers and padded data until
 * it meets an unrecognised block type or the end of the stream. Detect checks four signature
 * bytes, Extract only clears its outputs, and Carve stores the sum in metaData.FileSize.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Resources;
using Core;

namespace FormatHandlers
{
	public class LightFieldPictureHandler : Carver
	{
		public LightFieldPictureHandler()
		{
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.JpegExtension(), StringTable.LightFieldPicture()));
		}

		public override FormatDefinition Detect(byte[] headerBuffer, DiskStream f, long imageSize)
		{
			FormatDefinition f2 = null;
			if (headerBuffer[0] == 0x89 && headerBuffer[1] == 0x4C && headerBuffer[2] == 0x46 && headerBuffer[3] == 0x50)
			{
				f2 = Formats()[0];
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
			using (SliceStream fconvert = new SliceStream(f, metaData.Id))
			{
				// No metadata sink is passed, and ReadRecords does not use one.
				ReadRecords(fconvert, ref metaData.FileSize, null);
			}
		}

		public void ReadRecords(Stream outputStream, ref long totalSize, MetadataSink metaData)
		{
			totalSize = 0;
			while (true)
			{
				if (outputStream.Position >= outputStream.Length)
				{
					break;
				}
				// Each block starts with a 16-byte header: a three-character type at bytes 1 to 3
				// and a big-endian data length at byte 12.
				outputStream.Read(SharedBuffer, 0, 16);
				string blockType = Encoding.ASCII.GetString(SharedBuffer, 1, 3);
				uint blockLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 12));
				// The skipped span is 80 bytes plus the data length rounded up to a multiple of
				// 16. For example, a length of 100 gives 80 + 100 + 12 = 192.
				uint paddedDataLength = 80u + blockLength;
				// data padded to 16-byte alignment
				if (blockLength % 16 > 0)
				{
					paddedDataLength += (16 - (blockLength % 16));
				}
				// A block of this type adds only its 16-byte header, and no data is skipped.
				if (blockType.Equals(StringTable.LightFieldPicture()))
				{
					totalSize += 16;
				}
				else if (blockType.Equals(StringTable.LightFieldMetaTag()) || blockType.Equals(StringTable.LightFieldChunkTag()))
				{
					totalSize += 16;
					totalSize += paddedDataLength;
					if (blockLength > 0)
					{
						outputStream.Seek(paddedDataLength, SeekOrigin.Current);
					}
				}
				else
				{
					// unknown signature, so be done
					break;
				}
			}
		}
	}
}
