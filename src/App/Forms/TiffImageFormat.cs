/*
 * Recognizes TIFF-structured picture data from its header and markers, walks its image file
 * directories to gather tag values and the furthest byte any structure reaches, and turns those
 * into metadata, record fields, a carved length and a decoded image. Detect, Carve and Extract
 * pass a stream to ReadTiffEntries, which reads the header at the current position and follows
 * directories through ReadIfd, seeking from the stream's beginning. Header, entry and numeric
 * reads share Carver.SharedBuffer, so each value is converted before the next read overwrites it.
 * Detect and Carve rely on the index order of the formats the constructor registers.
 */
namespace App.Forms
{
    using Core;
    using App;
    using App.Resources;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Text;

    public class TiffImageFormat : Carver
    {
        public const int VendorSignature = 0x1234;
        public const int GpsIfdTag = 0x8825;
        public const int MakerNoteTag = 0x927c;
        /// <summary>
        /// Byte size of one value for each TIFF data type, indexed by the type code read from an
        /// entry: types 1, 2, 6 and 7 take one byte, 3 and 8 take two, 4, 9 and 11 take four, 5, 10
        /// and 12 take eight, and 0 takes none. ReadIfd drops entries whose type is 13 or more, so
        /// every later lookup by DataType stays inside the array.
        /// </summary>
        private int[] typeSizes = new int[] { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
        /// <summary>
        /// Directory offsets already parsed below the current top-level directory. One set per
        /// thread, as the registered instance is shared by the preview and thumbnail threads.
        /// </summary>
        [ThreadStatic]
        private static HashSet<uint> visitedIfds;

        /// <summary>
        /// Registers thirteen picture formats that share the category and first name string and
        /// differ in their second string and, for index 8 alone, in the flag passed as false.
        /// Detect returns these by position and Carve compares a record's owner against index 8, so
        /// inserting, removing or reordering an entry changes which format every later check means.
        /// </summary>
        public TiffImageFormat()
        {
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Pe()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PF()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Pf()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PG()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Pg()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PH()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Ph()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PI()));
            // Index 8 is the only entry registered with false; Carve also clears the computed
            // length of records owned by it.
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, false, StringTable.MG(), StringTable.Pi()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PJ()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Pj()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.PK()));
            base.Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.MG(), StringTable.Pk()));
        }

        /// <summary>
        /// Picks one of the registered formats from the first bytes at a disk position, or returns
        /// null when neither the full TIFF header nor one of the two extra prefixes under 0x49 0x49
        /// matches. When the full header matches, the header array must hold at least eleven bytes,
        /// because bytes 8 to 10 are read. Branches are tried in order and the first match decides,
        /// except that two branches parse the directories and may then replace their first pick.
        /// </summary>
        public override FormatDefinition Detect(byte[] header, DiskStream disk, long offset)
        {
            FormatDefinition result = null;
            // Accepts either byte-order form of the TIFF header: 0x49 0x49 followed by 42 stored
            // little-endian, or 0x4d 0x4d followed by 42 stored big-endian.
            if ((((header[0] == 0x49) && (header[1] == 0x49)) && ((header[2] == 0x2a) && (header[3] == 0))) || (((header[0] == 0x4d) && (header[1] == 0x4d)) && ((header[2] == 0) && (header[3] == 0x2a))))
            {
                // A fixed marker in bytes 8 to 10 picks index 1 before any other marker is
                // searched, so a header that also contains one of the later markers still becomes
                // index 1.
                if (((header[8] == 0x43) && (header[9] == 0x52)) && (header[10] == 2))
                {
                    result = this.Formats()[1];
                }
                else if ((Utilities.IndexOfBytes(header, new byte[] { 0x12, 0xc6, 1, 0, 4, 0, 0, 0 }, 0, header.Length) >= 0) || (Utilities.IndexOfBytes(header, new byte[] { 0xc6, 0x12, 0, 1, 0, 0, 0, 4 }, 0, header.Length) >= 0))
                {
                    // Reached when the header holds a fixed eight-byte pattern in either byte
                    // order; the second array is the first with each field's bytes reversed. Index
                    // 6 is the first pick, and a parsed 0x10f tag containing a given StringTable
                    // string turns it into index 10.
                    result = this.Formats()[6];
                    // Any exception from the parse is swallowed and result keeps the value already
                    // assigned, so a truncated or corrupt directory never stops detection.
                    try
                    {
                        // ReadTiffEntries reads the header from the slice's current position and
                        // ReadIfd then seeks relative to the slice's beginning, so the slice is
                        // built from the candidate offset itself.
                        using (SliceStream slice = new SliceStream(disk, offset))
                        {
                            long length = 0L;
                            List<TagValue> tags = new List<TagValue>();
                            // Only the tag list is used here; the computed length is thrown away
                            // with the local.
                            this.ReadTiffEntries(slice, 0, ref tags, ref length);
                            foreach (TagValue tag in tags)
                            {
                                // The loop does not stop at the first hit: any 0x10f tag from any
                                // directory whose text contains the string sets index 10, and
                                // nothing sets it back.
                                if ((tag.Tag == 0x10f) && tag.Value.Contains(StringTable.PL()))
                                {
                                    result = this.Formats()[10];
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (Utilities.IndexOfAscii(header, StringTable.Pl(), 0, header.Length) >= 0)
                {
                    // A given ASCII marker anywhere in the header picks index 9, which a parsed
                    // 0x9000 tag can lower to index 2.
                    result = this.Formats()[9];
                    try
                    {
                        using (SliceStream slice = new SliceStream(disk, offset))
                        {
                            long length = 0L;
                            List<TagValue> tags = new List<TagValue>();
                            // Same parse as the branch above, again with a catch that keeps the
                            // first pick on failure.
                            this.ReadTiffEntries(slice, 0, ref tags, ref length);
                            foreach (TagValue tag in tags)
                            {
                                // ReadIfd stores an all-integral multi-value 0x9000 entry as its
                                // decoded characters alone, so the bytes 0x30 0x32 0x32 0x30 give
                                // the text 0220, which parses to 220 and, being below 231, selects
                                // index 2. Text that does not parse as an integer throws into the
                                // catch below and index 9 stays.
                                if ((tag.Tag == 0x9000) && (Convert.ToInt32(tag.Value) < 0xe7))
                                {
                                    result = this.Formats()[2];
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (Utilities.IndexOfAscii(header, StringTable.PM(), 0, header.Length) >= 0)
                {
                    // The remaining ASCII markers are searched in this order, each giving a fixed
                    // index without any parse; the first one found wins even if a later marker is
                    // also present.
                    result = this.Formats()[3];
                }
                else if (Utilities.IndexOfAscii(header, StringTable.Pm(), 0, header.Length) >= 0)
                {
                    result = this.Formats()[4];
                }
                else if (Utilities.IndexOfAscii(header, StringTable.PN(), 0, header.Length) >= 0)
                {
                    result = this.Formats()[5];
                }
                else if (Utilities.IndexOfAscii(header, StringTable.Pn(), 0, header.Length) >= 0)
                {
                    result = this.Formats()[11];
                }
                else if ((Utilities.IndexOfAscii(header, StringTable.PO(), 0, header.Length) >= 0) || (Utilities.IndexOfAscii(header, StringTable.Po(), 0, header.Length) >= 0))
                {
                    // Either of two markers selects index 12.
                    result = this.Formats()[12];
                }
                else
                {
                    // A valid TIFF header carrying none of the markers falls back to index 0.
                    result = this.Formats()[0];
                }
            }
            else if ((header[0] == 0x49) && (header[1] == 0x49))
            {
                // Without the full TIFF header, a 0x49 0x49 prefix still qualifies when bytes 2
                // and 3 are 0x52 followed by 0x4f or 0x53 (index 7), or 0x55 followed by 0x00
                // (index 8). A 0x4d 0x4d prefix without the full header returns null.
                if ((header[2] == 0x52) && ((header[3] == 0x4f) || (header[3] == 0x53)))
                {
                    result = this.Formats()[7];
                }
                else if ((header[2] == 0x55) && (header[3] == 0))
                {
                    result = this.Formats()[8];
                }
            }
            return result;
        }

        /// <summary>
        /// Sends every parsed tag to the metadata sink under its display name, then tries to
        /// produce an image: first the embedded thumbnail located by tags 0x201 and 0x202, then,
        /// unless a thumbnail alone was asked for and found, a decode of the whole stream. image
        /// stays null when neither decode succeeds.
        /// </summary>
        public override void Extract(Stream stream, ref Image image, ref string text, ref ExtractStatus status, MetadataSink metadata, bool thumbnailOnly)
        {
            // image and status are reset first, so a caller's earlier values never survive a
            // failed parse or decode.
            image = null;
            status = ExtractStatus.None;
            long length = 0L;
            List<TagValue> tags = new List<TagValue>();
            // Unlike the two image steps below, the parse has no catch, so an exception from it
            // leaves Extract before any image is attempted.
            this.ReadTiffEntries(stream, 0, ref tags, ref length);
            foreach (TagValue tag in tags)
            {
                // The name depends on the tag number, the parent tag recorded as IfdIndex and the
                // table the entry was read with, so the same number can be named differently in
                // the main table, under 0x8825 and in maker notes.
                metadata.Add3(GetTagName(tag.Tag, tag.IfdIndex, tag.Source), tag.Value);
            }
            try
            {
                int thumbnailOffset = 0;
                int thumbnailLength = 0;
                // When several directories carry these tags, the last one in parse order wins,
                // since each match overwrites the previous value.
                foreach (TagValue tag in tags)
                {
                    if (tag.Tag == 0x201)
                    {
                        thumbnailOffset = Convert.ToInt32(tag.Value);
                        continue;
                    }
                    if (tag.Tag == 0x202)
                    {
                        thumbnailLength = Convert.ToInt32(tag.Value);
                    }
                }
                // Both values must be positive; a missing tag leaves its value at zero and skips
                // the thumbnail.
                if ((thumbnailOffset > 0) && (thumbnailLength > 0))
                {
                    using (MemoryStream thumbnail = new MemoryStream())
                    {
                        // thumbnailOffset is measured from the stream's beginning, the same origin
                        // ReadIfd uses for every offset.
                        stream.Seek((long)thumbnailOffset, SeekOrigin.Begin);
                        Utilities.CopyBytes(stream, thumbnail, thumbnailLength);
                        thumbnail.Seek(0L, SeekOrigin.Begin);
                        // Copying into a second Bitmap lets the image outlive the MemoryStream,
                        // which a Bitmap built from a stream needs to keep open for its whole
                        // lifetime.
                        using (Bitmap decoded = new Bitmap(thumbnail))
                        {
                            image = new Bitmap(decoded);
                        }
                    }
                }
            }
            catch
            {
            }
            // A found thumbnail satisfies a thumbnail-only request; otherwise the full decode
            // below runs and, when it succeeds, replaces the thumbnail.
            if (thumbnailOnly && (image != null))
            {
                return;
            }
            try
            {
                // The whole stream is decoded only when it is shorter than 50,000,000 bytes; a
                // larger one keeps the thumbnail, or null.
                if (stream.Length < 0x2faf080L)
                {
                    // The seek rewinds past everything the tag parse and thumbnail copy consumed.
                    stream.Seek(0L, SeekOrigin.Begin);
                    using (Bitmap decoded = new Bitmap(stream))
                    {
                        image = new Bitmap(decoded);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The parse writes the computed length into record.FileSize through the ref argument.
        /// </summary>
        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            // record.Id is passed where Detect passes the disk offset of the header, so the slice
            // starts at the carved file's first byte.
            List<TagValue> tags = new List<TagValue>();
            using (SliceStream slice = new SliceStream(disk, record.Id))
            {
                this.ReadTiffEntries(slice, 0, ref tags, ref record.FileSize);
            }
            // Records owned by index 8, the format registered with false, get no length,
            // overriding whatever the parse computed.
            if (record.Owner.Equals(this.Formats()[8]))
            {
                record.FileSize = 0L;
            }
            // Metadata is applied even when the length is cleared, from tags that are empty if the
            // data had no byte-order mark.
            ApplyMetadata(record, tags);
        }

        /// <summary>
        /// Copies selected tag values onto a record: the first integer found for the width tags
        /// 0x100 or 0xa002 goes to Index, and for the height tags 0x101 or 0xa003 to Length. Date
        /// and descriptive fields are then set one way for a FileEntry and another way for any
        /// other record. A null list changes nothing.
        /// </summary>
        public static void ApplyMetadata(RecordSnapshot record, List<TagValue> tags)
        {
            if (tags != null)
            {
                // FindIntValue returns 0 when neither tag exists or its text is not a plain
                // integer, so a missing or multi-valued width writes 0 over Index.
                record.Index = FindIntValue(tags, new int[] { 0x100, 0xa002 });
                record.Length = FindIntValue(tags, new int[] { 0x101, 0xa003 });
                FileEntry details;
                // The FileEntry branch keeps the date as trimmed text in Name, while other records
                // get a parsed Ticks value and a name derived from the date.
                if (((object) record) is FileEntry)
                {
                    details = (FileEntry)(object) record;
                    // The three date tags are tried in order, so 0x9003 wins over 0x9004, which
                    // wins over 0x132.
                    details.Name = FindValue(tags, new int[] { 0x9003, 0x9004, 0x132 });
                    if (details.Name != null)
                    {
                        // Two StringTable replacements are applied to the date text; a null Name
                        // skips them.
                        details.Name = details.Name.Replace(StringTable.CachedText22(), StringTable.CachedText15()).Replace(StringTable.CachedText16(), StringTable.PP());
                    }
                    // Each of these fields becomes null when its tag is absent, replacing any
                    // value it held before; OwnerName takes the first of 0x8827 or 0x8833 that
                    // exists.
                    details.DisplayName = FindValue(tags, new int[] { 0x829d });
                    details.Owner = FindValue(tags, new int[] { 0x110 });
                    details.OwnerName = FindValue(tags, new int[] { 0x8827, 0x8833 });
                    details.Comment = FindValue(tags, new int[] { 0x13b });
                }
                else
                {
                    // Same date tag priority as the FileEntry branch.
                    string date = FindValue(tags, new int[] { 0x9003, 0x9004, 0x132 });
                    if (date != null)
                    {
                        try
                        {
                            DateTime parsed;
                            // Parsing is exact against one StringTable format string and the
                            // current culture; when it fails, Ticks keeps its previous value but
                            // the name below is still built.
                            if (DateTime.TryParseExact(date, StringTable.Pp(), CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                            {
                                record.Ticks = parsed.Ticks;
                            }
                        }
                        catch
                        {
                        }
                        // Colons become hyphens before SanitizeFileName runs, and a StringTable
                        // prefix is put in front.
                        record.Name = StringTable.PQ() + Utilities.SanitizeFileName(date.Replace(':', '-'));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the trimmed text of the first tag matching the first id that has any match,
        /// checking ids in the order given, or null if none matches. Matching is on the tag number
        /// alone, so an entry from a sub-directory or maker note with the same number counts, and
        /// the earliest in parse order wins.
        /// </summary>
        private static string FindValue(List<TagValue> tags, params int[] ids)
        {
            int[] candidates = ids;
            for (int i = 0; i < candidates.Length; i++)
            {
                // A fresh matcher per id supplies the predicate for List.Find, which scans the
                // list from the front.
                TagMatcher matcher = new TagMatcher();
                matcher.TagId = candidates[i];
                TagValue found = tags.Find(new Predicate<TagValue>(matcher.Matches));
                if (found != null)
                {
                    return found.Value.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Turns FindValue's text into an int, returning 0 when no tag matches or the text is not
        /// an integer: text 1024 gives 1024, while 12.5 or a joined list of several values gives 0,
        /// because int.TryParse fails and sets its out value to 0.
        /// </summary>
        private static int FindIntValue(List<TagValue> tags, params int[] ids)
        {
            int number = 0;
            string text = FindValue(tags, ids);
            if (text != null)
            {
                int.TryParse(text, out number);
                return number;
            }
            return number;
        }

        /// <summary>
        /// Delegates to the base class's naming helper with a fixed StringTable string.
        /// </summary>
        public override string GetFileName(DiskStream disk, RecordBase record)
        {
            return this.BuildFileName(disk, record, StringTable.Mi());
        }

        /// <summary>
        /// Parses TIFF data from the stream's current position: reads the eight-byte header,
        /// follows the chain of top-level directories, and appends tag values to tags while length
        /// becomes the furthest byte reached by any directory, out-of-line value, strip, tile, free
        /// block or thumbnail, rounded up to an even number. parentTag is recorded on the
        /// first-level tags and later chooses their name table.
        /// </summary>
        public void ReadTiffEntries(Stream stream, ushort parentTag, ref List<TagValue> tags, ref long length)
        {
            // length is reset even though it is a ref argument, so a caller's earlier value, such
            // as record.FileSize in Carve, is replaced and not extended.
            length = 0L;
            int position = 0;
            // Only the byte-order mark and the first-directory offset are used; bytes 2 and 3 are
            // not checked, so data that starts 0x49 0x49 followed by any two bytes is still
            // walked.
            stream.Read(Carver.SharedBuffer, 0, 8);
            bool bigEndian = false;
            if ((Carver.SharedBuffer[0] == 0x49) && (Carver.SharedBuffer[1] == 0x49))
            {
                bigEndian = false;
            }
            else
            {
                if ((Carver.SharedBuffer[0] != 0x4d) || (Carver.SharedBuffer[1] != 0x4d))
                {
                    return;
                }
                bigEndian = true;
            }
            position += 4;
            // The first-directory offset sits in bytes 4 to 7 and is read in the file's byte
            // order; little-endian bytes 08 00 00 00 give 8, the position right after the header.
            uint ifdOffset = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, position)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, position));
            position += 4;
            // At most 32 top-level directories are followed; a next offset of 0, or an offset
            // ReadIfd rejects, ends the chain.
            for (int i = 0; i < 0x20; i++)
            {
                // Each depth-0 call starts a new visited set, so a top-level chain that loops back
                // to an earlier directory is stopped by the 32-step limit rather than by the set.
                ifdOffset = this.ReadIfd(stream, ifdOffset, parentTag, 0, TagTable.Tiff, bigEndian, ref length, ref tags, 0);
                if (ifdOffset == 0)
                {
                    break;
                }
            }
            // A thumbnail named by tags 0x201 and 0x202 can lie beyond every strip and directory,
            // so its end extends length too: offset 6100 with length 901 ends at 7001. Values that
            // do not convert throw into the catch and leave length as the directories set it.
            try
            {
                int thumbnailOffset = 0;
                int thumbnailLength = 0;
                foreach (TagValue tag in tags)
                {
                    if (tag.Tag == 0x201)
                    {
                        thumbnailOffset = Convert.ToInt32(tag.Value);
                        continue;
                    }
                    if (tag.Tag == 0x202)
                    {
                        thumbnailLength = Convert.ToInt32(tag.Value);
                    }
                }
                if ((thumbnailOffset + thumbnailLength) > length)
                {
                    length = thumbnailOffset + thumbnailLength;
                }
            }
            catch
            {
            }
            // An odd length is padded up by one byte, so 7001 becomes 7002.
            if ((length % 2L) != 0L)
            {
                length += 1L;
            }
        }

        /// <summary>
        /// Parses one directory at offset: reads its entries, extends length over the directory and
        /// every out-of-line value, strip, tile and free block it names, recurses into
        /// sub-directories and recognized maker notes, and appends a TagValue for each ordinary
        /// entry. It returns the next directory's offset in the chain, or 0 when depth is above 8
        /// or this offset was already visited under the current top-level directory. baseOffset is
        /// added only to out-of-line value offsets.
        /// </summary>
        public uint ReadIfd(Stream stream, uint offset, ushort parentTag, uint baseOffset, TagTable table, bool bigEndian, ref long length, ref List<TagValue> tags, int depth)
        {
            uint nextOffset = 0;
            // Depth is 0 for top-level directories; calls nested more than eight levels below one
            // return 0 without reading.
            if (depth > 8)
            {
                return 0;
            }
            // A null set is also replaced, because on a thread that has not yet made a depth-0
            // call the thread-static field is still null.
            if (depth == 0 || visitedIfds == null)
            {
                visitedIfds = new HashSet<uint>();
            }
            // Returning 0 for a repeated offset also ends the caller's chain loop, since both
            // loops treat 0 as the end of a chain.
            if (!visitedIfds.Add(offset))
            {
                return 0;
            }
            int entryPosition = 0;
            // The seek is from the stream's beginning and baseOffset is not added here, so callers
            // pass directory offsets that are already resolved.
            stream.Seek(offset, SeekOrigin.Begin);
            stream.Read(Carver.SharedBuffer, 0, 2);
            // The entry count is the directory's first two bytes, in the file's byte order.
            ushort entryCount = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0));
            // A directory spans a two-byte count, twelve bytes per entry and a four-byte next
            // offset: one at offset 8 with 10 entries ends at 8 + 2 + 120 + 4 = 134.
            if (((offset + 2) + (entryCount * 12)) + 4 > length)
            {
                length = (offset + 2) + (entryCount * 12) + 4;
            }
            List<IfdEntry> entries = new List<IfdEntry>();
            for (int i = 0; i < entryCount; i++)
            {
                // A count larger than the remaining data stops once the position reaches the
                // stream's length.
                if (stream.Position >= stream.Length)
                {
                    break;
                }
                // Each entry is twelve bytes: tag, type, count and a four-byte field that holds
                // either the value itself or the offset of its data.
                stream.Read(Carver.SharedBuffer, 0, 12);
                entryPosition = 0;
                IfdEntry entry = new IfdEntry();
                entry.Tag = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, entryPosition)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, entryPosition));
                entryPosition += 2;
                entry.DataType = bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, entryPosition)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, entryPosition));
                entryPosition += 2;
                // Types 13 and above have no size in typeSizes; such entries are dropped, but
                // their twelve bytes are already consumed, so the next entry stays aligned.
                if (entry.DataType >= this.typeSizes.Length)
                {
                    continue;
                }
                // The entry is added before its count and field are filled in; IfdEntry is a
                // class, so the list holds the same object and sees those values.
                entries.Add(entry);
                // In the default unchecked context a count of 2^31 or more turns negative here,
                // and the value readers' loops then run zero times.
                entry.Count = (int)(bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, entryPosition)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, entryPosition)));
                entryPosition += 4;
                entry.ValueOffset = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, entryPosition)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, entryPosition));
                entryPosition += 4;
                // The value sits in the entry's own four-byte field when it fits: up to four
                // one-byte values, up to two two-byte values, or one four-byte value; everything
                // else, including every eight-byte type, is stored elsewhere. Only that
                // out-of-line case gets baseOffset, so the value readers must test the same fit
                // rules or they would treat inline data as an offset.
                if (((this.typeSizes[entry.DataType] != 1) || (entry.Count > 4)) && (((this.typeSizes[entry.DataType] != 2) || (entry.Count > 2)) && ((this.typeSizes[entry.DataType] != 4) || (entry.Count != 1))))
                {
                    entry.ValueOffset += baseOffset;
                    // A type-5 entry with count 2 at offset 200, for example, reaches 200 + 8 * 2
                    // = 216.
                    if ((entry.ValueOffset + (this.typeSizes[entry.DataType] * entry.Count)) > length)
                    {
                        length = entry.ValueOffset + (this.typeSizes[entry.DataType] * entry.Count);
                    }
                }
            }
            // The next-directory offset follows the last entry, so it is read here, before the
            // value readers below seek elsewhere in the stream.
            stream.Read(Carver.SharedBuffer, 0, 4);
            nextOffset = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0));
            // Offset and count lists are collected across the whole loop and paired only after it,
            // so their entries may appear in either order within the directory.
            List<uint> stripOffsets = null;
            List<uint> stripCounts = null;
            List<uint> tileOffsets = null;
            List<uint> tileCounts = null;
            List<uint> freeOffsets = null;
            List<uint> freeCounts = null;
            foreach (IfdEntry entry in entries)
            {
                // Tags 0x111 with 0x117, 0x144 with 0x145 and 0x120 with 0x121 are offset and
                // byte-count lists for strips, tiles and free blocks; their values only feed
                // length and are not stored as tags.
                if (entry.Tag == 0x111)
                {
                    stripOffsets = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                if (entry.Tag == 0x117)
                {
                    stripCounts = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                if (entry.Tag == 0x144)
                {
                    tileOffsets = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                if (entry.Tag == 0x145)
                {
                    tileCounts = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                if (entry.Tag == 0x120)
                {
                    freeOffsets = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                if (entry.Tag == 0x121)
                {
                    freeCounts = this.ReadUnsignedValues(entry, stream, bigEndian);
                    continue;
                }
                // Tags 330, 0x8825, 0xa005 and 0x8769 hold sub-directory offsets; each directory
                // is parsed one level deeper with base offset 0, the Tiff table, and its pointer
                // tag as parentTag, which GetTagName later uses to pick a table. The pointer
                // entries themselves produce no TagValue.
                if (((entry.Tag == 330) || (entry.Tag == 0x8825)) || ((entry.Tag == 0xa005) || (entry.Tag == 0x8769)))
                {
                    List<uint> subOffsets = this.ReadUnsignedValues(entry, stream, bigEndian);
                    int subCount = subOffsets.Count;
                    // At most 32 offsets from one entry are followed, and from each of them at
                    // most 32 directories along its chain.
                    if (subCount > 0x20)
                    {
                        subCount = 0x20;
                    }
                    for (int i = 0; i < subCount; i++)
                    {
                        uint subOffset = subOffsets[i];
                        for (int n = 0; n < 0x20; n++)
                        {
                            // The same length and tags are passed down, so the furthest byte of
                            // every sub-directory and its data counts toward this file's length.
                            subOffset = this.ReadIfd(stream, subOffset, entry.Tag, 0, TagTable.Tiff, bigEndian, ref length, ref tags, depth + 1);
                            if (subOffset == 0)
                            {
                                break;
                            }
                        }
                    }
                    continue;
                }
                // A maker note is read as raw bytes and parsed only when it is longer than 16
                // bytes and begins with one of two recognized markers; the note entry itself is
                // never stored as a tag.
                if (entry.Tag == 0x927c)
                {
                    byte[] note = this.ReadRawBytes(entry, stream, bigEndian);
                    if (note.Length > 0x10)
                    {
                        // For the first marker, bytes 8 to 11 hold a little-endian offset from the
                        // note's start, whatever the file's byte order. The directory there is
                        // read in the file's byte order with the note's start as baseOffset, so
                        // its out-of-line values are found relative to the note, and the
                        // next-directory result is ignored.
                        if ((((note[0] == 70) && (note[1] == 0x55)) && (note[2] == 0x4a)) && (note[3] == 0x49))
                        {
                            uint fujiOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(note, 8));
                            this.ReadIfd(stream, entry.ValueOffset + fujiOffset, entry.Tag, entry.ValueOffset, TagTable.MakerNote, bigEndian, ref length, ref tags, depth + 1);
                        }
                        // The second marker needs bytes 0 to 4 to match and bytes 5 and 6 to be 0
                        // and 2.
                        if ((note[0] == 0x4e) && (note[1] == 0x69) && (note[2] == 0x6b) && (note[3] == 0x6f) && (note[4] == 110) && ((note[5] != 0) || (note[6] != 1)) && ((note[5] == 0) && (note[6] == 2)))
                        {
                            bool nikonBigEndian = false;
                            // Bytes 10 to 13 of the note hold a TIFF header of their own that sets
                            // the byte order for the embedded directory; when neither form
                            // matches, little-endian is used.
                            if (((note[10] == 0x49) && (note[11] == 0x49)) && ((note[12] == 0x2a) && (note[13] == 0)))
                            {
                                nikonBigEndian = false;
                            }
                            else if (((note[10] == 0x4d) && (note[11] == 0x4d)) && ((note[12] == 0) && (note[13] == 0x2a)))
                            {
                                nikonBigEndian = true;
                            }
                            // The embedded header's first-directory offset, at bytes 14 to 17, is
                            // read in that header's byte order.
                            uint nikonOffset = nikonBigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(note, 14)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(note, 14));
                            // The directory is found at the embedded header's position,
                            // ValueOffset + 10, plus that offset: with an offset of 8 it starts 18
                            // bytes into the note. baseOffset is ValueOffset + 2 + the offset,
                            // which for an offset of 8 equals the header's position.
                            this.ReadIfd(stream, ((entry.ValueOffset + 10) + nikonOffset), entry.Tag, ((entry.ValueOffset + 2) + nikonOffset), TagTable.Embedded, nikonBigEndian, ref length, ref tags, depth + 1);
                        }
                    }
                }
                else
                {
                    // Ordinary entries are read by type into a list of boxed values: types 1, 3
                    // and 4 as uint, 6 to 9 as int, and 5, 10, 11 and 12 as double; type 2 yields
                    // one string, and type 0 yields nothing.
                    string text;
                    List<object> values = new List<object>();
                    if (entry.DataType == 2)
                    {
                        values.Add(this.ReadAsciiValue(entry, stream, bigEndian));
                    }
                    else if (entry.DataType == 5)
                    {
                        foreach (double rational in this.ReadRationals(entry, stream, bigEndian))
                        {
                            values.Add(rational);
                        }
                    }
                    else if ((entry.DataType == 1) || ((entry.DataType == 3) || (entry.DataType == 4)))
                    {
                        foreach (uint unsignedValue in this.ReadUnsignedValues(entry, stream, bigEndian))
                        {
                            values.Add(unsignedValue);
                        }
                    }
                    else if (((entry.DataType == 6) || (entry.DataType == 7)) || ((entry.DataType == 8) || (entry.DataType == 9)))
                    {
                        // Type 7 goes through the signed reader, so its bytes of 0x80 and above
                        // come back negative, 0xC8 as -56, and therefore fall outside the 0x20 to
                        // 0xFF character range below.
                        foreach (int signedValue in this.ReadSignedValues(entry, stream, bigEndian))
                        {
                            values.Add(signedValue);
                        }
                    }
                    else if (entry.DataType == 10)
                    {
                        foreach (double signedRational in this.ReadSignedRationals(entry, stream, bigEndian))
                        {
                            values.Add(signedRational);
                        }
                    }
                    else if (entry.DataType == 11)
                    {
                        foreach (double floatValue in this.ReadFloats(entry, stream, bigEndian))
                        {
                            values.Add(floatValue);
                        }
                    }
                    else if (entry.DataType == 12)
                    {
                        foreach (double doubleValue in this.ReadDoubles(entry, stream, bigEndian))
                        {
                            values.Add(doubleValue);
                        }
                    }
                    // The text starts from a StringTable default, which is what gets stored when
                    // no values were read.
                    text = StringTable.CachedText15();
                    // Only the first 128 values are formatted; the rest are still kept in values.
                    int shown = values.Count;
                    if (shown > 0x80)
                    {
                        shown = 0x80;
                    }
                    // A single value is shown with its own ToString, with no character decoding.
                    if (shown == 1)
                    {
                        text = values[0].ToString();
                    }
                    else if (shown > 1)
                    {
                        // Several values are joined with a StringTable separator; while no double
                        // has been seen, each value from 0x20 to 0xFF is also kept as a byte in
                        // characters, and other positions stay 0.
                        try
                        {
                            int number;
                            byte[] characters = new byte[shown];
                            string decoded = StringTable.CachedText15();
                            bool allIntegral = true;
                            for (int i = 0; i < shown; i++)
                            {
                                if (i > 0)
                                {
                                    text = text + StringTable.CachedText89();
                                }
                                if (values[i].GetType() == typeof(double))
                                {
                                    allIntegral = false;
                                }
                                // Convert.ToInt32 throws for a uint above int.MaxValue; the catch
                                // then keeps the joined text built so far and skips the character
                                // form.
                                number = Convert.ToInt32(values[i]);
                                text = text + values[i].ToString();
                                if ((allIntegral && (number >= 0x20)) && (number < 0x100))
                                {
                                    characters[i] = (byte) number;
                                }
                            }
                            if (allIntegral)
                            {
                                // Code page 1252 maps each kept byte to one character; a
                                // StringTable replacement and Trim run before the emptiness test,
                                // and only a non-empty result changes text.
                                decoded = Encoding.GetEncoding(0x4e4).GetString(characters).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
                                if (decoded.Length > 0)
                                {
                                    // For 0x9000 the characters alone become the text, the form
                                    // Detect parses as a number; other tags show the characters
                                    // and then the joined list, framed by StringTable strings.
                                    if (allIntegral && (entry.Tag == 0x9000))
                                    {
                                        text = decoded;
                                    }
                                    else
                                    {
                                        text = StringTable.CachedText30() + decoded + StringTable.Pq() + text + StringTable.CachedText9();
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    // IfdIndex receives the parent tag, not a directory position, and Source the
                    // table this directory was read with; GetTagName needs both to name the tag.
                    TagValue newValue = new TagValue();
                    newValue.Tag = entry.Tag;
                    newValue.Value = text;
                    newValue.IfdIndex = parentTag;
                    newValue.Source = table;
                    TagValue added = newValue;
                    tags.Add(added);
                    // Among the calls in this class, parentTag 0x1234 arrives only through the
                    // argument of ReadTiffEntries, since recursive calls pass a sub-directory tag
                    // or 0x927c. For 0xb002 there the values are also copied into RawBytes one
                    // byte each; a failure is swallowed and the tag text stays in place.
                    if (((entry.Tag == 0xb002) && (parentTag == 0x1234)) && (values.Count > 0))
                    {
                        try
                        {
                            added.RawBytes = new byte[values.Count];
                            for (int i = 0; i < values.Count; i++)
                            {
                                added.RawBytes[i] = (byte)(int) values[i];
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Strip, tile and free-block pairs extend length to the end of their furthest block:
            // strips at 1000 and 7000 with counts 5000 and 300 end at 6000 and 7300, so length
            // becomes at least 7300.
            if ((stripOffsets != null) && (stripCounts != null))
            {
                for (int i = 0; i < stripOffsets.Count; i++)
                {
                    uint start = stripOffsets[i];
                    uint size = stripCounts[i];
                    if ((start + size) > length)
                    {
                        length = start + size;
                    }
                }
            }
            if ((tileOffsets != null) && (tileCounts != null))
            {
                for (int i = 0; i < tileOffsets.Count; i++)
                {
                    uint start = tileOffsets[i];
                    uint size = tileCounts[i];
                    if ((start + size) > length)
                    {
                        length = start + size;
                    }
                }
            }
            if ((freeOffsets != null) && (freeCounts != null))
            {
                for (int i = 0; i < freeOffsets.Count; i++)
                {
                    uint start = freeOffsets[i];
                    uint size = freeCounts[i];
                    if ((start + size) > length)
                    {
                        length = start + size;
                    }
                }
            }
            return nextOffset;
        }

        /// <summary>
        /// Returns an entry's values as uint, taking them from the entry's own four-byte field when
        /// they fit there and otherwise reading Count values from ValueOffset. Counts above 10,000
        /// return an empty list, and eight-byte types add nothing per value, so their list is empty
        /// too.
        /// </summary>
        private List<uint> ReadUnsignedValues(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<uint> result = new List<uint>();
            if (entry.Count > 0x2710)
            {
                return result;
            }
            // The field is turned back into bytes so inline one-byte values can be taken at index
            // i and two-byte values at i * 2.
            byte[] inline = bigEndian ? BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset)) : BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            if ((this.typeSizes[entry.DataType] == 1) && (entry.Count <= 4))
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add(inline[i]);
                }
                return result;
            }
            if ((this.typeSizes[entry.DataType] == 2) && (entry.Count <= 2))
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add(bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(inline, i * 2)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(inline, i * 2)));
                }
                return result;
            }
            // A single four-byte value is the field itself, already converted to a number when the
            // entry was read.
            if ((this.typeSizes[entry.DataType] == 4) && (entry.Count == 1))
            {
                result.Add(entry.ValueOffset);
                return result;
            }
            // Out-of-line values are read one at a time through the shared buffer, each converted
            // before the next read overwrites it.
            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < entry.Count; i++)
            {
                if (this.typeSizes[entry.DataType] == 1)
                {
                    stream.Read(Carver.SharedBuffer, 0, 1);
                    result.Add(Carver.SharedBuffer[0]);
                    continue;
                }
                if (this.typeSizes[entry.DataType] == 2)
                {
                    stream.Read(Carver.SharedBuffer, 0, 2);
                    result.Add(bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0)));
                    continue;
                }
                if (this.typeSizes[entry.DataType] == 4)
                {
                    stream.Read(Carver.SharedBuffer, 0, 4);
                    result.Add(bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)));
                }
            }
            return result;
        }

        /// <summary>
        /// Mirrors ReadUnsignedValues, including the 10,000 limit and the inline rules, but
        /// sign-extends each value through sbyte, short or int: the byte 0xFF gives -1, the short
        /// 0xFFFE gives -2, and a four-byte 0xFFFFFFFF gives -1.
        /// </summary>
        private List<int> ReadSignedValues(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<int> result = new List<int>();
            if (entry.Count > 0x2710)
            {
                return result;
            }
            byte[] inline = bigEndian ? BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset)) : BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            if ((this.typeSizes[entry.DataType] == 1) && (entry.Count <= 4))
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add((sbyte) inline[i]);
                }
                return result;
            }
            if ((this.typeSizes[entry.DataType] == 2) && (entry.Count <= 2))
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add((short) (bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(inline, i * 2)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(inline, i * 2))));
                }
                return result;
            }
            if ((this.typeSizes[entry.DataType] == 4) && (entry.Count == 1))
            {
                result.Add((int) entry.ValueOffset);
                return result;
            }
            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < entry.Count; i++)
            {
                if (this.typeSizes[entry.DataType] == 1)
                {
                    stream.Read(Carver.SharedBuffer, 0, 1);
                    result.Add((sbyte) Carver.SharedBuffer[0]);
                    continue;
                }
                if (this.typeSizes[entry.DataType] == 2)
                {
                    stream.Read(Carver.SharedBuffer, 0, 2);
                    result.Add((short) (bigEndian ? Utilities.ToBigEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0))));
                    continue;
                }
                if (this.typeSizes[entry.DataType] == 4)
                {
                    stream.Read(Carver.SharedBuffer, 0, 4);
                    result.Add((int) (bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0))));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an ASCII entry as text decoded with code page 1252, leaving out the last of
        /// Count bytes, which in TIFF is the terminating NUL; a count of 6 yields five characters
        /// and a count of 1 yields none. A count of 0 or above 4096 returns the StringTable
        /// default.
        /// </summary>
        private string ReadAsciiValue(IfdEntry entry, Stream stream, bool bigEndian)
        {
            byte[] data;
            if ((entry.Count <= 0) || (entry.Count > 0x1000))
            {
                return StringTable.CachedText15();
            }
            // Up to four bytes live in the entry's own field; longer strings are read from
            // ValueOffset.
            if (entry.Count <= 4)
            {
                data = bigEndian ? BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset)) : BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            }
            else
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
                data = new byte[entry.Count];
                stream.Read(data, 0, entry.Count);
            }
            return Encoding.GetEncoding(0x4e4).GetString(data, 0, entry.Count - 1);
        }

        /// <summary>
        /// Returns the bytes behind an entry: the four bytes of its own field when Count is at most
        /// 4, otherwise Count times the type size read from ValueOffset. A count of 0 or above
        /// 64,000 returns a single zero byte, which the maker-note code rejects through its length
        /// test.
        /// </summary>
        private byte[] ReadRawBytes(IfdEntry entry, Stream stream, bool bigEndian)
        {
            byte[] data = new byte[1];
            if ((entry.Count == 0) || (entry.Count > 0xfa00))
            {
                return data;
            }
            if (entry.Count <= 4)
            {
                data = bigEndian ? BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset)) : BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            }
            else
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
                data = new byte[entry.Count * this.typeSizes[entry.DataType]];
                stream.Read(data, 0, data.Length);
            }
            return data;
        }

        /// <summary>
        /// Reads Count unsigned rationals, each a four-byte numerator and a four-byte denominator,
        /// from ValueOffset; an eight-byte value never fits in the entry's field, so there is no
        /// inline case. Counts above 1024 give an empty list.
        /// </summary>
        private List<double> ReadRationals(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<double> result = new List<double>();
            if (entry.Count > 1024)
            {
                return result;
            }
            if (!bigEndian)
            {
                BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            }
            else
            {
                BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset));
            }
            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < entry.Count; i++)
            {
                uint numerator = 0;
                uint denominator = 1;
                stream.Read(Carver.SharedBuffer, 0, 8);
                numerator = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0));
                denominator = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 4)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 4));
                // A zero denominator is treated as 1, so 5/0 yields 5 rather than infinity, while
                // 1/250 yields 0.004.
                if (denominator == 0)
                {
                    denominator = 1;
                }
                result.Add(((double) numerator) / ((double) denominator));
            }
            return result;
        }

        /// <summary>
        /// Same layout and limits as ReadRationals, but both halves are reinterpreted as signed: a
        /// numerator of 0xFFFFFFFF over a denominator of 3 gives -1/3, about -0.333.
        /// </summary>
        private List<double> ReadSignedRationals(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<double> result = new List<double>();
            if (entry.Count > 1024)
            {
                return result;
            }
            if (!bigEndian)
            {
                BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            }
            else
            {
                BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset));
            }
            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < entry.Count; i++)
            {
                int numerator = 0;
                int denominator = 1;
                stream.Read(Carver.SharedBuffer, 0, 8);
                numerator = (int) (bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)));
                denominator = (int) (bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 4)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 4)));
                if (denominator == 0)
                {
                    denominator = 1;
                }
                result.Add(((double) numerator) / ((double) denominator));
            }
            return result;
        }

        /// <summary>
        /// Reads four-byte floats: one value comes from the entry's own field, while two or more
        /// are read from ValueOffset and a count of 0 gives an empty list. Counts above 1024 also
        /// give an empty list.
        /// </summary>
        private List<double> ReadFloats(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<double> result = new List<double>();
            if (entry.Count > 1024)
            {
                return result;
            }
            byte[] inline = bigEndian ? BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset)) : BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            if (entry.Count == 1)
            {
                uint raw = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(inline, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(inline, 0));
                result.Add((double) BitConverter.ToSingle(inline, 0));
            }
            else
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
                for (int i = 0; i < entry.Count; i++)
                {
                    stream.Read(Carver.SharedBuffer, 0, 4);
                    uint raw = bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0));
                    result.Add((double) BitConverter.ToSingle(BitConverter.GetBytes(raw), 0));
                }
            }
            return result;
        }

        private List<double> ReadDoubles(IfdEntry entry, Stream stream, bool bigEndian)
        {
            List<double> result = new List<double>();
            if (entry.Count > 1024)
            {
                return result;
            }
            if (!bigEndian)
            {
                BitConverter.GetBytes(Utilities.ToLittleEndian32(entry.ValueOffset));
            }
            else
            {
                BitConverter.GetBytes(Utilities.ToBigEndian32(entry.ValueOffset));
            }
            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);
            for (int i = 0; i < entry.Count; i++)
            {
                stream.Read(Carver.SharedBuffer, 0, 8);
                result.Add(BitConverter.ToDouble(Carver.SharedBuffer, 0));
            }
            return result;
        }

        /// <summary>
        /// Returns a display name for a tag, picking the table by parentTag: 0x8825 has its own
        /// table, 0x927c selects the maker-note or embedded table according to table, 0x1234 a
        /// short list, and any other parent, including 0, 330, 0x8769 and 0xa005, the main table.
        /// Any tag missing from the chosen table gets a fallback built from its number.
        /// </summary>
        public static string GetTagName(int tag, int parentTag, TagTable table)
        {
            // The fallback joins the decimal and lowercase hexadecimal forms with StringTable
            // strings: tag 0xabcd gives 43981 and abcd.
            string name = tag.ToString() + StringTable.CachedText37() + Convert.ToString(tag, 0x10) + StringTable.CachedText9();
            // Every tag from 0 to 30 under 0x8825 has a name; any other number falls back.
            if (parentTag == 0x8825)
            {
                switch (tag)
                {
                    case 0:
                        return StringTable.PR();

                    case 1:
                        return StringTable.Pr();

                    case 2:
                        return StringTable.PS();

                    case 3:
                        return StringTable.Ps();

                    case 4:
                        return StringTable.PT();

                    case 5:
                        return StringTable.Pt();

                    case 6:
                        return StringTable.PU();

                    case 7:
                        return StringTable.Pu();

                    case 8:
                        return StringTable.PV();

                    case 9:
                        return StringTable.Pv();

                    case 10:
                        return StringTable.PW();

                    case 11:
                        return StringTable.Pw();

                    case 12:
                        return StringTable.PX();

                    case 13:
                        return StringTable.Px();

                    case 14:
                        return StringTable.PY();

                    case 15:
                        return StringTable.Py();

                    case 0x10:
                        return StringTable.PZ();

                    case 0x11:
                        return StringTable.Pz();

                    case 0x12:
                        return StringTable.pA();

                    case 0x13:
                        return StringTable.pa();

                    case 20:
                        return StringTable.pB();

                    case 0x15:
                        return StringTable.pb();

                    case 0x16:
                        return StringTable.pC();

                    case 0x17:
                        return StringTable.pc();

                    case 0x18:
                        return StringTable.pD();

                    case 0x19:
                        return StringTable.pd();

                    case 0x1a:
                        return StringTable.pE();

                    case 0x1b:
                        return StringTable.pe();

                    case 0x1c:
                        return StringTable.pF();

                    case 0x1d:
                        return StringTable.pf();

                    case 30:
                        return StringTable.pG();
                }
                // Unlisted tags under 0x8825 get the fallback, never a main-table name.
                return name;
            }
            else if (parentTag == 0x927c)
            {
                // ReadIfd uses the MakerNote table for directories reached through the first
                // maker-note marker and the Embedded table for the second; under 0x927c any other
                // table gets the fallback.
                if (table == TagTable.MakerNote)
                {
                    switch (tag)
                    {
                        case 0:
                            return StringTable.pg();

                        case 0x10:
                            return StringTable.pH();

                        case 0x1000:
                            return StringTable.ph();

                        case 0x1001:
                            return StringTable.pI();

                        case 0x1002:
                            return StringTable.pi();

                        case 0x1003:
                            return StringTable.pJ();

                        case 0x1004:
                            return StringTable.pj();

                        case 0x1010:
                            return StringTable.pK();

                        case 0x1011:
                            return StringTable.pk();

                        case 0x1020:
                            return StringTable.pL();

                        case 0x1021:
                            return StringTable.pl();

                        case 0x1030:
                            return StringTable.pM();

                        case 0x1031:
                            return StringTable.pm();

                        case 0x1032:
                            return StringTable.pN();

                        case 0x1100:
                            return StringTable.pn();

                        case 0x1101:
                            return StringTable.pO();

                        case 0x1210:
                            return StringTable.po();

                        case 0x1300:
                            return StringTable.pP();

                        case 0x1301:
                            return StringTable.pp();

                        case 0x1302:
                            return StringTable.pQ();

                        case 0x1400:
                            return StringTable.pq();

                        case 0x1401:
                            return StringTable.pR();

                        case 0x1402:
                            return StringTable.pr();

                        case 0x1403:
                            return StringTable.pS();

                        case 0x1404:
                            return StringTable.ps();

                        case 0x1405:
                            return StringTable.pT();

                        case 0x1406:
                            return StringTable.pt();

                        case 0x1407:
                            return StringTable.pU();

                        case 0x8000:
                            return StringTable.pu();

                        case 0x8002:
                            return StringTable.pV();

                        case 0x8003:
                            return StringTable.pv();
                    }
                }
                else if (table == TagTable.Embedded)
                {
                    switch (tag)
                    {
                        case 1:
                            return StringTable.pg();

                        case 2:
                            return StringTable.pW();

                        case 3:
                            return StringTable.pw();

                        case 4:
                            return StringTable.ph();

                        case 5:
                            return StringTable.pi();

                        case 6:
                            return StringTable.pX();

                        case 7:
                            return StringTable.pl();

                        case 8:
                            return StringTable.px();

                        case 9:
                            return StringTable.pY();

                        case 11:
                            return StringTable.py();

                        case 12:
                            return StringTable.pZ();

                        case 13:
                            return StringTable.pz();

                        case 14:
                            return StringTable.QA();

                        case 15:
                            return StringTable.Qa();

                        case 0x10:
                            return StringTable.QB();

                        case 0x11:
                            return StringTable.Qb();

                        case 0x12:
                            return StringTable.QC();

                        case 0x13:
                            return StringTable.Qc();

                        case 0x16:
                            return StringTable.QD();

                        case 0x17:
                            return StringTable.Qd();

                        case 0x18:
                            return StringTable.QE();

                        case 0x19:
                            return StringTable.Qe();

                        case 0x1a:
                            return StringTable.QF();

                        case 0x1b:
                            return StringTable.Qf();

                        case 0x1c:
                            return StringTable.QG();

                        case 0x1d:
                            return StringTable.pH();

                        case 30:
                            return StringTable.Qg();

                        case 0x1f:
                            return StringTable.QH();

                        case 0x20:
                            return StringTable.Qh();

                        case 0x21:
                            return StringTable.QI();

                        case 0x22:
                            return StringTable.Qi();

                        case 0x23:
                            return StringTable.QJ();

                        case 0x24:
                            return StringTable.Qj();

                        case 0x25:
                            return StringTable.QK();

                        case 0x2a:
                            return StringTable.Qk();

                        case 0x2b:
                            return StringTable.QL();

                        case 0x35:
                            return StringTable.Ql();

                        case 0x39:
                            return StringTable.QM();

                        case 0x80:
                            return StringTable.Qm();

                        case 0x81:
                            return StringTable.QN();

                        case 130:
                            return StringTable.Qn();

                        case 0x83:
                            return StringTable.QO();

                        case 0x84:
                            return StringTable.Qo();

                        case 0x85:
                            return StringTable.QP();

                        case 0x86:
                            return StringTable.Qp();

                        case 0x87:
                            return StringTable.QQ();

                        case 0x88:
                            return StringTable.Qq();

                        case 0x89:
                            return StringTable.QR();

                        case 0x8b:
                            return StringTable.Qr();

                        case 140:
                            return StringTable.QS();

                        case 0x8d:
                            return StringTable.Qs();

                        case 0x8f:
                            return StringTable.QT();

                        case 0x90:
                            return StringTable.Qt();

                        case 0x91:
                            return StringTable.QU();

                        case 0x92:
                            return StringTable.Qu();

                        case 0x93:
                            return StringTable.QV();

                        case 0x94:
                            return StringTable.Qv();

                        case 0x95:
                            return StringTable.QW();

                        case 150:
                            return StringTable.Qw();

                        case 0x97:
                            return StringTable.QX();

                        case 0x98:
                            return StringTable.Qx();

                        case 0x99:
                            return StringTable.QY();

                        case 0x9a:
                            return StringTable.Qy();

                        case 0x9c:
                            return StringTable.QZ();

                        case 0x9e:
                            return StringTable.Qz();

                        case 160:
                            return StringTable.pH();

                        case 0xa2:
                            return StringTable.qA();

                        case 0xa5:
                            return StringTable.qa();

                        case 0xa6:
                            return StringTable.qB();

                        case 0xa7:
                            return StringTable.qb();

                        case 0xa8:
                            return StringTable.qC();

                        case 0xa9:
                            return StringTable.qc();

                        case 170:
                            return StringTable.Qv();

                        case 0xab:
                            return StringTable.qD();

                        case 0xac:
                            return StringTable.qd();

                        case 0xad:
                            return StringTable.qE();

                        case 0xb0:
                            return StringTable.qe();

                        case 0xb1:
                            return StringTable.qF();

                        case 0xb3:
                            return StringTable.qf();

                        case 0xb6:
                            return StringTable.qG();

                        case 0xb7:
                            return StringTable.qg();

                        case 0xb8:
                            return StringTable.qH();

                        case 0xb9:
                            return StringTable.qh();

                        case 0xbd:
                            return StringTable.qI();

                        case 0xe00:
                            return StringTable.qi();

                        case 0xe01:
                            return StringTable.qJ();

                        case 0xe09:
                            return StringTable.qj();

                        case 0xe0e:
                            return StringTable.qK();

                        case 0xe10:
                            return StringTable.qk();

                        case 0xe13:
                            return StringTable.qL();

                        case 0xe1d:
                            return StringTable.ql();

                        case 0xe1e:
                            return StringTable.qM();

                        case 0xe22:
                            return StringTable.qm();
                    }
                }
                // Unlisted maker-note tags also fall back to the numeric name.
                return name;
            }
            else if (parentTag == 0x1234)
            {
                // Only six tags have names under 0x1234.
                switch (tag)
                {
                    case 0xb000:
                        return StringTable.qN();

                    case 0xb001:
                        return StringTable.qn();

                    case 0xb002:
                        return StringTable.qO();

                    case 0xb003:
                        return StringTable.qo();

                    case 0xb004:
                        return StringTable.qP();

                    case 0xb101:
                        return StringTable.qp();
                }
                return name;
            }
            // Top-level tags and those under 330, 0x8769 and 0xa005 are named from this table;
            // some entries share a StringTable string with a tag elsewhere, such as 0x9208 here
            // and 0x90 in the embedded table, which both use Qt.
            switch (tag)
            {
                case 1:
                    return StringTable.qQ();

                case 2:
                    return StringTable.qq();

                case 11:
                    return StringTable.qR();

                case 0xfe:
                    return StringTable.qr();

                case 0xff:
                    return StringTable.qS();

                case 0x100:
                    // Seven names here, for 0x100, 0x101, 0x102, 0x10f, 0x110, 0x131 and 0x132, go
                    // through Localizer.Translate; every other name in every table is returned as
                    // StringTable gives it.
                    return Localizer.Translate(StringTable.JB());

                case 0x101:
                    return Localizer.Translate(StringTable.Jb());

                case 0x102:
                    return Localizer.Translate(StringTable.on());

                case 0x103:
                    return StringTable.qs();

                case 0x106:
                    return StringTable.qT();

                case 0x107:
                    return StringTable.qt();

                case 0x108:
                    return StringTable.qU();

                case 0x109:
                    return StringTable.qu();

                case 0x10a:
                    return StringTable.qV();

                case 0x10d:
                    return StringTable.qv();

                case 0x10e:
                    return StringTable.qW();

                case 0x10f:
                    return Localizer.Translate(StringTable.qw());

                case 0x110:
                    return Localizer.Translate(StringTable.qX());

                case 0x112:
                    return StringTable.qx();

                case 0x115:
                    return StringTable.qY();

                case 0x116:
                    return StringTable.qy();

                case 0x118:
                    return StringTable.qZ();

                case 0x119:
                    return StringTable.qz();

                case 0x11a:
                    return StringTable.RA();

                case 0x11b:
                    return StringTable.Ra();

                case 0x11c:
                    return StringTable.RB();

                case 0x11d:
                    return StringTable.Rb();

                case 0x11e:
                    return StringTable.RC();

                case 0x11f:
                    return StringTable.Rc();

                case 0x122:
                    return StringTable.RD();

                case 0x123:
                    return StringTable.Rd();

                case 0x124:
                    return StringTable.RE();

                case 0x125:
                    return StringTable.Re();

                case 0x128:
                    return StringTable.RF();

                case 0x129:
                    return StringTable.Rf();

                case 0x12d:
                    return StringTable.RG();

                case 0x131:
                    return Localizer.Translate(StringTable.Rg());

                case 0x132:
                    return Localizer.Translate(StringTable.JK());

                case 0x13b:
                    return StringTable.Nx();

                case 0x13c:
                    return StringTable.RH();

                case 0x13d:
                    return StringTable.Rh();

                case 0x13e:
                    return StringTable.RI();

                case 0x13f:
                    return StringTable.Ri();

                case 320:
                    return StringTable.RJ();

                case 0x141:
                    return StringTable.Rj();

                case 0x142:
                    return StringTable.RK();

                case 0x143:
                    return StringTable.Rk();

                case 0x14c:
                    return StringTable.RL();

                case 0x14d:
                    return StringTable.Rl();

                case 0x14e:
                    return StringTable.RM();

                case 0x150:
                    return StringTable.Rm();

                case 0x151:
                    return StringTable.RN();

                case 0x152:
                    return StringTable.Rn();

                case 0x153:
                    return StringTable.RO();

                case 340:
                    return StringTable.Ro();

                case 0x155:
                    return StringTable.RP();

                case 0x156:
                    return StringTable.Rp();

                case 0x157:
                    return StringTable.RQ();

                case 0x158:
                    return StringTable.Rq();

                case 0x159:
                    return StringTable.RR();

                case 0x15a:
                    return StringTable.Rr();

                case 0x15b:
                    return StringTable.RS();

                case 0x15f:
                    return StringTable.Rs();

                case 400:
                    return StringTable.RT();

                case 0x191:
                    return StringTable.Rt();

                case 0x192:
                    return StringTable.RU();

                case 0x193:
                    return StringTable.Ru();

                case 0x194:
                    return StringTable.RV();

                case 0x195:
                    return StringTable.Rv();

                case 0x1b1:
                    return StringTable.RW();

                case 0x1b2:
                    return StringTable.Rw();

                case 0x200:
                    return StringTable.RX();

                case 0x201:
                    return StringTable.Rx();

                case 0x202:
                    return StringTable.RY();

                case 0x203:
                    return StringTable.Ry();

                case 0x205:
                    return StringTable.RZ();

                case 0x206:
                    return StringTable.Rz();

                case 0x207:
                    return StringTable.rA();

                case 520:
                    return StringTable.ra();

                case 0x209:
                    return StringTable.rB();

                case 0x211:
                    return StringTable.rb();

                case 0x212:
                    return StringTable.rC();

                case 0x213:
                    return StringTable.rc();

                case 0x214:
                    return StringTable.rD();

                case 0x22f:
                    return StringTable.rd();

                case 700:
                    return StringTable.rE();

                case 0x1000:
                    return StringTable.re();

                case 0x1001:
                    return StringTable.rF();

                case 0x1002:
                    return StringTable.rf();

                case 0x4746:
                    return StringTable.rG();

                case 0x4747:
                    return StringTable.rg();

                case 0x4748:
                    return StringTable.rH();

                case 0x4749:
                    return StringTable.rh();

                case 0x800d:
                    return StringTable.rI();

                case 0x80a4:
                    return StringTable.ri();

                case 0x828d:
                    return StringTable.rJ();

                case 0x828e:
                    return StringTable.rj();

                case 0x828f:
                    return StringTable.rK();

                case 0x8298:
                    return StringTable.rk();

                case 0x829a:
                    return StringTable.rL();

                case 0x829d:
                    return StringTable.rl();

                case 0x82a5:
                    return StringTable.rM();

                case 0x82a6:
                    return StringTable.rm();

                case 0x82a7:
                    return StringTable.rN();

                case 0x82a8:
                    return StringTable.rn();

                case 0x82a9:
                    return StringTable.rO();

                case 0x82aa:
                    return StringTable.ro();

                case 0x82ab:
                    return StringTable.rP();

                case 0x82ac:
                    return StringTable.rp();

                case 0x830e:
                    return StringTable.rQ();

                case 0x83bb:
                    return StringTable.rq();

                case 0x8649:
                    return StringTable.rR();

                case 0x8773:
                    return StringTable.rr();

                case 0x87ac:
                    return StringTable.rS();

                case 0x8822:
                    return StringTable.rs();

                case 0x8824:
                    return StringTable.rT();

                case 0x8825:
                    return StringTable.rt();

                case 0x8827:
                    return StringTable.rU();

                case 0x8828:
                    return StringTable.ru();

                case 0x8829:
                    return StringTable.rV();

                case 0x882a:
                    return StringTable.rv();

                case 0x882b:
                    return StringTable.rW();

                case 0x8830:
                    return StringTable.rw();

                case 0x8831:
                    return StringTable.rX();

                case 0x8832:
                    return StringTable.rx();

                case 0x8833:
                    return StringTable.rY();

                case 0x8834:
                    return StringTable.ry();

                case 0x8835:
                    return StringTable.rZ();

                case 0x9000:
                    return StringTable.rz();

                case 0x9003:
                    return StringTable.SA();

                case 0x9004:
                    return StringTable.Sa();

                case 0x9101:
                    return StringTable.SB();

                case 0x9102:
                    return StringTable.Sb();

                case 0x9201:
                    return StringTable.SC();

                case 0x9202:
                    return StringTable.Sc();

                case 0x9203:
                    return StringTable.SD();

                case 0x9204:
                    return StringTable.Sd();

                case 0x9205:
                    return StringTable.SE();

                case 0x9206:
                    return StringTable.Se();

                case 0x9207:
                    return StringTable.SF();

                case 0x9208:
                    return StringTable.Qt();

                case 0x9209:
                    return StringTable.Sf();

                case 0x920a:
                    return StringTable.SG();

                case 0x920b:
                    return StringTable.Sg();

                case 0x920c:
                    return StringTable.SH();

                case 0x920d:
                    return StringTable.Sh();

                case 0x920e:
                    return StringTable.SI();

                case 0x920f:
                    return StringTable.Si();

                case 0x9210:
                    return StringTable.SJ();

                case 0x9211:
                    return StringTable.Sj();

                case 0x9212:
                    return StringTable.SK();

                case 0x9213:
                    return StringTable.Sk();

                case 0x9214:
                    return StringTable.SL();

                case 0x9215:
                    return StringTable.Sl();

                case 0x9216:
                    return StringTable.SM();

                case 0x9217:
                    return StringTable.Sm();

                case 0x927c:
                    return StringTable.SN();

                case 0x9286:
                    return StringTable.Sn();

                case 0x9290:
                    return StringTable.SO();

                case 0x9291:
                    return StringTable.So();

                case 0x9292:
                    return StringTable.SP();

                case 0x9c9b:
                    return StringTable.Sp();

                case 0x9c9c:
                    return StringTable.SQ();

                case 0x9c9d:
                    return StringTable.Sq();

                case 0x9c9e:
                    return StringTable.SR();

                case 0x9c9f:
                    return StringTable.Sr();

                case 0xa000:
                    return StringTable.SS();

                case 0xa001:
                    return StringTable.Qg();

                case 0xa002:
                    return StringTable.Ss();

                case 0xa003:
                    return StringTable.ST();

                case 0xa004:
                    return StringTable.St();

                case 0xa20b:
                    return StringTable.Sg();

                case 0xa20c:
                    return StringTable.SH();

                case 0xa20e:
                    return StringTable.SU();

                case 0xa20f:
                    return StringTable.Su();

                case 0xa210:
                    return StringTable.SJ();

                case 0xa214:
                    return StringTable.SL();

                case 0xa215:
                    return StringTable.Sl();

                case 0xa217:
                    return StringTable.Sm();

                case 0xa300:
                    return StringTable.pu();

                case 0xa301:
                    return StringTable.SV();

                case 0xa302:
                    return StringTable.Sv();

                case 0xa401:
                    return StringTable.SW();

                case 0xa402:
                    return StringTable.Sw();

                case 0xa403:
                    return StringTable.pi();

                case 0xa404:
                    return StringTable.SX();

                case 0xa405:
                    return StringTable.Sx();

                case 0xa406:
                    return StringTable.SY();

                case 0xa407:
                    return StringTable.Sy();

                case 0xa408:
                    return StringTable.SZ();

                case 0xa409:
                    return StringTable.Qv();

                case 0xa40a:
                    return StringTable.pI();

                case 0xa40b:
                    return StringTable.Sz();

                case 0xa40c:
                    return StringTable.sA();

                case 0xa420:
                    return StringTable.sa();

                case 0xa500:
                    return StringTable.sB();

                case 0xb201:
                    return StringTable.sb();

                case 0xb202:
                    return StringTable.sC();

                case 0xb203:
                    return StringTable.sc();

                case 0xb204:
                    return StringTable.sD();

                case 0xb205:
                    return StringTable.sd();

                case 0xb206:
                    return StringTable.sE();

                case 0xb207:
                    return StringTable.se();

                case 0xb208:
                    return StringTable.sF();

                case 0xb209:
                    return StringTable.sf();

                case 0xb20a:
                    return StringTable.sG();

                case 0xb20b:
                    return StringTable.sg();

                case 0xb20c:
                    return StringTable.sH();

                case 0xb20d:
                    return StringTable.sh();

                case 0xc4a5:
                    return StringTable.sI();

                case 0xc612:
                    return StringTable.si();

                case 0xc613:
                    return StringTable.sJ();

                case 0xc614:
                    return StringTable.sj();

                case 0xc615:
                    return StringTable.sK();

                case 0xc616:
                    return StringTable.sk();

                case 0xc617:
                    return StringTable.sL();

                case 0xc618:
                    return StringTable.sl();

                case 0xc619:
                    return StringTable.sM();

                case 0xc61a:
                    return StringTable.sm();

                case 0xc61b:
                    return StringTable.sN();

                case 0xc61c:
                    return StringTable.sn();

                case 0xc61d:
                    return StringTable.sO();

                case 0xc61e:
                    return StringTable.so();

                case 0xc61f:
                    return StringTable.sP();

                case 0xc620:
                    return StringTable.sp();

                case 0xc621:
                    return StringTable.sQ();

                case 0xc622:
                    return StringTable.sq();

                case 0xc623:
                    return StringTable.sR();

                case 0xc624:
                    return StringTable.sr();

                case 0xc625:
                    return StringTable.sS();

                case 0xc626:
                    return StringTable.ss();

                case 0xc627:
                    return StringTable.sT();

                case 0xc628:
                    return StringTable.st();

                case 0xc629:
                    return StringTable.sU();

                case 0xc62a:
                    return StringTable.su();

                case 0xc62b:
                    return StringTable.sV();

                case 0xc62c:
                    return StringTable.sv();

                case 0xc62d:
                    return StringTable.sW();

                case 0xc62e:
                    return StringTable.sw();

                case 0xc62f:
                    return StringTable.sX();

                case 0xc630:
                    return StringTable.sx();

                case 0xc631:
                    return StringTable.sY();

                case 0xc632:
                    return StringTable.sy();

                case 0xc633:
                    return StringTable.sZ();

                case 0xc634:
                    return StringTable.sz();

                case 0xc635:
                    return StringTable.TA();

                case 0xc640:
                    return StringTable.Ta();

                case 0xc65a:
                    return StringTable.TB();

                case 0xc65b:
                    return StringTable.Tb();

                case 0xc65c:
                    return StringTable.TC();

                case 0xc65d:
                    return StringTable.Tc();

                case 0xc660:
                    return StringTable.TD();

                case 0xc68b:
                    return StringTable.Td();

                case 0xc68c:
                    return StringTable.TE();

                case 0xc68d:
                    return StringTable.Te();

                case 0xc68e:
                    return StringTable.TF();

                case 0xc68f:
                    return StringTable.Tf();

                case 0xc690:
                    return StringTable.TG();

                case 0xc691:
                    return StringTable.Tg();

                case 0xc692:
                    return StringTable.TH();

                case 0xc6bf:
                    return StringTable.Th();

                case 0xc6d2:
                    return StringTable.TI();

                case 0xc6d3:
                    return StringTable.Ti();

                case 0xc6f3:
                    return StringTable.TJ();

                case 0xc6f4:
                    return StringTable.Tj();

                case 0xc6f5:
                    return StringTable.TK();

                case 0xc6f6:
                    return StringTable.Tk();

                case 0xc6f7:
                    return StringTable.TL();

                case 0xc6f8:
                    return StringTable.Tl();

                case 0xc6f9:
                    return StringTable.TM();

                case 0xc6fa:
                    return StringTable.Tm();

                case 0xc6fb:
                    return StringTable.TN();

                case 0xc6fc:
                    return StringTable.Tn();

                case 0xc6fd:
                    return StringTable.TO();

                case 0xc6fe:
                    return StringTable.To();

                case 0xc714:
                    return StringTable.TP();

                case 0xc715:
                    return StringTable.Tp();

                case 0xc716:
                    return StringTable.TQ();

                case 0xc717:
                    return StringTable.Tq();

                case 0xc718:
                    return StringTable.TR();

                case 0xc719:
                    return StringTable.Tr();

                case 0xc71a:
                    return StringTable.TS();

                case 0xc71b:
                    return StringTable.Ts();

                case 0xc71c:
                    return StringTable.TT();

                case 0xc71d:
                    return StringTable.Tt();

                case 0xc71e:
                    return StringTable.TU();

                case 0xc71f:
                    return StringTable.Tu();

                case 0xc725:
                    return StringTable.TV();

                case 0xc726:
                    return StringTable.Tv();

                case 0xc740:
                    return StringTable.TW();

                case 0xc741:
                    return StringTable.Tw();

                case 0xc74e:
                    return StringTable.TX();

                case 0xc761:
                    return StringTable.Tx();

                case 0xea1c:
                    return StringTable.TY();

                case 0xea1d:
                    return StringTable.Ty();

                case 0xfde8:
                    return StringTable.TZ();

                case 0xfde9:
                    return StringTable.Tz();

                case 0xfdea:
                    return StringTable.tA();

                case 0xfe00:
                    return StringTable.ta();

                case 0xfe4c:
                    return StringTable.tB();

                case 0xfe4d:
                    return StringTable.tb();

                case 0xfe4e:
                    return StringTable.tC();

                case 0xfe51:
                    return StringTable.tc();

                case 0xfe52:
                    return StringTable.tD();

                case 0xfe53:
                    return StringTable.SD();

                case 0xfe54:
                    return StringTable.SZ();

                case 0xfe55:
                    return StringTable.Qv();

                case 0xfe56:
                    return StringTable.pI();

                case 0xfe57:
                    return StringTable.td();

                case 0xfe58:
                    return StringTable.tE();
            }
            // A tag missing from the main table gets the numeric fallback built at the start.
            return name;
        }

        /// <summary>
        /// One twelve-byte directory entry after byte-order conversion; it lives only during a
        /// single ReadIfd call.
        /// </summary>
        private class IfdEntry
        {
            public ushort Tag;
            public ushort DataType;
            /// <summary>
            /// Count is the number of values, not bytes; multiplied by typeSizes[DataType] it gives
            /// the data's byte size.
            /// </summary>
            public int Count;
            /// <summary>
            /// ValueOffset holds either the inline value bytes read as one number or, when the data
            /// does not fit, its offset with baseOffset already added.
            /// </summary>
            public uint ValueOffset;

            public IfdEntry()
            {
            }
        }

        /// <summary>
        /// One parsed tag as produced by ReadIfd and read by Detect, Extract and ApplyMetadata.
        /// </summary>
        public class TagValue
        {
            public int Tag;
            /// <summary>
            /// IfdIndex holds the parent directory's tag number, which is 0 for first-level tags
            /// from the callers in this class, rather than a position.
            /// </summary>
            public int IfdIndex;
            public TagTable Source;
            /// <summary>
            /// RawBytes is filled only for 0xb002 under parent 0x1234; for every other tag it stays
            /// null.
            /// </summary>
            public byte[] RawBytes;
            /// <summary>
            /// Value starts as a StringTable default and is overwritten with the formatted text
            /// when ReadIfd builds the tag.
            /// </summary>
            public string Value = StringTable.CachedText15();

            public TagValue()
            {
            }
        }

        /// <summary>
        /// Carries the tag number for FindValue's List.Find predicate and compares only that
        /// number.
        /// </summary>
        private sealed class TagMatcher
        {
            public int TagId;

            public TagMatcher()
            {
            }

            internal bool Matches(TiffImageFormat.TagValue value)
            {
                return (value.Tag == this.TagId);
            }
        }

        /// <summary>
        /// Passed to ReadIfd and stored on each TagValue; under parent 0x927c GetTagName uses it to
        /// choose between the MakerNote and Embedded tables.
        /// </summary>
        public enum TagTable
        {
            Tiff,
            MakerNote,
            Exif,
            Gps,
            Embedded
        }

        /// <summary>
        /// Lists the type codes in the same order as typeSizes, so each member's numeric value is
        /// its index there: Rational is 5 and has size 8.
        /// </summary>
        private enum TiffDataType
        {
            None,
            Byte,
            Ascii,
            Short,
            Long,
            Rational,
            SByte,
            Undefined,
            SShort,
            SLong,
            SRational,
            Float,
            Double
        }
    }
}
