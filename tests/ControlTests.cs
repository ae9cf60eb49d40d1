using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Resources;
using Core;
using FileFormats;
using Xunit;
using Record = App.Record;

namespace Tests
{
    /// <summary>
    /// The preview, the file list and the export dialog, on a FAT16 image (tests/data/controls)
    /// holding pic.png (a 32x24 PNG), notes.txt, a folder and a deleted copy of notes.txt.
    /// </summary>
    public class ControlTests
    {
        const string Notes = "Hello from the recovery window.\nThis is a plain text file with several lines.\nLine three.\n";
        const string PicMd5 = "0e1ab685a38359fcf8120984fd39cc03";
        const long PicOffset = 34816, NotesOffset = 35328;

        static DiskStream OpenImage()
        {
            string path = Path.Combine(Path.GetTempPath(), "controls-" + Guid.NewGuid().ToString("N") + ".img");
            using (Stream input = new GZipStream(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", "controls", "fat16.img.gz")), CompressionMode.Decompress))
            using (FileStream output = File.Create(path))
            {
                input.CopyTo(output);
            }
            Localizer.Loader = () => Resources2.BinaryResource;
            DiskStream disk = DiskStream.Create(path, DiskStream.DefaultSectorSize, false) ?? new VolumeDevice(path, DiskStream.DefaultSectorSize);
            disk.Open();
            // The open image stays readable once its name is removed.
            File.Delete(path);
            FileSystemBase.Scan(disk);
            return disk;
        }

        /// <summary>The files the volume reports, through a SearchIndex as the example window has them.</summary>
        static SearchIndex Index(DiskStream disk)
        {
            SearchIndex index = new SearchIndex();
            index.BuildTree();
            FileSystemBase volume = disk.Observers.Single();
            volume.Progress += (message, progress, stage) => true;
            volume.FileFound += index.QueueEntries;
            volume.Reset();
            index.ProcessPending();
            return index;
        }

        static List<Record> Files(DiskStream disk)
        {
            SearchIndex index = Index(disk);
            index.FilterResults(new SearchFilter(), null, true);
            index.SortResults(SearchIndex.SortByPath, true);
            index.NumberResults();
            return index.GetResults();
        }

        static Record Named(List<Record> records, string start)
        {
            return records.Single(record => record.Name.StartsWith(start));
        }

        /// <summary>Runs the body on a UI thread that pumps messages while it waits.</summary>
        static void OnUiThread(Action body)
        {
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A body that hangs can't keep the test run alive.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(60000), "the UI thread did not end");
            if (error != null)
            {
                throw new Exception("on the UI thread", error);
            }
        }

        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>Answers the next dialogs of a kind that open, on their thread, from a background thread.</summary>
        static void Answer<T>(int count, Action<T> answer) where T : Form
        {
            new Thread(() =>
            {
                DateTime end = DateTime.Now.AddSeconds(30);
                while (count > 0 && DateTime.Now < end)
                {
                    Thread.Sleep(100);
                    T dialog;
                    try
                    {
                        dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && form.DialogResult == DialogResult.None);
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    if (dialog != null)
                    {
                        count--;
                        dialog.Invoke(new MethodInvoker(() => answer(dialog)));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static string Export(DiskStream disk, List<Record> records, string folder)
        {
            return Export(() => new ExportForm(folder, records, null, null, null, disk));
        }

        /// <summary>Shows the export dialog until it closes and returns its error message.</summary>
        static string Export(Func<ExportForm> create)
        {
            string error = null;
            OnUiThread(() =>
            {
                using (ExportForm export = create())
                {
                    export.OpenOnFinish = false;
                    export.ShowDialog();
                    error = export.ErrorMessage;
                }
            });
            return error;
        }

        static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLower();
            }
        }

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "controls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The name FatVolume gives a file: base name, the extension separator, extension.
        static string FatName(string name, string extension)
        {
            return name + StringTable.CachedText171() + extension;
        }

        /// <summary>Loads the entry into an EntryViewer and runs the checks on the UI thread.</summary>
        static void Preview(DiskStream disk, RecordBase entry, Action<EntryViewer> check)
        {
            OnUiThread(() =>
            {
                using (BaseForm window = new BaseForm())
                {
                    EntryViewer viewer = new EntryViewer(window, disk, new Bitmap(16, 16), Resources2.ResourceManager);
                    window.Controls.Add(viewer);
                    window.Show();
                    viewer.LoadEntry(entry);
                    check(viewer);
                }
            });
        }

        [Fact]
        public void PreviewShowsTheSelectedFilesSectorInTheHexView()
        {
            DiskStream disk = OpenImage();
            Preview(disk, Named(Files(disk), "notes"), viewer =>
            {
                NumericUpDown sector = MainWindowTests.Field<NumericUpDown>(viewer, "numericHexKbyte");
                WaitFor(() => sector.Value != 0);
                Assert.Equal(NotesOffset / 512, sector.Value);
                MainWindowTests.Field<TabControl>(viewer, "tabControl1").SelectedTab = MainWindowTests.Field<TabPage>(viewer, "tabPageHex");
                TextBox hex = MainWindowTests.Field<TextBox>(viewer, "textboxHex");
                // The character column shows the file's first bytes, 16 a row, control codes as dots.
                WaitFor(() => hex.Text.Contains("Hello from the r"));
                Assert.Contains("ecovery window..", hex.Text);
                // A read still waiting to start when the panel leaves its parent ends quietly.
                viewer.RemoveFromParent();
                viewer.HexDumpWorker(new Utilities.ValueHolder { Value = 0m, Cancelled = true });
            });
        }

        [Fact]
        public void PreviewShowsACarvedPicture()
        {
            DiskStream disk = OpenImage();
            Preview(disk, new RecordSnapshot(new FormatHandlers.PngCarver().Formats()[0], PicOffset) { FileSize = 352 }, viewer =>
            {
                PictureBox picture = MainWindowTests.Field<SafePictureBox>(viewer, "pictureBoxDibf");
                WaitFor(() => picture.Image != null && picture.Image.Width == 32);
                Assert.Equal(24, picture.Image.Height);
                Assert.Equal(PicOffset / 512, MainWindowTests.Field<NumericUpDown>(viewer, "numericHexKbyte").Value);
            });
        }

        /// <summary>Shows the files in a FileListView and runs the checks on the UI thread.</summary>
        static void ShowList(List<Record> files, List<Record> opened, Action<FileListView> check)
        {
            OnUiThread(() =>
            {
                using (Form window = new Form())
                {
                    FileListView list = new FileListView();
                    list.SetActionHandler(new Actions { Opened = opened });
                    ImageList icons = new ImageList();
                    foreach (string name in new[] { StringTable.CachedText359(), StringTable.CachedText360(), StringTable.CachedText361(), StringTable.CachedText362(), StringTable.CachedText363(), StringTable.CachedText364(), StringTable.CachedText365() })
                    {
                        icons.Images.Add(name, new Bitmap(16, 16));
                    }
                    list.SetSmallImageList(icons);
                    window.Controls.Add(list);
                    window.Show();
                    list.SetItems(files);
                    check(list);
                }
            });
        }

        class Actions : FileListView.IItemActions
        {
            public List<Record> Opened;

            public void OpenItem(Record item)
            {
                Opened.Add(item);
            }

            public FileListView.ItemKind GetItemKind(Record item)
            {
                return FileListView.ItemKind.Plain;
            }

            public void ToggleItem(Record item)
            {
            }
        }

        [Fact]
        public void ListShowsTheFoundFilesAndOpensTheSelectedOne()
        {
            DiskStream disk = OpenImage();
            List<Record> files = Files(disk);
            List<Record> opened = new List<Record>();
            ShowList(files, opened, list =>
            {
                Assert.Equal(3, list.ListControl().VirtualListSize);
                list.ListControl().SelectedIndices.Add(1);
                WaitFor(() => opened.Count > 0);
                Assert.Same(files[1], opened[0]);
                Assert.Same(files[1], list.GetSelectedItems().Single());
            });
            Assert.Equal(new[] { FatName("_ld", "txt"), FatName("notes", "txt"), FatName("pic", "png") }, files.Select(file => file.Name));
        }

        [Fact]
        public void ListSortsByTheClickedColumnAndReversesOnTheSecondClick()
        {
            DiskStream disk = OpenImage();
            List<Record> files = Files(disk);
            ShowList(files, new List<Record>(), list =>
            {
                MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                click.Invoke(list.ListControl(), new object[] { new ColumnClickEventArgs((int)FileListView.SortColumn.Size) });
                Assert.Equal(new long[] { 90, 90, 352 }, files.Select(file => file.FileSize));
                click.Invoke(list.ListControl(), new object[] { new ColumnClickEventArgs((int)FileListView.SortColumn.Size) });
                Assert.Equal(FatName("pic", "png"), files[0].Name);
                click.Invoke(list.ListControl(), new object[] { new ColumnClickEventArgs((int)FileListView.SortColumn.Title) });
                Assert.Equal(FatName("_ld", "txt"), files[0].Name);
            });
        }

        static Bitmap Solid(Color color)
        {
            Bitmap image = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(color);
            }
            return image;
        }

        /// <summary>Runs a ThumbnailCache (loading image green, failed image blue) until it has made the given entries' thumbnails.</summary>
        static void MakeThumbnails(DiskStream disk, Action<ThumbnailCache> body, params RecordBase[] entries)
        {
            OnUiThread(() =>
            {
                using (Form window = new Form())
                {
                    window.Show();
                    ThumbnailCache thumbnails = new ThumbnailCache(window, 1f, disk, Solid(Color.Lime), Solid(Color.Blue));
                    int completed = 0;
                    thumbnails.AddCompleted(() => completed++);
                    foreach (RecordBase entry in entries)
                    {
                        thumbnails.AddEntry(entry);
                    }
                    thumbnails.StartWorker();
                    WaitFor(() => completed == entries.Length);
                    body(thumbnails);
                    thumbnails.Stop();
                }
            });
        }

        static Color Shown(ThumbnailCache thumbnails, ListViewItem item, int x, int y)
        {
            return ((Bitmap)thumbnails.GetImageList().Images[item.ImageIndex]).GetPixel(x, y);
        }

        [Fact]
        public void ThumbnailOfAPictureGoesToTheSlotOfItsListPosition()
        {
            DiskStream disk = OpenImage();
            RecordSnapshot carved = new RecordSnapshot(new FormatHandlers.PngCarver().Formats()[0], PicOffset) { FileSize = 352, Generation = 261 };
            ListViewItem item = new ListViewItem();
            MakeThumbnails(disk, thumbnails =>
            {
                Assert.Equal(ThumbnailState.Loaded, thumbnails.ApplyState(item, 261, carved));
                Assert.Equal(5, item.ImageIndex);
                // The 32x24 picture, red at the top, is centred unscaled in the 100x75 thumbnail.
                Assert.Equal(Color.Red.ToArgb() & 0xF0F0F0, Shown(thumbnails, item, 50, 26).ToArgb() & 0xF0F0F0);
                Assert.Equal(0, Shown(thumbnails, item, 2, 2).A);
            }, carved);
        }

        [Fact]
        public void ThumbnailWorkerStoppedBeforeItRunsEnds()
        {
            DiskStream disk = OpenImage();
            OnUiThread(() =>
            {
                using (Form window = new Form())
                {
                    ThumbnailCache thumbnails = new ThumbnailCache(window, 1f, disk, Solid(Color.Lime), Solid(Color.Blue));
                    thumbnails.StartWorker();
                    thumbnails.Stop();
                }
            });
        }

        [Fact]
        public void ThumbnailShowsLoadingFailedAndCachedStates()
        {
            DiskStream disk = OpenImage();
            FormatDefinition png = new FormatHandlers.PngCarver().Formats()[0];
            RecordSnapshot carved = new RecordSnapshot(png, PicOffset) { FileSize = 352 };
            RecordSnapshot broken = new RecordSnapshot(png, NotesOffset) { FileSize = 90, Generation = 1 };
            RecordSnapshot waiting = new RecordSnapshot(png, 0);
            ListViewItem item = new ListViewItem();
            MakeThumbnails(disk, thumbnails =>
            {
                Assert.Equal(ThumbnailState.Requested, thumbnails.ApplyState(item, 2, waiting));
                Assert.Equal(Color.Lime.ToArgb(), Shown(thumbnails, item, 50, 37).ToArgb());
                Assert.Equal(ThumbnailState.Failed, thumbnails.ApplyState(item, 1, broken));
                Assert.Equal(Color.Blue.ToArgb(), Shown(thumbnails, item, 50, 37).ToArgb());
                // After the list is numbered anew, a cached thumbnail is copied to the entry's new slot.
                carved.Category = ThumbnailState.None;
                Assert.Equal(ThumbnailState.Requested, thumbnails.ApplyState(item, 7, carved));
                Assert.Equal(ThumbnailState.Loaded, carved.Category);
                Assert.Equal(7, item.ImageIndex);
                Assert.Equal(Color.Red.ToArgb() & 0xF0F0F0, Shown(thumbnails, item, 50, 26).ToArgb() & 0xF0F0F0);
            }, carved, broken);
        }

        [Fact]
        public void ExportSavesTheChosenFilesByteEqual()
        {
            DiskStream disk = OpenImage();
            List<Record> files = Files(disk);
            string folder = NewFolder();
            Assert.Null(Export(disk, new List<Record> { Named(files, "pic"), Named(files, "notes") }, folder));
            string saved = Path.Combine(folder, StringTable.CachedText910());
            Assert.Equal(PicMd5, Md5(Path.Combine(saved, FatName("pic", "png"))));
            Assert.Equal(Notes, File.ReadAllText(Path.Combine(saved, FatName("notes", "txt"))));
            Assert.Equal(Named(files, "notes").Modified, File.GetLastWriteTimeUtc(Path.Combine(saved, FatName("notes", "txt"))));
        }

        [Fact]
        public void ExportNumbersANameThatIsTaken()
        {
            DiskStream disk = OpenImage();
            Record notes = Named(Files(disk), "notes");
            string saved = Path.Combine(NewFolder(), "out");
            Directory.CreateDirectory(saved);
            File.WriteAllText(Path.Combine(saved, notes.Name), "older");
            OnUiThread(() =>
            {
                using (ExportForm export = new ExportForm(saved, null, null, null, null, disk))
                {
                    Assert.NotEqual(IntPtr.Zero, export.Handle);
                    export.ExportTreeEntries(new List<Record> { notes, notes }, saved, 0);
                }
            });
            Assert.Equal("older", File.ReadAllText(Path.Combine(saved, notes.Name)));
            for (int number = 2; number <= 3; number++)
            {
                string name = Path.GetFileNameWithoutExtension(notes.Name) + StringTable.CachedText8() + number + StringTable.CachedText9() + Path.GetExtension(notes.Name);
                Assert.Equal(Notes, File.ReadAllText(Path.Combine(saved, name)));
            }
        }

        [Theory]
        [InlineData(DialogResult.Ignore)]
        [InlineData(DialogResult.Abort)]
        [InlineData(DialogResult.Retry)]
        public void ExportAsksWhatToDoWhenAFileCannotBeWritten(DialogResult answer)
        {
            DiskStream disk = OpenImage();
            List<Record> files = Files(disk);
            string folder = NewFolder();
            string saved = Path.Combine(folder, StringTable.CachedText910());
            // A folder in the place of the first file makes its write fail.
            string blocked = Path.Combine(saved, FatName("notes", "txt"));
            Directory.CreateDirectory(blocked);
            List<string> messages = new List<string>();
            Answer<ErrorDialog>(answer == DialogResult.Retry ? 2 : 1, dialog =>
            {
                messages.Add(MainWindowTests.Field<Label>(dialog, "messageLabel").Text);
                dialog.DialogResult = messages.Count == 1 ? answer : DialogResult.Abort;
            });
            string error = Export(disk, new List<Record> { Named(files, "notes"), Named(files, "pic") }, folder);
            Assert.Contains(StringTable.CachedText2381() + FatName("notes", "txt") + StringTable.CachedText2382(), messages[0]);
            Assert.Equal(answer == DialogResult.Ignore, File.Exists(Path.Combine(saved, FatName("pic", "png"))));
            Assert.Equal(answer == DialogResult.Ignore ? null : StringTable.CachedText918(), error?.Substring(0, StringTable.CachedText918().Length));
            // Retry tries the same file again.
            Assert.Equal(answer == DialogResult.Retry ? 2 : 1, messages.Count);
        }

        [Fact]
        public void ExportOfACarvedFileOfUnknownLengthWritesTheLengthAskedFor()
        {
            DiskStream disk = OpenImage();
            FormatDefinition gzip = new FormatHandlers.GzipFormatHandler().Formats()[0];
            Dictionary<FormatDefinition, List<RecordSnapshot>> carved = new Dictionary<FormatDefinition, List<RecordSnapshot>> { { gzip, new List<RecordSnapshot> { new RecordSnapshot(gzip, NotesOffset) } } };
            string folder = NewFolder();
            long maxBytes = GlobalSettings.MaxBytes;
            Answer<InputDialog>(1, dialog =>
            {
                dialog.ValueBox.Text = "20";
                MainWindowTests.Field<Button>(dialog, "okButton").PerformClick();
            });
            try
            {
                Assert.Null(Export(() => new ExportForm(folder, null, carved, null, null, disk)));
                Assert.Equal(Notes.Substring(0, 20), File.ReadAllText(Directory.GetFiles(Path.Combine(folder, StringTable.CachedText910())).Single()));
            }
            finally
            {
                GlobalSettings.MaxBytes = maxBytes;
            }
        }

        [Fact]
        public void ExportOfTheIndexTreeRecreatesItsFolders()
        {
            DiskStream disk = OpenImage();
            SearchIndex index = Index(disk);
            index.FilterResults(new SearchFilter(), null, true);
            index.BuildTree();
            DirectoryNode folder = index.GetNodeAt(0);
            string destination = NewFolder();
            Assert.Null(Export(() => new ExportForm(destination, null, null, null, new List<DirectoryNode> { folder }, disk)));
            string saved = Path.Combine(destination, StringTable.CachedText910(), folder.Name);
            Assert.Equal(PicMd5, Md5(Path.Combine(saved, FatName("pic", "png"))));
            Assert.Equal(Notes, File.ReadAllText(Path.Combine(saved, FatName("_ld", "txt"))));
        }

        [Fact]
        public void ExportReportsADestinationThatCannotBeMade()
        {
            DiskStream disk = OpenImage();
            List<Record> files = Files(disk);
            string folder = Path.Combine(NewFolder(), "file");
            File.WriteAllText(folder, "");
            string error = Export(disk, new List<Record> { Named(files, "notes") }, folder);
            Assert.StartsWith(StringTable.CachedText918(), error);
        }

        [Theory]
        [InlineData("photos", true)]
        [InlineData("..", false)]
        [InlineData(null, true)]
        public void ExportKeepsSubFoldersInsideTheDestination(string name, bool inside)
        {
            string parent = Path.Combine(NewFolder(), "out");
            string child = (string)typeof(ExportForm).GetMethod("GetChildFolder", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { parent, name });
            Assert.Equal(inside ? Path.Combine(parent, name ?? "") : null, child);
        }

        [Fact]
        public void IndexFiltersByDeletionNameSizeAndFormat()
        {
            DiskStream disk = OpenImage();
            SearchIndex index = Index(disk);
            Func<SearchFilter, List<FormatDefinition>, bool, string[]> names = (filter, formats, existing) =>
            {
                index.FilterResults(filter, formats, existing);
                index.SortResults(SearchIndex.SortByPath, true);
                return index.GetResults().Select(record => record.Name).ToArray();
            };
            Assert.Equal(new[] { FatName("_ld", "txt") }, names(new SearchFilter(), null, false));
            Assert.Equal(new[] { FatName("_ld", "txt"), FatName("notes", "txt"), FatName("pic", "png") }, names(new SearchFilter(), null, true));
            Assert.Equal(new[] { FatName("notes", "txt") }, names(new SearchFilter { UseNameFilter = true, NameFilterText = "NOTES" }, null, true));
            Assert.Empty(names(new SearchFilter { UseNameFilter = true, NameCaseSensitive = true, NameFilterText = "NOTES" }, null, true));
            Assert.Equal(new[] { FatName("pic", "png") }, names(new SearchFilter { UseMinSize = true, MinSize = 91 }, null, true));
            Assert.Equal(new[] { FatName("_ld", "txt"), FatName("notes", "txt") }, names(new SearchFilter { UseMaxSize = true, MaxSize = 90 }, null, true));
            Assert.Empty(names(new SearchFilter(), new List<FormatDefinition>(), true));
        }

        [Fact]
        public void IndexSortsAndNumbersTheResults()
        {
            DiskStream disk = OpenImage();
            SearchIndex index = Index(disk);
            index.FilterResults(new SearchFilter(), null, true);
            index.SortResults(SearchIndex.SortBySize, false);
            index.NumberResults();
            List<Record> results = index.GetResults();
            Assert.Equal(FatName("pic", "png"), results[0].Name);
            Assert.Equal(new[] { 0, 1, 2 }, results.Select(record => record.Generation));
            Assert.All(results, record => Assert.Equal(ThumbnailState.None, record.Category));
            index.SortResults(SearchIndex.SortByPath, false);
            Assert.Equal(new[] { FatName("pic", "png"), FatName("notes", "txt"), FatName("_ld", "txt") }, results.Select(record => record.Name));
            // A carved file has no volume, so it sorts by its label.
            index.QueueRecord(new RecordSnapshot(new FormatHandlers.PngCarver().Formats()[0], PicOffset) { FileSize = 352 });
            index.ProcessPending();
            index.FilterResults(new SearchFilter(), null, true);
            index.SortResults(SearchIndex.SortByVolume, true);
            Assert.Equal(4, index.GetResults().Count);
            Assert.Null(index.GetResults()[0].Sink);
        }
    }
}
