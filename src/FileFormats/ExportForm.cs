namespace FileFormats
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Threading;
  using System.Windows.Forms;
  using App;
  using App.Resources;
  using Core;

  /// <summary>Form showing the progress of restoring or extracting file from a backup.</summary>
  public class ExportForm : BaseForm
  {
    /// <summary>Thread performing the time intensive work</summary>
    private Thread worker;

    /// <summary>Folder into which we're restoring files</summary>
    private string destinationFolder;

    /// <summary>List of files to be restored, grouped by format</summary>
    private Dictionary<FormatDefinition, List<RecordSnapshot>> filesByFolder;

    /// <summary>List of files to be extracted.</summary>
    private List<Record> filesToExtract;

    /// <summary>List of TOCs to restore</summary>
    private List<RecordBase> tocList;

    /// <summary>
    /// Directory tree to extract
    /// </summary>
    private List<DirectoryNode> directoryTree;

    /// <summary>
    /// Backup we're operating on
    /// </summary>
    private DiskStream disk;

    /// <summary>
    /// Whether to descend into sub folders when extracting files
    /// </summary>
    public bool RecurseFolders;

    /// <summary>
    /// If operation was not successful, this is the explaination for why that
    /// occurred.
    /// </summary>
    public string ErrorMessage;

    /// <summary>
    /// Whether to open the destination folder once we're done
    /// </summary>
    public bool OpenOnFinish = true;

    /// <summary>
    /// Whether to put the files in a sub folder of the destination folder
    /// </summary>
    public bool appendSubfolder = true;

    /// <summary>
    /// Argument to give to delegate to check whether to continue.  Will always
    /// return true unless the user has clicked the cancel button.
    /// </summary>
    /// <returns>
    /// True if we should continue.  False if we should abort the extraction.
    /// </returns>
    public delegate bool ContinueCallback();

    /// <summary>
    /// Delegate for other parts of the program to register a method for us to
    /// call when we need to check if they want us to continue or cancel.
    /// </summary>
    public static ContinueCallback ShouldContinue;

    /// <summary>Set of objects in this form</summary>
    private IContainer components;

    /// <summary>progress bar</summary>
    private ProgressBar progressBar;

    /// <summary>button to cancel</summary>
    private Button btnCancel;

    /// <summary>message about what we're doing</summary>
    private Label lblMessage;

    /// <summary>timer to do the work</summary>
    private System.Windows.Forms.Timer timer;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="destinationDateTimePath">
    /// Directory in which to create files.
    /// </param>
    /// <param name="vdall">
    /// List of files to extract.
    /// </param>
    /// <param name="vfsByFolder">
    /// List of files to restore grouped by their format.
    /// </param>
    /// <param name="toc">
    /// List of table of contents to extract to the desination folder.
    /// </param>
    /// <param name="bketoc">
    /// Directory tree to extract to the destination folder.
    /// </param>
    /// <param name="backup">
    /// Backup from which to extract the files
    /// </param>
    public ExportForm(string destinationDateTimePath, List<Record> vdall, Dictionary<FormatDefinition, List<RecordSnapshot>> vfsByFolder, List<RecordBase> toc, List<DirectoryNode> bketoc, DiskStream backup)
    {
      this.InitializeComponent();
      WindowUtils.ApplyRightToLeft(this, false);
      destinationFolder = destinationDateTimePath;
      filesToExtract = vdall;
      filesByFolder = vfsByFolder;
      tocList = toc;
      directoryTree = bketoc;
      disk = backup;
      Text = Localizer.Translate(StringTable.CachedText909());
      btnCancel.Text = Localizer.Translate(StringTable.CachedText824());
    }

    /// <summary>
    /// Called after our form has completed loading.  Starts up the thread.
    /// </summary>
    /// <param name="sender">Object calling us</param>
    /// <param name="e">Arguments passed to us</param>
    private void timer_Tick(object sender, EventArgs e)
    {
      // The timer is only a one-shot trigger that starts the worker after the form appears. It is
      // disabled first so that a second tick cannot start a second worker.
      timer.Enabled = false;
      // appendSubfolder is read here, once the form is shown, so callers must set it before
      // showing the form.
      if (appendSubfolder)
      {
        destinationFolder = Path.Combine(destinationFolder, StringTable.CachedText910());
      }

      // Only one job runs, chosen by the first non-null list in this order: TOCs, then directory
      // tree, then extracted files, then grouped restore. The constructor is expected to receive
      // just one of these lists.
      if (tocList != null)
      {
        worker = new Thread(SaveState);
      }
      else if (directoryTree != null)
      {
        worker = new Thread(LoadState);
      }
      else if (filesToExtract != null)
      {
        worker = new Thread(ResetState);
      }
      else
      {
        worker = new Thread(RefreshContent);
      }

      worker.Start();
    }

    /// <summary>
    /// A separate thread that restores an entire backup to the specified
    /// folder.
    /// </summary>
    public void RefreshContent()
    {
      Utilities.WriteLog(StringTable.CachedText911());
      try
      {
        Directory.CreateDirectory(destinationFolder);
        foreach (FormatDefinition folder in filesByFolder.Keys)
        {
          if (filesByFolder[folder].Count == 0)
          {
            continue;
          }

          string folderPath = destinationFolder;
          // A per-format sub folder is created only when more than one format is present. With a
          // single format, files go straight into the destination folder.
          if (filesByFolder.Keys.Count > 1)
          {
            folderPath = Path.Combine(destinationFolder, folder.Name());
            Directory.CreateDirectory(folderPath);
          }

          RestoreFiles(folderPath, filesByFolder[folder]);
        }
      }
      catch (ThreadAbortException)
      {
        // Do nothing
      }
      catch (Exception ex)
      {
        string msg = StringTable.CachedText912() + ex.Message;
        Utilities.WriteLog(msg);
        Utilities.WriteLog(ex.StackTrace);
        ErrorMessage = msg;
      }
      finally
      {
        WindowUtils.NotifyFileUpdate(destinationFolder);
        if (OpenOnFinish)
        {
          Utilities.OpenTarget(destinationFolder);
        }

        // The worker is not the UI thread, so closing the form must be marshalled to it.
        // BeginInvoke is used rather than Invoke so the worker does not block while the form tears
        // itself down.
        BeginInvoke(new MethodInvoker(OnRestoreFinished));
      }
    }

    /// <summary>
    /// Restore all the files in a list
    /// </summary>
    /// <param name="destinationPath">Directory into which to restore files</param>
    /// <param name="vfs">List of files to restore</param>
    private void RestoreFiles(string destinationPath, List<RecordSnapshot> vfs)
    {
      RecordSnapshot current = null;
      bool promptEachTime = true;
      string baseName = null;

      for (int index = 0; index < vfs.Count; index++)
      {
        bool keepGoing2 = true;
        if (ShouldContinue != null)
        {
          keepGoing2 = ShouldContinue();
        }

        if (!keepGoing2)
        {
          break;
        }

        current = vfs[index];
        if (!current.Owner.IsPreferred() && promptEachTime)
        {
          // Dialogs are shown on the UI thread through Invoke, which blocks this worker until the
          // user answers. Because the lambda assigns promptEachTime, the choice is visible once
          // the call returns. Checking "apply to all" stops the prompt for the rest of this list
          // only; each call to RestoreFiles starts again with prompting on.
          Invoke(new MethodInvoker(() =>
          {
            using (InputDialog dlg = new InputDialog())
            {
              if (dlg.ShowDialog() == DialogResult.OK)
              {
                promptEachTime = !dlg.ApplyToAllCheckBox.Checked;
              }
            }
          }));
        }

        Invoke(new MethodInvoker(() =>
        {
          lblMessage.Text = string.Format(Localizer.Translate(StringTable.CachedText2380()),
              current.Owner.carver.GetFileName(disk, current));
          // The progress value is computed before the current entry is written, so it runs from 0
          // up to (n-1)*100/n and never reaches 100. For example, with 4 files the values are 0,
          // 25, 50 and 75. Integer division keeps the value inside the bar's 0 to 100 range.
          progressBar.Value = index * 100 / vfs.Count;
          Application.DoEvents();
        }));
        baseName = Utilities.SanitizeFileName(current.Owner.carver.GetFileName(disk, current));
        // The default name is built from the record's Id divided by the sector size, used when the
        // carver gives no usable name. For example, an Id of 1048576 with 512-byte sectors gives
        // the number 2048.
        string restoredFile = Path.Combine(destinationPath, StringTable.CachedText913() +
            (current.Id / disk.SectorSize()).ToString() + StringTable.CachedText171() +
            current.Owner.Name().ToLower());

        int cnt;
        // When a name is available, a counter is added to it until no existing file matches, so
        // earlier output is never overwritten. The counter starts at 2 for the first clash. If
        // building the path throws, for instance because of an invalid name, the Id-based name
        // built above is kept.
        if (baseName.Length > 0)
        {
          try
          {
            restoredFile = Path.Combine(destinationPath,
                baseName + StringTable.CachedText171() + current.Owner.Name().ToLower());
            cnt = 1;
            while (File.Exists(restoredFile))
            {
              cnt++;
              restoredFile = Path.Combine(destinationPath,
                  baseName + StringTable.CachedText8() + cnt + StringTable.CachedText914() + current.Owner.Name().ToLower());
            }
          }
          catch
          {
            // Do nothing, revert back to the base name
          }
        }

        Utilities.WriteLog(StringTable.CachedText915() + restoredFile);
        try
        {
          using (FileStream dstStream = new(restoredFile, FileMode.Create))
          {
            Utilities.WriteLog(StringTable.CachedText916());
            // A positive FileSize is passed as the length limit. Otherwise GlobalSettings.MaxBytes
            // caps how much of the image range is copied.
            Carver.WriteRange(disk, current, dstStream,
              current.FileSize > 0 ? current.FileSize : GlobalSettings.MaxBytes);
          }

          // Times are set only when Ticks is positive, since a zero value carries no real date.
          // Ticks are interpreted as UTC.
          if (current.Ticks > 0)
          {
            try
            {
              File.SetCreationTimeUtc(restoredFile, new DateTime(current.Ticks));
              File.SetLastWriteTimeUtc(restoredFile, new DateTime(current.Ticks));
            }
            catch
            {
              // no preserving dates today
            }
          }

          if (current.Owner.Name().ToLower().Equals(StringTable.CachedText446()))
          {
            string permFileName = Path.Combine(
                destinationPath,
                baseName + StringTable.CachedText45());
            // For one particular format, a second copy is written next to the file under a
            // different extension. File.Copy throws if that copy already exists, and the error
            // then goes to the retry dialog.
            File.Copy(restoredFile, permFileName);
          }
        }
        catch (ThreadAbortException)
        {
          // ThreadAbortException is rethrown before the general catch so that Cancel is never
          // mistaken for a file error and never shows the retry dialog. The runtime re-raises this
          // exception at the end of every catch block anyway, and the thread's top-level handler
          // absorbs it.
          throw;
        }
        catch (Exception ex)
        {
          DialogResult dr = DialogResult.Abort;
          Invoke(new MethodInvoker(()
              =>
              {
              using (ErrorDialog dlg = new ErrorDialog(StringTable.CachedText2381() + baseName + StringTable.CachedText2382() + ex.Message + StringTable.CachedText352() + ex.StackTrace))
              {
                dr = dlg.ShowDialog(this);
              }
              }));
          if (dr == DialogResult.Abort)
          {
            // Rethrows the original exception, keeping its stack trace, so the thread's top-level
            // catch reports it as the failure.
            throw;
          }

          if (dr == DialogResult.Retry)
          {
            // Retry steps the index back so the loop's increment lands on the same entry again.
            // Ignore leaves the index alone and moves on to the next entry. Abort rethrows to the
            // outer handler in RefreshContent, which records ErrorMessage and ends the whole
            // export.
            index--;
          }
        }
      }
    }

    public void ResetState()
    {
      Utilities.WriteLog(StringTable.CachedText917());
      try
      {
        ExportTreeEntries(filesToExtract, destinationFolder, 0);
      }
      catch (ThreadAbortException)
      {
        // Do nothing
      }
      catch (Exception ex)
      {
        string msg = StringTable.CachedText918() + ex.Message;
        Utilities.WriteLog(ex.StackTrace);
        ErrorMessage = msg;
      }
      finally
      {
        WindowUtils.NotifyFileUpdate(destinationFolder);
        if (OpenOnFinish)
        {
          Utilities.OpenTarget(destinationFolder);
        }

        BeginInvoke(new MethodInvoker(OnExtractFinished));
      }
    }

    /// <summary>Extract a list of files</summary>
    /// <param name="vdall">The list of files to extract</param>
    /// <param name="destinationPath">The directory into which to restore</param>
    /// <param name="basePathLength">
    /// What number of levels deep we've gone.  Call with 0 the first time
    /// and then it will re-call itself with a higher level.
    /// </param>
    public void ExportTreeEntries(List<Record> vdall, string destinationPath, int basePathLength)
    {
      // Recursion stops after 64 levels, which guards against cyclic or very deep trees in a
      // damaged image. Anything deeper is silently skipped.
      if (basePathLength > 64)
      {
        return;
      }

      Directory.CreateDirectory(destinationPath);
      for (int index = 0; index < vdall.Count; index++)
      {
        Record entry = vdall[index];
        // Details are loaded before IsDirectory is checked, so that the check sees the loaded
        // state.
        entry.Sink.OnFileFound(entry);
        if (entry.Sink.Accepts(entry))
        {
          // this one is a folder
          if (entry.Children != null && entry.Children.Count > 0 && RecurseFolders)
          {
            string childFolder = GetChildFolder(destinationPath, entry.Name);
            if (childFolder != null)
            {
              ExportTreeEntries(entry.Children, childFolder, basePathLength + 1);
            }
          }

          continue;
        }

        bool keepGoing2 = true;
        if (ShouldContinue != null)
        {
          keepGoing2 = ShouldContinue();
        }

        if (!keepGoing2)
        {
          break;
        }

        Invoke(new MethodInvoker(() =>
        {
          lblMessage.Text = string.Format(Localizer.Translate(StringTable.CachedText2380()), entry.Name);
          progressBar.Value = index * 100 / vdall.Count;
          Application.DoEvents();
        }));
        string sourcePath = Utilities.SanitizeFileName(entry.Name);
        if (sourcePath == entry.Name)
        {
          Utilities.WriteLog(StringTable.CachedText919() + entry.Name + StringTable.CachedText30());
        }
        else
        {
          Utilities.WriteLog(StringTable.CachedText919() + entry.Name + StringTable.CachedText920() + sourcePath);
        }

        string destinationFileName = Path.Combine(destinationPath, sourcePath);
        try
        {
          destinationFileName = Path.Combine(destinationPath,
              Path.GetFileNameWithoutExtension(sourcePath) +
              Path.GetExtension(sourcePath));
          int cnt = 1;
          while (File.Exists(destinationFileName))
          {
            cnt++;
            destinationFileName = Path.Combine(destinationPath,
                Path.GetFileNameWithoutExtension(sourcePath) + StringTable.CachedText8() +
                cnt + StringTable.CachedText9() + Path.GetExtension(entry.Name));
          }

          using (FileStream dstStream = new(destinationFileName, FileMode.Create))
          {
            Utilities.WriteLog(StringTable.CachedText921() + destinationFileName + StringTable.CachedText30());
            entry.Sink.Extract(entry, dstStream, 0);
          }

          // Each timestamp is set in its own try block, so a bad value in one field does not stop
          // the others from being set.
          try
          {
            File.SetCreationTimeUtc(
                destinationFileName, entry.Created);
          }
          catch
          {
            // no preserving dates today
          }

          try
          {
            File.SetLastWriteTimeUtc(
                destinationFileName, entry.Modified);
          }
          catch
          {
            // no preserving dates today
          }

          try
          {
            File.SetLastAccessTimeUtc(
                destinationFileName, entry.Accessed);
          }
          catch
          {
            // no preserving dates today
          }
        }
        catch (ThreadAbortException)
        {
          throw;
        }
        catch (Exception ex)
        {
          DialogResult dr = DialogResult.Abort;
          Invoke(new MethodInvoker(()
              =>
              {
              using (ErrorDialog dlg =
                new ErrorDialog(StringTable.CachedText2381() + entry.Name + StringTable.CachedText2382() + ex.Message + StringTable.CachedText352() + ex.StackTrace))
              {
                dr = dlg.ShowDialog(this);
              }
              }));
          if (dr == DialogResult.Abort)
          {
            throw;
          }

          if (dr == DialogResult.Retry)
          {
            index--;
          }
        }
      }
    }

    /// <summary>
    /// A separate thread that restores each table of contents to its own
    /// file in the specified folder.
    /// </summary>
    public void SaveState()
    {
      Utilities.WriteLog(StringTable.CachedText922());
      try
      {
        bool promptEachTime;
        string filePath = null;

        _ = Directory.CreateDirectory(destinationFolder);

        RecordBase currtoc = null;
        promptEachTime = true;
        // Each TOC is written whole, up to GlobalSettings.MaxBytes, to a file named after its
        // sector number. There is no clash check here, so an existing file is overwritten by
        // FileMode.Create.
        for (int index = 0;
            index < tocList.Count ; index++)
        {
          bool keepGoing2 = true;
          if (ShouldContinue != null)
          {
            keepGoing2 = ShouldContinue();
          }

          if (!keepGoing2)
          {
            break;
          }

          currtoc = tocList[index];

          // Unlike RestoreFiles, this prompt comes for every TOC until the user picks "apply to
          // all". It is not limited to formats that aren't preferred.
          if (promptEachTime)
          {
            Invoke(new MethodInvoker(() =>
            {
              using (InputDialog dlg = new InputDialog())
              {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                  promptEachTime = !dlg.ApplyToAllCheckBox.Checked;
                }
              }
            }));
          }

          filePath = Path.Combine(destinationFolder,
              StringTable.CachedText913() + (currtoc.Id / disk.SectorSize()).ToString() +
              StringTable.CachedText923());

          Invoke(new MethodInvoker(() =>
          {
            lblMessage.Text = string.Format(Localizer.Translate(StringTable.CachedText2380()), filePath);
            progressBar.Value = index * 100 / tocList.Count;
            Application.DoEvents();
          }));
          Utilities.WriteLog(StringTable.CachedText915() + filePath);
          try
          {
            using (FileStream dstStream = new(filePath, FileMode.Create))
            {
              Utilities.WriteLog(StringTable.CachedText916());
              Carver.WriteRange(disk, currtoc, dstStream, GlobalSettings.MaxBytes);
            }
          }
          catch (ThreadAbortException)
          {
            throw;
          }
          catch (Exception ex)
          {
            DialogResult dr = DialogResult.Abort;
            Invoke(new MethodInvoker(()
                =>
                {
                using (ErrorDialog dlg =
                  new ErrorDialog(StringTable.CachedText2381() + filePath + StringTable.CachedText2382() +
                              ex.Message + StringTable.CachedText352() + ex.StackTrace))
                {
                  dr = dlg.ShowDialog(this);
                }
                }));
            if (dr == DialogResult.Abort)
            {
              throw;
            }

            if (dr == DialogResult.Retry)
            {
              index--;
            }
          }
        }
      }
      catch (ThreadAbortException)
      {
        // Do nothing
      }
      catch (Exception ex)
      {
        string msg = StringTable.CachedText912() + ex.Message;
        Utilities.WriteLog(msg);
        Utilities.WriteLog(ex.StackTrace);
        ErrorMessage = msg;
      }
      finally
      {
        WindowUtils.NotifyFileUpdate(destinationFolder);
        if (OpenOnFinish)
        {
          Utilities.OpenTarget(destinationFolder);
        }

        BeginInvoke(new MethodInvoker(OnTocRestoreFinished));
      }
    }

    /// <summary>A separate thread that restores a directory tree to the
    /// specified folder.
    /// </summary>
    public void LoadState()
    {
      Utilities.WriteLog(StringTable.CachedText924());
      try
      {
        ExportDirectoryTree(directoryTree, destinationFolder, true, 0);
      }
      catch (ThreadAbortException)
      {
        // Do nothing
      }
      catch (Exception ex)
      {
        string msg = StringTable.CachedText918() + ex.Message;
        Utilities.WriteLog(ex.StackTrace);
        ErrorMessage = msg;
      }
      finally
      {
        WindowUtils.NotifyFileUpdate(destinationFolder);
        if (OpenOnFinish)
        {
          Utilities.OpenTarget(destinationFolder);
        }

        BeginInvoke(new MethodInvoker(OnTreeRestoreFinished));
      }
    }

    /// <summary>
    /// Restore all the entries of a directory tree
    /// </summary>
    /// <param name="bketoc">The directory nodes to restore</param>
    /// <param name="destinationPath">The directory into which to restore</param>
    /// <param name="promptUser">
    /// Whether to ask the user about entries whose format is not the preferred one
    /// </param>
    /// <param name="basePathLength">
    /// What number of levels deep we've gone.  Call with 0 the first time and
    /// then it will re-call itself with a higher level.
    /// </param>
    private void ExportDirectoryTree(List<DirectoryNode> bketoc, string destinationPath, bool promptUser, int basePathLength)
    {
      if (basePathLength > 64)
      {
        return;
      }

      Directory.CreateDirectory(destinationPath);
      for (int index = 0; index < bketoc.Count; index++)
      {
        DirectoryNode subEntry = bketoc[index];
        bool hasChildDirectories = subEntry.ChildDirectories != null && subEntry.ChildDirectories.Count > 0;
        bool hasFiles = subEntry.Files != null && subEntry.Files.Count > 0;
        // A sub folder is made only for nodes that have children or files. Children are exported
        // before the node's own entry.
        string subFolder = (hasChildDirectories || hasFiles)
            ? GetChildFolder(destinationPath, subEntry.Name)
            : null;
        if (hasChildDirectories && subFolder != null)
        {
          ExportDirectoryTree(subEntry.ChildDirectories, subFolder,
              promptUser, basePathLength + 1);
        }

        if (hasFiles && subFolder != null)
        {
          ExportDirectoryTree(subEntry.Files, subFolder,
              promptUser,
              basePathLength + 1);
        }

        Record entry = bketoc[index].Entry;
        if (entry != null)
        {
          entry.Sink?.OnFileFound(entry);
          bool keepGoing2 = true;
          if (ShouldContinue != null)
          {
            keepGoing2 = ShouldContinue();
          }

          if (!keepGoing2)
          {
            // Cancelling breaks only out of the current level. Callers further up check
            // ShouldContinue again on their next entry.
            break;
          }

          Invoke(new MethodInvoker(() =>
          {
            lblMessage.Text = string.Format(Localizer.Translate(StringTable.CachedText2380()), entry.Name);
            progressBar.Value = index * 100 / bketoc.Count;
            Application.DoEvents();
          }));
          string sourcePath = Utilities.SanitizeFileName(entry.Name);
          if (sourcePath == entry.Name)
          {
            Utilities.WriteLog(StringTable.CachedText919() + entry.Name + StringTable.CachedText30());
          }
          else
          {
            Utilities.WriteLog(StringTable.CachedText919() + entry.Name + StringTable.CachedText920() + sourcePath);
          }

          try
          {
            // Entries with a Sink are written through that Sink and then the loop moves on with
            // continue. Entries without one fall through to carving raw image ranges, like
            // RestoreFiles does.
            if (entry.Sink != null)
            {
              string destinationFileName2 = Path.Combine(destinationPath, sourcePath);

              destinationFileName2 = Path.Combine(destinationPath,
                  Path.GetFileNameWithoutExtension(sourcePath) +
                  Path.GetExtension(sourcePath));
              int cnt2 = 1;
              while (File.Exists(destinationFileName2))
              {
                cnt2++;
                destinationFileName2 = Path.Combine(destinationPath,
                    Path.GetFileNameWithoutExtension(sourcePath) + StringTable.CachedText8() +
                        cnt2 + StringTable.CachedText9() + Path.GetExtension(entry.Name));
              }

              using (FileStream dstStream = new(destinationFileName2, FileMode.Create))
              {
                Utilities.WriteLog(StringTable.CachedText921() + destinationFileName2 + StringTable.CachedText30());
                entry.Sink.Extract(entry, dstStream, 0);
              }

              try
              {
                File.SetCreationTimeUtc(destinationFileName2,
                    entry.Created);
              }
              catch
              {
                // no preserving dates today
              }

              try
              {
                File.SetLastWriteTimeUtc(destinationFileName2,
                    entry.Modified);
              }
              catch
              {
                // no preserving dates today
              }

              try
              {
                File.SetLastAccessTimeUtc(destinationFileName2,
                    entry.Accessed);
              }
              catch
              {
                // no preserving dates today
              }

              continue;
            }

            if (!entry.Owner.IsPreferred() && promptUser)
            {
              Invoke(new MethodInvoker(() =>
              {
                using (InputDialog dlg = new InputDialog())
                {
                  if (dlg.ShowDialog() == DialogResult.OK)
                  {
                    // promptUser is a parameter and is passed by value, so "apply to all" affects
                    // only the rest of this level and the levels below it. Sibling and parent
                    // calls keep their own setting.
                    promptUser = !dlg.ApplyToAllCheckBox.Checked;
                  }
                }
              }));
            }

            string bkname = Utilities.SanitizeFileName(entry.Owner.carver.GetFileName(
                disk, entry));

            string destinationFileName = Path.Combine(destinationPath, StringTable.CachedText913() +
              (entry.Id / disk.SectorSize()).ToString() +
              StringTable.CachedText171() + entry.Owner.Name().ToLower());

            int cnt;
            if (bkname.Length > 0)
            {
              try
              {
                destinationFileName = Path.Combine(destinationPath,
                    bkname + StringTable.CachedText171() +
                    entry.Owner.Name().ToLower());
                cnt = 1;
                while (File.Exists(destinationFileName))
                {
                  cnt++;
                  destinationFileName = Path.Combine(destinationPath,
                      bkname + StringTable.CachedText8() + cnt + StringTable.CachedText914() +
                      entry.Owner.Name().ToLower());
                }
              }
              catch
              {
                // Do nothing, revert back to the base name
              }
            }

            using (FileStream dstStream = new(destinationFileName, FileMode.Create))
            {
              Utilities.WriteLog(StringTable.CachedText916());
              Carver.WriteRange(disk, entry, dstStream,
                  entry.FileSize > 0 ? entry.FileSize : GlobalSettings.MaxBytes);
            }

            try
            {
              File.SetCreationTimeUtc(destinationFileName, entry.Created);
              File.SetLastWriteTimeUtc(destinationFileName, entry.Modified);
            }
            catch
            {
              // no preserving dates today
            }

            if (entry.Owner.Name().ToLower().Equals(StringTable.CachedText446()))
            {
              string permFileName = Path.Combine(destinationPath, bkname + StringTable.CachedText45());
              File.Copy(destinationFileName, permFileName);
            }
          }
          catch (ThreadAbortException)
          {
            throw;
          }
          catch (Exception ex)
          {
            DialogResult dr = DialogResult.Abort;
            Invoke(new MethodInvoker(()
                =>
                {
                using (ErrorDialog dlg = new ErrorDialog(StringTable.CachedText2381() + entry.Name + StringTable.CachedText2382() + ex.Message + StringTable.CachedText352() + ex.StackTrace))
                {
                  dr = dlg.ShowDialog(this);
                }
                }));
            if (dr == DialogResult.Abort)
            {
              throw;
            }

            if (dr == DialogResult.Retry)
            {
              index--;
            }
          }
        }
      }
    }

    /// <summary>
    /// Build the path of a sub folder named after a backup entry, staying
    /// within the given parent folder.
    /// </summary>
    /// <param name="parentPath">Folder in which the sub folder is created</param>
    /// <param name="name">Name of the entry from the backup</param>
    /// <returns>The sub folder path, or null if it would lie outside the parent</returns>
    private static string GetChildFolder(string parentPath, string name)
    {
      // Builds the sub folder from the sanitized entry name, then accepts it only if its full path
      // equals the parent or lies under the parent plus a separator. Comparing against the parent
      // plus a separator keeps a sibling such as "out2" from passing as a child of "out". A null
      // name is treated as empty, so the child resolves to the parent itself and is accepted.
      string child = Path.Combine(parentPath, Utilities.SanitizeFileName(name ?? string.Empty));
      string parentFull = Path.GetFullPath(string.IsNullOrEmpty(parentPath) ? "." : parentPath)
          .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string childFull = Path.GetFullPath(string.IsNullOrEmpty(child) ? "." : child)
          .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      // The comparison ignores case, matching how Windows paths compare. Trailing separators were
      // trimmed from both sides so that "C:\x\" and "C:\x" compare equal.
      if (string.Equals(childFull, parentFull, StringComparison.OrdinalIgnoreCase) ||
          childFull.StartsWith(parentFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      {
        return child;
      }

      return null;
    }

    /// <summary>Called when someone clicks on the Cancel button</summary>
    /// <param name="sender">Object calling us</param>
    /// <param name="e">Arguments passed to us</param>
    private void btnCancel_Click(object sender, EventArgs e)
    {
      if (worker != null)
      {
        // Thread.Abort raises ThreadAbortException inside the worker. Each worker method catches
        // it and still runs its finally block, which closes the form through BeginInvoke. The
        // worker also polls ShouldContinue before each entry, which gives a second, cooperative
        // way to stop.
        worker.Abort();
      }
    }

    /// <summary>
    /// Clean up all the components we're using, called by .NET framework
    /// </summary>
    /// <param name="disposing">Whether we're disposing</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Set up all the components, intialize each one, and add it to our form
    /// </summary>
    private void InitializeComponent()
    {
      components = new Container();
      progressBar = new ProgressBar();
      btnCancel = new Button();
      lblMessage = new Label();
      timer = new System.Windows.Forms.Timer(components);
      SuspendLayout();
      //
      // progressBar
      //
      progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      progressBar.Location = new System.Drawing.Point(25, 64);
      progressBar.Name = StringTable.CachedText925();
      progressBar.Size = new System.Drawing.Size(364, 25);
      progressBar.TabIndex = 0;
      //
      // btnCancel
      //
      btnCancel.Anchor = AnchorStyles.Bottom;
      btnCancel.Location = new System.Drawing.Point(156, 95);
      btnCancel.Name = StringTable.CachedText834();
      btnCancel.Size = new System.Drawing.Size(102, 25);
      btnCancel.TabIndex = 1;
      btnCancel.Text = StringTable.CachedText835();
      btnCancel.UseVisualStyleBackColor = true;
      btnCancel.Click += new EventHandler(btnCancel_Click);
      //
      // lblMessage
      //
      lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      lblMessage.Location = new System.Drawing.Point(22, 24);
      lblMessage.Name = StringTable.CachedText926();
      lblMessage.Size = new System.Drawing.Size(368, 25);
      lblMessage.TabIndex = 2;
      lblMessage.TextAlign = System.Drawing.ContentAlignment.TopCenter;
      //
      // timer
      //
      timer.Enabled = true;
      timer.Interval = 1;
      timer.Tick += new EventHandler(timer_Tick);
      //
      // this
      //
      AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new System.Drawing.Size(415, 132);
      Controls.Add(lblMessage);
      Controls.Add(btnCancel);
      Controls.Add(progressBar);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      Name = StringTable.CachedText927();
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = StringTable.CachedText928();
      ResumeLayout(false);
    }

    /// <summary>Method which lets us know we're done with extraction</summary>
    private void OnRestoreFinished() { DialogResult = DialogResult.OK; }

    private void OnExtractFinished() { DialogResult = DialogResult.OK; }

    private void OnTocRestoreFinished() { DialogResult = DialogResult.OK; }

    private void OnTreeRestoreFinished() { DialogResult = DialogResult.OK; }
  }
}
