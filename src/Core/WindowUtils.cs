/*
 * WindowUtils holds static helpers for WinForms windows. It derives a scale factor from a form's
 * auto-scale settings and uses it for column widths and icon sizes, and it mirrors control trees
 * for right-to-left cultures. It also wraps native theme, redraw-lock, progress-state and
 * shell-notification calls, which run only when Utilities.IsWindows is set. BaseForm gives forms
 * the message-box font and empty virtual hooks. FileDragPanel drags an empty marker file and
 * watches each reachable drive for a copy of it, so it can report the folder where the copy
 * landed. ReportExporter writes plain-text reports to a file picked in a save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.Windows.Forms.VisualStyles;
using System.Media;
using System.Threading;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Xml.Serialization;
using App.Resources;

namespace Core
{
    public static class WindowUtils
    {
        /// <summary>
        /// On Windows the system message-box font supplies the name; elsewhere the generic
        /// sans-serif family is used, and the next field falls back to 9 points the same way.
        /// </summary>
        private static string defaultFontName = Utilities.IsWindows ? System.Drawing.SystemFonts.MessageBoxFont.FontFamily.Name : System.Drawing.FontFamily.GenericSansSerif.Name;
        private static float defaultFontSize = Utilities.IsWindows ? System.Drawing.SystemFonts.MessageBoxFont.Size : 9.0f;
        /// <summary>
        /// This is the reference AutoScaleDimensions for AutoScaleMode.Font: GetDpiScale divides a
        /// form's current height by the 13 here.
        /// </summary>
        private static SizeF baseFontDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
        /// <summary>
        /// This is the reference DPI for AutoScaleMode.Dpi, so a form at 96 DPI scales by exactly
        /// 1.
        /// </summary>
        private static float baseDpi = 96.0f;

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string app, string sub);

        /// <summary>
        /// Win32 lets only one window be locked at a time; passing IntPtr.Zero releases the lock,
        /// which is what UnlockWindowUpdate does.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool LockWindowUpdate(IntPtr hWndLock);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private const UInt32 SHCNE_MKDIR = 0x8;
        private const UInt32 SHCNE_UPDATEDIR = 0x1000;
        private const UInt32 SHCNF_PATHW = 0x5;
        private const int WM_USER = 0x400;
        private const int PBM_SETSTATE = 0x410;
        private const int PBST_NORMAL = 1;
        private const int PBST_ERROR = 2;
        private const int PBST_PAUSED = 3;

        public static string GetAppTitle()
        {
            return StringTable.CachedText366() + Application.ProductName;
        }
        
        /// <summary>
        /// Returns the ratio between the form's current scaling and its design baseline. In Dpi
        /// mode at 144 DPI the height is 144, giving 144 / 96 = 1.5; in Font mode a current height
        /// of 16.25 gives 16.25 / 13 = 1.25. Every other mode returns 1, so nothing is scaled.
        /// </summary>
        public static float GetDpiScale(System.Windows.Forms.ContainerControl form)
        {
            if (form.AutoScaleMode == AutoScaleMode.Dpi)
            {
                return form.CurrentAutoScaleDimensions.Height / baseDpi;
            }
            else if (form.AutoScaleMode == AutoScaleMode.Font)
            {
                return form.CurrentAutoScaleDimensions.Height / baseFontDimensions.Height;
            }
            return 1.0f;
        }

        public static int GetFontHeight(System.Drawing.Font font)
        {
            return System.Windows.Forms.Ribbon.GetTextHeight(font);
        }

        /// <summary>
        /// Multiplies each column width in place and truncates to int, so 100 px at 1.25 becomes
        /// 125; a second call on the same list scales again, so call it once per list.
        /// </summary>
        public static void ScaleColumns(ListView listView, System.Windows.Forms.ContainerControl form)
        {
            float scale = GetDpiScale(form);
            for (int i = 0; i < listView.Columns.Count; i++) listView.Columns[i].Width = (int)(listView.Columns[i].Width * scale);
        }

        public static void ScaleGridColumns(FileListView fileList, System.Windows.Forms.ContainerControl form)
        {
            float scale = GetDpiScale(form);
            for (int i = 0; i < fileList.ListControl().Columns.Count; i++) fileList.ListControl().Columns[i].Width = (int)(fileList.ListControl().Columns[i].Width * scale);
        }

        /// <summary>
        /// Snaps the scaled size into one of the bands 16, 22, 32, 48, 64, 96 or 128, after the
        /// cast has truncated it. For example, 16 at scale 1.5 gives 24, which falls in the &lt;=
        /// 28 band and returns 22; 32 at 1.25 gives 40 and returns 32; anything above 112 returns
        /// 128.
        /// </summary>
        public static int ScaleIconSize(int size, System.Windows.Forms.ContainerControl form)
        {
            float scale = GetDpiScale(form);
            int scaledSize = (int)(size * scale);
            if (scaledSize <= 18)
                return 16;
            else if (scaledSize <= 28)
                return 22;
            else if (scaledSize <= 40)
                return 32;
            else if (scaledSize <= 52)
                return 48;
            else if (scaledSize <= 76)
                return 64;
            else if (scaledSize <= 112)
                return 96;
            return 128;
        }

        /// <summary>
        /// The resource key is the name, a string-table infix and the banded size, so a resource
        /// must exist for each band that can be reached; GetObject returns null for a missing key,
        /// and the cast then yields null.
        /// </summary>
        public static Bitmap LoadScaledIcon(string name, int size, System.Windows.Forms.ContainerControl form, ResourceManager resources)
        {
            int iconSize = ScaleIconSize(size, form);
            return (Bitmap)resources.GetObject(name + StringTable.CachedText172() + iconSize.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void ApplyRightToLeft(Control control, bool force = false)
        {
            // Layout flips when the UI culture reads right to left, or when the caller forces it;
            // when only forced, rightToLeft is false, so the tree is set back to left-to-right.
            bool rightToLeft = System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft;
            if (rightToLeft || force)
                ApplyRightToLeftRecursive(control, rightToLeft);
        }

        /// <summary>
        /// Forms get both RightToLeft and RightToLeftLayout; the listed control types get only
        /// RightToLeftLayout, which mirrors them when their RightToLeft, inherited from the parent,
        /// is Yes.
        /// </summary>
        private static void ApplyRightToLeftRecursive(Control control, bool rightToLeft)
        {
            // Nothing is changed unless Utilities.IsWindows is set, the same gate used by
            // the native calls below.
            if (!Utilities.IsWindows) return;
            if (control is Form)
            {
                ((Form)control).RightToLeftLayout = rightToLeft;
                ((Form)control).RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
            }
            else if (control is ListView)
                ((ListView)control).RightToLeftLayout = rightToLeft;
            else if (control is TreeView)
                ((TreeView)control).RightToLeftLayout = rightToLeft;
            else if (control is ProgressBar)
                ((ProgressBar)control).RightToLeftLayout = rightToLeft;
            else if (control is TabControl)
                ((TabControl)control).RightToLeftLayout = rightToLeft;
            else if (control is TrackBar)
                ((TrackBar)control).RightToLeftLayout = rightToLeft;
            else if (control is Ribbon)
                ((Ribbon)control).RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
            // The recursion stops at FileListView, so its child controls keep their own layout
            // direction.
            if (control is FileListView) return;
            // Children are visited depth-first, so one call on a form covers its whole control
            // tree except what lies below a FileListView.
            if (control.Controls.Count > 0) foreach (var c in control.Controls) ApplyRightToLeftRecursive((Control)c, rightToLeft);
        }

        /// <summary>
        /// Reading control.Handle creates the native window if it does not exist yet, so this can
        /// run before the control is shown.
        /// </summary>
        public static void ApplyTheme(Control control)
        {
            if (!Utilities.IsWindows)
                return;
            SetWindowTheme(control.Handle, StringTable.CachedText367(), null);
        }

        /// <summary>
        /// Switches to the generic monospace family at the given size; a size the Font constructor
        /// rejects, such as 0 or a negative value, throws, the exception is swallowed, and the old
        /// font stays.
        /// </summary>
        public static void SetFontSize(Control control, float size)
        {
            try
            {
                control.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, size);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts in GlobalSettings.CurrentPath when it is set and writes the choice back there, so
        /// the next browse opens where the last one ended. On cancel it returns false and leaves
        /// path unchanged.
        /// </summary>
        public static bool BrowseFolder(Control owner, ref string path)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.ShowNewFolderButton = true;
                fbd.Description = Localizer.Translate(StringTable.CachedText368());
                if (GlobalSettings.CurrentPath != null) fbd.SelectedPath = GlobalSettings.CurrentPath;
                if (fbd.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;
                GlobalSettings.CurrentPath = fbd.SelectedPath;
                path = fbd.SelectedPath;
            }
            return true;
        }

        /// <summary>
        /// Stops redraws of the control until UnlockWindowUpdate runs; the two calls must be
        /// paired, or the window stays frozen.
        /// </summary>
        public static void LockControlUpdate(Control control)
        {
            if (!Utilities.IsWindows)
                return;
            LockWindowUpdate(control.Handle);
        }

        public static void UnlockWindowUpdate()
        {            
            if (!Utilities.IsWindows)
                return;
            LockWindowUpdate(IntPtr.Zero);
        }

        public static void SetVisibleNative(Control control, bool pause)
        {
            // PBM_SETSTATE (1040, which is WM_USER + 0x10) switches a progress bar between the
            // paused and normal states. Without the native path the control is hidden instead, so
            // pause == true means paused or hidden.
            if (Utilities.IsWindows)
                SendMessage(control.Handle, 1040, pause ? (IntPtr)PBST_PAUSED : (IntPtr)PBST_NORMAL, IntPtr.Zero);
            else
                control.Visible = !pause;
        }

        /// <summary>
        /// Drops one trailing character when the path ends with either of two string-table
        /// suffixes. It then copies the path into unmanaged UTF-16 memory, as SHCNF_PATHW expects,
        /// and frees that memory in finally even if the call throws.
        /// </summary>
        public static void NotifyDirectoryUpdate(string path)
        {
            if (!Utilities.IsWindows)
                return;
            var nativePath = Marshal.StringToHGlobalUni(path.EndsWith(StringTable.CachedText101()) || path.EndsWith(StringTable.CachedText43()) ? path.Substring(0, path.Length - 1) : path);
            try
            {
                SHChangeNotify(SHCNE_MKDIR, SHCNF_PATHW, nativePath, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(nativePath);
            }
        }

        /// <summary>
        /// Uses the same path handling as NotifyDirectoryUpdate but raises SHCNE_UPDATEDIR;
        /// FileDragPanel calls it with the folder it removed a dropped copy from.
        /// </summary>
        public static void NotifyFileUpdate(string path)
        {
            if (!Utilities.IsWindows)
                return;
            var nativePath = Marshal.StringToHGlobalUni(path.EndsWith(StringTable.CachedText101()) || path.EndsWith(StringTable.CachedText43()) ? path.Substring(0, path.Length - 1) : path);
            try
            {
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW, nativePath, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(nativePath);
            }
        }
    }

    /// <summary>
    /// Derived forms share the message-box font and hooks whose base bodies do nothing;
    /// GetImageList returns null unless overridden. A hook hidden with new, as in ErrorDialog,
    /// still reaches this empty version when called through a BaseForm reference.
    /// </summary>
    public class BaseForm : System.Windows.Forms.Form
    {
        public virtual void RefreshContent() { }
        public virtual void ResetState() { }
        public virtual void SaveState() { }
        public virtual void LoadState() { }
        public virtual void ApplyChanges() { }
        public virtual void DiscardChanges() { }
        public virtual void ValidateInput() { }
        public virtual void SetTitle(string title) { }
        public virtual void SetProgress(int progress) { }
        public virtual void SetBusy(bool busy) { }
        public virtual void SetReadOnly(bool readOnly) { }
        public virtual void SetEnabledState(bool enabled) { }
        public virtual void SetStatusText(string text) { }
        public virtual ImageList GetImageList() { return null; }
        public BaseForm()
        {
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;
        }
    }

    /// <summary>
    /// Learns the drop target indirectly: the panel drags an empty marker file, and the drive
    /// watchers see the shell's copy of it appear. WatchDrives must run before StartFileDrag for a
    /// drop to be noticed.
    /// </summary>
    public class FileDragPanel : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// The panel owns these watchers, one per drive root added by WatchDrives, and disposes
        /// them in RemoveFromParent.
        /// </summary>
        List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        protected BaseForm ownerForm;
        const string tempWatcherFileName = "__TEMP__WATCHER__FILE";
        /// <summary>
        /// Full path of the marker in the temp folder, set by StartFileDrag; each created file is
        /// compared with it so the original is not taken for a dropped copy.
        /// </summary>
        string tempFilePath;

        public FileDragPanel()
        {
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;
        }

        public FileDragPanel(BaseForm owner) : this()
        {
            ownerForm = owner;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        /// <summary>
        /// Returns true on both paths. With no parent nothing is removed or disposed; otherwise the
        /// panel leaves its parent and is disposed, and every watcher is disposed and the list
        /// emptied.
        /// </summary>
        public virtual bool RemoveFromParent()
        {
            if (Parent == null) return true;
            Parent.Controls.Remove(this);
            base.Dispose();
            foreach (var c in watchers) c.Dispose();
            watchers.Clear();
            return true;
        }

        /// <summary>
        /// Creates or truncates the marker and starts a Copy drag carrying its path as a FileDrop;
        /// DoDragDrop blocks until the drop or the cancel, and any failure is logged with its
        /// message.
        /// </summary>
        protected void StartFileDrag(global::App.Record record)
        {
            try
            {
                tempFilePath = Path.Combine(Path.GetTempPath(), StringTable.CachedText369());
                TouchFile(tempFilePath);
                var files = new string[1] { tempFilePath };
                DataObject data = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, files);
                DoDragDrop(data, System.Windows.Forms.DragDropEffects.Copy);
            }
            catch (System.Exception e) { Utilities.WriteLog(StringTable.CachedText370() + e.Message); }
        }

        protected virtual void OnFileDropped(string folder) { }

        /// <summary>
        /// Adds a watcher for each logical drive whose root exists, so drives without media are
        /// skipped, and each watcher reports files named like the marker anywhere below the root.
        /// Calling this again adds a second set of watchers, and each creation then raises the
        /// event once per watcher.
        /// </summary>
        protected void WatchDrives()
        {
            foreach (string str in Directory.GetLogicalDrives())
            {
                if (Directory.Exists(str))
                {
                    FileSystemWatcher fsw = new FileSystemWatcher();
                    fsw.Filter = StringTable.CachedText369();
                    fsw.NotifyFilter = NotifyFilters.FileName;
                    fsw.Created += new FileSystemEventHandler(OnWatcherCreated);
                    fsw.IncludeSubdirectories = true;
                    fsw.Path = str;
                    fsw.EnableRaisingEvents = true; // Begin watching.
                    watchers.Add(fsw);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, because no SynchronizingObject is set on the watchers.
        /// </summary>
        void OnWatcherCreated(object sender, FileSystemEventArgs args)
        {
            try
            {
                // Creating the marker in the temp folder also fires this event, and that case is
                // only logged.
                if (tempFilePath.Equals(args.FullPath))
                {
                    Utilities.WriteLog(StringTable.CachedText371());
                    return;
                }
                // Any other match is the shell's copy: the folder is captured, the marker is
                // deleted, a background thread removes the copy, and OnFileDropped receives the
                // folder.
                var dir = Path.GetDirectoryName(args.FullPath);
                File.Delete(tempFilePath);
                (new Thread(() => {
                    // The copy may still be held open while the shell finishes. Deletion is
                    // therefore retried ten times, 100 ms apart, about one second in all, with
                    // each failure ignored; then the shell is told the folder changed.
                    for (int i = 0; i < 10; i++)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            File.Delete(args.FullPath);
                        }
                        catch { }
                    }
                    WindowUtils.NotifyFileUpdate(Path.GetDirectoryName(args.FullPath));
                })).Start();
                // BeginInvoke moves the callback onto the UI thread that owns the panel, so
                // overrides can touch controls.
                BeginInvoke((MethodInvoker)(() =>
                {
                    OnFileDropped(dir);
                }));
            }
            catch (System.Exception e) { Utilities.WriteLog(StringTable.CachedText372() + e.Message); }
        }

        /// <summary>
        /// FileMode.Create makes an empty file or cuts an existing one to zero length; any error is
        /// swallowed, so the drag still goes ahead.
        /// </summary>
        protected static void TouchFile(string path)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Create);
                fs.Flush();
            }
            catch { }
            finally
            {
                Utilities.DisposeQuietly(fs);
            }
        }
    }
}

namespace Core
{
    /// <summary>
    /// Both exports take the same steps: a save dialog picks the path, and the file is created or
    /// overwritten. Then come a header with the time and disk details and one line per item, with
    /// fields joined by a single string-table separator.
    /// </summary>
    public class ReportExporter
    {
        public static void ExportSelection(List<global::App.Record> records)
        {
            // An empty list returns before the dialog, because the disk header is read from the
            // first record.
            if (records.Count == 0) return;
            string path;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.DefaultExt = StringTable.CachedText373();
                sfd.OverwritePrompt = true;
                sfd.Title = Localizer.Translate(StringTable.CachedText374());
                sfd.Filter = StringTable.CachedText375();
                sfd.FilterIndex = 1;
                sfd.FileName = StringTable.CachedText376();
                // Only Cancel aborts; any other result uses the chosen file name.
                if (sfd.ShowDialog() == DialogResult.Cancel) return;
                path = sfd.FileName;
            }
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // The writer is never disposed, so the explicit Flush before the stream closes
                    // is what moves the buffered text into the file.
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(StringTable.CachedText377());
                    writer.WriteLine(StringTable.CachedText378() + DateTime.Now.ToString());
                    writer.WriteLine(StringTable.CachedText379());
                    writer.WriteLine(StringTable.CachedText380());
                    // Label, length and sector count come from the first record's sink, so the
                    // header describes that record's disk.
                    writer.WriteLine(StringTable.CachedText381() + records[0].Sink.Disk().Label());
                    writer.WriteLine(StringTable.CachedText382() + records[0].Sink.Disk().Length().ToString());
                    writer.WriteLine(StringTable.CachedText383() + records[0].Sink.Disk().SectorCount().ToString());
                    writer.WriteLine(StringTable.CachedText379());
                    string line = StringTable.CachedText384();
                    writer.WriteLine(line);
                    // Each line holds the name, size, created, modified and accessed times, the
                    // label, and the file offset reported by the record's sink.
                    foreach (global::App.Record c in records)
                    {
                        line = c.Name + StringTable.CachedText385() + c.FileSize.ToString() + StringTable.CachedText385();
                        line += c.Created.ToString() + StringTable.CachedText385();
                        line += c.Modified.ToString() + StringTable.CachedText385();
                        line += c.Accessed.ToString() + StringTable.CachedText385();
                        line += c.Label + StringTable.CachedText385();
                        line += c.Sink.GetFileOffset(c).ToString();
                        writer.WriteLine(line);
                    }
                    writer.Flush();
                }
                // This shows only after the using block has closed the file; any exception from
                // opening, writing or the record accessors is reported in a warning box instead.
                MessageBox.Show(Localizer.Translate(StringTable.CachedText386()), 
                    Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, 
                    Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }            
        }

        /// <summary>
        /// Unlike ExportSelection, an empty dictionary still yields a file with the header and
        /// column line but no rows.
        /// </summary>
        public static void ExportGrouped(DiskStream disk, Dictionary<FormatDefinition, List<global::App.RecordSnapshot>> groups)
        {
            string path;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.DefaultExt = StringTable.CachedText373();
                sfd.OverwritePrompt = true;
                sfd.Title = Localizer.Translate(StringTable.CachedText374());
                sfd.Filter = StringTable.CachedText375();
                sfd.FilterIndex = 1;
                sfd.FileName = StringTable.CachedText376();
                if (sfd.ShowDialog() == DialogResult.Cancel) return;
                path = sfd.FileName;
            }
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(StringTable.CachedText387());
                    writer.WriteLine(StringTable.CachedText378() + DateTime.Now.ToString());
                    writer.WriteLine(StringTable.CachedText379());
                    writer.WriteLine(StringTable.CachedText380());
                    writer.WriteLine(StringTable.CachedText381() + disk.Label());
                    writer.WriteLine(StringTable.CachedText382() + disk.Length().ToString());
                    writer.WriteLine(StringTable.CachedText383() + disk.SectorCount().ToString());
                    writer.WriteLine(StringTable.CachedText379());
                    writer.WriteLine(StringTable.CachedText388());
                    // Groups are written in dictionary enumeration order, each snapshot as format
                    // name, id, size and name; a null name is replaced by a string-table
                    // placeholder.
                    foreach (var d in groups.Keys)
                    {
                        foreach (global::App.RecordSnapshot c in groups[d])
                        {
                            var line = d.Name() + StringTable.CachedText385() + c.Id.ToString() + StringTable.CachedText385();
                            line += c.FileSize.ToString() + StringTable.CachedText385() + (c.Name == null ? StringTable.CachedText15() : c.Name);
                            writer.WriteLine(line);
                        }
                    }
                    // Needed for the same reason as in ExportSelection: the writer itself is never
                    // closed.
                    writer.Flush();
                }
                MessageBox.Show(Localizer.Translate(StringTable.CachedText386()), 
                    Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, 
                    Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }            
        }
    }
}
