using Core;
using App;
using App.Resources;
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Forms
{
    public partial class ClusterVolume : FileSystemBase
    {
        public ClusterVolume(DiskStream disk, long offset) : base(disk, offset)
        {
            this.PartitionKind(ObriRa.PartitionType.ReFS);
            this.rootNodes = new List<Record>();
            this.objectIndex = new Dictionary<long, IndirectEntry>();
            this.bandOffsets = new Dictionary<long, long>();

            // boot sector: "ReFS" at 3, sector count at 24, bytes per sector at 32, sectors per
            // cluster at 36, version at 40 and 41, serial number at 48, container size in bytes at 56
            byte[] bootSector = new byte[512];
            lock (disk)
            {
                disk.Seek(offset);
                disk.Read(bootSector, 0, bootSector.Length);
            }
            int position = 24;
            this.sectorCount = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bootSector, position));
            position += 8;
            int bytesPerSector = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(bootSector, position));
            position += 4;
            int sectorsPerCluster = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(bootSector, position));
            position += 4;
            this.majorVersion = bootSector[position++];
            this.minorVersion = bootSector[position++];
            position += 2;
            position += 4;
            this.firstReference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bootSector, position));
            position += 8;
            this.secondReference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bootSector, position));
            position += 8;
            this.Index(bytesPerSector * sectorsPerCluster);

            // until the container table is read, clusters map one to one onto the volume: the
            // superblock, the checkpoints and the container table are at real cluster numbers
            this.clustersPerBand = this.sectorCount / (long)sectorsPerCluster;

            // superblock at cluster 30
            byte[] buffer = new byte[this.Index()];
            this.ReadCluster(30L, buffer);
            this.extentTable = new ExtentTable(buffer, 0);

            // a metadata page is 16 KB, so it spans several clusters when clusters are smaller
            int pageClusters = 16384 / this.Index();
            if (pageClusters < 1)
            {
                pageClusters = 1;
            }

            // of the checkpoints the superblock lists, the one with the highest sequence number
            // (at offset 96) is the current one
            byte[] checkpointBuffer = null;
            long checkpointSequence = 0L;
            for (int i = 0; i < this.extentTable.extents.Length; i++)
            {
                long[] pageIds = new long[pageClusters];
                for (int j = 0; j < pageClusters; j++)
                {
                    pageIds[j] = this.extentTable.extents[i] + (long)j;
                }
                byte[] page = this.ReadBlocks(pageIds);
                long sequence = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(page, 96));
                if (checkpointBuffer == null || sequence > checkpointSequence)
                {
                    checkpointBuffer = page;
                    checkpointSequence = sequence;
                }
            }
            if (checkpointBuffer == null)
            {
                return;
            }
            SectionTable checkpoint = new SectionTable(checkpointBuffer, 0);

            // checkpoint table 7: the container table, one row per band: its id (key) and where
            // the band starts on the volume (the value's last 16 bytes: first cluster, length)
            Dictionary<long, long> bands = new Dictionary<long, long>();
            if (checkpoint.sections.Length > 7)
            {
                buffer = this.ReadBlocks(checkpoint.sections[7].blockIds);
                if (new FileHeader(buffer, 0).signature != StringTable.uQ())
                {
                    Utilities.WriteLog(StringTable.uq());
                }
                else
                {
                    RecordTable<TimestampRecord> containerTable = new RecordTable<TimestampRecord>(this, buffer, 80, null);
                    foreach (TimestampRecord band in containerTable.items)
                    {
                        bands[band.bandId] = band.firstCluster;
                    }
                }
            }
            this.clustersPerBand = this.secondReference / (long)this.Index();
            foreach (KeyValuePair<long, long> band in bands)
            {
                this.bandOffsets[band.Key] = band.Value;
            }

            // checkpoint table 0: the object table, from object id to the table of that object
            if (checkpoint.sections.Length > 0)
            {
                buffer = this.ReadBlocks(checkpoint.sections[0].blockIds);
                if (new FileHeader(buffer, 0).signature != StringTable.uQ())
                {
                    Utilities.WriteLog(StringTable.uq());
                }
                else
                {
                    this.objectTable = new RecordTable<IndirectEntry>(this, buffer, 80, null);
                    foreach (IndirectEntry entry in this.objectTable.items)
                    {
                        this.objectIndex[entry.key] = entry;
                    }
                }
            }

            // object 0x500 holds the volume information; its row 0x510 is the volume label
            IndirectEntry volumeInformation = this.FindObject(VolumeInfoObjectId);
            if (volumeInformation != null)
            {
                buffer = this.ReadBlocks(volumeInformation.block.blockIds);
                if (new FileHeader(buffer, 0).signature != StringTable.uQ())
                {
                    Utilities.WriteLog(StringTable.uq());
                }
                else
                {
                    RecordTable<EntryBase> informationTable = new RecordTable<EntryBase>(this, buffer, 80, null);
                    foreach (EntryBase row in informationTable.items)
                    {
                        if (row.key == VolumeLabelRowKey)
                        {
                            this.volumeLabel = Utilities.TruncateAtNull(Encoding.Unicode.GetString(row.payload));
                            this.Label = this.volumeLabel;
                        }
                    }
                }
            }

            // object 0x600 is the root directory
            IndirectEntry rootDirectory = this.FindObject(RootDirectoryObjectId);
            if (rootDirectory != null)
            {
                this.LoadDirectory(rootDirectory.block, this.rootNodes);
            }
        }

        private IndirectEntry FindObject(long nodeId)
        {
            IndirectEntry entry;
            this.objectIndex.TryGetValue(nodeId, out entry);
            return entry;
        }

        private partial class NamedEntry : EntryBase
        {
            // a row of a directory table; its key is a 16-bit row type (48 for a name), a 16-bit
            // kind (1 for a file, 2 for a directory) and the name in UTF-16
            public NamedEntry(ClusterVolume volume, byte[] buffer, int start, List<Record> children) : base(volume, buffer, start)
            {
                if (this.dataLength < 4)
                {
                    return;
                }
                this.firstValue = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.data, 0));
                this.secondValue = (int)Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.data, 2));
                if (this.firstValue != 48 || (this.secondValue != 1 && this.secondValue != 2))
                {
                    return;
                }
                this.entryName = Encoding.Unicode.GetString(this.data, 4, this.dataLength - 4);
                VolumeNode node = new VolumeNode(volume);
                node.Name = this.entryName;
                if (this.secondValue == 2)
                {
                    // a directory: its object id at 8, the four times from 16, the attributes at 56
                    int position = 8;
                    node.nodeId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position));
                    position += 8;
                    node.Created = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position)));
                    position += 8;
                    node.Modified = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position)));
                    position += 8;
                    position += 8;
                    node.Accessed = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.payload, position)));
                    position += 8;
                    position += 8;
                    node.flags = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.payload, position)) | 268435456;
                    position += 4;
                }
                else
                {
                    // a file: the value is the file's own table; its root data holds the four
                    // times, the attributes at 32 and the size at 56, its rows are the attributes
                    RecordTable<ExtendedEntry> fileTable = new RecordTable<ExtendedEntry>(volume, this.payload, 0, null);
                    if (fileTable.trailer != null && fileTable.trailer.Length >= 64)
                    {
                        int position = 0;
                        node.Created = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(fileTable.trailer, position)));
                        position += 8;
                        node.Modified = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(fileTable.trailer, position)));
                        position += 8;
                        position += 8;
                        node.Accessed = Utilities.FromFileTimeToLocal((long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(fileTable.trailer, position)));
                        position += 8;
                        node.flags = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(fileTable.trailer, position));
                        position += 4;
                        position += 4;
                        position += 8;
                        position += 8;
                        node.FileSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(fileTable.trailer, position));
                        position += 8;
                    }
                    // the data attribute (type 128) holds the table of the file's extents
                    foreach (ExtendedEntry attribute in fileTable.items)
                    {
                        if (attribute.length != 128)
                        {
                            continue;
                        }
                        RecordTable<ExtentRecord> extentTable = new RecordTable<ExtentRecord>(volume, attribute.payload, 0, null);
                        node.extentRecords = new List<ExtentRecord>();
                        foreach (ExtentRecord extent in extentTable.items)
                        {
                            if (extent != null)
                            {
                                node.extentRecords.Add(extent);
                            }
                        }
                        break;
                    }
                }
                children.Add(node);
            }
        }
    }
}
