/*
 * Copies a whole disk, or an image file opened as a disk source, into a new image file, and writes
 * an image file back onto a chosen drive, doing the copy on a background thread. RefreshDrives
 * fills two list views whose item Tags hold the DiskStream objects. The button handlers check the
 * choice, set CurrentImage and imagePath, copy the settings into fields, lock the UI and start
 * BackupWorker or RestoreWorker. Each worker moves data in blocks of blockSectors sectors,
 * marshals progress and dialogs to the UI thread with Invoke, and polls cancelRequested after
 * every block. In its finally block each worker closes the image and re-enables the controls;
 * StopWorker waits for the worker to clear cancelRequested.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using System.Threading;
using App.Resources;

namespace App.Forms
{
    public class DumpForm : Core.BaseForm
    {
        #region Variables

        /// <summary>
        /// Maps a drive serial number to the names grouped for it by DriveScanner.GroupDriveNames.
        /// Each RefreshDrives replaces it, and RestoreWorker reads it to find the names it passes
        /// to writer.Prepare.
        /// </summary>
        private Dictionary<string, List<string>> mountedVolumes = new Dictionary<string, List<string>>();

        /// <summary>
        /// The disk or image the current job works on. Handlers set it and CloseImage closes it and
        /// sets it to null. During a restore it is first the target drive and is then replaced by
        /// the image file.
        /// </summary>
        public Core.DiskStream CurrentImage;

        /// <summary>
        /// Non-null while a job runs. FormClosing and StopWorker use it to decide whether a job
        /// must be stopped, and the worker clears it as its last step.
        /// </summary>
        private Thread workerThread;
        /// <summary>
        /// Cancellation handshake: the UI thread sets it to true, the worker sees it after a block,
        /// and the worker sets it back to false as it exits. StopWorker spins until that reset
        /// happens.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// Sectors handled so far, counting failed blocks that were skipped or ignored. It drives
        /// both the loop end and the progress figures of a backup.
        /// </summary>
        private long sectorsDone;
        private int errorCount;
        /// <summary>
        /// Replaced by a dialog or the restore text box before every job, so the initial value only
        /// matters if no path was ever chosen.
        /// </summary>
        private string imagePath = StringTable.CachedText15();
        /// <summary>
        /// blockSectors, skipErrors and fillErrorsWithZeros are copied from the settings controls
        /// when a job starts, so the worker reads plain fields instead of reading controls from
        /// another thread.
        /// </summary>
        private int blockSectors;
        private bool skipErrors;
        private bool fillErrorsWithZeros;
        /// <summary>
        /// Reallocated by each worker as SectorSize * blockSectors bytes. With 512-byte sectors and
        /// the default block of 512 sectors it holds 262144 bytes.
        /// </summary>
        private byte[] buffer;

        #endregion
        #region Components

        /// <summary>
        /// Container for designer components such as the context menu; Dispose releases it.
        /// </summary>
        private IContainer components;
        private Button aboutButton;
        private Panel mainPanel;
        private LinkLabel homepageLink;
        private TabControl tabs;
        private TabPage backupPage;
        /// <summary>
        /// Each item's Tag holds the Core.DiskStream it describes, which backupButton_Click reads
        /// back.
        /// </summary>
        private Core.DiscListView backupList;
        private ColumnHeader backupNameColumn;
        private TabPage restorePage;
        private Button backupButton;
        private ProgressBar progressBar;
        private Button browseButton;
        private TextBox imagePathBox;
        private Label imagePathLabel;
        private Button restoreButton;
        private Core.DiscListView restoreList;
        private ColumnHeader restoreNameColumn;
        private Label statusLabel;
        private ContextMenuStrip listMenu;
        private ToolStripMenuItem refreshMenuItem;
        private TabPage settingsPage;
        private GroupBox readGroup;
        private Label blockSizeLabel;
        private NumericUpDown blockSizeBox;
        private CheckBox zeroFillBox;
        private CheckBox skipErrorsBox;
        private ColumnHeader backupSizeColumn;
        private ColumnHeader restoreSizeColumn;
        private Button cancelButton;
        
        /// <summary>
        /// Lives in the context menu shared by both lists and runs the image-file-to-image-file
        /// copy.
        /// </summary>
        private ToolStripMenuItem convertMenuItem;
        

        /// <summary>
        /// When checked, the restore list also shows drives that DriveScanner.IsRemovableDrive
        /// rejects; toggling it triggers a full rescan.
        /// </summary>
        private CheckBox showAllDrivesBox;
        
        #endregion

        #region Перестроитель

                /// <summary>
                /// A left and top of -1 keep the default start position; any other pair places the
                /// window there. Runs InitializeComponent first, because every later line uses
                /// controls it creates.
                /// </summary>
                public DumpForm(int left, int top)
        {
            this.InitializeComponent();

            // Replaces the title set by InitializeComponent.
            this.Text = this.ProductName;

            global::Core.WindowUtils.ApplyRightToLeft((Control)(this), false);
            global::Core.WindowUtils.ApplyTheme((Control)(backupList));
            global::Core.WindowUtils.ApplyTheme((Control)(restoreList));

            global::Core.WindowUtils.ScaleColumns(backupList, this);
            global::Core.WindowUtils.ScaleColumns(restoreList, this);

            // Both values must differ from -1; a single -1 makes the code ignore both.
            if ((left != -1) && (top != -1))
            {
                global::Core.Utilities.WriteLog(StringTable.CachedText2250());

                // Manual start position is required, otherwise Left and Top would be overridden
                // when the form is shown.
                this.StartPosition = FormStartPosition.Manual;
                this.Left = left;
                this.Top = top;
            }

            // RefreshDrives sets each item's ImageKey from DriveScanner.GetDriveKind, and the list
            // view looks that key up in this list. A kind with no key added here shows no icon.
            ImageList icons = new ImageList();

            // Icons are sized for the form's scale so they match the list rows.
            int iconSize = global::Core.WindowUtils.ScaleIconSize(16, this);

            icons.ColorDepth = ColorDepth.Depth32Bit;
            icons.ImageSize = new Size(iconSize, iconSize);

            icons.Images.Add(StringTable.CachedText103(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2251(), 16, this, global::App.Resources2.ResourceManager));
            icons.Images.Add(StringTable.CachedText105(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2252(), 16, this, global::App.Resources2.ResourceManager));
            icons.Images.Add(StringTable.CachedText107(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText117(), 16, this, global::App.Resources2.ResourceManager));
            icons.Images.Add(StringTable.CachedText106(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2253(), 16, this, global::App.Resources2.ResourceManager));
            icons.Images.Add(StringTable.CachedText109(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2254(), 16, this, global::App.Resources2.ResourceManager));
            // This key and the one above share the same icon resource, so the two kinds look
            // alike.
            icons.Images.Add(StringTable.CachedText104(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2254(), 16, this, global::App.Resources2.ResourceManager));
            icons.Images.Add(StringTable.CachedText2255(), global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2255(), 16, this, global::App.Resources2.ResourceManager));

            // One ImageList serves both lists, so an icon key works the same on either tab.
            this.restoreList.SmallImageList = icons;
            this.backupList.SmallImageList = icons;

            // These scaled images replace the images the designer code assigned to the same
            // buttons.
            this.backupButton.Image = global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2256(), 32, this, global::App.Resources2.ResourceManager);
            this.restoreButton.Image = global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2256(), 32, this, global::App.Resources2.ResourceManager);

            this.aboutButton.Image = global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2257(), 16, this, global::App.Resources2.ResourceManager);
            this.cancelButton.Image = global::Core.WindowUtils.LoadScaledIcon(StringTable.CachedText2258(), 16, this, global::App.Resources2.ResourceManager);
        }

        #endregion
        #region Действия

                /// <summary>
                /// ResetUi runs first so the form starts in the idle state with the cancel button
                /// hidden, then the drive lists are filled.
                /// </summary>
                private void DumpForm_Load(object sender, EventArgs e)
        {
            this.ResetUi();
            this.RefreshDrives();
        }

        /// <summary>
        /// Asks for confirmation only while a worker runs; the default button is the second one,
        /// and any answer other than Yes keeps the form open.
        /// </summary>
        private void DumpForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (
                (workerThread != null)
                && (MessageBox.Show(this, StringTable.CachedText2259(), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                )
            {
                e.Cancel = true;
                return;
            }

            // The worker is stopped before the image is closed, so it never reads from a stream
            // that has been closed under it.
            this.StopWorker();
            this.CloseImage();
        }

        private void aboutButton_Click(object sender, EventArgs e)
        {
            AboutForm about = new AboutForm();
            about.ShowDialog(this);
        }

        private void homepageLink_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(StringTable.CachedText2234());
        }

        private void refreshMenuItem_Click(object sender, EventArgs e)
        {
            this.RefreshDrives();
        }

        /// <summary>
        /// Rebuilds both lists from a new scan, not just the restore list, because RefreshDrives
        /// always clears both.
        /// </summary>
        private void showAllDrivesBox_CheckedChanged(object sender, EventArgs e)
        {
            this.RefreshDrives();
        }

        #endregion
        #region Методы

        /// <summary>
        /// Invoke runs EnableControls on the UI thread and blocks until it finishes. The worker
        /// threads call this from their finally block; on the UI thread it simply runs at once.
        /// </summary>
        private void ResetUi()
        {
            Invoke
            (
                new MethodInvoker
                (
                    this.EnableControls
                )
            );
        }

        /// <summary>
        /// Same marshalling as ResetUi, for the locked state used while a job runs.
        /// </summary>
        private void LockUi()
        {
            Invoke
            (
                new MethodInvoker
                (
                    this.DisableControls
                )
            );
        }

        /// <summary>
        /// Clears both lists and rebuilds them from DriveScanner.BuildDriveSources; backup lists
        /// every drive and restore lists a filtered subset. BeginUpdate/EndUpdate and the wait
        /// cursor are undone in finally even if the scan throws.
        /// </summary>
        private void RefreshDrives()
        {
            backupList.BeginUpdate();
            restoreList.BeginUpdate();

            Cursor = Cursors.WaitCursor;

            try
            {
                backupList.Items.Clear();
                restoreList.Items.Clear();

                List<Core.DiskStream> drives = global::Core.DriveScanner.BuildDriveSources();
                List<DriveInfo> driveInfos = new List<DriveInfo>();
                // DriveInfo names are only collected on Windows; elsewhere the list is empty, so
                // no names are appended to the titles.
                if (global::Core.Utilities.IsWindows)
                {
                    driveInfos.AddRange(DriveInfo.GetDrives());
                }

                // The same map is stored in mountedVolumes so RestoreWorker can later find the
                // names that belong to the target drive.
                Dictionary<string, List<string>> driveNames = mountedVolumes = global::Core.DriveScanner.GroupDriveNames(driveInfos);

                foreach (Core.DiskStream drive in drives)
                {
                    // A drive that throws while building its title is skipped without a message,
                    // and the remaining drives are still listed.
                    try
                    {
                        ListViewItem backupItem = new ListViewItem();

                        backupItem.Tag = drive;
                        backupItem.ImageKey = global::Core.DriveScanner.GetDriveKind(drive);

                        string title = global::Core.Localizer.Translate(drive.MediaType());

                        // The title is built from the translated media type, then any names
                        // grouped under the drive's serial number, then the label when it differs
                        // from the compared string, then the device path off Windows.
                        if (driveNames.ContainsKey(drive.SerialNumber()))
                        {
                            title = title + StringTable.CachedText8() + string.Join(StringTable.CachedText144(), driveNames[drive.SerialNumber()]) + StringTable.CachedText9();
                        }
                        if (drive.Label() != StringTable.CachedText15())
                        {
                            title = title + StringTable.CachedText417() + drive.Label();
                        }
                        if (!global::Core.Utilities.IsWindows)
                        {
                            title = title + StringTable.CachedText417() + drive.DevicePath();
                        }

                        backupItem.Text = title;
                        // The second column holds the formatted drive length; the restore item
                        // copies this text from SubItems[1].
                        backupItem.SubItems.Add(global::Core.Utilities.FormatCount(drive.Length()));

                        backupList.Items.Add(backupItem);

                        // The restore item reuses the title, icon key and Tag of the backup item,
                        // so both lists refer to the same DiskStream object.
                        ListViewItem restoreItem = new ListViewItem(backupItem.Text, backupItem.ImageKey);

                        restoreItem.Tag = drive;
                        restoreItem.SubItems.Add(backupItem.SubItems[1].Text);

                        // The item is only added to the restore list for removable drives unless
                        // the show-all box is checked.
                        if (global::Core.DriveScanner.IsRemovableDrive(drive) || showAllDrivesBox.Checked)
                        {
                            restoreList.Items.Add(restoreItem);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // A failure of the whole scan is logged, and the lists keep whatever items were
                // added before it.
                global::Core.Utilities.WriteLog(StringTable.CachedText102() + ex.Message);
            }
            finally
            {
                backupList.EndUpdate();
                restoreList.EndUpdate();

                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Errors from Close are swallowed, and CurrentImage is set to null in every case, so
        /// callers may call this repeatedly.
        /// </summary>
        private void CloseImage()
        {
            try
            {
                if (CurrentImage != null)
                {
                    CurrentImage.Close();
                }
            }
            catch { }

            CurrentImage = null;
        }

        /// <summary>
        /// Sets the flag and pumps messages until the worker clears it at the end of its run.
        /// DoEvents is needed because the worker uses Invoke for progress and dialogs, which would
        /// otherwise wait forever on a UI thread busy in this loop.
        /// </summary>
        private void StopWorker()
        {
            if (workerThread != null)
            {
                cancelRequested = true;
                while (cancelRequested) Application.DoEvents();

                workerThread = null;
            }
        }

        #endregion

        #region Резервирование

                /// <summary>
                /// Takes the selected drive, asks for a target file, checks the free space and
                /// opens the drive before handing off to StartBackup. Any exception along the way
                /// is shown in a message box and no worker is started.
                /// </summary>
                private void backupButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (backupList.SelectedItems.Count == 0)
                {
                    MessageBox.Show(this, StringTable.CachedText2260(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Closes any image left from a previous job before replacing the reference.
                CloseImage();
                
                CurrentImage = ((Core.DiskStream)(backupList.SelectedItems[0].Tag));

                SaveFileDialog dialog = new SaveFileDialog
                    {
                        DefaultExt = StringTable.CachedText2261(),
                        OverwritePrompt = true,
                        Title = StringTable.CachedText2262(),
                        Filter = (CurrentImage.SectorSize() == 2048) ? StringTable.CachedText2264() : StringTable.CachedText2263(),
                        FilterIndex = 1,
                        FileName = StringTable.CachedText376()
                    };
                
                if (dialog.ShowDialog() == DialogResult.Cancel) return;

                imagePath = dialog.FileName;

                // Free space is read from the root of the chosen path and compared with the full
                // source length in bytes, so a file that would not fit is refused before any data
                // is read.
                DriveInfo targetDrive = new DriveInfo(Path.GetPathRoot(dialog.FileName));
                if (targetDrive.TotalFreeSpace < CurrentImage.Length())
                {
                    MessageBox.Show(this, StringTable.CachedText2265(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Opened here on the UI thread; the worker only reads from it.
                CurrentImage.Open();

                StartBackup();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringTable.CachedText2266() + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens an existing file as a DiskStream with 512-byte sectors and copies it into a new
        /// file through the same BackupWorker used for drives.
        /// </summary>
        private void convertMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CloseImage();

                string sourcePath;

                using (OpenFileDialog openDialog = new OpenFileDialog())
                {
                    openDialog.CheckFileExists = true;
                    openDialog.Title = global::Core.Localizer.Translate(StringTable.CachedText2267());
                    openDialog.Filter = StringTable.CachedText2268();
                    openDialog.Multiselect = false;
                    openDialog.FilterIndex = 1;

                    if (openDialog.ShowDialog() == DialogResult.Cancel) return;

                    sourcePath = openDialog.FileName;
                }

                SaveFileDialog saveDialog = new SaveFileDialog
                    {
                        DefaultExt = StringTable.CachedText2261(),
                        OverwritePrompt = true,
                        Title = StringTable.CachedText2262(),
                        Filter = StringTable.CachedText2263(),
                        FilterIndex = 1,
                        FileName = StringTable.CachedText376()
                    };

                if (saveDialog.ShowDialog() == DialogResult.Cancel) return;

                imagePath = saveDialog.FileName;

                // The same path is refused because the worker creates the output with
                // FileMode.Create, which would truncate the source before it is read.
                if (sourcePath == imagePath)
                {
                    MessageBox.Show(this, StringTable.CachedText2269(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // A null result means the file could not be opened as a disk source, and the copy
                // stops with an error.
                CurrentImage = Core.DiskStream.Create(sourcePath, 512, false);
                if (CurrentImage == null)
                {
                    MessageBox.Show(this, StringTable.CachedText2270(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                DriveInfo targetDrive = new DriveInfo(Path.GetPathRoot(imagePath));
                if (targetDrive.TotalFreeSpace < CurrentImage.Length())
                {
                    MessageBox.Show(this, StringTable.CachedText2265(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                CurrentImage.Open();

                StartBackup();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringTable.CachedText2266() + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After a Yes answer, waits for the worker through StopWorker and then closes the image;
        /// any other answer leaves the job running.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, StringTable.CachedText2271(), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            StopWorker();
            CloseImage();
        }

        /// <summary>
        /// Runs on the worker thread. Bytes done are sectorsDone * SectorSize; for example 1000
        /// sectors of 512 bytes on a 1024000-byte source gives 512000 bytes and 50 percent. The
        /// text is built first and only the control updates go through Invoke.
        /// </summary>
        private void ReportBackupProgress()
        {
            long done = sectorsDone * CurrentImage.SectorSize();
            long total = CurrentImage.Length();

            string text = done + StringTable.CachedText2272() + total + StringTable.CachedText2273() + (100.0 * done / total).ToString(StringTable.CachedText803()) + StringTable.CachedText2274();
            if (errorCount > 0)
            {
                text = text + StringTable.CachedText8() + errorCount + StringTable.CachedText2275();
            }

            Invoke(new MethodInvoker(delegate
                {
                    statusLabel.Text = text;
                    // The percentage is truncated to an int, for example 49.9 becomes 49.
                    progressBar.Value = (int)(done * 100.0 / total);
                }
            )
            );
        }

        /// <summary>
        /// Locks the UI and snapshots the settings before the thread starts, so the worker sees
        /// fixed values and the user cannot start a second job.
        /// </summary>
        private void StartBackup()
        {
            LockUi();

            // Reset before the thread starts, so a flag left over from an earlier run cannot stop
            // the new job after its first block.
            cancelRequested = false;
            
            blockSectors = (int)blockSizeBox.Value;
            skipErrors = skipErrorsBox.Checked;
            fillErrorsWithZeros = zeroFillBox.Checked;

            workerThread = new Thread(new ThreadStart(this.BackupWorker));
            workerThread.Priority = ThreadPriority.BelowNormal;
            workerThread.Start();
        }

        /// <summary>
        /// Reads CurrentImage block by block into imagePath. On a failed read it either skips at
        /// once or asks Abort/Retry/Ignore. Failed blocks are zero-filled or left out, depending on
        /// the setting.
        /// </summary>
        private void BackupWorker()
        {
            bool completed = true;

            try
            {
                errorCount = 0;
                sectorsDone = 0;

                int lastTick = Environment.TickCount;

                // Sized for a full block; the last, shorter block uses only the front of it.
                buffer = new byte[CurrentImage.SectorSize() * blockSectors];

                // FileMode.Create truncates any existing file at imagePath, which the save dialog
                // has already confirmed.
                using (FileStream output = new FileStream(imagePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (sectorsDone < CurrentImage.SectorCount())
                    {
                        // The last block is shortened to the sectors left: with 1000 sectors and
                        // blocks of 512 the reads are 512 and then 488 sectors.
                        int count = blockSectors;

                        if (count > CurrentImage.SectorCount() - sectorsDone)
                        {
                            count = (int)(CurrentImage.SectorCount() - sectorsDone);
                        }

                        int bytes = count * CurrentImage.SectorSize();

                        try
                        {
                            CurrentImage.Read(buffer, 0, bytes);
                            output.Write(buffer, 0, bytes);
                        }
                        catch (Exception)
                        {
                            // In skip mode no dialog is shown; the block is counted as an error,
                            // optionally written as zeros, and progress is shown at once.
                            if (skipErrors)
                            {
                                errorCount++;

                                if (fillErrorsWithZeros)
                                {
                                    // Zeroes only the bytes of this block, so the output stays
                                    // aligned with the source sectors.
                                    Array.Clear(buffer, 0, bytes);
                                    output.Write(buffer, 0, bytes);
                                }

                                ReportBackupProgress();
                            }
                            else
                            {
                                DialogResult answer = DialogResult.OK;

                                // The last Win32 error is captured right after the failure, before
                                // other calls can overwrite it.
                                Win32Exception error = new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                                // The dialog must run on the UI thread; Invoke blocks the worker
                                // until it closes, and the closure brings the answer back.
                                Invoke
                                (
                                    new MethodInvoker
                                    (
                                        delegate
                                        {
                                            answer = MessageBox.Show(this, StringTable.CachedText2521() + error.Message + StringTable.CachedText2522(), Application.ProductName, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                                        }
                                    )
                                );

                                if (answer == DialogResult.Abort)
                                {
                                    completed = false;
                                    break;
                                }
                                else if (answer == DialogResult.Retry)
                                {
                                    // Retry jumps back to the loop test with sectorsDone
                                    // unchanged, so the same sector range is requested again.
                                    continue;
                                }
                                else if (answer == DialogResult.Ignore)
                                {
                                    errorCount++;

                                    if (zeroFillBox.Checked)
                                    {
                                        Array.Clear(buffer, 0, bytes);
                                        output.Write(buffer, 0, bytes);
                                    }
                                }
                            }
                        }

                        // The counter advances after a successful read as well as after an Ignore
                        // or skip, so the loop always reaches the end of the source.
                        sectorsDone += count;

                        // Throttles UI updates to at most one every 250 ms of TickCount time.
                        if ((Environment.TickCount - lastTick) > 250)
                        {
                            ReportBackupProgress();

                            lastTick = Environment.TickCount;
                        }

                        if (cancelRequested)
                        {
                            completed = false;
                            break;
                        }
                    }
                }

                // OnBackupDone runs only when the loop ran to the end; Abort and cancel both clear
                // completed.
                if (completed)
                {
                    Invoke
                    (
                        new MethodInvoker
                        (
                            this.OnBackupDone
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                Invoke
                (
                    new MethodInvoker
                    (
                        delegate
                        {
                            MessageBox.Show(this, StringTable.CachedText2266() + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    )
                );
            }
            finally
            {
                // Runs on success, abort, cancel and exception alike, so the image is closed and
                // the controls come back in every case.
                CloseImage();
                ResetUi();
            }

            // Clearing the flag after finally is what releases StopWorker's wait loop.
            cancelRequested = false;
            workerThread = null;
        }

        private void imagePathBox_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; other data keeps the default no-drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false)) e.Effect = DragDropEffects.All;
        }

        private void imagePathBox_DragDrop(object sender, DragEventArgs e)
        {
            String[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // With several files dropped, only the first path is used.
            if (files.Length == 0) return;

            imagePathBox.Text = files[0];
        }

        #endregion
        #region Восстановление

                /// <summary>
                /// Only fills the text box; restoreButton_Click reads the path from there.
                /// </summary>
                private void browseButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
                {
                    DefaultExt = StringTable.CachedText2261(),
                    CheckFileExists = true,
                    Title = StringTable.CachedText2276(),
                    Filter = StringTable.CachedText2268(),
                    FilterIndex = 1
                };

            if (dialog.ShowDialog() == DialogResult.Cancel) return;

            imagePathBox.Text = dialog.FileName;
        }

        /// <summary>
        /// Needs a selected target drive, an existing file at the typed path and two Yes answers
        /// before it closes any previous image and opens the target. Only then does it lock the UI
        /// and start RestoreWorker, with the same setting snapshot as StartBackup.
        /// </summary>
        private void restoreButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (restoreList.SelectedItems.Count == 0)
                {
                    MessageBox.Show(this, StringTable.CachedText2277(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                ListViewItem item = restoreList.SelectedItems[0];

                imagePath = imagePathBox.Text;
                if (!File.Exists(imagePath))
                {
                    MessageBox.Show(this, StringTable.CachedText2278(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                if (MessageBox.Show(this, StringTable.CachedText2279() + item.Text + StringTable.CachedText2280(), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                if (MessageBox.Show(this, StringTable.CachedText2281(), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                CloseImage();

                // Opening the target here lets an open failure reach the catch below before any
                // thread is started.
                CurrentImage = ((Core.DiskStream)(item.Tag));
                CurrentImage.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringTable.CachedText2282() + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LockUi();

            cancelRequested = false;
            
            blockSectors = (int)blockSizeBox.Value;
            skipErrors = skipErrorsBox.Checked;
            fillErrorsWithZeros = zeroFillBox.Checked;

            workerThread = new Thread(new ThreadStart(this.RestoreWorker));
            workerThread.Priority = ThreadPriority.BelowNormal;
            workerThread.Start();
        }

        /// <summary>
        /// Writes imagePath onto the target drive through a Core.ChecksumCalculator built for its
        /// device path. Reading errors and writing errors both go to an Abort/Retry/Ignore dialog.
        /// Progress here is measured by the position in the source stream rather than by sectors.
        /// </summary>
        private void RestoreWorker()
        {
            bool completed = true;

            try
            {
                errorCount = 0;
                sectorsDone = 0;

                int lastTick = Environment.TickCount;

                // Sector size, device path and serial-based names are read now, because CloseImage
                // below sets CurrentImage to null.
                int sectorSize = CurrentImage.SectorSize();
                string devicePath = CurrentImage.DevicePath();

                List<string> volumes = new List<string>();

                if (mountedVolumes.ContainsKey(CurrentImage.SerialNumber()))
                {
                    volumes.AddRange(mountedVolumes[CurrentImage.SerialNumber()]);
                }

                // The drive stream is closed before the writer is created on the same device path.
                CloseImage();

                buffer = new byte[sectorSize * blockSectors];

                int written = 0;

                using (Core.ChecksumCalculator writer = new Core.ChecksumCalculator(devicePath))
                {
                    writer.Prepare(volumes);
                
                    // The image file is opened as a DiskStream when possible; a null result falls
                    // back to reading it as a plain file.
                    CurrentImage = Core.DiskStream.Create(imagePath, 512, false);
                    if (CurrentImage != null)
                    {
                        CurrentImage.Open();
                    }
                
                    Stream source = (CurrentImage == null) ? (Stream)(new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) : (Stream)(new Core.SliceStream(CurrentImage, 0L));
                
                    using (source)
                    {
                        // Loops on stream position, so a Retry that seeks back repeats the block,
                        // and a short final read still ends the loop.
                        while (source.Position < source.Length)
                        {
                            // Always asks for a full block; the final read may return fewer bytes,
                            // and only that count is passed on.
                            int bytes = blockSectors * sectorSize;

                            try
                            {
                                int read = source.Read(buffer, 0, bytes);

                                // The device offset comes from the sectors already written: after
                                // three blocks of 512 sectors at 512 bytes it is 1536 * 512 =
                                // 786432.
                                written = writer.Process(buffer, read, sectorsDone * sectorSize);
                            }
                            catch (Exception ex)
                            {
                                DialogResult answer = DialogResult.OK;

                                Invoke
                                (
                                    new MethodInvoker
                                    (
                                        delegate
                                        {
                                            answer = MessageBox.Show(this, StringTable.CachedText2523() + ex.Message + StringTable.CachedText2522(), Application.ProductName, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                                        }
                                    )
                                );

                                if (answer == DialogResult.Abort)
                                {
                                    completed = false;
                                    break;
                                }
                                else if (answer == DialogResult.Retry)
                                {
                                    // Steps back one full block before retrying, so the same
                                    // source bytes are read again.
                                    source.Seek(-bytes, SeekOrigin.Current);

                                    continue;
                                }
                                else if (answer == DialogResult.Ignore)
                                {
                                    // Ignore counts the whole block as written, so sectorsDone and
                                    // the next device offset move past it.
                                    written = bytes;
                                }
                            }

                            // Converts bytes written into sectors, for example 262144 / 512 = 512
                            // sectors.
                            sectorsDone += written / sectorSize;

                            if ((Environment.TickCount - lastTick) > 250)
                            {
                                ReportRestoreProgress(source.Position, source.Length);

                                lastTick = Environment.TickCount;
                            }

                            if (cancelRequested)
                            {
                                completed = false;
                                break;
                            }
                        }
                    }
                }

                if (completed)
                {
                    Invoke
                    (
                        new MethodInvoker
                        (
                            this.OnRestoreDone
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                Invoke
                (
                    new MethodInvoker
                    (
                        delegate
                        {
                            MessageBox.Show(this, StringTable.CachedText2524() + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    )
                );
            }
            finally
            {
                // Closes the image file opened above and re-enables the controls, whatever way the
                // loop ended.
                CloseImage();
                ResetUi();
            }

            cancelRequested = false;
            workerThread = null;
        }

        /// <summary>
        /// Called from the worker; for example position 262144 of length 1048576 shows 25 percent,
        /// and the bar gets the truncated int.
        /// </summary>
        private void ReportRestoreProgress(long position, long length)
        {
            Invoke(new MethodInvoker(delegate
            {
                statusLabel.Text = position + StringTable.CachedText2272() + length + StringTable.CachedText2283() + (100.0 * position / length).ToString(StringTable.CachedText803()) + StringTable.CachedText2274();
                progressBar.Value = (int)(position * 100.0 / length);
            }
                                                        )
                                                    );
        }

        #endregion
        #region Стандартные методы

        /// <summary>
        /// Disposes the designer components before the base form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null)) components.Dispose();

            base.Dispose(disposing);
        }

        #endregion
        #region Инициализация компонентов

        /// <summary>
        /// Designer-style setup of every control and event handler. The block size box allows 1 to
        /// 32768 sectors in steps of 16 and starts at 512, and both error checkboxes start checked.
        /// The constructor later replaces the form title and the button images set here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();

            ComponentResourceManager resources = new ComponentResourceManager(typeof(DumpForm));

            this.aboutButton = new Button();
            this.mainPanel = new Panel();
            
            this.cancelButton = new Button();

            this.statusLabel = new Label();
            this.progressBar = new ProgressBar();
            this.tabs = new TabControl();
            this.backupPage = new TabPage();
            this.backupButton = new Button();
            this.backupList = new Core.DiscListView();
            this.backupNameColumn = new ColumnHeader();
            this.backupSizeColumn = new ColumnHeader();
            this.listMenu = new ContextMenuStrip(this.components);
            this.refreshMenuItem = new ToolStripMenuItem();
            this.convertMenuItem = new ToolStripMenuItem();
            this.restorePage = new TabPage();
            
            this.showAllDrivesBox = new CheckBox();
            
            this.browseButton = new Button();
            this.imagePathBox = new TextBox();
            this.imagePathLabel = new Label();
            this.restoreButton = new Button();
            this.restoreList = new Core.DiscListView();
            this.restoreNameColumn = new ColumnHeader();
            this.restoreSizeColumn = new ColumnHeader();
            this.settingsPage = new TabPage();
            this.readGroup = new GroupBox();
            this.blockSizeLabel = new Label();
            this.blockSizeBox = new NumericUpDown();
            this.zeroFillBox = new CheckBox();
            this.skipErrorsBox = new CheckBox();
            this.homepageLink = new LinkLabel();

            this.mainPanel.SuspendLayout();
            this.tabs.SuspendLayout();
            this.backupPage.SuspendLayout();
            this.listMenu.SuspendLayout();
            this.restorePage.SuspendLayout();
            this.settingsPage.SuspendLayout();
            this.readGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.blockSizeBox)).BeginInit();
            this.SuspendLayout();

            this.aboutButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);

            this.aboutButton.Image = global::App.Resources2.BitmapResource058;
            this.aboutButton.ImageAlign = ContentAlignment.MiddleRight;
            this.aboutButton.ImeMode = ImeMode.NoControl;
            this.aboutButton.Location = new Point(12, 354);
            this.aboutButton.Name = StringTable.CachedText2284();
            this.aboutButton.Size = new Size(126, 27);
            this.aboutButton.TabIndex = 1;
            this.aboutButton.Text = StringTable.CachedText2285();
            this.aboutButton.TextAlign = ContentAlignment.MiddleLeft;
            this.aboutButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.aboutButton.UseVisualStyleBackColor = true;
            this.aboutButton.Click += new EventHandler(this.aboutButton_Click);

            this.mainPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            
            this.mainPanel.Controls.Add(this.cancelButton);

            this.mainPanel.Controls.Add(this.statusLabel);
            this.mainPanel.Controls.Add(this.progressBar);
            this.mainPanel.Controls.Add(this.tabs);
            this.mainPanel.Location = new Point(0, 0);
            this.mainPanel.Name = StringTable.CachedText848();
            this.mainPanel.Size = new Size(535, 347);
            this.mainPanel.TabIndex = 0;

            this.cancelButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.cancelButton.Image = global::App.Resources2.BitmapResource100;
            this.cancelButton.ImageAlign = ContentAlignment.MiddleRight;
            this.cancelButton.ImeMode = ImeMode.NoControl;
            this.cancelButton.Location = new Point(424, 313);
            this.cancelButton.Name = StringTable.CachedText834();
            this.cancelButton.Size = new Size(99, 27);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = StringTable.CachedText2286();
            this.cancelButton.TextAlign = ContentAlignment.MiddleLeft;
            this.cancelButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);

            this.statusLabel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.statusLabel.Location = new Point(12, 293);
            this.statusLabel.Name = StringTable.CachedText2287();
            this.statusLabel.Size = new Size(511, 20);
            this.statusLabel.TabIndex = 16;
            this.statusLabel.Text = StringTable.CachedText2288();
            this.statusLabel.TextAlign = ContentAlignment.MiddleCenter;

            this.progressBar.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.progressBar.Location = new Point(124, 315);
            this.progressBar.Name = StringTable.CachedText2289();
            this.progressBar.Size = new Size(293, 24);
            this.progressBar.TabIndex = 4;

            this.tabs.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.tabs.Controls.Add(this.backupPage);
            this.tabs.Controls.Add(this.restorePage);
            this.tabs.Controls.Add(this.settingsPage);
            this.tabs.Location = new Point(12, 12);
            this.tabs.Name = StringTable.CachedText2290();
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new Size(511, 274);
            this.tabs.TabIndex = 0;

            this.backupPage.Controls.Add(this.backupButton);
            this.backupPage.Controls.Add(this.backupList);
            this.backupPage.Location = new Point(4, 24);
            this.backupPage.Name = StringTable.CachedText2291();
            this.backupPage.Padding = new Padding(3);
            this.backupPage.Size = new Size(503, 246);
            this.backupPage.TabIndex = 0;
            this.backupPage.Text = StringTable.CachedText2292();
            this.backupPage.UseVisualStyleBackColor = true;

            this.backupButton.Anchor = AnchorStyles.Bottom;

            this.backupButton.Font = new Font(StringTable.CachedText845(), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.backupButton.Image = global::App.Resources2.BitmapResource018;
            this.backupButton.ImageAlign = ContentAlignment.MiddleRight;
            this.backupButton.Location = new Point(145, 187);
            this.backupButton.Name = StringTable.CachedText2293();
            this.backupButton.Size = new Size(210, 48);
            this.backupButton.TabIndex = 1;
            this.backupButton.Text = StringTable.CachedText2294();
            this.backupButton.TextAlign = ContentAlignment.MiddleLeft;
            this.backupButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.backupButton.UseVisualStyleBackColor = true;
            this.backupButton.Click += new EventHandler(this.backupButton_Click);

            this.backupList.AllowColumnReorder = true;
            this.backupList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.backupList.Columns.AddRange(new ColumnHeader[] { this.backupNameColumn, this.backupSizeColumn });
            this.backupList.ContextMenuStrip = this.listMenu;
            this.backupList.FullRowSelect = true;
            this.backupList.HideSelection = false;
            this.backupList.LabelWrap = false;
            this.backupList.Location = new Point(6, 6);
            this.backupList.MultiSelect = false;
            this.backupList.Name = StringTable.CachedText2295();
            this.backupList.Size = new Size(491, 176);
            this.backupList.TabIndex = 0;
            this.backupList.UseCompatibleStateImageBehavior = false;
            this.backupList.View = View.Details;

            this.backupNameColumn.Text = StringTable.CachedText2296();
            this.backupNameColumn.Width = 360;

            this.backupSizeColumn.Text = StringTable.CachedText2297();
            this.backupSizeColumn.Width = 80;

            this.listMenu.ImageScalingSize = new Size(24, 24);
            this.listMenu.Items.AddRange(new ToolStripItem[] {
            this.refreshMenuItem,
            this.convertMenuItem});
            this.listMenu.Name = StringTable.CachedText875();
            this.listMenu.Size = new Size(222, 48);

            this.refreshMenuItem.Image = ((Image)(resources.GetObject(StringTable.CachedText2298())));
            this.refreshMenuItem.ImageScaling = ToolStripItemImageScaling.None;
            this.refreshMenuItem.Name = StringTable.CachedText2299();
            this.refreshMenuItem.Size = new Size(221, 22);
            this.refreshMenuItem.Text = StringTable.CachedText2300();
            this.refreshMenuItem.Click += new EventHandler(this.refreshMenuItem_Click);

            this.convertMenuItem.Image = ((Image)(resources.GetObject(StringTable.CachedText2301())));
            this.convertMenuItem.ImageScaling = ToolStripItemImageScaling.None;
            this.convertMenuItem.Name = StringTable.CachedText2302();
            this.convertMenuItem.Size = new Size(221, 22);
            this.convertMenuItem.Text = StringTable.CachedText2303();
            this.convertMenuItem.Click += new EventHandler(this.convertMenuItem_Click);

            this.restorePage.Controls.Add(this.showAllDrivesBox);

            this.restorePage.Controls.Add(this.browseButton);
            this.restorePage.Controls.Add(this.imagePathBox);
            this.restorePage.Controls.Add(this.imagePathLabel);
            this.restorePage.Controls.Add(this.restoreButton);
            this.restorePage.Controls.Add(this.restoreList);
            this.restorePage.Location = new Point(4, 24);
            this.restorePage.Name = StringTable.CachedText2304();
            this.restorePage.Padding = new Padding(3);
            this.restorePage.Size = new Size(503, 246);
            this.restorePage.TabIndex = 1;
            this.restorePage.Text = StringTable.CachedText2305();
            this.restorePage.UseVisualStyleBackColor = true;

            this.showAllDrivesBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.showAllDrivesBox.AutoSize = true;
            this.showAllDrivesBox.Location = new Point(8, 155);
            this.showAllDrivesBox.Name = StringTable.CachedText2306();
            this.showAllDrivesBox.Size = new Size(224, 19);
            this.showAllDrivesBox.TabIndex = 15;
            this.showAllDrivesBox.Text = StringTable.CachedText2307();
            this.showAllDrivesBox.UseVisualStyleBackColor = true;
            this.showAllDrivesBox.CheckedChanged += new EventHandler(this.showAllDrivesBox_CheckedChanged);

            this.browseButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.browseButton.Location = new Point(388, 27);
            this.browseButton.Name = StringTable.CachedText2308();
            this.browseButton.Size = new Size(102, 25);
            this.browseButton.TabIndex = 14;
            this.browseButton.Text = StringTable.CachedText2309();
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.browseButton_Click);

            this.imagePathBox.AllowDrop = true;
            this.imagePathBox.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.imagePathBox.Location = new Point(6, 29);
            this.imagePathBox.Name = StringTable.CachedText2310();
            this.imagePathBox.Size = new Size(376, 23);
            this.imagePathBox.TabIndex = 13;
            this.imagePathBox.DragDrop += new DragEventHandler(this.imagePathBox_DragDrop);
            this.imagePathBox.DragEnter += new DragEventHandler(this.imagePathBox_DragEnter);

            this.imagePathLabel.AutoSize = true;
            this.imagePathLabel.Location = new Point(6, 11);
            this.imagePathLabel.Name = StringTable.CachedText2311();
            this.imagePathLabel.Size = new Size(87, 15);
            this.imagePathLabel.TabIndex = 12;
            this.imagePathLabel.Text = StringTable.CachedText2312();
            this.imagePathLabel.TextAlign = ContentAlignment.MiddleLeft;

            this.restoreButton.Anchor = AnchorStyles.Bottom;

            this.restoreButton.Font = new Font(StringTable.CachedText845(), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.restoreButton.Image = global::App.Resources2.BitmapResource018;
            this.restoreButton.ImageAlign = ContentAlignment.MiddleRight;
            this.restoreButton.Location = new Point(144, 185);
            this.restoreButton.Name = StringTable.CachedText2313();
            this.restoreButton.Size = new Size(210, 48);
            this.restoreButton.TabIndex = 9;
            this.restoreButton.Text = StringTable.CachedText2314();
            this.restoreButton.TextAlign = ContentAlignment.MiddleLeft;
            this.restoreButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.restoreButton.UseVisualStyleBackColor = true;
            this.restoreButton.Click += new EventHandler(this.restoreButton_Click);

            this.restoreList.AllowColumnReorder = true;
            this.restoreList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.restoreList.Columns.AddRange(new ColumnHeader[] { this.restoreNameColumn, this.restoreSizeColumn });
            this.restoreList.ContextMenuStrip = this.listMenu;
            this.restoreList.FullRowSelect = true;
            this.restoreList.HideSelection = false;
            this.restoreList.Location = new Point(6, 61);
            this.restoreList.MultiSelect = false;
            this.restoreList.Name = StringTable.CachedText2315();
            this.restoreList.Size = new Size(484, 91);
            this.restoreList.TabIndex = 7;
            this.restoreList.UseCompatibleStateImageBehavior = false;
            this.restoreList.View = View.Details;

            this.restoreNameColumn.Text = StringTable.CachedText2316();
            this.restoreNameColumn.Width = 360;

            this.restoreSizeColumn.Text = StringTable.CachedText2297();
            this.restoreSizeColumn.Width = 80;

            this.settingsPage.Controls.Add(this.readGroup);
            this.settingsPage.Location = new Point(4, 24);
            this.settingsPage.Name = StringTable.CachedText2317();
            this.settingsPage.Padding = new Padding(3);
            this.settingsPage.Size = new Size(503, 246);
            this.settingsPage.TabIndex = 3;
            this.settingsPage.Text = StringTable.CachedText2318();
            this.settingsPage.UseVisualStyleBackColor = true;

            this.readGroup.Controls.Add(this.blockSizeLabel);
            this.readGroup.Controls.Add(this.blockSizeBox);
            this.readGroup.Controls.Add(this.zeroFillBox);
            this.readGroup.Controls.Add(this.skipErrorsBox);
            this.readGroup.Location = new Point(6, 6);
            this.readGroup.Name = StringTable.CachedText2319();
            this.readGroup.Size = new Size(311, 156);
            this.readGroup.TabIndex = 7;
            this.readGroup.TabStop = false;
            this.readGroup.Text = StringTable.CachedText2320();

            this.blockSizeLabel.AutoSize = true;
            this.blockSizeLabel.Location = new Point(16, 29);
            this.blockSizeLabel.Name = StringTable.CachedText2321();
            this.blockSizeLabel.Size = new Size(228, 15);
            this.blockSizeLabel.TabIndex = 3;
            this.blockSizeLabel.Text = StringTable.CachedText2322();
            this.blockSizeLabel.TextAlign = ContentAlignment.MiddleLeft;

            this.blockSizeBox.Increment = new decimal(new int[] {
            16,
            0,
            0,
            0});
            this.blockSizeBox.Location = new Point(19, 49);
            this.blockSizeBox.Maximum = new decimal(new int[] {
            32768,
            0,
            0,
            0});
            this.blockSizeBox.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.blockSizeBox.Name = StringTable.CachedText2323();
            this.blockSizeBox.Size = new Size(69, 23);
            this.blockSizeBox.TabIndex = 2;
            this.blockSizeBox.Value = new decimal(new int[] {
            512,
            0,
            0,
            0});

            this.zeroFillBox.AutoSize = true;
            this.zeroFillBox.Checked = true;
            this.zeroFillBox.CheckState = CheckState.Checked;
            this.zeroFillBox.Location = new Point(42, 113);
            this.zeroFillBox.Name = StringTable.CachedText2324();
            this.zeroFillBox.Size = new Size(253, 19);
            this.zeroFillBox.TabIndex = 1;
            this.zeroFillBox.Text = StringTable.CachedText2325();
            this.zeroFillBox.UseVisualStyleBackColor = true;

            this.skipErrorsBox.AutoSize = true;
            this.skipErrorsBox.Checked = true;
            this.skipErrorsBox.CheckState = CheckState.Checked;
            this.skipErrorsBox.Location = new Point(19, 90);
            this.skipErrorsBox.Name = StringTable.CachedText2326();
            this.skipErrorsBox.Size = new Size(200, 19);
            this.skipErrorsBox.TabIndex = 0;
            this.skipErrorsBox.Text = StringTable.CachedText2327();
            this.skipErrorsBox.UseVisualStyleBackColor = true;

            this.homepageLink.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.homepageLink.ForeColor = SystemColors.HotTrack;
            this.homepageLink.Location = new Point(144, 361);
            this.homepageLink.Name = StringTable.CachedText2328();
            this.homepageLink.Size = new Size(228, 14);
            this.homepageLink.TabIndex = 2;
            this.homepageLink.TabStop = true;
            this.homepageLink.Text = StringTable.CachedText2329();
            this.homepageLink.Click += new EventHandler(this.homepageLink_Click);

            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(535, 391);
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.aboutButton);
            this.Controls.Add(this.homepageLink);
            this.Icon = ((Icon)(resources.GetObject(StringTable.CachedText2330())));
            this.KeyPreview = true;
            this.Name = StringTable.CachedText2331();
            this.SizeGripStyle = SizeGripStyle.Show;
            this.Text = StringTable.CachedText2331();
            this.FormClosing += new FormClosingEventHandler(this.DumpForm_FormClosing);
            this.Load += new EventHandler(this.DumpForm_Load);
            this.mainPanel.ResumeLayout(false);
            this.tabs.ResumeLayout(false);
            this.backupPage.ResumeLayout(false);
            this.listMenu.ResumeLayout(false);
            this.restorePage.ResumeLayout(false);
            this.restorePage.PerformLayout();
            this.settingsPage.ResumeLayout(false);
            this.readGroup.ResumeLayout(false);
            this.readGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.blockSizeBox)).EndInit();
            this.ResumeLayout(false);
        }
        
        #endregion
        #region Состояние

        /// <summary>
        /// Idle state: the cancel button is hidden, the inputs are enabled, and the progress bar
        /// and status text are reset.
        /// </summary>
        private void EnableControls()
        {
            cancelButton.Visible = false;

            backupButton.Enabled = true;
            restoreButton.Enabled = true;

            browseButton.Enabled = true;
            readGroup.Enabled = true;

            backupList.Enabled = true;
            restoreList.Enabled = true;

            this.progressBar.Value = 0;
            this.statusLabel.Text = StringTable.CachedText2288();

            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Busy state: only the cancel button, the tabs and the about link remain usable.
        /// </summary>
        private void DisableControls()
        {
            cancelButton.Visible = true;

            backupButton.Enabled = false;
            restoreButton.Enabled = false;

            browseButton.Enabled = false;
            readGroup.Enabled = false;

            backupList.Enabled = false;
            restoreList.Enabled = false;

            this.progressBar.Value = 0;

            Cursor = Cursors.AppStarting;
        }

        /// <summary>
        /// Invoked on the UI thread before the worker's finally block calls ResetUi, so the bar
        /// shows 100 while the message box is open and drops to 0 after it closes.
        /// </summary>
        private void OnBackupDone()
        {
            progressBar.Value = 100;

            MessageBox.Show(this, StringTable.CachedText2332(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        
        /// <summary>
        /// Same sequence as OnBackupDone, with the restore completion message.
        /// </summary>
        private void OnRestoreDone()
        {
            progressBar.Value = 100;

            MessageBox.Show(this, StringTable.CachedText2333(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        #endregion
    }
}
