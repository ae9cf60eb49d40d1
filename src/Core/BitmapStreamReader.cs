/*
 * Reads a DICOM-style tagged image stream and turns it into a 32-bit System.Drawing bitmap.
 * ReadBitmap skips a 128-byte preamble, checks a 4-byte signature, and reads the meta group as one
 * block to choose the byte order and the element layout. It then walks the stream tag by tag,
 * keeping dimensions, sample count and depth from group 0x0028 until it reaches pixel data
 * (0x7FE0,0x0010). The pixel bytes are read whole or stitched together from undefined-length
 * sections. They are decoded as JPEG when they start with FF D8 FF, and otherwise expanded into a
 * blue-green-red-alpha buffer. The private Read helpers share one BinaryReader and apply one
 * byte-order rule: group 2 is little-endian, and other groups follow bigEndian.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using App.Resources;

namespace Core
{
    public static class BitmapStreamReader
    {
        /// <summary>
        /// Opens the file read-only and lets other readers share it, then disposes the stream once
        /// ReadBitmap returns. The JPEG path decodes from ReadBitmap's own MemoryStream, not from
        /// this FileStream.
        /// </summary>
        public static System.Drawing.Bitmap OpenBitmapFile(string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                return ReadBitmap(fs);
        }

        /// <summary>
        /// The stream must be positioned at the start of the file, because the first seek is
        /// relative. Throws ApplicationException in these cases: a bad signature, a meta block over
        /// 10000 bytes, a compressed encoding, no pixel bytes, more than 4 samples per pixel, or an
        /// unusable depth or size. A decoding error after the buffer is allocated is only logged,
        /// and a partly filled bitmap is still returned.
        /// </summary>
        public static System.Drawing.Bitmap ReadBitmap(Stream stream)
        {
            // bin wraps the same stream, so reads through bin and through stream advance one
            // shared position. The header code below mixes both.
            BinaryReader bin = new BinaryReader(stream);
            byte[] b = new byte[256];
            // The skipped 128-byte preamble is never inspected.
            stream.Seek(128, SeekOrigin.Current);

            // The 16 bytes are the 4-byte signature, then the first meta element. That element is
            // a 4-byte tag, two type characters and a 2-byte length, with its 4-byte value at
            // offset 12.
            stream.Read(b, 0, 16);
            if (!System.Text.Encoding.ASCII.GetString(b, 0, 4).Equals(StringTable.CachedText394()))
                throw new ApplicationException(StringTable.CachedText395());

            int imageWidth = 0;
            int imageHeight = 0;
            int SamplesPerPixel = 0;
            int imageFrames = 0;
            int byteDepth = 0;
            int imageSize = 0;

            bool bigEndian = false;
            bool implicitSyntax = true;
            bool compressedEncoding = false;
            bool rleCompressedEncoding = false;

            // metaLength counts the meta bytes that follow these 16. For example, a value of 200
            // makes the next read consume exactly 200 bytes before tag walking starts.
            int metaLength = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(b, 12));

            // Bounds the buffer allocated below.
            if (metaLength > 10000)
            {
                throw new ApplicationException(StringTable.CachedText396());
            }

            b = new byte[metaLength];
            stream.Read(b, 0, metaLength);

            // The meta block is searched as ASCII text rather than parsed, so a marker string
            // found anywhere in it sets the flag.
            string allSyntaxes = System.Text.Encoding.ASCII.GetString(b);

            // Clearing implicitSyntax changes how element lengths are read. Each length is then a
            // 4-byte value straight after the tag, instead of two type characters and a 2-byte
            // length.
            if (allSyntaxes.Contains(StringTable.CachedText397()))
                implicitSyntax = false;
            if (allSyntaxes.Contains(StringTable.CachedText398()))
                bigEndian = true;
            if (allSyntaxes.Contains(StringTable.CachedText399()))
                rleCompressedEncoding = true;
            if (allSyntaxes.Contains(StringTable.CachedText400()))
                compressedEncoding = true;

            // Both compressed encodings are rejected before the tag walk starts.
            if (rleCompressedEncoding)
                throw new ApplicationException(StringTable.CachedText401());

            if (compressedEncoding)
                throw new ApplicationException(StringTable.CachedText402());

            bool foundImage = false;

            // Every branch of the loop must consume the element's value, so that the next
            // iteration starts on a tag. Reaching the end of the stream without pixel data leaves
            // imageSize 0, which throws further down.
            while (!foundImage && stream.Position < stream.Length)
            {
                // The group is read with the value-based ReadUshort, which leaves a value of 2
                // unswapped. The element is then read with the group-based overload, so group 2
                // elements stay little-endian as well.
                ushort group = ReadUshort(bin, bigEndian);
                ushort element = ReadUshort(bin, group, bigEndian);

                // Image attributes are read as integers. Element 0x0101 is read only to move past
                // it, and other elements are skipped through ReadValue.
                if (group == 0x0028)
                {
                    if (element == 0x0002)
                        SamplesPerPixel = (int)ReadUint(bin, group, bigEndian, implicitSyntax);
                    else if (element == 0x0008)
                        imageFrames = (int)ReadUint(bin, group, bigEndian, implicitSyntax);
                    else if (element == 0x0010)
                        imageHeight = (int)ReadUint(bin, group, bigEndian, implicitSyntax);
                    else if (element == 0x0011)
                        imageWidth = (int)ReadUint(bin, group, bigEndian, implicitSyntax);
                    else if (element == 0x0100)
                        byteDepth = (int)ReadUint(bin, group, bigEndian, implicitSyntax);
                    else if (element == 0x0101)
                        ReadUint(bin, group, bigEndian, implicitSyntax);
                    else
                        ReadValue(bin, group, element, bigEndian, implicitSyntax);
                }
                else if (group == 0x7FE0)
                {
                    // Pixel data ends the walk, leaving the stream on the first pixel byte, or on
                    // the first section header when the length is undefined.
                    if (element == 0x0010)
                    {
                        if (implicitSyntax)
                        {
                            // In this layout the two type characters and two reserved bytes come
                            // before a 4-byte length.
                            stream.ReadByte();
                            stream.ReadByte();
                            ReadUshort(bin, group, false);
                            // A length of 0xFFFFFFFF becomes -1 after the int cast, which selects
                            // the sectioned read below.
                            imageSize = (int)ReadUint(bin, group, bigEndian);
                        }
                        else
                        {
                            imageSize = (int)ReadUint(bin, group, bigEndian);
                        }

                        foundImage = true;
                    }
                    else
                        ReadValue(bin, group, element, bigEndian, implicitSyntax);
                }
                else
                    ReadValue(bin, group, element, bigEndian, implicitSyntax);
            }

            byte[] imageData = null;

            // A positive imageSize is read as one block. A value of -1 (undefined length) is
            // assembled from sections.
            if (imageSize > 0)
            {
                imageData = new byte[imageSize];
                stream.Read(imageData, 0, imageSize);
            }
            else if (imageSize == -1)
            {
                // undefined length. read each section until we hit the end of all sections

                System.Collections.Generic.List<byte[]> imageSections = new List<byte[]>();

                // Each section is a 0xFFFE marker, a 0xE000, 0xE00D or 0xE0DD tag, and a 4-byte
                // length. Any other marker or tag ends the loop, and so does a length that is
                // negative or above 100000000.
                while (stream.Position < stream.Length)
                {
                    // Passing 0 as the group means the byte order follows bigEndian, as it does
                    // for every group other than 2.
                    ushort tag = ReadUshort(bin, 0, bigEndian);

                    if (tag != 0xfffe)
                        break;

                    tag = ReadUshort(bin, 0, bigEndian);

                    if (tag != 0xe000 && tag != 0xe00d && tag != 0xe0dd) // end sections
                        break;

                    int sectionLen = (int)ReadUint(bin, 0, bigEndian);

                    if (sectionLen < 0 || sectionLen > 100000000)
                        break;

                    // Zero-length sections add nothing. Every non-empty section is kept whatever
                    // its tag, and sections are concatenated in the order read.
                    if (sectionLen > 0)
                    {
                        byte[] section = new byte[sectionLen];
                        _ = stream.Read(section, 0, sectionLen);
                        imageSections.Add(section);
                    }
                }

                // now re-assemble sections
                imageSize = 0;

                // Example: sections of 10 and 6 bytes give an imageSize of 16, and the second
                // section is copied to offset 10.
                for (int i = 0; i < imageSections.Count; i++)
                    imageSize += imageSections[i].Length;

                imageData = new byte[imageSize];
                int totalBytesCopied = 0;

                for (int i = 0; i < imageSections.Count; i++)
                {
                    Array.Copy(imageSections[i], 0, imageData, totalBytesCopied, imageSections[i].Length);
                    totalBytesCopied += imageSections[i].Length;
                }
            }

            // Reached when the pixel length was 0 or when every section was empty.
            if (imageSize == 0)
                throw new ApplicationException(StringTable.CachedText403());

            // bin is rebound to a MemoryStream over the pixel bytes that starts at position 0, so
            // the decoders below read only pixel data.
            var imageStream = new MemoryStream(imageData);
            bin = new BinaryReader(imageStream);

            // Data starting with FF D8 FF is handed to GDI+ as a JPEG. This path skips the
            // dimension and depth checks.
            if (imageData[0] == 0xFF && imageData[1] == 0xD8 && imageData[2] == 0xFF)
                return (Bitmap)Bitmap.FromStream(imageStream);

            if (imageFrames == 0)
                imageFrames = 1;

            // Sample counts up to 4 pass this check, but only 1 and 3 are decoded. Other counts,
            // and 3 samples at depths other than 8, leave image32 all zero.
            if (SamplesPerPixel > 4)
                throw new ApplicationException(StringTable.CachedText404());

            byte[] image32;

            // byteDepth holds the value of element 0x0100. The values 8, 16 and 32 select 1-, 2-
            // and 4-byte samples below, and any other value throws after the switch.
            switch (byteDepth)
            {
                case 8:
                case 16:
                case 32:

                    // The long product keeps the size check from overflowing. For example, 30000 x
                    // 20000 x 4 = 2.4e9, which exceeds int.MaxValue and throws.
                    if (imageWidth <= 0 || imageHeight <= 0 || (long)imageWidth * imageHeight * 4 > int.MaxValue)
                        throw new ApplicationException(StringTable.CachedText405());

                    // Each pixel takes 4 bytes in blue, green, red, alpha order, which matches the
                    // memory layout of Format32bppRgb used below.
                    image32 = new byte[imageWidth * 4 * imageHeight];

                    // Any exception while decoding is logged, and the partly filled buffer still
                    // becomes the bitmap, with unread pixels left at 0.
                    try
                    {
                        if (SamplesPerPixel == 1)
                        {
                            if (byteDepth == 8)
                            {
                                for (int y = 0; y < imageHeight; y++)
                                {
                                    for (int x = 0; x < imageWidth; x++)
                                    {
                                        // ReadByte returns -1 at end of stream, and the unchecked
                                        // byte cast turns that into 255.
                                        byte gray = (byte)imageStream.ReadByte();
                                        image32[4 * (y * imageWidth + x)] = gray;
                                        image32[4 * (y * imageWidth + x) + 1] = gray;
                                        image32[4 * (y * imageWidth + x) + 2] = gray;
                                        image32[4 * (y * imageWidth + x) + 3] = 255;
                                    }
                                }
                            }
                            else if (byteDepth == 16)
                            {
                                // All samples are read first, because the brightness scale depends
                                // on the largest one.
                                ushort[] ibits = new ushort[imageHeight * imageWidth];
                                // When the data runs out, reading stops silently and the remaining
                                // samples stay 0.
                                try
                                {
                                    for (int i = 0; i < ibits.Length; i++)
                                        ibits[i] = ReadUshort(bin, 0, bigEndian);
                                }
                                catch
                                {
                                }

                                ushort max = 0;

                                for (int i = 0; i < ibits.Length; i++)
                                    if (ibits[i] > max)
                                        max = ibits[i];

                                // Stretches the brightest sample to near 65535 and then keeps the
                                // high byte. For example, max 4095 gives a scaleFactor of 16, so
                                // 4095 maps to (4095*16)>>8 = 255 and 2048 maps to 128. A max of 0
                                // uses 1 so the division can't fail.
                                int scaleFactor = max == 0 ? 1 : 65535 / max;

                                int olPos = 0;
                                for (int y = 0; y < imageHeight; y++)
                                {
                                    for (int x = 0; x < imageWidth; x++)
                                    {
                                        // olPos walks ibits in the same row-major order in which
                                        // the samples were read.
                                        byte gray = (byte)((ibits[olPos++] * scaleFactor) >> 8);
                                        image32[4 * (y * imageWidth + x)] = gray;
                                        image32[4 * (y * imageWidth + x) + 1] = gray;
                                        image32[4 * (y * imageWidth + x) + 2] = gray;
                                        image32[4 * (y * imageWidth + x) + 3] = 255;
                                    }
                                }
                            }
                            else if (byteDepth == 32)
                            {
                                for (int y = 0; y < imageHeight; y++)
                                {
                                    for (int x = 0; x < imageWidth; x++)
                                    {
                                        // Float samples are treated as 0 to 1 intensities and
                                        // multiplied by 255, and the byte cast drops the fraction.
                                        // For example, 0.5 gives 127.
                                        byte gray = (byte)(255 * ReadFloat(bin, 0, bigEndian));

                                        image32[4 * (y * imageWidth + x)] = gray;
                                        image32[4 * (y * imageWidth + x) + 1] = gray;
                                        image32[4 * (y * imageWidth + x) + 2] = gray;
                                        image32[4 * (y * imageWidth + x) + 3] = 255;
                                    }
                                }
                            }
                        }
                        else if (SamplesPerPixel == 3)
                        {
                            // Only 8-bit three-sample data is decoded, read interleaved as one
                            // red, green and blue byte per pixel.
                            if (byteDepth == 8)
                            {
                                for (int y = 0; y < imageHeight; y++)
                                {
                                    for (int x = 0; x < imageWidth; x++)
                                    {
                                        // The first byte goes to offset +2 because the bitmap
                                        // stores blue first and red third.
                                        image32[4 * (y * imageWidth + x) + 2] = (byte)imageStream.ReadByte();
                                        image32[4 * (y * imageWidth + x) + 1] = (byte)imageStream.ReadByte();
                                        image32[4 * (y * imageWidth + x) + 0] = (byte)imageStream.ReadByte();
                                        image32[4 * (y * imageWidth + x) + 3] = 255;
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLog(StringTable.CachedText406() + e.Message);
                    }

                    // copy the pixel buffer into a 32bpp bitmap
                    Bitmap bitmap = new Bitmap(imageWidth, imageHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    // LockBits exposes the pixel memory at Scan0. A 32-bit row is exactly
                    // imageWidth*4 bytes, so a single contiguous copy fills every row.
                    System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        System.Drawing.Imaging.ImageLockMode.ReadWrite,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                    Marshal.Copy(image32, 0, bitmapData.Scan0, imageWidth * 4 * imageHeight);
                    // The copy must come before UnlockBits so the pixels are committed before the
                    // bitmap is returned.
                    bitmap.UnlockBits(bitmapData);

                    return bitmap;
            }

            // Reached for any byteDepth other than 8, 16 or 32.
            throw new ApplicationException(StringTable.CachedText405());
        }

        /// <summary>
        /// Reads a group number. The value goes through ToLittleEndian16 first and is swapped with
        /// ToBigEndian16 only when bigEndian is set and the value is not 2. This keeps group 2 tags
        /// in little-endian order inside a big-endian file.
        /// </summary>
        private static ushort ReadUshort(BinaryReader bin, bool bigEndian)
        {
            ushort s = Utilities.ToLittleEndian16(bin.ReadUInt16());
            if ((s != 2) && (bigEndian))
                s = Utilities.ToBigEndian16(s);

            return s;
        }

        /// <summary>
        /// A 16-bit read whose byte order depends on the group: group 2 uses ToLittleEndian16 and
        /// other groups follow bigEndian. Section and pixel reads pass 0, so they honour bigEndian.
        /// </summary>
        private static ushort ReadUshort(BinaryReader bin, int groupNumber, bool bigEndian)
        {
            ushort s = 0;

            if (groupNumber != 2)
            {
                if (bigEndian)
                    s = Utilities.ToBigEndian16(bin.ReadUInt16());
                else
                    s = Utilities.ToLittleEndian16(bin.ReadUInt16());
            }
            else
                s = Utilities.ToLittleEndian16(bin.ReadUInt16());

            return s;
        }

        /// <summary>
        /// A 32-bit version of the same group-based byte-order rule.
        /// </summary>
        private static uint ReadUint(BinaryReader bin, int groupNumber, bool bigEndian)
        {
            uint n = 0;

            if (groupNumber != 2)
            {
                if (bigEndian)
                    n = Utilities.ToBigEndian32(bin.ReadUInt32());
                else
                    n = Utilities.ToLittleEndian32(bin.ReadUInt32());
            }
            else
                n = Utilities.ToLittleEndian32(bin.ReadUInt32());

            return n;
        }

        /// <summary>
        /// Reads 4 bytes with the same byte-order rule as ReadUint, then reinterprets the bits as
        /// an IEEE single.
        /// </summary>
        private static float ReadFloat(BinaryReader bin, int groupNumber, bool bigEndian)
        {
            uint val = 0;

            if (groupNumber != 2)
            {
                if (bigEndian)
                    val = Utilities.ToBigEndian32(bin.ReadUInt32());
                else
                    val = Utilities.ToLittleEndian32(bin.ReadUInt32());
            }
            else
                val = Utilities.ToLittleEndian32(bin.ReadUInt32());

            return BitConverter.ToSingle(BitConverter.GetBytes(val), 0);

        }

        /// <summary>
        /// Reads an integer value that follows a tag. With implicitSyntax, a two-character type
        /// code and a 2-byte length come first. Otherwise a 4-byte length comes first and only 2-
        /// or 4-byte values are read. A value that is skipped returns 0.
        /// </summary>
        private static uint ReadUint(BinaryReader bin, int groupNumber, bool bigEndian, bool implicitSyntax)
        {
            uint ret = 0;

            if (implicitSyntax)
            {
                int ch1 = bin.ReadByte();
                int ch2 = bin.ReadByte();
                int len = ReadUshort(bin, groupNumber, bigEndian);

                // integers are read from US, UL, SS, SL and IS tags; any other tag is skipped
                if (ch1 == 0x55 && ch2 == 0x53)
                {
                    // A wrong length for a fixed-size type throws, so the walk can't continue out
                    // of step.
                    if (len != 2)
                        throw new ApplicationException(StringTable.CachedText407());

                    // SS values are read unsigned, so -1 comes back as 65535.
                    ret = ReadUshort(bin, groupNumber, bigEndian);
                }
                else if (ch1 == 0x55 && ch2 == 0x4C)
                {
                    if (len != 4)
                        throw new ApplicationException(StringTable.CachedText408());

                    ret = ReadUint(bin, groupNumber, bigEndian);
                }
                else if (ch1 == 0x53 && ch2 == 0x53)
                {
                    if (len != 2)
                        throw new ApplicationException(StringTable.CachedText409());

                    ret = ReadUshort(bin, groupNumber, bigEndian);
                }
                else if (ch1 == 0x53 && ch2 == 0x4C)
                {
                    if (len != 4)
                        throw new ApplicationException(StringTable.CachedText410());

                    ret = ReadUint(bin, groupNumber, bigEndian);
                }
                else if (ch1 == 0x49 && ch2 == 0x53 && len < 16)
                {
                    // parse as ascii string and convert to int
                    string s = System.Text.Encoding.ASCII.GetString(bin.ReadBytes(len));
                    // Text that Convert can't parse, such as an empty or negative string, leaves
                    // ret at 0. The bytes are consumed either way. IS values of 16 or more
                    // characters fall through to the skip below.
                    try
                    {
                        ret = Convert.ToUInt32(s.Trim());
                    }
                    catch
                    {
                    }
                }
                else
                    bin.BaseStream.Seek(len, System.IO.SeekOrigin.Current);
            }
            else
            {
                // In this layout the length itself is read with the group's byte order.
                int qLen = (int)ReadUint(bin, groupNumber, bigEndian);

                if (qLen == 2)
                    ret = ReadUshort(bin, groupNumber, bigEndian);
                else if (qLen == 4)
                    ret = ReadUint(bin, groupNumber, bigEndian);
                else
                    bin.BaseStream.Seek(qLen, SeekOrigin.Current);
            }

            return ret;
        }

        /// <summary>
        /// Skips the value of an element the tag walk doesn't use, leaving the stream on the next
        /// tag, and logs the position. Group 0xFFFE item markers carry a 4-byte length. With
        /// implicitSyntax, OB, OW, OF, SQ, UT and UN have two reserved bytes and a 4-byte length,
        /// and other types have a 2-byte length. Otherwise a 4-byte length follows the tag.
        /// </summary>
        private static void ReadValue(BinaryReader bin, int group, int element, bool bigEndian, bool implicitSyntax)
        {
            int len;
            // desc is the same text in every log line below.
            string desc = StringTable.CachedText15();

            if (group == 0xfffe)
            {
                // A 0xFFFFFFFF length becomes -1 and fails the len > 0 test, so an
                // undefined-length item is entered instead of skipped.
                len = (int)ReadUint(bin, group, bigEndian);

                Utilities.WriteLog(StringTable.CachedText411() + bin.BaseStream.Position.ToString(StringTable.CachedText412()) + StringTable.CachedText413());

                if (len > 0)
                    bin.BaseStream.Seek(len, System.IO.SeekOrigin.Current);
            }
            else if (implicitSyntax)
            {
                // implicit
                int ch1 = bin.ReadByte();
                int ch2 = bin.ReadByte();

                if (ch1 == 0x4F && ch2 == 0x42 ||
                    ch1 == 0x4F && ch2 == 0x57 ||
                    ch1 == 0x4F && ch2 == 0x46 ||
                    ch1 == 0x53 && ch2 == 0x51 ||
                    ch1 == 0x55 && ch2 == 0x54 ||
                    ch1 == 0x55 && ch2 == 0x4E)
                {
                    ReadUshort(bin, group, false); // read padding zeroes (OB etc)
                    len = (int)ReadUint(bin, group, bigEndian);

                    // An SQ sequence is entered rather than skipped. The first item header is read
                    // and its length is not used to seek, so the walk continues with the elements
                    // inside the item.
                    if (ch1 == 0x53 && ch2 == 0x51)
                    {
                        if (ReadUshort(bin, group, bigEndian) != 0xfffe)
                            Utilities.WriteLog(StringTable.CachedText414());

                        if (ReadUshort(bin, group, bigEndian) != 0xe000)
                            Utilities.WriteLog(StringTable.CachedText414());

                        len = (int)ReadUint(bin, group, bigEndian);

                        Utilities.WriteLog(StringTable.CachedText411() + bin.BaseStream.Position.ToString(StringTable.CachedText412()) + StringTable.CachedText415() + group.ToString(StringTable.CachedText412()) + StringTable.CachedText520() + element.ToString(StringTable.CachedText412()) + StringTable.CachedText28() + ((char)ch1).ToString() + ((char)ch2).ToString() + StringTable.CachedText521() + desc);
                    }
                    else
                    {
                        if (element != 0)
                        {
                            bin.BaseStream.Seek(len, SeekOrigin.Current);
                            Utilities.WriteLog(StringTable.CachedText411() + bin.BaseStream.Position.ToString(StringTable.CachedText412()) + StringTable.CachedText415() + group.ToString(StringTable.CachedText412()) + StringTable.CachedText520() + element.ToString(StringTable.CachedText412()) + StringTable.CachedText28() + ((char)ch1).ToString() + ((char)ch2).ToString() + StringTable.CachedText521() + desc);
                        }
                    }
                }
                else
                {
                    // try explicit
                    len = ReadUshort(bin, group, bigEndian);
                    // The 2-byte length is read with the group's byte order, and the value is
                    // skipped.
                    bin.BaseStream.Seek(len, System.IO.SeekOrigin.Current);

                    Utilities.WriteLog(StringTable.CachedText411() + bin.BaseStream.Position.ToString(StringTable.CachedText412()) + StringTable.CachedText415() + group.ToString(StringTable.CachedText412()) + StringTable.CachedText520() + element.ToString(StringTable.CachedText412()) + StringTable.CachedText28() + ((char)ch1).ToString() + ((char)ch2).ToString() + StringTable.CachedText521() + desc);
                }
            }
            else
            {
                // explicit

                len = (int)ReadUint(bin, group, bigEndian);

                // An undefined length is treated as 0 so the walk steps into the contents instead
                // of seeking backwards.
                if (len == -1)
                    len = 0;

                bin.BaseStream.Seek(len, System.IO.SeekOrigin.Current);

                Utilities.WriteLog(StringTable.CachedText411() + bin.BaseStream.Position.ToString(StringTable.CachedText412()) + StringTable.CachedText415() + group.ToString(StringTable.CachedText412()) + StringTable.CachedText520() + element.ToString(StringTable.CachedText412()));
            }
        }
    }
}
