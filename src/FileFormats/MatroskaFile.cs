/*
 * Recognises EBML-based media files by their magic bytes and a document-type text, and sizes them
 * from the Segment element. Carve finds the Segment ID in the first 256 bytes and decodes the
 * variable-length size that follows it with GetFieldSize. It then sets the file size to the end of
 * that Segment. Extract produces nothing.
 */
using System;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class MatroskaFile : Carver
    {

        public MatroskaFile()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true,
                StringTable.CachedText953(), StringTable.CachedText1150()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true,
                StringTable.CachedText953(), StringTable.CachedText1151()));
            
        }

        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // EBML header: { 0x1A 0x45 0xDF 0xA3 }, the document type then decides the format
            if ((headerBuffer[0] == 0x1a) && (headerBuffer[1] == 0x45) && (headerBuffer[2] == 0xDF) && (headerBuffer[3] == 0xA3))
            {
                // The first test searches the whole header buffer and takes priority over the
                // second, which looks only in the first 64 bytes. A match at position 0 does not
                // count, and no match leaves null.
                if (Utilities.IndexOfAscii(headerBuffer, StringTable.CachedText1152(), 0, headerBuffer.Length) > 0)
                {
                    fi = Formats()[0];
                }
                else if (Utilities.IndexOfAscii(headerBuffer, StringTable.CachedText469(), 0, 64) > 0)
                {
                    fi = Formats()[1];
                }
            }

            return fi;
        }

        public override String GetFileName(DiskStream disk, RecordBase record)
        {
            return BuildFileName(disk, record, StringTable.CachedText1153());
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage, ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink metadata, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            disk.Seek(record.Id);
            record.FileSize = 0;

            disk.Read(SharedBuffer, 0, 256);

            // Only the first 256 bytes are searched, and with no Segment ID there the file size
            // stays zero.
            System.Int32 indexRet = Utilities.IndexOfBytes(SharedBuffer, new Byte[] { 0x18, 0x53, 0x80, 0x67 }, 0, 256);

            if (indexRet == -1)
            {
                return;
            }

            EbmlVint smz_info = GetFieldSize(SharedBuffer, indexRet + 4);
            if (smz_info.Value == (1L << (7 * smz_info.Length)) - 1)
            {
                // A Segment of unknown size (all data bits set) leaves the length at zero.
                return;
            }
            // For example, an ID at 36 followed by the size bytes 0x42 0x10 decodes to length 2
            // and value 528, so the file size is 36 + 4 + 2 + 528 = 570.
            record.FileSize = indexRet + 4 + smz_info.Length + smz_info.Value;
        }

        /// <summary>
        /// Counts the zero bits ahead of the first set bit in the first byte, and the total length
        /// is one more than that count. It masks the marker bit off and appends each following
        /// byte. For 0x42 0x10 the set bit is bit 6, so the length is 2 and the value is (0x42
        /// &amp; 63) &lt;&lt; 8 + 0x10 = 528.
        /// </summary>
        private EbmlVint GetFieldSize(Byte[] headerBuffer, Int32 index)
        {
            // marker[i] keeps only the bits below bit i, which is 2 to the power i, minus 1.
            Int32[] marker = new Int32[] { 0, 1, 3, 7, 15, 31, 63, 127 };
            EbmlVint ret = new EbmlVint();
            Int32 byteCount = 0;

            ret.Length = 1;

            //Get the dimension
            int i = 7;
            for (; i >= 0; i--)
            {
                if ((headerBuffer[index] & (1 << i)) != 0) break;
                ++byteCount;
                ++ret.Length;
            }

            ret.Value = headerBuffer[index] & marker[i];

            //Combine bytes
            for (int j = 0; j < byteCount; j++)
            {
                ++index;
                ret.Value = ret.Value << 8;
                ret.Value += headerBuffer[index];
            }

            return ret;
        }

        private struct EbmlVint
        {
            /// <summary>
            /// Length is the encoded byte count including the marker byte, and Value is the decoded
            /// number.
            /// </summary>
            public Int32 Length;
            public Int64 Value;
        }
    }
}
