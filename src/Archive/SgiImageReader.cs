/*
 * Turns an SGI raster with one byte per channel into a 32-bit GDI+ Bitmap. LoadFile opens the file
 * for shared reading and passes the stream to ReadBitmap. ReadBitmap checks a 512-byte header,
 * then reads either a run-length offset table or plain planes. It fills a width*height*4 byte
 * array with blue, green and red in bytes 0 to 2 of each pixel. Stored rows are written from the
 * last bitmap row upward, and exceptions inside the pixel loops are logged instead of thrown, so
 * the bitmap is built from whatever was decoded.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace Archive
{
    /// <summary>
    /// Loads SGI bitmaps, plain or run-length encoded, and copies the raw bits into a 32-bit .NET bitmap.
    /// </summary>
    public static class SgiImageReader
    {
        /// <summary>
        /// Opens an SGI image from the specified filename.
        /// </summary>
        public static Bitmap LoadFile(String path)
        {
            // FileShare.Read lets other readers keep the file open. Disposing the stream after
            // ReadBitmap does not affect the result, because the pixels have already been copied
            // into the returned Bitmap.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ReadBitmap(f);
            }
        }

        /// <summary>
        /// Reads an SGI bitmap stream and returns a Bitmap object that represents the image.
        /// </summary>
        public static Bitmap ReadBitmap(Stream stream)
        {
            // The reader is never disposed, so the caller's stream stays open. Direct
            // stream.ReadByte and Seek calls are mixed with reader calls, which works because
            // ReadUInt16, ReadUInt32 and ReadBytes consume exactly the bytes they return.
            BinaryReader reader = new BinaryReader(stream);

            // The first 16-bit field, passed through Core.Utilities.ToBigEndian16, must equal 474.
            // Any other value aborts with a resource message before anything else is read.
            if (Core.Utilities.ToBigEndian16(reader.ReadUInt16()) != 474)
                throw new ApplicationException(App.Resources.StringTable.CachedText624());

            // Storage flag: 0 selects plain planes and 1 selects run-length data with an offset
            // table; larger values are rejected below.
            int storage = stream.ReadByte();
            // Only one byte per channel is accepted, because the decoders below store each sample
            // straight into a single byte.
            int bytesPerChannel = stream.ReadByte();

            // Dimension is only range-checked to 1, 2 or 3; the channel count read below is what
            // chooses the decoder.
            ushort dimension = Core.Utilities.ToBigEndian16(reader.ReadUInt16());

            if (storage > 1)
                throw new ApplicationException(App.Resources.StringTable.CachedText641());

            if (bytesPerChannel != 1)
                throw new ApplicationException(App.Resources.StringTable.CachedText642());

            if (dimension != 1 && dimension != 2 && dimension != 3)
                throw new ApplicationException(App.Resources.StringTable.CachedText643());

            int width = Core.Utilities.ToBigEndian16(reader.ReadUInt16());
            int height = Core.Utilities.ToBigEndian16(reader.ReadUInt16());
            // Channel count selects the decoder: 1 gives grayscale and 3 or 4 give colour. Any
            // other count skips both branches and yields an all-black bitmap.
            int channels = Core.Utilities.ToBigEndian16(reader.ReadUInt16());

            // These two 32-bit reads advance the reader past header fields whose values are not
            // needed here.
            Core.Utilities.ToBigEndian32(reader.ReadUInt32());

            Core.Utilities.ToBigEndian32(reader.ReadUInt32());

            // Rejects a zero side and any side above 32767 before the pixel buffer is allocated.
            if (width < 1 || height < 1 || width > 32767 || height > 32767)
                throw new ApplicationException(App.Resources.StringTable.CachedText644());

            // Skips four bytes, then reads the 80-byte name field as ASCII, applying a
            // resource-string replacement and Trim.
            stream.Seek(4, SeekOrigin.Current);
            string id = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(80)).Replace(App.Resources.StringTable.CachedText22(), App.Resources.StringTable.CachedText15()).Trim();

            Core.Utilities.ToBigEndian32(reader.ReadUInt32());

            // Skipping 404 bytes leaves the position at byte 512 (2+1+1+2+2+2+2+4+4+4+80+4+404).
            // The offset table or the plain pixel data begins there.
            stream.Seek(404, SeekOrigin.Current);


            // Offset table for run-length data, with one absolute file offset per stored row per
            // channel. Entries are grouped channel by channel, so row r of channel c sits at index
            // c*height + r.
            uint[] rleTable = null;
            if (storage == 1)
            {
                int rleEntries = height * channels;
                // The long cast keeps rleEntries*4 from overflowing, and the check makes sure the
                // whole table fits in the remaining stream. Example: height 100 with 3 channels
                // needs 300 entries, so at least 1200 bytes must remain.
                if (rleEntries < 1 || (long)rleEntries * 4 > stream.Length - stream.Position)
                    throw new ApplicationException(App.Resources.StringTable.CachedText624());
                rleTable = new uint[rleEntries];

                for (int i = 0; i < rleEntries; i++)
                    rleTable[i] = Core.Utilities.ToBigEndian32(reader.ReadUInt32());

                // The grayscale run-length path reads rows back to back from here and never
                // consults the table again, so this seek is its only starting point.
                stream.Seek(rleTable[0], SeekOrigin.Begin); 
            }

            // Image Data Section
            byte[] pixelData = new byte[width * 4 * height];

            // Any exception in the decoders is caught and logged below, leaving all later pixels
            // at zero.
            try
            {
                if (storage == 1)
                {
                    // Handle data compression.

                    if (channels == 1)
                    {
                        // Get image in grayscale
                        int currentPixel = 0;
                        // Rows are filled from the bottom bitmap row upward. Each row resets the
                        // column to 0 and consumes packets until a zero-count packet or the end of
                        // the stream.
                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            currentPixel = 0;
                            while (stream.Position < stream.Length)
                            {
                                // In a packet byte, the low seven bits are a count and the high
                                // bit chooses the form. Example: 0x83 is followed by three literal
                                // samples, 0x05 by one sample repeated five times, and 0x00 or
                                // 0x80 ends the row.
                                int packet = stream.ReadByte();
                                int size = packet & 0x7f;

                                // catch bad packet size
                                if (size == 0)
                                {
                                    break;
                                }
                                if ((packet & 0x80) != 0)
                                {
                                    for (int j = 0; j < size; j++)
                                    {
                                        int pixel = stream.ReadByte();
                                        // Samples past the row width are still consumed, which
                                        // keeps the stream aligned, but they are not stored, which
                                        // keeps writes inside the row.
                                        if (currentPixel < width)
                                        {
                                            // The gray value goes into blue, green and red alike.
                                            // Byte 3 stays zero, which Format32bppRgb ignores.
                                            pixelData[4 * (scanLine * width + currentPixel)] = (byte)pixel;
                                            pixelData[4 * (scanLine * width + currentPixel) + 1] = (byte)pixel;
                                            pixelData[4 * (scanLine * width + currentPixel) + 2] = (byte)pixel;
                                        }
                                        currentPixel++;
                                    }
                                }
                                else
                                {
                                    int pixel = stream.ReadByte();
                                    for (int j = 0; j < size; j++)
                                    {
                                        if (currentPixel < width)
                                        {
                                            pixelData[4 * (scanLine * width + currentPixel)] = (byte)pixel;
                                            pixelData[4 * (scanLine * width + currentPixel) + 1] = (byte)pixel;
                                            pixelData[4 * (scanLine * width + currentPixel) + 2] = (byte)pixel;
                                        }
                                        currentPixel++;
                                    }
                                }
                            }
                        }
                    }
                    else if (channels == 3 || channels == 4)
                    {
                        // Get image in rgba
                        int currentScanLineOffset = 0;
                        // Holds one decoded row per channel. Only planes 0 to 2 are filled, since
                        // the loop below reads three planes even when a fourth channel exists.
                        byte[,] linebuf = new byte[channels, width];

                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            for (int bitmapPixelIndex = 0; bitmapPixelIndex < 3; bitmapPixelIndex++)
                            {
                                int currentPixel = 0;

                                // Each plane of each row starts at its own table entry. Example:
                                // with height 100, plane 2 of the fifth stored row (offset 4) is
                                // read from rleTable[204].
                                stream.Seek(rleTable[currentScanLineOffset + bitmapPixelIndex * height],
                                    SeekOrigin.Begin);

                                int pixel;
                                while (stream.Position < stream.Length)
                                {
                                    int packet = stream.ReadByte();
                                    int size = packet & 0x7f;

                                    // catch bad packet size
                                    if (size == 0)
                                    {
                                        break;
                                    }

                                    if ((packet & 0x80) != 0)
                                    {
                                        for (int j = 0; j < size; j++)
                                        {
                                            // When a run exceeds the width, the column wraps to 0.
                                            // Excess samples then overwrite the start of the row
                                            // instead of indexing past the buffer.
                                            if (currentPixel >= width)
                                                currentPixel = 0;

                                            linebuf[bitmapPixelIndex, currentPixel++] = (byte)stream.ReadByte();
                                        }
                                    }
                                    else
                                    {
                                        pixel = stream.ReadByte();

                                        for (int j = 0; j < size; j++)
                                        {
                                            if (currentPixel >= width)
                                                currentPixel = 0;

                                            linebuf[bitmapPixelIndex, currentPixel++] = (byte)pixel;
                                        }
                                    }
                                }
                            }

                            // Plane 2 goes to byte 0, plane 1 to byte 1 and plane 0 to byte 2,
                            // matching the blue, green, red byte order of a 32-bit GDI+ pixel in
                            // memory.
                            for (int v = 0; v < width; v++)
                            {
                                pixelData[4 * (scanLine * width + v)] = linebuf[2, v];
                                pixelData[4 * (scanLine * width + v) + 1] = linebuf[1, v];
                                pixelData[4 * (scanLine * width + v) + 2] = linebuf[0, v];
                            }

                            // Moves to the next stored row's table entries; stored row k lands in
                            // bitmap row height-1-k.
                            currentScanLineOffset += 1;
                        }
                    }
                }
                else
                {
                    // regular uncompressed
                    if (channels == 1)
                    {
                        // Get image in grayscale
                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            // Plain grayscale data is one byte per pixel, row after row, read in
                            // storage order.
                            for (int pix = 0; pix < width; pix++)
                            {
                                int pixel = stream.ReadByte();

                                pixelData[4 * (scanLine * width + pix)] = (byte)pixel;
                                pixelData[4 * (scanLine * width + pix) + 1] = (byte)pixel;
                                pixelData[4 * (scanLine * width + pix) + 2] = (byte)pixel;
                            }
                        }
                    }
                    else if (channels == 3 || channels == 4)
                    {
                        // get image in rgba
                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            // Plain colour data is stored as whole planes one after another. This
                            // first plane becomes red (byte 2), the next green and the third blue;
                            // for four channels the trailing plane is not read.
                            for (int pix = 0; pix < width; pix++)
                            {
                                int pixel = stream.ReadByte();
                                pixelData[4 * (scanLine * width + pix) + 2] = (byte)pixel;
                            }
                        }
                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            for (int pix = 0; pix < width; pix++)
                            {
                                int pixel = stream.ReadByte();
                                pixelData[4 * (scanLine * width + pix) + 1] = (byte)pixel;
                            }
                        }
                        for (int scanLine = height - 1; scanLine >= 0; scanLine--)
                        {
                            for (int pix = 0; pix < width; pix++)
                            {
                                int pixel = stream.ReadByte();
                                pixelData[4 * (scanLine * width + pix)] = (byte)pixel;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the exception message after a resource prefix, then carries on to build the
                // bitmap.
                Core.Utilities.WriteLog(App.Resources.StringTable.CachedText645() + e.Message);
            }

            // Format32bppRgb ignores the fourth byte of each pixel, so the zero left there does
            // not make pixels transparent.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);

            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);

            // Copies the buffer in one block, which relies on the locked stride equalling width*4.
            // Rows of 32-bit pixels are always a multiple of four bytes, so there is no row
            // padding.
            System.Runtime.InteropServices.Marshal.Copy(pixelData, 0, bitmapData.Scan0, pixelData.Length);
            // UnlockBits must run before the bitmap is returned, so that GDI+ commits the written
            // pixels and the bitmap becomes usable.
            bitmap.UnlockBits(bitmapData);

            return bitmap;
        }
    }
}
