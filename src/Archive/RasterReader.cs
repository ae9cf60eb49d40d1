/*
 * Decodes a raster image stream into a 32-bit GDI+ bitmap. DecodeRaster reads eight header words,
 * validates size and depth, and reads an optional colour map straight from the stream. It then
 * pulls pixel bytes one at a time through the nested RunLengthReader, which expands runs only when
 * the header type selects byte encoding. Every depth is converted into one buffer of four bytes
 * per pixel, which is copied into the bitmap at the end. LoadFile just opens a file for
 * DecodeRaster.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Core;
using App.Resources;

namespace Archive
{
    public static class RasterReader
    {
        private const int TypeOld = 0;
        private const int TypeStandard = 1;
        private const int TypeByteEncoded = 2;
        private const int TypeRgb = 3;

        /// <summary>
        /// The stream is disposed as soon as DecodeRaster returns; the bitmap holds its own copy of
        /// the pixels.
        /// </summary>
        public static Bitmap LoadFile(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return DecodeRaster(fs);
            }
        }

        /// <summary>
        /// Header problems throw ApplicationException, but errors while reading pixels are only
        /// logged. A truncated body therefore still yields a bitmap of the declared size, and its
        /// undecoded pixels stay zero.
        /// </summary>
        public static Bitmap DecodeRaster(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (Utilities.ToBigEndian32(reader.ReadUInt32()) != 0x59A66A95)
                throw new ApplicationException(StringTable.CachedText532());

            int width = (int)Utilities.ToBigEndian32(reader.ReadUInt32());
            int height = (int)Utilities.ToBigEndian32(reader.ReadUInt32());
            int depth = (int)Utilities.ToBigEndian32(reader.ReadUInt32());
            // The fifth word is read only to keep the reader aligned; its value is not used.
            Utilities.ToBigEndian32(reader.ReadUInt32());
            uint type = Utilities.ToBigEndian32(reader.ReadUInt32());
            uint mapType = Utilities.ToBigEndian32(reader.ReadUInt32());
            int mapLength = (int)Utilities.ToBigEndian32(reader.ReadUInt32());

            // Constructing the reader consumes nothing, so the colour map below is read raw and is
            // never run-length decoded.
            RunLengthReader input = new RunLengthReader(stream, type == TypeByteEncoded);

            if (width < 1 || height < 1 || width > 32767 || height > 32767 || mapLength < 0 || mapLength > 32767)
                throw new ApplicationException(StringTable.CachedText533());

            // Computed in 64 bits so the buffer size cannot overflow: 32767 x 32767 gives about
            // 4.29e9 bytes and is rejected, while 20000 x 20000 gives 1.6e9 and passes.
            if ((long)width * 4 * height > int.MaxValue)
                throw new ApplicationException(StringTable.CachedText533());

            if (depth != 32 && depth != 24 && depth != 8 && depth != 4 && depth != 1)
                throw new ApplicationException(StringTable.CachedText534());

            // Laid out as blue, green, red and unused per pixel, with no row padding. This matches
            // the Format32bppRgb stride of width*4, so one copy fills the bitmap at the end.
            byte[] pixels = new byte[width * 4 * height];
            byte[] colorMap = null;
            if (mapType > 0)
            {
                colorMap = new byte[mapLength];
                stream.Read(colorMap, 0, mapLength);
            }

            Bitmap bitmap;
            BitmapData data;
            try
            {
                // Set bits become black (0) and clear bits become white (255), most significant
                // bit first.
                if (depth == 1)
                {
                    int x = 0;
                    int y = 0;
                    int bytesInRow = 0;
                    int value;
                    int pos = 0;
                    while (y < height)
                    {
                        value = input.ReadNext();
                        bytesInRow++;
                        for (int bit = 7; bit >= 0; bit--)
                        {
                            byte shade = ((value & (1 << bit)) != 0) ? (byte)0 : (byte)255;
                            pixels[pos++] = shade;
                            pixels[pos++] = shade;
                            pixels[pos++] = shade;
                            pos++;
                            x++;
                            // The break drops a row's leftover bits so the next row starts on a
                            // fresh byte. Width 10 reads two bytes and ignores six bits of the
                            // second. Width 3 reads one byte, an odd count, so a pad byte follows.
                            if (x >= width)
                            {
                                x = 0;
                                y++;
                                // rows are padded to an even number of bytes
                                if (bytesInRow % 2 == 1)
                                    input.ReadNext();
                                bytesInRow = 0;
                                break;
                            }
                        }
                    }
                }
                else if (depth == 4)
                {
                    // Each read gives two pixels, high nibble first, so the inner loop advances x
                    // twice per pass. The spare row slot holds the last nibble of an odd width.
                    int pos = 0;
                    byte[] row = new byte[width + 1];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int value = input.ReadNext();
                            row[x++] = (byte)((value >> 4) & 0xF);
                            row[x] = (byte)(value & 0xF);
                        }
                        // A row takes (width+1)/2 bytes, padded to an even count: width 5 uses 3
                        // bytes plus 1 pad.
                        if (((width + 1) / 2) % 2 == 1)
                            input.ReadNext();

                        // A 48-byte map is three 16-entry planes: the first goes to red (pos+2),
                        // the second to green and the third to blue. Otherwise the nibble 0..15
                        // itself is written as a grey level.
                        if (mapType > 0 && mapLength == 48)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos++] = colorMap[row[x] + 32];
                                pixels[pos++] = colorMap[row[x] + 16];
                                pixels[pos++] = colorMap[row[x]];
                                pos++;
                            }
                        }
                        else
                        {
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos++] = row[x];
                                pixels[pos++] = row[x];
                                pixels[pos++] = row[x];
                                pos++;
                            }
                        }
                    }
                }
                else if (depth == 8)
                {
                    int pos = 0;
                    byte[] row = new byte[width];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                            row[x] = (byte)input.ReadNext();
                        if (width % 2 == 1)
                            input.ReadNext();

                        // Same plane layout with mapLength/3 entries per plane: mapLength 768
                        // gives 256, so index 10 takes bytes 10, 266 and 522. Without a map the
                        // index itself is the grey level.
                        if (mapType > 0 && mapLength > 0)
                        {
                            int plane = mapLength / 3;
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos++] = colorMap[row[x] + plane * 2];
                                pixels[pos++] = colorMap[row[x] + plane];
                                pixels[pos++] = colorMap[row[x]];
                                pos++;
                            }
                        }
                        else
                        {
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos++] = row[x];
                                pixels[pos++] = row[x];
                                pixels[pos++] = row[x];
                                pos++;
                            }
                        }
                    }
                }
                else if (depth == 24)
                {
                    int pos = 0;
                    for (int y = 0; y < height; y++)
                    {
                        // TypeRgb stores red first, so those bytes are written in reverse order;
                        // other types are copied in stream order.
                        if (type == TypeRgb)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos + 2] = (byte)input.ReadNext();
                                pixels[pos + 1] = (byte)input.ReadNext();
                                pixels[pos] = (byte)input.ReadNext();
                                pos += 4;
                            }
                        }
                        else
                        {
                            for (int x = 0; x < width; x++)
                            {
                                pixels[pos++] = (byte)input.ReadNext();
                                pixels[pos++] = (byte)input.ReadNext();
                                pixels[pos++] = (byte)input.ReadNext();
                                pos++;
                            }
                        }
                        // Rows are padded to an even byte count: width 3 uses 9 bytes plus 1 pad.
                        if ((width * 3) % 2 == 1)
                            input.ReadNext();
                    }
                }
                else if (depth == 32)
                {
                    // The first byte of each four is discarded and the rest follow the 24-bit
                    // ordering rule. Rows are always an even length here, so no padding is read.
                    int pos = 0;
                    for (int y = 0; y < height; y++)
                    {
                        if (type == TypeRgb)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                input.ReadNext();
                                pixels[pos + 2] = (byte)input.ReadNext();
                                pixels[pos + 1] = (byte)input.ReadNext();
                                pixels[pos] = (byte)input.ReadNext();
                                pos += 4;
                            }
                        }
                        else
                        {
                            for (int x = 0; x < width; x++)
                            {
                                input.ReadNext();
                                pixels[pos] = (byte)input.ReadNext();
                                pixels[pos + 1] = (byte)input.ReadNext();
                                pixels[pos + 2] = (byte)input.ReadNext();
                                pos += 4;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches RunLengthReader's read-cap exception, so a partial image is
                // returned instead of an error.
                Utilities.WriteLog(StringTable.CachedText535() + ex.Message);
            }

            bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Yields one decoded byte per ReadNext call. Unencoded input passes through unchanged.
        /// Encoded input uses 128 as an escape: 128 then 0 yields a literal 128, and 128 then n
        /// yields n+1 copies of the next byte. Example: 128, 2, 7 returns 7 on three successive
        /// calls.
        /// </summary>
        private class RunLengthReader
        {
            private int current;
            /// <summary>
            /// runLength is the total number of copies in the active run (0 when none), and
            /// runIndex is the zero-based copy last returned.
            /// </summary>
            private int runLength;
            private int runIndex;
            private readonly Stream source;
            private readonly bool encoded;
            /// <summary>
            /// ReadNext throws once its count passes this value, so the first 20,000,001 calls
            /// succeed. Padding and discarded bytes count toward the cap too.
            /// </summary>
            private const int MaxReads = 20000000;
            private int readCount;

            public RunLengthReader(Stream source, bool encoded)
            {
                this.source = source;
                this.encoded = encoded;
            }

            public int ReadNext()
            {
                if (readCount++ > MaxReads)
                    throw new ApplicationException(StringTable.CachedText1506());

                if (!encoded)
                    return source.ReadByte();

                // During a run no stream byte is read; the run ends after the copy with index
                // runLength-1 has been returned.
                if (runLength > 0)
                {
                    runIndex++;
                    if (runIndex == runLength - 1)
                        runLength = 0;
                }
                else
                {
                    current = source.ReadByte();
                    if (current == 128)
                    {
                        current = source.ReadByte();
                        if (current == 0)
                        {
                            current = 128;
                        }
                        else
                        {
                            runLength = current + 1;
                            runIndex = 0;
                            current = source.ReadByte();
                        }
                    }
                }
                return current;
            }
        }
    }
}
