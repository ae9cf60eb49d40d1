using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App;
using App.Forms;
using Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The format carvers: Detect, Extract and Carve through CarverRegistry's list, as a recovery
    /// window joins them, then the rules by which each family of carvers measures a file.
    /// </summary>
    public class CarverTests
    {
        const int Sector = 512;
        const long Offset = 4 * Sector;

        public CarverTests()
        {
            // As the program's own start does; metadata names are translated through it.
            Localizer.Loader = () => Resources2.BinaryResource;
        }

        static readonly Carver[] Pictures = { new FormatHandlers.JpegHandler(), new FormatHandlers.PngCarver(), new FormatHandlers.GifCarver(), new FileFormats.BmpCarver(), new TiffImageFormat(), new FormatHandlers.IconFormatHandler(), new FormatHandlers.SunRasterHandler(), new FormatHandlers.PnmCarver() };
        static readonly Carver[] Archives = { new ZipArchiveFormat(), new FileFormats.ArchiveHeaderFormat(), new FormatHandlers.SqliteHandler() };
        static readonly Carver[] Media = { new FileFormats.AuCarver(), new FileFormats.FlvCarver(), new FormatHandlers.MidiFileHandler() };
        static readonly Carver[] Documents = { new FormatHandlers.PdfCarver(), new FormatHandlers.RtfHandler() };

        static readonly Carver[] Registered = CarverRegistry.Carvers().ToArray();

        static FormatDefinition Detect(byte[] bytes, Carver[] family, DiskStream disk = null, long offset = 0)
        {
            return family.Select(carver => carver.Detect(bytes, disk, offset)).FirstOrDefault(format => format != null);
        }

        static byte[] Picture(string format)
        {
            using (Bitmap bitmap = new Bitmap(48, 32))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                    graphics.FillEllipse(Brushes.Orange, 8, 4, 30, 20);
                }
                bitmap.Save(stream, (ImageFormat)typeof(ImageFormat).GetProperty(format).GetValue(null));
                return stream.ToArray();
            }
        }

        static byte[] Bytes(params object[] parts)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (object part in parts)
                {
                    byte[] bytes = part as byte[] ?? (part is string ? Encoding.ASCII.GetBytes((string)part) : new[] { Convert.ToByte(part) });
                    stream.Write(bytes, 0, bytes.Length);
                }
                return stream.ToArray();
            }
        }

        static byte[] BigEndian(uint value)
        {
            return Enumerable.Reverse(BitConverter.GetBytes(value)).ToArray();
        }

        static readonly byte[] Junk = Enumerable.Range(0, 600).Select(i => (byte)(i * 37 + 11)).ToArray();

        /// <summary>
        /// A raw image without a file system: the file lies at Offset, followed by the trailing
        /// bytes and zeros.
        /// </summary>
        sealed class RawImage : IDisposable
        {
            readonly string path = Path.GetTempFileName();
            public readonly DiskStream Disk;

            public RawImage(params byte[][] parts)
            {
                using (FileStream file = File.Create(path))
                {
                    file.SetLength(Offset + parts.Sum(part => part.Length) + 256 * Sector);
                    file.Seek(Offset, SeekOrigin.Begin);
                    foreach (byte[] part in parts)
                    {
                        file.Write(part, 0, part.Length);
                    }
                }
                Disk = new FileFormats.VolumeDevice(path, Sector);
                Disk.Open();
            }

            /// <summary>What a scan does on the sector at Offset: detect, then carve.</summary>
            public RecordSnapshot Carve(Carver[] family)
            {
                byte[] sector = new byte[Sector];
                Disk.Seek(Offset);
                Disk.Read(sector, 0, Sector);
                RecordSnapshot record = new RecordSnapshot(Detect(sector, family, Disk, Offset), Offset);
                record.Owner.carver.Carve(Disk, record);
                return record;
            }

            public void Dispose()
            {
                Disk.Close();
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("Png", typeof(FormatHandlers.PngCarver))]
        [InlineData("Jpeg", typeof(FormatHandlers.JpegHandler))]
        [InlineData("Bmp", typeof(FileFormats.BmpCarver))]
        [InlineData("Gif", typeof(FormatHandlers.GifCarver))]
        [InlineData("Tiff", typeof(TiffImageFormat))]
        public void DetectNamesTheFormatOfAFilesFirstBytes(string format, Type carver)
        {
            FormatDefinition found = Detect(Picture(format).Take(Sector).Concat(new byte[Sector]).ToArray(), Registered);
            Assert.IsType(carver, found.carver);
            Assert.Contains(found, found.carver.Formats());
        }

        [Fact]
        public void ExtractGivesTheThumbnailAndItsSize()
        {
            byte[] jpeg = Picture("Jpeg");
            Image thumbnail = null;
            string text = null;
            ExtractStatus status = ExtractStatus.Text;
            MetadataSink metadata = new MetadataSink();
            Detect(jpeg, Registered).carver.Extract(new MemoryStream(jpeg), ref thumbnail, ref text, ref status, metadata, true);
            Assert.Equal(ExtractStatus.None, status);
            Assert.Equal(new Size(48, 32), thumbnail.Size);
            Assert.Contains(metadata.Entries(), entry => entry.Value() == "48");
        }

        [Fact]
        public void CarveMeasuresAFileAtARawOffsetAndWriteRangeWritesItWhole()
        {
            byte[] png = Picture("Png");
            using (RawImage image = new RawImage(png, Junk))
            {
                RecordSnapshot record = image.Carve(Registered);
                MemoryStream output = new MemoryStream();
                Carver.WriteRange(image.Disk, record, output, record.FileSize);
                Assert.Equal(png, output.ToArray());
            }
        }

        [Fact]
        public void WriteFragmentsWritesWholeClustersInListOrder()
        {
            byte[] clusters = Enumerable.Range(0, 4 * Sector).Select(i => (byte)(i / Sector)).ToArray();
            using (RawImage image = new RawImage(clusters))
            {
                FragmentedFile file = new FragmentedFile(null, Offset) { ClusterSize = Sector };
                file.Fragments.Add(new Fragment { Cluster = Offset / Sector + 3 });
                file.Fragments.Add(new Fragment { Cluster = Offset / Sector + 1 });
                MemoryStream output = new MemoryStream();
                Carver.WriteFragments(image.Disk, file, output);
                Assert.Equal(Enumerable.Repeat((byte)3, Sector).Concat(Enumerable.Repeat((byte)1, Sector)), output.ToArray());
            }
        }

        [Fact]
        public void WriteFragmentsWritesClustersLargerThanTheBuffer()
        {
            const int cluster = 2 * Carver.BufferSize;
            byte[] clusters = Enumerable.Range(0, 2 * cluster).Select(i => (byte)(i / 4099)).ToArray();
            using (RawImage image = new RawImage(new byte[cluster - Offset], clusters))
            {
                FragmentedFile file = new FragmentedFile(null, cluster) { ClusterSize = cluster };
                file.Fragments.Add(new Fragment { Cluster = 2 });
                file.Fragments.Add(new Fragment { Cluster = 1 });
                MemoryStream output = new MemoryStream();
                Carver.WriteFragments(image.Disk, file, output);
                Assert.Equal(clusters.Skip(cluster).Concat(clusters.Take(cluster)), output.ToArray());
            }
        }

        [Fact]
        public void TiffThumbnailIsReadThroughTheDiskSliceThatHoldsTheFile()
        {
            using (RawImage image = new RawImage(Picture("Tiff")))
            {
                RecordSnapshot record = image.Carve(Pictures);
                Image thumbnail = null;
                string text = null;
                ExtractStatus status = ExtractStatus.None;
                using (SliceStream slice = new SliceStream(image.Disk, record.Id, record.FileSize))
                {
                    record.Owner.carver.Extract(slice, ref thumbnail, ref text, ref status, new MetadataSink(), true);
                    Assert.Equal(48, thumbnail.Width);
                }
            }
        }

        // Pictures

        [Theory]
        [InlineData("Jpeg")]
        [InlineData("Bmp")]
        [InlineData("Tiff")]
        public void PictureEndsWhereItsStructureEndsNotAtTrailingData(string format)
        {
            byte[] picture = Picture(format);
            using (RawImage image = new RawImage(picture, Junk))
            {
                Assert.Equal(picture.Length, image.Carve(Pictures).FileSize);
            }
        }

        [Fact]
        public void JpegCutBeforeItsEndMarkerIsNotMarkedWhole()
        {
            byte[] jpeg = Picture("Jpeg");
            using (RawImage whole = new RawImage(jpeg))
            using (RawImage cut = new RawImage(jpeg.Take(jpeg.Length - 40).ToArray()))
            {
                Assert.True(whole.Carve(Pictures).Hidden);
                Assert.False(cut.Carve(Pictures).Hidden);
            }
        }

        [Theory]
        [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0x20 })]
        [InlineData(new byte[] { 0, 0, 1, 0, 1, 0, 16, 16, 0, 0, 1, 0, 3, 0, 0, 2, 0, 0, 22, 0, 0, 0 })]
        [InlineData(new byte[] { 0x42, 0x4D, 0, 0, 0, 0, 1, 0, 0 })]
        [InlineData(new byte[] { 0x59, 0xA6, 0x6A, 0x95, 0, 0, 0, 0, 0, 0, 0, 16, 0, 0, 0, 24 })]
        [InlineData(new byte[] { 0x50, 0x36, 0x0A, 0x30, 0x20, 0x30, 0x0A })]
        public void PictureHeaderThatOnlyLooksRightIsNotClaimed(byte[] header)
        {
            Assert.Null(Detect(header.Concat(new byte[Sector]).ToArray(), Pictures));
        }

        [Fact]
        public void RawPbmEndsAfterItsRowsEachPaddedToAByte()
        {
            // Ten pixels take two bytes a row; the header is kept on one line.
            byte[] pbm = Bytes("P4 10 2\n", new byte[] { 0xFF, 0xC0, 0x81, 0x40 });
            long length = 0;
            int width = 0, height = 0;
            Archive.NetpbmDecoder.ReadHeader(new MemoryStream(Bytes(pbm, Junk)), ref length, ref width, ref height);
            Assert.Equal(pbm.Length, length);
        }

        // Archives

        static byte[] Zip(params string[] names)
        {
            MemoryStream stream = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string name in names)
                {
                    using (Stream entry = zip.CreateEntry(name).Open())
                    {
                        entry.Write(Junk, 0, Junk.Length);
                    }
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public void ZipEndsAfterItsEndOfCentralDirectory()
        {
            byte[] zip = Zip("one.bin", "two.bin");
            using (RawImage image = new RawImage(zip, Junk))
            {
                Assert.Equal(zip.Length, image.Carve(Archives).FileSize);
            }
        }

        [Fact]
        public void ZipCutBeforeItsCentralDirectoryKeepsItsEntries()
        {
            byte[] zip = Zip("one.bin", "two.bin");
            // The end of central directory record, the last 22 bytes, gives where the directory starts.
            int entries = BitConverter.ToInt32(zip, zip.Length - 6);
            using (RawImage image = new RawImage(zip.Take(entries).ToArray(), new byte[] { 1, 2, 3, 4 }))
            {
                Assert.Equal(entries, image.Carve(Archives).FileSize);
            }
        }

        [Fact]
        public void SevenZipLengthIsItsNextHeaderOffsetAndSizeAfterTheStartHeader()
        {
            byte[] header = Bytes(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4, 0, 0, 0, 0 }, BitConverter.GetBytes(1000L), BitConverter.GetBytes(50L), new byte[4]);
            using (RawImage image = new RawImage(header, Junk))
            {
                Assert.Equal(1082, image.Carve(Archives).FileSize);
            }
        }

        [Fact]
        public void SqlitePageSizeOneMeans65536()
        {
            byte[] header = Bytes("SQLite format 3", 0, 0, 1, new byte[10], BigEndian(2));
            using (RawImage image = new RawImage(header))
            {
                Assert.Equal(2 * 65536, image.Carve(Archives).FileSize);
            }
        }

        // Audio and video

        [Fact]
        public void AuEndsAtItsDataOffsetPlusDataSize()
        {
            byte[] au = Bytes(".snd", BigEndian(24), BigEndian(100), BigEndian(2), BigEndian(8000), BigEndian(1), new byte[100]);
            using (RawImage image = new RawImage(au, Junk))
            {
                Assert.Equal(124, image.Carve(Media).FileSize);
            }
        }

        static byte[] FlvTag(byte type, int length)
        {
            return Bytes(type, 0, 0, length, new byte[7], new byte[length]);
        }

        [Fact]
        public void FlvEndsAtThePreviousTagSizeThatDoesNotMatch()
        {
            byte[] flv = Bytes("FLV", 1, 5, BigEndian(9), BigEndian(0), FlvTag(18, 20), BigEndian(31), FlvTag(9, 40));
            using (RawImage image = new RawImage(flv, BigEndian(7), FlvTag(9, 40)))
            {
                Assert.Equal(flv.Length, image.Carve(Media).FileSize);
            }
        }

        [Fact]
        public void MidiMissingATrackKeepsTheTracksBeforeIt()
        {
            byte[] midi = Bytes("MThd", BigEndian(6), 0, 1, 0, 2, 0, 96, "MTrk", BigEndian(4), 0, 0xFF, 0x2F, 0);
            using (RawImage image = new RawImage(midi, Junk))
            {
                Assert.Equal(midi.Length, image.Carve(Media).FileSize);
            }
        }

        [Fact]
        public void FlvThatRunsToTheEndOfTheStreamEndsThere()
        {
            byte[] flv = Bytes("FLV", 1, 5, BigEndian(9), BigEndian(0), FlvTag(18, 20), BigEndian(31), FlvTag(9, 40), BigEndian(51));
            long length = 0;
            new FileFormats.FlvCarver().ScanTags(new MemoryStream(flv), ref length, null);
            Assert.Equal(flv.Length, length);
        }

        [Fact]
        public void MatroskaSegmentOfUnknownSizeIsNotMeasuredPastTheDisk()
        {
            // A live recording writes the Segment size as "unknown": every data bit set.
            byte[] webm = Bytes(0x1A, 0x45, 0xDF, 0xA3, 0x87, 0x42, 0x82, 0x84, "webm", 0x18, 0x53, 0x80, 0x67, 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, Junk);
            using (RawImage image = new RawImage(webm))
            {
                Carver carver = new FileFormats.MatroskaFile();
                RecordSnapshot record = new RecordSnapshot(carver.Formats()[0], Offset);
                carver.Carve(image.Disk, record);
                Assert.InRange(record.FileSize, 0L, image.Disk.Length() - Offset);
            }
        }

        [Theory]
        [InlineData(new byte[] { 0x46, 0x4C, 0x56, 1, 0x10, 0, 0, 0, 9 })]
        [InlineData(new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 7, 0, 0, 0, 1 })]
        [InlineData(new byte[] { 0x2E, 0x73, 0x6E, 0x64, 0, 1, 0, 0 })]
        public void MediaHeaderThatOnlyLooksRightIsNotClaimed(byte[] header)
        {
            Assert.Null(Detect(header.Concat(new byte[Sector]).ToArray(), Media));
        }

        // Programs

        [Fact]
        public void ElfWithoutSectionTableEndsWhereItsLastSegmentEnds()
        {
            // 64-bit header, one program header at 64: a PT_LOAD of the whole 1000-byte file from offset 0.
            byte[] elf = Bytes(0x7F, "ELF", 2, 1, 1, new byte[9], 2, 0, 0x3E, 0, BitConverter.GetBytes(1), BitConverter.GetBytes(0x400078L), BitConverter.GetBytes(64L), BitConverter.GetBytes(0L),
                BitConverter.GetBytes(0), 64, 0, 56, 0, 1, 0, 64, 0, 0, 0, 0, 0,
                BitConverter.GetBytes(1), BitConverter.GetBytes(5), BitConverter.GetBytes(0L), BitConverter.GetBytes(0x400000L), BitConverter.GetBytes(0x400000L), BitConverter.GetBytes(1000L), BitConverter.GetBytes(1000L), BitConverter.GetBytes(0x1000L), new byte[880]);
            using (RawImage image = new RawImage(elf, Junk))
            {
                Assert.Equal(elf.Length, image.Carve(new Carver[] { new FileFormats.ElfBinary() }).FileSize);
            }
        }

        [Fact]
        public void JavaClassWithMethodHandleConstantsIsMeasuredWholeAndNamed()
        {
            // Pool: Utf8 "Demo", Class #1, MethodHandle, MethodType, InvokeDynamic; then flags,
            // this_class #2, super_class 0 and empty interface, field, method and attribute lists.
            byte[] javaClass = Bytes(0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 52, 0, 6, 1, 0, 4, "Demo", 7, 0, 1,
                15, 6, 0, 2, 16, 0, 1, 18, 0, 0, 0, 2, 0, 0x21, 0, 2, 0, 0, new byte[8]);
            using (RawImage image = new RawImage(javaClass, Junk))
            {
                RecordSnapshot record = image.Carve(new Carver[] { new FileFormats.JavaClassHandler() });
                Assert.Equal(javaClass.Length, record.FileSize);
                Assert.Equal("Demo", record.Name);
            }
        }

        // Documents

        [Fact]
        public void PostScriptEndsAfterItsFirstEndOfFileMarker()
        {
            byte[] postscript = Bytes("%!PS-Adobe-3.0\n", new byte[3000], "showpage\n%%EOF\n");
            using (RawImage image = new RawImage(postscript, Junk))
            {
                Assert.Equal(postscript.Length, image.Carve(Documents).FileSize);
            }
        }

        [Fact]
        public void RtfEndsAtTheBraceThatClosesItsGroup()
        {
            byte[] rtf = Bytes(@"{\rtf1\ansi {\b bold} a \} brace}");
            using (RawImage image = new RawImage(rtf, Bytes("}}{{ trailing")))
            {
                Assert.Equal(rtf.Length, image.Carve(Documents).FileSize);
            }
        }
    }
}
