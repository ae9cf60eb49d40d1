/*
 * Recognises a text document by a fixed ASCII header and carves it by scanning forward from its
 * start for the %%EOF marker; the match position gives the document's length. Detection picks the
 * second registered format when the first 32 bytes also contain a specific text, and extraction
 * yields no preview image.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class PdfCarver : Carver
    {
        const int headBytesNeeded = 2048;

        public PdfCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Documents, true, StringTable.CachedText1475() , StringTable.CachedText1494() ));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Documents, true, StringTable.CachedText1475(), StringTable.CachedText1495()));
        }

        public override FormatDefinition Detect(byte[] buff, DiskStream disk, long pos)
        {
            FormatDefinition format = null;
            // The first ten bytes must spell a fixed ASCII signature that begins with %!PS.
            if (buff[0] == '%' && buff[1] == '!' && buff[2] == 'P' && buff[3] == 'S' && buff[4] == '-' && buff[5] == 'A' && buff[6] == 'd' && buff[7] == 'o' && buff[8] == 'b' && buff[9] == 'e')
            {
                format = Formats()[0];
                if (Encoding.ASCII.GetString(buff, 0, 32).Contains(StringTable.CachedText1496()))
                {
                    format = Formats()[1];
                }
            }
            return format;
        }

        public override void Extract(Stream s, ref Image retImage, ref string retExt, ref ExtractStatus retQuality, MetadataSink item, bool remdups)
        {
            retImage = null;
            retQuality = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot carveItem)
        {
            FindEofMarker(carveItem.Id, disk, ref carveItem.FileSize, ref carveItem.Name);
        }

        /// <summary>
        /// Slides a 2048-byte window through SharedBuffer. Each pass shifts the newer half down,
        /// reads 1024 fresh bytes into the upper half and searches from 6 bytes before that half,
        /// so a marker split across two reads is still found. l gains 1024 per miss, and on a hit
        /// it counts through the marker plus one trailing byte. After 10000 passes without a match,
        /// l is 10,240,000.
        /// </summary>
        public void FindEofMarker(long pos, DiskStream disk, ref long l, ref string retExt)
        {
            l = 0;

            disk.Seek(pos);

            // Clears the window, so the first pass's lower half holds no bytes left over from
            // earlier use of the shared buffer.
            Array.Clear(SharedBuffer, 0, headBytesNeeded);

            int i;
            int halfHeadBytes = headBytesNeeded / 2;
            byte[] search = new byte[] { (byte)'%', (byte)'%', (byte)'E', (byte)'O', (byte)'F' };
            for (i = 0; i < 10000; i++)
            {
                Array.Copy(SharedBuffer, halfHeadBytes, SharedBuffer, 0, halfHeadBytes);

                disk.Read(SharedBuffer, halfHeadBytes, halfHeadBytes);

                int j = Utilities.IndexOfBytes(SharedBuffer, search, halfHeadBytes - (search.Length + 1), headBytesNeeded);

                if (j >= 0)
                {
                    // A marker at file offset 100 is found at window index 1124 on the first pass,
                    // giving l = 1124 - 1024 + 5 + 1 = 106.
                    l += j - halfHeadBytes + search.Length + 1;
                    break;
                }

                l += halfHeadBytes;
            }
        }
    }
}
