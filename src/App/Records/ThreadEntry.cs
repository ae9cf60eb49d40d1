/*
 * Decodes a thread record: after 8 skipped bytes, a 4-byte id goes into Hash and the name that
 * follows goes into Text.
 */
using System;
using App.Forms;
using Core;

namespace App.Records {
  public class ThreadEntry : DirectoryBase.NameRecord {
    public ThreadEntry(FileSystemBase fileSystem, byte[] buffer, int start) {
      int offset = start;
      offset += 8;
      Hash = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      Text = CatalogRecord.ReadPascalString(buffer, offset);
    }
  }
}
