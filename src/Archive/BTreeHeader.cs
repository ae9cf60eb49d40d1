/*
 * Decodes the catalog B-tree header record, which CatalogTree reads right after the 14-byte
 * descriptor at the start of the catalog, and lists its values through FillProperties. Nine fields
 * are read in order, 30 bytes in all: depth, root node, record count, first and last leaf, node
 * size, maximum key length, total nodes and free nodes. Only rootNode, nodeSize and totalNodeCount
 * are public; they drive the root lookup, the size of each node read and the node count that
 * HfsPartition reports.
 */
using System;
using App.Resources;
using Core;

namespace Archive {
  public class BTreeHeader {
    private int treeDepth;
    public uint rootNode;
    private uint recordCount;
    private uint firstLeafNode;
    private uint lastLeafNode;
    public int nodeSize;
    private int maxKeyLength;
    public int totalNodeCount;
    private long freeNodeCount;

    public BTreeHeader(byte[] buffer, int start) {
      int offset = start;
      treeDepth = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      rootNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      recordCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      firstLeafNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      lastLeafNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      nodeSize = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      maxKeyLength = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      totalNodeCount = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      // A stored count above int.MaxValue turns negative after the cast and is clamped to 0, so
      // the count is never negative.
      if (totalNodeCount < 0) {
        totalNodeCount = 0;
      }
      freeNodeCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
    }

    public void FillProperties(MetadataSink sink) {
      sink.Add4(StringTable.TreeDepthText(), (long)treeDepth, true);
      sink.Add4(StringTable.RootNodeText(), (long)rootNode, true);
      sink.Add4(StringTable.RecordCountText(), (long)recordCount, true);
      sink.Add4(StringTable.FirstLeafNodeText(), (long)firstLeafNode, true);
      sink.Add4(StringTable.LastLeafNodeText(), (long)lastLeafNode, true);
      sink.Add4(StringTable.NodeSizeText(), (long)nodeSize, true);
      sink.Add4(StringTable.MaxKeyLengthText(), (long)maxKeyLength, true);
      sink.Add4(StringTable.TotalNodesText(), (long)totalNodeCount, true);
      sink.Add4(StringTable.FreeNodesText(), freeNodeCount, true);
    }
  }
}
