/*
 * Recognizes a file by four signature bytes and bytes 4 and 5, then sizes it by walking chunks
 * after an 8-byte header. Each chunk is a 12-byte header, made of a 4-byte ASCII type and a
 * big-endian 64-bit length, followed by its body. The walk continues only while the type is in
 * chunkTypes. Extract yields no attributes.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
    public class ListHostControl : Carver
    {
        /// <summary>
        /// Chunk types the walk accepts; any other type ends it.
        /// </summary>
        private string[] chunkTypes = new string[] { StringTable.CachedText1007(), StringTable.CachedText1008(), StringTable.CachedText1009(), StringTable.CachedText1010(), StringTable.CachedText1011(), StringTable.CachedText1012(), StringTable.CachedText1013(), StringTable.CachedText1014(), StringTable.CachedText1015(), StringTable.CachedText1016(), StringTable.CachedText1017(), StringTable.CachedText1018(), StringTable.CachedText1019(), StringTable.CachedText1020(), StringTable.CachedText1021(), StringTable.CachedText1022(), StringTable.CachedText1023(), StringTable.CachedText1024(), StringTable.CachedText1025() };

        public ListHostControl()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText966(), StringTable.CachedText1026()));
        }

        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            FormatDefinition format = null;
            if (data[0] == 0x63 && data[1] == 0x61 && data[2] == 0x66 && data[3] == 0x66 && data[4] == 0x00 && data[5] == 0x01)
            {
                format = Formats()[0];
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
            record.FileSize = 0;
            disk.Seek(record.Id);
            disk.Read(Carver.SharedBuffer, 0, 8);
            record.FileSize += 8;

            // walk the chunks as long as they are of a known type
            while (true)
            {
                disk.Read(Carver.SharedBuffer, 0, 12);
                string chunkType = Encoding.ASCII.GetString(Carver.SharedBuffer, 0, 4);
                bool knownType = false;
                for (int i = 0; i < chunkTypes.Length; i++)
                {
                    if (chunkType.Equals(chunkTypes[i]))
                    {
                        knownType = true;
                        break;
                    }
                }
                if (!knownType)
                {
                    // The unknown chunk's header has been read but is not counted.
                    break;
                }

                long chunkSize = Utilities.Low60Bits(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, 4)));
                // A length of zero or less also ends the walk.
                if (chunkSize <= 0)
                {
                    break;
                }
                record.FileSize += 12;
                // Header and body are both counted: an 8-byte file header, a chunk with 100 body
                // bytes and one with 4000 give 8 + 112 + 4012 = 4132.
                record.FileSize += chunkSize;
                disk.Advance(chunkSize);
            }
        }
    }
}
