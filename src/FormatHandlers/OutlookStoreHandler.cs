/*
 * Recognises two storage formats by distinct four-byte signatures, registered in the same order
 * that Detect returns them. Carving reads a 256-byte header and takes the file size from a fixed
 * field chosen by signature. Extract produces nothing.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;
namespace FormatHandlers
{
    public class OutlookStoreHandler : Carver
    {
        public OutlookStoreHandler() : base()
        {
            FormatDefinition filetype;
            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Other,
    true, StringTable.CachedText930(), StringTable.CachedText1500()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Other,
    true, StringTable.CachedText930(), StringTable.CachedText1501()
    );
            Formats().Add(filetype);
        }

        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            if ((headerbytes[0] == 0x21) && (headerbytes[1] == 0x42) && (headerbytes[2] == 0x44)
                && (headerbytes[3] == 0x4E))
                filetype = Formats()[0];
            else if ((headerbytes[0] == 0xCF) && (headerbytes[1] == 0xAD) && (headerbytes[2] == 0x12)
                && (headerbytes[3] == 0xFE))
                filetype = Formats()[1];

            return filetype;
        }

        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;
            resolution = ExtractStatus.None;
        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            imagefile.Seek(dataRun.Id);
            // Every size field lies within these 256 bytes; the furthest one ends at offset 191.
            imagefile.Read(SharedBuffer, 0, 256);

            // For the first signature, byte 10 selects the field: 14 means a 32-bit size at offset
            // 168, and 23 means a 64-bit size at offset 184. Any other value leaves FileSize
            // unchanged. The second signature always uses a 32-bit size at offset 124.
            if (SharedBuffer[0] == 0x21 && SharedBuffer[1] == 0x42 && SharedBuffer[2] == 0x44 && SharedBuffer[3] == 0x4E)
            {
                if (SharedBuffer[10] == 14)
                    dataRun.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 168));
                else if (SharedBuffer[10] == 23)
                    dataRun.FileSize = (Int64)Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, 184));
            }
            else if (SharedBuffer[0] == 0xCF && SharedBuffer[1] == 0xAD && SharedBuffer[2] == 0x12 && SharedBuffer[3] == 0xFE)
                dataRun.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 124));
        }
    }
}
