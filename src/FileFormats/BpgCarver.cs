/*
 * Recognizes a picture by four signature bytes and reads a header of six fixed bytes followed by
 * three variable-length integers: width, height and a byte length. The size is the number of bytes
 * read plus that length, capped at 50,000,000. Extract keeps width and height as attributes, while
 * Carve stores size, width and height in the record.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
    public class BpgCarver : Carver
    {
        private const int MaxFileSize = 50000000;

        public BpgCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936(), StringTable.CachedText1005()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;
            if (data[0] == 66 && data[1] == 80 && data[2] == 71 && data[3] == 251)
            {
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            thumbnail = null;
            status = ExtractStatus.None;
            long fileSize = 0;
            int width = 0, height = 0;
            string localTitle = StringTable.CachedText15();
            ExamineFile(readFileObject, ref fileSize, ref width, ref height, attribs, ref localTitle, true);
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            using (SliceStream diskstream = new SliceStream(disk, record.Id))
            {
                // Width goes to record.Index and height to record.Length.
                ExamineFile(diskstream, ref record.FileSize, ref record.Index, ref record.Length, new MetadataSink(), ref record.Name, false);
            }
        }

        /// <summary>
        /// decode a variable-length integer stored with 7 bits per byte, most significant bits first
        /// </summary>
        /// <param name="readFileObject">the stream to read from</param>
        /// <param name="realFileSize">counter of bytes read, increased for each byte</param>
        /// <returns>the decoded integer</returns>
        private int SwfDecodeInt(Stream readFileObject, ref long realFileSize)
        {
            int ret = 0;
            int count = 0;

            do
            {
                // Each byte contributes its low 7 bits after the value so far is shifted left by
                // 7. The bytes 0x81 0x00 give 1, then 1 << 7 | 0 = 128, and add 2 to realFileSize.
                int nextByte = readFileObject.ReadByte();
                realFileSize++;
                ret <<= 7;
                ret |= nextByte & 0x7f;
                // A clear high bit marks the last byte of the integer.
                if ((nextByte & 0x80) == 0)
                    break;
                count += 7;	// next byte will be shifted by 7 bits
            }
            while (count < 32);	// stop after 5 bytes (32 bits)

            return ret;
        }

        public void ExamineFile(Stream readFileObject,
            ref long realFileSize, ref int width, ref int height, MetadataSink attribs, ref string title, bool quickMode)
        {
            realFileSize = 0;
            readFileObject.Read(Carver.SharedBuffer, 0, 6);
            // The six fixed bytes, signature included, are counted.
            realFileSize += 6;

            width = SwfDecodeInt(readFileObject, ref realFileSize);
            height = SwfDecodeInt(readFileObject, ref realFileSize);

            int rectangleLengthBytes = SwfDecodeInt(readFileObject, ref realFileSize);
            // The third value is added as a byte count without reading those bytes; with 1-byte
            // width, height and length values and a length of 200, the size is 6 + 3 + 200 = 209.
            realFileSize += rectangleLengthBytes;


            if (realFileSize > 50000000)
            {
                realFileSize = 50000000;
            }

            attribs.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
            attribs.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());

        }
    }
}
