/*
 * Decodes a 16-byte block that FolderEntry reads as its second Finder block: a signed 16-bit
 * location pair, 4 skipped bytes, 16-bit flags, 2 skipped bytes and a 32-bit file id, which
 * WriteFileProperties shows.
 */
using System;
using App.Forms;
using Core;

namespace Archive {
  public class FileInfo2 {
    public const int Size = 16;

    public DirectoryBase.ExtentPair location;

    public ushort finderFlags;

    public int fileId;

    public FileInfo2(byte[] buffer, int start) {
      int offset = start;
      location.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      location.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      offset += 4;
      finderFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      offset += 2;
      fileId = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
    }
  }
}
