/*
 * Recognises RIFF containers in a disk image, sizes each one, and reads a few header fields as
 * metadata. The constructor registers seven format definitions in a fixed order, and Detect
 * returns one of them by position after checking the RIFF tag and the four-byte form type at
 * offset 8. Carve seeks to a found file's start and sets its size from the RIFF size field.
 * Extract rereads the first 1024 bytes from a stream and, for the form types marked avi, wav and
 * ani, scans for a named chunk and adds its fields to the metadata sink. All three methods share
 * the inherited SharedBuffer.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class RiffMediaHandler : Carver
    {
        /// <summary>
        /// The seven Add calls fill Formats() at indices 0 to 6, which Detect reads by number, so
        /// inserting or reordering an Add here changes which definition each form type maps to.
        /// Definitions 3 to 6 take as their last argument the same table entries that Detect
        /// compares against for those indices.
        /// </summary>
        public RiffMediaHandler() : base()
        {
            FormatDefinition filetype;

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo,
    true, StringTable.CachedText953(), StringTable.CachedText1521()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo,
    true, StringTable.CachedText966(), StringTable.CachedText1522()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText936(), StringTable.CachedText1523()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo,
    true, StringTable.CachedText966(), StringTable.CachedText1524()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo,
    true, StringTable.CachedText953(), StringTable.CachedText1525()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText936(), StringTable.CachedText1526()
    );
            Formats().Add(filetype);

            filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures,
    true, StringTable.CachedText936(), StringTable.CachedText1527()
    );
            Formats().Add(filetype);
        }

        /// <summary>
        /// Returns null unless the first four header bytes are the RIFF tag and the form type
        /// matches one of the listed values. The stream and imagesize arguments are not read here,
        /// and headerbytes must hold at least 12 bytes for the tag and form type reads.
        /// </summary>
        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            if ((headerbytes[0] == 0x52) && (headerbytes[1] == 0x49) && (headerbytes[2] == 0x46)
                && (headerbytes[3] == 0x46))
            {
                string format = Encoding.ASCII.GetString(headerbytes, 8, 4);

                // The checks run in order and the first match wins. The index 6 branch compares
                // only the first three characters with one entry, so a match there accepts any
                // fourth byte. A form type matching nothing leaves the result null.
                if (format == StringTable.CachedText1528()) // *.avi
                    filetype = Formats()[0];
                else if ((format == StringTable.CachedText1529()) || (format == StringTable.CachedText1530())) // *.wav
                    filetype = Formats()[1];
                else if (format == StringTable.CachedText1531()) // *.ani
                    filetype = Formats()[2];
                else if (format == StringTable.CachedText1524())
                    filetype = Formats()[3];
                else if (format == StringTable.CachedText1525())
                    filetype = Formats()[4];
                else if (format == StringTable.CachedText1526())
                    filetype = Formats()[5];
                else if ((format.Substring(0, 3) == StringTable.CachedText1527()) || (format == StringTable.CachedText1532()))
                    filetype = Formats()[6];
            }

            return filetype;
        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            // Id is used directly as the seek position, so it must be the byte offset of the RIFF
            // tag within the image.
            imagefile.Seek(dataRun.Id);

            // Only the size field at offset 4 is used from these 16 bytes; for example, a stored
            // size of 1000 yields a FileSize of 1008.
            imagefile.Read(SharedBuffer, 0, 16);

            // imagesize is the 32-bit value at 0x04, PLUS 8 bytes for the RIFF tag and the 32-bit size value itself
            dataRun.FileSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 4)) + 8;
        }
        /// <summary>
        /// Reads from the stream's current position, so offsets 4 and 8 line up with the RIFF
        /// header only when the stream starts at the file's first byte. image is always set to
        /// null. resolution is set to None only in the three recognised branches; otherwise it
        /// keeps the value the caller passed. Chunks are searched only within the first 1024 bytes,
        /// so a chunk further in adds no metadata.
        /// </summary>
        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;

            stream.Read(SharedBuffer, 0, 1024);
            UInt32 RIFFSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 4));
            string format = Encoding.ASCII.GetString(SharedBuffer, 8, 4);

            if (format == StringTable.CachedText1528()) // *.avi
            {
                resolution = ExtractStatus.None;

                // locate avih chunk
                Int32 ptr = Utilities.IndexOfAscii(SharedBuffer, StringTable.CachedText1533(), 0, 1024);

                // ptr is the offset of the chunk tag, and only a result above 0 enters the block.
                if (ptr > 0)
                {
                    // Skip the four-byte tag, then the size. Every field after that is a 32-bit
                    // little-endian value read in file order, so width and height are the ninth
                    // and tenth fields after the size. The earlier reads must stay in sequence
                    // because each one advances ptr.
                    ptr += 4;
                    UInt32 avihSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 microSecPerFrame = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 maxBytesPerSec = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 paddingGranularity = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 flags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 totalFramesInFile = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 initialFrames = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 streams = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 suggestedBufferSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 width = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 height = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());

                    // The rate is derived as 1,000,000 divided by microSecPerFrame: 40000 gives
                    // 0.04 seconds per frame and then 25 frames per second. A zero value leaves
                    // frameRate at 0, which skips the division by zero here and below.
                    double frameRate = microSecPerFrame / (1000000.0);
                    if (frameRate > 0)
                        frameRate = 1 / frameRate;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText1442()), frameRate.ToString(StringTable.CachedText156()));

                    // Duration is total frames divided by the frame rate, truncated to whole
                    // seconds: 750 frames at 25 gives 30. It stays 0 when the rate is 0.
                    Int32 seconds = 0;
                    if (frameRate > 0)
                        seconds = (Int32)((double)totalFramesInFile / frameRate);

                    // convert seconds to hh:mm:ss
                    string duration = (seconds % 60).ToString(StringTable.CachedText166());
                    // Each step takes the remainder below 60 and prepends it with the separator.
                    // For 3725 seconds the steps give 5, then 62 minutes gives 2, leaving 1 hour,
                    // so the parts are 1, 2 and 5 in that order. The hour part is not reduced
                    // further.
                    seconds /= 60;
                    duration = (seconds % 60).ToString(StringTable.CachedText166()) + StringTable.CachedText16() + duration;
                    seconds /= 60;
                    duration = seconds.ToString(StringTable.CachedText166()) + StringTable.CachedText16() + duration;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText958()), duration);
                }
            }
            else if ((format == StringTable.CachedText1529()) || (format == StringTable.CachedText1530())) // *.wav
            {
                resolution = ExtractStatus.None;

                // locate fmt chunk
                Int32 ptr = Utilities.IndexOfAscii(SharedBuffer, StringTable.CachedText1534(), 0, 1024);

                // After the tag and size, the fields mix 16-bit and 32-bit widths, so the pointer
                // advances by 2 or 4 to match each one. Changing a field's width shifts every
                // later read.
                if (ptr > 0)
                {
                    ptr += 4;
                    UInt32 fmtSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;

                    UInt16 audioFormat = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ptr));
                    ptr += 2;
                    UInt16 channels = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ptr));  // 1 = mono, 2 = stereo (0=unknown)
                    ptr += 2;
                    UInt32 sampleRate = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 bytesPerSec = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt16 blockAlign = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ptr));
                    ptr += 2;
                    UInt16 bitsPerSample = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ptr));
                    ptr += 2;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText990()), channels.ToString());
                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText991()), sampleRate.ToString());
                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText1535()), bitsPerSample.ToString());
                }
            }
            else if (format == StringTable.CachedText1531()) // *.ani
            {
                 resolution = ExtractStatus.None;

                // locate Artist chunk
                Int32 ptr = Utilities.IndexOfAscii(SharedBuffer, StringTable.CachedText1536(), 0, 1024);

                if (ptr > 0)
                {
                    ptr += 4;
                    UInt32 label = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;

                    // Text is decoded only when its length is 1 to 255 and ends inside
                    // SharedBuffer; a length of 300, or one running past the buffer, adds nothing.
                    // One table string is then replaced by another before the text is stored.
                    if ((label > 0) && (label < 256) && (ptr + label < SharedBuffer.Length))
                    {
                        filemetadata.Add3(StringTable.CachedText354(), Encoding.ASCII.GetString(SharedBuffer, ptr, (Int32)label)
                            .Replace(StringTable.CachedText22(), StringTable.CachedText15()));
                    }
                }

                // locate Name chunk
                ptr = Utilities.IndexOfAscii(SharedBuffer, StringTable.CachedText1537(), 0, 1024);

                // The same length checks apply to this second text chunk. It is searched again
                // from offset 0, so the order of the two chunks in the file does not matter.
                if (ptr > 0)
                {
                    ptr += 4;
                    UInt32 label = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;

                    if ((label > 0) && (label < 256) && (ptr + label < SharedBuffer.Length))
                    {
                        filemetadata.Add3(StringTable.CachedText1399(), Encoding.ASCII.GetString(SharedBuffer, ptr, (Int32)label)
                            .Replace(StringTable.CachedText22(), StringTable.CachedText15()));
                    }
                }

                // locate anih chunk
                ptr = Utilities.IndexOfAscii(SharedBuffer, StringTable.CachedText1538(), 0, 1024);

                if (ptr > 0)
                {
                    // After the tag and size come nine 32-bit fields in order. Width, height, bit
                    // count, step count and display rate are taken from them.
                    ptr += 4;
                    UInt32 chunkSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 difWidthBytesNum = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 numFrames = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 numSteps = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 width = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 height = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 numBits = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 numColor = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;
                    UInt32 displayRate = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                    ptr += 4;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());
                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText1498()), numBits.ToString());

                    // displayRate is inverted against 60: a value of 6 gives 10, and 0 leaves the
                    // rate at 0. The variable is then reused to divide numSteps by that rate, so
                    // 20 steps at 10 gives 2. That value is formatted with a table suffix as the
                    // duration.
                    double frameRate = displayRate;
                    if (frameRate > 0)
                        frameRate = 60 / frameRate;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText1442()), frameRate.ToString(StringTable.CachedText156()));

                    if (frameRate > 0)
                        frameRate = numSteps / frameRate;

                    filemetadata.Add3(Localizer.Translate(StringTable.CachedText958()), frameRate.ToString(StringTable.CachedText154()) + StringTable.CachedText1539());
                }
            }
        }
    }
}
