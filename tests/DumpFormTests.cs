using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Forms;
using App.Resources;
using Xunit;
using static Tests.MainWindowTests;
using static Tests.ProgramWindow;

namespace Tests
{
    /// <summary>
    /// The main window's jobs, run from Program.Main. A drive is an image file at a name that
    /// DriveScanner probes (the stand-in table makes those names relative to the working directory).
    /// The backup button and the convert menu item cannot get past their file dialog here, because
    /// the dialog's filter is a hidden string; those tests do what the handlers do once the dialog
    /// has returned.
    /// </summary>
    [Collection("Window")]
    public class DumpFormTests : IDisposable
    {
        private readonly List<string> files = new List<string>();

        public void Dispose()
        {
            foreach (string file in files)
                File.Delete(file);
        }

        [Fact]
        public void OptionsSetTheCultureAndTheWindowPosition()
        {
            string culture = null;
            Point location = Point.Empty;
            Run(new[] { StringTable.Gz(), "fr-FR", StringTable.ga(), "100", StringTable.gB(), "50" }, window =>
            {
                // Invoke runs with the caller's culture, so the window's own message loop reads it.
                OnUi(window, () =>
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10 };
                    timer.Tick += (sender, e) =>
                    {
                        timer.Stop();
                        culture = Thread.CurrentThread.CurrentUICulture.Name;
                    };
                    timer.Start();
                    location = window.Location;
                });
                WaitUntil(() => culture != null);
            });
            Assert.Equal("fr-FR", culture);
            Assert.Equal(new Point(100, 50), location);
        }

        [Fact]
        public void ANonNumericPositionIsLoggedAndTheWindowStillOpens()
        {
            FormStartPosition start = FormStartPosition.Manual;
            Run(new[] { StringTable.ga(), "left", StringTable.gB(), "50" }, window => OnUi(window, () => start = window.StartPosition));
            Assert.NotEqual(FormStartPosition.Manual, start);
            Assert.Contains(StringTable.gb() + Record.Exception(() => Convert.ToInt32("left")).Message, Core.Utilities.RecentLog);
        }

        [Fact]
        public void DriveListsShowEachDriveThatOpensAndRefreshFromTheirMenu()
        {
            string first = MakeDrive('e', new byte[65536]);
            Run(new string[0], window =>
            {
                Assert.NotNull(Select(window, "backupList", first));
                string second = MakeDrive('f', new byte[65536]);
                OnUi(window, () => Field<ToolStripMenuItem>(window, "refreshMenuItem").PerformClick());
                Assert.NotNull(Select(window, "backupList", second));
                OnUi(window, () => Field<CheckBox>(window, "showAllDrivesBox").Checked = true);
                Assert.NotNull(Select(window, "restoreList", first));
                Assert.NotNull(Select(window, "restoreList", second));
            });
        }

        [Fact]
        public void BackupCopiesTheDriveIntoTheImageUpToItsLastShortBlock()
        {
            // 1000 sectors in blocks of 512 sectors: a full block, then one of 488.
            byte[] data = Bytes(1000 * 512, 1);
            string drive = MakeDrive('a', data);
            string image = Scratch("backup.img");
            Run(new string[0], window =>
            {
                StartBackup(window, Select(window, "backupList", drive), image);
                Assert.Equal(StringTable.CachedText2332(), Answer(window, DialogResult.OK));
            });
            Assert.Equal(data, File.ReadAllBytes(image));
        }

        [Fact]
        public void ASecondBackupOfTheSameDriveReadsItAgainFromItsStart()
        {
            // The drive fits in one cache window, and one sector is read at a time.
            byte[] data = Bytes(65536, 9);
            string drive = MakeDrive('h', data);
            string[] images = { Scratch("first.img"), Scratch("second.img") };
            Run(new string[0], window =>
            {
                OnUi(window, () => Field<NumericUpDown>(window, "blockSizeBox").Value = 1);
                foreach (string image in images)
                {
                    StartBackup(window, Select(window, "backupList", drive), image);
                    Assert.Equal(StringTable.CachedText2332(), Answer(window, DialogResult.OK));
                }
            });
            Assert.All(images, image => Assert.Equal(data, File.ReadAllBytes(image)));
        }

        [Fact]
        public void BackupWithoutADriveAndRestoreWithoutAnImageWarnAndWriteNothing()
        {
            byte[] data = Bytes(65536, 2);
            string drive = MakeDrive('d', data);
            Run(new string[0], window =>
            {
                Click(window, "backupButton");
                Assert.Equal(StringTable.CachedText2260(), Answer(window, DialogResult.OK));
                OnUi(window, () =>
                {
                    Field<CheckBox>(window, "showAllDrivesBox").Checked = true;
                    Field<TextBox>(window, "imagePathBox").Text = Path.GetFullPath("missing.img");
                });
                Select(window, "restoreList", drive);
                Click(window, "restoreButton");
                Assert.Equal(StringTable.CachedText2278(), Answer(window, DialogResult.OK));
            });
            Assert.Equal(data, File.ReadAllBytes(drive));
        }

        [Fact]
        public void RestoreWritesTheDroppedImageOntoTheDriveBlockByBlock()
        {
            // Blocks of 3 sectors over 10 sectors and 100 bytes: offsets 0, 1536, 3072 and 4608.
            byte[] image = Bytes(10 * 512 + 100, 3);
            string drive = MakeDrive('c', new byte[16 * 512]);
            string path = WriteFile("restore.img", image);
            Run(new string[0], window =>
            {
                OnUi(window, () =>
                {
                    Field<CheckBox>(window, "showAllDrivesBox").Checked = true;
                    Field<NumericUpDown>(window, "blockSizeBox").Value = 3;
                    Call(Field<TextBox>(window, "imagePathBox"), "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
                });
                Select(window, "restoreList", drive);
                Click(window, "restoreButton");
                Assert.StartsWith(StringTable.CachedText2279(), Answer(window, DialogResult.Yes));
                Assert.Equal(StringTable.CachedText2281(), Answer(window, DialogResult.Yes));
                Assert.Equal(StringTable.CachedText2333(), Answer(window, DialogResult.OK));
            });
            Assert.Equal(image.Concat(new byte[16 * 512 - image.Length]), File.ReadAllBytes(drive));
        }

        [Fact]
        public void DeviceWriterWritesAtTheGivenOffsetAndRefusesAMissingDevice()
        {
            string device = WriteFile("writer.img", new byte[2048]);
            byte[] block = Bytes(512, 4);
            using (Core.ChecksumCalculator writer = new Core.ChecksumCalculator(device))
            {
                writer.Prepare(new List<string>());
                Assert.Equal(300, writer.Process(block, 300, 1536));
                Assert.Equal(512, writer.Process(block, 512, 512));
            }
            Assert.Equal(new byte[512].Concat(block).Concat(new byte[512]).Concat(block.Take(300)).Concat(new byte[212]), File.ReadAllBytes(device));
            Assert.Throws<ApplicationException>(() => new Core.ChecksumCalculator(Path.GetFullPath("missing.img")));
        }

        [Fact]
        public void ConvertWritesAContainerOutAsARawImage()
        {
            byte[] data = Bytes(256 * 1024, 5);
            string container = WriteFile("convert.qcow2", Qcow2(data, false));
            string image = Scratch("convert.img");
            Run(new string[0], window =>
            {
                StartBackup(window, Core.DiskStream.Create(container, 512, false), image);
                Assert.Equal(StringTable.CachedText2332(), Answer(window, DialogResult.OK));
            });
            Assert.Equal(data, File.ReadAllBytes(image));
        }

        [Fact]
        public void CreateOpensNoReaderOnAFileThatIsNotItsFormat()
        {
            byte[] container = Qcow2(Bytes(65536, 6), false);
            byte[] otherMagic = (byte[])container.Clone();
            otherMagic[3] = 0;
            Assert.Null(Core.DiskStream.Create(WriteFile("magic.qcow2", otherMagic), 512, false));
            // The header alone: the L1 table it names lies past the end of the file.
            Assert.Null(Core.DiskStream.Create(WriteFile("header.qcow2", container.Take(4096).ToArray()), 512, false));
        }

        [Fact]
        public void UnallocatedQcow2ClustersAndTablesReadAsZeros()
        {
            const int cluster = 4096, l2Span = 512 * cluster;
            byte[] data = Bytes(64 * 1024, 8);
            byte[] container = Qcow2(data, false);
            // The fifth cluster has no offset, and a second L1 entry, past the first L2 table's
            // span, has no L2 table.
            BigEndian(container, 2 * cluster + 8 * 5, 0, 8);
            BigEndian(container, 24, l2Span + data.Length, 8);
            BigEndian(container, 36, 2, 4);
            byte[] expected = (byte[])data.Clone();
            Array.Clear(expected, 5 * cluster, cluster);
            Array.Resize(ref expected, l2Span + data.Length);
            Core.DiskStream disk = Core.DiskStream.Create(WriteFile("sparse.qcow2", container), 512, false);
            byte[] read = new byte[expected.Length];
            disk.Seek(0);
            disk.Read(read, 0, read.Length);
            disk.Close();
            Assert.Equal(expected, read);
        }

        [Fact]
        public void Qcow2WhoseSizeEndsInsideAClusterReadsToItsEnd()
        {
            byte[] data = Bytes(17 * 4096, 9);
            byte[] container = Qcow2(data, false);
            BigEndian(container, 24, 16 * 4096 + 512, 8);
            Assert.Equal(data.Take(16 * 4096 + 512), ReadAll(WriteFile("partial.qcow2", container), 16 * 4096 + 512));
        }

        [Fact]
        public void VdiZeroBlockReadsAsZeros()
        {
            // Header, block map {0, -2 (zero block)} at 512, one 64 KiB block stored at 1024.
            byte[] data = Bytes(65536, 10);
            byte[] file = new byte[1024 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(StringTable.CachedText2343() + StringTable.CachedText2344()).CopyTo(file, 0);
            int[] fields = { 340, 512, 344, 1024, 360, 512, 368, 2 * 65536, 376, 65536, 384, 2, 516, -2 };
            for (int i = 0; i < fields.Length; i += 2)
                BitConverter.GetBytes(fields[i + 1]).CopyTo(file, fields[i]);
            data.CopyTo(file, 1024);
            Assert.Equal(data.Concat(new byte[65536]), ReadAll(WriteFile("zero.vdi", file), 2 * 65536));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MultiVolumeImageReadsEachVolumesBlockAndAMissingOneAsZeros(bool secondVolume)
        {
            // Two blocks of 64 KiB; each volume holds one: a header atom, a data atom and its map.
            byte[] first = Bytes(65536, 11), second = Bytes(65536, 12);
            string path = WriteFile("multi.img", Volume(first));
            if (secondVolume)
                WriteFile(Path.GetFileNameWithoutExtension(path) + StringTable.WX() + 2.ToString(StringTable.CachedText166()), Volume(second));
            Assert.Equal(first.Concat(secondVolume ? second : new byte[65536]), ReadAll(path, 2 * 65536));
        }

        private static byte[] ReadAll(string path, int length)
        {
            Core.DiskStream disk = Core.DiskStream.Create(path, 512, false);
            byte[] read = new byte[length];
            disk.Seek(0);
            disk.Read(read, 0, read.Length);
            disk.Close();
            return read;
        }

        private static byte[] Volume(byte[] block)
        {
            byte[] header = new byte[16], map = new byte[32];
            BitConverter.GetBytes(2).CopyTo(header, 4);
            BitConverter.GetBytes(128).CopyTo(header, 8);
            BitConverter.GetBytes(512).CopyTo(header, 12);
            BitConverter.GetBytes(1).CopyTo(map, 0);
            BitConverter.GetBytes(76).CopyTo(map, 24);
            return new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 0, 0, 0 }.Concat(Atom(StringTable.Ln(), header))
                .Concat(Atom(StringTable.Lp(), block)).Concat(Atom(StringTable.LL(), map)).ToArray();
        }

        private static byte[] Atom(string type, byte[] payload)
        {
            byte[] atom = new byte[76 + payload.Length];
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(atom, 0);
            BitConverter.GetBytes((long)atom.Length).CopyTo(atom, 24);
            payload.CopyTo(atom, 76);
            return atom;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ASkippedBlockIsZeroFilledOrLeftOut(bool zeroFill)
        {
            // Blocks of 64 KiB; the last cluster cannot be read, so only the last block fails.
            byte[] data = Bytes(256 * 1024, 7);
            string container = WriteFile("skip.qcow2", Qcow2(data, true));
            string image = Scratch("skip.img");
            int errors = -1;
            Run(new string[0], window =>
            {
                OnUi(window, () =>
                {
                    Field<NumericUpDown>(window, "blockSizeBox").Value = 128;
                    Field<CheckBox>(window, "zeroFillBox").Checked = zeroFill;
                });
                StartBackup(window, Core.DiskStream.Create(container, 512, false), image);
                Assert.Equal(StringTable.CachedText2332(), Answer(window, DialogResult.OK));
                errors = Field<int>(window, "errorCount");
            });
            Assert.Equal(1, errors);
            Assert.Equal(data.Take(192 * 1024).Concat(new byte[zeroFill ? 65536 : 0]), File.ReadAllBytes(image));
        }

        [Fact]
        public void CancelStopsTheBackupClosesTheDriveAndRestoresTheControls()
        {
            string drive = MakeDrive('g', new byte[0]);
            using (FileStream stream = File.OpenWrite(drive))
                stream.SetLength(1L << 31);
            string image = Scratch("cancel.img");
            Run(new string[0], window =>
            {
                OnUi(window, () => Field<NumericUpDown>(window, "blockSizeBox").Value = 1);
                Core.DiskStream source = Select(window, "backupList", drive);
                StartBackup(window, source, image);
                WaitUntil(() => OnUi(window, () => Field<Label>(window, "statusLabel").Text != StringTable.CachedText2288()));
                Click(window, "cancelButton");
                Assert.Equal(StringTable.CachedText2271(), Answer(window, DialogResult.Yes));
                WaitUntil(() => OnUi(window, () => Field<Thread>(window, "workerThread") == null));
                OnUi(window, () =>
                {
                    Assert.True(Field<Button>(window, "backupButton").Enabled);
                    Assert.False(Field<Button>(window, "cancelButton").Visible);
                    Assert.Null(window.CurrentImage);
                    Assert.False(source.IsOpen());
                });
            });
            long length = new FileInfo(image).Length;
            Assert.InRange(length, 512, (1L << 31) - 512);
            Assert.Equal(0, length % 512);
        }

        [Fact]
        public void AboutShowsTheAssemblysVersionAndCopyright()
        {
            string version = null, copyright = null;
            Run(new string[0], window =>
            {
                Click(window, "aboutButton");
                Form about = WaitForForm(form => form is AboutForm);
                OnUi(about, () =>
                {
                    version = Field<Label>(about, "versionLabel").Text;
                    copyright = Field<Label>(about, "copyrightLabel").Text;
                    Field<Button>(about, "okButton").PerformClick();
                });
                WaitUntil(() => !about.Modal);
            });
            Assert.Equal(Application.ProductVersion, version);
            Assert.Equal(typeof(DumpForm).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, copyright);
        }

        /// <summary>
        /// Does what the backup button and the convert menu item do once their file dialog has
        /// returned: the source and the image path are taken, the source is opened and the worker
        /// started.
        /// </summary>
        private static void StartBackup(DumpForm window, Core.DiskStream source, string image)
        {
            OnUi(window, () =>
            {
                window.CurrentImage = source;
                SetField(window, "imagePath", image);
                source.Open();
                Call(window, "StartBackup");
            });
        }

        /// <summary>
        /// Selects the drive's row in the list and returns the drive, or null when it is not listed.
        /// </summary>
        private static Core.DiskStream Select(DumpForm window, string list, string drive)
        {
            return OnUi(window, () =>
            {
                Core.DiskStream selected = null;
                foreach (ListViewItem item in Field<ListView>(window, list).Items)
                {
                    item.Selected = ((Core.DiskStream)item.Tag).DevicePath() == drive;
                    if (item.Selected)
                        selected = (Core.DiskStream)item.Tag;
                }
                return selected;
            });
        }

        /// <summary>
        /// Shows the button's tab, as a hidden button takes no click, and clicks without waiting,
        /// as the click opens a modal dialog.
        /// </summary>
        private static void Click(DumpForm window, string button)
        {
            window.BeginInvoke(new MethodInvoker(() =>
            {
                Button target = Field<Button>(window, button);
                TabPage page = target.Parent as TabPage;
                if (page != null)
                    Field<TabControl>(window, "tabs").SelectedTab = page;
                target.PerformClick();
            }));
        }

        /// <summary>
        /// A qcow2 container as the format lays it out: the header, one L1 entry, one L2 table and
        /// 4 KiB clusters stored in order. The last cluster can be marked compressed, which the
        /// reader refuses to read.
        /// </summary>
        private static byte[] Qcow2(byte[] data, bool compressedLast)
        {
            const int cluster = 4096;
            int clusters = data.Length / cluster;
            byte[] file = new byte[3 * cluster + data.Length];
            BigEndian(file, 0, 0x514649FB, 4);
            BigEndian(file, 4, 2, 4);
            BigEndian(file, 20, 12, 4);
            BigEndian(file, 24, data.Length, 8);
            BigEndian(file, 36, 1, 4);
            BigEndian(file, 40, cluster, 8);
            BigEndian(file, cluster, 2 * cluster, 8);
            for (int i = 0; i < clusters; i++)
                BigEndian(file, 2 * cluster + 8 * i, (3L + i) * cluster | (compressedLast && i == clusters - 1 ? 1L << 62 : 0), 8);
            Buffer.BlockCopy(data, 0, file, 3 * cluster, data.Length);
            return file;
        }

        private static void BigEndian(byte[] target, int offset, long value, int size)
        {
            for (int i = 0; i < size; i++)
                target[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
        }

        private static byte[] Bytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private string MakeDrive(char letter, byte[] data)
        {
            string name = StringTable.CachedText95() + letter;
            WriteFile(name, data);
            return name;
        }

        private string WriteFile(string name, byte[] data)
        {
            string path = Scratch(name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private string Scratch(string name)
        {
            string path = Path.GetFullPath(name);
            files.Add(path);
            return path;
        }
    }
}
