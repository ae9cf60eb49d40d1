/*
 * Recognises PNG and MNG images by their signatures, decodes them through GDI+ for a preview and
 * metadata, and carves them by walking their chunk structure from the signature to the end chunk.
 * ScanChunks writes the byte length it walked into the item's FileSize and stops early at the
 * first chunk that breaks the expected layout.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class PngCarver : Carver
    {
        private const int maxBytes = 50000000;
        public PngCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936() , StringTable.CachedText1489() ));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936() , StringTable.CachedText1490() ));
        }

        public override FormatDefinition Detect(byte[] buff, DiskStream disk, long pos)
        {
            FormatDefinition format = null;
            // 137 followed by 'P', 'N', 'G' (80, 78, 71) is the PNG signature. 138 followed by
            // 'M', 'N', 'G' is MNG, which is mapped to the second registered format.
            if (buff[0] == 137 && buff[1] == 80 && buff[2] == 78 && buff[3] == 71)
            {
                format = Formats()[0];
            }
            if (buff[0] == 138 && buff[1] == 77 && buff[2] == 78 && buff[3] == 71)
            {
                format = Formats()[1];
            }
            return format;
        }

        public override void Extract(Stream s, ref Image retImage, ref string retExt, ref ExtractStatus retQuality, MetadataSink item, bool remdups)
        {
            retImage = null;
            retQuality = ExtractStatus.None;
            // Bitmap decodes the stream through GDI+, and the width, height and pixel format of
            // the result are then recorded in the metadata.
            retImage = new Bitmap(s);
            item.Add3(Localizer.Translate(StringTable.CachedText938()), ((Bitmap)retImage).Width.ToString());
            item.Add3(Localizer.Translate(StringTable.CachedText939()), ((Bitmap)retImage).Height.ToString());
            item.Add3(Localizer.Translate(StringTable.CachedText1004()), ((Bitmap)retImage).PixelFormat.ToString());
        }

        public override void Carve(DiskStream disk, RecordSnapshot carveItem)
        {
            ScanChunks(carveItem.Id, disk, ref carveItem.FileSize);
        }

        /// <summary>
        /// Adds up the 8-byte signature and each chunk (4-byte length, 4-byte type, the data and a
        /// 4-byte CRC) in i2 until the end chunk. For IHDR with 13 data bytes, one IDAT of n bytes
        /// and IEND, the total is 8 + 25 + (12 + n) + 12 = 57 + n. On an invalid chunk it returns
        /// early, and i2 then counts only what has been read so far.
        /// </summary>
        public void ScanChunks(long imagePos, DiskStream disk, ref long i2)
        {
            byte[] head2 = new byte[4];
            var byteArr = new byte[8];

            i2 = 0;

            disk.Seek(imagePos);
            disk.Read(byteArr, 0, 8);
            i2 += 8;

            bool is8bit = false;

            if (byteArr[0] == 138 && byteArr[1] == 77 && byteArr[2] == 78 && byteArr[3] == 71)
            {
                is8bit = true;
            }

            bool foundIHDR = false;

            UInt32 nChunkSize;

            do
            {
                disk.Read(head2, 0, 4);
                i2 += 4;

                // Chunk lengths are stored big-endian in the file.
                nChunkSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(head2, 0));
                disk.Read(head2, 0, 4);
                i2 += 4;

                // The first chunk must be IHDR, or MHDR for MNG; otherwise the candidate is
                // abandoned.
                if (!foundIHDR)
                {
                    if (is8bit)
                    {
                        if (head2[0] != 77 || head2[1] != 72 || head2[2] != 68 || head2[3] != 82)
                            return;
                        else
                            foundIHDR = true;
                    }
                    else
                    {
                        if (head2[0] != 73 || head2[1] != 72 || head2[2] != 68 || head2[3] != 82)
                            return;
                        else
                            foundIHDR = true;
                    }
                }
                else
                {
                    // Each later chunk type only needs every byte to fall in the 'A'..'z' range,
                    // which is enough to stop once the data is no longer a chunk stream.
                    if (head2[0] < 'A' || head2[0] > 'z') return;
                    if (head2[1] < 'A' || head2[1] > 'z') return;
                    if (head2[2] < 'A' || head2[2] > 'z') return;
                    if (head2[3] < 'A' || head2[3] > 'z') return;
                }

                // A single chunk larger than 10,000,000 bytes is logged and ends the walk.
                if (nChunkSize > 10000000)
                {
                    Utilities.WriteLog(StringTable.CachedText1491());
                    return;
                }
                else if (nChunkSize > 0)
                {
                    byteArr = new byte[nChunkSize];
                    disk.Read(byteArr, 0, (int)nChunkSize);
                    i2 += nChunkSize;
                }

                // Makes sure the CRC read fits after a chunk with fewer than 4 data bytes. A
                // zero-length chunk reuses the previous array, which is already at least 4 bytes
                // long.
                if (byteArr.Length < 4)
                    byteArr = new byte[4];

                disk.Read(byteArr, 0, 4);
                i2 += 4;

                // IEND, or MEND for MNG, ends the image once its CRC has been counted.
                if (is8bit)
                {
                    if (head2[0] == 77 && head2[1] == 69 && head2[2] == 78 && head2[3] == 68)
                    {
                        return;
                    }
                }
                else if (head2[0] == 73 && head2[1] == 69 && head2[2] == 78 && head2[3] == 68)
                {
                    return;
                }
            } while (i2 <= maxBytes);

            // Reached only when the 50,000,000-byte cap ended the loop.
            if (i2 > maxBytes)
                Utilities.WriteLog(StringTable.CachedText1492());

        }

    }
}
