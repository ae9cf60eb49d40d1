/*
 * Recognizes HTML by its opening tag and measures a carved page by scanning forward for a closing
 * marker string. Detect looks only at the first six bytes, Carve passes the record's start offset
 * to FindEndMarker, and Extract returns the whole stream as preview text. FindEndMarker uses the
 * inherited SharedBuffer as a two-half sliding window.
 */
using System;
using System.IO;
using System.Drawing;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FormatHandlers
{
  public class HtmlFormatHandler : Carver
  {
    int htmlBufferLength = 2048;
    char[] trimChars = { ' ', '\t', '\r', '\n' };
    public HtmlFormatHandler()
    {
      Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1212(), StringTable.CachedText1213()));
    }

    // determine the type of file
    public override FormatDefinition Detect(byte[] bytes, DiskStream dataSource, long position)
    {
      FormatDefinition matchedSignature = null;
      if (bytes[0] == 0x3c && bytes[1] == 0x21 && bytes[2] == 0x44 && bytes[3] == 0x4F && bytes[4] == 0x43 && bytes[5] == 0x54 ||  // "<!DOCTYPE" 
          bytes[0] == 0x3c && bytes[1] == 0x68 && bytes[2] == 0x74 && bytes[3] == 0x6d && bytes[4] == 0x6c && bytes[5] == 0x3e || // "<html>"
          bytes[0] == 0x3c && bytes[1] == 0x48 && bytes[2] == 0x54 && bytes[3] == 0x4d && bytes[4] == 0x4c && bytes[5] == 0x3e    // "<HTML>"
        )
        matchedSignature = Formats()[0];
      return matchedSignature;
    }

    public override void Extract(Stream stream, ref Image img, ref string strPreview, ref ExtractStatus group, MetadataSink info, bool includeDetails)
    {
      img = null; // doesn't has a preview image
      group = ExtractStatus.Text;

      StreamReader reader = new StreamReader(stream);
      strPreview = reader.ReadToEnd();
    }

    public override void Carve(DiskStream dataSource, RecordSnapshot fileInfo)
    {
      FindEndMarker(fileInfo.Id, dataSource, ref fileInfo.FileSize);
    }

    public void FindEndMarker(long pos, DiskStream dataSource, ref long size)
    {
      int bufPos;
      // The 2048-byte window is split into two 1024-byte halves: each pass moves the newer half to
      // the front and reads the next 1024 bytes behind it.
      int htmlBufferPos = htmlBufferLength / 2;

      string strHTMLEnd = StringTable.CachedText1214();
      string strTextAreaEnd = StringTable.CachedText1215();
      size = 0;

      // prepare the buffer
      System.Array.Clear(SharedBuffer, 0, htmlBufferLength);
      // At most 10000 passes of 1024 bytes are scanned from pos; with no marker found, size ends
      // at 10,240,000.
      dataSource.Seek(pos);

      // read chunk at a time looking for a match
      for (int ctr = 0; ctr < 10000; ctr++)
      {
        Array.Copy(SharedBuffer, htmlBufferPos, SharedBuffer, 0, htmlBufferPos);
        dataSource.Read(SharedBuffer, htmlBufferPos, htmlBufferPos);
        // The search starts just before the half boundary, so a marker split across two reads is
        // still found; on the first pass the front half holds the zeros from Array.Clear.
        bufPos = Utilities.IndexOfAscii(SharedBuffer, strHTMLEnd, htmlBufferPos - strHTMLEnd.Length - 1, htmlBufferLength);
        if (bufPos == -1)
          bufPos = Utilities.IndexOfAscii(SharedBuffer, strTextAreaEnd, htmlBufferPos - strTextAreaEnd.Length - 1, htmlBufferLength);

        if (bufPos >= 0)
        {
          // bufPos - 1024 is the match offset inside the chunk just read, and size already counts
          // earlier chunks, e.g. a hit at index 1100 on pass 3 gives 2048 + 76 + marker length.
          size += bufPos - htmlBufferPos + strHTMLEnd.Length;
          return;
        }
        else
          size += htmlBufferPos;
      }
    }
  }
}
