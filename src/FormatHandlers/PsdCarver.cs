/*
 * Recognises images that start with the "8BPS" signature and version 1, previews them by loading a
 * PsdDocument, and sizes them for carving in ReadHeaderInfo by adding up header and section
 * lengths. Extract runs ReadHeaderInfo only for its metadata and then rewinds the stream before
 * loading.
 */
using System;
using System.IO;
using Archive;
using System.Drawing;
using System.Drawing.Imaging;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class PsdCarver : Carver
    {
        public PsdCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936() , StringTable.CachedText1497() ));
        }

        public override FormatDefinition Detect(byte[] buff, DiskStream disk, long pos)
        {
            FormatDefinition format = null;

            if ((buff[0] == '8') && (buff[1] == 'B') && (buff[2] == 'P') && (buff[3] == 'S') && (buff[4] == 0) && (buff[5] == 1))
            {
                format = Formats()[0];
            }

            return format;
        }

        public override void Extract(Stream s, ref Image retImage, ref string retExt, ref ExtractStatus retQuality, MetadataSink item, bool remdups)
        {
            retImage = null;
            retQuality = ExtractStatus.None;

            long l = 0;
            int width = 0;
            int height = 0;

            ReadHeaderInfo(s, ref l, ref width, ref height, item);

            s.Seek(0, SeekOrigin.Begin);

            var img1 = new PsdDocument();

            img1.Load(s);

            // Uses the merged composite image when there is one and falls back otherwise.
            if (img1.CompositeImage() != null)
            {
                retImage = img1.CompositeImage();
            }
            else
            {
                retImage = img1.FallbackImage();
            }
        }

        public override void Carve(DiskStream disk, RecordSnapshot carveItem)
        {
            using (var ms = new SliceStream(disk, carveItem.Id))
            {
                // The metadata collected here is discarded; only the size and the dimensions are
                // kept.
                ReadHeaderInfo(ms, ref carveItem.FileSize, ref carveItem.Index, ref carveItem.Length, new MetadataSink());
            }
        }

        /// <summary>
        /// Adds up the file's length in l: a 26-byte header, three sections each prefixed with a
        /// 4-byte big-endian length, a 2-byte compression code, and then the image data. If the
        /// first section is longer than 1 MiB, or either of the other two longer than 80 MiB, it
        /// returns early and l covers only what has been counted so far.
        /// </summary>
        public void ReadHeaderInfo(Stream s, ref long l, ref int width, ref int height, MetadataSink item)
        {
            s.Read(SharedBuffer, 0, 26);
            l = 26;

            // Header layout: a 4-byte signature, a 2-byte version and 6 reserved bytes, so the
            // channel count starts at offset 12. It is followed by height, width, depth and a
            // 2-byte color mode that is skipped.
            int pos = 12;

            UInt16 HChannels = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;

            height = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;

            width = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;

            UInt16 depth = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;

            pos += 2;

            item.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
            item.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());
            // The third value is bits per pixel; for example, 3 channels at depth 8 give 24.
            item.Add3(Localizer.Translate(StringTable.CachedText1498()), (HChannels * depth).ToString());

            s.Read(SharedBuffer, 0, 4);

            uint iStreamLen = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 0));

            if (iStreamLen > 1048576) //1MB
            {
                return;
            }

            l += 4 + iStreamLen;

            s.Seek(iStreamLen, SeekOrigin.Current);

            s.Read(SharedBuffer, 0, 4);

            iStreamLen = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 0));

            if (iStreamLen > 80 * 1048576) //80MB
            {
                return;
            }

            l += 4+iStreamLen;

            s.Seek(iStreamLen, SeekOrigin.Current);

            s.Read(SharedBuffer, 0, 4);

            iStreamLen = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 0));

            if (iStreamLen > 80 * 1048576) //80MB
            {
                return;
            }

            l += 4+iStreamLen;

            s.Seek(iStreamLen, SeekOrigin.Current);

            s.Read(SharedBuffer, 0, 2);

            UInt16 nCompression = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));

            l += 2;

            // Raw data adds height*width*channels*(depth/8) bytes; for example, 100 x 50 pixels
            // with 3 channels at depth 8 add 15,000. Any compression code other than 0 or 1 adds
            // only the 2 bytes already counted.
            if (nCompression == 0)
            {
                l += height * width * HChannels * (depth / 8);
            }
            else if (nCompression == 1)
            {
                // RLE data starts with a table of 2-byte big-endian byte counts, one per row per
                // channel. With 3 channels and 50 rows that is 150 entries, or a 300-byte table,
                // and the compressed rows take the sum of the entries.
                int nScanlines = HChannels * height;
                byte[] row_byte_cnts = new byte[nScanlines * 2];

                s.Read(row_byte_cnts, 0, row_byte_cnts.Length);

                l += row_byte_cnts.Length;

                pos = 0;

                for (int i = 0; i < nScanlines; i++)
                {
                    l += Utilities.ToBigEndian16(BitConverter.ToUInt16(row_byte_cnts, i * 2));
                }
            }
        }

    }
}
