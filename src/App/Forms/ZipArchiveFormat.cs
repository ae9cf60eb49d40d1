/*
 * Recognises, measures and lists ZIP-based files found on a disk. The constructor registers 21
 * format definitions, and Detect relies on their list positions, with index 0 as the plain
 * fallback. Detect first checks the local-header signature and then looks for marker text in the
 * header buffer. Only after that does it walk the archive's records through ScanLocalHeaders and
 * choose a format by entry names. Extract and Carve reuse the same walker, one to list names as
 * text and one to measure the archive's byte length. ScanLocalHeaders, ReadField and FindPattern
 * all overwrite the inherited SharedBuffer.
 */
namespace App.Forms {
    using Archive;
    using Core;
    using App;
    using Recovery.Volumes;
    using ObriRa;
    using ObriRa.Formats;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using App.Resources;

    public class ZipArchiveFormat : Carver {
        public ZipArchiveFormat() {
            // Order matters: Detect picks definitions by position, so inserting or removing a line
            // shifts every index after it. Index 0 also supplies the name used in the failure log.
            base.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText930(), StringTable.CachedText2087()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1097(), StringTable.CachedText2088()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1099(), StringTable.CachedText2089()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1101(), StringTable.CachedText2090()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2091()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2092()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1107(), StringTable.CachedText2093()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1101(), StringTable.CachedText2094()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText2095()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText365(), StringTable.CachedText2096()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText936(), StringTable.CachedText1527()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1154(), StringTable.CachedText2097()));
            base.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText933(), StringTable.CachedText2098()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2099()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText2100()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText2101()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1116()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1109(), StringTable.CachedText2102()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1099(), StringTable.CachedText2103()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1109(), StringTable.CachedText2104()));
            base.Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1154(), StringTable.CachedText2105()));
        }

        /// <summary>
        /// Returns null unless the first four bytes are the local file header signature 'P' 'K' 3
        /// 4. Past that check, some definition is always returned, falling back to index 0.
        /// </summary>
        public override FormatDefinition Detect(byte[] header, DiskStream disk, long offset) {
            FormatDefinition format = null;
            if ((header[0] == 80) && (header[1] == 75) && (header[2] == 3) && (header[3] == 4)) {
                // Marker texts are tried in order and the first hit wins; only a position above
                // zero counts as a hit.
                if (Utilities.IndexOfAscii(header, StringTable.CachedText2106(), 0, header.Length) > 0)
                    format = base.Formats()[5];
                else if (Utilities.IndexOfAscii(header, StringTable.CachedText2107(), 0, header.Length) > 0)
                    format = base.Formats()[6];
                else if (Utilities.IndexOfAscii(header, StringTable.CachedText2108(), 0, header.Length) > 0)
                    format = base.Formats()[7];
                else if (Utilities.IndexOfAscii(header, StringTable.CachedText2109(), 0, header.Length) > 0)
                    format = base.Formats()[8];
                else if (Utilities.IndexOfAscii(header, StringTable.CachedText2110(), 0, header.Length) > 0)
                    format = base.Formats()[10];
                else if (Utilities.IndexOfAscii(header, StringTable.CachedText2111(), 0, header.Length) > 0)
                    format = base.Formats()[13];
                // Name-based detection needs the disk and runs only when no header marker matched.
                // It reads at most 64 entry names from offset onward.
                if ((disk != null) && (format == null)) {
                    try {
                        List<string> names = new List<string>();
                        string text = StringTable.CachedText15();
                        long length = 0L;
                        using (SliceStream slice = new SliceStream(disk, offset)) {
                            // length and text are only needed to satisfy the signature. limit 64
                            // stops the walk at the 64th name, so large archives are not scanned
                            // to the end.
                            this.ScanLocalHeaders(ref length, slice, ref text, false, names, 64);
                        }
                        // Most branches test exact entry names with List.Contains, while
                        // ContainsPartial matches a substring of any name. The first matching
                        // branch wins, so more specific tests must come first: index 18 needs both
                        // names and otherwise falls to index 2.
                        if (names.Contains(StringTable.CachedText2112())) {
                            if (names.Contains(StringTable.CachedText2113()))
                                format = base.Formats()[1];
                            else if (names.Contains(StringTable.CachedText2114())) {
                                if (names.Contains(StringTable.CachedText2115()))
                                    format = base.Formats()[18];
                                else
                                    format = base.Formats()[2];
                            }
                            else if (names.Contains(StringTable.CachedText2116()))
                                format = base.Formats()[3];
                            else if (names.Contains(StringTable.CachedText2117()))
                                format = base.Formats()[4];
                            else if (names.Contains(StringTable.CachedText2118()))
                                format = base.Formats()[14];
                            else if (names.Contains(StringTable.CachedText2119()))
                                format = base.Formats()[19];
                        }
                        else if (names.Contains(StringTable.CachedText2120()))
                            format = base.Formats()[9];
                        else if (names.Contains(StringTable.CachedText2121()))
                            format = base.Formats()[11];
                        else if (names.Contains(StringTable.CachedText2122()) && this.ContainsPartial(names, StringTable.CachedText2123()))
                            format = base.Formats()[12];
                        else if (names.Contains(StringTable.CachedText2124()) && names.Contains(StringTable.CachedText2125())) {
                            // Both outer names are present here; if neither sub-name is, format
                            // stays null and the fallback below applies.
                            if (names.Contains(StringTable.CachedText2126()))
                                format = base.Formats()[15];
                            else if (names.Contains(StringTable.CachedText2127()))
                                format = base.Formats()[16];
                        }
                        else if (this.ContainsPartial(names, StringTable.CachedText2128()))
                            format = base.Formats()[17];
                        else if (names.Contains(StringTable.CachedText2129()))
                            format = base.Formats()[20];
                    }
                    catch (Exception ex) {
                        // Any failure while walking the archive is logged with the fallback
                        // format's name and the offset, and detection still ends with the
                        // fallback.
                        Utilities.WriteLog(string.Format(StringTable.CachedText955(), base.Formats()[0].Name(), offset.ToString(), ex.Message));
                    }
                }
                if (format == null)
                    format = base.Formats()[0];
            }
            return format;
        }

        /// <summary>
        /// Lists entry names as text. The text starts with a translated heading followed by a table
        /// text, and ScanLocalHeaders then appends each name followed by that same table text.
        /// </summary>
        public override void Extract(Stream stream, ref Image preview, ref string text, ref ExtractStatus status, MetadataSink sink, bool full) {
            status = ExtractStatus.Text;
            long length = 0L;
            List<string> names = new List<string>();
            text = Localizer.Translate(StringTable.CachedText2130()) + StringTable.CachedText168();
            this.ScanLocalHeaders(ref length, stream, ref text, true, names, 16);
            // The walk stops at 16 names, so a count of 16 means the list may be cut short and a
            // trailing note is added; an archive with exactly 16 names gets the note too.
            if (names.Count >= 16)
                text += StringTable.CachedText2131();
        }

        /// <summary>
        /// Measures a carved archive: snapshot.Id serves as the disk offset where the slice starts,
        /// and the walk writes the total byte length straight into snapshot.FileSize. With no names
        /// list and limit 0, only an unknown signature, a stalled read or a failed descriptor
        /// search ends the walk.
        /// </summary>
        public override void Carve(DiskStream disk, RecordSnapshot snapshot)
        {
            using (SliceStream slice = new SliceStream(disk, snapshot.Id))
            {
                string text = StringTable.CachedText15();
                this.ScanLocalHeaders(ref snapshot.FileSize, slice, ref text, false, null, 0);
            }
        }
        
        /// <summary>
        /// Walks ZIP records one after another from the stream's current position, adding each
        /// record's full size to length. Each record type is recognised by its 4-byte little-endian
        /// signature. An unknown signature or a read that does not advance the stream ends the
        /// walk, and those last 4 bytes are not counted. Example: one stored entry with an 8-byte
        /// name, no extra field and 100 data bytes adds 4 + 26 + 8 + 100 = 138.
        /// </summary>
        public void ScanLocalHeaders(ref long length, Stream stream, ref string text, bool appendNames, 
            List<string> names, int limit) {
            length = 0L;
            long lastPosition = stream.Position;
            int offset;
            while (true) {
                // Clearing first means a short read leaves zeros rather than stale bytes where the
                // signature is decoded.
                Array.Clear(SharedBuffer, 0, 16);
                stream.Read(SharedBuffer, 0, 4);
                offset = 0;
                uint signature = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;
                // Read leaves Position unchanged when no data is left, so this check ends the loop
                // at end of stream.
                if (stream.Position <= lastPosition)
                    break;

                lastPosition = stream.Position;
                // Local file header: 26 fixed bytes follow. Only the flags at offset 2, the
                // compressed size at offset 14, and the name and extra lengths at offsets 22 and
                // 24 are kept; the other reads just advance offset.
                if (signature == 67324752) {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 26);
                    length += 26L;
                    offset = 0;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    ushort flags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    long compressedSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    ushort nameLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    ushort extraLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    string name;
                    // ReadField leaves the name's bytes at the start of SharedBuffer, so both
                    // decodes below must run before the next read overwrites them.
                    int nameRead = this.ReadField(stream, (int)nameLength);
                    length += nameLength;
                    if (appendNames) {
                        name = Encoding.ASCII.GetString(SharedBuffer, 0, nameRead);
                        text = text + name + StringTable.CachedText168();
                    }
                    if (names != null) {
                        name = Encoding.ASCII.GetString(SharedBuffer, 0, nameRead);
                        names.Add(name);
                        // Breaking here leaves the stream inside the entry, which is harmless
                        // because the caller only wants names once the limit is reached.
                        if (limit > 0 && names.Count >= limit)
                            break;
                    }
                    this.ReadField(stream, (int)extraLength);
                    length += extraLength;
                    // The data is skipped by the header's compressed size. With flag bit 3 set
                    // that size may be zero, so the real end is found by searching for the
                    // data-descriptor signature 'P' 'K' 7 8.
                    length += compressedSize;
                    stream.Seek(compressedSize, SeekOrigin.Current);
                    // FindPattern leaves the stream at the descriptor's signature, so the next
                    // pass reads it in the branch below. If it is not found within 1000 blocks,
                    // the walk ends.
                    if ((flags & 0x8) != 0 && !this.FindPattern(stream, new byte[]
                                                            {
                                                                80,
                                                                75,
                                                                7,
                                                                8
                                                            }, 1000, ref length))
                        break;
                    continue;
                }
                // Data descriptor: three 4-byte fields (CRC and two sizes), 12 bytes in all,
                // counted and passed over.
                if (signature == 134695760)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 12);
                    length += 12L;
                    offset = 0;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    continue;
                }
                // Archive extra data record: a 4-byte length, then that many bytes are skipped.
                if (signature == 134630224)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 4);
                    length += 4L;
                    offset = 0;
                    uint recordSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    length += recordSize;
                    stream.Seek(recordSize, SeekOrigin.Current);
                    continue;
                }
                // Central directory header: 42 fixed bytes, of which the name, extra and comment
                // lengths at offsets 24, 26 and 28 decide how much variable data follows.
                if (signature == 33639248)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 42);
                    length += 42L;
                    offset = 0;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    ushort entryNameLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    ushort entryExtraLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    ushort commentLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    string entryName;
                    int entryNameRead = this.ReadField(stream, (int)entryNameLength);
                    length += entryNameLength;
                    if (appendNames)
                    {
                        entryName = Encoding.ASCII.GetString(SharedBuffer, 0, entryNameRead);
                        text = text + entryName + StringTable.CachedText168();
                    }
                    // Central directory names are collected as well, so a name can appear twice:
                    // once from its local header and once here. The limit counts both.
                    if (names != null)
                    {
                        entryName = Encoding.ASCII.GetString(SharedBuffer, 0, entryNameRead);
                        names.Add(entryName);
                        if (limit > 0 && names.Count >= limit)
                            break;
                    }
                    this.ReadField(stream, (int)entryExtraLength);
                    length += entryExtraLength;
                    this.ReadField(stream, (int)commentLength);
                    length += commentLength;
                    continue;
                }
                // Digital signature record: a 2-byte size, then the signature data is skipped.
                if (signature == 84233040)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 2);
                    length += 2L;
                    offset = 0;
                    ushort signatureSize = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                    offset += 2;
                    stream.Seek(signatureSize, SeekOrigin.Current);
                    length += signatureSize;
                    continue;
                }
                // ZIP64 end-of-central-directory record: an 8-byte size of the remaining record.
                // Low60Bits trims it, and a negative result ends the walk.
                if (signature == 101075792)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 8);
                    length += 8L;
                    offset = 0;
                    long endRecordSize = Utilities.Low60Bits(Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, offset)));
                    offset += 8;
                    if (endRecordSize < 0)
                        break;
                    stream.Seek(endRecordSize, SeekOrigin.Current);
                    length += endRecordSize;
                    continue;
                }
                // ZIP64 locator: 16 fixed bytes (disk number, 8-byte offset, disk count), with
                // nothing variable after them.
                if (signature == 117853008)
                {
                    length += 4L;
                    stream.Read(SharedBuffer, 0, 16);
                    length += 16L;
                    offset = 0;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, offset));
                    offset += 8;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;
                    continue;
                }
                // Only the end-of-central-directory record is left to recognise; any other
                // signature ends the walk.
                if (signature != 101010256)
                    break;
                // End of central directory: 18 fixed bytes with the comment length at offset 16,
                // then the comment is skipped. The loop continues, so bytes after this record are
                // still parsed if they start with a known signature.
                length += 4L;
                stream.Read(SharedBuffer, 0, 18);
                length += 18L;
                offset = 0;
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;
                ushort archiveCommentLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;
                length += archiveCommentLength;
                stream.Seek(archiveCommentLength, SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Searches forward for pattern through a 32768-byte window split into two 16384-byte
        /// halves. Each pass moves the upper half down and reads a fresh upper half, so a match
        /// split across two reads is still found. SharedBuffer must hold at least 32768 bytes or
        /// Array.Clear throws. After maxBlocks passes it returns false, with the stream and length
        /// advanced by every half read.
        /// </summary>
        private bool FindPattern(Stream stream, byte[] pattern, int maxBlocks, ref long length) {
            int bufferSize = 32768;
            Array.Clear(SharedBuffer, 0, bufferSize);
            int found;
            int half = bufferSize / 2;
            for (int block = 0; block < maxBlocks; block++) {
                Array.Copy(SharedBuffer, half, SharedBuffer, 0, half);
                stream.Read(SharedBuffer, half, half);
                length += half;
                // The search starts pattern.Length + 1 bytes before the new half, so a pattern
                // split across the boundary is caught; earlier positions were already tested on
                // the previous pass.
                found = Utilities.IndexOfBytes(SharedBuffer, pattern, half - (pattern.Length + 1), bufferSize);
                if (found >= 0) {
                    // The stream sits at the window's end, so stepping back bufferSize - found
                    // lands on the pattern's first byte; for example, found 20000 moves back
                    // 12768. length drops by the same amount, so it stops just before the pattern.
                    stream.Seek(-(bufferSize - found), SeekOrigin.Current);
                    length -= bufferSize - found;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Reads up to count bytes into the start of SharedBuffer and seeks past whatever does not
        /// fit. The return value is the capped count asked of Read, which callers use as the decode
        /// length.
        /// </summary>
        private int ReadField(Stream stream, int count) {
            int read = Math.Min(count, SharedBuffer.Length);
            stream.Read(SharedBuffer, 0, read);
            if (count > read)
                stream.Seek(count - read, SeekOrigin.Current);
            return read;
        }

        /// <summary>
        /// Substring test across all names that returns on the first name containing part; an empty
        /// list gives false.
        /// </summary>
        private bool ContainsPartial(List<string> names, string part) {
            bool result = false;
            foreach (string name in names)
                if (name.Contains(part))
                    return true;
            return result;
        }


    }

}
