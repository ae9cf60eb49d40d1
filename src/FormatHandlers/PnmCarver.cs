/*
 * Recognises Netpbm images from a candidate block, previews them through NetpbmDecoder.Decode and
 * carves them with NetpbmDecoder.ReadHeader, which yields the byte length and the dimensions.
 * Detection requires the identifier to be on a line of its own and a plausible width and height
 * before the image is accepted.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Core;
using App;
using App.Resources;
using Archive;

namespace FormatHandlers
{
    public class PnmCarver : Carver
    {
        public PnmCarver()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.CachedText936() , StringTable.CachedText1493() ));
        }

        public override FormatDefinition Detect(byte[] buff, DiskStream disk, long pos)
        {
            FormatDefinition format = null;
            if (buff[0] == 'P' && buff[1] >= '1' && buff[1] <= '6')
            {
                // The identifier must be followed directly by CR or LF, so a header with
                // everything on one line, such as "P6 640 480", is not detected.
                if (buff[2] == 10 || buff[2] == 13)
                {
                    try
                    {
                        // The candidate bytes are read as text. If ReadLine returns null past the
                        // end of the block, Trim throws, and the exception is caught and logged,
                        // leaving no detection.
                        using (var ms = new MemoryStream(buff))
                        {
                            var sr = new StreamReader(ms);
                            string line1 = sr.ReadLine();

                            string sLine;
                            string[] sLineData;
                            char[] sep = { ' ', '\t' };

                            int width = 0;
                            int height = 0;

                            // Searches up to 100 lines for the first line that is neither empty
                            // nor a comment and takes its first two tokens as width and height. A
                            // line with fewer than two tokens ends the search.
                            for (int i = 0; i < 100; i++)
                            {
                                sLine = sr.ReadLine().Trim();

                                if (!String.IsNullOrEmpty(sLine) && sLine[0] != '#')
                                {
                                    sLineData = sLine.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                                    if (sLineData == null || sLineData.Length < 2)
                                    {
                                        break;
                                    }

                                    int.TryParse(sLineData[0], out width);
                                    int.TryParse(sLineData[1], out height);

                                    break;
                                }
                            }

                            // Both dimensions must lie in 1..9999; for example, 640 x 480 passes,
                            // while 0 or 12000 does not.
                            if (width > 0 && width < 10000 &&
                                height > 0 && height < 10000)
                            {
                                format = Formats()[0];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLog(String.Format(StringTable.CachedText955(), Formats()[0].Name(), pos.ToString(), e.Message));
                    }
                }
            }

            return format;
        }

        public override void Extract(Stream s, ref Image retImage, ref string retExt, ref ExtractStatus retQuality, MetadataSink item, bool remdups)
        {
            retImage = null;
            retQuality = ExtractStatus.None;
            // Decode reads from the current position, so the stream is rewound first; 16-bit
            // samples are read in the default big-endian order.
            s.Seek(0, SeekOrigin.Begin);
            retImage = NetpbmDecoder.Decode(s);
            item.Add3(Localizer.Translate(StringTable.CachedText938()), ((Bitmap)retImage).Width.ToString());
            item.Add3(Localizer.Translate(StringTable.CachedText939()), ((Bitmap)retImage).Height.ToString());
        }

        public override void Carve(DiskStream disk, RecordSnapshot carveItem)
        {
            using (var ms = new SliceStream(disk, carveItem.Id))
            {
                // FileSize receives the stream position after the raster, and the width and height
                // are written into the item's Index and Length fields.
                NetpbmDecoder.ReadHeader(ms, ref carveItem.FileSize, ref carveItem.Index, ref carveItem.Length);
            }
        }
    }
}
