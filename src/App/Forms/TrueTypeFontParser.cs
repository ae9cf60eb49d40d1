/*
 * Recognises two font container layouts and sets a carved length from the table extents found in
 * their table directories. It also collects name-table strings as metadata and builds a display
 * name from the family and subfamily strings. FindEndOffset chooses the layout. For the second
 * signature it walks a list of directory offsets, calls ReadNameTable at each one and keeps the
 * largest result. For the first signature it calls ReadNameTable once at offset 0. Extract then
 * renders a sample string in the font as a preview image. Each step reads into the shared
 * SharedBuffer and overwrites what the previous step left there.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Drawing.Text;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class TrueTypeFontParser : Carver
    {
        /// <summary>
        /// These labels are indexed by nameID, and the label at that index becomes the metadata
        /// key. Records whose nameID is 23 or more are skipped.
        /// </summary>
        private string[] name_ids = { StringTable.CachedText1841(), StringTable.CachedText2037(), StringTable.CachedText2038(), StringTable.CachedText2039(),
                                      StringTable.CachedText2040(), StringTable.CachedText579(), StringTable.CachedText2041(), StringTable.CachedText2042(),
                                      StringTable.CachedText2043(), StringTable.CachedText2044(), StringTable.CachedText2045(), StringTable.CachedText2046(),
                                      StringTable.CachedText2047(), StringTable.CachedText2048(), StringTable.CachedText2049(),
                                      StringTable.CachedText2050(), StringTable.CachedText2051(), StringTable.CachedText2052(),
                                      StringTable.CachedText2053(), StringTable.CachedText2054(), StringTable.CachedText2055(),
                                      StringTable.CachedText2056(), StringTable.CachedText2057() };

        public TrueTypeFontParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText2058(), StringTable.CachedText2059()));
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText2058(), StringTable.CachedText2060()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;

            // Because byte 4 must be zero, sr read below can be at most 255.
            if (buffer[0] == 00 && buffer[1] == 01 && buffer[2] == 00 && buffer[3] == 00 && buffer[4] == 00)
            {
                ushort sr = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, 4));
                ushort rs = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, 6));
                ushort si = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, 8));

                // The three values must agree. For example, sr = 16 gives a log of 4, so si must
                // be 4 and rs must be 16 × 2⁴ = 256. The cast truncates the log, so sr = 12 also
                // requires si = 3.
                if ((ushort)Math.Log(sr, 2) == si && 16 * Math.Pow(2, si) == rs)
                {
                    ret = Formats()[0];
                }
            }
            else if (buffer[0] == 0x74 && buffer[1] == 0x74 && buffer[2] == 0x63 && buffer[3] == 0x66)
            {
                uint version = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, 4));
                // Only two version values are accepted for the second layout.
                if (version == 0x00010000 || version == 0x00020000)
                {
                    ret = Formats()[1];
                }
            }

            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            img = null;
            status = ExtractStatus.Other;
            long length = 0;
            string name = StringTable.CachedText15();

            // Reads from the stream's current position. The display name is collected in the local
            // name.
            FindEndOffset(stream, ref length, metadata, ref name);

            // RenderPreview rewinds and reads the whole stream itself, so the position
            // FindEndOffset leaves behind does not matter.
            if (Utilities.IsWindows)
                RenderPreview(stream, ref img);
        }

        /// <summary>
        /// The carved length goes into record.FileSize and the display name into record.Name.
        /// </summary>
        public override void Carve(DiskStream stream, RecordSnapshot record)
        {
            using (SliceStream slice = new SliceStream(stream, record.Id))
            {
                FindEndOffset(slice, ref record.FileSize, new MetadataSink(), ref record.Name);
            }
        }

        /// <summary>
        /// Copies the whole stream into unmanaged memory and loads it as a private font. It then
        /// measures a sample string at 36 points and draws it into a transparent bitmap of exactly
        /// the measured size.
        /// </summary>
        private void RenderPreview(Stream stream, ref Image img)
        {
            stream.Seek(0, SeekOrigin.Begin);
            // The stream length must fit in an int, because the whole stream is read into one
            // array.
            byte[] fontBytes = new byte[stream.Length];
            stream.Read(fontBytes, 0, (int)stream.Length);
            float fontSize = 36f;
            // This memory backs the private font, so it is freed only at the very end of the
            // finally block, after the font and the collection have been disposed.
            IntPtr fontData = Marshal.AllocHGlobal(fontBytes.Length);
            Marshal.Copy(fontBytes, 0, fontData, fontBytes.Length);
            PrivateFontCollection fonts = new PrivateFontCollection();
            Font font = null;
            try
            {
                fonts.AddMemoryFont(fontData, fontBytes.Length);
                try
                {
                    // The last family in the collection is used. Font construction throws when the
                    // family lacks the requested style, so Regular, Italic, Bold and Bold|Italic
                    // are tried in that order.
                    font = new Font(fonts.Families[fonts.Families.Length - 1], fontSize, FontStyle.Regular);
                }
                catch { }
                if (font == null)
                {
                    try
                    {
                        font = new Font(fonts.Families[fonts.Families.Length - 1], fontSize, FontStyle.Italic);
                    }
                    catch { }
                }
                if (font == null)
                {
                    try
                    {
                        font = new Font(fonts.Families[fonts.Families.Length - 1], fontSize, FontStyle.Bold);
                    }
                    catch { }
                }
                if (font == null)
                {
                    // This last attempt is unguarded, so a failure here goes to the outer catch.
                    // That catch logs the message and leaves img as the caller set it.
                    font = new Font(fonts.Families[fonts.Families.Length - 1], fontSize, FontStyle.Bold | FontStyle.Italic);
                }

                string sampleText = StringTable.CachedText2061();
                // The scratch bitmap supplies a Graphics object used only for measuring, so the
                // output bitmap can be sized to the text. The measured width and height are
                // truncated to whole pixels.
                using (Bitmap measureBitmap = new Bitmap(10, 10, PixelFormat.Format32bppArgb))
                {
                    using (Graphics measureGraphics = Graphics.FromImage(measureBitmap))
                    {
                        SizeF size = measureGraphics.MeasureString(sampleText, font);
                        img = new Bitmap((int)size.Width, (int)size.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(img))
                        {
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.TextRenderingHint = TextRenderingHint.AntiAlias;
                            g.Clear(Color.Transparent);
                            using (SolidBrush brush = new SolidBrush(SystemColors.ControlText))
                            {
                                g.DrawString(sampleText, font, brush, 0f, 0f);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.WriteLog(StringTable.CachedText2062() + e.Message);
            }
            finally
            {
                // Each disposal is wrapped because font is still null if no style could be
                // created.
                try
                {
                    font.Dispose();
                }
                catch { }
                try
                {
                    fonts.Dispose();
                }
                catch { }
                Marshal.FreeHGlobal(fontData);
            }
        }

        /// <summary>
        /// Reads a table directory at startOffset, made of a 12-byte header followed by 16-byte
        /// entries. It sets tllength to the offset plus length of the entry with the greatest
        /// offset. If an entry's tag matches the cached tag, that table is parsed as string
        /// records, and each decoded string is added to metadata under its name_ids label. The
        /// first strings with nameID 1 and 2 then become foldername, joined by a cached separator.
        /// Seeks are absolute, so startOffset is measured from the start of the stream.
        /// </summary>
        public void ReadNameTable(Stream stream, uint startOffset, ref long tllength, MetadataSink metadata, ref string foldername)
        {
            stream.Seek(startOffset, SeekOrigin.Begin);
            tllength = 0;

            stream.Read(SharedBuffer, 0, 12);

            // The 16-bit big-endian value at byte 4 is used as the number of entries walked below.
            // A value above 1000 returns with tllength still 0.
            ushort roundedPow2 = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 4));

            if (roundedPow2 > 1000)
            {
                return;
            }
            uint maxOffset = 0;
            uint tableLength, tableOffset;


            uint maxLengthTableOffset = 0, maxLengthTableLength = 0;
            for (int j = 0; j < roundedPow2; j++)
            {
                stream.Read(SharedBuffer, 0, 16);

                string tag = Encoding.ASCII.GetString(SharedBuffer, 0, 4);
                tableOffset = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 8));
                tableLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 12));

                // Only a strictly greater offset updates tllength, so the result is the end of the
                // furthest-starting table. Entries (100, 500) followed by (200, 10) give 210.
                if (maxOffset < tableOffset)
                {
                    maxOffset = tableOffset;
                    tllength = maxOffset + tableLength;
                }

                // If the tag matches more than once, the last matching entry wins.
                if (tag == StringTable.CachedText2063())
                {
                    maxLengthTableOffset = tableOffset;
                    maxLengthTableLength = tableLength;
                }
            }

            // Tables of 100000 bytes or more, or shorter than their 6-byte header, are not parsed.
            // tllength is already set either way.
            if (maxLengthTableOffset != 0 && maxLengthTableLength < 100000)
            {
                if (maxLengthTableLength < 6)
                    return;

                byte[] buffer = new byte[(int)maxLengthTableLength];

                stream.Seek(maxLengthTableOffset, SeekOrigin.Begin);
                stream.Read(buffer, 0, (int)maxLengthTableLength);

                int idx = 0;

                // The header holds a format, a record count and the offset of the string storage,
                // all relative to the table start.
                ushort format = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                idx += 2;
                ushort numRec = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                idx += 2;
                ushort stringStart = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                idx += 2;

                // A format above 2 or more than 1000 records stops parsing, so no metadata or
                // foldername is produced.
                if (format > 2)
                    return;

                if (numRec > 1000)
                    return;

                ushort platformID, encodingID, nameID, length, offset;

                string name = StringTable.CachedText15();
                string nameIdName = StringTable.CachedText15();

                string family = StringTable.CachedText15();
                string subfamily = StringTable.CachedText15();

                for (int i = 0; i < numRec; i++)
                {
                    // Each record is 12 bytes, and the loop stops once a whole record no longer
                    // fits in the table.
                    if (idx + 12 > buffer.Length)
                    {
                        break;
                    }
                    platformID = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                    idx += 2;
                    encodingID = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                    idx += 2;
                    // The third 16-bit field of the record is skipped without being read.
                    idx += 2;

                    nameID = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                    idx += 2;
                    length = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                    idx += 2;
                    offset = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, idx));
                    idx += 2;

                    // Strings over 1000 bytes are skipped. An offset beyond the table length ends
                    // the loop. A string running past the buffer is skipped: for example, with
                    // stringStart 100, offset 20 and length 30, the table needs at least 150
                    // bytes.
                    if (length > 1000)
                    {
                        continue;
                    }
                    if (offset > maxLengthTableLength)
                    {
                        break;
                    }
                    if (stringStart + offset + length > buffer.Length)
                    {
                        continue;
                    }


                    if (nameID < name_ids.Length)
                    {
                        // Platform 3 with encoding 1, and any platform-0 record, are decoded as
                        // big-endian UTF-16. Platform 1 with encoding 0 uses code page 1252. Any
                        // other combination is skipped.
                        if (platformID == 3 && encodingID == 1)
                        {
                            name = Encoding.BigEndianUnicode.GetString(buffer, stringStart + offset, (int)length);
                        }
                        else if (platformID == 1 && encodingID == 0)
                        {
                            name = System.Text.Encoding.GetEncoding(1252).GetString(buffer, stringStart + offset, (int)length);
                        }
                        else if (platformID == 0)
                        {
                            name = Encoding.BigEndianUnicode.GetString(buffer, stringStart + offset, (int)length);
                        }
                        else
                        {
                            continue;
                        }

                        nameIdName = name_ids[nameID];
                        // family and subfamily take only the first matching string, while they
                        // still hold the initial cached value. Every decoded string is still added
                        // to metadata.
                        if (nameID == 1 && family == StringTable.CachedText15())
                            family = name;
                        if (nameID == 2 && subfamily == StringTable.CachedText15())
                            subfamily = name;

                        metadata.Add3(nameIdName, name);
                    }
                }

                // foldername changes only when a family string was found; the subfamily is
                // appended only when present too.
                if (family != StringTable.CachedText15())
                {
                    foldername = family;
                    if (subfamily != StringTable.CachedText15())
                    {
                        foldername = foldername + StringTable.CachedText89() + subfamily;
                    }
                }
            }
        }

        /// <summary>
        /// Reads 12 bytes from the current position. For the second signature it reads a 32-bit
        /// count at byte 8, capped at 256, then count + 3 32-bit words. Each of the first count
        /// words is treated as a table-directory offset, and toffset keeps the largest result. For
        /// example, a count of 2 reads 20 bytes: two offsets and three trailing words.
        /// </summary>
        public void FindEndOffset(Stream stream, ref long toffset, MetadataSink metadata, ref string foldername)
        {
            toffset = 0;

            stream.Read(SharedBuffer, 0, 12);

            if (SharedBuffer[0] == 0x74 && SharedBuffer[1] == 0x74 && SharedBuffer[2] == 0x63 && SharedBuffer[3] == 0x66)
            {
                uint tableDirectoryEntries = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 8));
                if (tableDirectoryEntries > 256)
                    return;
                byte[] data = new byte[(tableDirectoryEntries + 3) * 4];
                stream.Read(data, 0, (int)(tableDirectoryEntries + 3) * 4);

                long templength = 0;
                int z = 0;
                for (int i = 0; i < tableDirectoryEntries; i++)
                {
                    uint tableOffset = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, z));
                    z += 4;

                    // templength is reset to 0 inside ReadNameTable, so a directory that fails its
                    // checks contributes nothing.
                    ReadNameTable(stream, tableOffset, ref templength, metadata, ref foldername);

                    if (templength > toffset)
                        toffset = templength;
                }

                // The three words after the offsets hold a 4-byte tag and two 32-bit values. If
                // the tag matches, the sum of the two values can extend toffset further.
                string signature = System.Text.Encoding.ASCII.GetString(data, z, 4);
                z += 4;
                if (signature == StringTable.CachedText2064())
                {
                    uint flavor = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, z));
                    z += 4;
                    uint length = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, z));
                    z += 4;
                    if ((length + flavor) > toffset)
                    {
                        toffset = length + flavor;
                        return;
                    }
                }
            }
            else
            {
                // For the first layout the directory sits at offset 0, and ReadNameTable writes
                // the result straight into toffset.
                ReadNameTable(stream, 0, ref toffset, metadata, ref foldername);
            }
        }

    }
}
