/*
 * Decodes a 16-byte thread block: 8 skipped bytes, a 16-bit record type, 2 skipped bytes and a
 * 32-bit parent id; FileEntry2 reads it 54 bytes into its record.
 */
using System;
using Core;

namespace Archive {
  public class ThreadRecord {
    public ushort recordType;
    public int parentId;
    public const int Size = 16;

    public ThreadRecord(byte[] buffer, int start) {
      int offset = start;
      offset += 8;
      recordType = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      offset += 2;
      parentId = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
    }
  }
}
