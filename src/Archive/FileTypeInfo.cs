/*
 * Decodes the 16-byte block that follows a file record's first two bytes. It holds two 4-character
 * ASCII codes, each with one table string replaced by another, then 16-bit flags, a signed 16-bit
 * location pair and a 16-bit folder value. FileEntry2 moves its cursor 16 bytes past it.
 */
using System;
using System.Text;
using App.Forms;
using App.Resources;
using Core;

namespace Archive {
  public class FileTypeInfo {
    private string fileType;
    private string creator;
    private ushort finderFlags;
    private ushort folder;
    private DirectoryBase.ExtentPair location;
    public const int Size = 16;

    public FileTypeInfo(byte[] buffer, int start) {
      int offset = start;
      fileType = Encoding.ASCII.GetString(buffer, offset, 4).Replace(StringTable.CachedText22(), StringTable.CachedText15());
      offset += 4;
      creator = Encoding.ASCII.GetString(buffer, offset, 4).Replace(StringTable.CachedText22(), StringTable.CachedText15());
      offset += 4;
      finderFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      location.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      location.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      folder = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
    }
  }
}
