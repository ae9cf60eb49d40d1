/*
 * Recognises one document format by a single byte followed by three letters. Its carved size comes
 * from a 32-bit header field, and extraction yields a text preview in foldername.
 */
using System;
using System.IO;
using System.Drawing;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class WordPerfectParser : Carver
    {
        public WordPerfectParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2071()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;
            if (buffer[0] == 255 && buffer[1] == 'W' && buffer[2] == 'P' && buffer[3] == 'C')
            {
                ret = Formats()[0];
            }
            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            img = null;
            status = ExtractStatus.Text;
            foldername = Utilities.ReadStreamPreview(stream, 65535);
        }

        public override void Carve(DiskStream stream, RecordSnapshot record)
        {
            stream.Seek(record.Id);
            stream.Read(SharedBuffer, 0, 32);
            // The 32-bit value at byte 20 is taken as the total size. It is then capped at
            // 50000000 bytes, so a value of 60000000 carves 50000000.
            record.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 20));
            if (record.FileSize > 50000000L)
            {
                record.FileSize = 50000000L;
            }
        }
    }
}
