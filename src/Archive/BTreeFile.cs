/*
 * Reads catalog B-tree nodes from the catalog fork's extents, keeping up to 65535 parsed nodes in
 * a list ordered from least to most recently used.
 */
using System.Collections.Generic;
using App.Records;
using Core;

namespace Archive
{	
	public class BTreeFile
	{
		private long volumeOffset;
		
		private long blockSize;
		
		private ForkData fork;
	
		private byte[] buffer;

		public BTreeHeaderRecord header;
		
		private const int MaxCachedNodes = 65535;
		
		private List<BTreeNode> nodeCache = new List<BTreeNode>();
	
		public BTreeFile(DiskStream stream, long volumeOffset, long blockSize, ForkData fork)
		{
			this.volumeOffset = volumeOffset;
			this.blockSize = blockSize;
			this.fork = fork;
			// The header node sits at the start of the first extent. 4096 bytes are read before
			// the node size is known; the buffer is then resized to nodeSize for GetNode.
			stream.Seek(volumeOffset + fork.extents[0].startBlock * blockSize);
			this.buffer = new byte[4096];
			stream.Read(this.buffer, 0, this.buffer.Length);
			int offset = 0;
			new BTreeNodeDescriptor(this.buffer, offset);
			offset += 14;
			this.header = new BTreeHeaderRecord(this.buffer, offset);

			this.buffer = new byte[this.header.nodeSize];

		}

		/// <summary>
		/// A cache hit moves the node to the end of the list, so eviction at index 0 drops the
		/// least recently used.
		/// </summary>
		public BTreeNode GetNode(FileSystemBase fileSystem, int nodeIndex)
		{
			BTreeNode node = this.nodeCache.Find(cached => cached.nodeIndex == nodeIndex);
			if (node != null)
			{
				this.nodeCache.Remove(node);
				this.nodeCache.Add(node);
				return node;
			}

			lock (fileSystem.Disk())
			{
				long position = 0L;
				// The node's byte offset is walked through the extents: with 4096-byte nodes and
				// blocks and extents of 10 and 5 blocks, node 12 at 49152 bytes passes the first
				// extent (40960) and lands 8192 bytes into the second.
				long remaining = (long)nodeIndex * this.header.nodeSize;
				long extentLength = 0L;

				foreach (ExtentDescriptor extent in this.fork.extents)
				{
					extentLength = extent.blockCount * this.blockSize;
					if (extentLength > remaining)
					{
						position = this.volumeOffset + extent.startBlock * this.blockSize + remaining;
						break;
					}
					else
					{
						remaining -= extentLength;
					}
				}
				
				fileSystem.Disk().Seek(position);
				
				fileSystem.Disk().Read(this.buffer, 0, this.header.nodeSize);
			}

			// The node is parsed from the shared buffer right away, before the next read
			// overwrites it.
			node = new BTreeNode(fileSystem, nodeIndex, this.buffer, 0, this.header.nodeSize);
			this.nodeCache.Add(node);
			
			if (this.nodeCache.Count > 65535)
			{
				this.nodeCache.RemoveAt(0);
			}
			return node;
		}
	}
}
