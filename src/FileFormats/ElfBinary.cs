/*
 * Identifies ELF binaries and works out how long a carved one is from its headers alone. Detect
 * checks the four-byte magic and picks one of three registered formats from the e_type field, read
 * in the byte order that byte 5 names. Carve passes the record's start offset to ProcessInner.
 * ProcessInner re-reads 256 header bytes into the shared buffer and records word size and byte
 * order as metadata. It sets FileSize to the furthest end of the program-header table, the
 * section-header table or, when there is no section table, any segment. Extract produces no
 * preview or metadata.
 */
using System;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class ElfBinary : Carver
    {
        public ElfBinary()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true,
                StringTable.CachedText1154(), StringTable.CachedText1155()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true,
                StringTable.CachedText1154(), StringTable.CachedText1156()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true,
                StringTable.CachedText1154(), StringTable.CachedText1157()));
        }

        /* Notes about ELF file format
         * ELF File start with signature "\x7fELF"
         */
        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // Search ELF file format
            if ((headerBuffer[0] == 0x7f) && (headerBuffer[1] == 'E') && (headerBuffer[2] == 'L') && (headerBuffer[3] == 'F'))
            {
                fi = Formats()[0];
                // Byte 5 is the data encoding: 2 means big-endian, and any other value is read as
                // little-endian.
                Boolean bigEndian = (headerBuffer[5] == 2);

                int index = 16;

                // e_type sits at offset 16 in both 32- and 64-bit headers, so no word-size check
                // is needed before reading it.
                UInt16 fileType = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(headerBuffer, index)) :
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(headerBuffer, index));

                // The ELF standard gives 3 to shared objects and 4 to core files; these select the
                // second and third formats, and every other type keeps the first.
                if (fileType == 3)
                {
                    fi = Formats()[1];
                }
                else if (fileType == 4)
                {
                    fi = Formats()[2];
                }
            }

            return fi;
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage, ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink metadata, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            ProcessInner(record.Id, disk, null, ref record.FileSize, new MetadataSink());
        }

        private void ProcessInner(Int64 positionStream, DiskStream disk, System.IO.Stream streamIn, ref Int64 endFile, MetadataSink metadata)
        {
            // Rewinding by the 256 bytes just read puts the position back at the record start, and
            // the later Advance by e_phoff counts from there.
            disk.Seek(positionStream);
            disk.Read(SharedBuffer, 0, 256);
            disk.Rewind(256);
            // endFile starts at zero, and each table or segment end below replaces it only when it
            // begins or ends past the current value.
            endFile = 0;

            // Byte 4 is the class: 2 selects the 64-bit layout below, and 1 or any other value
            // takes the 32-bit one.
            Boolean is64Bit = (SharedBuffer[4] == 2);
            Boolean bigEndian = (SharedBuffer[5] == 2);

            int index = 16;

            // Class and encoding each get one of three labels: one for 1, one for 2, and a third
            // for any other value.
            metadata.Add3(StringTable.CachedText1158(), (SharedBuffer[4] == 1) ? StringTable.CachedText1161() : ((SharedBuffer[4] == 2) ? StringTable.CachedText1160() : StringTable.CachedText1159()));
            metadata.Add3(StringTable.CachedText898(), (SharedBuffer[5] == 1) ? StringTable.CachedText1163() : (SharedBuffer[5] == 2) ? StringTable.CachedText1162() : StringTable.CachedText1159());

            UInt64 e_phoff = 0;
            UInt64 e_shoff = 0;

            index += 2;     // e_type
            index += 2;     // e_machine
            index += 4;     // e_version

            // In 64-bit files e_phoff is at 32 and e_shoff at 40, with the four 16-bit sizes and
            // counts at 54 to 60. In 32-bit files they are at 28 and 32, with the sizes and counts
            // at 42 to 48.
            if (is64Bit)
            {
                index += 8;     // e_entry

                e_phoff = bigEndian ? Utilities.ToBigEndian64(BitConverter.ToUInt64(SharedBuffer, index)) : Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, index));
                index += 8;

                e_shoff = bigEndian ? Utilities.ToBigEndian64(BitConverter.ToUInt64(SharedBuffer, index)) : Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, index));
                index += 8;
            }
            else
            {
                index += 4;     // e_entry

                e_phoff = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, index)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                index += 4;

                e_shoff = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, index)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                index += 4;
            }

            index += 4;     // e_flags
            index += 2;     // e_ehsize

            UInt16 e_phentsize = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, index)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, index));
            index += 2;

            UInt16 e_phnum = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, index)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, index));
            index += 2;

            UInt16 e_shentsize = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, index)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, index));
            index += 2;

            UInt16 e_shnum = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, index)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, index));
            index += 2;

            //ELF File size
            if ((Int64)e_phoff > endFile)
            {
                // For example, a 64-bit file with e_phoff 64, e_phentsize 56 and e_phnum 9 gets
                // endFile 64 + 504 = 568.
                endFile = (Int64)e_phoff + (e_phentsize * e_phnum);
            }

            if ((Int64)e_shoff > endFile)
            {
                // With e_shoff 10000, e_shentsize 64 and e_shnum 30 the end becomes 10000 + 1920 =
                // 11920; a zero e_shoff never passes this test.
                endFile = (Int64)e_shoff + (e_shentsize * e_shnum);
            }

            // Segments are walked only when there is no section table, a program table exists, and
            // one entry fits in the shared buffer that the reads below reuse.
            if ((e_shoff == 0) && (e_phoff > 0) && (e_phentsize <= SharedBuffer.Length))
            {
                // Moves from the record start to the program-header table; each Read in the loop
                // then takes the next entry in turn.
                disk.Advance((Int64)e_phoff);

                UInt64 p_offset = 0;
                UInt64 p_filesz = 0;

                for (int i = 0; i < e_phnum; i++)
                {
                    disk.Read(SharedBuffer, 0, e_phentsize);

                    // p_offset and p_filesz sit at 4 and 16 in a 32-bit entry and at 8 and 32 in a
                    // 64-bit one, in the byte order found above.
                    if (!is64Bit)
                    {
                        p_offset = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 4)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 4));
                        p_filesz = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 16)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 16));
                    }
                    else
                    {
                        p_offset = bigEndian ? Utilities.ToBigEndian64(BitConverter.ToUInt64(SharedBuffer, 8)) : Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, 8));
                        p_filesz = bigEndian ? Utilities.ToBigEndian64(BitConverter.ToUInt64(SharedBuffer, 32)) : Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, 32));
                    }
                    // Only a segment ending past the current extent moves the end, to that
                    // segment's end.
                    if ((Int64)(p_offset + p_filesz) > endFile)
                        endFile = (Int64)(p_offset + p_filesz);
                }
            }
        }
    }
}
