/*
 * Decodes one fixed-size record entry from the start of a byte buffer, reading multi-byte fields
 * in the volume's byte order.
 */
using System.Windows.Forms;

using Core;
using Recovery.Volumes;

namespace Archive
{
  public class RecordEntry
  {
    public int StartPosition;
    public int EndPosition;
    public int Width;
    public int Height;
    public int Kind;
    public int Level;
    public int Left;
    public int Top;

    public int Depth;

    public int Tag;

    /// <summary>
    /// Reads 21 bytes: two 4-byte positions, two 2-byte sizes, the Kind and Level bytes, the three
    /// 2-byte values Left, Top and Depth, then the Tag byte at offset 20. Bytes past that are
    /// ignored.
    /// </summary>
    public RecordEntry (byte[] data, RecordVolume volume)
    {
      int offset = 0;

      StartPosition = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
      offset += 4;

      EndPosition = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
      offset += 4;

      Width = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
      offset += 2;

      Height = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
      offset += 2;

      Kind = data [offset++];

      Level = data [offset++];

      Left = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
      offset += 2;

      Top = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
      offset += 2;

      Depth = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
      offset += 2;

      Tag = data [offset++];
    }
  }
}
