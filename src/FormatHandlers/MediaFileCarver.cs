/*
 * Recognises media files built from size-prefixed "atoms" from the first bytes at a disk position,
 * recovers their length, and pulls out names, dates, dimensions and preview images. Detect
 * classifies a header, and Carve walks the top-level atoms to set the recovered size, timestamp
 * and name on a record. Extract walks the same atoms to fill a metadata sink and choose a preview
 * image. ParseChunks walks the top level and hands some atoms to ParseContainer, which recurses
 * and builds the small reader objects. Every read goes through the shared Carver.SharedBuffer, so
 * each reader copies out what it needs before the next read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FormatHandlers
{

    /// <summary>
    /// Carver for one family of atom-based audio, video and picture formats. Each atom starts with
    /// a big-endian 32-bit size and a four-byte type code, and a size of 1 means a 64-bit size
    /// follows.
    /// </summary>
    public class MediaFileCarver : Carver
    {
        /// <summary>
        /// Upper bound on the reader objects collected into one atoms list; once reached, further
        /// readers are not created but walking continues.
        /// </summary>
        private const int MaxObjects = 64;
        /// <summary>
        /// Type codes accepted at the top level. Detect checks the atom after the first one against
        /// this list, and ParseChunks stops at the first top-level atom whose type is not in it.
        /// </summary>
        private string[] atomTypes = new string[]
        {
            StringTable.CachedText1330(),
            StringTable.CachedText1331(),
            StringTable.CachedText1332(),
            StringTable.CachedText1333(),
            StringTable.CachedText1334(),
            StringTable.CachedText1335(),
            StringTable.CachedText1336(),
            StringTable.CachedText1337(),
            StringTable.CachedText1338(),
            StringTable.CachedText1339(),
            StringTable.CachedText1340(),
            StringTable.CachedText1341(),
            StringTable.CachedText1342(),
            StringTable.CachedText1343(),
            StringTable.CachedText1344(),
            StringTable.CachedText1345(),
            StringTable.CachedText1346(),
            StringTable.CachedText1347(),
            StringTable.CachedText1009(),
            StringTable.CachedText1348(),
            StringTable.CachedText1349(),
            StringTable.CachedText1350(),
            StringTable.CachedText1351(),
            StringTable.CachedText1352(),
            StringTable.CachedText1353(),
            StringTable.CachedText1354(),
            StringTable.CachedText1355(),
            StringTable.CachedText1356(),
            StringTable.CachedText1357(),
            StringTable.CachedText1358(),
            StringTable.CachedText1359(),
            StringTable.CachedText1360(),
            StringTable.CachedText1361(),
            StringTable.CachedText1025(),
            StringTable.CachedText1362(),
            StringTable.CachedText1363(),
            StringTable.CachedText1364(),
            StringTable.CachedText1365(),
            StringTable.CachedText1366(),
            StringTable.CachedText1367(),
            StringTable.CachedText445(),
            StringTable.CachedText1368(),
            StringTable.CachedText1369(),
            StringTable.CachedText1370(),
            StringTable.CachedText1371(),
            StringTable.CachedText1372(),
            StringTable.CachedText1373(),
            StringTable.CachedText1374(),
            StringTable.CachedText1375(),
            StringTable.CachedText1376()
        };

        /// <summary>
        /// Registers eleven format definitions in a fixed order. Detect, GetFileName and Carve
        /// refer to them only by index (0 to 10), so inserting or reordering entries changes which
        /// format each check selects. Indices 6, 8, 9 and 10 are the Pictures entries.
        /// </summary>
        public MediaFileCarver()
        {
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1377()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1378()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1379()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1380()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText933(), StringTable.CachedText1381()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText1382()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1260(), StringTable.CachedText1383()));
            this.Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText966(), StringTable.CachedText1384()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1260(), StringTable.CachedText1385()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1260(), StringTable.CachedText1386()));
            this.Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1260(), StringTable.CachedText1387()));
        }

        /// <summary>
        /// Classifies a header by the four bytes at offsets 4 to 7, which hold the first atom's
        /// type code, and returns one of the registered definitions or null. The disk and position
        /// are used only in the branch that looks past the first atom.
        /// </summary>
        public override FormatDefinition Detect(byte[] header, DiskStream disk, long position)
        {
            FormatDefinition recognized = null;
            // First case: the four bytes match a type code followed by a brand code at bytes 8 to
            // 11, which selects the format.
            if (header[4] == 102 && header[5] == 116 && header[6] == 121 && header[7] == 112)
            {
                // The brand is trimmed and lowercased, so the comparisons below match regardless
                // of case or trailing spaces.
                string brand = Encoding.ASCII.GetString(header, 8, 4).Trim().ToLower();
                // Tests run in order and the first match wins, so a brand that begins with more
                // than one listed prefix takes the earlier branch. If no brand matches but the
                // first two header bytes are zero, index 1 is used as a fallback.
                if (brand.StartsWith(StringTable.CachedText1388()))
                    recognized = this.Formats()[0];
                else if (brand.StartsWith(StringTable.CachedText84()))
                    recognized = this.Formats()[4];
                else if (brand.StartsWith(StringTable.CachedText472()) || brand == StringTable.CachedText1389() || brand == StringTable.CachedText1390() || brand == StringTable.CachedText1361())
                    recognized = this.Formats()[5];
                else if (brand.StartsWith(StringTable.CachedText466()))
                    recognized = this.Formats()[1];
                else if (brand.StartsWith(StringTable.CachedText467()) || brand.StartsWith(StringTable.CachedText1391()))
                    recognized = this.Formats()[2];
                else if (brand.StartsWith(StringTable.CachedText471()))
                    recognized = this.Formats()[3];
                else if (brand == StringTable.CachedText445() || brand == StringTable.CachedText1368() || brand == StringTable.CachedText1392() || brand.StartsWith(StringTable.CachedText1393()) || brand.StartsWith(StringTable.CachedText1394()))
                    recognized = this.Formats()[6];
                else if (brand.StartsWith(StringTable.CachedText1395()))
                    recognized = this.Formats()[7];
                else if (brand.StartsWith(StringTable.CachedText1396()))
                    recognized = this.Formats()[8];
                else if (brand.StartsWith(StringTable.CachedText1397()))
                    recognized = this.Formats()[9];
                else if (header[0] == 0 && header[1] == 0)
                    recognized = this.Formats()[1];
            }
            else if (header[4] == 115 && header[5] == 107 && header[6] == 105 && header[7] == 112)
            {
                // Second case: the header is accepted as format 0 only if the text of atomTypes[2]
                // appears anywhere in it.
                if (Utilities.IndexOfAscii(header, StringTable.CachedText1332(), 0, header.Length) > -1)
                    recognized = this.Formats()[0];
            }
            else if (header[4] == 109 && header[5] == 100 && header[6] == 97 && header[7] == 116
                || header[4] == 109 && header[5] == 111 && header[6] == 111 && header[7] == 118)
            {
                // Third case (two possible type codes): with no disk, nothing can be read past the
                // header and the result stays null.
                if (disk != null)
                {
                    try
                    {
                        // The first atom's size is read big-endian from bytes 0 to 3. For example,
                        // bytes 00 00 00 20 give 32, so the next atom header is looked for 32
                        // bytes after the position.
                        uint atomSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(header, 0));
                        disk.Seek(position);
                        // Moves to the position plus the first atom's size and reads that atom's
                        // 8-byte header into the shared buffer.
                        disk.Advance((long)atomSize);
                        disk.Read(Carver.SharedBuffer, 0, 8);
                        string nextType = Encoding.ASCII.GetString(Carver.SharedBuffer, 4, 4);
                        bool known = false;
                        // The header is accepted only when the following atom's type is also a
                        // known top-level type, which cuts down false hits on chance byte matches.
                        for (int index = 0; index < this.atomTypes.Length; ++index)
                        {
                            if (nextType == this.atomTypes[index])
                            {
                                known = true;
                                break;
                            }
                        }
                        // Any read or seek failure falls into the empty catch and leaves the
                        // result null, so a truncated disk rejects the candidate rather than
                        // throwing.
                        if (known)
                            recognized = this.Formats()[0];
                    }
                    catch
                    {
                    }
                }
            }
            else if (header[4] == 74 && header[5] == 88 && header[6] == 76 && header[7] == 32 && header[0] == 0 && header[1] == 0 && header[2] == 0 && header[3] == 12)
                recognized = this.Formats()[10];
            // Null means not recognised. A 12-byte first atom with the type checked just above
            // selects index 10.
            return recognized;
        }

        /// <summary>
        /// Picks the third argument passed to BuildFileName from the record's owning definition.
        /// Index 4 gets one value, indices 6, 8 and 9 share another, and every other definition,
        /// index 10 included, gets the default.
        /// </summary>
        public override string GetFileName(DiskStream disk, RecordBase record)
        {
            if (record.Owner.Equals((object)this.Formats()[4]))
                return this.BuildFileName(disk, record, StringTable.CachedText1398());
            if (record.Owner.Equals((object)this.Formats()[6]) || record.Owner.Equals((object)this.Formats()[8]) || record.Owner.Equals((object)this.Formats()[9]))
                return this.BuildFileName(disk, record, StringTable.CachedText1265());
            return this.BuildFileName(disk, record, StringTable.CachedText1153());
        }

        /// <summary>
        /// Fills the preview image and metadata for a stream positioned at the start of the file.
        /// The containerPath and scanMode parameters are not read here.
        /// </summary>
        public override void Extract(Stream stream, ref Image image, ref string containerPath, ref ExtractStatus status, MetadataSink metadata, bool scanMode)
        {
            // Both outputs are reset first, so the caller sees null and ExtractStatus.None when
            // nothing is found.
            image = null;
            status = ExtractStatus.None;
            long lastPosition = 0L;
            List<string> atomNames = new List<string>();
            List<object> atoms = new List<object>();
            // The last argument is true, so walking stops at the first atom whose data reaches or
            // passes the end of the stream. The accumulated length is not used afterwards.
            this.ParseChunks(stream, ref lastPosition, atomNames, atoms, true);
            // Find returns the first matching reader, so only the first metadata atom found
            // contributes a title or thumbnail.
            MetadataAtomReader metadataAtom = (MetadataAtomReader)atoms.Find(el => el is MetadataAtomReader);
            if (metadataAtom != null && metadataAtom.Thumbnail != null)
                image = metadataAtom.Thumbnail;
            // Everything below, including decoding of embedded images, runs only when a metadata
            // sink is supplied. Without one, only the metadata thumbnail can be returned.
            if (metadata != null)
            {
                if (metadataAtom != null)
                {
                    metadata.Add3(StringTable.CachedText354(), metadataAtom.Title);
                    metadata.Add3(StringTable.CachedText1399(), metadataAtom.Description);
                    metadata.Add3(StringTable.CachedText1400(), metadataAtom.Comment);
                    metadata.Add3(StringTable.CachedText1401(), metadataAtom.Copyright);
                    metadata.Add3(StringTable.CachedText1402(), metadataAtom.Software);
                }
                // The averaged value (size divided by count) is passed to
                // Utilities.FormatDuration. For example, 90000 over a count of 600 gives 150.
                GenericStreamInfo genericInfo = (GenericStreamInfo)atoms.Find(el => el is GenericStreamInfo);
                if (genericInfo != null)
                {
                    metadata.Add3(StringTable.CachedText1403(), Utilities.FormatDuration(genericInfo.SampleSize));
                    metadata.Add3(StringTable.CachedText1404(), genericInfo.FirstSeen.ToShortDateString());
                    metadata.Add3(StringTable.CachedText1405(), genericInfo.LastSeen.ToShortDateString());
                }
                AudioStreamInfo audioInfo = (AudioStreamInfo)atoms.Find(el => el is AudioStreamInfo);
                if (audioInfo != null)
                {
                    metadata.Add3(StringTable.CachedText1406(), Utilities.FormatDuration(audioInfo.AverageSize));
                    metadata.Add3(StringTable.CachedText1407(), audioInfo.Started.ToShortDateString());
                    metadata.Add3(StringTable.CachedText1408(), audioInfo.Ended.ToShortDateString());
                }
                // The first video reader found supplies ResolutionX, the two dates and the integer
                // width and height.
                VideoStreamInfo videoInfo = (VideoStreamInfo)atoms.Find(el => el is VideoStreamInfo);
                if (videoInfo != null)
                {
                    metadata.Add3(StringTable.CachedText1409(), videoInfo.ResolutionX.ToString());
                    metadata.Add3(StringTable.CachedText1410(), videoInfo.Created.ToShortDateString());
                    metadata.Add3(StringTable.CachedText1411(), videoInfo.Modified.ToShortDateString());
                    metadata.Add3(StringTable.CachedText1412(), videoInfo.Width.ToString());
                    metadata.Add3(StringTable.CachedText1413(), videoInfo.Height.ToString());
                }
                // Each EmbeddedOffsets may point at an image inside its atom. Primary offsets are
                // tried first for all entries, and secondary offsets only when no primary one
                // decoded.
                List<object> embeddedList = atoms.FindAll(el => el is EmbeddedOffsets);
                if (embeddedList != null && embeddedList.Count > 0)
                {
                    foreach (EmbeddedOffsets offsets in embeddedList)
                    {
                        // A negative offset means the marker was not found when the atom was
                        // scanned.
                        if (offsets.PrimaryOffset >= 0L)
                        {
                            try
                            {
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    // The copy length is clipped to the bytes left in the stream.
                                    // With Size 5000, length 10000 and offset 8000, only 2000
                                    // bytes are copied.
                                    long copyLength = Math.Min(offsets.Size, stream.Length - offsets.PrimaryOffset);
                                    // Skips entries with nothing to copy or too many bytes for the
                                    // int count that CopyBytes takes. The continue still disposes
                                    // the MemoryStream through the using block.
                                    if (copyLength <= 0L || copyLength > int.MaxValue)
                                        continue;
                                    stream.Seek(offsets.PrimaryOffset, SeekOrigin.Begin);
                                    Utilities.CopyBytes(stream, memoryStream, (int)copyLength);
                                    memoryStream.Seek(0L, SeekOrigin.Begin);
                                    // The decoded bitmap is copied into a new Bitmap so the result
                                    // no longer depends on the MemoryStream, which is disposed
                                    // when the block ends. Each later success overwrites the
                                    // image, so the last decodable entry wins, replacing any
                                    // metadata thumbnail as well.
                                    using (Bitmap decoded = new Bitmap(memoryStream))
                                        image = new Bitmap(decoded);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Secondary offsets are tried only when no image was obtained from the
                    // thumbnail or from any primary offset.
                    if (image == null)
                    {
                        foreach (EmbeddedOffsets offsets in embeddedList)
                        {
                            if (offsets.SecondaryOffset >= 0L)
                            {
                                try
                                {
                                    using (MemoryStream memoryStream = new MemoryStream())
                                    {
                                        long copyLength = Math.Min(offsets.Size, stream.Length - offsets.SecondaryOffset);
                                        if (copyLength <= 0L || copyLength > int.MaxValue)
                                            continue;
                                        stream.Seek(offsets.SecondaryOffset, SeekOrigin.Begin);
                                        Utilities.CopyBytes(stream, memoryStream, (int)copyLength);
                                        memoryStream.Seek(0L, SeekOrigin.Begin);
                                        using (Bitmap decoded = new Bitmap(memoryStream))
                                            image = new Bitmap(decoded);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the recovered size, timestamp and name on a record whose start is record.Id.
        /// </summary>
        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            List<string> atomNames = new List<string>();
            List<object> atoms = new List<object>();
            using (SliceStream slice = new SliceStream(disk, record.Id))
            {
                // record.Id is the start of the slice and record.FileSize receives the parsed
                // length, which is the recovered file size.
                this.ParseChunks(slice, ref record.FileSize, atomNames, atoms, false);
            }
            // For the non-picture definitions (everything except indices 6, 8, 9 and 10), the walk
            // must have seen both atomTypes[2] and atomTypes[1] at the top level. Otherwise the
            // size is set to 0.
            if (!record.Owner.Equals((object)this.Formats()[6]) && !record.Owner.Equals((object)this.Formats()[8]) && !record.Owner.Equals((object)this.Formats()[9]) && !record.Owner.Equals((object)this.Formats()[10]))
            {
                if (!atomNames.Contains(StringTable.CachedText1332()) || !atomNames.Contains(StringTable.CachedText1331()))
                    record.FileSize = 0L;
            }
            try
            {
                // Errors while reading these readers' fields are swallowed, so the size set above
                // is kept even if naming fails.
                GenericStreamInfo genericInfo = (GenericStreamInfo)atoms.Find(el => el is GenericStreamInfo);
                if (genericInfo != null)
                {
                    // Dates with year 1970 or earlier are ignored. When both dates are later, the
                    // second assignment wins, so LastSeen takes precedence over FirstSeen.
                    if (genericInfo.FirstSeen.Year > 1970)
                        record.Ticks = genericInfo.FirstSeen.Ticks;
                    if (genericInfo.LastSeen.Year > 1970)
                        record.Ticks = genericInfo.LastSeen.Ticks;
                }
                // The name is built from the title, prefixed by the description and a separator
                // when one is present.
                MetadataAtomReader metadataAtom = (MetadataAtomReader)atoms.Find(el => el is MetadataAtomReader);
                if (metadataAtom != null)
                {
                    if (metadataAtom.Title != null)
                        record.Name = metadataAtom.Title;
                    // With only a description, record.Name may still be null here, so the result
                    // is the description, the separator and an empty name.
                    if (metadataAtom.Description != null)
                        record.Name = metadataAtom.Description + StringTable.CachedText417() + record.Name;
                    // Names that trim to empty become null rather than an empty string.
                    if (record.Name != null)
                    {
                        record.Name = record.Name.Trim();
                        if (record.Name.Length == 0)
                            record.Name = null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks top-level atoms from the stream's current position and returns through
        /// lastPosition the sum of their sizes, which is the length Carve stores as the file size.
        /// atomNames receives each accepted type in order, and atoms receives the reader objects
        /// built along the way.
        /// </summary>
        public void ParseChunks(Stream stream, ref long lastPosition, List<string> atomNames, List<object> atoms, bool stopAtEnd = false)
        {
            // The length is reset first, so the caller's initial value is discarded.
            lastPosition = 0L;
            while (true)
            {
                // Ending at the stream length is the normal exit for a complete file.
                if (stream.Position >= stream.Length)
                    break;
                // Reads the 8-byte header into the shared buffer. The type is copied into a string
                // before any nested parse reuses that buffer.
                stream.Read(Carver.SharedBuffer, 0, 8);
                int headerLength = 0;
                uint size32 = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, headerLength));
                headerLength += 4;
                long size = size32;
                string atomType = Encoding.ASCII.GetString(Carver.SharedBuffer, headerLength, 4);
                headerLength += 4;
                bool known = false;
                for (int index = 0; index < this.atomTypes.Length; ++index)
                {
                    if (atomType.Equals(this.atomTypes[index]))
                    {
                        known = true;
                        break;
                    }
                }
                // An unknown type ends the walk without adding its size, so trailing data after
                // the last known atom is not counted.
                if (!known)
                    break;
                atomNames.Add(atomType);
                // A size of 1 means a 64-bit big-endian size follows in the next 8 bytes, and the
                // header grows to 16 bytes. A stored size of 5000 then leaves 4984 bytes of data.
                if (size == 1L)
                {
                    stream.Read(Carver.SharedBuffer, headerLength, 8);
                    size = (long)Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, headerLength));
                    headerLength += 8;
                }
                // Catches sizes smaller than their own header, including 0. These end the walk
                // because a seek by a negative data size would go backwards.
                if (size < headerLength)
                    break;
                long dataSize = size - headerLength;
                // The length grows by the whole atom size. For example, atoms of 32, 1000 and 24
                // bytes give 1056.
                lastPosition += size;
                // These two types are descended into. ParseContainer restores the position it
                // started from, so the seek below still lands at the next sibling.
                if (atomType == StringTable.CachedText1331() || atomType == StringTable.CachedText1336())
                    this.ParseContainer(stream, dataSize, atoms);
                // The size minus 8 is passed as the length, measured from the start of the data.
                if (atomType == StringTable.CachedText1025() && atoms.Count < MaxObjects)
                    atoms.Add(new EmbeddedOffsets(stream, size - 8L));
                // In stop-at-end mode, an atom whose data reaches or passes the end of the stream
                // is counted and then ends the walk without seeking.
                if (stopAtEnd && stream.Position + dataSize >= stream.Length)
                    break;
                // Skips the data to reach the next header. A data size of 0 needs no seek.
                if (dataSize > 0L)
                    stream.Seek(dataSize, SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Recursively walks child atoms within containerSize bytes starting at the current
        /// position and adds reader objects for recognised types. It always seeks back to where it
        /// started, even after an exception.
        /// </summary>
        private void ParseContainer(Stream stream, long containerSize, List<object> atoms)
        {
            // Saved so the finally block can restore it, which keeps the caller's own seek-by-size
            // arithmetic correct.
            long startPosition = stream.Position;
            try
            {
                long consumed = 0L;
                while (consumed < containerSize)
                {
                    if (stream.Position >= stream.Length)
                        break;
                    stream.Read(Carver.SharedBuffer, 0, 8);
                    int headerLength = 0;
                    uint size32 = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, headerLength));
                    headerLength += 4;
                    long size = size32;
                    string atomType = Encoding.ASCII.GetString(Carver.SharedBuffer, headerLength, 4);
                    headerLength += 4;
                    if (size == 1L)
                    {
                        stream.Read(Carver.SharedBuffer, headerLength, 8);
                        // Unlike ParseChunks, the extended size here is passed through
                        // Utilities.Low60Bits before use.
                        size = Utilities.Low60Bits(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, headerLength)));
                        headerLength += 8;
                    }
                    if (size < headerLength)
                        break;
                    long dataSize = size - headerLength;
                    // These three types are plain containers whose data is made only of child
                    // atoms, so they are descended into directly.
                    if (atomType == StringTable.CachedText1334() || atomType == StringTable.CachedText1337() || atomType == StringTable.CachedText1335())
                    {
                        this.ParseContainer(stream, dataSize, atoms);
                    }
                    else if (atomType == StringTable.CachedText1336())
                    {
                        // For this type, 4 bytes are skipped before its children. Afterwards the
                        // position is put back at the data start so the shared seek below advances
                        // by exactly dataSize.
                        long innerPosition = stream.Position;
                        stream.Seek(4L, SeekOrigin.Current);
                        this.ParseContainer(stream, dataSize, atoms);
                        stream.Seek(innerPosition, SeekOrigin.Begin);
                    }
                    else if (atomType == StringTable.CachedText1333() && atoms.Count < MaxObjects)
                        atoms.Add(new GenericStreamInfo(stream));
                    else if (atomType == StringTable.CachedText1340() && atoms.Count < MaxObjects)
                        atoms.Add(new VideoStreamInfo(stream));
                    else if (atomType == StringTable.CachedText1341() && atoms.Count < MaxObjects)
                        atoms.Add(new AudioStreamInfo(stream));
                    else if (atomType == StringTable.CachedText1354() && atoms.Count < MaxObjects)
                        atoms.Add(new MetadataAtomReader(stream, (int)size - 8));
                    else if (atomType == StringTable.CachedText1025() && atoms.Count < MaxObjects)
                        atoms.Add(new EmbeddedOffsets(stream, size - 8L));
                    // consumed counts whole atom sizes, so a child whose size runs past
                    // containerSize ends the loop after it is processed.
                    consumed += size;
                    if (dataSize > 0L)
                        stream.Seek(dataSize, SeekOrigin.Current);
                }
            }
            catch
            {
            }
            finally
            {
                // The restoring seek has its own catch so that a failing seek cannot throw out of
                // the finally block.
                try
                {
                    stream.Seek(startPosition, SeekOrigin.Begin);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records where an embedded image may start inside an atom, found by scanning the start of
        /// the atom's data for two marker strings.
        /// </summary>
        private class EmbeddedOffsets
        {
            /// <summary>
            /// Data start of the atom; the constructor seeks back here when it finishes.
            /// </summary>
            protected long StartPosition;
            public long Size;
            public long SecondaryOffset = -1L;
            public long PrimaryOffset = -1L;

            public EmbeddedOffsets(Stream stream, long size)
            {
                this.StartPosition = stream.Position;
                // Size is clipped to the bytes left in the stream and never negative. For example,
                // a requested 9000 bytes with 3000 remaining gives 3000.
                this.Size = Math.Max(0L, Math.Min(size, stream.Length - this.StartPosition));
                // At most 64 KiB, and never more than the shared buffer, is scanned. Read may
                // return fewer bytes, so the actual count replaces the request.
                int scanLength = (int)Math.Min(this.Size, Math.Min(65536L, (long)Carver.SharedBuffer.Length));
                scanLength = stream.Read(Carver.SharedBuffer, 0, scanLength);
                if (scanLength > 4)
                {
                    // The scan range ends 4 bytes before the bytes read.
                    int index = Utilities.IndexOfAscii(Carver.SharedBuffer, StringTable.CachedText2387(), 0, scanLength - 4);
                    // The image is taken to start 20 bytes after the marker. A marker found at
                    // index 100 in an atom starting at 5000 gives offset 5120.
                    if (index >= 0)
                        this.PrimaryOffset = index + this.StartPosition + 20L;
                    index = Utilities.IndexOfAscii(Carver.SharedBuffer, StringTable.CachedText2388(), 0, scanLength - 4);
                    if (index >= 0)
                        this.SecondaryOffset = index + this.StartPosition + 20L;
                }
                // Restores the position so that the caller's seek by the atom's data size still
                // reaches the next atom.
                stream.Seek(this.StartPosition, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Reads a metadata atom's children into text fields and an optional thumbnail.
        /// </summary>
        private class MetadataAtomReader
        {
            protected long AtomStart;
            public string Description;
            public string Title;
            public string Copyright;
            public string Comment;
            public string Software;
            public Image Thumbnail;

            /// <summary>
            /// length is the byte count of the child atoms, starting at the current position. The
            /// stream is returned to that start when done.
            /// </summary>
            public MetadataAtomReader(Stream stream, int length)
            {
                this.AtomStart = stream.Position;
                int consumed = 0;
                while (consumed < length)
                {
                    stream.Read(Carver.SharedBuffer, 0, 8);
                    int headerLength = 0;
                    uint size32 = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, headerLength));
                    headerLength += 4;
                    long size = size32;
                    // Windows-1252 is used for these type codes, so bytes above 127 map to
                    // distinct characters rather than collapsing to '?' as ASCII decoding would.
                    string atomType = Encoding.GetEncoding(1252).GetString(Carver.SharedBuffer, headerLength, 4);
                    headerLength += 4;
                    if (size == 1L)
                    {
                        stream.Read(Carver.SharedBuffer, headerLength, 8);
                        size = (long)Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, headerLength));
                        headerLength += 8;
                    }
                    // Sizes below the header or above 256 MiB end the loop, which also keeps the
                    // int casts below from overflowing.
                    if (size < headerLength || size > 268435456L)
                        break;
                    long dataSize = size - headerLength;
                    // Each recognised child is handed to ReadDataAtom, and its result is kept only
                    // if it has the expected kind (text, or an image for the thumbnail).
                    // Unrecognised children are skipped by their data size.
                    if (atomType == StringTable.CachedText2389())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is string)
                            this.Title = (string)value;
                    }
                    else if (atomType == StringTable.CachedText2390() || atomType == StringTable.CachedText2391())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is string)
                            this.Description = (string)value;
                    }
                    else if (atomType == StringTable.CachedText2392())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is string)
                            this.Copyright = (string)value;
                    }
                    else if (atomType == StringTable.CachedText2393())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is string)
                            this.Comment = (string)value;
                    }
                    else if (atomType == StringTable.CachedText2394())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is string)
                            this.Software = (string)value;
                    }
                    else if (atomType == StringTable.CachedText2395())
                    {
                        object value = ReadDataAtom(stream, (int)dataSize);
                        if (value is Image)
                            this.Thumbnail = (Image)value;
                    }
                    else if (dataSize > 0L)
                        stream.Seek(dataSize, SeekOrigin.Current);
                    // The whole child size is added, header included, so the loop ends once the
                    // children cover length.
                    consumed += (int)size;
                }
                // Seeks back to the start so the caller can skip the whole atom by its own data
                // size.
                stream.Seek(this.AtomStart, SeekOrigin.Begin);
            }

            /// <summary>
            /// Scans the sub-atoms within length bytes for one of a specific type whose payload
            /// carries an 8-byte prefix, and decodes the payload. The last decodable sub-atom wins,
            /// and null is returned if none decodes.
            /// </summary>
            private static object ReadDataAtom(Stream stream, int length)
            {
                object result = null;
                int consumed = 0;
                while (consumed < length)
                {
                    stream.Read(Carver.SharedBuffer, 0, 8);
                    int headerLength = 0;
                    uint size32 = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, headerLength));
                    headerLength += 4;
                    long size = size32;
                    string atomType = Encoding.ASCII.GetString(Carver.SharedBuffer, headerLength, 4);
                    headerLength += 4;
                    if (size == 1L)
                    {
                        stream.Read(Carver.SharedBuffer, headerLength, 8);
                        size = (long)Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, headerLength));
                        headerLength += 8;
                    }
                    if (size < headerLength || size > 268435456L)
                        break;
                    long dataSize = size - headerLength;
                    // The payload must be longer than the 8-byte prefix, whose first 4 bytes give
                    // the value kind as a big-endian integer.
                    if (atomType == StringTable.CachedText1010() && dataSize > 8L)
                    {
                        stream.Read(Carver.SharedBuffer, 0, 8);
                        uint dataKind = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0));
                        // Kind 1 is decoded as UTF-8 and kind 2 as big-endian UTF-16, both only
                        // when the data size is under 4096 bytes. The text length is the data size
                        // minus the 8-byte prefix.
                        if (dataKind == 1u && dataSize < 4096L)
                        {
                            stream.Read(Carver.SharedBuffer, 0, (int)dataSize - 8);
                            result = Encoding.UTF8.GetString(Carver.SharedBuffer, 0, (int)dataSize - 8);
                        }
                        else if (dataKind == 2u && dataSize < 4096L)
                        {
                            stream.Read(Carver.SharedBuffer, 0, (int)dataSize - 8);
                            result = Encoding.BigEndianUnicode.GetString(Carver.SharedBuffer, 0, (int)dataSize - 8);
                        }
                        else if ((dataKind == 13u || dataKind == 14u || dataKind == 27u) && dataSize < 1048576L)
                        {
                            // Kinds 13, 14 and 27 are decoded as images when under 1 MiB. The
                            // position after the prefix is saved so the payload can be skipped
                            // even if decoding fails.
                            long position = stream.Position;
                            try
                            {
                                byte[] buffer = new byte[dataSize - 8L];
                                stream.Read(buffer, 0, buffer.Length);
                                // The MemoryStream is not disposed here, because an Image made by
                                // Image.FromStream needs its stream for as long as the image is
                                // used.
                                result = Image.FromStream(new MemoryStream(buffer));
                            }
                            catch
                            {
                            }
                            // Moves to the end of the payload whether or not the read and decode
                            // succeeded.
                            stream.Seek(position + dataSize - 8L, SeekOrigin.Begin);
                        }
                    }
                    else if (dataSize > 0L)
                        stream.Seek(dataSize, SeekOrigin.Current);
                    // Whole sub-atom sizes are counted against length, as in the outer reader.
                    consumed += (int)size;
                }
                // Returns null when no sub-atom produced text or an image.
                return result;
            }
        }

        /// <summary>
        /// Reads two dates, ResolutionX and a width and height from a versioned header whose fields
        /// follow the 4-byte version/flags word.
        /// </summary>
        private class VideoStreamInfo : StreamHeaderBase
        {
            public DateTime Created;
            public DateTime Modified;
            public ulong AverageSampleSize;
            public uint ResolutionX;
            public uint Width;
            public uint Height;

            public VideoStreamInfo(Stream stream)
              : base(stream)
            {
                ulong size = 0;
                uint sampleCount = 0;
                int offset = 0;
                // Version 1 stores the dates and the size as 64-bit fields, and other versions as
                // 32-bit fields. The dates are converted by Utilities.FromMacEpochSeconds.
                if (this.Version == 1)
                {
                    stream.Read(Carver.SharedBuffer, 0, 32);
                    this.Created = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    this.Modified = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    this.ResolutionX = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    // Four bytes after ResolutionX are skipped in both layouts before the size
                    // field.
                    offset += 4;
                    size = Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                }
                else
                {
                    stream.Read(Carver.SharedBuffer, 0, 20);
                    this.Created = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    this.Modified = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    this.ResolutionX = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    offset += 4;
                    size = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                }
                // sampleCount stays 0 in this class, so the divisor is 1 and AverageSampleSize
                // equals the size read.
                this.AverageSampleSize = size / (uint)(sampleCount > 0u ? (int)sampleCount : 1);
                // Reads the next 60 bytes, of which the last 8 (offsets 52 and 56) hold the width
                // and height.
                stream.Read(Carver.SharedBuffer, 0, 60);
                offset = 52;
                this.Width = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                offset += 4;
                // Shifting right by 16 keeps the integer part of a 16.16 fixed-point value. For
                // example, 0x07800000 becomes 1920.
                this.Width >>= 16;
                this.Height = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                this.Height >>= 16;
                // Returns to the data start recorded by the base class, as the caller's skip by
                // data size requires.
                stream.Seek(this.BaseOffset, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Reads two dates and an averaged size from a versioned header.
        /// </summary>
        private class AudioStreamInfo : StreamHeaderBase
        {
            public DateTime Started;
            public DateTime Ended;
            public ulong AverageSize;

            public AudioStreamInfo(Stream stream)
              : base(stream)
            {
                ulong size = 0;
                uint sampleCount = 0;
                // 32 bytes are read for both versions. The 32-bit layout uses only the first 16.
                stream.Read(Carver.SharedBuffer, 0, 32);
                int offset = 0;
                if (this.Version == 1)
                {
                    this.Started = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    this.Ended = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    sampleCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    size = Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                }
                else
                {
                    this.Started = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    this.Ended = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    sampleCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    size = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                }
                // Divides the size by the count, treating a count of 0 as 1. For example, 44100
                // over 441 gives 100, and 500 over 0 gives 500.
                this.AverageSize = size / (uint)(sampleCount > 0u ? (int)sampleCount : 1);
                // Seeks back to the data start so the enclosing parser's position arithmetic still
                // holds.
                stream.Seek(this.BaseOffset, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Same layout and arithmetic as AudioStreamInfo. Extract formats SampleSize as a duration,
        /// and Carve uses the two dates as the record time.
        /// </summary>
        private class GenericStreamInfo : StreamHeaderBase
        {
            public DateTime FirstSeen;
            public DateTime LastSeen;
            public ulong SampleSize;

            public GenericStreamInfo(Stream stream)
              : base(stream)
            {
                ulong size = 0;
                uint sampleCount = 0;
                stream.Read(Carver.SharedBuffer, 0, 32);
                int offset = 0;
                if (this.Version == 1)
                {
                    this.FirstSeen = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    this.LastSeen = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                    offset += 8;
                    sampleCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    size = Utilities.ToBigEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                }
                else
                {
                    this.FirstSeen = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    this.LastSeen = Utilities.FromMacEpochSeconds((ulong)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset)));
                    offset += 4;
                    sampleCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                    offset += 4;
                    size = Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, offset));
                }
                // A count of 0 is treated as 1 to avoid division by zero. For example, a size of
                // 3600 with count 0 stays 3600.
                this.SampleSize = size / (uint)(sampleCount > 0u ? (int)sampleCount : 1);
                stream.Seek(this.BaseOffset, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Reads the leading 4-byte version/flags word shared by the three header readers and
        /// remembers where their data starts.
        /// </summary>
        private class StreamHeaderBase
        {
            protected long BaseOffset;
            protected int Version;
            protected int HeaderLength;

            public StreamHeaderBase(Stream stream)
            {
                this.BaseOffset = stream.Position;
                stream.Read(Carver.SharedBuffer, 0, 4);
                // The version is the first byte. Subclasses choose between 64-bit (version 1) and
                // 32-bit field layouts from it.
                this.Version = (int)Carver.SharedBuffer[0];
                // Keeps the low 24 bits of the big-endian word. Bytes 01 00 00 03 give Version 1
                // and HeaderLength 3.
                this.HeaderLength = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 0)) & 16777215;
            }
        }
    }
}
