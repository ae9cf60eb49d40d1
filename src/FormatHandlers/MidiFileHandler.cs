using System;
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
    /// <summary>
    /// Sizes a MIDI file by walking its track chunks from the 14-byte header, because the header
    /// itself stores no total length.
    /// </summary>
    public class MidiFileHandler : Carver
    {
        public MidiFileHandler()
        {
            Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText966(), StringTable.CachedText1298()));
        }

        public override FormatDefinition Detect(byte[] sector, DiskStream currentGroup, long clusterLengthCurrentRun)
        {
            FormatDefinition ret = null;

            // Byte offset 	Length 	Description
            // 0 	    4 	    "MThd"
            // 4 	    4 	    Header size (always 6 bytes for a MIDI file)
            // 8 	    2 	    Format type (0=single track, 1=multiple simultaneous tracks, 2=multiple independent tracks)
            // 10   	2 	    Number of tracks
            // 12   	2 	    Time division

            // Byte offset 	Length 	Description
            // 0 	    4 	    "MTrk"
            // 4 	    4 	    Chunk size
            // 8 	    * 	    Track content as a raw MIDI stream

            if (sector[0] == (byte)'M' && sector[1] == (byte)'T' && sector[2] == (byte)'h' && sector[3] == (byte)'d'
                && sector[7] == 0x06)
            {
                // Only the tag and the low byte of the header size are checked; bytes 4 to 6 are
                // ignored, so a big-endian size of 6 matches.
                ret = Formats()[0];
            }

            return ret;
        }

        public override void Extract(Stream outStream, ref Image img, ref string errorMessage, ref ExtractStatus adjustHeaderOffset, MetadataSink recoverOptions, bool isQuickRecover)
        {
            img = null;
            adjustHeaderOffset = ExtractStatus.None;
            return;
        }

        public override void Carve(DiskStream h, RecordSnapshot header)
        {
            // FileSize accumulates the carved length in bytes, starting from zero and growing as
            // each chunk is accepted.
            header.FileSize = 0;
            uint val32u;

            byte[] buffer = new byte[14];

            h.Seek(header.Id);

            h.Read(buffer, 0, 14);
            header.FileSize += buffer.Length;

            // The track count is big-endian at offset 10; a count of zero leaves the length at
            // just the 14-byte header.
            ushort numTracks = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, 10));
            for (int i = 0; i < numTracks; i++)
            {
                // skip each track chunk
                h.Read(buffer, 0, 8);
                // A missing MTrk tag ends the walk early, keeping only the chunks already counted
                // instead of failing the whole file.
                if (buffer[0] != (byte)'M' || buffer[1] != (byte)'T' || buffer[2] != (byte)'r' || buffer[3] != (byte)'k')
                    break;

                val32u = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, 4));
                // Chunk sizes above 0x1000 * 0x1000 (16,777,216 bytes) are taken as garbage and
                // stop the walk before they inflate the length.
                if (val32u > (0x1000 * 0x1000))
                    break;

                // Each chunk adds its 8-byte header plus its body, e.g. a 100-byte track adds 108,
                // giving 122 for one such track.
                header.FileSize += 8;
                header.FileSize += val32u;
                h.Advance(val32u);
            }
        }
    }
}
