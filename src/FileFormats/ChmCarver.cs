/*
 * Recognizes a file by four signature bytes and fixed values at bytes 4, 5, 8 and 12, and sizes it
 * from the 32-bit little-endian value at byte 104; Extract yields no attributes.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
    public class ChmCarver : Carver
    {
        public ChmCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, StringTable.CachedText930(), StringTable.CachedText1027()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;

            if (data[0] == 73 && data[1] == 84 && data[2] == 83 && data[3] == 70 && data[4] == 3 && data[5] == 0 && data[8] == 96 && data[12] == 1)
            {
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            thumbnail = null;
            status = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            disk.Seek(record.Id);

            disk.Read(Carver.SharedBuffer, 0, 128);
            // The first 128 bytes are read so that the field at 104 lies inside the buffer; the
            // value is stored without a cap.
            record.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 104));
        }
    }
}
