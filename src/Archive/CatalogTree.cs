/*
 * Reads catalog B-tree nodes from the catalog file's extents and keeps recently used nodes in a
 * cache. The constructor parses the header from the start of the first extent. GetNode maps a node
 * index to a disk offset, reads nodeSize bytes into one shared buffer and wraps them in a
 * TreeNode.
 */
using System.Collections.Generic;
using System.IO;
using Adapters;
using App.Records;
using Core;

namespace Archive {
  public class CatalogTree {
    private const int MaxCachedNodes = 65535;
    private HfsPartition partition;
    private byte[] nodeBuffer;
    private ExtentSet extents;
    private List<TreeNode> nodeCache = new List<TreeNode>();
    public BTreeHeader Header;

    public CatalogTree(DiskStream disk, HfsPartition owner) {
      partition = owner;
      extents = owner.VolumeHeader.catalogFileExtents;
      long headerOffset = owner.ToAbsoluteOffset(extents.Extents[0].StartBlock);
      disk.Seek(headerOffset);
      // 4096 bytes are read before the node size is known; after parsing, the buffer is resized to
      // exactly one node for later reads.
      nodeBuffer = new byte[4096];
      disk.Read(nodeBuffer, 0, nodeBuffer.Length);
      int offset = 0;
      new NodeDescriptor(nodeBuffer, offset);
      offset += 14;
      Header = new BTreeHeader(nodeBuffer, offset);
      // A node smaller than its own 14-byte descriptor cannot be parsed, so such a header is
      // rejected.
      if (Header.nodeSize < NodeDescriptor.Size) {
        throw new InvalidDataException();
      }
      nodeBuffer = new byte[Header.nodeSize];
    }

    public TreeNode GetNode(int index) {
      TreeNode node;
      // On a cache hit the node moves to the end of the list, so index 0 holds the least recently
      // used node, which is the one evicted once more than 65535 nodes are held.
      if ((node = nodeCache.Find((TreeNode cached) => cached.nodeIndex == index)) != null) {
        nodeCache.Remove(node);
        nodeCache.Add(node);
        return node;
      }
      lock (partition.Disk()) {
        long position = 0L;
        // Maps the node index to a byte offset inside the catalog's three extents. If the offset
        // lies beyond all three, the position stays 0 and the node can't be read.
        long remaining = (long)index * (long)Header.nodeSize;
        long extentLength = 0L;
        ExtentSet set = extents;
        // Example: with 512-byte nodes and blocks and extents (start 10, 4 blocks) and (start 40,
        // 2 blocks), index 5 gives 2560 bytes. The first extent covers 2048, leaving 512, which
        // falls inside the second extent at ToAbsoluteOffset(40) + 512.
        for (int k = 0; k < 3; k++) {
          Extent extent = set.Extents[k];
          extentLength = extent.BlockCount * partition.VolumeHeader.allocationBlockSize;
          if (extentLength > remaining) {
            position = partition.ToAbsoluteOffset(extent.StartBlock) + remaining;
            break;
          }
          remaining -= extentLength;
        }
        if (position == 0L) {
          throw new InvalidDataException();
        }
        partition.Disk().Seek(position);
        partition.Disk().Read(nodeBuffer, 0, Header.nodeSize);
      }
      node = new TreeNode(partition, index, nodeBuffer, 0, Header.nodeSize);
      nodeCache.Add(node);
      if (nodeCache.Count > 65535) {
        nodeCache.RemoveAt(0);
      }
      return node;
    }
  }
}
