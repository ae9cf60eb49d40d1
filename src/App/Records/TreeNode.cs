/*
 * Parses one catalog B-tree node from nodeSize bytes: the 14-byte descriptor first, then each
 * record through CatalogRecord, treated as index records when the node kind is None.
 */
using System;
using App.Forms;
using Archive;
using Core;

namespace App.Records {
  public class TreeNode : DirectoryBase.DirectoryNode {
    public NodeDescriptor descriptor;
    public int nodeIndex;

    public TreeNode(FileSystemBase fileSystem, int index, byte[] buffer, int start, int nodeSize) {
      nodeIndex = index;
      int offset = start;
      descriptor = new NodeDescriptor(buffer, offset);
      offset += 14;
      if (descriptor.kind == DirectoryBase.EntryKind.Directory || descriptor.kind == DirectoryBase.EntryKind.Regular) {
        blocks = new CatalogRecord[0];
        return;
      }
      // Rejects implausible record counts: for 512-byte nodes, 86 records need 516 bytes, so the
      // node gets an empty array.
      if (descriptor.recordCount * 6 > nodeSize) {
        blocks = new CatalogRecord[0];
        return;
      }
      blocks = new CatalogRecord[descriptor.recordCount];
      for (int i = 0; i < descriptor.recordCount; i++) {
        // Record offsets are stored backward from the node's end: with nodeSize 512, record 0's
        // offset is at bytes 510-511 and record 1's at 508-509. Offsets outside 14 to nodeSize - 1
        // leave a null slot.
        int recordOffset = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, start + nodeSize - (i + 1) * 2));
        if (recordOffset >= 14 && recordOffset < nodeSize) {
          blocks[i] = new CatalogRecord(fileSystem, index, buffer, start + recordOffset, descriptor.kind == DirectoryBase.EntryKind.None);
        }
      }
    }

    public override DirectoryBase.EntryKind Read() {
      return descriptor.kind;
    }
  }
}
