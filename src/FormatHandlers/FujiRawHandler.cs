/*
 * Recognises one picture format by twenty fixed header bytes. Extract and Carve both read the
 * first 128 bytes and continue only when the first 16 ASCII bytes equal a fixed string. Extract
 * then decodes an embedded image at an offset and length taken from the header. Carve takes the
 * file size as the end of a region given by another offset and length pair.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;
namespace FormatHandlers
{
    public class FujiRawHandler  : Carver
    {
        public FujiRawHandler () : base()
        {
            FormatDefinition filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText1260(), StringTable.CachedText1502()
    );
            Formats().Add(filetype);
        }

        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            if ((headerbytes[0] == 0x46) && (headerbytes[1] == 0x55) && (headerbytes[2] == 0x4A)
                && (headerbytes[3] == 0x49) && (headerbytes[12] == 0x52) && (headerbytes[13] == 0x41)
                && (headerbytes[14] == 0x57) && (headerbytes[15] == 0x20) && (headerbytes[16] == 0x30)
                && (headerbytes[17] == 0x32) && (headerbytes[18] == 0x30) && (headerbytes[19] == 0x31))
                filetype = Formats()[0];

            return filetype;
        }

        /// <summary>
        /// Upper bound for a carved size; anything larger is reported as 0.
        /// </summary>
        const long MAX_INDD_SIZE = 100000000;
        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;
            resolution = ExtractStatus.None;

            stream.Read(SharedBuffer, 0, 128);
            string guid = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, 16);

            if (!guid.Equals(StringTable.CachedText1503()))
                return;

            // Offset and length of the embedded image, as 32-bit words at offsets 84 and 88.
            UInt32 pageOffset = (UInt32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 84));
            UInt32 pageSize = (UInt32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 88));

            // Only regions under 5 MiB (5,242,880 bytes) are loaded; larger ones leave image null.
            if (pageSize < 5 * 1024 * 1024)
            {
                stream.Seek(pageOffset, SeekOrigin.Begin);
                byte[] tbuf = new byte[pageSize];
                stream.Read(tbuf, 0, (Int32)pageSize);

                using (MemoryStream tms = new MemoryStream())
                {
                    tms.Write(tbuf, 0, (Int32)pageSize);
                    tms.Seek(0, SeekOrigin.Begin);
                    // GDI+ needs a stream-backed Bitmap's stream to stay open, so the image is
                    // copied into an independent Bitmap before the memory stream is disposed.
                    using (System.Drawing.Bitmap tbmp = new System.Drawing.Bitmap(tms))
                        image = new System.Drawing.Bitmap(tbmp);
                }
                
            }
        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            using (SliceStream ms = new SliceStream(imagefile, dataRun.Id))
            {
                ms.Read(SharedBuffer, 0, 128);
            }

            string guid = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, 16);

            if (!guid.Equals(StringTable.CachedText1503()))
            {
                // FileSize becomes 0 both here, when the string does not match, and below, when
                // the size exceeds the cap.
                dataRun.FileSize = 0;
                return;
            }

            UInt32 pageOffset = (UInt32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 100));
            UInt32 pageSize = (UInt32)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 104));

            // The file is taken to end where the region ends: offset 512 and length 1,000,000 give
            // 1,000,512.
            dataRun.FileSize = pageOffset + pageSize;
            if (dataRun.FileSize > MAX_INDD_SIZE)
                dataRun.FileSize = 0;
        }
    }
}
