/*
 * Recognizes a file by a three-byte pattern at bytes 12 to 14, where the position of the zero byte
 * decides the byte order. It then requires the 32-bit value at byte 16, read in that order, to lie
 * between 8 and 11. With a disk, it scans up to 2,097,152 bytes from the match for tagNames and
 * picks the second format when at least minTagCount distinct tags appear. Carve sets the size to 0
 * and Extract yields no attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core;
using App;
using App.Resources;
using System.Drawing;

namespace FileFormats
{
    public class RiffCarver : Carver
    {
        private string[] tagNames = new string[] { StringTable.CachedText992(), StringTable.CachedText993(), StringTable.CachedText994(), StringTable.CachedText995(), StringTable.CachedText996() };
        private int minTagCount = 3; // number of found tags from which the second format is chosen

        public RiffCarver()
        {
            // add file types supported by this wrapper
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, false, StringTable.CachedText997(), StringTable.CachedText998()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, false, StringTable.CachedText997(), StringTable.CachedText999()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;

            UInt32 sizeFromHeader = 0;
            // A zero at byte 15 with the pattern in ascending order selects little-endian; a zero
            // at byte 12 with the pattern reversed selects big-endian.
            if (data[15] == 0)
            {
                if ((data[12] == 0x62 && data[13] == 0x31 && data[14] == 0x05) ||
                    (data[12] == 0x61 && data[13] == 0x15 && data[14] == 0x06) ||
                    (data[12] == 0x53 && data[13] == 0x22 && data[14] == 0x04))
                {
                    sizeFromHeader = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, 16));
                }
            }
            else if (data[12] == 0x00)
            {
                if ((data[15] == 0x62 && data[14] == 0x31 && data[13] == 0x05) ||
                    (data[15] == 0x61 && data[14] == 0x15 && data[13] == 0x06) ||
                    (data[15] == 0x53 && data[14] == 0x22 && data[13] == 0x04))
                {
                    sizeFromHeader = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, 16));
                }
            }

            // Any other value, including 0 when no pattern matched, means no match.
            if (sizeFromHeader >= 8 && sizeFromHeader <= 11)
            {
                format = Formats()[0];
                if (f != null)
                {
                    try
                    {
                        // Any exception from the scan is swallowed, leaving the first format.
                        if (ExamineFile(f, offset).Count >= minTagCount)
                        {
                            format = Formats()[1];
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return format;
        }

        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            status = ExtractStatus.None;
            thumbnail = null;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            record.FileSize = 0;
        }

        /**
         * Examine the container and return a list of found tags
         * @param d Disk object
         * @param offset Where the header starts
         * @return List of tags, or empty list
         */
        public List<string> ExamineFile(DiskStream d, long offset)
        {
            List<string> tags = new List<string>();
            // The 2048-byte window uses the first 2048 bytes of the shared buffer.
            int realBuffSize = 2048;
            // Clearing makes the first pass compare against zeros in the lower half instead of
            // stale data.
            Array.Clear(Carver.SharedBuffer, 0, realBuffSize);
            int halfBuffSize = realBuffSize / 2;
            d.Seek(offset);

            // scan through the buffer and look for the tags (try not to miss them)
            for (int i = 0; i < 2048; i++)
            {
                // Each pass slides the newer half down and reads 1024 new bytes into the upper
                // half, so 2048 passes cover at most 2,097,152 bytes from offset.
                Array.Copy(Carver.SharedBuffer, halfBuffSize, Carver.SharedBuffer, 0, halfBuffSize);
                d.Read(Carver.SharedBuffer, halfBuffSize, halfBuffSize);

                // The search starts tag.Length + 1 bytes before the boundary between the halves,
                // so a tag split across two reads is still found.
                foreach (string tag in tagNames)
                {
                    // check to see if bytes are found in the 2k buffer
                    if (Utilities.IndexOfAscii(Carver.SharedBuffer, tag, halfBuffSize - tag.Length - 1, realBuffSize) >= 0)
                    {
                        // Each tag is counted once, so the result holds at most five entries.
                        if (!tags.Contains(tag))
                        {
                            tags.Add(tag);
                        }
                    }
                }
            }
            return tags;
        }
    }
}
