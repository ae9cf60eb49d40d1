/*
 * Recognizes Windows icon files, estimates their length from the directory entries, and renders
 * every distinct icon size side by side as a preview. Detect validates the 6-byte header and each
 * 16-byte directory entry against plausible ranges. Carve takes the end of the image with the
 * largest data offset as the file size. Extract builds one bitmap from the icons the framework can
 * decode.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FormatHandlers
{
  public class IconFormatHandler : Carver
  {
    public IconFormatHandler()
    {
      Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1040(), StringTable.CachedText1216()));
    }

    // determine the type of file
    public override FormatDefinition Detect(byte[] bytes, DiskStream dataSource, long position)
    {
      FormatDefinition matchedSignature = null;
      // Reserved word 0 and type 1 open the header; byte 5 must be zero so the entry count fits in
      // byte 4.
      if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0x01 && bytes[3] == 0x00 && bytes[5] == 0x00)
      {
        int count = bytes[4];
        if (count == 0 || count > 32) // doublecheck
          return null;
        int idx = 6;
        for (int x = 0; x < count; x++)
        {
          byte w = bytes[idx++];
          byte h = bytes[idx++];
          byte cols = bytes[idx++];
          idx++; // skip reserved
          // Skips the two-byte colour-planes field that precedes the bit count.
          idx += 2;
          ushort bpp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, idx));
          idx += 2;
          uint image_size = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, idx));
          idx += 4;
          uint offset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, idx));
          idx += 4;

          // some more doublechecks
          if (bpp != 32 && bpp != 24 && bpp != 16 && bpp != 8 && bpp != 4 && bpp != 2 && bpp != 1 && bpp != 0)
            return null;
          if (image_size > 1048576) // no image should be more than 1MB
            return null;
          if (image_size < 128)
            return null;
          if (offset > 2097152)
            return null;
          if (offset < 16)
            return null;

          // When the data offset lands inside the sample, the 32-bit value there must be 40, the
          // size that opens a BITMAPINFOHEADER.
          if ((long)offset < (bytes.Length - 8) && Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, (int)offset)) != 40)
            return null;
        }
        matchedSignature = Formats()[0];
      }
      return matchedSignature;
    }

    /// <summary>
    /// Its Matches method serves as the predicate for List.Find over the sizes collected in
    /// Extract.
    /// </summary>
    private sealed class IconSize
    {
      public byte Width;
      public byte Height;

      public bool Matches(Size match)
      {
        return match.Width == Width && match.Height == Height;
      }
    }

    public override void Extract(Stream stream, ref Image img, ref string strPreview, ref ExtractStatus group, MetadataSink info, bool includeDetails)
    {
      IconSize icon = new IconSize();

      img = null;
      group = ExtractStatus.None;

      // read ICONDIR struct
      byte[] header = new byte[32];
      stream.Read(header, 0, 6);
      ushort count = Utilities.ToLittleEndian16(BitConverter.ToUInt16(header, 4));
      info.Add3(Localizer.Translate(StringTable.CachedText1217()), count.ToString());

      // read ICONDIRENTRY structs
      List<Size> unique = new List<Size>();
      int maxW = 0;
      int maxH = 0;
      for (int x = 0; x < count; x++)
      {
        stream.Read(header, 0, 16);
        icon.Width = header[0];
        icon.Height = header[1];
        // Entries with a width or height byte of 0 are neither listed nor drawn.
        if (icon.Width == 0 || icon.Height == 0)
          continue;

        // check for duplicates (sizes)
        Size newSize = new Size((int)icon.Width, (int)icon.Height);
        // List.Find returns an empty Size when nothing matches; since zero sizes are skipped
        // above, Empty here means the size is new.
        Size found = unique.Find(icon.Matches);

        if (found.IsEmpty)
          unique.Add(newSize);

        if (icon.Width > maxW)
          maxW = icon.Width;
        if (icon.Height > maxH)
          maxH = icon.Height;
      }

      int fullWidth = 0;
      foreach (Size s in unique)
        fullWidth += s.Width;

      if (unique.Count == 0)
        return;

      // Sizes are drawn left to right with a 1-pixel gap, e.g. 16, 32 and 48 give 16+32+48+2 = 98
      // by 48 pixels.
      img = new Bitmap(fullWidth + unique.Count - 1, maxH, PixelFormat.Format32bppArgb);

      // now try to load the icons
      int x2 = 0;
      foreach (Size s in unique)
      {
        try
        {
          // Each size reloads the icon from the start; if the requested size is rejected, the
          // default icon is used, and any drawing failure leaves that slot blank while x2 still
          // advances.
          stream.Seek(0, SeekOrigin.Begin);

          Icon icon2 = null;
          try
          {
            icon2 = new Icon(stream, s);
          }
          catch { }
          if (icon2 == null)
            icon2 = new Icon(stream);
          Graphics graphics = Graphics.FromImage(img);
          graphics.DrawImage(icon2.ToBitmap(), x2, 0);
        }
        catch
        {
        }
        x2 += s.Width + 1;
      }
    }

    public override void Carve(DiskStream dataSource, RecordSnapshot fileInfo)
    {
      // get the size; err, approximate
      fileInfo.FileSize = 0;
      dataSource.Seek(fileInfo.Id);
      dataSource.Read(SharedBuffer, 0, dataSource.SectorSize());
      int count = SharedBuffer[4];

      // Only 1 to 10 entries are accepted here, fewer than Detect's 32; otherwise the size stays
      // 0.
      if (count == 0 || count > 10)
        return;

      // read ICONDIRENTRY structs
      int idx = 6;
      uint max_right = 0;
      for (int x = 0; x < count; x++)
      {
        byte w = SharedBuffer[idx++];
        byte h = SharedBuffer[idx++];
        byte cols = SharedBuffer[idx++];
        idx++; // skip reserved
        idx += 2;
        idx += 2;
        uint image_size = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, idx));
        idx += 4;
        uint offset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, idx));
        idx += 4;
        // The size is offset plus image size of the entry with the largest offset, e.g. entries at
        // 22 (744 bytes) and 766 (2216 bytes) give 2982.
        if (offset > max_right)
        {
          max_right = offset;
          fileInfo.FileSize = max_right + image_size;
        }
      }
    }
  }
}
