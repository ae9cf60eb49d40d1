/*
 * Sizes one or more back-to-back card blocks at a carve position. For each block it matches a
 * header, searches forward for a footer and adds the block's length to the running total.
 * ScanForCard drives the loop and FindPattern performs the windowed footer search. Both share
 * SharedBuffer and the stream position, and FindPattern leaves the stream at the footer's first
 * byte so that ScanForCard can seek past it. Extract only reports a text status.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class VCardParser : Carver
    {
        private string cardHeader = StringTable.CachedText2065();

        public VCardParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText365(), StringTable.CachedText2066()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;
            // Positions 3, 4 and 8 are not tested, so only eight fixed characters must match.
            if (buffer[0] == 'B' && buffer[1] == 'E' && buffer[2] == 'G' && buffer[5] == ':' &&
                buffer[6] == 'V' && buffer[7] == 'C' && buffer[9] == 'R' && buffer[10] == 'D')
            {
                ret = Formats()[0];
            }
            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            status = ExtractStatus.Text;
        }

        public override void Carve(DiskStream stream, RecordSnapshot record)
        {
            using (SliceStream slice = new SliceStream(stream, record.Id))
            {
                string description = StringTable.CachedText15();
                ScanForCard(ref record.FileSize, slice, ref description, false);
            }
        }

        public void ScanForCard(ref long length, Stream stream, ref string description, bool scanOnly)
        {
            length = 0;
            byte[] header = Encoding.ASCII.GetBytes(cardHeader);
            byte[] footer = Encoding.ASCII.GetBytes(StringTable.CachedText2067());
            while (true)
            {
                stream.Read(SharedBuffer, 0, 14);
                bool found = false;
                // The header may start at offset 0, 1 or 2 within the 14 bytes just read. Only six
                // of its bytes are compared.
                for (int i = 0; i < 3; i++)
                {
                    if (SharedBuffer[i] == header[0] && SharedBuffer[i + 1] == header[1] && SharedBuffer[i + 2] == header[2] &&
                        SharedBuffer[i + 5] == header[5] && SharedBuffer[i + 6] == header[6] && SharedBuffer[i + 7] == header[7])
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    break;
                }
                length += 14;
                // The footer search covers at most 1000 steps of 1024 bytes each. Not finding a
                // footer ends the scan, and that block's 14 bytes stay in length.
                if (!FindPattern(stream, footer, 1000, ref length))
                {
                    break;
                }
                length += footer.Length;
                // Skipping the footer makes the next iteration read the bytes that follow it as a
                // possible further card.
                stream.Seek(footer.Length, SeekOrigin.Current);
            }
            if (length > 0)
            {
                // A non-empty result gets two extra bytes once, after the last card.
                length += 2;
            }
        }

        /// <summary>
        /// Keeps a 2048-byte window in SharedBuffer. Each step moves the second half into the first
        /// and reads 1024 new bytes into the second half. Each search starts pattern.Length + 1
        /// bytes before the new half, so a pattern straddling two reads is still found. On a match,
        /// the stream and position are both moved back to the pattern's first byte. For example, a
        /// match at index 1100 in the first step moves them back by 948, so position gains 76.
        /// </summary>
        public bool FindPattern(Stream stream, byte[] pattern, int maxBlocks, ref long position)
        {
            int bufferSize = 2048;
            // Zeroing the window keeps stale data from the caller's earlier read out of the first
            // step's search.
            Array.Clear(SharedBuffer, 0, bufferSize);
            int index;
            int half = bufferSize / 2;
            for (int i = 0; i < maxBlocks; i++)
            {
                Array.Copy(SharedBuffer, half, SharedBuffer, 0, half);
                stream.Read(SharedBuffer, half, half);
                position += half;
                index = Utilities.IndexOfBytes(SharedBuffer, pattern, half - (pattern.Length + 1), bufferSize);
                if (index >= 0)
                {
                    stream.Seek(-(bufferSize - index), SeekOrigin.Current);
                    position -= bufferSize - index;
                    return true;
                }
            }
            return false;
        }
    }
}
