using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Adapters;
using App;
using App.Forms;
using App.Resources;
using Core;
using Xunit;
using Record = App.Record;

namespace Tests
{
    /// <summary>
    /// The volume library: finding volumes on a disk, listing a volume, reading a file out.
    /// tests/data/volumes holds a FAT12 and a UDF image (see make-images.sh there); the partition
    /// tables around them are written by the tests.
    /// </summary>
    public class FileSystemTests : IDisposable
    {
        const string Hello = "Hello from the image\n";
        const string Gone = "this file will be deleted\n";
        static readonly string Multi = string.Concat(Enumerable.Range(1, 300).Select(i => "line " + i.ToString("0000") + "\n"));
        readonly List<DiskStream> disks = new List<DiskStream>();
        readonly List<string> paths = new List<string>();

        static byte[] Image(string name)
        {
            using (GZipStream zip = new GZipStream(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", "volumes", name + ".gz")), CompressionMode.Decompress))
            using (MemoryStream image = new MemoryStream())
            {
                zip.CopyTo(image);
                return image.ToArray();
            }
        }

        /// <summary>A disk of the given sectors holding the FAT12 image at each given sector.</summary>
        static byte[] Disk(long sectors, params long[] fatAt)
        {
            byte[] fat = Image("fat12.img");
            byte[] disk = new byte[sectors * 512];
            foreach (long sector in fatAt)
            {
                Array.Copy(fat, 0, disk, sector * 512, fat.Length);
            }
            return disk;
        }

        /// <summary>Writes entry slot of the MBR-style table in the given sector.</summary>
        static void Entry(byte[] disk, long table, int slot, byte type, long start)
        {
            int at = (int)(table * 512);
            disk[at + 510] = 0x55;
            disk[at + 511] = 0xaa;
            disk[at + 446 + slot * 16 + 4] = type;
            BitConverter.GetBytes((uint)start).CopyTo(disk, at + 446 + slot * 16 + 8);
            BitConverter.GetBytes(720u).CopyTo(disk, at + 446 + slot * 16 + 12);
        }

        DiskStream Open(byte[] content)
        {
            string path = Path.GetTempFileName();
            paths.Add(path);
            File.WriteAllBytes(path, content);
            DiskStream disk = new FileFormats.VolumeDevice(path, DiskStream.DefaultSectorSize);
            disk.Open();
            disks.Add(disk);
            return disk;
        }

        List<FileSystemBase> Scan(byte[] content)
        {
            DiskStream disk = Open(content);
            FileSystemBase.Scan(disk);
            return disk.Observers;
        }

        static string Read(FileSystemBase volume, Record record)
        {
            using (MemoryStream output = new MemoryStream())
            {
                volume.Extract(record, output, (ulong)record.FileSize);
                return Encoding.ASCII.GetString(output.ToArray());
            }
        }

        static Record Named(FileSystemBase volume, string start)
        {
            return volume.ListFiles().Single(record => record.Name.StartsWith(start));
        }

        /// <summary>
        /// A disk whose table in sector 0 starts a RecordVolume of 512-byte blocks at sector 1, its
        /// blocks counted from there. Block 1 is its header, whose one record entry (block 2) puts
        /// eight inodes in block 3: the root (inode 2) lists hello (inode 3) in block 4, and hello's
        /// content is block 5.
        /// </summary>
        static byte[] RecordDisk()
        {
            byte[] disk = new byte[8 * 512];
            Encoding.ASCII.GetBytes("xenixbd").CopyTo(disk, 0x180);
            BitConverter.GetBytes((ushort)512).CopyTo(disk, 0x19C);
            disk[0x1CE] = 1;
            disk[2 * 512 + 22] = 8;
            disk[2 * 512 + 47] = 1;
            disk[3 * 512 + 4] = 3;
            BitConverter.GetBytes((ushort)0x41ED).CopyTo(disk, 4 * 512 + 64);
            disk[4 * 512 + 64 + 8] = 16;
            disk[4 * 512 + 64 + 12] = 4;
            BitConverter.GetBytes((ushort)0x81A4).CopyTo(disk, 4 * 512 + 128);
            disk[4 * 512 + 128 + 8] = (byte)Hello.Length;
            disk[4 * 512 + 128 + 12] = 5;
            disk[5 * 512] = 3;
            Encoding.ASCII.GetBytes("hello").CopyTo(disk, 5 * 512 + 2);
            Encoding.ASCII.GetBytes(Hello).CopyTo(disk, 6 * 512);
            return disk;
        }

        public void Dispose()
        {
            disks.ForEach(disk => disk.Close());
            paths.ForEach(File.Delete);
        }

        [Fact]
        public void ScanFindsThePrimaryAndEveryLogicalPartitionOfAnMbr()
        {
            byte[] disk = Disk(3184, 64, 864, 1664, 2464);
            Entry(disk, 0, 0, 0x06, 64);
            Entry(disk, 0, 1, 0x05, 800);
            // Each boot record's logical start counts from the record, its link from sector 800.
            Entry(disk, 800, 0, 0x01, 64);
            Entry(disk, 800, 1, 0x05, 800);
            Entry(disk, 1600, 0, 0x01, 64);
            Entry(disk, 1600, 1, 0x05, 1600);
            Entry(disk, 2400, 0, 0x01, 64);

            List<FileSystemBase> volumes = Scan(disk);

            Assert.Equal(new long[] { 64 * 512, 864 * 512, 1664 * 512, 2464 * 512 }, volumes.Select(volume => volume.Offset()));
            Assert.All(volumes, volume => Assert.IsType<FatVolume>(volume));
            Assert.All(volumes, volume => Assert.False(volume.FoundByScan));
        }

        [Fact]
        public void AVolumeListsItsFilesWithSizesDatesAndDeletedState()
        {
            FileSystemBase volume = Scan(Image("fat12.img")).Single();
            List<ProgressStage> stages = new List<ProgressStage>();
            List<Record> found = null;
            volume.Progress += (message, progress, stage) => { stages.Add(stage); return true; };
            volume.FileFound += records => found = records;

            volume.Reset();

            Assert.Equal(ProgressStage.Started, stages.First());
            Assert.Equal(ProgressStage.Finished, stages.Last());
            Assert.Equal(new long[] { 21, 3000, 26 }, found.Select(record => record.FileSize));
            Record hello = Named(volume, "hello"), gone = Named(volume, "_one");
            Assert.Equal(21, hello.FileSize);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 10), hello.Modified);
            Assert.False(hello.Visible);
            Assert.True(gone.Visible);
            Assert.True(volume.Accepts(Named(volume, "docs")));
            Assert.False(volume.Accepts(hello));
        }

        [Fact]
        public void ExtractReadsAFilesContentAndTheSinksTakeTheProperties()
        {
            FileSystemBase volume = Scan(Image("fat12.img")).Single();
            MetadataSink volumeProperties = new MetadataSink(), fileProperties = new MetadataSink();

            volume.WriteProperties(volumeProperties);
            volume.WriteFileProperties(Named(volume, "hello"), fileProperties);

            Assert.Equal(Hello, Read(volume, Named(volume, "hello")));
            Assert.Equal(Multi, Read(volume, Named(volume, "multi")));
            Assert.Equal(Gone, Read(volume, Named(volume, "_one")));
            Assert.Contains(volumeProperties.Entries(), entry => entry.Value() == "TESTVOL");
            Assert.Contains(fileProperties.Entries(), entry => entry.Value() == Named(volume, "hello").Name);
        }

        [Fact]
        public void UdfVolumeReadsTheFileSetWhereTheLogicalVolumeDescriptorPlacesIt()
        {
            FileSystemBase volume = Scan(Image("udf.img")).Single();

            Assert.IsType<UdfVolume>(volume);
            Assert.True(volume.FoundByScan);
            Assert.Equal(21, Named(volume, "hello.txt").FileSize);
            Assert.Equal(Multi, Read(volume, Named(volume, "multi.txt")));
        }

        [Theory]
        [InlineData(2, 128, 4, 1)]
        [InlineData(100000, 128, 4, 0)]
        [InlineData(2, 64, 4, 0)]
        [InlineData(2, 128, 20000, 0)]
        public void GptEntriesGiveTheirFirstLbaTimesTheSectorSizeUnlessTheHeaderIsDamaged(long entryLba, int entrySize, int entryCount, int expected)
        {
            byte[] disk = Disk(784, 64);
            BitConverter.GetBytes(34L).CopyTo(disk, 512 + 40);
            BitConverter.GetBytes(entryLba).CopyTo(disk, 512 + 72);
            BitConverter.GetBytes(entryCount).CopyTo(disk, 512 + 80);
            BitConverter.GetBytes(entrySize).CopyTo(disk, 512 + 84);
            BitConverter.GetBytes(64L).CopyTo(disk, 1024 + 32);

            List<FileSystemBase> volumes = GptHeader.Load(Open(disk));

            Assert.Equal(expected, volumes.Count);
            Assert.All(volumes, volume => Assert.Equal(64 * 512, volume.Offset()));
        }

        [Fact]
        public void WithoutATableTheSectorScanFindsTheVolume()
        {
            FileSystemBase volume = Scan(Disk(820, 100)).Single();

            Assert.Equal(100 * 512, volume.Offset());
            Assert.True(volume.FoundByScan);
        }

        [Fact]
        public void TwoEntriesAtOneOffsetGiveOneVolume()
        {
            byte[] disk = Disk(784, 64);
            Entry(disk, 0, 0, 0x06, 64);
            Entry(disk, 0, 1, 0x06, 64);

            Assert.Single(Scan(disk));
        }

        [Fact]
        public void AFatPartitionCountsItsClustersWithoutTheSectorsBeforeIt()
        {
            // mkfs.fat writes the partition's start into the boot sector's hidden sectors field.
            byte[] disk = Disk(1600, 800);
            BitConverter.GetBytes(800u).CopyTo(disk, 800 * 512 + 28);
            Entry(disk, 0, 0, 0x01, 800);

            FileSystemBase volume = Scan(disk).Single();

            Assert.Equal(Multi, Read(volume, Named(volume, "multi")));
        }

        [Fact]
        public void ADeletedFatFileGoesOnInTheNextFreeCluster()
        {
            // gone.txt (deleted, cluster 6) as if it had gone on past docs and its note (clusters 7
            // and 8) into cluster 9.
            byte[] image = Image("fat12.img");
            BitConverter.GetBytes(1024u + 26).CopyTo(image, 5 * 512 + 3 * 32 + 28);
            Encoding.ASCII.GetBytes(Gone).CopyTo(image, 12 * 512 + 7 * 1024);
            FileSystemBase volume = Scan(image).Single();

            Assert.Equal(Gone, Read(volume, Named(volume, "_one")).Substring(1024));
        }

        [Fact]
        public void AD64FileEndsAtTheLastByteItsLastBlockNames()
        {
            // A 35-track image: its directory at track 18 sector 1, one file of one block at track 1
            // sector 0, whose second byte is the index of its last byte.
            byte[] image = new byte[174848];
            int directory = 358 * 256;
            image[directory + 2] = 0x82;
            image[directory + 3] = 1;
            Encoding.ASCII.GetBytes("HELLO").CopyTo(image, directory + 5);
            image[directory + 30] = 1;
            image[1] = 6;
            Encoding.ASCII.GetBytes("HELLO").CopyTo(image, 2);
            D64Volume volume = new D64Volume(Open(image), 0);

            Assert.Equal("HELLO", Read(volume, volume.ListFiles().Single()));
        }

        [Fact]
        public void AnExt4FileOfSixtyInlineBytesIsReadFromItsInode()
        {
            FileSystemBase volume = Scan(Image("ext4.img")).Single();

            Assert.Equal(Multi.Substring(0, 60), Read(volume, Named(volume, "sixty")));
        }

        [Theory]
        [InlineData(0x06, 0xFFFFFF00)]
        [InlineData(0x05, 784)]
        public void ADamagedEntryLeavesTheOtherPartitionsFound(byte type, long start)
        {
            // The second case is an extended partition whose boot record links to itself.
            byte[] disk = Disk(1024, 64);
            Entry(disk, 0, 0, type, start);
            Entry(disk, 0, 1, 0x06, 64);
            Entry(disk, 784, 0, 0x05, 0);

            FileSystemBase volume = Scan(disk).Single();

            Assert.Equal(64 * 512, volume.Offset());
            Assert.False(volume.FoundByScan);
        }

        [Fact]
        public void ARecordVolumeFileReadUpToItsSizeIsWrittenInFull()
        {
            FileSystemBase volume = Scan(RecordDisk()).Single();

            Assert.Equal(Hello, Read(volume, Named(volume, "hello")));
        }

        [Fact]
        public void ARecordVolumeRefusesAnInodeBeyondItsRecordEntries()
        {
            // The one record entry holds inodes 1 to 8.
            UnixFileBase volume = (UnixFileBase)Scan(RecordDisk()).Single();

            Assert.Equal(StringTable.CachedText2399(), Assert.Throws<ApplicationException>(() => volume.GetNode(9)).Message);
        }
    }
}
