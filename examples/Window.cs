using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App;
using App.Resources;
using Core;
using FileFormats;

namespace Example
{
    /// <summary>
    /// Plays the part of the recovery window: the files the volumes report go through a
    /// SearchIndex into a FileListView with ThumbnailCache thumbnails, the selected file is shown
    /// in an EntryViewer, and Save writes the selected files into a folder through ExportForm.
    /// </summary>
    class Window : BaseForm, FileListView.IItemActions
    {
        private readonly DiskStream disk;
        private readonly SearchIndex index = new SearchIndex();
        private readonly ImageList icons = new ImageList();
        private readonly FileListView list = new FileListView();
        private readonly ThumbnailCache thumbnails;
        private readonly EntryViewer viewer;
        private readonly Button save = new Button();

        public Window(DiskStream disk)
        {
            this.disk = disk;
            Text = "Example";
            ClientSize = new Size(1000, 700);
            // The icons the list and the viewer look up by name.
            foreach (string name in new[] { StringTable.CachedText359(), StringTable.CachedText360(), StringTable.CachedText361(), StringTable.CachedText362(), StringTable.CachedText363(), StringTable.CachedText364(), StringTable.CachedText365(), StringTable.wS() })
            {
                icons.Images.Add(name, new Bitmap(16, 16));
            }
            list.SetActionHandler(this);
            list.SetSmallImageList(icons);
            list.Dock = DockStyle.Left;
            list.Width = 450;
            // Thumbnails: the list shows large icons from the cache's image list, drawn by the list
            // view itself.
            thumbnails = new ThumbnailCache(this, 1f, disk, new Bitmap(16, 16), new Bitmap(16, 16));
            thumbnails.AddCompleted(() => list.ListControl().Invalidate());
            ListView view = list.ListControl();
            view.OwnerDraw = false;
            view.View = View.LargeIcon;
            view.LargeImageList = thumbnails.GetImageList();
            view.RetrieveVirtualItem += ShowThumbnail;
            viewer = new EntryViewer(this, disk, new Bitmap(16, 16), Resources2.ResourceManager);
            save.Text = "Save";
            save.Dock = DockStyle.Bottom;
            save.Click += SaveChosen;
            Controls.Add(viewer);
            Controls.Add(list);
            Controls.Add(save);

            // The volumes report their files to the index, which filters, sorts and numbers them
            // for the list; existing files are listed as well as deleted ones.
            index.BuildTree();
            foreach (FileSystemBase volume in disk.Observers)
            {
                volume.Progress += (message, progress, stage) => true;
                volume.FileFound += index.QueueEntries;
                volume.Reset();
            }
            index.ProcessPending();
            index.FilterResults(new SearchFilter(), null, true);
            index.SortResults(SearchIndex.SortByPath, true);
            index.NumberResults();
            list.SetItems(index.GetResults());
            thumbnails.StartWorker();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            thumbnails.Stop();
            base.OnFormClosing(e);
        }

        public override ImageList GetImageList()
        {
            return icons;
        }

        /// <summary>Gives a listed file its thumbnail, or asks the cache to make it.</summary>
        private void ShowThumbnail(object sender, RetrieveVirtualItemEventArgs e)
        {
            Record record = (Record)e.Item.Tag;
            if (thumbnails.ApplyState(e.Item, e.ItemIndex, record) == ThumbnailState.Requested)
            {
                thumbnails.AddEntry(record);
            }
        }

        /// <summary>Saves the selected files into a chosen folder.</summary>
        private void SaveChosen(object sender, EventArgs e)
        {
            List<Record> chosen = list.GetSelectedItems();
            using (FolderBrowserDialog folder = new FolderBrowserDialog { SelectedPath = Environment.CurrentDirectory })
            {
                if (chosen.Count == 0 || folder.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                using (ExportForm export = new ExportForm(folder.SelectedPath, chosen, null, null, null, disk))
                {
                    export.ShowDialog(this);
                    if (export.ErrorMessage != null)
                    {
                        MessageBox.Show(this, export.ErrorMessage, Text);
                    }
                }
            }
        }

        public void OpenItem(Record item)
        {
            viewer.LoadEntry(item);
        }

        public FileListView.ItemKind GetItemKind(Record item)
        {
            return item.Sink != null && item.Sink.Accepts(item) ? FileListView.ItemKind.Branch : FileListView.ItemKind.Plain;
        }

        public void ToggleItem(Record item)
        {
        }
    }
}
