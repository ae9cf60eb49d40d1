/*
 * Recognises text files whose early line break is followed by a four-letter section keyword. Carve
 * finds their end by scanning forward for a four-byte end marker. It slides a 2048-byte window
 * over the disk in 1024-byte steps and stops at the first marker or after 8192 steps.
 */
using System;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class SectionedText : Carver
    {
        /// <summary>
        /// The window size within the shared buffer: the upper half takes each new read and the
        /// lower half keeps the previous one.
        /// </summary>
        private Int32 bufferSize = 2048;

        public SectionedText()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true,
                StringTable.CachedText1109(), StringTable.CachedText1149()));
            
        }

        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // A line end within the first bytes, followed by "SECT" and another line end

            Int32 i =2;
            // Looks for a line feed at offsets 2 to 7; if none is found, i ends at 8.
            for(; i<8; i++)
                if (headerBuffer[i] == (byte)0xa)//check if any of the first bytes are a "\n" character
                    break;
            // A line feed at 7 is rejected, so the keyword is checked only after breaks at 2 to 6.
            // For example, a break at 3 needs the keyword at 4 to 7 and a CR or LF at 11.
            if (i<7 &&//if one was found
                headerBuffer[i+1]==(byte)'S' &&
                headerBuffer[i+2]==(byte)'E' &&
                headerBuffer[i+3]==(byte)'C' &&
                headerBuffer[i+4]==(byte)'T')
                if(headerBuffer[i+8]==(byte)0xA ||//if the ending lineend
                    headerBuffer[i+8]==(byte)0xD)
                    fi = Formats()[0];
            

            return fi;
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage, ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink metadata, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            record.FileSize = 0;
            disk.Seek(record.Id);

            // Zeroing the window stops the first search from matching leftover data in the lower
            // half.
            Array.Clear(SharedBuffer, 0, bufferSize);

            Int32 start = bufferSize / 2;

            Byte[] pattern = new Byte[] { 0xA, 0x45, 0x4F, 0x46 };
            for (int i = 0; i < 8192; i++)
            {
                Array.Copy(SharedBuffer, start, SharedBuffer, 0, start);

                disk.Read(SharedBuffer, start, start);

                // Starting five bytes below the midpoint catches a marker that is split across the
                // previous and new halves.
                int index_end = Utilities.IndexOfBytes(SharedBuffer, pattern, start - (pattern.Length + 1), bufferSize);
                if (index_end >= 0)
                {
                    // The window's upper half begins at the current FileSize, so the marker end's
                    // distance from the midpoint is added. After one 1024-byte miss, a match at
                    // 1500 gives 1024 + 476 + 4 + 2 = 1506, and a match at 1021 gives 1025 + 2.
                    record.FileSize += index_end - start + pattern.Length;
                    //Include more bytes in the end, to include trailing LF and CR
                    record.FileSize += 2;
                    return;
                }
                else
                {
                    // Each pass with no marker adds 1024 bytes, so 8192 misses leave the size at 8
                    // MiB.
                    record.FileSize += start;
                }
            }
        }
    }
}
