/*
 * Recognizes GIF images, decodes them for a thumbnail and dimensions, and, when carving, walks the
 * block structure to measure the file. ParseGif reads straight from the disk at the record's
 * offset through SharedBuffer and adds every byte it consumes to the record's size. ReadSubBlocks
 * steps over the chains of data sub-blocks that follow extensions and image data. The walk stops
 * at the trailer, at an unknown block, or once the counted size passes 50,000,000 bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Resources;
using Core;

namespace FormatHandlers
{
    public class GifCarver : Core.Carver
    {
        /// <summary>
        /// Keeps the stream behind the last bitmap built in Extract open, since a GDI+ bitmap can
        /// read from its source stream for as long as it lives. The stream is disposed only when
        /// the next such call replaces it.
        /// </summary>
        private Stream thumbnailStream;

        private const int MAX_DISPLAY_HEIGHT = 50000000;

        public GifCarver()
        {
            Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936(), StringTable.CachedText1194()));
        }

        public override Core.FormatDefinition Detect(byte[] bytes, Core.DiskStream diskReader, long startpos)
        {
            Core.FormatDefinition format = null;
            // Requires 'GIF8' and an 'a' at byte 5 and leaves byte 4 unchecked, so both the 87a
            // and 89a headers pass.
            if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' && bytes[5] == 'a')
            {
                //match!
                format = Formats()[0];
            }
            return format;
        }

        public override void Extract(Stream ws, ref Image thumbnail, ref string thumbInfo, ref Core.ExtractStatus thumbStatus, Core.MetadataSink properties, bool createThumbnail)
        {
            thumbnail = null;
            thumbStatus = Core.ExtractStatus.None;

            // When createThumbnail is false, the whole input is copied into a private memory
            // stream held in thumbnailStream. Otherwise the bitmap is built on the caller's
            // stream. Either way, the width and height reported come from the decoded bitmap, and
            // a decode failure propagates to the caller.
            if (!createThumbnail)
            {
                Utilities.DisposeQuietly(thumbnailStream);
                thumbnailStream = new MemoryStream();
                ws.Position = 0;
                Utilities.CopyBytes(ws, thumbnailStream, (int)ws.Length);
                thumbnailStream.Position = 0;
                thumbnail = new Bitmap(thumbnailStream);
            }
            else
            {
                thumbnail = new Bitmap(ws);
            }
            properties.Add3(Localizer.Translate(StringTable.CachedText938()), thumbnail.Width.ToString());
            properties.Add3(Localizer.Translate(StringTable.CachedText939()), thumbnail.Height.ToString());
        }

        public override void Carve(Core.DiskStream d, App.RecordSnapshot fi)
        {
            ParseGif(d, fi, new Core.MetadataSink());
        }
        /// <summary>
        /// fi.FileSize accumulates the carved length; fi.Index and fi.Length take the logical
        /// screen width and height.
        /// </summary>
        public void ParseGif(Core.DiskStream d, App.RecordSnapshot fi, Core.MetadataSink properties)
        {
            // The size is rebuilt from zero, and each read below adds exactly the number of bytes
            // it consumes.
            fi.FileSize = 0;
            d.Seek(fi.Id);
            d.Read(SharedBuffer, 0, 6);

            // The header text is compared with the same string used as the format name in the
            // constructor.
            if (!Encoding.ASCII.GetString(SharedBuffer, 0, 6).Contains(StringTable.CachedText1194()))
            {
                //not a gif?!
                return;
            }
            fi.FileSize += 6;

            //read the logical screen descriptor
            d.Read(SharedBuffer, 0, 7);
            fi.Index = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
            fi.Length = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 2));
            int packed = SharedBuffer[4];

            fi.FileSize += 7;

            // Bit 7 of the packed byte flags a global color table of 3 * 2^(n+1) bytes, where n is
            // the low three bits. For example, n = 7 gives 3 * 256 = 768 bytes.
            if ((packed & 0x80) != 0)
            {
                //global color table. Skip its size
                int globalColorTableSize = (packed & 0x07);
                int bytesToSkip = 3 * (2 << globalColorTableSize);
                d.Read(SharedBuffer, 0, bytesToSkip);
                fi.FileSize += bytesToSkip;
            }

            //LOOP START
            do
            {
                //determine what kind of block we are looking at
                //block header
                d.Read(SharedBuffer, 0, 1);
                // The introducer byte is counted before it is examined, so the trailer byte 0x3B
                // is included in the carved size.
                fi.FileSize++;

                // An extension with an unknown label ends the walk without a log entry, while an
                // unknown block type is logged.
                if (SharedBuffer[0] == 0x21)
                {
                    d.Read(SharedBuffer, 0, 1);
                    fi.FileSize++;
                    int label = SharedBuffer[0];

                    // After the size byte and its fixed data, ReadSubBlocks consumes the remaining
                    // sub-blocks up to the zero terminator.
                    if (label == 0xF9) //GRAPHICS CONTROL EXTENSION
                    {
                        //next byte is the sub-block size (should always be 4)
                        d.Read(SharedBuffer, 0, 1);
                        fi.FileSize++;

                        int sbSize = SharedBuffer[0];

                        //advance past the sub-block size and the data contained within (could be more than one sub-block)
                        d.Read(SharedBuffer, 0, sbSize);
                        fi.FileSize += sbSize;

                        //skip the rest of the sub-blocks (usually only one though)
                        ReadSubBlocks(d, ref fi.FileSize, false);
                    }
                    else if (label == 0xFE) //COMMENT EXTENSION
                    {
                        string comment = ReadSubBlocks(d, ref fi.FileSize, true);
                        properties.Add3(StringTable.CachedText1187(), comment);
                    }
                    else if (label == 0x01)//PLAIN TEXT EXTENSION
                    {
                        d.Read(SharedBuffer, 0, 1);
                        fi.FileSize++;

                        int ptSize = SharedBuffer[0];
                        d.Read(SharedBuffer, 0, ptSize);
                        fi.FileSize += ptSize;

                        string comment = ReadSubBlocks(d, ref fi.FileSize, true);
                        properties.Add3(StringTable.CachedText1195(), comment);
                    }
                    else if (label == 0xFF)//APPLICATION EXTENSION
                    {
                        d.Read(SharedBuffer, 0, 1);
                        fi.FileSize++;

                        int thisSize = SharedBuffer[0];//app block size
                        d.Read(SharedBuffer, 0, thisSize);
                        fi.FileSize += thisSize;

                        // The first 8 bytes of the fixed data are stored as the application name.
                        // The text of the sub-blocks that follow is stored as the application
                        // data.
                        string appName = Encoding.ASCII.GetString(SharedBuffer, 0, 8);

                        properties.Add3(StringTable.CachedText1196(), appName);
                        appName = ReadSubBlocks(d, ref fi.FileSize, true);

                        properties.Add3(StringTable.CachedText1197(), appName);
                    }
                    else
                    {
                        //unknown; return
                        return;
                    }
                }
                else if (SharedBuffer[0] == 0x2c)
                {
                    //image descriptor header
                    d.Read(SharedBuffer, 0, 9);

                    // The 9 bytes after 0x2C hold left, top, width and height as little-endian
                    // 16-bit values, followed by a packed byte. Bit 7 of that byte flags a local
                    // color table, sized like the global one.
                    ushort width = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 4));
                    ushort height = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 6));

                    properties.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
                    properties.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());

                    packed = SharedBuffer[8];

                    fi.FileSize += 9;

                    if ((packed & 0x80) != 0)
                    {
                        //local color table. Skip its size
                        int localColorTableSize = (packed & 0x07);
                        int bytesToSkip = 3 * (2 << localColorTableSize);
                        d.Read(SharedBuffer, 0, bytesToSkip);
                        fi.FileSize += bytesToSkip;
                    }

                    //image data block

                    d.Read(SharedBuffer, 0, 1);
                    fi.FileSize++;

                    // Image data is the LZW minimum code size byte followed by sub-blocks, which
                    // are stepped over without decoding.
                    Int64 lzw_code_size = SharedBuffer[0];

                    //skip the rest of the sub-blocks
                    ReadSubBlocks(d, ref fi.FileSize, false);
                }
                else if (SharedBuffer[0] == 0x3b)
                {
                    //trailer
                    return;
                }
                else
                {
                    //unknown; bail out
                    Utilities.WriteLog(string.Format(StringTable.CachedText1198(), this.Formats()[0].Name(), fi.Id.ToString()));
                    return;
                }
            } while (fi.FileSize <= MAX_DISPLAY_HEIGHT);

            // The limit is checked only after each whole block, so the size can pass 50,000,000 by
            // up to one block before the loop stops.
            if (fi.FileSize > MAX_DISPLAY_HEIGHT)//50 MB max size
            {
                Utilities.WriteLog(string.Format(StringTable.CachedText1199(), this.Formats()[0].Name(), fi.Id.ToString()));
            }
        }

        /// <summary>
        /// Reads sub-blocks, each a length byte followed by that many bytes, until a zero length or
        /// the size limit is reached. It counts every byte, the terminator included, e.g. lengths
        /// 3, 2 and 0 add 8. When appendToTitle is set, it also collects the bytes as ASCII text.
        /// Collection stops once the text reaches 1024 characters, so the result can run up to 254
        /// characters past that.
        /// </summary>
        private string ReadSubBlocks(Core.DiskStream d, ref long runningLength, bool appendToTitle)
        {
            int x = 0;

            string title = StringTable.CachedText15();
            do
            {
                //block size
                d.Read(SharedBuffer, 0, 1);
                runningLength++;
                x = SharedBuffer[0];

                if (x > 0)
                {
                    d.Read(SharedBuffer, 0, x);
                    runningLength += x;

                    if (appendToTitle && title.Length < 1024)
                    {
                        title += Encoding.ASCII.GetString(SharedBuffer, 0, x);
                    }
                }
            } while (runningLength <= MAX_DISPLAY_HEIGHT && x > 0);

            return title;
        }
    }
}
