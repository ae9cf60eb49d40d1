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
        private static string defaultFontName = Utilities.SuppressConsole ? System.Drawing.SystemFonts.MessageBoxFont.FontFamily.Name : System.Drawing.FontFamily.GenericSansSerif.Name;
        private static float defaultFontSize = Utilities.SuppressConsole ? System.Drawing.SystemFonts.MessageBoxFont.Size : 9.0f;
        private static SizeF baseFontDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
        private static float baseDpi = 96.0f;

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr zd, string app, string sub);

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
        /// Returns the form's scale factor relative to its design basis: 96 DPI in Dpi mode, a
        /// 13-pixel font height in Font mode, and 1.0 for any other mode. For example, 144 DPI in
        /// Dpi mode gives 1.5.
        /// </summary>
        public static float GetDpiScale(System.Windows.Forms.ContainerControl aa)
        {
            if (aa.AutoScaleMode == AutoScaleMode.Dpi)
            {
                return aa.CurrentAutoScaleDimensions.Height / baseDpi;
            }
            else if (aa.AutoScaleMode == AutoScaleMode.Font)
            {
                return aa.CurrentAutoScaleDimensions.Height / baseFontDimensions.Height;
            }
            return 1.0f;
        }

        public static int GetFontHeight(System.Drawing.Font aa)
        {
            return System.Windows.Forms.Ribbon.GetTextHeight(aa);
        }

        public static void ScaleColumns(ListView aa, System.Windows.Forms.ContainerControl ab)
        {
            float ac = GetDpiScale(ab);
            // Widths are truncated, not rounded, so a 101-pixel column at 1.25 becomes 126.
            for (int ad = 0; ad < aa.Columns.Count; ad++) aa.Columns[ad].Width = (int)(aa.Columns[ad].Width * ac);
        }

        public static void ScaleGridColumns(FileListView aa, System.Windows.Forms.ContainerControl ab)
        {
            float ac = GetDpiScale(ab);
            for (int ad = 0; ad < aa.ListControl().Columns.Count; ad++) aa.ListControl().Columns[ad].Width = (int)(aa.ListControl().Columns[ad].Width * ac);
        }

        public static int ScaleIconSize(int aa, System.Windows.Forms.ContainerControl ab)
        {
            float ac = GetDpiScale(ab);
            // The scaled size is snapped to the nearest standard icon size at or above it, e.g. 24
            // at 150% gives 36, which returns 32; anything above 112 returns 128.
            int ad = (int)(aa * ac);
            if (ad <= 18)
                return 16;
            else if (ad <= 28)
                return 22;
            else if (ad <= 40)
                return 32;
            else if (ad <= 52)
                return 48;
            else if (ad <= 76)
                return 64;
            else if (ad <= 112)
                return 96;
            return 128;
        }

        public static Bitmap LoadScaledIcon(string aa, int ab, System.Windows.Forms.ContainerControl ac, ResourceManager ad)
        {
            int ae = ScaleIconSize(ab, ac);
            // The resource name is the base name, a separator and the snapped size, so every size
            // ScaleIconSize can return needs a matching resource; a missing one yields null and
            // the cast passes null through.
            return (Bitmap)ad.GetObject(aa + StringTable.CachedText172() + ae.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void ApplyRightToLeft(Control aa, bool ab = false)
        {
            // Layout flips when the UI culture reads right to left, or when the caller forces it;
            // when only forced, ac is false, so the tree is set back to left-to-right.
            bool ac = System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft;
            if (ac || ab)
                ApplyRightToLeftRecursive(aa, ac);
        }

        private static void ApplyRightToLeftRecursive(Control aa, bool ab)
        {
            // Nothing is changed unless Utilities.SuppressConsole is set, the same gate used by
            // the native calls below.
            if (!Utilities.SuppressConsole) return;
            if (aa is Form)
            {
                ((Form)aa).RightToLeftLayout = ab;
                ((Form)aa).RightToLeft = ab ? RightToLeft.Yes : RightToLeft.No;
            }
            else if (aa is ListView)
                ((ListView)aa).RightToLeftLayout = ab;
            else if (aa is TreeView)
                ((TreeView)aa).RightToLeftLayout = ab;
            else if (aa is ProgressBar)
                ((ProgressBar)aa).RightToLeftLayout = ab;
            else if (aa is TabControl)
                ((TabControl)aa).RightToLeftLayout = ab;
            else if (aa is TrackBar)
                ((TrackBar)aa).RightToLeftLayout = ab;
            else if (aa is Ribbon)
                ((Ribbon)aa).RightToLeft = ab ? RightToLeft.Yes : RightToLeft.No;
            // The recursion stops at FileListView, so its child controls keep their own layout
            // direction.
            if (aa is FileListView) return;
            if (aa.Controls.Count > 0) foreach (var c in aa.Controls) ApplyRightToLeftRecursive((Control)c, ab);
        }

        public static void ApplyTheme(Control aa)
        {
            if (!Utilities.SuppressConsole)
                return;
            SetWindowTheme(aa.Handle, StringTable.CachedText367(), null);
        }

        public static void SetFontSize(Control aa, float ab)
        {
            try
            {
                // Font creation failures are swallowed, so the control keeps its previous font.
                aa.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, ab);
            }
            catch
            {
            }
        }

        public static bool BrowseFolder(Control aa, ref string ab)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.ShowNewFolderButton = true;
                fbd.Description = Localizer.Translate(StringTable.CachedText368());
                // The last chosen folder is remembered globally and offered again next time.
                if (GlobalSettings.CurrentPath != null) fbd.SelectedPath = GlobalSettings.CurrentPath;
                if (fbd.ShowDialog(aa) != System.Windows.Forms.DialogResult.OK) return false;
                GlobalSettings.CurrentPath = fbd.SelectedPath;
                ab = fbd.SelectedPath;
            }
            return true;
        }

        /// <summary>
        /// LockWindowUpdate locks only one window at a time, so each call must be paired with
        /// UnlockWindowUpdate.
        /// </summary>
        public static void LockControlUpdate(Control aa)
        {
            if (!Utilities.SuppressConsole)
                return;
            LockWindowUpdate(aa.Handle);
        }

        public static void UnlockWindowUpdate()
        {            
            if (!Utilities.SuppressConsole)
                return;
            LockWindowUpdate(IntPtr.Zero);
        }

        public static void SetVisibleNative(Control aa, bool ab)
        {
            // PBM_SETSTATE (1040, which is WM_USER + 0x10) switches a progress bar between the
            // paused and normal states. Without the native path the control is hidden instead, so
            // ab == true means paused or hidden.
            if (Utilities.SuppressConsole)
                SendMessage(aa.Handle, 1040, ab ? (IntPtr)PBST_PAUSED : (IntPtr)PBST_NORMAL, IntPtr.Zero);
            else
                aa.Visible = !ab;
        }

        public static void NotifyDirectoryUpdate(string aa)
        {
            if (!Utilities.SuppressConsole)
                return;
            // One trailing separator is removed before the path is passed, and the unmanaged copy
            // is freed in the finally block even if the notification throws.
            var aaa = Marshal.StringToHGlobalUni(aa.EndsWith(StringTable.CachedText101()) || aa.EndsWith(StringTable.CachedText43()) ? aa.Substring(0, aa.Length - 1) : aa);
            try
            {
                SHChangeNotify(SHCNE_MKDIR, SHCNF_PATHW, aaa, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(aaa);
            }
        }

        public static void NotifyFileUpdate(string aa)
        {
            if (!Utilities.SuppressConsole)
                return;
            // Same trailing-separator trim and unmanaged buffer handling as NotifyDirectoryUpdate,
            // but this reports the folder as updated.
            var aaa = Marshal.StringToHGlobalUni(aa.EndsWith(StringTable.CachedText101()) || aa.EndsWith(StringTable.CachedText43()) ? aa.Substring(0, aa.Length - 1) : aa);
            try
            {
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW, aaa, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(aaa);
            }
        }
    }

    public class BaseForm : System.Windows.Forms.Form
    {
        public virtual void RefreshContent() { }
        public virtual void ResetState() { }
        public virtual void SaveState() { }
        public virtual void LoadState() { }
        public virtual void ApplyChanges() { }
        public virtual void DiscardChanges() { }
        public virtual void ValidateInput() { }
        public virtual void SetTitle(string aa) { }
        public virtual void SetProgress(int aa) { }
        public virtual void SetBusy(bool aa) { }
        public virtual void SetReadOnly(bool aa) { }
        public virtual void SetEnabledState(bool aa) { }
        public virtual void SetStatusText(string aa) { }
        public virtual ImageList GetImageList() { return null; }
        public BaseForm()
        {
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;
        }
    }

    /// <summary>
    /// Drag-out works through a marker file. A temp file is offered as the drop payload, and
    /// drive-wide watchers detect where the shell copied it, which reveals the drop folder.
    /// </summary>
    public class FileDragPanel : System.Windows.Forms.UserControl
    {
        List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        protected BaseForm ownerForm;
        const string tempWatcherFileName = "__TEMP__WATCHER__FILE";
        string tempFilePath;

        public FileDragPanel()
        {
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;
        }

        public FileDragPanel(BaseForm aa) : this()
        {
            ownerForm = aa;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        public virtual bool RemoveFromParent()
        {
            if (Parent == null) return true;
            Parent.Controls.Remove(this);
            // The panel is removed from its parent before disposal, and the watchers are disposed
            // afterward so no Created event reaches a disposed control.
            base.Dispose();
            foreach (var c in watchers) c.Dispose();
            watchers.Clear();
            return true;
        }

        protected void StartFileDrag(global::App.Record aa)
        {
            try
            {
                // The temp file name must match the watcher filter in WatchDrives, since both use
                // CachedText369.
                tempFilePath = Path.Combine(Path.GetTempPath(), StringTable.CachedText369());
                TouchFile(tempFilePath);
                var ac = new string[1] { tempFilePath };
                DataObject vo = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, ac);
                DoDragDrop(vo, System.Windows.Forms.DragDropEffects.Copy);
            }
            catch (System.Exception e) { Utilities.WriteLog(StringTable.CachedText370() + e.Message); }
        }

        protected virtual void OnFileDropped(string aa) { }

        /// <summary>
        /// One watcher is created per existing logical drive, with subdirectories included, so a
        /// drop anywhere on any drive can be seen; drives that are not ready are skipped.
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

        void OnWatcherCreated(object aa, FileSystemEventArgs ab)
        {
            try
            {
                // The original temp file also triggers the watchers, so its own creation event is
                // ignored.
                if (tempFilePath.Equals((ab).FullPath))
                {
                    Utilities.WriteLog(StringTable.CachedText371());
                    return;
                }
                var dir = Path.GetDirectoryName((ab).FullPath);
                // The dropped copy may still be locked by the shell, so deletion is retried ten
                // times at 100 ms intervals, with failures ignored. The folder is then refreshed
                // in the shell.
                File.Delete(tempFilePath);
                (new Thread(() => {
                    for (int i = 0; i < 10; i++)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            File.Delete(ab.FullPath);
                        }
                        catch { }
                    }
                    WindowUtils.NotifyFileUpdate(Path.GetDirectoryName(ab.FullPath));
                })).Start();
                // Watcher events arrive on a pool thread, so the drop handler is marshalled to the
                // UI thread.
                BeginInvoke((MethodInvoker)(() =>
                {
                    OnFileDropped(dir);
                }));
            }
            catch (System.Exception e) { Utilities.WriteLog(StringTable.CachedText372() + e.Message); }
        }

        /// <summary>
        /// Creates or truncates the file to zero length; any failure is ignored.
        /// </summary>
        protected static void TouchFile(string aa)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(aa, FileMode.Create);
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
    public class ReportExporter
    {
        public static void ExportSelection(List<global::App.Record> aa)
        {
            // An empty selection returns without opening a dialog, because the disk header is read
            // from the first record.
            if (aa.Count == 0) return;
            string ab;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.DefaultExt = StringTable.CachedText373();
                sfd.OverwritePrompt = true;
                sfd.Title = Localizer.Translate(StringTable.CachedText374());
                sfd.Filter = StringTable.CachedText375();
                sfd.FilterIndex = 1;
                sfd.FileName = StringTable.CachedText376();
                if (sfd.ShowDialog() == DialogResult.Cancel) return;
                ab = sfd.FileName;
            }
            try
            {
                using (FileStream vq = new FileStream(ab, FileMode.Create, FileAccess.Write))
                {
                    // The writer is not disposed on its own; the final Flush is what pushes
                    // buffered text into the stream before the using block closes it.
                    StreamWriter cb = new StreamWriter(vq);
                    cb.WriteLine(StringTable.CachedText377());
                    cb.WriteLine(StringTable.CachedText378() + DateTime.Now.ToString());
                    cb.WriteLine(StringTable.CachedText379());
                    cb.WriteLine(StringTable.CachedText380());
                    cb.WriteLine(StringTable.CachedText381() + aa[0].Sink.Disk().Label());
                    cb.WriteLine(StringTable.CachedText382() + aa[0].Sink.Disk().Length().ToString());
                    cb.WriteLine(StringTable.CachedText383() + aa[0].Sink.Disk().SectorCount().ToString());
                    cb.WriteLine(StringTable.CachedText379());
                    string vt = StringTable.CachedText384();
                    cb.WriteLine(vt);
                    foreach (global::App.Record c in aa)
                    {
                        vt = c.Name + StringTable.CachedText385() + c.FileSize.ToString() + StringTable.CachedText385();
                        vt += c.Created.ToString() + StringTable.CachedText385();
                        vt += c.Modified.ToString() + StringTable.CachedText385();
                        vt += c.Accessed.ToString() + StringTable.CachedText385();
                        vt += c.Label + StringTable.CachedText385();
                        vt += c.Sink.GetFileOffset(c).ToString();
                        cb.WriteLine(vt);
                    }
                    cb.Flush();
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

        public static void ExportGrouped(DiskStream aa, Dictionary<FormatDefinition, List<global::App.RecordSnapshot>> ab)
        {
            string ac;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.DefaultExt = StringTable.CachedText373();
                sfd.OverwritePrompt = true;
                sfd.Title = Localizer.Translate(StringTable.CachedText374());
                sfd.Filter = StringTable.CachedText375();
                sfd.FilterIndex = 1;
                sfd.FileName = StringTable.CachedText376();
                if (sfd.ShowDialog() == DialogResult.Cancel) return;
                ac = sfd.FileName;
            }
            try
            {
                using (FileStream vq = new FileStream(ac, FileMode.Create, FileAccess.Write))
                {
                    StreamWriter cb = new StreamWriter(vq);
                    cb.WriteLine(StringTable.CachedText387());
                    cb.WriteLine(StringTable.CachedText378() + DateTime.Now.ToString());
                    cb.WriteLine(StringTable.CachedText379());
                    cb.WriteLine(StringTable.CachedText380());
                    cb.WriteLine(StringTable.CachedText381() + aa.Label());
                    cb.WriteLine(StringTable.CachedText382() + aa.Length().ToString());
                    cb.WriteLine(StringTable.CachedText383() + aa.SectorCount().ToString());
                    cb.WriteLine(StringTable.CachedText379());
                    cb.WriteLine(StringTable.CachedText388());
                    // Rows are grouped by format, in the dictionary's key order; a snapshot with a
                    // null name gets placeholder text.
                    foreach (var d in ab.Keys)
                    {
                        foreach (global::App.RecordSnapshot c in ab[d])
                        {
                            var vt = d.Name() + StringTable.CachedText385() + c.Id.ToString() + StringTable.CachedText385();
                            vt += c.FileSize.ToString() + StringTable.CachedText385() + (c.Name == null ? StringTable.CachedText15() : c.Name);
                            cb.WriteLine(vt);
                        }
                    }
                    cb.Flush();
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
