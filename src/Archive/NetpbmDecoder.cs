/*
 * Decodes Netpbm images (identifiers 1 to 6, the text and binary bitmap, graymap and pixmap
 * variants) into 32-bit GDI+ bitmaps, and separately measures how many bytes such an image takes
 * up in a stream. Decode buffers the whole stream and parses the ASCII header with ReadData. It
 * then converts each variant's samples into a blue, green, red, unused byte array scaled to 0..255
 * and copies that array into a locked bitmap. ReadHeader works on the stream directly: it splits
 * lines with ReadLine and steps over the raster without storing pixels, so the stream position
 * afterwards is the image's length. Both throw ApplicationException for a missing 'P', an
 * identifier outside 1..6, or non-positive or oversized dimensions, while exceptions inside the
 * raster loops are only logged.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Core;
using App.Resources;

namespace Archive
{
    public static class NetpbmDecoder
    {
        /// <summary>
        /// Caps the stream position for the line-by-line scans of text rasters in ReadHeader. Even
        /// when ReadLine keeps advancing past the end of the data, the loop stops once the position
        /// reaches 50,000,000.
        /// </summary>
        private const long maxStreamLength = 50000000;
        /// <summary>
        /// Separators for ReadHeader's token splitting; CR and LF are listed as well, although
        /// ReadLine already cuts lines at them.
        /// </summary>
        private static char[] sep = new char[] { ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Opens the file read-only while letting other handles keep reading and writing it. The
        /// stream is disposed before the bitmap is returned, and an exception from Decode
        /// propagates after the stream has been closed.
        /// </summary>
        public static Bitmap LoadFile(string path)
        {
            Bitmap bitmap = null;
            using (var stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                bitmap = Decode(stream);
            }

            return bitmap;
        }
        /// <summary>
        /// Decodes a stream holding one Netpbm image. bigEndian only matters for the 16-bit samples
        /// (maxVal 256..65535) of identifiers 5 and 6, and the default reads the high byte first.
        /// Once the header validates, the result is a new Format32bppRgb bitmap of the header's
        /// size, even when the raster was short or failed to parse.
        /// </summary>
        public static Bitmap Decode(Stream stream, bool bigEndian = true)
        {
            int iPos = 0;
            // The whole stream goes into one array sized to its length, and all later parsing
            // indexes this array through iPos.
            byte[] buff = new byte[stream.Length];
            stream.Read(buff, 0, buff.Length);

            // Scratch space for the parsed header values and for up to 1024 raster values per
            // ReadData or ReadBits call.
            var ints = new int[1024];

            char id;
            // 0x50 is ASCII 'P', the first byte of every Netpbm identifier.
            if (buff[iPos++] != 0x50)
            {
                throw new ApplicationException(StringTable.CachedText526() );
            }
            else
            {
                int num;
                id = (char)buff[iPos++];
                // Identifiers 1 to 3 mark text rasters and 4 to 6 their binary counterparts.
                if (id < '1' || id > '6')
                {
                    throw new ApplicationException(StringTable.CachedText527() );
                }
                else
                {
                    int width, height, maxVal, totalBytes, totalPixels;
                    byte[] b;
                    Bitmap retMap;
                    BitmapData bmData;
                    int countRead;

                    // ReadData skips comments and whitespace, and it also consumes the single
                    // delimiter after the last number, which leaves iPos on the following byte.
                    ReadData(buff, ref iPos, ints, 2, out countRead);
                    width = ints[0];
                    height = ints[1];

                    // The bitmap variants carry no maxval in the header, so 1 is assumed and the
                    // validation below still passes.
                    if (id == '1' || id == '4')
                        maxVal = 1;
                    else
                    {
                        ReadData(buff, ref iPos, ints, 1, out countRead);
                        maxVal = ints[0];
                    }

                    // Rejects zero or negative values, and any size whose 4-byte-per-pixel buffer
                    // would exceed int.MaxValue. The long cast keeps the product itself from
                    // overflowing: 30000 x 30000 gives 3,600,000,000 and is refused.
                    if (width <= 0 || height <= 0 || maxVal <= 0 || (long)width * height * 4 > int.MaxValue)
                    {
                        throw new ApplicationException(StringTable.CachedText528());
                    }

                    totalPixels = (width * height);

                    // The output array uses 4 bytes per pixel in memory order blue, green, red,
                    // unused, matching Format32bppRgb; the fourth byte stays 0.
                    totalBytes = totalPixels * 4;

                    b = new byte[totalBytes];
                    
                    // An exception in any raster loop, such as reading past the end of a truncated
                    // buffer, is logged and the bitmap is still built. Pixels that were never
                    // reached stay 0, which is black.
                    try
                    {
                        if (id == '1')
                        {
                            int j = 0;

                            while (iPos < buff.Length && j < totalBytes)
                            {
                                // ReadBits returns up to 1024 single digits per call, one per
                                // pixel, so the samples need no whitespace between them.
                                ReadBits(buff, ref iPos, ints, ints.Length, out num);

                                byte b2;

                                for (int k = 0; k < num; k++)
                                {

                                    // Stops at the pixel count, so any surplus samples are
                                    // ignored.
                                    if (j >= totalBytes)
                                        break;

                                    // In Netpbm bitmaps 1 means black, so digit 0 becomes white
                                    // (255) and any other digit becomes black (0).
                                    b2 = (byte)(ints[k] == 0 ? 255 : 0);

                                    b[j] = b2;
                                    b[j + 1] = b2;
                                    b[j + 2] = b2;
                                    j += 4;
                                }
                            }
                        }
                        else if (id == '2')
                        {
                            int j = 0;

                            while (iPos < buff.Length && j < totalBytes)
                            {
                                // Reads up to 1024 decimal samples per call, continuing from iPos
                                // until the pixel buffer is full or the data runs out.
                                ReadData(buff, ref iPos, ints, ints.Length, out countRead);

                                for (int k = 0; k < countRead; k++)
                                {
                                    if (j >= totalBytes)
                                        break;

                                    // Scales to 0..255 with integer division; for example, maxVal
                                    // 15 and sample 7 give 7*255/15 = 119. Green and blue copy the
                                    // same gray value.
                                    b[j] = (byte)(ints[k] * 255 / maxVal);
                                    b[j + 1] = b[j];
                                    b[j + 2] = b[j];

                                    j += 4;
                                }
                            }
                        }
                        else if (id == '3')
                        {
                            int j = 0;
                            // colorCount picks the byte within the pixel. Samples arrive as red,
                            // green, blue and are written at offsets 2, 1 and 0, which turns the
                            // file's RGB order into the BGR memory order.
                            int colorCount = 2;

                            while (iPos < buff.Length && j < totalBytes)
                            {
                                ReadData(buff, ref iPos, ints, ints.Length, out countRead);

                                for (int k = 0; k < countRead; k++)
                                {
                                    if (j >= totalBytes)
                                        break;

                                    b[j + colorCount] = (byte)(ints[k] * 255 / maxVal);
                                    colorCount--;

                                    // After the third sample the pixel is complete, so j moves to
                                    // the next 4-byte slot and writing restarts at the red offset.
                                    if (colorCount < 0)
                                    {
                                        j += 4;
                                        colorCount = 2;
                                    }
                                }
                            }
                        }
                        else if (id == '4')
                        {
                            byte by;
                            byte b2;

                            // rowPos counts the pixels in the current row, because each row starts
                            // on a fresh byte.
                            int rowPos = 0;

                            int j = 0;
                            // Each pass consumes one packed byte and reads its bits most
                            // significant first.
                            do
                            {
                                by = buff[iPos++];

                                for (int i2 = 7; i2 >= 0; i2--)
                                {
                                    // A set bit is black (0) and a clear bit is white (255).
                                    b2 = (byte)((by & (1 << i2)) == 0 ? 255 : 0);

                                    b[j] = b2;
                                    b[j + 1] = b2;
                                    b[j + 2] = b2;
                                    j += 4;

                                    // The pixel-count check comes before the row check, so the
                                    // image's last pixel ends the loop even in the middle of a
                                    // row's byte.
                                    if (j >= totalBytes)
                                        break;

                                    rowPos++;

                                    // At the end of a row, the byte's remaining bits are padding
                                    // and are skipped. With width 10, the first byte yields 8
                                    // pixels and the second yields 2, and that byte's other 6 bits
                                    // are dropped.
                                    if (rowPos >= width)
                                    {
                                        rowPos = 0;
                                        break;
                                    }
                                }
                            } while (j < totalBytes);
                        }
                        else if (id == '5')
                        {
                            byte i;
                            int j = 0;
                            // Samples take one byte when maxVal is below 256 and two bytes when it
                            // is below 65536. A larger maxVal decodes nothing and leaves the image
                            // black.
                            if (maxVal < 256)
                            {
                                for (int k = 0; k < totalPixels; k++)
                                {
                                    // For example, maxVal 100 and byte 50 give 50*255/100 = 127.
                                    i = (byte)(buff[iPos++] * 255 / maxVal);
                                    b[j++] = i;
                                    b[j++] = i;
                                    b[j++] = i;
                                    j++;
                                }
                            }
                            else if (maxVal < 65536)
                            {
                                // High byte first, the standard Netpbm order: bytes 0x03 0xFF with
                                // maxVal 1023 give 1023*255/1023 = 255.
                                if (bigEndian)
                                {
                                    for (int k = 0; k < totalPixels; k++)
                                    {
                                        i = (byte)((((buff[iPos] << 8) + buff[iPos + 1]) * 255) / maxVal);
                                        iPos += 2;
                                        b[j++] = i;
                                        b[j++] = i;
                                        b[j++] = i;
                                        j++;
                                    }
                                }
                                else
                                {
                                    // Same as the branch above but with the low byte first; it is
                                    // used only when a caller passes bigEndian false.
                                    for (int k = 0; k < totalPixels; k++)
                                    {
                                        i = (byte)((((buff[iPos + 1] << 8) + buff[iPos]) * 255) / maxVal);
                                        iPos += 2;
                                        b[j++] = i;
                                        b[j++] = i;
                                        b[j++] = i;
                                        j++;
                                    }
                                }
                            }
                        }
                        else if (id == '6')
                        {
                            int j = 0;
                            if (maxVal < 256)
                            {
                                for (int k = 0; k < totalPixels; k++)
                                {
                                    // The file holds red, green and blue at iPos, iPos+1 and
                                    // iPos+2. They are written in reverse so the pixel lands in
                                    // memory as blue, green, red.
                                    b[j++] = (byte)(buff[iPos + 2] * 255 / maxVal);
                                    b[j++] = (byte)(buff[iPos + 1] * 255 / maxVal);
                                    b[j++] = (byte)(buff[iPos] * 255 / maxVal);
                                    iPos += 3;
                                    j++;
                                }
                            }
                            else if (maxVal < 65536)
                            {
                                if (bigEndian)
                                {
                                    for (int k = 0; k < totalPixels; k++)
                                    {
                                        // Each 16-bit pixel takes six bytes, with red at iPos,
                                        // green at iPos+2 and blue at iPos+4. They are written in
                                        // reverse to give blue, green, red.
                                        b[j++] = (byte)((((buff[iPos + 4] << 8) + buff[iPos + 5]) * 255) / maxVal);
                                        b[j++] = (byte)((((buff[iPos + 2] << 8) + buff[iPos + 3]) * 255) / maxVal);
                                        b[j++] = (byte)((((buff[iPos] << 8) + buff[iPos + 1]) * 255) / maxVal);
                                        iPos += 6;
                                        j++;
                                    }
                                }
                                else
                                {
                                    for (int k = 0; k < totalPixels; k++)
                                    {
                                        // Same six-byte layout as above, with the low byte of each
                                        // sample first.
                                        b[j++] = (byte)((((buff[iPos + 5] << 8) + buff[iPos + 4]) * 255) / maxVal);
                                        b[j++] = (byte)((((buff[iPos + 3] << 8) + buff[iPos + 2]) * 255) / maxVal);
                                        b[j++] = (byte)((((buff[iPos + 1] << 8) + buff[iPos]) * 255) / maxVal);
                                        iPos += 6;
                                        j++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLog(StringTable.CachedText529() + e.Message);
                    }

                    retMap = new Bitmap(width, height, PixelFormat.Format32bppRgb);

                    // Locks the whole bitmap in the same pixel format as the buffer, so GDI+
                    // performs no conversion during the copy.
                    bmData = retMap.LockBits(new Rectangle(0, 0, retMap.Width, retMap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);

                    // Rows of a 32-bit format are exactly width*4 bytes with no padding, so the
                    // flat array matches the locked memory and can be copied in one block.
                    Marshal.Copy(b, 0, bmData.Scan0, b.Length);

                    retMap.UnlockBits(bmData);

                    return retMap;
                }
            }
        }

        /// <summary>
        /// Parses up to count non-negative decimal integers from buff into ints, starting at iPos.
        /// Any non-digit byte ends a number. A '#' starts a comment that lasts until CR or LF, and
        /// digits inside it are ignored. The call returns only right after storing a value or at
        /// the end of the buffer, so a number is never split between calls. A number that runs into
        /// the very end of the buffer without a delimiter is not stored, which is why countRead can
        /// be less than count.
        /// </summary>
        private static void ReadData(byte[] buff, ref int iPos, int[] ints,  int count, out int countRead)
        {
            int d = 0;
            bool foundNum = false;
            bool inComment = false;

            countRead = 0;
            do
            {
                byte b = buff[iPos++];
                if (b == '#') //begin comment
                {
                    inComment = true;
                }

                if (inComment)
                {
                    if (b == '\r' || b == '\n') //end comment
                    {
                        inComment = false;
                    }
                }
                else if (b >= '0' && b <= '9') //if number
                {
                    if (foundNum)
                    {
                        // Digits accumulate from left to right; for example, '4' then '2' gives
                        // 4*10+2 = 42.
                        d *= 10;
                        d += b - '0';
                    }
                    else
                    {
                        foundNum = true;
                        d = b - '0';
                    }
                }
                else
                {
                    if (foundNum)
                    {
                        // The delimiter has already been consumed at this point, which is what
                        // leaves Decode's iPos on the first raster byte after maxVal.
                        ints[countRead++] = d;
                        foundNum = false;
                    }
                }
            } while (iPos < buff.Length && countRead < count);
        }

        /// <summary>
        /// Works like ReadData, except that each digit byte is a separate value from 0 to 9, so the
        /// run "0101" yields four values. Other bytes are skipped, and '#' comments run to CR or
        /// LF. Returns once count digits are collected or the buffer ends.
        /// </summary>
        private static void ReadBits(byte[] buff, ref int iPos, int[] ints, int count, out int countRead)
        {
            countRead = 0;

            bool inComment = false;

            do
            {
                byte b = buff[iPos++];

                if (b == '#') //begin comment
                {
                    inComment = true;
                }

                if (inComment)
                {
                    if (b == '\r' || b == '\n') //end comment
                    {
                        inComment = false;
                    }
                }
                else if (!inComment && b >= '0' && b <= '9')
                {
                    ints[countRead++] = b - '0';
                }
            } while (iPos < buff.Length && countRead < count);
        }

        /// <summary>
        /// Checks a Netpbm header read directly from the stream and returns its width and height.
        /// It also sets length to the stream's Position once the raster has been stepped over
        /// without decoding. The header values must be found before position 1000. Text rasters are
        /// measured by counting whitespace-separated tokens line by line, and binary rasters by
        /// reading a fixed number of bytes per pixel.
        /// </summary>
        public static void ReadHeader(Stream stream, ref long length, ref int width, ref int height)
        {
            string str;
            string[] data;
            char c;
            int i;

            // -1 marks a field that has not been seen yet. int.TryParse writes 0 when it fails, so
            // an unparsable token still fills its field and is then rejected by the positive-value
            // check.
            int iWidth = -1;
            int iHeight = -1;
            int iMaxVal = -1;

            // length stays 0 when the header is rejected with an exception.
            length = 0;

            byte byte1 = (byte)stream.ReadByte();

            if (byte1 != 'P')
            {
                throw new ApplicationException(StringTable.CachedText526() );
            }
            else
            {
                c = (char)stream.ReadByte();
                if (c < '1' || c > '6')
                {
                    throw new ApplicationException(StringTable.CachedText527() );
                }
                else
                {
                    if (c == '1' || c == '4')
                    {
                        iMaxVal = 1;
                    }

                    // A header may span several lines. Lines are read until all three values are
                    // known or the position passes 1000. For identifiers 1 and 4 maxVal is preset,
                    // so width and height are enough.
                    while (stream.Position < 1000)
                    {
                        str = ReadLine(stream);
                        // Lines that start with '#' are skipped as whole lines.
                        if (str.Length != 0 && str[0] != '#')
                        {
                            data = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);

                            if (data.Length > 0)
                            {
                                // Tokens fill width, height and maxVal in that order; tokens after
                                // the last unfilled field on the same line are ignored.
                                for (int i2 = 0; i2 < data.Length; i2++)
                                {
                                    if (iWidth == -1)
                                    {
                                        int.TryParse(data[i2], out iWidth);
                                    }
                                    else if (iHeight == -1)
                                    {
                                        int.TryParse(data[i2], out iHeight);
                                    }
                                    else if (iMaxVal == -1)
                                    {
                                        int.TryParse(data[i2], out iMaxVal);
                                    }
                                }

                                if (iWidth != -1 && iHeight != -1 && iMaxVal != -1)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (iWidth <= 0 || iHeight <= 0 || iMaxVal <= 0 || (long)iWidth * iHeight * 4 > int.MaxValue)
                    {
                        throw new ApplicationException(StringTable.CachedText528());
                    }


                    width = iWidth;
                    height = iHeight;

                    int totalPixels = (width * height);

                    int totalBytes = totalPixels * 4;

                    try
                    {
                        // Each whitespace-separated token counts as one pixel. As in Decode, j
                        // advances 4 per pixel and is compared against totalBytes.
                        if (c == '1')
                        {
                            int j = 0;

                            // The scan ends when every pixel has been counted or the position
                            // passes maxStreamLength. The stream is then left just past the line
                            // that held the last sample.
                            while (stream.Position < maxStreamLength)
                            {
                                str = ReadLine(stream);
                                if (str.Length != 0 && str[0] != '#')
                                {
                                    data = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                                    for (i = 0; i < data.Length; i++)
                                    {
                                        if (j >= totalBytes)
                                            break;

                                        j += 4;
                                    }

                                    if (j >= totalBytes)
                                        break;
                                }
                            }
                        }
                        else if (c == '2')
                        {
                            int j = 0;

                            while (stream.Position < maxStreamLength)
                            {
                                str = ReadLine(stream);
                                if (str.Length != 0 && str[0] != '#')
                                {
                                    data = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);

                                    int v;
                                    for (i = 0; i < data.Length; i++)
                                    {
                                        if (j >= totalBytes)
                                            break;

                                        // A non-numeric token ends the raster early by forcing j
                                        // to the limit.
                                        if (!int.TryParse(data[i], out v))
                                        {
                                            j = totalBytes;
                                            break;
                                        }

                                        j += 4;
                                    }

                                    if (j >= totalBytes)
                                        break;
                                }
                            }
                        }
                        else if (c == '3')
                        {
                            int j = 0;
                            int colorCount = 2;

                            while (stream.Position < maxStreamLength)
                            {
                                str = ReadLine(stream);
                                if (str.Length != 0 && str[0] != '#')
                                {
                                    data = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);

                                    int v;
                                    for (i = 0; i < data.Length; i++)
                                    {
                                        if (j >= totalBytes)
                                            break;

                                        if (!int.TryParse(data[i], out v))
                                        {
                                            j = totalBytes;
                                            break;
                                        }

                                        // Three samples make one pixel; here colorCount only
                                        // counts them and places nothing.
                                        colorCount--;

                                        if (colorCount < 0)
                                        {
                                            j += 4;
                                            colorCount = 2;
                                        }
                                    }

                                    if (j >= totalBytes)
                                        break;
                                }
                            }
                        }
                        else if (c == '4')
                        {
                            byte by;

                            int rowPos = 0;

                            int j = 0;
                            // Repeats Decode's packed-bit walk. A row ends mid-byte, so the stream
                            // advances ceil(width/8) bytes per row. With width 10 and height 3
                            // that is 2 bytes per row and 6 bytes in all.
                            do
                            {
                                by = (byte)stream.ReadByte();

                                for (int i2 = 7; i2 >= 0; i2--)
                                {
                                    j += 4;

                                    if (j >= totalBytes)
                                        break;

                                    rowPos++;

                                    if (rowPos >= width)
                                    {
                                        rowPos = 0;
                                        break;
                                    }
                                }
                            } while (j < totalBytes);
                        }
                        else if (c == '5')
                        {
                            int j = 0;
                            // Binary samples are skipped at one or two bytes per pixel, depending
                            // on maxVal. As in Decode, a maxVal of 65536 or more advances nothing.
                            if (iMaxVal < 256)
                            {
                                for (i = 0; i < totalPixels; i++)
                                {
                                    stream.ReadByte();
                                    j++;
                                }
                            }
                            else if (iMaxVal < 65536)
                            {
                                for (i = 0; i < totalPixels; i++)
                                {
                                    stream.ReadByte();
                                    stream.ReadByte();
                                    j++;
                                }
                            }
                        }
                        else if (c == '6')
                        {
                            // bytes is only a discard buffer: each pixel skips 3 bytes for 8-bit
                            // samples or 6 bytes for 16-bit samples.
                            byte[] bytes = new byte[16];
                            int j = 0;
                            if (iMaxVal < 256)
                            {
                                for (i = 0; i < totalPixels; i++)
                                {
                                    stream.Read(bytes, 0, 3);
                                    j++;
                                }
                            }
                            else if (iMaxVal < 65536)
                            {
                                for (i = 0; i < totalPixels; i++)
                                {
                                    stream.Read(bytes, 0, 6);
                                    j++;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLog(StringTable.CachedText529() + e.Message);
                    }

                    // The position after the raster becomes the measured length, including when an
                    // exception cut the walk short.
                    length = stream.Position;
                }
            }
        }

        /// <summary>
        /// Reads one ASCII line without a reader. It reads a 1024-byte block, finds the first CR or
        /// LF, returns the text before it and seeks to just past that terminator, so byte-level
        /// reads can carry on from there. A terminator at the first byte returns the CachedText15
        /// default and moves the position by one, so with CRLF endings the LF makes the next call
        /// return at once. Without a terminator in the block, the first 1023 bytes are returned and
        /// the position moves by 1024.
        /// </summary>
        private static string ReadLine(Stream myStream)
        {
            string ret = StringTable.CachedText15() ;
            byte[] buff = new byte[1024];
            int i;

            int oldPos = (int)myStream.Position;
            myStream.Read(buff, 0, 1024);

            for (i = 0; i < 1024; i++)
            {
                if (buff[i] == 13 || buff[i] == 10)
                {
                    i++;
                    break;
                }
            }

            if (i > 1)
            {
                ret = System.Text.Encoding.ASCII.GetString(buff, 0, i - 1);
            }

            myStream.Position = oldPos + i;

            return ret;
        }

    }
}
