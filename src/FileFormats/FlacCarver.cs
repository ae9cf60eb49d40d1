/*
 * Recognizes FLAC audio streams, reads their metadata blocks for tags and an embedded picture,
 * and, when carving, estimates how many bytes the stream spans on disk. Extract and Carve both go
 * through ScanFlacStream. Extract reads only the metadata into the property sink and can get a
 * thumbnail, while Carve also walks the audio frames and writes the counted length and any title
 * found into the disk record. The scan works in the static SharedBuffer used by all carvers, and a
 * large picture block can replace that buffer with a bigger array.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Resources;
using Core;

namespace FileFormats
{
    public class FlacCarver : Core.Carver
    {
        public FlacCarver()
        {
            Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, StringTable.CachedText933(), StringTable.CachedText1183()));
        }

        /// <summary>
        /// Matches the ASCII marker 'fLaC' followed by a first block whose 24-bit length in bytes 5
        /// to 7 is 34. Byte 4, the block header, is not checked. bytes must hold at least 8
        /// entries.
        /// </summary>
        public override Core.FormatDefinition Detect(byte[] bytes, Core.DiskStream diskReader, long startpos)
        {
            Core.FormatDefinition format = null;
            if (bytes[0] == 'f' && bytes[1] == 'L' && bytes[2] == 'a' && bytes[3] == 'C' && bytes[5] == 0x00 && bytes[6] == 0x00 && bytes[7] == 0x22)
            {
                // match!
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream ws, ref Image thumbnail, ref string thumbInfo, ref Core.ExtractStatus thumbStatus, Core.MetadataSink properties, bool createThumbnail)
        {
            thumbnail = null;
            thumbStatus = Core.ExtractStatus.None;
            long totalread = 0;
            string sTitle = StringTable.CachedText15();

            // Always asks for a thumbnail and never for the audio walk, so only the metadata
            // blocks are read. The counted length is discarded.
            ScanFlacStream(ws, ref totalread, false, properties, ref thumbnail, true, ref sTitle);
        }

        public override void Carve(Core.DiskStream d, App.RecordSnapshot fi)
        {
            Image thumb = null;

            // Metadata gathered while carving goes into a throwaway sink; only the length and the
            // title reach the record.
            using (Core.SliceStream unfragger = new Core.SliceStream(d, fi.Id))
            {
                // fi.FileSize receives the carved length, and fi.Name receives the title if one is
                // found.
                ScanFlacStream(unfragger, ref fi.FileSize, true, new Core.MetadataSink(), ref thumb, false, ref fi.Name);
            }
        }

        /// <summary>
        /// totalread counts each block header plus each body length as declared. When recoverAudio
        /// is set, it also counts the audio bytes up to where the frame walk stops. sTitle changes
        /// only when a matching comment field is found, so the caller's value survives otherwise.
        /// </summary>
        public void ScanFlacStream(Stream ws, ref long totalread, bool recoverAudio, Core.MetadataSink properties, ref Image thumbnail, bool createThumbnail, ref string sTitle)
        {
            totalread = 0;

            // bail out if we are outside the bounds of the stream
            if (ws.Position >= ws.Length)
            {
                return;
            }

            // 4 byte signature
            ws.Read(SharedBuffer, 0, 4);
            totalread += 4;

            int buffOffset = 0;

            // check signature one more time
            if (Encoding.ASCII.GetString(SharedBuffer, buffOffset, 4) != StringTable.CachedText1184())
            {
                return;
            }

            bool done = false;
            do
            {
                //bail out if we are outside the bounds of the stream
                if (ws.Position >= ws.Length)
                {
                    break;
                }

                //start reading metadata blocks
                ws.Read(SharedBuffer, 0, 4);
                totalread += 4;

                buffOffset = 0;
                // In the block header, the top bit flags the last metadata block and the low seven
                // bits give the block type.
                int type = (SharedBuffer[buffOffset] & 0x7f);
                bool isLastBlock = ((SharedBuffer[buffOffset] & 0x80) != 0);
                buffOffset++;

                // The 4-byte read at offset 1 takes the three length bytes plus one stale byte
                // left in the buffer. Shifting right by 8 drops that stale byte, e.g. 00 00 22 xx
                // yields 34.
                int bodylength = (int)(Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset)) >> 8);
                buffOffset += 3;

                // The declared body length is counted before the body is read, so it stays in the
                // total even when a branch below breaks out at end of stream.
                totalread += bodylength;

                //skip over stuff we don't need to read
                if (type == 0x00 && bodylength < 1024)
                {
                    if (ws.Position >= ws.Length)
                    {
                        break;
                    }

                    ws.Read(SharedBuffer, 0, bodylength);
                }
                else if (type == 0x04 && bodylength < 32768)
                {
                    //metadata
                    if (ws.Position >= ws.Length)
                    {
                        break;
                    }
                    ws.Read(SharedBuffer, 0, bodylength);
                    buffOffset = 0;
                    if (bodylength - buffOffset >= 4)
                    {
                        int thisSize = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                        buffOffset += 4;
                        if (thisSize >= 0 && thisSize <= bodylength - buffOffset)
                        {
                            string tagName = Encoding.UTF8.GetString(SharedBuffer, buffOffset, thisSize);
                            buffOffset += thisSize;

                            properties.Add3(StringTable.CachedText1185(), tagName);
                            if (bodylength - buffOffset >= 4)
                            {
                                int j = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;

                                for (int i = 0; i < j; i++)
                                {
                                    if (bodylength - buffOffset < 4)
                                    {
                                        break;
                                    }
                                    thisSize = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                    buffOffset += 4;
                                    if (thisSize < 0 || thisSize > bodylength - buffOffset)
                                    {
                                        break;
                                    }
                                    tagName = Encoding.UTF8.GetString(SharedBuffer, buffOffset, thisSize);
                                    buffOffset += thisSize;

                                    // An entry of the form key=value is split at '=' and only the
                                    // first two pieces are used. An entry without '=' is stored
                                    // whole under a fixed key.
                                    string[] parts = tagName.Split(new char[] { '=' });
                                    if (parts.Length > 1)
                                    {
                                        properties.Add3(parts[0], parts[1]);
                                        // The key comparison is case-sensitive, and each matching
                                        // entry overwrites the title, so the last match wins.
                                        if (parts[0] == StringTable.CachedText1186())
                                        {
                                            sTitle = parts[1];
                                        }
                                    }
                                    else
                                    {
                                        properties.Add3(StringTable.CachedText1187(), tagName);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (type == 0x06 && bodylength < (1024 * 1024))
                {
                    //expand the buffer if necessary to read this
                    if (SharedBuffer.Length < bodylength)
                    {
                        Array.Resize(ref SharedBuffer, bodylength);
                    }

                    //metadata
                    if (ws.Position >= ws.Length)
                    {
                        break;
                    }
                    ws.Read(SharedBuffer, 0, bodylength);
                    buffOffset = 0;
                    // The fields are big-endian: two 32-bit values, then a string whose length is
                    // the second value, then a 32-bit length and a string stored as a property,
                    // then five 32-bit values that are stepped over, then the picture bytes.
                    if (bodylength - buffOffset >= 8)
                    {
                        uint headerVersion = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                        buffOffset += 4;
                        uint keyFrameOffsets = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                        buffOffset += 4;
                        // The -4 leaves room for the next length field and the -20 below leaves
                        // room for the five fixed fields, so every read stays inside the body. For
                        // example, with a 100-byte body and 8 bytes consumed, the first string may
                        // be at most 88 bytes.
                        if (keyFrameOffsets <= (long)bodylength - buffOffset - 4)
                        {
                            string tableType = Encoding.ASCII.GetString(SharedBuffer, buffOffset, (int)keyFrameOffsets);
                            buffOffset += (int)keyFrameOffsets;
                            uint metadataLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));

                            buffOffset += 4;
                            if (metadataLength <= (long)bodylength - buffOffset - 20)
                            {
                                string metadata = Encoding.ASCII.GetString(SharedBuffer, buffOffset, (int)metadataLength);
                                buffOffset += (int)metadataLength;
                                properties.Add3(StringTable.CachedText1188(), metadata);

                                uint tableStart = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;
                                uint tableItem2 = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;
                                uint tableItem3 = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;
                                uint tableItem4 = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;
                                uint tableItem5 = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, buffOffset));
                                buffOffset += 4;

                                //create a thumbnail if requested
                                if (createThumbnail)
                                {
                                    // Everything after the fixed fields, up to the end of the
                                    // body, is decoded as an image. The decoded bitmap is copied
                                    // into a new one so the thumbnail stays usable after the
                                    // memory stream is disposed. A decode failure is logged and
                                    // leaves the thumbnail unchanged.
                                    using (MemoryStream mstream = new MemoryStream())
                                    {
                                        mstream.Write(SharedBuffer, buffOffset, bodylength - buffOffset);
                                        mstream.Position = 0;
                                        try
                                        {
                                            using (Bitmap decoded = new Bitmap(mstream))
                                            {
                                                thumbnail = new Bitmap(decoded);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // log the exception
                                            Utilities.WriteLog(string.Format(StringTable.CachedText1189(), ex.Message));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //unknown; skip it
                    ws.Seek(bodylength, SeekOrigin.Current);
                }

                // Without a last-block flag, the loop continues until the stream runs out.
                if (isLastBlock)
                {
                    // the last metadata block signals that we have reached the end
                    done = true;
                }
            } while (!done);

            // Extract stops here, so only Carve walks the audio frames.
            if (!recoverAudio)
            {
                return;
            }

            //now walk the audio frames, stopping at the next stream signature or after too many invalid frames
            byte[] headerValue = new byte[4] { 0x66, 0x4C, 0x61, 0x43 };
            byte[] fixedBlockSync = new byte[2] { 0xff, 0xf8 };
            byte[] variableBlockSync = new byte[2] { 0xff, 0xf9 };
            int intBuffSize = 32768;
            int maxInvalidFrames = 5;
            int invalidFrameCount = 0;
            while (true)
            {
                //read some more bytes
                int bytesRead = ws.Read(SharedBuffer, 0, intBuffSize);
                if (bytesRead <= 0)
                {
                    return;
                }
                //find the start of the frame
                int localPos = Utilities.IndexOfBytes(SharedBuffer, fixedBlockSync, 0, bytesRead);
                // A chunk with neither sync code is counted in full and ends the walk.
                if (localPos == -1)
                {
                    localPos = Utilities.IndexOfBytes(SharedBuffer, variableBlockSync, 0, bytesRead);
                    if (localPos == -1)
                    {
                        totalread += bytesRead;
                        return;
                    }
                }

                totalread += localPos;
                // Seeking back by the bytes read past the sync leaves the stream at the sync. The
                // header read below then starts there, so every pass moves forward by at least 4
                // bytes.
                ws.Seek(-(bytesRead - localPos), SeekOrigin.Current);

                //find the next stream signature
                localPos = Utilities.IndexOfBytes(SharedBuffer, headerValue, 0, bytesRead);
                if (localPos >= 0)
                {
                    totalread += localPos;
                    return;
                }

                //read the frame header
                ws.Read(SharedBuffer, 0, 4);
                totalread += 4;

                // mp4ASignatureFound is set when any header field holds a value rejected here: a
                // block-size code of 0, a sample-rate code of 15, a channel code above 10, a
                // sample-size code of 7, or a set lowest bit in the fourth byte.
                bool mp4ASignatureFound = false;
                if (((SharedBuffer[2] & 0xF0) >> 4) == 0)
                {
                    mp4ASignatureFound = true;
                }
                if ((SharedBuffer[2] & 0x0F) == 0x0F)
                {
                    mp4ASignatureFound = true;
                }
                if (((SharedBuffer[3] & 0xF0) >> 4) > 10)
                {
                    mp4ASignatureFound = true;
                }
                if (((SharedBuffer[3] & 0x0E) >> 1) == 0x07)
                {
                    mp4ASignatureFound = true;
                }
                if ((SharedBuffer[3] & 0x01) != 0x00)
                {
                    mp4ASignatureFound = true;
                }
                // Five rejected headers in a row end the walk, and any accepted header resets the
                // count. For example, rejected, rejected, accepted, rejected leaves the count at
                // 1.
                if (mp4ASignatureFound)
                {
                    invalidFrameCount++;
                    if (invalidFrameCount >= maxInvalidFrames)
                    {
                        return;
                    }
                }
                else
                {
                    invalidFrameCount = 0;
                }
            }
        }
    }
}
