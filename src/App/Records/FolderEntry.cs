/*
 * Decodes the 68-byte folder record, starting after the record type, into the folder's id in
 * StartCluster, its dates and two 16-byte Finder blocks parsed with FolderInfo2 and FileInfo2.
 * Depth is the read cursor, and the last 16 bytes are skipped so that it ends at start + 68.
 */
using System;
using Archive;
using Core;

namespace App.Records {
  public class FolderEntry : CatalogEntry {
    public FolderEntry(FileSystemBase fileSystem, byte[] buffer, int start)
        : base(fileSystem) {
      Depth = start;
      Extra = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      Size = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      StartCluster = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      Created = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth)));
      Depth += 4;
      Modified = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth)));
      Depth += 4;
      Checksum = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      folderInfo = new FolderInfo2(buffer, Depth);
      Depth += 16;
      fileInfo = new FileInfo2(buffer, Depth);
      Depth += 16;
      Depth += 16;
    }
  }
}
