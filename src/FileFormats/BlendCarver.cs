/*
 * Recognizes a file by a five-byte signature and two option bytes, then measures it by walking a
 * chain of blocks after a 12-byte header. The walk stops at an end tag, at the end of the stream
 * or past 2,000,000,000 bytes. Byte 7 selects the block header size and byte 8 the byte order of
 * block lengths. Extract adds no attributes; only Carve uses the walk.
 */
using System;
using System.IO;
using System.Text;
using Core;
using App;
using App.Resources;
using System.Drawing;

namespace FileFormats
{
    public class BlendCarver : Carver
    {
        private const long MaxScanSize = 2000000000; // 2 GB
        private string[] blockTags = new string[] { StringTable.CachedText1000(), StringTable.CachedText1001() };

        public BlendCarver()
        {
            // add file types supported by this wrapper
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, StringTable.CachedText936(), StringTable.CachedText1002()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;
            if (data[0] == 0x42 && data[1] == 0x4C && data[2] == 0x45 && data[3] == 0x4E && data[4] == 0x44)
            {
                // Detect accepts the same two values for bytes 7 and 8 that ExamineFile checks.
                if (data[7] == 0x2D || data[7] == 0x5F)
                {
                    if (data[8] == 0x76 || data[8] == 0x56)
                    {
                        format = Formats()[0];
                    }
                }
            }
            return format;
        }

        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            thumbnail = null;
            status = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            using (SliceStream diskstream = new SliceStream(disk, record.Id))
            {
                ExamineFile(diskstream, ref record.FileSize);
            }
        }

        /// <summary>
        /// Examine a file and get the realFileSize
        /// </summary>
        /// <param name="readFileObject">file to examine</param>
        /// <param name="realFileSize">Output: the size of this file, deduced</param>
        public void ExamineFile(Stream readFileObject, ref long realFileSize)
        {
            realFileSize = 0;
            readFileObject.Read(Carver.SharedBuffer, 0, 12);
            bool littleEndianInts = false;
            if (Carver.SharedBuffer[7] == 0x2D)
            {
                littleEndianInts = true;
            }
            else if (Carver.SharedBuffer[7] != 0x5F)
            {
                // An unrecognized byte 7 or byte 8 returns with realFileSize 0, since the 12
                // header bytes are only added after both checks.
                return;
            }
            bool bigEndian = false;
            if (Carver.SharedBuffer[8] == 0x56)
            {
                bigEndian = true;
            }
            else if (Carver.SharedBuffer[8] != 0x76)
            {
                return;
            }
            realFileSize += 12; // the header is 12 bytes long


            // littleEndianInts, set from byte 7, picks a 24-byte or a 20-byte block header.
            int chunkTagSize = littleEndianInts ? 24 : 20;
            while (true)
            {
                if (readFileObject.Position >= readFileObject.Length)
                {
                    break;
                }
                // Block headers start on 4-byte boundaries counted from the file start, so a
                // running size of 30 skips 2 bytes to reach 32. The stream and the counter advance
                // together so they stay in step.
                if ((realFileSize % 4) > 0)
                {
                    // pad to the nearest 4-byte boundary
                    long padSkip = 4 - (realFileSize % 4);
                    readFileObject.Seek(padSkip, SeekOrigin.Current);
                    realFileSize += padSkip;
                }

                // The block header holds a 4-byte tag followed by a 32-bit length of the body that
                // comes after the header.
                readFileObject.Read(Carver.SharedBuffer, 0, chunkTagSize);
                realFileSize += chunkTagSize;

                int offset = 0;


                string tagName = Encoding.ASCII.GetString(Carver.SharedBuffer, offset, 4);
                offset += 4;
                string realTag = tagName.Replace(StringTable.CachedText22(), StringTable.CachedText15());
                long tagSize = (bigEndian) ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                offset += 4;

                // tagSize comes from an unsigned value, so it is never negative; a zero-length
                // body needs no seek.
                if (tagSize > 0)
                {
                    readFileObject.Seek(tagSize, SeekOrigin.Current);
                    realFileSize += tagSize;
                }

                // The end tag's body has already been counted when the walk stops.
                if (realTag == StringTable.CachedText1001())
                {
                    break; // don't go any farther; we're at the end
                }
                // On hitting the limit the method returns with realFileSize still above
                // 2,000,000,000.
                if (realFileSize > 2000000000)
                {
                    return; // somehow this failed...bail out
                }
            }
        }
    }
}
