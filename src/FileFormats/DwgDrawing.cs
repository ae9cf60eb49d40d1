/*
 * Recognises drawing files by a six-byte header signature and registers one format for them. It
 * extracts and carves nothing: Extract only clears the preview outputs, and Carve leaves the
 * record as it was given.
 */
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class DwgDrawing : Carver
    {
        public DwgDrawing()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, false,
                StringTable.CachedText1109(), StringTable.CachedText1148()));
            
        }

        /// <summary>
        /// Reads only header bytes 0 to 5, so the buffer must hold at least six bytes; any other
        /// start returns null.
        /// </summary>
        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // "AC10" followed by two digits
            if ((headerBuffer[0] == (byte)'A') && (headerBuffer[1] == (byte)'C') && (headerBuffer[2] == (byte)'1') && (headerBuffer[3] == (byte)'0') &&
                (headerBuffer[4] >= '0') && (headerBuffer[4] <= '9') && (headerBuffer[5] >= '0') && (headerBuffer[5] <= '9'))
            {
                fi = Formats()[0];
            }

            return fi;
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage, ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink metadata, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;
        }

        /// <summary>
        /// The body is empty, so no file size is worked out here and the record keeps whatever size
        /// it already had.
        /// </summary>
        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
        }
    }
}
