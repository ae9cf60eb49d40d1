/*
 * Recognizes a picture by two signature bytes and two zero bytes. Extract decodes the whole stream
 * into a Bitmap for the thumbnail and its width, height and pixel format. Carve copies three
 * little-endian header values straight into the record without decoding anything.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
    public class BmpCarver : Carver
    {
        public BmpCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936(), StringTable.CachedText1003()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream d, long offset)
        {
            FormatDefinition format = null;
            // Bytes 6 and 8 must be zero as well as the two signature bytes matching.
            if (data[0] == 66 && data[1] == 77 && data[6] == 0 && data[8] == 0)
            {
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            thumbnail = null;

            // The whole stream is copied into memory for Bitmap, so its length must fit in an int.
            // The stream stays open for the bitmap's lifetime, as GDI+ reads from it later.
            MemoryStream ms = new MemoryStream((int)readFileObject.Length);
            {
                Utilities.CopyBytes(readFileObject, ms, (int)readFileObject.Length);
                ms.Flush();
                ms.Seek(0, SeekOrigin.Begin);
                // Undecodable data makes the Bitmap constructor throw; nothing here catches it, so
                // the exception reaches the caller.
                thumbnail = new Bitmap(ms);
            }
            attribs.Add3(Localizer.Translate(StringTable.CachedText938()), thumbnail.Width.ToString());
            attribs.Add3(Localizer.Translate(StringTable.CachedText939()), thumbnail.Height.ToString());
            attribs.Add3(Localizer.Translate(StringTable.CachedText1004()), thumbnail.PixelFormat.ToString());
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            disk.Seek(record.Id);

            disk.Read(Carver.SharedBuffer, 0, 32);
            // The 32-bit value at byte 2 becomes the size, the one at 18 goes to record.Index and
            // the one at 22 to record.Length.
            record.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 2));
            record.Index = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 18));
            record.Length = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 22));

            // Sizes are capped at 50,000,000 bytes.
            if (record.FileSize > 50000000)
            {
                record.FileSize = 50000000;
            }
        }
    }
}
