/*
 * Decodes a folder's 16-byte Finder display block: a rectangle as four signed 16-bit values in the
 * order left, top, right, bottom, then 16-bit flags, a signed location pair and a reserved 16-bit
 * value. WriteFileProperties prints the location as one pair and the bounds as two corner pairs
 * built from these fields.
 */
using System;
using App.Forms;
using Core;

namespace Archive {
  public class FolderInfo2 {
    public const int Size = 16;

    public DirectoryBase.DiskGeometry bounds;

    public ushort finderFlags;

    public DirectoryBase.ExtentPair location;

    public ushort reserved;

    public FolderInfo2(byte[] buffer, int start) {
      int offset = start;
      bounds.Left = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      bounds.Top = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      bounds.Right = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      bounds.Bottom = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      finderFlags = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      location.Width = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      location.Height = (short)Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
      reserved = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset += 2;
    }
  }
}
