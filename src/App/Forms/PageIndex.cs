/*
 * Builds a file record by parsing a 64-byte header from the volume's disk. It then collects the
 * file's page numbers from ten direct slots, a single indirect sector and a double indirect
 * sector, in that order. Serialize writes the inherited fields, then the item count and the
 * collected page list, into a MetadataSink.
 */
using System.Windows.Forms;

using Archive;
using Core;
using Recovery.Volumes;
using App.Resources;

namespace App.Forms
{
  public class PageIndex : FileRecord
  {
    public const int HeaderSize = 64;

    public int ItemCount;

    /// <summary>
    /// Filled by the constructor in file order: direct slots first, then single indirect entries,
    /// then double indirect entries.
    /// </summary>
    public System.Collections.Generic.List <int> PageNumbers
      = new System.Collections.Generic.List <int> ();

    public PageIndex (int size, RecordVolume volume)
    {
      Size = size;

      byte [] header = new byte [64];
      // Reads from the disk's current position; the constructor does no seek before this, so the
      // caller must have positioned the disk at the header.
      volume.Disk ().Read (header, 0, header.Length);
      int offset = 0;

      Mode = Utilities.ReadUInt16Ordered (header, offset, volume.ByteOrder);
      offset += 2;

      ItemCount = Utilities.ReadUInt16Ordered (header, offset, volume.ByteOrder);
      offset += 2;

      Uid = Utilities.ReadUInt16Ordered (header, offset, volume.ByteOrder);
      offset += 2;

      Gid = Utilities.ReadUInt16Ordered (header, offset, volume.ByteOrder);
      offset += 2;

      CompressedSize = Utilities.ReadUInt32Ordered (header, offset, volume.ByteOrder);
      offset += 4;

      int page,
          block;

      // Ten 3-byte slots cover header bytes 12 to 41; a zero slot is skipped rather than ending
      // the list, so later nonzero slots still count.
      for (int i = 0; i < 10; i++)
      {
        page = Utilities.ReadUInt24Ordered (header, offset, volume.ByteOrder);
        offset += 3;

        if (page != 0)
        {
          PageNumbers.Add (page);
        }
      }

      block = Utilities.ReadUInt24Ordered (header, offset, volume.ByteOrder);
      offset += 3;

      if (block != 0)
      {
        byte [] blockData = new byte [volume.SectorSize];
        // Sector addresses are relative to the volume start, so block 5 with 512-byte sectors is
        // read at Offset() + 2560.
        volume.Disk ().Seek (volume.Offset () + block * volume.SectorSize);
        volume.Disk ().Read (blockData, 0, blockData.Length);

        // Each sector holds SectorSize / 4 entries, 128 for 512-byte sectors; the first zero or
        // negative entry ends the list.
        for (int index = 0; index < blockData.Length / 4; index++)
        {
          page = (int)Utilities.ReadUInt32Ordered (blockData, index * 4, volume.ByteOrder);
          if (page <= 0)
          {
            break;
          }

          PageNumbers.Add (page);
        }
      }

      block = Utilities.ReadUInt24Ordered (header, offset, volume.ByteOrder);
      offset += 3;

      if (block != 0)
      {
        byte [] indirectData = new byte [volume.SectorSize];
        volume.Disk ().Seek (volume.Offset () + block * volume.SectorSize);
        volume.Disk ().Read (indirectData, 0, indirectData.Length);

        // Every entry here names another sector of 4-byte page numbers, which is read and scanned
        // with the same stop rule.
        for (int i = 0; i < indirectData.Length / 4; i++)
        {
          int indirectBlock = (int)Utilities.ReadUInt32Ordered (indirectData, i * 4, volume.ByteOrder);
          if (indirectBlock <= 0)
          {
            break;
          }

          byte [] pageData = new byte [volume.SectorSize];
          volume.Disk ().Seek (volume.Offset () + indirectBlock * volume.SectorSize);
          volume.Disk ().Read (pageData, 0, pageData.Length);

          for (int j = 0; j < pageData.Length / 4; j++)
          {
            page = (int)Utilities.ReadUInt32Ordered (pageData, j * 4, volume.ByteOrder);
            if (page <= 0)
            {
              break;
            }

            PageNumbers.Add (page);
          }
        }
      }

      block = Utilities.ReadUInt24Ordered (header, offset, volume.ByteOrder);
      offset += 3;

      // A triple indirect block is only reported in the log; its pages are not added.
      if (block != 0)
      {
        Utilities.WriteLog (StringTable.TripleIndirectBlockMessage ());
      }

      // Skips byte 51, so the three timestamps land at 52, 56 and 60 and end exactly at the
      // header's 64 bytes.
      offset++;

      Accessed = UnixFileBase.FromUnixTime (Utilities.ReadUInt32Ordered (header, offset, volume.ByteOrder));
      offset += 4;

      Changed = UnixFileBase.FromUnixTime (Utilities.ReadUInt32Ordered (header, offset, volume.ByteOrder));
      offset += 4;

      Modified = UnixFileBase.FromUnixTime (Utilities.ReadUInt32Ordered (header, offset, volume.ByteOrder));
      offset += 4;
    }

    public static void Serialize (PageIndex index, MetadataSink sink)
    {
      FileRecord.WriteFields (index, sink);

      sink.Add4 (StringTable.ItemCountLabel (), index.ItemCount, true);
      sink.Add3 (StringTable.PageNumbersLabel (), string.Join (StringTable.ListSeparator (), index.PageNumbers));
    }
  }
}
