/*
 * Decodes the 14-byte header that opens every B-tree node: forward and backward links, node kind,
 * height and record count. The kind byte is cast through sbyte, so 255 becomes -1 before
 * conversion to EntryKind; the last two bytes are not read.
 */
using System;
using App.Forms;
using Core;

namespace Archive {
  public class NodeDescriptor {
    public const int Size = 14;
    public uint forwardLink;
    public uint backwardLink;
    public DirectoryBase.EntryKind kind;
    public byte height;
    public int recordCount;

    public NodeDescriptor(byte[] buffer, int start) {
      int offset = start;
      forwardLink = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      backwardLink = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      kind = (DirectoryBase.EntryKind)(sbyte)buffer[offset++];
      height = buffer[offset++];
      recordCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
    }
  }
}
