/*
 * Registers two document format definitions that share one type text and differ only in their
 * second text, and recognizes both by a fixed 28-byte header pattern. Detect picks between them
 * using byte 22. Extract only resets its outputs, and Carve does nothing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ObriRa;
using ObriRa.Formats;
using Core;
using App;
using App.Resources;

namespace FormatHandlers
{
    public class DocumentHeaderHandler : Carver
    {
        public DocumentHeaderHandler()
        {
            // Order matters: Detect returns Formats()[0] for the byte-22 value 1 and Formats()[1]
            // for the value 2.
            Formats().Add(new FormatDefinition(this, FormatType.Documents, false, StringTable.CachedText1107(), StringTable.CachedText1296()));
            Formats().Add(new FormatDefinition(this, FormatType.Documents, false, StringTable.CachedText1107(), StringTable.CachedText1297()));
        }

        public override FormatDefinition Detect(byte[] sector, DiskStream currentGroup, long clusterLengthCurrentRun)
        {
            FormatDefinition ret = null;

            // Bytes 4 to 7 are never checked, so any value there still matches.
            if (sector[0] == 0x01 && sector[1] == 0x0f && sector[2] == 0 && sector[3] == 0)
            {
                // Bytes 8 to 21, 23 and 25 to 27 must be zero and byte 24 must be 0x63 in both
                // variants.
                if (sector[8] == 0 && sector[9] == 0 && sector[10] == 0 && sector[11] == 0 && sector[12] == 0 && sector[13] == 0 && sector[14] == 0 && sector[15] == 0 &&
                    sector[16] == 0 && sector[17] == 0 && sector[18] == 0 && sector[19] == 0 && sector[20] == 0 && sector[21] == 0 && sector[22] == 0x01 && sector[23] == 0x00
                    && sector[24] == 0x63 && sector[25] == 0 && sector[26] == 0 && sector[27] == 0)
                {
                    ret = Formats()[0];
                }
                else if (sector[8] == 0 && sector[9] == 0 && sector[10] == 0 && sector[11] == 0 && sector[12] == 0 && sector[13] == 0 && sector[14] == 0 && sector[15] == 0 &&
                    sector[16] == 0 && sector[17] == 0 && sector[18] == 0 && sector[19] == 0 && sector[20] == 0 && sector[21] == 0 && sector[22] == 0x2 && sector[23] == 0x00
                    && sector[24] == 0x63 && sector[25] == 0 && sector[26] == 0 && sector[27] == 0)
                {
                    ret = Formats()[1];
                }
            }

            // Null when neither pattern matches. The sector must hold at least 28 bytes because
            // indexes up to 27 are read.
            return ret;
        }

        public override void Extract(Stream outStream, ref Image img, ref string errorMessage, ref ExtractStatus adjustHeaderOffset, MetadataSink recoverOptions, bool isQuickRecover)
        {
            // Only clears the image and status; outStream is not read.
            img = null;
            adjustHeaderOffset = ExtractStatus.None;
            return;
        }

        public override void Carve(DiskStream h, RecordSnapshot header)
        {
        }
    }
}
