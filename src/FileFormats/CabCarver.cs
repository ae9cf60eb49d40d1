/*
 * Recognizes an archive by four signature bytes plus fixed values at bytes 24 and 25, and sizes it
 * from the 32-bit little-endian value at byte 8 of its header; Extract yields no attributes.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
    public class CabCarver : Carver
    {
        public CabCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, StringTable.CachedText930(), StringTable.CachedText1006()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;
            if (data[0] == 0x4d && data[1] == 0x53 && data[2] == 0x43 && data[3] == 0x46 && data[24] == 0x03 && data[25] == 0x01)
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

            disk.Read(Carver.SharedBuffer, 0, 32);
            // Only the first 32 bytes are read, and the size is taken as stored, with no cap.
            record.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 8));
        }
    }
}
