using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
    /// Recognises Palm databases by the type and creator pair at bytes 60 to 67, and reads the
    /// header for the stored name and an estimated size.
    /// </summary>
    public class PalmDocumentHandler : Carver
    {
        public PalmDocumentHandler()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1327()));
            Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText365(), StringTable.CachedText1328()));
        }

        public override FormatDefinition Detect(byte[] sector, DiskStream currentGroup, long clusterLengthCurrentRun)
        {
            FormatDefinition ret = null;

            if (sector[60] == (byte)'B' && sector[61] == (byte)'O' && sector[62] == (byte)'O' && sector[63] == (byte)'K' &&
                sector[64] == (byte)'M' && sector[65] == (byte)'O' && sector[66] == (byte)'B' && sector[67] == (byte)'I')
            {
                ret = Formats()[0];
            }

            if (sector[60] == (byte)'P' && sector[61] == (byte)'N' && sector[62] == (byte)'R' && sector[63] == (byte)'d' &&
                sector[64] == (byte)'P' && sector[65] == (byte)'P' && sector[66] == (byte)'r' && sector[67] == (byte)'s')
            {
                // This test runs after the first one rather than as an else, but the two tags
                // differ in their first byte, so at most one can match.
                ret = Formats()[1];
            }

            return ret;
        }

        public override void Extract(Stream outStream, ref Image img, ref string errorMessage, ref ExtractStatus adjustHeaderOffset, MetadataSink recoverOptions, bool isQuickRecover)
        {
            img = null;
            adjustHeaderOffset = ExtractStatus.None;

            long filesize = 0;
            string name = StringTable.CachedText15();
            ReadPalmHeader(outStream, ref filesize, ref name, recoverOptions);
        }

        public override void Carve(DiskStream h, RecordSnapshot header)
        {
            // The slice makes header.Id position zero, so the absolute record offsets read later
            // resolve relative to the file's start.
            using (SliceStream sp = new SliceStream(h, header.Id))
            {
                ReadPalmHeader(sp, ref header.FileSize, ref header.Name, new MetadataSink());
            }
        }

        public void ReadPalmHeader(Stream inStream, ref long filesize, ref string name, MetadataSink recoverOptions)
        {
            filesize = 0;

            // An empty or exhausted stream returns with filesize 0 and the name left untouched.
            if (inStream.Position >= inStream.Length)
                return;

            // 0x4e (78) bytes cover the fixed header up to and including the record count; the
            // record list begins right after it.
            inStream.Read(SharedBuffer, 0, 0x4e);
            int offset = 0;

            // Database Name 	32 bytes 	ASCIIZ or C-string ended with a null byte
            string dbName = System.Text.Encoding.GetEncoding(1252).GetString(SharedBuffer, offset, 32);
            offset += 32;

            {
                int nullTermPos = dbName.IndexOf('\0');
                if (nullTermPos >= 0)
                    dbName = dbName.Substring(0, nullTermPos);
            }

            // Attributes Bitfield 	 2 bytes 	Bit field (0 = Read-Only, 1 = Dirty AppInfoArea (resource .PRCs only), 2 = Backup this database (i.e. no conduit exists), 3 = Okay to install newer over existing copy, if present on PalmPilot, 4 = Force the PalmPilot to reset after this database is installed, 5 = Don't allow copy of file to be beamed to other Pilots, 6 = Reserved for future use (Creator ID must start with lowercase letter)
            ushort attributes = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            // File Version 	2 bytes 	Defined by PalmPilot developer
            ushort fileVersion = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            // Creation Date 	4 bytes 	# seconds since 1970-01-01 00:00:00
            uint creationDate = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Modification Date 	4 bytes 	# seconds since 1970-01-01 00:00:00
            uint modDate = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Last Backup Date 	4 bytes 	# seconds since 1970-01-01 00:00:00
            uint backupDate = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Modification Number 	4 bytes 	Defined by PalmPilot developer and/or conduit

            uint modNumber = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // AppInfoArea Offset 	4 bytes 	Byte offset from file start
            uint appInfoOffset = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Sort Info Offset 	4 bytes 	Byte offset from file start
            uint sortInfoOffset = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // File Type 	4 bytes 	Defined by PalmPilot developer (4-byte ASCII)
            // File Creator 	4 bytes 	Defined by PalmPilot OS (4-byte ASCII; lowercase only)
            string type = System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 4);
            offset += 4;

            string creator = System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 4);
            offset += 4;

            // ID Seed 	4 bytes 	4-byte hash useful for distinguishing same-name files
            uint idSeed = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Next Record List ID 	4 bytes 	Used internally; should be contains 0
            uint nextRecList = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // Number of Records 	2 bytes 	# of Records in this file
            ushort numRecords = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            uint startOffset = 0;
            uint prevOffset = 0;
            uint totalSizeOfRecords = 0;
            // Record List:
            for (int i = 0; i < numRecords; i++)
            {
                // A list running past the end of the stream stops the loop, sizing from whichever
                // records were read.
                if (inStream.Position >= inStream.Length)
                    break;

                // Each record has the following format:
                inStream.Read(SharedBuffer, 0, 8);

                // Local Chunk ID 	4 bytes 	Byte (absolute) offset of start of chunk in file
                uint localChunkId = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 0));

                // Byte Attribute Flags 	1 byte 	Bitfield (1 = Record is deleted, 2 = Record is dirty, 3 = Record is busy, 4 = Secret record, 5 = Record is archived & deleted, 6 = Reserved for future use)
                byte attribs = SharedBuffer[4];

                // Other fields allow a maximum of 64k kilobytes files to be created.
                // That means we have to look at the chunk start offsets to determine how big the file is
                if (localChunkId > startOffset)
                    startOffset = localChunkId;
                // The first record is skipped here, because there is no earlier start to measure
                // from.
                if (prevOffset > 0)
                    totalSizeOfRecords += localChunkId - prevOffset;
                prevOffset = localChunkId;
            }

            recoverOptions.Add3(StringTable.CachedText1329(), dbName);
            name = dbName;
            // With no records, or only zero offsets, the size stays 0.
            filesize = startOffset;

            if (startOffset > 0)
            {
                // Seeking to the last record start lets a 4-byte marker there be added to the
                // size; if the seek lands at or past the end, the size stays at the start offset.
                inStream.Seek(startOffset, SeekOrigin.Begin);
                if (inStream.Position >= inStream.Length)
                    return;

                inStream.Read(SharedBuffer, 0, 4);
                if (SharedBuffer[0] == 0xe9 && SharedBuffer[1] == 0x8e && SharedBuffer[2] == 0x0d && SharedBuffer[3] == 0x0a)
                {
                    filesize += 4;
                }
            }
        }
    }
}
