/*
 * Recognises one picture format by a handful of fixed header bytes. When carving, it measures a
 * candidate by walking its chain of signed blocks from the 36-byte file header onward, summing
 * header and block sizes. Extract produces no preview or metadata.
 */
using System;
using System.IO;
using System.Drawing;
using Core;
using App;
using App.Resources;
namespace FormatHandlers
{
    public class BackupFormatHandler : Carver
    {
        public BackupFormatHandler() : base()
        {
            FormatDefinition filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText936(), StringTable.CachedText1499()
    );
            Formats().Add(filetype);
        }
        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            // Bytes 36..38 are the same three values Carve requires at the start of every block
            // header, so the first block begins right after the 36-byte file header.
            if ((headerbytes[0] == 0x50) && (headerbytes[6] == 0x53) && (headerbytes[11] == 0x50)
              && (headerbytes[36] == 0x7E) && (headerbytes[37] == 0x42) && (headerbytes[38] == 0x4B))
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
            Int32 numLayers;

            imagefile.Seek(dataRun.Id);
            imagefile.Read(SharedBuffer, 0, 36);
            dataRun.FileSize = 36;
            // The word at offset 32 selects the block header layout. Below 4, headers are 14 bytes
            // with the size at offset 10; otherwise they are 10 bytes with the size at offset 6.
            numLayers = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 32));
            int channels = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 34));

            while (true)
            {
                if (numLayers < 4)
                    imagefile.Read(SharedBuffer, 0, 14);
                else
                    imagefile.Read(SharedBuffer, 0, 10);

                // A header without the three signature bytes ends the walk, and its bytes are not
                // counted. Example: numLayers 3 and one 100-byte block leave FileSize at 36 + 14 +
                // 100 = 150.
                if ((SharedBuffer[0] != 126) || (SharedBuffer[1] != 66) || (SharedBuffer[2] != 75))
                    break;

                if (numLayers < 4)
                    dataRun.FileSize += 14;
                else
                    dataRun.FileSize += 10;

                ushort blockType = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 4));
                uint blockSize;
                if (numLayers < 4)
                    blockSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 10));
                else
                    blockSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 6));

                // An oversized block ends the walk with its header counted but not its size.
                if (blockSize > 50000000)
                    break;

                dataRun.FileSize += blockSize;

                if (blockType == 0) // tile or thumbnail block
                {
                    // A tile larger than the 4096 bytes loaded here ends the walk after its size
                    // has already been added.
                    if (blockSize > 4096)
                        break;

                    imagefile.Read(SharedBuffer, 0, (Int32)blockSize);

                    // the first 8 bytes of the tile block are the dimensions of the tile
                    dataRun.Index = (Int32)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 0));
                    dataRun.Length = (Int32)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 4));
                }
                else // non-tile block
                    imagefile.Advance(blockSize);
            }
        }
    }
}
