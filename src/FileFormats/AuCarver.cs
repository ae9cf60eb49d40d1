/*
 * Recognizes a file by four signature bytes and reads its big-endian header. The sum of the 32-bit
 * values at bytes 4 and 8 becomes the file size, the values at 16 and 20 become count attributes,
 * and the value at 12 is named through ToVkCodec. Extract and Carve both call ExamineFile; Extract
 * keeps only the attributes and Carve keeps only the size.
 */
using System;
using System.IO;
using Core;
using App;
using App.Resources;
using System.Drawing;

namespace FileFormats
{
    public class AuCarver : Carver
    {
        public AuCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText966(), StringTable.CachedText967()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;
            // Bytes 4 and 5 must also be zero, which limits the big-endian value at byte 4 to
            // below 65536.
            if (data[0] == 0x2E && data[1] == 0x73 && data[2] == 0x6E && data[3] == 0x64 &&
                    data[4] == 0x00 && data[5] == 0x00)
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
            // The size is computed but discarded; only the attributes reach the caller.
            ExamineFile(readFileObject, ref fileSize, attribs);
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            using (SliceStream diskstream = new SliceStream(disk, record.Id))
            {

                ExamineFile(diskstream, ref record.FileSize, new MetadataSink());

            }
        }

        /// <summary>
        /// Maps codes 1 to 13, 18 to 21 and 23 to 27 to fixed string-table entries. Every other
        /// value, including 0, 14 to 17, 22 and negatives, falls back to CachedText801.
        /// </summary>
        public string ToVkCodec(int in_CodecType)
        {
            if (in_CodecType == 1)
            {
                return StringTable.CachedText968();
            }
            else if (in_CodecType == 2)
            {
                return StringTable.CachedText969();
            }
            else if (in_CodecType == 3)
            {
                return StringTable.CachedText970();
            }
            else if (in_CodecType == 4)
            {
                return StringTable.CachedText971();
            }
            else if (in_CodecType == 5)
            {
                return StringTable.CachedText972();
            }
            else if (in_CodecType == 6)
            {
                return StringTable.CachedText973();
            }
            else if (in_CodecType == 7)
            {
                return StringTable.CachedText974();
            }
            else if (in_CodecType == 8)
            {
                return StringTable.CachedText975();
            }
            else if (in_CodecType == 9)
            {
                return StringTable.CachedText976();
            }
            else if (in_CodecType == 10)
            {
                return StringTable.CachedText977();
            }
            else if (in_CodecType == 11)
            {
                return StringTable.CachedText978();
            }
            else if (in_CodecType == 12)
            {
                return StringTable.CachedText979();
            }
            else if (in_CodecType == 13)
            {
                return StringTable.CachedText980();
            }
            else if (in_CodecType == 18)
            {
                return StringTable.CachedText981();
            }
            else if (in_CodecType == 19)
            {
                return StringTable.CachedText982();
            }
            else if (in_CodecType == 20)
            {
                return StringTable.CachedText983();
            }
            else if (in_CodecType == 21)
            {
                return StringTable.CachedText984();
            }
            else if (in_CodecType == 23)
            {
                return StringTable.CachedText985();
            }
            else if (in_CodecType == 24)
            {
                return StringTable.CachedText986();
            }
            else if (in_CodecType == 25)
            {
                return StringTable.CachedText987();
            }
            else if (in_CodecType == 26)
            {
                return StringTable.CachedText988();
            }
            else if (in_CodecType == 27)
            {
                return StringTable.CachedText989();
            }
            return StringTable.CachedText801();
        }

        public void ExamineFile(Stream readFileObject, ref long realFileSize, MetadataSink attribs)
        {
            // An empty or exhausted stream leaves realFileSize untouched and adds no attributes.
            if (readFileObject.Position >= readFileObject.Length)
            {
                return;
            }
            // Reads 48 bytes, but only bytes 4 to 23 are decoded.
            readFileObject.Read(Carver.SharedBuffer, 0, 48);

            int offset = 4; // skip ID

            // Both values are unsigned 32-bit and are summed in a long, so the total cannot
            // overflow; 24 and 100,000 give 100,024.
            realFileSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
            offset += 4;
            realFileSize += Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
            offset += 4;

            uint flags = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
            offset += 4;
            uint framesTotal = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
            offset += 4;

            uint streamsCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
            offset += 4;

            attribs.Add3(Localizer.Translate(StringTable.CachedText990()), streamsCount.ToString());
            attribs.Add3(Localizer.Translate(StringTable.CachedText991()), framesTotal.ToString());
            // The value at byte 12 is cast to int, so anything above int.MaxValue becomes negative
            // and maps to the fallback name.
            attribs.Add3(StringTable.CachedText898(), ToVkCodec((int)flags));
        }
    }
}
