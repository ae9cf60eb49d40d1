/*
 * Matches SZDD blocks and, in Carve, replays the LZ decoding loop to count how many compressed
 * bytes produce the uncompressed size stored in the header. The decoded bytes themselves are
 * discarded. Extract produces no content.
 */
using System;
using System.Drawing;
using System.IO;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated SZDD compressed files.
    /// </summary>
	public class SzddHandler : Core.Carver
	{
		public SzddHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, App.Resources.StringTable.CachedText930(), App.Resources.StringTable.CachedText1671()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x53 && //S
				b[1] == 0x5A && //Z
				b[2] == 0x44 && //D
				b[3] == 0x44 && //D
				b[4] == 0x88 && 
				b[5] == 0xF0 &&	
				b[6] == 0x27 )
			{
				//file
				returnKnownFile = this.Formats()[0];
			}

			return returnKnownFile;
		}

		public override void Extract(Stream s, ref Image content, ref string fileExtension, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			content = null;
			linkedFile = Core.ExtractStatus.None;
		}

		public override void Carve(Core.DiskStream l, global::App.RecordSnapshot info)
		{
			info.FileSize = 0;
			l.Seek(info.Id);

			// The 14-byte header is counted in FileSize; the 32-bit target output size sits at
			// offset 10.
			l.Read(Core.Carver.SharedBuffer, 0, 14);
			info.FileSize += 14;

			uint size = Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, 10));

			// Window indices are masked with 0xFFF, so only the first 4096 entries are used. The
			// window starts filled with 0x20, and writing begins at 4080.
			byte [] window = new byte[5000];
			for (int i = 0; i < window.Length; i++)
				window[i] = 0x20;

			int writePos = 4080;
			int c;

			int readPos;
			int len;
			uint workingBytes = 0;
			while (workingBytes < size)
			{
				l.Read(Core.Carver.SharedBuffer, 0, 1);
				info.FileSize++;

				c = Core.Carver.SharedBuffer[0];
				// Each control byte supplies eight flags, lowest bit first. After the eighth, the
				// mask reaches 256, whose low byte is 0, and the loop ends.
				for (int mask = 1; (mask & 0xFF) != 0; mask <<= 1)
				{
					if ((c & mask) != 0)
					{
						l.Read(Core.Carver.SharedBuffer, 0, 1);
						info.FileSize++;

						// literal
						window[writePos++] = Core.Carver.SharedBuffer[0];
						workingBytes++;
						writePos &= 0xFFF;
					}
					else
					{
						l.Read(Core.Carver.SharedBuffer, 0, 2);
						info.FileSize+=2;

						// copy pos 12 bit
						readPos = Core.Carver.SharedBuffer[0]; // low 8 bits
						len = Core.Carver.SharedBuffer[1];
						
						// A back-reference packs a 12-bit window position and a 4-bit length.
						// Example: bytes 0x10, 0x25 give position 0x210 and length 5+3 = 8.
						readPos |= (len & 0xF0) << 4;

						len &= 0x0F;
						len += 3;

						while(len-- > 0)
						{
							window[writePos] = window[readPos];
							workingBytes++;
							writePos++;
							readPos++;
							writePos &= 0xFFF;
							readPos &= 0xFFF;
						}
					}
					// Checked after each flag, so no bytes after the final item are read or
					// counted.
					if (workingBytes >= size)
						break;
				}
			}
		}
	}
}
