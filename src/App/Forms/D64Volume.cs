using App;
using App.Resources;
using Core;
using System.Text;
using System.IO;
using ObriRa;
using System;
using System.Collections.Generic;

namespace App.Forms
{
    public class D64Volume : FileSystemBase
    {
        private CompletedHandler itemsHandler;
        private ProgressHandler progressHandler;

        public void AddItemsHandler(CompletedHandler value)
        {
            CompletedHandler previous;
            var current = itemsHandler;
            do
            {
                previous = current;
                var combined = (CompletedHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemsHandler, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveItemsHandler(CompletedHandler value)
        {
            CompletedHandler previous;
            var current = itemsHandler;
            do
            {
                previous = current;
                var remaining = (CompletedHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemsHandler, remaining, previous);
            }
            while (current != previous);
        }

        public void AddProgressHandler(ProgressHandler value)
        {
            ProgressHandler previous;
            var current = progressHandler;
            do
            {
                previous = current;
                var combined = (ProgressHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveProgressHandler(ProgressHandler value)
        {
            ProgressHandler previous;
            var current = progressHandler;
            do
            {
                previous = current;
                var remaining = (ProgressHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref progressHandler, remaining, previous);
            }
            while (current != previous);
        }

        public override event CompletedHandler FileFound
        {
            add { AddItemsHandler(value); }
            remove { RemoveItemsHandler(value); }
        }

        public override event ProgressHandler Progress
        {
            add { AddProgressHandler(value); }
            remove { RemoveProgressHandler(value); }
        }

        private List<Record> entries = new List<Record>();
        private const int BlockSize = 256;
        private const int EntriesPerBlock = 8;
        private DiskHeader header;

        public D64Volume(DiskStream portableDevice, long offset) : base(portableDevice, offset)
        {
            PartitionKind(PartitionType.CommodoreD64);
            Index(256);

            var block = new byte[Index()];
            ReadBlock(block, 18, 0);

            header = new DiskHeader(block, 0);

            Label = header.diskName;

            var track = 18;
            var sector = 1;
            while (track > 0)
            {
                ReadBlock(block, track, sector);
                for (var i = 0; i < 8; i++)
                {
                    var entry = new DirectoryEntry(this, block, i * 32);
                    if (i == 0)
                    {
                        track = entry.fileType;
                        sector = entry.reserved;
                    }


                    if (!entry.isComplete)
                    {
                        break;
                    }
                    entries.Add(entry);
                }
            }
        }

        private void ReadBlock(byte[] bufferContainingBlock, int trackNum, int blockNum)
        {
            lock (Disk())
            {
                Disk().Seek(GetBlockOffset(trackNum, blockNum));
                Disk().Read(bufferContainingBlock, 0, Index());
            }
        }
        private long GetBlockOffset(int track, int sector)
        {
            var blockIndex = 0;
            for (var i = 0; i < track; i++)
            {
                blockIndex += sectorsPerTrack[i];
            }
            blockIndex += sector;
            return Offset() + Index() * blockIndex;
        }
        public override long GetSize()
        {
            return Disk().Length();
        }
        public override List<Record> ListFiles()
        {
            return entries;
        }
        public override void WriteProperties(MetadataSink writer)
        {
            writer.Add3(StringTable.Vc(), header.diskName);
            writer.Add4(StringTable.VD(), (long)header.freeBlocks, true);
            writer.Add4(StringTable.Vd(), header.diskFormat, true);
            writer.Add3(StringTable.VE(), header.diskId);
        }
        public override void WriteFileProperties(Record item, MetadataSink writer)
        {
            var entry = (DirectoryEntry)item;
            writer.Add4(StringTable.Ve(), (long)entry.firstTrack, true);
            writer.Add4(StringTable.VF(), (long)entry.firstSector, true);
            writer.Add4(StringTable.Vf(), (long)entry.lockFlag, true);
        }
        public override void Extract(Record item, Stream outStream, ulong offset)
        {
            var entry = (DirectoryEntry)item;
            if (entry.contents == null || entry.contents.Length <= 0)
            {
                return;
            }
            outStream.Write(entry.contents, 0, entry.contents.Length);
        }
        private static string ReadPetsciiString(byte[] array, int index, int length)
        {
            var position = index;
            while (position < index + length)
            {
                if (array[position] == 160)
                {
                    array[position] = 0;
                }
                position++;
            }
            return Utilities.TruncateAtNull(Encoding.ASCII.GetString(array, index, length));
        }
        public override string Describe(Record item)
        {
            return item.Label;
        }
        public override long GetFileOffset(Record item)
        {
            var entry = (DirectoryEntry)item;
            return GetBlockOffset(entry.firstTrack, entry.firstSector);
        }
        public override bool Accepts(Record item)
        {
            return false;
        }
        public override void OnFileFound(Record item)
        {
        }
        public override bool SupportsFile(Record item)
        {
            return false;
        }
        public override void Reset()
        {
            progressHandler(StringTable.h(), 0.0, ProgressStage.Started);
            try
            {
                ClearFiles();
                foreach (var current in entries)
                {
                    AddMatchingFile(current);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }
            itemsHandler(Files());
            progressHandler(StringTable.h(), 100.0, ProgressStage.Finished);
        }
        private static int[] sectorsPerTrack = {
			0,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			21,
			19,
			19,
			19,
			19,
			19,
			19,
			19,
			18,
			18,
			18,
			18,
			18,
			18,
			17,
			17,
			17,
			17,
			17,
			17,
			17,
			17,
			17,
			17,
			17,
			17
		};

        public class DiskHeader
        {
            public bool isValid;
            public int diskFormat;
            public string diskId;
            public int freeBlocks;
            public string diskName;
            public DiskHeader(byte[] array, int offset)
            {
                var position = offset;
                position += 2;
                diskFormat = array[position++];
                position = offset + 144;
                diskName = ReadPetsciiString(array, position, 16);
                position += 16;
                position += 2;
                freeBlocks = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
                position += 2;
                position++;
                diskId = Encoding.ASCII.GetString(array, position, 2);
                isValid = true;
            }
        }
        public class DirectoryEntry : Record
        {
            public bool isComplete;
            public int fileType;
            public int reserved;
            public int lockFlag;
            public int firstTrack;
            public int firstSector;
            public int sideIndex;
            public int sideSectorNumber;
            public int relativeRecordLength;
            public byte[] contents = new byte[0];
            public const int entrySize = 32;
            public DirectoryEntry(D64Volume filesystem, byte[] array, int offset
               ) : base(filesystem)
            {
                var position = offset;
                fileType = array[position++];
                reserved = array[position++];
                lockFlag = array[position++];
                firstTrack = array[position++];
                firstSector = array[position++];
                if (firstTrack == 0)
                {
                    return;
                }
                Name = ReadPetsciiString(array, position, 16);
                position += 16;
                sideIndex = array[position++];
                sideSectorNumber = array[position++];
                relativeRecordLength = array[position++];
                position += 6;
                var blockCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
                FileSize = blockCount * 254;
                try
                {
                    ReadContents(filesystem);
                }
                catch
                {
                }
                FileSize = contents.Length;
                isComplete = true;
            }
            private void ReadContents(D64Volume fs)
            {
                var block = new byte[fs.Index()];
                using (var memoryStream = new MemoryStream())
                {
                    var track = firstTrack;
                    var sector = firstSector;
                    while (track > 0)
                    {
                        fs.ReadBlock(block, track, sector);
                        track = block[0];
                        sector = block[1];
                        var count = (track == 0) ? Math.Max(sector - 1, 0) : (block.Length - 2);
                        if (count > block.Length - 2)
                        {
                            count = block.Length - 2;
                        }
                        memoryStream.Write(block, 2, count);
                    }
                    contents = memoryStream.ToArray();
                }
            }
        }
    }
}
