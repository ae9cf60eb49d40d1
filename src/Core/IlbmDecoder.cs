/*
 * Decodes a chunked, big-endian image container into a 32-bit ARGB Bitmap. LoadBitmap checks two
 * leading four-byte tags, then walks the chunks, collecting the size, depth, masking, compression,
 * a palette, mode flags and optional per-row palettes, until a stop tag. The pixel data after that
 * tag is read row by row, either raw or through RunLengthDecoder, and BitReader merges bit-planes
 * into one value per pixel. Each row is then turned into 4-byte pixels through direct values, a
 * palette lookup, or a mode where each value either looks up the palette or replaces one channel
 * of the running color.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using App.Resources;

namespace Core
{
  public static class IlbmDecoder
  {
    /// <summary>
    /// The stream is disposed when LoadBitmap returns or throws.
    /// </summary>
    public static Bitmap LoadFile(string sFilePath)
    {
      using (FileStream fsIcon = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        return LoadBitmap(fsIcon);
      }
    }

    /// <summary>
    /// The stream must support Position, Length and Seek, because the chunk loop uses all three.
    /// Width, height and depth start at -1, so a missing header chunk is caught after the loop.
    /// </summary>
    public static Bitmap LoadBitmap(Stream stream)
    {
      int nWidth = -1;
      int nHeight = -1;
      int nBitCount = -1;
      int nPaletteSize = 0;
      int masking = 0;
      int compression = 0;
      int transparentColor = 0;
      bool hasViewMode = false;
      bool isSuperCellPalette = false;
      bool hasColorRange = false;
      bool isInterleaved = false;
      bool isPbm = false;
      bool isHalfBrite = false;
      bool isHam = false;
      BinaryReader inFile = new BinaryReader(stream);

      // This scratch buffer is reused for tags and chunk bodies. A chunk longer than 65536 bytes
      // is skipped with Seek instead of being parsed.
      byte[] data = new byte[65536];

      stream.Read(data, 0, 4);
      if (Encoding.ASCII.GetString(data, 0, 4) != StringTable.CachedText505())
      {
        throw (new ApplicationException(StringTable.CachedText506()));
      }

      uint length;
      length = Utilities.ToBigEndian32(inFile.ReadUInt32());

      stream.Read(data, 0, 4);
      string text;
      text = Encoding.ASCII.GetString(data, 0, 4);

      // The second tag chooses between planar rows and, when it matches CachedText508, one byte
      // per pixel (isPbm).
      if (text != StringTable.CachedText507() && text != StringTable.CachedText508())
      {
        throw (new ApplicationException(StringTable.CachedText506()));
      }

      if (text == StringTable.CachedText508())
        isPbm = true;

      byte[] palette = null;

      List<byte[]> cellPalette = new List<byte[]>();

      RunLengthDecoder pDepac = null;
      byte[] bits;

      while (stream.Position < stream.Length)
      {
        stream.Read(data, 0, 4);
        text = Encoding.ASCII.GetString(data, 0, 4);
        length = Utilities.ToBigEndian32(inFile.ReadUInt32());
        // For example, a 7-byte chunk consumes 8 bytes, so the next tag is read from the right
        // place.
        if (length % 2 > 0)
          length++; // remember, chunks must start on even boundaries

        // The loop exits straight after the stop tag's length field, which leaves the stream at
        // the start of the pixel data that the row loop reads.
        if (text == StringTable.CachedText509())
          break;

        if (length <= data.Length)
          stream.Read(data, 0, (int)length);
        else
          stream.Seek((long)length, SeekOrigin.Current);

        if (text == StringTable.CachedText510())
        {
          // The header fields are big-endian: width at offset 0, height at 2, depth at byte 8,
          // masking at 9, compression at 10 and the transparent value at 12. Depth 5 allocates 32
          // entries of 3 bytes, which is 96 bytes.
          nWidth = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, 0));
          nHeight = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, 2));
          nBitCount = data[8];
          masking = data[9];
          compression = data[10];
          transparentColor = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, 12));
          if (nBitCount < 12)
          {
            palette = new byte[(1 << nBitCount) * 3];

            // generate random palette just in case
            Random r = new Random();
            r.NextBytes(palette);
          }
        }
        else if (text == StringTable.CachedText511() && palette != null)
        {
          // Palette data is used only once the header has allocated a palette. nPaletteSize is
          // capped by the entries present: a 48-byte chunk at depth 5 gives min(32, 16) = 16.
          nPaletteSize = 1 << nBitCount;
          int maxColors = (int)length / 3;
          if (maxColors < nPaletteSize)
            nPaletteSize = maxColors;

          for (int x = 0; x < palette.Length; x++)
            palette[x] = data[x];
        }
        else if (text == StringTable.CachedText512())
        {
          // The chunk's first big-endian word sets the half-brite flag with bit 128 and isHam with
          // bit 2048. hasViewMode stops the later depth-6 rule from applying.
          uint tag = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, 0));

          if ((tag & 128) != 0) // extra-half-brite, half colors
            isHalfBrite = true;
          if ((tag & 2048) != 0)
            isHam = true;
          hasViewMode = true;
        }
        else if (text == StringTable.CachedText513() && palette != null && length <= data.Length)
        {
          // Each 32-byte cell holds 16 two-byte entries of 4-bit components. Each component is
          // widened by copying the nibble into both halves, so 0xA becomes 0xAA. Each sub-palette
          // has the main palette's size, and entries past max stay zero.
          isSuperCellPalette = true;

          int cellSize = 32; // # of register values grouped together as a 'cell'
          int cellCount = (int)length / cellSize;
          int max = Math.Min(cellSize / 2, palette.Length / 3);

          // an array of cells, where each cell is an array of RGB values
          for (int i = 0; i < cellCount; i++)
          {
            byte[] subPalette = new byte[palette.Length];
            cellPalette.Add(subPalette);

            int ptr = i * cellSize;
            for (int j = 0; j < max; j++)
            {
              int blue = data[ptr++] & 15;
              int gr = data[ptr++];
              int red = gr & 15;
              int green = (gr >> 4) & 15;

              subPalette[j * 3] = (byte)((blue << 4) | blue);
              subPalette[j * 3 + 1] = (byte)((green << 4) | green);
              subPalette[j * 3 + 2] = (byte)((red << 4) | red);
            }
          }
        }
        else if (text == StringTable.CachedText514() && palette != null && length <= data.Length)
        {
          // These cells are decoded the same way but start after a 2-byte prefix. If the cell
          // count equals half the height, one cell covers two rows: at height 200 with 100 cells,
          // rows 0 and 1 both use cell 0.
          hasColorRange = true;

          int cellSize = 32; // # of register values grouped together as a 'cell'
          int cellCount = ((int)length - 2) / cellSize;
          if (cellCount == nHeight / 2)
            isInterleaved = true;
          int max = Math.Min(cellSize / 2, palette.Length / 3);

          // an array of cells, where each cell is an array of RGB values
          for (int i = 0; i < cellCount; i++)
          {
            byte[] subPalette = new byte[palette.Length];
            cellPalette.Add(subPalette);

            int ptr = 2 + i * cellSize;
            for (int j = 0; j < max; j++)
            {
              int blue = data[ptr++] & 15;
              int gr = data[ptr++];
              int red = gr & 15;
              int green = (gr >> 4) & 15;

              subPalette[j * 3] = (byte)((blue << 4) | blue);
              subPalette[j * 3 + 1] = (byte)((green << 4) | green);
              subPalette[j * 3 + 2] = (byte)((red << 4) | red);
            }
          }
        }
      }

      // The image is rejected when no header set its size, or when the depth is above 12 but is
      // neither 24 nor 32.
      if (nWidth == -1 || nHeight == -1 || (nBitCount > 12 && nBitCount != 24 && nBitCount != 32))
      {
        throw (new ApplicationException(StringTable.CachedText515()));
      }

      if (masking == 1)
        throw (new ApplicationException(StringTable.CachedText516()));

      // Without a mode chunk, a 16-entry palette at depth 6 still turns on isHam.
      if (!hasViewMode && nPaletteSize == 16 && nBitCount == 6)
        isHam = true;

      pDepac = new RunLengthDecoder(stream);

      // The output uses 4 bytes per pixel, computed in long with one spare column. For 1000x1000
      // that is 1001*4*1000 = 4,004,000 bytes, checked against int.MaxValue before allocation.
      long bitsLength = ((long)nWidth + 1) * 4 * nHeight;
      if (bitsLength > int.MaxValue)
      {
        throw (new ApplicationException(StringTable.CachedText515()));
      }

      bits = new byte[bitsLength];

      try
      {
        // Each plane row is padded to whole 16-pixel words, so width 20 gives (35/16)*2 = 4 bytes.
        // A planar row stores nBitCount plane rows back to back, and a chunky row stores the width
        // rounded up to an even number of bytes.
        int rowLength = ((nWidth + 15) / 16) * 2; // row length must have an absolute byte boundary of 2
        int arraySize = isPbm ? ((nWidth + 1) / 2) * 2 : rowLength * nBitCount;
        byte[] rowArray = new byte[arraySize];
        uint[] uiArray = new uint[nWidth]; // buffer for an entire row pixel block

        for (int h = 0; h < nHeight; h++)
        {
          // The array is cleared because plane bits are ORed into it.
          Array.Clear(uiArray, 0, uiArray.Length);

          // For compression values other than 0 or 1, nothing is read into rowArray for the row.
          if (compression == 0)
            stream.Read(rowArray, 0, rowArray.Length);
          else if (compression == 1)
            pDepac.Decode(rowArray, arraySize);

          if (isPbm)
          {
            // Chunky rows support only depth 8, and the error message includes the depth.
            if (nBitCount == 8)
            {
              for (int i = 0; i < nWidth; ++i)
              {
                uiArray[i] = rowArray[i];
              }
            }
            else
            {
              throw (new ApplicationException(StringTable.CachedText517() + nBitCount.ToString()));
            }
          }
          else
          {
            // Plane j supplies bit j of each pixel, read from the most significant bit first. A
            // pixel set in planes 0 and 2 becomes 5.
            for (int j = 0; j < nBitCount; j++)
            {
              // iterate through each plane
              BitReader pbr = new BitReader(rowArray, rowLength * j);
              for (int i = 0; i < nWidth; i++)
              {
                uiArray[i] |= (uint)(pbr.ReadBit() << j);
              }
            }
          }

          // These are reset once per row, so in the isHam branch any channel a pixel does not
          // replace keeps the previous pixel's value in the same row and starts at 0.
          int r = 0, g = 0, b = 0;

          // Bits 16-23 of the value go to byte 0, bits 8-15 to byte 1 and bits 0-7 to byte 2, and
          // alpha is 255.
          if (nBitCount == 24 || nBitCount == 32)
          {
            // 24 bit images don't have a color map. We convert to Format32bppArgb in our output.
            for (int i = 0; i < nWidth; ++i)
            {
              bits[(h * nWidth + i) * 4] = (byte)((uiArray[i] >> 16) & 255);
              bits[(h * nWidth + i) * 4 + 1] = (byte)((uiArray[i] >> 8) & 255);
              bits[(h * nWidth + i) * 4 + 2] = (byte)((uiArray[i]) & 255);
              bits[(h * nWidth + i) * 4 + 3] = (byte)255;
            }
          }
          else
          {
            if (isHam)
            {
              // The top two bits select the mode and the lower nBPC2 bits are the payload. At
              // depth 6, nBPC2 is 4, nMask is 15 and nOpaqueShift is 4, so payload 0xA becomes
              // 0xAA.
              int nBPC2 = nBitCount - 2;
              int nMask = (1 << nBPC2) - 1;
              int nOpaqueShift = 8 - nBPC2;
              int mode;
              int forced;
              byte[] palette2 = palette;

              // attempt to locate an interlaced color palette
              if (hasColorRange)
              {
                // When the matching cell is missing, the main palette stays in use.
                if (isInterleaved && cellPalette.Count > h / 2)
                  palette2 = cellPalette[h / 2];
                else if (cellPalette.Count > h)
                  palette2 = cellPalette[h];
              }

              for (int i2 = 0; i2 < nWidth; ++i2)
              {
                forced = (int)uiArray[i2];
                mode = forced >> nBPC2 & 3;	// the top two bits define what type of data each value is

                forced = forced & nMask;
                // Masking 2 compares the payload, not the full value, with transparentColor and
                // writes four zero bytes. Such a pixel leaves r, g and b unchanged for the next
                // one.
                if (masking == 2 && forced == transparentColor)
                {
                  bits[(h * nWidth + i2) * 4] = bits[(h * nWidth + i2) * 4 + 1] = bits[(h * nWidth + i2) * 4 + 2] = bits[(h * nWidth + i2) * 4 + 3] = 0;
                }
                else
                {
                  // Mode 0 uses the payload as a palette index. Modes 2, 1 and 3 replace r, b and
                  // g respectively.
                  if (mode == 0x00)
                  {
                    // value of 0 means attempt to read it from the color map
                    r = palette2[forced * 3];
                    g = palette2[forced * 3 + 1];
                    b = palette2[forced * 3 + 2];
                  }
                  else if (mode == 0x02)
                  {
                    r = forced << nOpaqueShift | forced;
                  }
                  else if (mode == 0x01)
                  {
                    b = forced << nOpaqueShift | forced;
                  }
                  else if (mode == 0x03)
                  {
                    g = forced << nOpaqueShift | forced;
                  }

                  bits[(h * nWidth + i2) * 4] = (byte)b;
                  bits[(h * nWidth + i2) * 4 + 1] = (byte)g;
                  bits[(h * nWidth + i2) * 4 + 2] = (byte)r;
                  bits[(h * nWidth + i2) * 4 + 3] = 255;	// alpha
                  // In this branch the half-brite flag halves the output channels of every pixel
                  // that is not transparent.
                  if (isHalfBrite)
                  {
                    bits[(h * nWidth + i2) * 4] = (byte)(bits[(h * nWidth + i2) * 4] >> 1);
                    bits[(h * nWidth + i2) * 4 + 1] = (byte)(bits[(h * nWidth + i2) * 4 + 1] >> 1);
                    bits[(h * nWidth + i2) * 4 + 2] = (byte)(bits[(h * nWidth + i2) * 4 + 2] >> 1);
                  }
                }
              }
            }
            else
            {
              byte[] palette2;
              // Per-row palettes apply here only when they came from the CachedText513 chunk, and
              // each is indexed by row.
              if (isSuperCellPalette && cellPalette.Count > h)
                palette2 = cellPalette[h];
              else
                palette2 = palette;

              for (int i = 0; i < nWidth; ++i)
              {
                int forced2 = (int)uiArray[i];
                if (masking == 2 && forced2 == transparentColor)
                {
                  bits[(h * nWidth + i) * 4] = bits[(h * nWidth + i) * 4 + 1] = bits[(h * nWidth + i) * 4 + 2] = bits[(h * nWidth + i) * 4 + 3] = 0; // transparency
                }
                else
                {
                  // With half-brite, index 37 uses entry 5, and each channel is then shifted right
                  // by one, so 200 becomes 100.
                  int nColor = (isHalfBrite && forced2 >= 32) ? forced2 - 32 : forced2;
                  r = palette2[nColor * 3];
                  g = palette2[nColor * 3 + 1];
                  b = palette2[nColor * 3 + 2];

                  bits[(h * nWidth + i) * 4] = (byte)b;
                  bits[(h * nWidth + i) * 4 + 1] = (byte)g;
                  bits[(h * nWidth + i) * 4 + 2] = (byte)r;
                  bits[(h * nWidth + i) * 4 + 3] = 255;	// alpha
                  if (isHalfBrite && forced2 >= 32)
                  {
                    bits[(h * nWidth + i) * 4] = (byte)(bits[(h * nWidth + i) * 4] >> 1);
                    bits[(h * nWidth + i) * 4 + 1] = (byte)(bits[(h * nWidth + i) * 4 + 1] >> 1);
                    bits[(h * nWidth + i) * 4 + 2] = (byte)(bits[(h * nWidth + i) * 4 + 2] >> 1);
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // The message is logged, then the exception is rethrown with its original stack.
        Utilities.WriteLog(StringTable.CachedText518() + ex.Message);
        throw;
      }

      Bitmap bitmap = new Bitmap(nWidth, nHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      System.Drawing.Imaging.BitmapData data2 = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
          System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

      // For this format the locked stride is width*4, so one block copy fills the bitmap and the
      // spare column bytes are left out.
      Marshal.Copy(bits, 0, data2.Scan0, nWidth * 4 * nHeight);

      bitmap.UnlockBits(data2);

      return bitmap;
    }

    /// <summary>
    /// Reads a byte array one bit at a time, most significant bit first, starting at a given
    /// offset. When shift reaches 0, the next byte is loaded, and each instance walks one plane
    /// row.
    /// </summary>
    private class BitReader
    {
      private readonly byte[] buffer;
      private int current;
      private int idx, shift;

      public BitReader(byte[] buf, int pos)
      {
        buffer = buf;
        idx = pos;
      }

      public int ReadBit()
      {
        if (shift == 0)
        {
          shift = 128;
          current = buffer[idx++];
        }

        bool bit = ((current & shift) != 0);
        shift = shift >> 1;

        return bit ? 1 : 0;
      }
    }

    private class RunLengthDecoder
    {
      private readonly Stream stm;
      public RunLengthDecoder(Stream stream)
      {
        stm = stream;
      }


      /// <summary>
      /// Fills nLength bytes from the stream. A control byte n from 0 to 127 copies n+1 literal
      /// bytes. A negative n repeats the next byte -n+1 times, so -3 repeats it 4 times. A run that
      /// would pass nLength is cut short.
      /// </summary>
      public void Decode(byte[] pDest, int nLength)
      {
        int i = 0;
        while (i < nLength)
        {
          int c;

          sbyte nType = (sbyte)stm.ReadByte();
          if (nType < 0)
          {
            c = -nType + 1;

            int db = stm.ReadByte();
            for (int j = 0; j < c; ++j)
            {
              if (i >= nLength)
                break;
              pDest[i++] = (byte)db;
            }
          }
          else
          {
            c = 1 + nType;
            for (int j = 0; j < c; ++j)
            {
              if (i >= nLength)
                break;
              pDest[i++] = (byte)stm.ReadByte();
            }
          }
        }
      }
    }


  }
}
