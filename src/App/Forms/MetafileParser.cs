/*
 * Recognises picture data by three header signatures and derives a carved length from fields in
 * whichever header matched. During extraction it also stores a description string as metadata and
 * decodes the stream into a Bitmap. Detect and ReadMetafileHeader test the same three signatures
 * in the same order: the first maps to format 0 and the other two both map to format 1. If one
 * list is changed without the other, Carve would size a record by different rules from those that
 * detected it. Carve and Extract both rely on ReadMetafileHeader, which overwrites SharedBuffer on
 * each call.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class MetafileParser : Carver
    {
        public MetafileParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1109(), StringTable.CachedText2068()));
            Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1109(), StringTable.CachedText2069()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;
            // The third branch accepts byte 5 only in the range 3 to 8.
            if (buffer[0] == 1 && buffer[1] == 0 && buffer[40] == 32 && buffer[41] == 69 && buffer[42] == 77 && buffer[43] == 70)
            {
                ret = Formats()[0];
            }
            else if (buffer[0] == 215 && buffer[1] == 205 && buffer[2] == 198 && buffer[3] == 154 && buffer[22] == 1 && buffer[23] == 0)
            {
                ret = Formats()[1];
            }
            else if (buffer[0] == 1 && buffer[1] == 0 && buffer[2] == 9 && buffer[3] == 0 && buffer[5] < 9 && buffer[5] > 2 && buffer[16] == 0 && buffer[17] == 0)
            {
                ret = Formats()[1];
            }
            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            img = null;
            status = ExtractStatus.Other;
            if (!scanOnly)
            {
                long length = 0;
                ReadMetafileHeader(stream, ref length, metadata);
            }
            // Rewinds because ReadMetafileHeader has moved the stream. When scanOnly is true the
            // header is skipped, but the whole stream is still decoded from its start.
            stream.Seek(0, SeekOrigin.Begin);
            // The Bitmap constructor throws on data it cannot decode, and in that case img stays
            // null.
            img = new Bitmap(stream);
        }

        public override void Carve(DiskStream stream, RecordSnapshot record)
        {
            using (SliceStream slice = new SliceStream(stream, record.Id))
            {
                // The fresh MetadataSink discards the description, since carving only needs the
                // length, which is written straight into record.FileSize.
                ReadMetafileHeader(slice, ref record.FileSize, new MetadataSink());
            }
        }

        /// <summary>
        /// Reads an 88-byte header into SharedBuffer and sets length according to whichever
        /// signature matches. A failed bound check returns early, leaving length as it was at that
        /// point. Only the first signature also yields a description for metadata.
        /// </summary>
        public void ReadMetafileHeader(Stream stream, ref long length, MetadataSink metadata)
        {
            if (stream.Position >= stream.Length)
            {
                return;
            }
            stream.Read(SharedBuffer, 0, 88);
            if (SharedBuffer[0] == 1 && SharedBuffer[1] == 0 && SharedBuffer[40] == 32 && SharedBuffer[41] == 69 && SharedBuffer[42] == 77 && SharedBuffer[43] == 70)
            {
                // The 32-bit value at byte 4 must lie between 9 and 65536 inclusive; otherwise
                // nothing is set.
                int headerSize = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 4));
                if (headerSize > 65536)
                {
                    return;
                }
                if (headerSize <= 8)
                {
                    return;
                }
                // length is assigned before the description checks, so a later early return still
                // leaves the carved size set.
                length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 48));
                // The count at byte 60 is doubled because the description is decoded as UTF-16, at
                // two bytes per unit.
                uint descriptionLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 60)) * 2u;
                // The 88 bytes already read are subtracted from the offset at byte 64 to get the
                // forward skip. An offset below 88 makes the unsigned subtraction wrap past 65536,
                // so the next check returns.
                uint descriptionSkip = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 64)) - 88u;
                if (descriptionSkip > 65536u)
                {
                    return;
                }
                if (descriptionLength > 65536u)
                {
                    return;
                }
                if (descriptionSkip > 0u)
                {
                    if (stream.Position >= stream.Length)
                    {
                        return;
                    }
                    stream.Seek(descriptionSkip, SeekOrigin.Current);
                }
                if (stream.Position >= stream.Length)
                {
                    return;
                }
                // After the skip, the description bytes are read from the current position and
                // overwrite the start of SharedBuffer.
                stream.Read(SharedBuffer, 0, (int)descriptionLength);
                string description = Encoding.Unicode.GetString(SharedBuffer, 0, (int)descriptionLength);
                description = description.Replace(StringTable.CachedText22(), StringTable.CachedText89());
                metadata.Add3(StringTable.CachedText2070(), description);
                return;
            }
            if (SharedBuffer[0] == 215 && SharedBuffer[1] == 205 && SharedBuffer[2] == 198 && SharedBuffer[3] == 154 && SharedBuffer[22] == 1 && SharedBuffer[23] == 0)
            {
                // The length is 40 plus twice the 32-bit value at byte 28, so a value of 100 gives
                // 240.
                length = 40u + Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 28)) * 2u;
                return;
            }
            if (SharedBuffer[0] == 1 && SharedBuffer[1] == 0 && SharedBuffer[2] == 9 && SharedBuffer[3] == 0 && SharedBuffer[5] > 2 && SharedBuffer[5] < 9 && SharedBuffer[16] == 0 && SharedBuffer[17] == 0)
            {
                // The length is 18 plus twice the 32-bit value at byte 6, so a value of 1000 gives
                // 2018.
                length = 18u + Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 6)) * 2u;
            }
        }
    }
}
