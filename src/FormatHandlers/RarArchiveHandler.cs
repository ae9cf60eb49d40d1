/*
 * Recognises one archive format by a seven-byte signature. It measures a candidate by walking its
 * chain of blocks from the start, summing each block's length until a terminating block or an
 * unrecognised header. Extract produces nothing.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;
namespace FormatHandlers
{
    public class RarArchiveHandler : Carver
    {
        public RarArchiveHandler() : base()
        {
            FormatDefinition filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Other,
    true, StringTable.CachedText930(), StringTable.CachedText1504()
    );
            Formats().Add(filetype);
        }

        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            if ((headerbytes[0] == 0x52) && (headerbytes[1] == 0x61) && (headerbytes[2] == 0x72)
                && (headerbytes[3] == 0x21) && (headerbytes[4] == 0x1A) && (headerbytes[5] == 0x07)
                && (headerbytes[6] == 0x00))
                filetype = Formats()[0];

            return filetype;
        }

        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;
            resolution = ExtractStatus.None;
        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            Int64 blockLen;
            UInt16 blockID;
            byte blockType;
            UInt16 blockFlags;
            UInt32 longBlockLen;

            // Counting starts at dataRun.Id, so the signature itself is parsed as the first block
            // header; its third byte 0x72 lies in the accepted type range.
            dataRun.FileSize = 0;
            imagefile.Seek(dataRun.Id);

            while (true)
            {
                // Header layout is a 2-byte ID, 1-byte type, 2-byte flags and 2-byte size; c
                // tracks how many header bytes have been consumed.
                imagefile.Read(SharedBuffer, 0, 7); // minimum size of a block

                int c = 0;
                blockID = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, c));
                c += 2;
                blockType = SharedBuffer[c++];
                blockFlags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, c));
                c += 2;

                blockLen = 0;
                UInt16 firstBlockLen = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, c));
                c += 2;
                blockLen += firstBlockLen;

                // The terminating block adds only its 7 header bytes and returns, while a type
                // outside 0x72..0x78 ends the walk without being counted.
                if ((blockType == 0x7B) && (blockID == 0x3DC4))
                {
                    dataRun.FileSize += 7;
                    return;
                }

                if ((blockType < 0x72) || (blockType > 0x78))
                    break;

                // Flag bit 0x8000 adds a 4-byte extra length, which brings the consumed header
                // bytes to 11.
                if ((blockFlags & 0x8000) != 0)
                {
                    imagefile.Read(SharedBuffer, 0, 4);
                    longBlockLen = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 0));
                    c += 4;
                    blockLen += longBlockLen;
                }

                if (blockLen <= 0)
                    break;

                // Example: size field 13 with no flag adds 13 and skips 6 more bytes; size field
                // 20 with extra length 1000 adds 1020 and skips 1009.
                dataRun.FileSize += blockLen;
                // the header bytes already read are part of the block, so skip only the rest
                imagefile.Advance(blockLen - c);
            }
        }
    }
}
