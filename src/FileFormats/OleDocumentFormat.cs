/*
 * Recognises compound structured-storage files by a 6-byte signature, works out which document
 * kind they hold from the stream names in their directory, and estimates their length for carving.
 * Detect calls ClassifyDocument when a disk is available, and Carve calls ComputeStreamEnd at the
 * record's offset. Both read the 512-byte header into SharedBuffer and derive the sector size and
 * FAT sector count from it. Later reads are bounded by the header sector plus one sector per
 * possible FAT entry. ClassifyDocument picks its result by index into the list built in the
 * constructor, so the order of registration there matters.
 */
using App;
using App.Resources;
using Core;
using ObriRa.Formats;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace FileFormats
{
    public class OleDocumentFormat : Carver
    {
        /// <summary>
        /// The registration order fixes the indexes used elsewhere. Index 0 is Detect's answer when
        /// no disk is given, indexes 16 and 17 are ClassifyDocument's fallbacks, and only the last
        /// definition uses FormatType.Other.
        /// </summary>
        public OleDocumentFormat()
        {
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1097(), StringTable.CachedText1098()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1099(), StringTable.CachedText1100()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1101(), StringTable.CachedText1102()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1103()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1104()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1101(), StringTable.CachedText1105()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1101(), StringTable.CachedText1106()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1107(), StringTable.CachedText1108()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText1110()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText1111()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText1112()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1107(), StringTable.CachedText1113()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1107(), StringTable.CachedText1114()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText1115()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1116()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1107(), StringTable.CachedText1117()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1118()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText365(), StringTable.CachedText1119()));
        }

        /// <summary>
        /// header needs at least 6 bytes. Returns null when the signature doesn't match, when
        /// ClassifyDocument finds nothing, or when it throws. A thrown exception is logged under
        /// the first definition's name.
        /// </summary>
        public override FormatDefinition Detect(byte[] header, DiskStream disk, long offset)
        {
            FormatDefinition format = null;

            // compound document signature
            if (header[0] == 0xD0 && header[1] == 0xCF && header[2] == 0x11 && header[3] == 0xE0 && header[4] == 0xA1 && header[5] == 0xB1)
            {
                // Without a disk only the signature can be checked, so the first definition is
                // returned.
                if (disk != null)
                {
                    try
                    {
                        format = this.ClassifyDocument(offset, disk);
                    }
                    catch (Exception ex)
                    {
                        Utilities.WriteLog(string.Format(StringTable.CachedText1059(), this.Formats()[0].Name(), offset.ToString(), ex.Message));
                    }
                }
                else
                    format = this.Formats()[0];
            }

            return format;
        }

        /// <summary>
        /// Produces no picture and sets status to None. The description is a text preview of at
        /// most 65535 bytes, and the length is capped before the int cast.
        /// </summary>
        public override void Extract(Stream stream, ref Image picture, ref string description, ref ExtractStatus status, MetadataSink metadata, bool debug)
        {
            picture = null;
            status = ExtractStatus.None;
            description = Utilities.ReadStreamPreview(stream, stream.Length > 65535 ? 65535 : (int)stream.Length);
        }

        /// <summary>
        /// snapshot.Id is used as the start offset. A FileSize of 0 means the header failed
        /// ComputeStreamEnd's checks.
        /// </summary>
        public override void Carve(DiskStream disk, RecordSnapshot snapshot)
        {
            snapshot.FileSize = this.ComputeStreamEnd(snapshot.Id, disk);
        }

        /// <summary>
        /// Returns the estimated byte length of the compound file that starts at offset, or 0 when
        /// the header is rejected. It first takes an upper bound from the FAT size. When the FAT is
        /// small enough to read, it then drops trailing free sectors from that bound.
        /// </summary>
        public long ComputeStreamEnd(long offset, DiskStream disk)
        {
            long end = 0;
            disk.Seek(offset);
            int pos = 0;
            // The 512-byte header also holds the first 109 DIFAT entries, from byte 76 onwards.
            disk.Read(SharedBuffer, 0, 512);

            // signature and class id
            pos += 24;
            // minor version, major version, byte order
            pos += 6;
            // sectorShift is the base-2 log of the sector size. Only 9 (512 bytes) and 12 (4096
            // bytes) are accepted below.
            ushort sectorShift = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;
            // mini sector shift
            pos += 2;
            uint sectorSize = 1u << sectorShift;
            // reserved fields and directory sector count
            pos += 10;

            if (sectorShift != 9 && sectorShift != 12)
                return end;

            uint fatSectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            // first directory sector, transaction signature, mini stream cutoff, first mini FAT sector, mini FAT sector count
            pos += 20;
            // The first DIFAT sector and the DIFAT sector count sit at bytes 68 and 72, which
            // leaves pos on the header DIFAT array at 76.
            uint firstDifatSector = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint difatSectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;

            // Rejects a header that has no FAT sectors, more than 50 DIFAT sectors, or more FAT
            // sectors than 109 + difatSectorCount*(sectorSize-1).
            if (fatSectorCount == 0 || difatSectorCount > 50 || fatSectorCount > 109 + difatSectorCount * (sectorSize - 1))
                return 0;

            // The upper bound is the header sector plus one sector per FAT entry. For example,
            // shift 9 with 1 FAT sector gives 512 + 128*512 = 66048 bytes.
            end = sectorSize + ((fatSectorCount << sectorShift) / 4 << sectorShift);

            // A FAT larger than this is not read, and the upper bound is returned as it stands.
            if (fatSectorCount > 256)
                return end;

            if (difatSectorCount > 256)
                return end;

            // difat holds the 109 header entries (436 bytes), followed by room for every DIFAT
            // sector.
            byte[] difat = new byte[436 + ((int)difatSectorCount << sectorShift)];
            Array.Copy(SharedBuffer, pos, difat, 0, 436);

            if (difatSectorCount > 0)
            {
                int difatPos = 436;
                uint nextSector = firstDifatSector;

                // Follows the DIFAT chain for up to difatSectorCount sectors, stopping early at a
                // free (0xFFFFFFFF) or end-of-chain (0xFFFFFFFE) marker.
                for (int i = 0; i < difatSectorCount && nextSector != 0xFFFFFFFF && nextSector != 0xFFFFFFFE; i++)
                {
                    // Sector n starts at (n+1)*sectorSize because the header fills the first slot.
                    // An offset past the bound stops the scan and returns the bound.
                    uint sectorOffset = sectorSize + (nextSector << sectorShift);
                    if (sectorOffset > end)
                        return end;

                    disk.Seek(offset + sectorOffset);
                    disk.Read(difat, difatPos, 4 * (int)(i < difatSectorCount ? 128u : (fatSectorCount - 109) % 127));
                    // The write position advances one sector minus 4 bytes, so the next sector's
                    // entries overwrite the chain pointer held in the last slot of the previous
                    // sector. With 512-byte sectors that is 127 entries per sector.
                    difatPos += 4 * ((1 << sectorShift) / 4 - 1);
                    // The next DIFAT sector number is taken from the last slot just copied. For
                    // 512-byte sectors that slot is entry 109 + i*127 + 127, for example entry 236
                    // when i is 0.
                    nextSector = Utilities.ToLittleEndian32(BitConverter.ToUInt32(difat, 4 * (109 + i * ((1 << sectorShift) / 4 - 1) + 127)));
                }
            }

            byte[] fat = new byte[(int)fatSectorCount << sectorShift];

            for (int i = 0; i < fatSectorCount; i++)
            {
                // FAT sectors are copied in DIFAT order, with FAT sector i placed at byte i <<
                // sectorShift of fat. A sector beyond the bound returns the bound.
                uint sectorOffset = sectorSize + (Utilities.ToLittleEndian32(BitConverter.ToUInt32(difat, i * 4)) << sectorShift);
                if (sectorOffset > end)
                    return end;

                disk.Seek(offset + sectorOffset);
                disk.Read(fat, i << sectorShift, 1 << sectorShift);
            }

            // count the unused entries at the end of the last FAT sector
            int freeEntries = 0;
            // Scans the last FAT sector backwards while its entries equal 0xFFFFFFFF, stopping
            // before that sector's first entry. For example, a single 512-byte FAT sector checks
            // entries 127 down to 1.
            for (uint entry = (fatSectorCount << sectorShift) / 4 - 1; entry > ((fatSectorCount - 1) << sectorShift) / 4 && Utilities.ToLittleEndian32(BitConverter.ToUInt32(fat, (int)entry * 4)) == uint.MaxValue; entry--)
                freeEntries++;

            // Each free entry removes one sector from the bound. For example, 1 FAT sector with
            // 100 free entries gives 512 + 28*512 = 14848 bytes.
            end = sectorSize + (((fatSectorCount << sectorShift) / 4 - freeEntries) << sectorShift);
            return end;
        }

        /// <summary>
        /// Follows the directory sector chain through the FAT and collects the name of every in-use
        /// entry. It then tests the names against fixed rules and returns the first matching
        /// definition, or null when the header is rejected or no names are found.
        /// </summary>
        public FormatDefinition ClassifyDocument(long offset, DiskStream disk)
        {
            FormatDefinition result = null;
            List<string> names = new List<string>();
            disk.Seek(offset);
            int pos = 0;
            disk.Read(SharedBuffer, 0, 512);

            // signature and class id
            pos += 24;
            // minor version, major version, byte order
            pos += 6;
            ushort sectorShift = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;
            // mini sector shift
            pos += 2;
            uint sectorSize = 1u << sectorShift;
            // reserved fields and directory sector count
            pos += 10;

            if (sectorShift != 9 && sectorShift != 12)
                return result;

            // fatSectorCount is read from byte 44 and firstDirectorySector from byte 48.
            // difatSectorCount, read from byte 72, is only range-checked.
            uint fatSectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint firstDirectorySector = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            // transaction signature, mini stream cutoff, first mini FAT sector, mini FAT sector count, first DIFAT sector
            pos += 20;
            uint difatSectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;

            if (fatSectorCount > 1024)
                return result;

            if (difatSectorCount > 1024)
                return result;

            int fatEntryCount = 0;
            uint fatStart = 0;

            // With no FAT sectors, the 109 header DIFAT slots at byte 76 are used as the FAT
            // itself.
            if (fatSectorCount == 0)
            {
                fatStart = (uint)pos;
                fatEntryCount = 109;
            }
            else
            {
                // Otherwise the first header DIFAT entry locates the first FAT sector. It is read
                // now, before SharedBuffer is reused for directory entries. For example, entry 0
                // with 512-byte sectors gives a fatStart of 512.
                fatStart = (Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, pos)) << sectorShift) + sectorSize;
                fatEntryCount = (int)((fatSectorCount << sectorShift) / 4);
            }

            // Rejects very large FATs. For example, 1024 FAT sectors of 4096 bytes give 1048576
            // entries, so the method returns null.
            if (fatEntryCount > 65535)
                return result;

            long limit = sectorSize + ((fatSectorCount << sectorShift) / 4 << sectorShift);
            // visited counts chain steps, so a FAT chain that loops back on itself still stops
            // after fatEntryCount sectors. A sector number at or beyond fatEntryCount, which
            // includes the end-of-chain marker, also ends the walk.
            uint visited = 0;
            bool stop = false;

            // walk the directory chain and collect the stream names
            for (uint sector = firstDirectorySector; sector < fatEntryCount && visited < fatEntryCount; visited++)
            {
                if (sector == 0xFFFFFFFE)
                    break;

                // Directory sector n starts at (n+1)*sectorSize and holds sectorSize/128 entries
                // of 128 bytes each.
                uint sectorOffset = sectorSize + (sector << sectorShift);

                for (uint entry = 0; entry < sectorSize / 128; entry++)
                {
                    if (sectorOffset > limit)
                    {
                        stop = true;
                        break;
                    }

                    disk.Seek(offset + sectorOffset);
                    disk.Read(SharedBuffer, 0, 128);
                    pos = 0;

                    // A name fills up to 64 bytes as UTF-16, so at most 32 characters. The length
                    // stored at byte 64 counts bytes and includes the terminating null.
                    string name = Encoding.Unicode.GetString(SharedBuffer, pos, 64);
                    pos += 64;
                    ushort nameLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, pos));
                    pos += 2;
                    // Converts the byte count to characters without the null. For example, 12
                    // bytes become 5 characters, while 0 wraps to 65535 and stops the walk below.
                    nameLength = (ushort)(nameLength / 2 - 1);

                    if (nameLength > 2048)
                    {
                        stop = true;
                        break;
                    }

                    // Names of 32 to 2048 characters are passed over without being recorded and
                    // without reading the type byte.
                    if (nameLength < 32)
                    {
                        name = name.Substring(0, nameLength);

                        // an empty entry ends the sector
                        if (SharedBuffer[pos++] == 0)
                            break;

                        // color, sibling and child ids, class id
                        pos += 29;
                        names.Add(name);
                    }

                    sectorOffset += 128;
                }

                if (stop)
                    break;

                // The next directory sector comes from the FAT entry at fatStart + sector*4, so
                // FAT entries are read as one contiguous run starting at the first FAT sector. A
                // position beyond limit ends the walk.
                int fatEntryPos = (int)sector * 4 + (int)fatStart;
                if (fatEntryPos > limit)
                    break;

                disk.Seek(offset + fatEntryPos);
                disk.Read(SharedBuffer, 0, 4);
                sector = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 0));
            }

            // The rules are tested in this order and the first match wins, so a file holding
            // several marker names gets the earliest rule. Some tests need an exact name in the
            // list and some only a substring of any name. Two different rules lead to index 13. As
            // fallbacks, a second name equal to one marker gives index 16, any other non-empty
            // list gives 17, and an empty list leaves null.
            if (names.Contains(StringTable.CachedText1120()))
                result = this.Formats()[0];
            else if (names.Contains(StringTable.CachedText1121()))
                result = this.Formats()[1];
            else if (names.Find(n => n.Contains(StringTable.CachedText2383())) != null)
                result = this.Formats()[2];
            else if (names.Find(n => n.Contains(StringTable.CachedText2384())) != null)
                result = this.Formats()[3];
            else if (names.Find(n => n.Contains(StringTable.CachedText2385())) != null)
                result = this.Formats()[8];
            else if (names.Find(n => n.Contains(StringTable.CachedText2386())) != null)
                result = this.Formats()[9];
            else if (names.Contains(StringTable.CachedText1122()) || names.Contains(StringTable.CachedText1123()))
                result = this.Formats()[5];
            else if (names.Contains(StringTable.CachedText1124()))
                result = this.Formats()[7];
            else if (names.Contains(StringTable.CachedText1125()))
                result = this.Formats()[4];
            else if (names.Contains(StringTable.CachedText1126()) && names.Contains(StringTable.CachedText1127()) && names.Find(n => n.Contains(StringTable.CachedText1010())) != null)
                result = this.Formats()[6];
            else if (names.Contains(StringTable.CachedText1128()))
                result = this.Formats()[10];
            else if (names.Contains(StringTable.CachedText1129()))
                result = this.Formats()[11];
            else if (names.Contains(StringTable.CachedText1130()))
                result = this.Formats()[12];
            else if (names.Contains(StringTable.CachedText1131()) || names.Contains(StringTable.CachedText1132()))
                result = this.Formats()[13];
            else if (names.Contains(StringTable.CachedText1133()) && names.Contains(StringTable.CachedText1134()))
                result = this.Formats()[13];
            else if (names.Contains(StringTable.CachedText1135()) && names.Contains(StringTable.CachedText1136()) && names.Contains(StringTable.CachedText1137()))
                result = this.Formats()[14];
            else if (names.Contains(StringTable.CachedText1138()))
                result = this.Formats()[15];
            else if (names.Count > 1 && names[1] == StringTable.CachedText579())
                result = this.Formats()[16];
            else if (names.Count > 0)
                result = this.Formats()[17];

            return result;
        }
    }
}
