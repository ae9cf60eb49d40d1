/*
 * Decodes the 96-byte file record of the catalog, starting at the byte after the record type, into
 * dates, size, identifiers and the data and resource fork extents. The inherited Depth field
 * serves as the read cursor and ends 96 bytes past start, the size CatalogRecord checks before
 * calling.
 */
using System;
using Archive;
using Core;

namespace App.Records {

  public class FileEntry2 : CatalogEntry {
    public FileTypeInfo fileTypeInfo;
    public ThreadRecord threadRecord;
    public int extentsOffset;
    public ExtentSet dataFork;
    public ExtentSet resourceFork;
    public FileEntry2(FileSystemBase fileSystem, byte[] buffer, int start)
        : base(fileSystem) {
      Depth = start;
      Extra = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      fileTypeInfo = new FileTypeInfo(buffer, Depth);
      Depth += 16;
      StartCluster = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      FileSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      uint resourceLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      // When the first length is 0 but the resource length is not, FileSize takes the resource
      // length. This matches Visible's fallback to the resource fork, so Extract caps its copy at
      // the length of the fork it actually copies.
      if (FileSize == 0L && resourceLength > 0) {
        FileSize = resourceLength;
      }
      Created = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth)));
      Depth += 4;
      Modified = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth)));
      Depth += 4;
      Checksum = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, Depth));
      Depth += 4;
      threadRecord = new ThreadRecord(buffer, Depth);
      Depth += 16;
      extentsOffset = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, Depth));
      Depth += 2;
      dataFork = new ExtentSet(buffer, Depth);
      Depth += 12;
      resourceFork = new ExtentSet(buffer, Depth);
      Depth += 12;
    }

    /// <summary>
    /// Hides the base member with new. It yields the data fork unless the data fork's three extents
    /// hold no blocks; for example, data counts 0, 0, 0 and resource counts 4, 0, 0 select the
    /// resource fork.
    /// </summary>
    public new ExtentSet Visible {
      get {
        if (dataFork.GetTotalBlocks() == 0L) {
          return resourceFork;
        }
        return dataFork;
      }
    }
  }
}
