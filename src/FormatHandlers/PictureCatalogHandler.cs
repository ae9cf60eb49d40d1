/*
 * Recognizes a catalog file by an 8-byte signature that repeats one 4096-byte block later. It
 * measures the file as a leading area, whose block count is stored in the header, followed by a
 * chain of 32-byte block headers that carry lengths. The total is rounded up to whole 4096-byte
 * blocks. Carve stores that total in metaData.FileSize, while Extract only clears its outputs.
 */
using System;
using System.Drawing;
using System.IO;
using App;
using App.Resources;
using Core;

namespace FormatHandlers
{
	public class PictureCatalogHandler : Carver
	{
		public PictureCatalogHandler()
		{
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.PictureCatalogExtension(), StringTable.PictureCatalogDescription()));
		}

		public override FormatDefinition Detect(byte[] headerBuffer, DiskStream f, long imageSize)
		{
			FormatDefinition f2 = null;
			if (headerBuffer[0] == 0x06 && headerBuffer[1] == 0x06 && headerBuffer[2] == 0xED && headerBuffer[3] == 0xF5 && headerBuffer[4] == 0xD8 && headerBuffer[5] == 0x1D && headerBuffer[6] == 0x46 && headerBuffer[7] == 0xE5)
			{
				if (f != null)
				{
					try
					{
						// the same signature follows one block later
						f.Seek(imageSize);
						f.Advance(4096);
						f.Read(SharedBuffer, 0, 32);
						if (SharedBuffer[0] == 0x06 && SharedBuffer[1] == 0x06 && SharedBuffer[2] == 0xED && SharedBuffer[3] == 0xF5 && SharedBuffer[4] == 0xD8 && SharedBuffer[5] == 0x1D && SharedBuffer[6] == 0x46 && SharedBuffer[7] == 0xE5)
						{
							f2 = Formats()[0];
						}
					}
					catch (Exception ex)
					{
						Utilities.WriteLog(String.Format(StringTable.FormatErrorDetecting(), Formats()[0].Name(), ex.Message));
					}
				}
				else
				{
					// With no disk stream, the first signature alone is accepted.
					f2 = Formats()[0];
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
			using (SliceStream fconvert = new SliceStream(f, metaData.Id))
			{
				FindEndOffset(fconvert, ref metaData.FileSize, null);
			}
		}

		public void FindEndOffset(Stream outputStream, ref long totalSize, MetadataSink metaData)
		{
			totalSize = 0;
			if (outputStream.Position >= outputStream.Length)
			{
				return;
			}
			outputStream.Read(SharedBuffer, 0, 512);
			// The 32-bit value at header offset 280 counts the 4096-byte blocks in the leading
			// area; for example, 3 gives 12288 bytes.
			totalSize = totalSize + Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 280) * 4096u);
			// 512 bytes have already been read, so the relative seek lands at the end of that
			// area.
			outputStream.Seek(totalSize - 512, SeekOrigin.Current);
			uint blockLength = 0;
			while (true)
			{
				if (outputStream.Position >= outputStream.Length)
				{
					break;
				}
				outputStream.Read(SharedBuffer, 0, 32);
				totalSize = totalSize + 32;
				// Only a block header that starts with this 8-byte marker supplies a length, read
				// from offset 24. Anything else, or a zero length, ends the chain with its 32
				// bytes already counted.
				if (SharedBuffer[0] == 0xDE && SharedBuffer[1] == 0x39 && SharedBuffer[2] == 0x39 && SharedBuffer[3] == 0x79 && SharedBuffer[4] == 0x51 && SharedBuffer[5] == 0x88 && SharedBuffer[6] == 0x4B && SharedBuffer[7] == 0x6C)
				{
					blockLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 24));
				}
				else
				{
					blockLength = 0;
				}
				if (blockLength == 0)
				{
					break;
				}
				outputStream.Seek((long)blockLength, SeekOrigin.Current);
				totalSize = totalSize + blockLength;
			}
			// The total is rounded up to the next 4096 boundary; for example, 20000 % 4096 = 3616,
			// so 20000 becomes 20480.
			totalSize = totalSize + (4096 - totalSize % 4096);
		}
	}
}
