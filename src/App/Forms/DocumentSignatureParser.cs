/*
 * Recognises one document format by a fixed six-byte header and sizes a carved record from a
 * 16-bit count stored further into that header. Nothing is decoded on extraction.
 */
using System;
using System.IO;
using System.Drawing;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class DocumentSignatureParser : Carver
    {
        public DocumentSignatureParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2072()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;
            // Either of two leading bytes is accepted. Bytes 1 to 5 must then all match exactly
            // before the single registered format is returned; any other input returns null.
            if (buffer[0] == 49 || buffer[0] == 50)
            {
                if (buffer[1] == 190 && buffer[2] == 0 && buffer[3] == 0 && buffer[4] == 0 && buffer[5] == 171)
                {
                    ret = Formats()[0];
                }
            }
            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            img = null;
            // No image is produced, and the generic Other status is reported.
            status = ExtractStatus.Other;
        }

        public override void Carve(DiskStream stream, RecordSnapshot record)
        {
            stream.Seek(record.Id);
            stream.Read(SharedBuffer, 0, 98);
            // The value at byte 96 counts 128-byte units, so a value of 10 gives a FileSize of
            // 1280 and a value of zero gives an empty record.
            int pageCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 96));
            record.FileSize = pageCount * 128;
        }
    }
}
