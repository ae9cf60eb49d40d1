/*
 * Presents an HFS volume in a disk image as a browsable file system. The constructor reads the
 * volume header 1024 bytes into the partition, opens the catalog B-tree through CatalogTree and
 * lists the top-level records. Reset then walks every folder recursively and hands matching files
 * to the completed handler. Each catalog lookup starts at the tree's root node and collects the
 * records whose key id equals a folder's id, so folders are filled on demand through LoadChildren
 * or all at once in ScanEntries. Extract and GetFileOffset turn allocation-block numbers into
 * absolute disk offsets with ToAbsoluteOffset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App;
using App.Forms;
using App.Records;
using App.Resources;
using Archive;
using Core;

namespace Adapters {
  public class HfsPartition : DirectoryBase {
    public VolumeHeader VolumeHeader;
    public CatalogTree Catalog;
    /// <summary>
    /// Backing delegates for the FileFound and Progress events; they stay null until a handler is
    /// added, which is why each call site checks for null before invoking.
    /// </summary>
    private FileSystemBase.CompletedHandler completedHandler;
    private FileSystemBase.ProgressHandler progressHandler;

    /// <summary>
    /// Adds a handler without a lock: the combined delegate is built from a snapshot, and
    /// CompareExchange stores it only if the field still holds that snapshot; if another thread
    /// changed it meanwhile, the newer value it returns becomes the snapshot and the loop retries,
    /// so no concurrent add or remove is lost.
    /// </summary>
    public void AddCompleted(FileSystemBase.CompletedHandler value) {
      FileSystemBase.CompletedHandler current = completedHandler;
      FileSystemBase.CompletedHandler previous;
      do {
        previous = current;
        FileSystemBase.CompletedHandler combined = previous + value;
        current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
      }
      while (current != previous);
    }

    /// <summary>
    /// Same compare-and-swap loop as AddCompleted; removing a handler that was never added leaves
    /// the delegate unchanged, and removing the last one sets the field to null.
    /// </summary>
    public void RemoveCompleted(FileSystemBase.CompletedHandler value) {
      FileSystemBase.CompletedHandler current = completedHandler;
      FileSystemBase.CompletedHandler previous;
      do {
        previous = current;
        FileSystemBase.CompletedHandler combined = previous - value;
        current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
      }
      while (current != previous);
    }

    /// <summary>
    /// Same retry loop as AddCompleted, applied to the progress delegate.
    /// </summary>
    public void AddProgress(FileSystemBase.ProgressHandler value) {
      FileSystemBase.ProgressHandler current = progressHandler;
      FileSystemBase.ProgressHandler previous;
      do {
        previous = current;
        FileSystemBase.ProgressHandler combined = previous + value;
        current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
      }
      while (current != previous);
    }

    public void RemoveProgress(FileSystemBase.ProgressHandler value) {
      FileSystemBase.ProgressHandler current = progressHandler;
      FileSystemBase.ProgressHandler previous;
      do {
        previous = current;
        FileSystemBase.ProgressHandler combined = previous - value;
        current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
      }
      while (current != previous);
    }

    /// <summary>
    /// Custom accessors so subscribers are added and removed through the lock-free helpers above.
    /// </summary>
    public override event FileSystemBase.CompletedHandler FileFound {
      add { AddCompleted(value); }
      remove { RemoveCompleted(value); }
    }

    public override event FileSystemBase.ProgressHandler Progress {
      add { AddProgress(value); }
      remove { RemoveProgress(value); }
    }

    public HfsPartition(DiskStream disk, long offset)
        : base(disk, offset) {
      PartitionKind(ObriRa.PartitionType.HFS);
      // The volume header sits 1024 bytes into the partition; 512 bytes are read, and 512 is also
      // passed as the sector size that turns the first-block sector number into a byte offset.
      byte[] array = new byte[512];
      disk.Seek(base.Offset() + 1024);
      disk.Read(array, 0, 512);
      VolumeHeader = new VolumeHeader(array, 0, 512);
      Label = VolumeHeader.VolumeName;
      Index((int)VolumeHeader.allocationBlockSize);
      // Must follow the VolumeHeader assignment, because CatalogTree reads the catalog extents
      // from it and calls ToAbsoluteOffset, which uses the block size and the first-block offset.
      Catalog = new CatalogTree(disk, this);
      TreeNode dir = Catalog.GetNode((int)Catalog.Header.rootNode);
      // Gathers the records whose key id is 1; the first one's name then replaces the volume
      // label.
      CollectChildren(1u, entries, dir, 0);
      if (entries.Count > 0) {
        Label = entries[0].Name;
      }
      // When the top level is a single record, the listing opens straight into its contents; if
      // loading throws or yields nothing, entries keeps that single record and the exception is
      // dropped.
      if (entries.Count == 1) {
        try {
          LoadChildren((CatalogEntry)entries[0]);
          if (entries[0].Children != null && entries[0].Children.Count > 0) {
            entries = entries[0].Children;
          }
        } catch {
        }
      }
    }

    /// <summary>
    /// Returns 0 unless the embedded signature matches; otherwise the embedded extent's byte offset
    /// plus the first-block offset, relative to the partition start. For example, start block 10,
    /// 4096-byte blocks and an offset of 1536 give 42496.
    /// </summary>
    public long GetVolumeOffset() {
      if (!(VolumeHeader.HasValidSignature())) {
        return 0;
      }
      return VolumeHeader.GetExtentsOverflowOffset() + VolumeHeader.allocationBlocksOffset;
    }

    /// <summary>
    /// Expands a folder record on demand; the cast throws InvalidCastException for records that are
    /// not CatalogEntry.
    /// </summary>
    public override void OnFileFound(Record record) {
      LoadChildren((CatalogEntry)record);
    }

    /// <summary>
    /// Reports the catalog's total node count, so callers enumerate node indexes below this value
    /// with GetDirectory.
    /// </summary>
    public override int CountEntries() {
      return Catalog.Header.totalNodeCount;
    }

    public override DirectoryNode GetDirectory(int index) {
      return Catalog.GetNode(index);
    }

    /// <summary>
    /// Replaces the entry's children with a fresh list of every record whose key id equals the
    /// entry's StartCluster, searching from the root each time; a second call rebuilds the list
    /// instead of appending to it.
    /// </summary>
    public void LoadChildren(CatalogEntry entry) {
      TreeNode dir = Catalog.GetNode((int)Catalog.Header.rootNode);
      entry.Children = new List<Record>();
      CollectChildren(entry.StartCluster, entry.Children, dir, 0);
    }

    /// <summary>
    /// Depth-first search for records whose key id equals parentId. The limit of 64 levels stops
    /// runaway recursion on a corrupt tree, and nodes of kind Directory or Regular carry no records
    /// (TreeNode gives them an empty array), so both cases return at once.
    /// </summary>
    private void CollectChildren(uint parentId, List<Record> list, TreeNode node, int depth) {
      if (depth > 64 || node.descriptor.kind == EntryKind.Directory || node.descriptor.kind == EntryKind.Regular) {
        return;
      }
      // Index node: descends into every child whose first key id is at most parentId, not only the
      // last such child. Matching records that spill across several sibling leaves are all
      // reached, at the cost of also visiting subtrees further left.
      if (node.descriptor.kind == EntryKind.None) {
        for (int i = 0; i < node.blocks.Length; i++) {
          if (node.blocks[i].Id <= parentId) {
            TreeNode dir = Catalog.GetNode((int)node.blocks[i].Code);
            CollectChildren(parentId, list, dir, depth + 1);
          }
        }
        return;
      }
      // Leaf node: records are taken to be in ascending id order, so lower ids are skipped, equal
      // ones collected, and the loop stops at the first higher id. For parentId 16 and ids 2, 16,
      // 16, 17 it adds two records and stops at 17. A folder record is preferred over a file
      // record, and thread records set neither, so they add nothing.
      EntryHeader[] array = node.blocks;
      foreach (EntryHeader header in array) {
        if (header.Id <= parentId) {
          if (header.Id == parentId) {
            if (header.Secondary != null) {
              list.Add(header.Secondary);
            } else if (header.Primary != null) {
              list.Add(header.Primary);
            }
          }
          continue;
        }
        break;
      }
    }

    /// <summary>
    /// Rescans the whole tree from the current top-level entries. A failure is logged rather than
    /// rethrown, and the completed and finished notifications are sent even then, so listeners see
    /// the end of the scan with whatever files were gathered.
    /// </summary>
    public override void Reset() {
      progressHandler?.Invoke(StringTable.CachedText15(), 0.0, ProgressStage.Started);
      try {
        ClearFiles();
        ScanEntries(entries, StringTable.CachedText15(), 0);
      } catch (Exception ex) {
        Utilities.WriteLog(StringTable.ScanFailedText() + ex.Message);
        Utilities.LogException(ex);
      }
      completedHandler?.Invoke(Files());
      progressHandler?.Invoke(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// Recursive walk that stamps each entry's Label with its parent path, rebuilds every folder's
    /// children from the catalog and passes each non-folder to AddMatchingFile; levels deeper than
    /// 64 are ignored.
    /// </summary>
    private void ScanEntries(List<Record> list, string path, int depth) {
      if (depth > 64) {
        return;
      }
      TreeNode dir = Catalog.GetNode((int)Catalog.Header.rootNode);
      for (int i = 0; i < list.Count; i++) {
        CatalogEntry entry = (CatalogEntry)list[i];
        entry.Label = path;
        if (entry is FolderEntry) {
          entry.Children = new List<Record>();
          CollectChildren(entry.StartCluster, entry.Children, dir, 0);
          // A progress handler returning false ends the loop at this level only; the caller's loop
          // then goes on with the next sibling.
          if (progressHandler != null && !progressHandler(StringTable.ScanningFolderText() + entry.Name, (double)i * 100.0 / (double)entry.Children.Count, ProgressStage.Running)) {
            break;
          }
          // A failure inside one folder is logged, and the scan continues with the next sibling.
          try {
            ScanEntries(entry.Children, entry.Label + entry.Name + Utilities.PathSeparator, depth + 1);
          } catch (Exception ex) {
            Utilities.WriteLog(StringTable.FolderScanFailedText() + ex.Message);
            Utilities.WriteLog(ex.StackTrace);
          }
        } else {
          AddMatchingFile(entry);
        }
      }
    }

    /// <summary>
    /// Copies at most the sum of the extents' bytes, capped by FileSize (which holds the fork
    /// length here) and by maxLength when it is nonzero. For example, extents of 3 and 2 blocks at
    /// 512 bytes give 2560, then a length of 2000 caps it at 2000.
    /// </summary>
    public override void Extract(Record record, Stream output, ulong maxLength) {
      FileEntry2 file = (FileEntry2)record;
      // Visible is FileEntry2's own property, which picks the resource fork when the data fork has
      // no blocks; the FileEntry2-typed local makes sure it is used rather than the hidden base
      // member.
      ExtentSet extents = file.Visible;
      long remaining = 0L;
      for (int i = 0; i < extents.Extents.Length; i++) {
        if (extents.Extents[i].BlockCount > 0) {
          remaining += extents.Extents[i].BlockCount * VolumeHeader.allocationBlockSize;
        }
      }
      if (remaining > file.FileSize) {
        remaining = (long)file.FileSize;
      }
      if (maxLength > 0 && remaining > (long)maxLength) {
        remaining = (long)maxLength;
      }
      // Locked so that each extent's seek and copy cannot interleave with other readers that lock
      // the same disk object, such as CatalogTree.GetNode.
      lock (Disk()) {
        for (int j = 0; j < extents.Extents.Length; j++) {
          long position = ToAbsoluteOffset(extents.Extents[j].StartBlock);
          Disk().Seek(position);
          // Each extent's byte length is clipped to what is left, so the last extent copies only
          // the tail; an extent with zero blocks copies nothing.
          long length = extents.Extents[j].BlockCount * VolumeHeader.allocationBlockSize;
          if (length > remaining) {
            length = remaining;
          }
          Disk().CopyTo(output, length);
          remaining -= length;
          if (remaining <= 0) {
            break;
          }
        }
      }
      output.Flush();
    }

    /// <summary>
    /// Absolute offset of the first extent of the visible fork, or 0 for records that are not
    /// FileEntry2. For example, partition offset 0, a first-block offset of 1536, start block 5 and
    /// 512-byte blocks give 4096.
    /// </summary>
    public override long GetFileOffset(Record record) {
      if (!(record is FileEntry2)) {
        return 0L;
      }
      ExtentSet extents = ((FileEntry2)record).Visible;
      if (extents.Extents.Length == 0) {
        return 0L;
      }
      return ToAbsoluteOffset(extents.Extents[0].StartBlock);
    }

    /// <summary>
    /// True only when more than one of the visible fork's three extents has blocks, that is, when
    /// the fork is stored in two or three separate runs.
    /// </summary>
    public override bool SupportsFile(Record record) {
      if (!(record is FileEntry2)) {
        return false;
      }
      int usedExtents = 0;
      foreach (Archive.Extent extent in ((FileEntry2)record).Visible.Extents) {
        if (extent.BlockCount > 0) {
          usedExtents++;
        }
      }
      return usedExtents > 1;
    }

    /// <summary>
    /// Volume size in bytes as block size times block count, for example 4096 times 1000 gives
    /// 4096000.
    /// </summary>
    public override long GetSize() {
      return VolumeHeader.allocationBlockSize * VolumeHeader.allocationBlockCount;
    }

    public override bool Accepts(Record record) {
      return record is FolderEntry;
    }

    public override void WriteProperties(MetadataSink sink) {
      base.WriteProperties(sink);
      VolumeHeader.FillProperties(sink);
      Catalog?.Header.FillProperties(sink);
    }

    /// <summary>
    /// Checksum holds the third timestamp that FileEntry2 and FolderEntry read after Created and
    /// Modified, so it is converted with FromMacEpochSeconds for the backup date row. FolderEntry
    /// fills both folderInfo and fileInfo, while FileEntry2 sets neither, so file records skip both
    /// blocks below.
    /// </summary>
    public override void WriteFileProperties(Record record, MetadataSink sink) {
      CatalogEntry entry = (CatalogEntry)record;
      sink.Add3(StringTable.CreatedText(), entry.Created.ToString());
      sink.Add3(StringTable.ModifiedText(), entry.Modified.ToString());
      sink.Add3(StringTable.AccessedText(), entry.Accessed.ToString());
      sink.Add3(StringTable.BackupDateText(), Utilities.FromMacEpochSeconds((ulong)entry.Checksum).ToString());
      sink.Add4(StringTable.CatalogIdText(), (long)entry.StartCluster, true);
      if (entry.folderInfo != null) {
        sink.Add3(StringTable.LocationText(), StringTable.OpenParenText() + entry.folderInfo.location.Width.ToString() + StringTable.CachedText144() + entry.folderInfo.location.Height.ToString() + StringTable.CachedText9());
        sink.Add3(StringTable.BoundsText(), StringTable.OpenParenText() + entry.folderInfo.bounds.Left.ToString() + StringTable.CachedText144() + entry.folderInfo.bounds.Top.ToString() + StringTable.CornerSeparatorText() + entry.folderInfo.bounds.Right.ToString() + StringTable.CachedText144() + entry.folderInfo.bounds.Bottom.ToString() + StringTable.CachedText9());
        sink.Add4(StringTable.FinderFlagsText(), (long)entry.folderInfo.finderFlags, true);
      }
      if (entry.fileInfo != null) {
        sink.Add4(StringTable.ExtendedFlagsText(), (long)entry.fileInfo.finderFlags, true);
        sink.Add4(StringTable.FileIdText(), (long)entry.fileInfo.fileId, true);
        sink.Add3(StringTable.LocationText(), StringTable.OpenParenText() + entry.fileInfo.location.Width.ToString() + StringTable.CachedText144() + entry.fileInfo.location.Height.ToString() + StringTable.CachedText9());
      }
    }

    /// <summary>
    /// Turns an allocation-block number into a disk offset: partition start, plus the first-block
    /// offset, plus block times block size. With partition offset 32768, first-block offset 1536,
    /// block 10 and 512-byte blocks: 32768 + 1536 + 5120 = 39424.
    /// </summary>
    public long ToAbsoluteOffset(long block) {
      return base.Offset() + VolumeHeader.allocationBlocksOffset + block * VolumeHeader.allocationBlockSize;
    }
  }
}
