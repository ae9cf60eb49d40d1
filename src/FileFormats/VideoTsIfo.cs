/*
 * Recognises video title-set information files by their identifier and reads a fixed 992-byte
 * header from them. ReadIfoHeader takes big-endian sector numbers from that header and reports
 * them as metadata. Carve always sizes the record at the header length, and Extract uses the
 * header only for metadata. BuildSegment takes the same header bytes and derives a second record,
 * of the second registered format, that covers the title video data.
 */
using System;
using System.Linq;
using System.Text;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class VideoTsIfo : Carver
    {
        /// <summary>
        /// The byte length of the header that is read, and of every record that Carve sizes.
        /// </summary>
        private const Int32 HeaderSize = 992;

        public VideoTsIfo()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true,
                StringTable.CachedText365(), StringTable.CachedText1139()));
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true,
                StringTable.CachedText953(), StringTable.CachedText1140()));
        }

        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // Here we just identify with "DVD" at the start and "-VTS" at offset 8
            if ((headerBuffer[0] == (byte)'D') && (headerBuffer[1] == (byte)'V') && (headerBuffer[2] == (byte)'D') && (headerBuffer[8] == (byte)'-')
                && (headerBuffer[9] == (byte)'V') && (headerBuffer[10] == (byte)'T') && (headerBuffer[11] == (byte)'S'))
            {
                // Only the first format is returned here; the second is used only by records that
                // BuildSegment creates.
                fi = Formats()[0];
            }

            return fi;
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage,
            ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink metadata, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;

            // ReadIfoHeader overwrites this with the header size, and the value is then dropped.
            Int64 length = streamIn.Length;

            Int32 width = 0;
            Int32 height = 0;

            String info = StringTable.CachedText15();

            ReadIfoHeader(streamIn, ref length, metadata, ref width, ref height, ref info);
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            using (SliceStream streamIn = new SliceStream(disk, record.Id))
            {
                // The record fields are passed by position, so FileSize receives the header size
                // and Index, Length and Name receive the width, height and info slots.
                ReadIfoHeader(streamIn, ref record.FileSize, new MetadataSink(), ref record.Index, ref record.Length, ref record.Name);
            }
        }

        public void ReadIfoHeader(System.IO.Stream streamIn, ref Int64 imageLength, MetadataSink metadata, ref Int32 width, ref Int32 height, ref String hashInfo)
        {
            // Set before the identifier check, so a header that fails the check still reports 992
            // bytes but no metadata.
            imageLength = HeaderSize;
            streamIn.Read(SharedBuffer, 0, HeaderSize);

            if (System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, 12) != StringTable.CachedText1141())
                return;

            // All fields are big-endian: last sector at 12, last IFO sector at 28, a 16-bit
            // version at 32, category at 34, and the menu and title video start sectors at 192 and
            // 196.
            UInt32 LastSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 12));
            UInt32 LastIfoSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 28));
            UInt32 Version = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 32));
            UInt32 Category = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 34));
            UInt32 MenuVobSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 192));
            UInt32 TitleVobSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 196));

            imageLength = HeaderSize;

            metadata.Add3(StringTable.CachedText1142(), LastSector.ToString());
            metadata.Add3(StringTable.CachedText1143(), LastIfoSector.ToString());
            metadata.Add3(StringTable.CachedText1144(), Version.ToString());
            metadata.Add3(StringTable.CachedText1145(), Category.ToString());
            metadata.Add3(StringTable.CachedText1146(), MenuVobSector.ToString());
            metadata.Add3(StringTable.CachedText1147(), TitleVobSector.ToString());
        }

        /// <summary>
        /// The header array must hold at least 200 bytes. The new record starts TitleVobSector
        /// sectors past this one and runs to LastSector. With 2048-byte sectors, TitleVobSector 100
        /// and LastSector 600, it starts 204800 bytes in and is 1024000 bytes long.
        /// </summary>
        public RecordSnapshot BuildSegment(DiskStream disk, RecordSnapshot record, byte[] header)
        {
            UInt32 TitleVobSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(header, 196));
            UInt32 LastSector = Utilities.ToBigEndian32(BitConverter.ToUInt32(header, 12));

            RecordSnapshot segment = new RecordSnapshot(Formats()[1], record.Id + TitleVobSector * disk.SectorSize());
            segment.FileSize = ((Int64)LastSector - TitleVobSector) * disk.SectorSize();

            // A last sector at or before the title start gives a size of zero or less, and then no
            // segment is made.
            if (segment.FileSize <= 0)
                return null;

            return segment;
        }
    }
}
