/*
 * Presents an HFS Plus-style partition as a browsable directory source. The constructor reads the
 * volume header 1024 bytes in, opens the catalog B-tree and lists the records keyed under parent
 * id 1; if that gives a single top entry with children, its children are listed instead. Folders
 * get their children on demand through LoadChildren or OnFileFound, and both walk the tree from
 * the root with CollectChildren. Reset walks every folder through ScanEntries, raising Progress
 * along the way and FileFound once at the end. Catalog node reads and Extract both lock the same
 * disk object.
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
using ObriRa;

namespace Adapters
{
	public class HfsPlusFileSystem : DirectoryBase
	{
		/// <summary>
		/// Parsed once in the constructor; its block size turns every block number below into
		/// bytes.
		/// </summary>
		public VolumeHeader2 volumeHeader;

		/// <summary>
		/// Catalog B-tree; every child listing and scan starts again at its root node.
		/// </summary>
		public BTreeFile catalogTree;

		/// <summary>
		/// Handler chain behind FileFound, changed only through the compare-and-swap loops below.
		/// </summary>
		private FileSystemBase.CompletedHandler messageHandler;

		private FileSystemBase.ProgressHandler progressHandler;

		/// <summary>
		/// Lock-free subscribe: builds a combined chain from the value seen and stores it only if
		/// the field still holds that value. If another thread swapped in a new chain meanwhile,
		/// CompareExchange returns that chain and the loop retries on it, so a concurrent add or
		/// remove is not lost.
		/// </summary>
		public void AddMessageHandler(FileSystemBase.CompletedHandler handler)
		{
			FileSystemBase.CompletedHandler current = this.messageHandler;
			FileSystemBase.CompletedHandler previous;
			do
			{
				previous = current;
				FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<FileSystemBase.CompletedHandler>(ref this.messageHandler, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		/// <summary>
		/// Same retry loop as AddMessageHandler, with Delegate.Remove taking the handler out of the
		/// chain.
		/// </summary>
		public void RemoveMessageHandler(FileSystemBase.CompletedHandler handler)
		{
			FileSystemBase.CompletedHandler current = this.messageHandler;
			FileSystemBase.CompletedHandler previous;
			do
			{
				previous = current;
				FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<FileSystemBase.CompletedHandler>(ref this.messageHandler, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		/// <summary>
		/// Progress counterpart of AddMessageHandler.
		/// </summary>
		public void AddProgressHandler(FileSystemBase.ProgressHandler handler)
		{
			FileSystemBase.ProgressHandler current = this.progressHandler;
			FileSystemBase.ProgressHandler previous;
			do
			{
				previous = current;
				FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<FileSystemBase.ProgressHandler>(ref this.progressHandler, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public void RemoveProgressHandler(FileSystemBase.ProgressHandler handler)
		{
			FileSystemBase.ProgressHandler current = this.progressHandler;
			FileSystemBase.ProgressHandler previous;
			do
			{
				previous = current;
				FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<FileSystemBase.ProgressHandler>(ref this.progressHandler, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		/// <summary>
		/// Both events route through the retry loops above rather than a plain backing field.
		/// </summary>
		public override event FileSystemBase.CompletedHandler FileFound
		{
			add { AddMessageHandler(value); }
			remove { RemoveMessageHandler(value); }
		}

		public override event FileSystemBase.ProgressHandler Progress
		{
			add { AddProgressHandler(value); }
			remove { RemoveProgressHandler(value); }
		}

		public HfsPlusFileSystem(DiskStream stream, long offset) : base(stream, offset)
		{
			this.PartitionKind(PartitionType.HFSPlus);
			// The header sits 1024 bytes past the partition start; 512 bytes cover every field
			// VolumeHeader2 parses.
			byte[] array = new byte[512];
			stream.Seek(this.Offset() + 1024L);
			stream.Read(array, 0, 512);
			this.volumeHeader = new VolumeHeader2(array, 0);
			this.Index((int)this.volumeHeader.blockSize);
			this.catalogTree = new BTreeFile(stream, this.Offset(), this.volumeHeader.blockSize, this.volumeHeader.catalogFile);
			// Records keyed under parent id 1 form the top level; the walk starts at the root node
			// named in the catalog header.
			BTreeNode root = this.catalogTree.GetNode(this, (int)this.catalogTree.header.rootNode);
			this.CollectChildren(1u, this.entries, root, 0);
			if (this.entries.Count > 0)
			{
				this.Label = this.entries[0].Name;
			}
			// With a single top entry, its children are listed instead. If loading them throws or
			// yields nothing, the listing keeps that one entry and construction still succeeds.
			if (this.entries.Count == 1)
			{
				try
				{
					this.LoadChildren((CatalogRecord2)this.entries[0]);
					if (this.entries[0].Children != null && this.entries[0].Children.Count > 0)
					{
						this.entries = this.entries[0].Children;
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Fills a folder's children when it is opened; an entry that is not a CatalogRecord2 makes
		/// the cast throw.
		/// </summary>
		public override void OnFileFound(Record entry)
		{
			this.LoadChildren((CatalogRecord2)entry);
		}

		/// <summary>
		/// Counts B-tree nodes from the catalog header, not files or folders.
		/// </summary>
		public override int CountEntries()
		{
			return this.catalogTree.header.totalNodes;
		}

		/// <summary>
		/// The index is a catalog node number; repeated calls are served from BTreeFile's cache.
		/// </summary>
		public override DirectoryBase.DirectoryNode GetDirectory(int index)
		{
			return this.catalogTree.GetNode(this, index);
		}

		/// <summary>
		/// Replaces any earlier children with a fresh list of records whose key parent id equals
		/// the record's StartCluster value.
		/// </summary>
		public void LoadChildren(CatalogRecord2 record)
		{
			BTreeNode root = this.catalogTree.GetNode(this, (int)this.catalogTree.header.rootNode);
			record.Children = new List<Record>();
			this.CollectChildren(record.StartCluster, record.Children, root, 0);
		}

		/// <summary>
		/// Recursive search of the catalog B-tree for records keyed under parentId, appending
		/// folders and files to list in key order. Depth beyond 64 ends the descent, so a loop of
		/// node links stops instead of exhausting the stack.
		/// </summary>
		private void CollectChildren(uint parentId, List<Record> list, BTreeNode node, int depth)
		{
			if (depth > 64)
			{
				return;
			}
			// Nodes of these kinds were built with no records, so there is nothing to search.
			if (node.descriptor.kind == DirectoryBase.EntryKind.Directory || node.descriptor.kind == DirectoryBase.EntryKind.Regular)
			{
				return;
			}
			// Kind None marks an index node whose records hold child node numbers in Code. Each
			// child whose first key has a parent id at or below parentId may hold matches, so all
			// of them are searched: index keys 1, 16 and 40 with parentId 16 descend into the
			// first two children.
			if (node.descriptor.kind == DirectoryBase.EntryKind.None)
			{
				for (int i = 0; i < node.blocks.Length; i++)
				{
					if (node.blocks[i].Id <= parentId)
					{
						BTreeNode child = this.catalogTree.GetNode(this, (int)node.blocks[i].Code);
						this.CollectChildren(parentId, list, child, depth + 1);
					}
				}
				return;
			}
			// Leaf records are sorted by parent id, so the first larger id ends the scan. A match
			// holds a folder in Secondary or a file in Primary; thread records fill neither and
			// are skipped.
			foreach (DirectoryBase.EntryHeader header in node.blocks)
			{
				if (header.Id > parentId)
				{
					break;
				}
				if (header.Id == parentId)
				{
					if (header.Secondary != null)
					{
						list.Add(header.Secondary);
					}
					else
					{
						if (header.Primary != null)
						{
							list.Add(header.Primary);
						}
					}
				}
			}
		}

		/// <summary>
		/// Full scan: reports Started at 0, clears found files, walks the tree from the top
		/// entries, then hands the collected files to FileFound and reports Finished at 100. An
		/// exception from the scan is logged, and the handlers are still called with whatever was
		/// collected.
		/// </summary>
		public override void Reset()
		{
			this.progressHandler(StringTable.CachedText15(), 0d, ProgressStage.Started);
			try
			{
				this.ClearFiles();
				this.ScanEntries(this.entries, StringTable.CachedText15(), 0);
			}
			catch (Exception ex)
			{
				Utilities.WriteLog(StringTable.CachedText2454() + ex.Message);
				Utilities.LogException(ex);
			}
			this.messageHandler(this.Files());
			this.progressHandler(StringTable.CachedText15(), 100d, ProgressStage.Finished);
		}

		/// <summary>
		/// Depth-first walk that stamps each record's Label with its parent path, rebuilds each
		/// folder's children from the catalog and passes each non-folder to AddMatchingFile; depth
		/// beyond 64 stops it.
		/// </summary>
		private void ScanEntries(List<Record> list, string path, int depth)
		{
			if (depth > 64)
			{
				return;
			}
			BTreeNode root = this.catalogTree.GetNode(this, (int)this.catalogTree.header.rootNode);
			for (int i = 0; i < list.Count; i++)
			{
				CatalogRecord2 record = (CatalogRecord2)list[i];
				record.Label = path;
				if (record is CatalogFolder)
				{
					record.Children = new List<Record>();
					this.CollectChildren(record.StartCluster, record.Children, root, 0);
					// Percent is the folder's position in this list: the fourth of twelve entries
					// (i = 3) reports 25. A false return from the handler ends this list only; the
					// callers' loops go on with their next entries.
					if (this.progressHandler != null && !this.progressHandler(StringTable.CachedText2147() + record.Name, (double)i * 100.0 / (double)list.Count, ProgressStage.Running))
					{
						return;
					}
					try
					{
						// Children get this folder's path plus its name and the separator; a
						// failure inside one subtree is logged and the loop moves to the next
						// sibling.
						this.ScanEntries(record.Children, record.Label + record.Name + Utilities.PathSeparator.ToString(), depth + 1);
					}
					catch (Exception ex)
					{
						Utilities.WriteLog(StringTable.CachedText2455() + ex.Message);
						Utilities.WriteLog(ex.StackTrace);
					}
				}
				else
				{
					this.AddMatchingFile(record);
				}
			}
		}

		public override void Extract(Record entry, Stream output, ulong maxLength)
		{
			CatalogFile file = (CatalogFile)entry;
			long remaining = 0L;
			// Byte total is the sum of the extents, capped by FileSize and then by maxLength when
			// nonzero. With 4096-byte blocks, extents of 3 and 2 blocks give 20480; a FileSize of
			// 18000 trims that to 18000 and maxLength 10000 to 10000.
			for (int i = 0; i < file.dataFork.extents.Length; i++)
			{
				if (file.dataFork.extents[i].blockCount > 0L)
				{
					remaining += file.dataFork.extents[i].blockCount * this.volumeHeader.blockSize;
				}
			}
			if (remaining > file.FileSize)
			{
				remaining = file.FileSize;
			}
			if (maxLength > 0uL && remaining > (long)maxLength)
			{
				remaining = (long)maxLength;
			}
			// The lock keeps each seek and copy pair together against other users of the same disk
			// object, such as catalog node reads. With 10000 bytes left and a first extent of 3
			// blocks (12288 bytes), only 10000 are copied and the loop ends.
			lock (this.Disk())
			{
				for (int j = 0; j < file.dataFork.extents.Length; j++)
				{
					long position = file.dataFork.extents[j].startBlock * this.volumeHeader.blockSize + this.Offset();
					this.Disk().Seek(position);
					long count = file.dataFork.extents[j].blockCount * this.volumeHeader.blockSize;
					if (count > remaining)
					{
						count = remaining;
					}
					this.Disk().CopyTo(output, count);
					remaining -= count;
					if (remaining <= 0L)
					{
						break;
					}
				}
			}
			output.Flush();
		}

		/// <summary>
		/// Absolute disk position of the first data-fork extent, or 0 for non-files and files
		/// without extents.
		/// </summary>
		public override long GetFileOffset(Record entry)
		{
			if (!(entry is CatalogFile))
			{
				return 0L;
			}
			CatalogFile file = (CatalogFile)entry;
			if (file.dataFork.extents == null || file.dataFork.extents.Length == 0)
			{
				return 0L;
			}
			return this.Offset() + file.dataFork.extents[0].startBlock * this.volumeHeader.blockSize;
		}

		/// <summary>
		/// True only for files whose data fork has a second extent starting above block 0.
		/// </summary>
		public override bool SupportsFile(Record entry)
		{
			if (!(entry is CatalogFile))
			{
				return false;
			}
			CatalogFile file = (CatalogFile)entry;
			return file.dataFork.extents != null && file.dataFork.extents.Length >= 2 && file.dataFork.extents[1].startBlock > 0L;
		}

		/// <summary>
		/// Volume size in bytes; both factors are long, so the product is computed in 64 bits.
		/// </summary>
		public override long GetSize()
		{
			return this.volumeHeader.blockSize * this.volumeHeader.totalBlocks;
		}

		/// <summary>
		/// Only folders are opened for children.
		/// </summary>
		public override bool Accepts(Record entry)
		{
			return entry is CatalogFolder;
		}

		/// <summary>
		/// Order: base properties, then volume header fields, then catalog B-tree header fields.
		/// </summary>
		public override void WriteProperties(MetadataSink sink)
		{
			base.WriteProperties(sink);
			this.volumeHeader.WriteHeaderInfo(sink);
			this.catalogTree.header.WriteHeaderInfo(sink);
		}

		/// <summary>
		/// Lists one record's dates, permissions, ownership and Finder layout values; a record that
		/// is not a CatalogRecord2 makes the cast throw.
		/// </summary>
		public override void WriteFileProperties(Record entry, MetadataSink sink)
		{
			CatalogRecord2 record = (CatalogRecord2)entry;
			sink.Add3(StringTable.CachedText583(), record.Created.ToString());
			sink.Add3(StringTable.CachedText584(), record.Modified.ToString());
			sink.Add3(StringTable.CachedText2142(), record.Accessed.ToString());
			// The raw accessDate and Checksum values are both shown as dates through the same
			// epoch conversion.
			sink.Add3(StringTable.CachedText2456(), Utilities.FromMacEpochSeconds((ulong)record.accessDate).ToString());
			sink.Add3(StringTable.CachedText585(), Utilities.FromMacEpochSeconds((ulong)record.Checksum).ToString());
			// Mode is shown as the formatted permission text plus its low nine bits in octal:
			// 16877 masked by 511 gives 493, printed as 755. The raw mode is passed as the value.
			sink.Add2(StringTable.CachedText555(), UnixFileBase.FormatPermissions((int)record.bsdInfo.fileMode) + StringTable.CachedText8() + Convert.ToString(record.bsdInfo.fileMode & 511, 8) + StringTable.CachedText9(), (long)record.bsdInfo.fileMode, true);
			sink.Add4(StringTable.CachedText2457(), (long)record.bsdInfo.ownerId, true);
			sink.Add4(StringTable.CachedText2458(), (long)record.bsdInfo.groupId, true);
			sink.Add3(StringTable.CachedText2459(), string.Concat(new string[]
			{
				StringTable.CachedText2460(),
				record.folderInfo.location.Width.ToString(),
				StringTable.CachedText144(),
				record.folderInfo.location.Height.ToString(),
				StringTable.CachedText9()
			}));
			sink.Add3(StringTable.CachedText2461(), string.Concat(new string[]
			{
				StringTable.CachedText2460(),
				record.folderInfo.windowBounds.Left.ToString(),
				StringTable.CachedText144(),
				record.folderInfo.windowBounds.Top.ToString(),
				StringTable.CachedText2462(),
				record.folderInfo.windowBounds.Right.ToString(),
				StringTable.CachedText144(),
				record.folderInfo.windowBounds.Bottom.ToString(),
				StringTable.CachedText9()
			}));
			sink.Add4(StringTable.CachedText2463(), (long)record.folderInfo.finderFlags, true);
			sink.Add4(StringTable.CachedText2464(), (long)record.extendedFolderInfo.extendedFlags, true);
			sink.Add4(StringTable.CachedText2465(), (long)record.extendedFolderInfo.putAwayFolderId, true);
			sink.Add3(StringTable.CachedText2459(), string.Concat(new string[]
			{
				StringTable.CachedText2460(),
				record.extendedFolderInfo.scrollPosition.Width.ToString(),
				StringTable.CachedText144(),
				record.extendedFolderInfo.scrollPosition.Height.ToString(),
				StringTable.CachedText9()
			}));
			// StartCluster, the id LoadChildren matches against key parent ids to find this
			// record's children, goes last.
			sink.Add4(StringTable.CachedText2466(), (long)record.StartCluster, true);
		}
	}
}
