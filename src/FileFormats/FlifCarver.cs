/*
 * Recognizes FLIF images by their header and reads the leading header fields into properties.
 * Extract and Carve both call ReadMetadata, which reads six fixed bytes and then three
 * variable-length numbers from the start of the stream. Carve passes no property sink, so it only
 * steps through these fields.
 */
using System.Drawing;
using System.IO;
using App.Resources;
using Core;

namespace FileFormats
{
    public class FlifCarver : Core.Carver
    {
        const int MAX_DISPLAY_HEIGHT = 50000000;
        public FlifCarver()
        {
            Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, false, StringTable.CachedText936(), StringTable.CachedText1190()));
        }

        public override Core.FormatDefinition Detect(byte[] bytes, Core.DiskStream diskReader, long startpos)
        {
            Core.FormatDefinition format = null;
            // After 'FLIF', byte 4 must have a high nibble of 3 to 6 and a low nibble of 1 to 4,
            // and byte 5 must be an ASCII '0', '1' or '2'. For example, 0x31 followed by '1'
            // matches.
            if (bytes[0] == 'F' && bytes[1] == 'L' && bytes[2] == 'I' && bytes[3] == 'F')
            {
                int formatNibble = (bytes[4] >> 4) & 0x0F;
                int acqmode = bytes[4] & 0x0F;
                int bitsPerPixel = bytes[5] - 48;
                if (formatNibble >= 3 && formatNibble <= 6 && acqmode >= 1 && acqmode <= 4 && bitsPerPixel >= 0 && bitsPerPixel <= 2)
                {
                    //match!
                    format = Formats()[0];
                }
            }
            return format;
        }

        public override void Extract(Stream ws, ref Image thumbnail, ref string thumbInfo, ref Core.ExtractStatus thumbStatus, Core.MetadataSink properties, bool createThumbnail)
        {
            thumbnail = null;
            thumbStatus = Core.ExtractStatus.None;
            long totalread = 0;
            ReadMetadata(ws, ref totalread, properties);
        }

        public override void Carve(Core.DiskStream d, App.RecordSnapshot fi)
        {
            using (Core.SliceStream unfragged = new Core.SliceStream(d, fi.Id))
            {
                // ReadMetadata sets FileSize to the header length, but it is cleared right after,
                // so the carved length stays 0.
                ReadMetadata(unfragged, ref fi.FileSize, null);
            }
            fi.FileSize = 0;
        }

        public void ReadMetadata(Stream fs, ref long totalread, Core.MetadataSink properties)
        {
            byte[] header = new byte[4];
            byte[] buff8 = new byte[8];


            totalread = 0;
            //read the header
            fs.Read(buff8, 0, 6);
            // The 4 here and the 2 below account for the six header bytes read in one call, so
            // totalread ends at 6 plus the bytes taken by the three numbers.
            totalread += 4; //definitely 4 bytes

            var colorFormat = buff8[4];

            var numberFramesMinus1Curry = colorFormat & 0x0F;
            var bitsPerPixel = buff8[5];
            totalread += 2;

            //skip some more bytes
            int width = readMulti(fs, ref totalread);
            int height = readMulti(fs, ref totalread);
            int frameDelays = readMulti(fs, ref totalread);

            // Values are stored as read: the frame field is the low nibble of byte 4, and bits per
            // pixel is the raw byte 5, so an ASCII '1' shows as 49.
            if (properties != null)
            {
                properties.Add3(StringTable.CachedText1191(), numberFramesMinus1Curry.ToString());
                properties.Add3(StringTable.CachedText1192(), bitsPerPixel.ToString());

                properties.Add3(Localizer.Translate(StringTable.CachedText938()), width.ToString());
                properties.Add3(Localizer.Translate(StringTable.CachedText939()), height.ToString());
            }
        }

        /// <summary>
        /// Reads a big-endian base-128 number: each byte contributes its low 7 bits, a clear top
        /// bit ends the number, and at most 8 bytes are read. For example, 0x81 0x00 gives 128.
        /// Every byte read, the last included, is added to totalread.
        /// </summary>
        private int readMulti(Stream fs, ref long totalread)
        {
            int intVal = 0;

            int value;
            for (int i = 0; i < 8; i++)
            {
                value = (int)fs.ReadByte();
                totalread++;
                //get the value
                intVal = intVal << 7;
                intVal |= ((value & 0x7F) << 0);
                //determine if we should continue
                if ((value & 0x80) == 0x00)
                    break;
            }
            return intVal;
        }

    }
}
