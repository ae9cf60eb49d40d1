/*
 * Recognizes a container made of GUID-tagged objects and reads the sub-objects of its first object
 * for metadata, stream types, a title, a creation date and an embedded picture. It can also
 * measure the file by adding up the lengths of its top-level objects. Detect checks fixed bytes
 * and, when a disk is given, runs ExamineFile in quick mode, so the chosen format depends on the
 * stream types found. Extract runs ExamineFile in quick mode to fill attributes and the thumbnail,
 * and Carve runs it in full mode to set the record's size, name and timestamp. Every read goes
 * through Carver.SharedBuffer, so each value is decoded before the next read overwrites the
 * buffer.
 */
using System;
using System.IO;
using System.Text;
using Core;
using App;
using App.Resources;
using System.Drawing;

namespace FileFormats
{
    public class AsfCarver : Carver
    {
        /// <summary>
        /// Byte form of the GUID the stream must start with. ToByteArray gives the byte order that
        /// BytesMatchAt compares with raw file bytes, and the full-mode size walk also counts this
        /// object as top-level.
        /// </summary>
        private byte[] headerGuid = new Guid(StringTable.CachedText940()).ToByteArray();
        /// <summary>
        /// Further GUIDs the full-mode walk accepts as top-level objects; the walk stops at the
        /// first object whose GUID matches none of these or headerGuid.
        /// </summary>
        private byte[] topLevelGuid1 = new Guid(StringTable.CachedText941()).ToByteArray();
        private byte[] topLevelGuid2 = new Guid(StringTable.CachedText942()).ToByteArray();
        private byte[] topLevelGuid3 = new Guid(StringTable.CachedText943()).ToByteArray();
        private byte[] topLevelGuid4 = new Guid(StringTable.CachedText944()).ToByteArray();
        private byte[] topLevelGuid5 = new Guid(StringTable.CachedText945()).ToByteArray();
        /// <summary>
        /// GUIDs of the sub-objects that ExamineFile parses inside the first object; any other
        /// sub-object is skipped by its stored length.
        /// </summary>
        private byte[] filePropertiesGuid = new Guid(StringTable.CachedText946()).ToByteArray();
        private byte[] streamPropertiesGuid = new Guid(StringTable.CachedText947()).ToByteArray();
        private byte[] contentDescriptionGuid = new Guid(StringTable.CachedText948()).ToByteArray();
        private byte[] extendedContentDescriptionGuid = new Guid(StringTable.CachedText949()).ToByteArray();
        /// <summary>
        /// Compared with the 16 bytes that follow a stream-properties sub-object's header, to set
        /// the audio and video flags.
        /// </summary>
        private byte[] audioMediaGuid = new Guid(StringTable.CachedText950()).ToByteArray();
        private byte[] videoMediaGuid = new Guid(StringTable.CachedText951()).ToByteArray();

        /// <summary>
        /// Registers two formats: index 0 is chosen for audio-only content, and index 1 for content
        /// with video or by Detect when no disk is given.
        /// </summary>
        public AsfCarver()
        {
            // add file types supported by this wrapper
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText933(), StringTable.CachedText952()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText953(), StringTable.CachedText954()));
        }

        /// <summary>
        /// examine a block of raw data and check if it an establish that it is indeed a file
        /// supported by this wrapper. If so, return a valid entry from the Formats list.
        /// Return null if no match.
        /// </summary>
        /// <param name="data">a data buffer containing the first bytes of the file to examine</param>
        /// <param name="f">the parent disk that the file resides on</param>
        /// <param name="offset">the offset on f that this file is found at</param>
        /// <returns>the file type entry that exactly matches this file</returns>
        public override FormatDefinition Detect(byte[] data, DiskStream f, long offset)
        {
            // Stays null, meaning no match, when the bytes differ or when parsing finds neither an
            // audio nor a video stream.
            FormatDefinition format = null;
            // Seven fixed bytes at the start plus byte 29, the last byte of the 30-byte prefix
            // that ExamineFile reads, must match, so data must hold at least 30 bytes.
            if (data[0] == 0x30 && data[1] == 0x26 && data[2] == 0xb2 && data[3] == 0x75
                    && data[4] == 0x8e && data[5] == 0x66 && data[6] == 0xcf && data[29] == 0x02)
            {
                long size = 0;
                Image thumbnail = null;
                string title = StringTable.CachedText15();
                DateTime dateCreated = DateTime.MinValue;

                try
                {
                    if (f != null)
                    {
                        // Runs in quick mode with optimizeForThumbnails false, so only header
                        // sub-objects are read and no picture is decoded. Format is then set only
                        // from the stream types, and a matching signature with no audio or video
                        // stream still returns null.
                        using (SliceStream diskstream = new SliceStream(f, offset))
                        {

                            ExamineFile(diskstream, ref format, ref size, new MetadataSink(),
                                        ref thumbnail, false, ref title, ref dateCreated, true);
                        }
                    }
                    else
                    {
                        // With no disk nothing can be parsed, so the video format is assumed.
                        format = Formats()[1];
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged with the first format's name and the offset. Format
                    // is still null at this point, because ExamineFile assigns it only after its
                    // header loop finishes.
                    Utilities.WriteLog(string.Format(StringTable.CachedText955(), Formats()[0].Name(), offset.ToString(), ex.Message));
                }
            }
            return format;
        }

        /// <summary>
        /// Examine a file, DETAILED
        /// </summary>
        /// <param name="readFileObject">file to examine</param>
        /// <param name="thumbnail">Output: thumbnail returned by this function, if applicable</param>
        /// <param name="title">Output: title returned by this function, if applicable</param>
        /// <param name="status">Output: the status of the examination</param>
        /// <param name="attribs">Output: attributes returned by this function</param>
        /// <param name="optimizeForThumbnails">a hint not to waste too much time deducing the size, if all we need is the thumbnail</param>
        public override void Extract(Stream readFileObject, ref Image thumbnail, ref string title, ref ExtractStatus status, MetadataSink attribs, bool optimizeForThumbnails)
        {
            thumbnail = null;
            status = ExtractStatus.None;
            long fileSize = 0;
            FormatDefinition format = null;
            string localTitle = StringTable.CachedText15();
            DateTime dateCreated = DateTime.MinValue;
            // Runs in quick mode with optimizeForThumbnails true, so only attribs and thumbnail
            // reach the caller. The decoded format, size, date and title stay in locals, and the
            // title parameter is left unchanged.
            ExamineFile(readFileObject, ref format, ref fileSize, attribs, ref thumbnail, true, ref localTitle, ref dateCreated, true);
        }

        /// <summary>
        /// examine the file that the record points to on the disk, deducing
        /// its real size, its title and its creation date.
        /// </summary>
        /// <param name="disk">the disk that the file resides on</param>
        /// <param name="record">the record of the file to examine</param>
        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            FormatDefinition format = null;
            Image thumbnail = null;
            DateTime dateCreated = DateTime.MinValue;

            // record.Id is passed where Detect passes the match offset.
            using (SliceStream diskstream = new SliceStream(disk, record.Id))
            {

                // Full mode is used here, so the size stored in record.FileSize is the sum of the
                // top-level objects, replacing the declared size.
                ExamineFile(diskstream, ref format, ref record.FileSize, new MetadataSink(), ref thumbnail,
                            false, ref record.Name, ref dateCreated, false);
            }

            // MinValue means no usable creation time was found: there was no file-properties
            // sub-object, or its value was outside DateTime's range. In that case the record's
            // existing Ticks are kept.
            long ticksCreated = dateCreated.Ticks;
            if (ticksCreated != DateTime.MinValue.Ticks)
            {
                record.Ticks = dateCreated.Ticks;
            }

        }

        /// <summary>
        /// Examine a file, quick.
        /// </summary>
        /// <param name="readFileObject">the file to examine</param>
        /// <param name="format">Output:the format that applies to this file</param>
        /// <param name="realFileSize">Output:the file size</param>
        /// <param name="attribs">Output:The stored property values in the file</param>
        /// <param name="thumbnail">Output: retrieved thumbnail, if applicable</param>
        /// <param name="optimizeForThumbnails">flag telling whether we try to retrieve the embedded thumbnail</param>
        public void ExamineFile(Stream readFileObject, ref FormatDefinition format, ref long realFileSize, MetadataSink attribs,
                                      ref Image thumbnail, bool optimizeForThumbnails, ref string title, ref DateTime dateCreated, bool quickMode)
        {
            // Reads the 30-byte prefix of the first object: the GUID at 0, a 64-bit length at 16
            // and a 32-bit sub-object count at 24.
            readFileObject.Read(Carver.SharedBuffer, 0, 30);

            // On a mismatch every output is left as the caller set it.
            if (!Utilities.BytesMatchAt(Carver.SharedBuffer, 0, headerGuid, 0, 16))
            {
                return;
            }

            Utilities.Low60Bits(Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, 16)));
            int headerChunkCount = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(Carver.SharedBuffer, 24));

            // Caps the count at 24 so corrupt data cannot drive a long loop; a stored count of
            // 1000 gives 24 iterations.
            if (headerChunkCount > 24)
            {
                headerChunkCount = 24;
            }

            bool containsAudio = false, containsVideo = false;

            // Each sub-object starts with a 24-byte header: a 16-byte GUID and a 64-bit length
            // that includes the header. Every branch must leave the stream at the next sub-object,
            // so offset counts the bytes consumed from the current one and the closing seek skips
            // chunkLen minus offset.
            for (int i = 0; i < headerChunkCount; i++)
            {
                // Stops early at the end of the stream, whatever the stored count says.
                if (readFileObject.Position >= readFileObject.Length)
                {
                    break;
                }
                readFileObject.Read(Carver.SharedBuffer, 0, 24);
                int offset = 16; // skip the guid
                long chunkLen = Utilities.Low60Bits(Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset)));
                offset += 8;


                if (Utilities.BytesMatchAt(Carver.SharedBuffer, 0, filePropertiesGuid, 0, 16))
                {
                    // A file-properties sub-object shorter than 104 bytes ends the whole loop
                    // instead of being skipped, since the fields read below would lie outside it.
                    if (chunkLen < 104)
                    {
                        break;
                    }
                    // Reads bytes 24 to 103 into the same buffer positions, so offset indexes both
                    // the object and the buffer: file size at 40, creation time at 48 and play
                    // duration at 64.
                    readFileObject.Read(Carver.SharedBuffer, offset, 104 - offset);
                    offset += 16; // skip File GUID

                    realFileSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                    offset += 8;

                    long timeCreated = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                    offset += 8;

                    Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                    offset += 8;

                    long playDuration = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, offset));
                    offset += 8; // units: 10000000 time increments per second

                    try
                    {
                        // The creation value counts 100-nanosecond units from the origin built
                        // here, which is the same unit as DateTime ticks, so it is added to that
                        // origin's ticks. A result out of range throws, is ignored, and leaves
                        // dateCreated unchanged and the attribute unadded.
                        dateCreated = new DateTime(new DateTime(1601, 1, 1).Ticks + timeCreated);
                        attribs.Add3(Localizer.Translate(StringTable.CachedText956()), dateCreated.ToString());
                    }
                    catch
                    {
                    }


                    attribs.Add3(Localizer.Translate(StringTable.CachedText957()), realFileSize.ToString());
                    // Converts to whole seconds, then splits into seconds, minutes and hours, each
                    // formatted with CachedText166 and joined with CachedText16. For
                    // 37,250,000,000 units that is 3725 s, giving 5 s, 2 min and 1 h. Hours are
                    // not wrapped, so a long file can show more than 24.
                    playDuration /= 10000000L;
                    string playDurationString = (playDuration % 60).ToString(StringTable.CachedText166());
                    playDuration /= 60; // minutes
                    playDurationString = (playDuration % 60).ToString(StringTable.CachedText166()) + StringTable.CachedText16() + playDurationString;
                    playDuration /= 60; // hours
                    playDurationString = (playDuration).ToString(StringTable.CachedText166()) + StringTable.CachedText16() + playDurationString;
                    attribs.Add3(Localizer.Translate(StringTable.CachedText958()), playDurationString);

                    // Skips whatever lies past the 104 bytes already read.
                    if (chunkLen > 104)
                    {
                        readFileObject.Seek(chunkLen - 104, SeekOrigin.Current);
                    }
                    continue;
                }
                else if (Utilities.BytesMatchAt(Carver.SharedBuffer, 0, streamPropertiesGuid, 0, 16))
                {
                    // Needs the 24-byte header plus the 16-byte stream type GUID.
                    if (chunkLen < 40)
                    {
                        break;
                    }

                    readFileObject.Read(Carver.SharedBuffer, offset, 16);
                    // Several stream sub-objects can set both flags; video then takes precedence
                    // after the loop.
                    if (Utilities.BytesMatchAt(Carver.SharedBuffer, offset, audioMediaGuid, 0, 16))
                    {
                        containsAudio = true;
                    }
                    else if (Utilities.BytesMatchAt(Carver.SharedBuffer, offset, videoMediaGuid, 0, 16))
                    {
                        containsVideo = true;
                    }
                    offset += 16; // skip stream type

                    // offset is 40 here, so this skips the rest of the sub-object.
                    readFileObject.Seek(chunkLen - offset, SeekOrigin.Current);
                    continue;
                }
                else if (Utilities.BytesMatchAt(Carver.SharedBuffer, 0, contentDescriptionGuid, 0, 16))
                {
                    // Needs the header plus five 16-bit lengths, 34 bytes in all.
                    if (chunkLen < 34)
                    {
                        break;
                    }
                    readFileObject.Read(Carver.SharedBuffer, offset, 10);

                    // The five lengths give the byte sizes of five UTF-16 fields that follow in
                    // order. Each field is read with ReadIntoSharedBuffer, which consumes the
                    // whole field even when it is longer than the buffer.
                    ushort i1 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;
                    ushort i2 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;
                    ushort i3 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;
                    ushort i4 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;
                    ushort i5 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;
                    int read1 = ReadIntoSharedBuffer(readFileObject, i1);

                    // should be "Title"
                    string title1 = Utilities.TruncateAtNull(Encoding.Unicode.GetString(Carver.SharedBuffer, 0, read1)).Trim();
                    attribs.Add3(Localizer.Translate(StringTable.CachedText959()), title1);
                    offset += i1;

                    int read2 = ReadIntoSharedBuffer(readFileObject, i2);

                    string val = Utilities.TruncateAtNull(Encoding.Unicode.GetString(Carver.SharedBuffer, 0, read2)).Trim();
                    attribs.Add3(Localizer.Translate(StringTable.CachedText960()), val);
                    offset += i2;

                    // The first field replaces title only when it differs from CachedText15, the
                    // value the callers start title with.
                    if (title1 != StringTable.CachedText15())
                    {
                        title = title1;
                    }
                    // A differing second field is put in front of the current title with
                    // CachedText417 between them. The current title is either the first field or,
                    // if that did not differ, the caller's own title; in Carve that is record.Name
                    // as it was.
                    if (val != StringTable.CachedText15())
                    {
                        title = val + StringTable.CachedText417() + title;
                    }


                    int read3 = ReadIntoSharedBuffer(readFileObject, i3);
                    // Unlike the first two fields, the remaining three are trimmed but not cut at
                    // a null character.
                    attribs.Add3(Localizer.Translate(StringTable.CachedText961()), Encoding.Unicode.GetString(Carver.SharedBuffer, 0, read3).Trim());
                    offset += i3;


                    int read4 = ReadIntoSharedBuffer(readFileObject, i4);
                    attribs.Add3(Localizer.Translate(StringTable.CachedText962()), Encoding.Unicode.GetString(Carver.SharedBuffer, 0, read4).Trim());
                    offset += i4;

                    int read5 = ReadIntoSharedBuffer(readFileObject, i5);
                    attribs.Add3(Localizer.Translate(StringTable.CachedText963()), Encoding.Unicode.GetString(Carver.SharedBuffer, 0, read5).Trim());
                    offset += i5;

                    // offset now equals 34 plus the five lengths, so this skips any bytes that
                    // follow the fields.
                    readFileObject.Seek(chunkLen - offset, SeekOrigin.Current);
                    continue;
                }
                else if (Utilities.BytesMatchAt(Carver.SharedBuffer, 0, extendedContentDescriptionGuid, 0, 16))
                {
                    // Needs the header plus the 16-bit descriptor count.
                    if (chunkLen < 26)
                    {
                        break;
                    }
                    readFileObject.Read(Carver.SharedBuffer, offset, 2);

                    ushort recordsCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, offset));
                    offset += 2;

                    // At most 64 descriptors are read, which bounds the work on a corrupt count.
                    if (recordsCount > 64)
                    {
                        recordsCount = 64;
                    }
                    // Each descriptor is a 16-bit name length, the UTF-16 name, a 16-bit value
                    // type, a 16-bit value length and the value. offset adds each part so that the
                    // seek after the loop lands on the next sub-object.
                    for (int j = 0; j < recordsCount; j++)
                    {
                        readFileObject.Read(Carver.SharedBuffer, 0, 2);

                        ushort nameLen = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0));
                        offset += 2;
                        int nameRead = ReadIntoSharedBuffer(readFileObject, nameLen);
                        offset += nameLen;
                        string name = Encoding.Unicode.GetString(Carver.SharedBuffer, 0, nameRead).Trim();
                        int index = name.IndexOf('\0');
                        if (index >= 0)
                        {
                            name = name.Substring(0, index);
                        }
                        // Reads the value type and value length together, 2 bytes each.
                        readFileObject.Read(Carver.SharedBuffer, 0, 4);
                        ushort nameType = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 0));
                        offset += 2;
                        ushort valueLen = Utilities.ToLittleEndian16(BitConverter.ToUInt16(Carver.SharedBuffer, 2));
                        offset += 2;
                        int valueRead = ReadIntoSharedBuffer(readFileObject, valueLen);
                        offset += valueLen;

                        if (nameType == 0) // read in string data
                        {
                            // Type 0 values are UTF-16 text cut at the first null, stored under
                            // the descriptor's own untranslated name.
                            string val = Encoding.Unicode.GetString(Carver.SharedBuffer, 0, valueRead);
                            index = val.IndexOf('\0');
                            if (index >= 0)
                            {
                                val = val.Substring(0, index);
                            }
                            attribs.Add3(name, val);
                        }
                        else if (name == StringTable.CachedText964() && nameType == 1 && optimizeForThumbnails)
                        {
                            // read in jpg data
                            int i3 = Utilities.IndexOfBytes(Carver.SharedBuffer, new byte[] { 0x00, 0xFF, 0xD8, 0xFF }, 0, valueRead);
                            // The pattern is searched only within the bytes that fit in the
                            // buffer, and decoding starts one byte past the match, so the leading
                            // zero byte is dropped. A picture is taken only when
                            // optimizeForThumbnails is set, which Extract does and Detect and
                            // Carve do not.
                            if (i3 != -1)
                            {
                                try
                                {
                                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                                    {
                                        ms.Write(Carver.SharedBuffer, i3 + 1, valueRead - i3 - 1);
                                        ms.Position = 0;
                                        using (Bitmap decoded = new Bitmap(ms))
                                        {
                                            // Copying into a new Bitmap detaches the thumbnail
                                            // from the MemoryStream. GDI+ would otherwise need
                                            // that stream kept open, and it is disposed right
                                            // after.
                                            thumbnail = new Bitmap(decoded);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A picture that fails to decode is logged and leaves
                                    // thumbnail as it was.
                                    Utilities.WriteLog(String.Format(StringTable.CachedText965(), ex.Message));
                                }
                            }
                        }
                    }

                    readFileObject.Seek(chunkLen - offset, SeekOrigin.Current);
                    continue;
                }
                else
                {
                    // skip any other tags
                    readFileObject.Seek(chunkLen - 24, SeekOrigin.Current);
                }
            }

            // Video wins over audio. With neither, format keeps the caller's value, which is null
            // in every caller here.
            if (containsVideo)
            {
                format = Formats()[1];
            }
            else if (containsAudio)
            {
                format = Formats()[0];
            }

            // In quick mode realFileSize is the size stored in the file-properties sub-object, or
            // the caller's value if there was none.
            if (quickMode)
            {
                return;
            }

            // this part of the code walks the top-level objects in the container
            // and adds up their sizes
            readFileObject.Seek(0, SeekOrigin.Begin);
            // Full mode discards the stored size and recomputes it from the object lengths.
            realFileSize = 0;

            // there can't be more than 65536 chunks
            for (int i = 0; i < 65536; i++)
            {
                // Each top-level object starts with the same 24-byte GUID-and-length header as the
                // sub-objects.
                readFileObject.Read(Carver.SharedBuffer, 0, 24);

                // is this a top-level object?
                if (Utilities.BytesMatchAt(Carver.SharedBuffer, 0, headerGuid, 0, 16) ||
                    Utilities.BytesMatchAt(Carver.SharedBuffer, 0, topLevelGuid1, 0, 16) ||
                    Utilities.BytesMatchAt(Carver.SharedBuffer, 0, topLevelGuid2, 0, 16) ||
                    Utilities.BytesMatchAt(Carver.SharedBuffer, 0, topLevelGuid3, 0, 16) ||
                    Utilities.BytesMatchAt(Carver.SharedBuffer, 0, topLevelGuid4, 0, 16) ||
                    Utilities.BytesMatchAt(Carver.SharedBuffer, 0, topLevelGuid5, 0, 16))
                {
                    // The length includes the header, so it is added whole and only chunkLen - 24
                    // is skipped. For example, a 5,000-byte first object followed by a
                    // 1,000,000-byte object gives 1,005,000 once the next GUID is not recognized.
                    long chunkLen = Utilities.Low60Bits(Utilities.ToLittleEndian64(BitConverter.ToUInt64(Carver.SharedBuffer, 16)));

                    // A length under 24 would not move past its own header, so the walk ends with
                    // the sum so far.
                    if (chunkLen < 24)
                    {
                        break; // should *never* happen
                    }

                    realFileSize += chunkLen;
                    readFileObject.Seek(chunkLen - 24, SeekOrigin.Current);
                    continue;
                }

                // The first unrecognized GUID ends the walk.
                break;
            }

        }

        /// <summary>
        /// read a field of the given length into the shared buffer, as much as fits,
        /// and skip the remainder of the field in the stream
        /// </summary>
        /// <returns>the number of bytes placed at the start of the shared buffer</returns>
        private static int ReadIntoSharedBuffer(Stream readFileObject, int length)
        {
            // Reads only as many bytes as the shared buffer holds, always placed at its start.
            int count = Math.Min(length, Carver.SharedBuffer.Length);
            int read = readFileObject.Read(Carver.SharedBuffer, 0, count);
            if (length > count)
            {
                // Skips the rest of the field so the stream ends up right after it; a field 100
                // bytes longer than the buffer is read up to the buffer's length and the other 100
                // bytes are skipped.
                readFileObject.Seek(length - count, SeekOrigin.Current);
            }
            // Clamped to the range 0 to count, so callers can use it directly as a decode length
            // even after a short read.
            return Math.Max(0, Math.Min(read, count));
        }
    }
}
