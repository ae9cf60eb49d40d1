/*
 * Recognizes FLV video files and, when carving, measures a file by walking its header and its
 * chain of tags. Extract only resets its outputs and gathers no metadata. ScanTags reads through
 * SharedBuffer and writes the running length straight into the record's size.
 */
using System;
using System.Drawing;
using System.IO;
using App.Resources;
using Core;

namespace FileFormats
{
    public class FlvCarver : Core.Carver
    {
        public FlvCarver()
        {
            Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1193()));
        }

        public override Core.FormatDefinition Detect(byte[] bytes, Core.DiskStream diskReader, long startpos)
        {
            Core.FormatDefinition format = null;

            // Besides 'FLV', byte 4 may have only bits 0 and 2 set. Byte 3 is not checked.
            if (bytes[0] == 'F' && bytes[1] == 'L' && bytes[2] == 'V' && (bytes[4] & 0xFA) == 0x00)
            {
                //match!
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream ws, ref Image thumbnail, ref string thumbInfo, ref Core.ExtractStatus thumbStatus, Core.MetadataSink properties, bool createThumbnail)
        {
            thumbnail = null;
            thumbStatus = Core.ExtractStatus.None;
        }

        public override void Carve(Core.DiskStream d, App.RecordSnapshot fi)
        {
            using (Core.SliceStream unfragged = new Core.SliceStream(d, fi.Id))
            {
                ScanTags(unfragged, ref fi.FileSize, null);
            }
        }

        /// <summary>
        /// 1. parse header (always 9 bytes)
        /// 2. Skip forward (length of header - 9)
        /// 3. walk the tags while they have a known type of 8, 9 or 18 and the previous tag size matches
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="totalread"></param>
        public void ScanTags(Stream ws, ref long totalread, Core.MetadataSink properties)
        {
            totalread = 0;
            ws.Read(SharedBuffer, 0, 9);
            // Bytes 5 to 8 hold the big-endian header length. It becomes the starting total even
            // when the check below rejects it as smaller than 9.
            int headerSize = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 5));

            totalread += headerSize;

            headerSize -= 9;
            if (headerSize > 0)
            {
                //skip headers if they are there
                ws.Seek(headerSize, SeekOrigin.Current);
            }
            if (headerSize < 0)
            {
                //we don't have a valid header size. This isn't ours
                return;
            }

            uint nextTagSize = 0;

            while (true)
            {
                //4 byte prev tag size, 1 byte tag type, 3 byte data length
                int bytesRead = ws.Read(SharedBuffer, 0, 15);
                if (bytesRead <= 0)
                {
                    break;
                }
                // Zeroing the unread tail keeps stale bytes from an earlier read from being parsed
                // as part of this tag.
                Array.Clear(SharedBuffer, bytesRead, 15 - bytesRead);
                int bufferOffset = 0;

                uint prevTagSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 0));

                bufferOffset += 4;

                // A previous-tag size of 0, as before the first tag, skips the check. Any other
                // value must equal 11 plus the body length of the tag just passed.
                if (prevTagSize > 0)
                {
                    if (prevTagSize != nextTagSize)
                    {
                        break;
                    }
                }

                totalread += 4;

                byte type = SharedBuffer[bufferOffset++];

                //flv tags are 8,9, or 18
                if (type != 8 && type != 9 && type != 18)
                {
                    break;
                }

                int length = SharedBuffer[bufferOffset++] << 16;
                length += SharedBuffer[bufferOffset++] << 8;
                length += SharedBuffer[bufferOffset++];

                // update prev tag size
                nextTagSize = (uint)(length + 11);

                totalread += nextTagSize;
                if (length > 0)
                {
                    ws.Seek(length, SeekOrigin.Current);
                }
            }
        }
    }
}
