/*
 * Identifies gzip data in a scanned disk stream and sorts it into one of six format definitions by
 * peeking at the decompressed start. Detect checks the fixed gzip header and, when a DiskStream is
 * supplied, hands off to MatchContent, which decompresses up to 4096 bytes into the inherited
 * SharedBuffer and tests them. Carve finds the compressed length by decompressing from the
 * record's start until the data ends or 20 seconds pass. Extract shows the decompressed head as
 * text. Every Formats()[n] below depends on the order of the constructor's Add calls.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FormatHandlers
{
  public class GzipFormatHandler : Carver
  {
    public GzipFormatHandler()
    {
      // Index 0 is the plain fallback entry that Detect, MatchContent and the log messages use, so
      // reordering these Adds shifts every index below.
      Formats().Add(new FormatDefinition(this, FormatType.Other, false, StringTable.CachedText930(), StringTable.CachedText1200()));
      Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1107(), StringTable.CachedText1201()));
      Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1107(), StringTable.CachedText1202()));
      Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1040(), StringTable.CachedText1203()));
      Formats().Add(new FormatDefinition(this, FormatType.Other, false, StringTable.CachedText930(), StringTable.CachedText1204()));
      Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1040(), StringTable.CachedText1002()));
    }

    // determine the type of gzip file
    public override FormatDefinition Detect(byte[] bytes, DiskStream dataSource, long position)
    {
      FormatDefinition matchedSignature = null;

      // Bytes 0 to 2 are the gzip magic plus the deflate method byte.
      if (bytes[0] == 0x1F && bytes[1] == 0x8B && bytes[2] == 0x08)
      { // if gzip file

        // Rejects the candidate when both marker strings occur in the first 512 bytes; because the
        // test is > 0, a hit at offset 0 does not count.
        if (Utilities.IndexOfAscii(bytes, StringTable.CachedText1205(), 0, 512) > 0 && Utilities.IndexOfAscii(bytes, StringTable.CachedText1206(), 0, 512) > 0)
          return null;

        // Byte 8 is the gzip extra-flags field and byte 9 the operating-system field; only flags
        // 0, 2 or 4 and OS codes 0 to 13 or 255 pass, anything else leaves the result null.
        if (bytes[8] == 0x00 || bytes[8] == 0x02 || bytes[8] == 0x04)
          if (bytes[9] <= 13 || bytes[9] == 255)
          {
            if (dataSource != null)
              matchedSignature = MatchContent(dataSource, position);
            else
              // just pick the standard gzip handler
              matchedSignature = Formats()[0];
          }
      }
      return matchedSignature;
    }

    public FormatDefinition MatchContent(DiskStream dataSource, long position)
    {
      FormatDefinition matchedSignature = null;
      try
      {
        SliceStream gzipDataSource = new SliceStream(dataSource, position);
        int count = 0;
        // leaveOpen is true, so disposing the decompressor does not close the slice.
        using (GZipStream gzipStream = new GZipStream(gzipDataSource, CompressionMode.Decompress, true))
        {
          count = gzipStream.Read(SharedBuffer, 0, 4096);
        }

        // Fewer than 513 decompressed bytes, or a decompression error caught below, fall through
        // to Formats()[0].
        if (count > 512)
        {
          // Offset 257 holds the tar header magic, so a compressed tar archive selects entry 4;
          // the next test matches fixed bytes at offsets 0-1 and 40-43 and selects the Pictures
          // entry 3.
          if (SharedBuffer[257] == 0x75 && SharedBuffer[258] == 0x73 && SharedBuffer[259] == 0x74 && SharedBuffer[260] == 0x61 && SharedBuffer[261] == 0x72)
            matchedSignature = Formats()[4];
          else if (SharedBuffer[0] == 0x01 && SharedBuffer[1] == 0x00 && SharedBuffer[40] == 0x20 && SharedBuffer[41] == 0x45 && SharedBuffer[42] == 0x4D && SharedBuffer[43] == 0x46)
            matchedSignature = Formats()[3];
          else
          {
            // The text tests run in order, so a buffer containing both strings picks entry 1 over
            // entry 2, while entry 5 needs its string at the very start.
            string decompressed = Encoding.ASCII.GetString(SharedBuffer, 0, count);
            if (decompressed.Contains(StringTable.CachedText1207()))
              matchedSignature = Formats()[1];
            else if (decompressed.Contains(StringTable.CachedText1208()))
              matchedSignature = Formats()[2];
            else if (decompressed.StartsWith(StringTable.CachedText1209()))
              matchedSignature = Formats()[5];
          }
        }
      }
      catch (Exception ex)
      {
        Utilities.WriteLog(string.Format(StringTable.CachedText1210(), Formats()[0].Name(), ex.Message));
      }

      if (matchedSignature == null)
        matchedSignature = Formats()[0];

      return matchedSignature;
    }

    // get the size of the file
    public override void Carve(DiskStream dataSource, RecordSnapshot fileInfo)
    {
      try
      {
        // fileInfo.Id serves as the record's start offset on the disk.
        SliceStream gzipDataSource = new SliceStream(dataSource, fileInfo.Id);
        int count = 0;
        bool isFirstRead = true;
        fileInfo.FileSize = 0;
        int bufSize = 4096;
        long startTime = Environment.TickCount;

        using (GZipStream gzipStream = new GZipStream(gzipDataSource, CompressionMode.Decompress))
        {
          do
          {
            // Only the first block is inspected; later reads just drive the decompressor forward
            // through SharedBuffer.
            count = gzipStream.Read(SharedBuffer, 0, bufSize);

            if (isFirstRead && count > 512 && SharedBuffer[257] == 0x75 && SharedBuffer[258] == 0x73 && SharedBuffer[259] == 0x74 && SharedBuffer[260] == 0x61 && SharedBuffer[261] == 0x72)
            {
              // it's a tar archive; try to get the original file name
              string strTest = Encoding.ASCII.GetString(SharedBuffer, 0, 100);
              // The tar name field is cut at the first occurrence of this string, and pos > 0
              // keeps the name non-empty.
              int pos = strTest.IndexOf(StringTable.CachedText22());
              if (pos > 0 && pos < strTest.Length)
              {
                strTest = strTest.Substring(0, pos).Replace(StringTable.CachedText43(), StringTable.CachedText15());
                if (strTest.Length > 0)
                  fileInfo.Name = strTest;
              }
            }
            isFirstRead = false;
            // Once the owning record is no longer preferred, the size is reset to 0 and this
            // candidate is abandoned.
            if (fileInfo.Owner != null && !fileInfo.Owner.IsPreferred())
            {
              fileInfo.FileSize = 0;
              return;
            }
          } while (count == bufSize && Environment.TickCount - startTime <= 20000 && count > 0);
          // The size is how far the decompressor advanced through the slice, the compressed bytes
          // consumed, not the decompressed count.
          fileInfo.FileSize = gzipDataSource.Position;
        }
      }
      catch (Exception ex)
      {
        fileInfo.FileSize = 0;
        Utilities.WriteLog(string.Format(StringTable.CachedText1210(), Formats()[0].Name(), ex.Message));
      }
      return;

    }

    public override void Extract(Stream destination, ref Image img, ref string strPreview, ref ExtractStatus group, MetadataSink info, bool includeDetails)
    {
      img = null; // doesn't has a preview image
      group = ExtractStatus.Text;
      try
      {
        int bytesRead = 0;
        // destination holds the compressed bytes; leaveOpen keeps it usable for the caller.
        using (GZipStream gzipStream = new GZipStream(destination, CompressionMode.Decompress, true))
        {
          bytesRead = gzipStream.Read(SharedBuffer, 0, 4096);
        }

        // generate the string
        if (bytesRead > 256)
        {
          // Reached only when more than 256 bytes were decompressed; otherwise strPreview keeps
          // the value the caller passed in.
          strPreview = Encoding.ASCII.GetString(SharedBuffer, 0, bytesRead);
        }
      }
      catch (Exception ex)
      {
        Utilities.WriteLog(string.Format(StringTable.CachedText1211(), Formats()[0].Name(), ex.Message));
      }
    }
  }
}
