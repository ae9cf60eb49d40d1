/*
 * Decodes an archive file header from a byte buffer in one of two layouts chosen by the volume's
 * Strategy, reading every multi-byte field in the volume's byte order. Strategy 0 reads a sparse
 * layout with large skipped regions and a trailer in the buffer's last 8 bytes. Any other strategy
 * reads a packed 49-byte layout from the start. WriteTo then emits a fixed set of the parsed
 * fields to a MetadataSink, so fields that one layout does not set are written as 0.
 */
using System;
using System.Text;
using System.Windows.Forms;

using Core;
using Recovery.Volumes;
using App.Forms;
using Adapters;
using App.Resources;

namespace Archive
{
  public class FileHeader
  {
    public string FirstCode;
    public string SecondCode;
    public int PayloadSize;
    public int LeadingSize;
    public int RecordCount;
    public int EndOffset;
    public int FieldWidth;
    public int FieldCount;
    public DateTime Created;
    public int IndexOffset;
    public int Kind;
    public int Revision;
    public int Mode;
    public int Variant;
    public int HeaderBytes;
    public int SlotCount;
    public int DataLength;
    public int Spacing;
    public int Marker;
    public int FlagA;
    public int FlagB;
    public int FlagC;

    public FileHeader (byte[] data, RecordVolume volume)
    {
      int offset = 0;

      if (volume.Strategy == 0)
      {
        LeadingSize = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;
        EndOffset = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;
        // Derived rather than stored: an EndOffset of 1000 with a LeadingSize of 100 gives 1000 -
        // 100 - 2 = 898.
        PayloadSize = EndOffset - LeadingSize - 2;

        Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        // The skipped region doubles with 1024-byte sectors, moving every following field 200
        // bytes later.
        offset += (volume.SectorSize == 1024 ? 400 : 200);

        Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        offset += 200;

        offset++;
        offset++;

        // With 512-byte sectors the offset reaches 412 here, which places Kind at 412, Created at
        // 414 and the two codes at 432.
        Kind = data [offset++];

        Revision = data [offset++];

        Created = UnixFileBase.FromUnixTime (Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder));
        offset += 4;

        DataLength = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        Spacing = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        offset += 8;

        // Each code is 6 ASCII bytes passed through a string-table replacement and then through
        // file-name sanitizing.
        FirstCode = Utilities.SanitizeFileName (Encoding.ASCII.GetString (data, offset, 6).Replace (StringTable.CachedText22 (), StringTable.CachedText15 ()));
        offset += 6;

        SecondCode = Utilities.SanitizeFileName (Encoding.ASCII.GetString (data, offset, 6).Replace (StringTable.CachedText22 (), StringTable.CachedText15 ()));
        offset += 6;

        Mode = data [offset++];

        // The trailer is read relative to the buffer's end, so data must span the full header for
        // IndexOffset and Variant to be found.
        offset = data.Length - 8;

        IndexOffset = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        Variant = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        // Variant 1 expects 512-byte sectors and Variant 2 expects 1024; any other value leaves 0,
        // which never matches, so it is always logged. Parsing continues after a mismatch.
        int expectedSectorSize = 0;
        if (Variant == 1)
        {
          expectedSectorSize = 512;
        }
        else if (Variant == 2)
        {
          expectedSectorSize = 1024;
        }
        if (expectedSectorSize != volume.SectorSize)
        {
          Utilities.WriteLog (StringTable.SectorSizeMismatchMessage ());
        }
      }
      else
      {
        // Packed layout: the codes sit at bytes 0 to 11, PayloadSize is read directly at 12, and
        // the single-byte Kind, Revision, Mode and Variant sit at 30 to 33.
        FirstCode = Utilities.SanitizeFileName (Encoding.ASCII.GetString (data, offset, 6).Replace (StringTable.CachedText22 (), StringTable.CachedText15 ()));
        offset += 6;

        SecondCode = Utilities.SanitizeFileName (Encoding.ASCII.GetString (data, offset, 6).Replace (StringTable.CachedText22 (), StringTable.CachedText15 ()));
        offset += 6;

        PayloadSize = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        RecordCount = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        EndOffset = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        FieldWidth = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        FieldCount = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        Created = UnixFileBase.FromUnixTime (Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder));
        offset += 4;

        Kind = data [offset++];

        Revision = data [offset++];

        Mode = data [offset++];

        Variant = data [offset++];

        HeaderBytes = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        SlotCount = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        DataLength = (int)Utilities.ReadUInt32Ordered (data, offset, volume.ByteOrder);
        offset += 4;

        Spacing = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        Marker = Utilities.ReadUInt16Ordered (data, offset, volume.ByteOrder);
        offset += 2;

        // The three flag bytes end the layout at byte 49, the minimum buffer length for this
        // branch.
        FlagA = data [offset++];
        FlagB = data [offset++];
        FlagC = data [offset++];
      }
    }

    public void WriteTo (MetadataSink sink)
    {
      // Writes 14 labelled values; under Strategy 0, RecordCount, FieldWidth, FlagB and Marker are
      // never assigned and appear as 0.
      sink.Add3 (StringTable.FirstCodeLabel (), FirstCode);
      sink.Add3 (StringTable.SecondCodeLabel (), SecondCode);
      sink.Add3 (StringTable.CreatedLabel (), Created.ToString ());
      sink.Add4 (StringTable.PayloadSizeLabel (), PayloadSize, true);
      sink.Add4 (StringTable.RecordCountLabel (), RecordCount, true);
      sink.Add4 (StringTable.FieldWidthLabel (), FieldWidth, true);
      sink.Add4 (StringTable.FlagBLabel (), FlagB, true);
      sink.Add4 (StringTable.KindLabel (), Kind, true);
      sink.Add4 (StringTable.RevisionLabel (), Revision, true);
      sink.Add4 (StringTable.ModeLabel (), Mode, true);
      sink.Add4 (StringTable.VariantLabel (), Variant, true);
      sink.Add4 (StringTable.DataLengthLabel (), DataLength, true);
      sink.Add4 (StringTable.SpacingLabel (), Spacing, true);
      sink.Add4 (StringTable.MarkerLabel (), Marker, true);
    }
  }
}
