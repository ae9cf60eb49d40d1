/*
 * Recognises one raster picture format by its four-byte magic plus plausible dimensions. Previews
 * are decoded through Archive.RasterReader.DecodeRaster. When carving, a candidate is sized from
 * its 32-byte header.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class SunRasterHandler : Carver
    {
        public SunRasterHandler() : base()
        {
            FormatDefinition filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText936(), StringTable.CachedText1505()
    );
            Formats().Add(filetype);
        }

        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            if ((headerbytes[0] == 0x59) && (headerbytes[1] == 0xA6) && (headerbytes[2] == 0x6A)
                && (headerbytes[3] == 0x95))
            {
                int i = 4;
                UInt32 width = Utilities.ToBigEndian32(BitConverter.ToUInt32(headerbytes, i));
                i += 4;
                UInt32 height = Utilities.ToBigEndian32(BitConverter.ToUInt32(headerbytes, i));
                i += 4;
                UInt32 depth = Utilities.ToBigEndian32(BitConverter.ToUInt32(headerbytes, i));
                i += 4;

                // Width and height must be 1..19999 and depth 1..32; depths other than 1, 4, 8, 24
                // and 32 pass here but are rejected by DecodeRaster.
                if ((width > 0) && (width < 20000) && (height > 0) && (height < 20000) && (depth > 0) && (depth <= 32))
                    filetype = Formats()[0];
            }

            return filetype;
        }

        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;
            resolution = ExtractStatus.None;
            
            // Decoding starts at the beginning of the stream, and DecodeRaster's header exceptions
            // propagate to the caller.
            stream.Seek(0, SeekOrigin.Begin);

            image = Archive.RasterReader.DecodeRaster(stream);
            filemetadata.Add3(Localizer.Translate(StringTable.CachedText938()), image.Width.ToString());
            filemetadata.Add3(Localizer.Translate(StringTable.CachedText939()), image.Height.ToString());
        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            imagefile.Seek(dataRun.Id);

            imagefile.Read(SharedBuffer, 0, 32);
            dataRun.FileSize = 32;

            int i = 4;
            // Index and Length receive the width and height words.
            dataRun.Index = (Int32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, i));
            i += 4;
            dataRun.Length = (Int32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, i));
            i += 4;
            UInt32 depth = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, i));
            i += 4;
            // The word at offset 16 is the one DecodeRaster reads and discards. The word at offset
            // 28 is the one it uses as the colour-map length, and the two words in between are
            // skipped.
            UInt32 compresssedDataSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, i));
            i += 4;
            i += 4;
            i += 4;
            UInt32 uncompressedDataSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, i));

            // FileSize is the 32-byte header plus both words, e.g. 32 + 30000 + 768 = 30800,
            // capped at 10,000,000 bytes.
            dataRun.FileSize += uncompressedDataSize;

            dataRun.FileSize += compresssedDataSize;

            if (dataRun.FileSize > 10000000)
                dataRun.FileSize = 10000000;
        }
    }
}
