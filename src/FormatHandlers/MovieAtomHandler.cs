/*
 * Recognises one audio/video container by a few header bytes and walks its top-level atoms, each
 * with an 8-byte header of a size word and a four-character name. ReadAtoms serves both callers.
 * Carve uses the summed atom sizes as the file size and walks until an unknown atom or end of
 * stream. Extract only wants metadata and stops after five atoms. One listed atom, when small
 * enough, is parsed for dimensions, frame rate, frame count and a text field, which go into the
 * metadata sink.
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
    public class MovieAtomHandler : Carver
    {
        public MovieAtomHandler()
            : base()
        {
            FormatDefinition filetype = new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo,
    true, StringTable.CachedText953(), StringTable.CachedText1518()
    );
            Formats().Add(filetype);
        }

        public override FormatDefinition Detect(byte[] headerbytes, DiskStream stream, long imagesize)
        {
            FormatDefinition filetype = null;

            // Bytes 0 and 1 are the first two bytes of the size word that ReadAtoms reads at the
            // start of every atom, and bytes 4..7 are the atom name.
            if ((headerbytes[4] == 0X52) && (headerbytes[5] == 0X45) && (headerbytes[6] == 0X44)) // "RED"
                if (headerbytes[7] == 0x31 || headerbytes[7] == 0x33) // "1" or "3"
                    if (headerbytes[0] == 0x00 && headerbytes[1] == 0x00)
                        filetype = Formats()[0];

            return filetype;
        }

        public override void Extract(Stream stream, ref System.Drawing.Image image, ref string imagedate, ref ExtractStatus resolution, MetadataSink filemetadata, bool fastmode)
        {
            image = null;
            resolution = ExtractStatus.None;
            


            // These are only passed through; Extract keeps nothing but the metadata.
            long Position = 0;
            int width = 0, height = 0;
            
            string Framerate = StringTable.CachedText15();
            ReadAtoms(stream, ref Position, ref width, ref height, filemetadata, ref Framerate , true);

        }
        public override void Carve(DiskStream imagefile, RecordSnapshot dataRun)
        {
            using (SliceStream ms = new SliceStream(imagefile, dataRun.Id))
            {
                // FileSize receives the summed atom sizes, and Name receives the processed text
                // field if the parsed atom is met. Index and Length are passed in, but ReadAtoms
                // never assigns them.
                ReadAtoms(ms, ref dataRun.FileSize, ref dataRun.Index, ref dataRun.Length, new MetadataSink(), ref dataRun.Name , false);
            }
        }
        /// <summary>
        /// Names accepted as top-level atoms; a header whose name is not listed here ends the walk.
        /// </summary>
        private string[] atomNames = new string[]  {
            StringTable.CachedText1507(),
            StringTable.CachedText1508(),
            StringTable.CachedText1509(),
            StringTable.CachedText1510(),
            StringTable.CachedText1511(),
            StringTable.CachedText1512(),
            StringTable.CachedText1513(),
            StringTable.CachedText1514(),
            StringTable.CachedText1515(),
            StringTable.CachedText1516(),
            StringTable.CachedText1517(),
            StringTable.CachedText1517(),
            StringTable.CachedText1517() };
        /// <summary>
        /// ImageSize is reset here and grows by each accepted atom's declared size, including atoms
        /// that are only skipped.
        /// </summary>
        public void ReadAtoms(Stream stream, ref long ImageSize, ref int outputWidth, ref int outputHeight, MetadataSink metadata, ref string pFramerate, bool needMetadata)
        {
           
            ImageSize = 0;



            int count = 0;

            do
            {
                // End of stream ends the walk before another header is read.
                if (stream.Position >= stream.Length)
                    break;

                stream.Read(SharedBuffer, 0, 8);
                int ptr = 0;

                UInt32 rmdlAtomSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, ptr));
                ptr += 4;

                Int64 sizeToSkip = rmdlAtomSize;

                string atomString = Encoding.ASCII.GetString(SharedBuffer, ptr, 4);
                ptr += 4;

                bool isValidAtom = false;
                for (int i = 0; i < atomNames.Length; i++)
                {
                    if (atomString == atomNames[i])
                    {
                        isValidAtom = true;
                        break;
                    }
                }

                if (!isValidAtom)
                    break;

                ImageSize += sizeToSkip;

                // The body is read only when the atom size is 9..4095 bytes. It lands in
                // SharedBuffer from offset 8, so the offsets below count from the atom start.
                if (atomString == StringTable.CachedText1507() && rmdlAtomSize < 4 * 1024 && rmdlAtomSize > 8)
                {
                    if (stream.Position >= stream.Length)
                        break;

                    stream.Read(SharedBuffer, 8, (Int32)rmdlAtomSize - 8);

                    ushort numFrames = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 14));
                    ushort redWidth = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 54));
                    ushort redHeight = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 58));
                    ushort framePeriod = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 62));
                    ushort sampleRate = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 64));
                    // Double division, so a zero divisor gives Infinity or NaN rather than
                    // throwing; 24000 and 1001 give about 23.976.
                    double frameRate = (double)framePeriod / (double)sampleRate;

                    // 32 ASCII bytes at offset 67 pass through two replacements. The first result
                    // becomes the metadata value, and the second result goes to pFramerate.
                    string takeString = Encoding.ASCII.GetString(SharedBuffer, 67, 32);
                    takeString = takeString.Replace(StringTable.CachedText22(), StringTable.CachedText15());
                    pFramerate = takeString.Replace(StringTable.CachedText1519(), StringTable.CachedText15());


                    metadata.Add3(Localizer.Translate(StringTable.CachedText938()), redWidth.ToString());
                    metadata.Add3(Localizer.Translate(StringTable.CachedText939()), redHeight.ToString());
                    metadata.Add3(Localizer.Translate(StringTable.CachedText1442()), frameRate.ToString(StringTable.CachedText156()));
                    metadata.Add3(Localizer.Translate(StringTable.CachedText991()), numFrames.ToString());
                    metadata.Add3(StringTable.CachedText1520(), takeString);

                    // After the body has been read, sizeToSkip drops to 8, so the subtraction
                    // below leaves nothing to seek.
                    sizeToSkip -= rmdlAtomSize - 8;
                }

                // Otherwise the body is skipped with a relative seek. Declared sizes under 8 cause
                // no seek, so the next header is read right after this one.
                sizeToSkip -= 8;
                if (sizeToSkip > 0)
                    stream.Seek(sizeToSkip, SeekOrigin.Current);

                // With needMetadata the loop ends when count reaches 5, after five atoms; without
                // it only the breaks above end the walk.
                count++;
            } while (!needMetadata || count <= 4);
        }
    }
}
