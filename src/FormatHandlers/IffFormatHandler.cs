/*
 * Recognizes IFF FORM containers, maps their form type to one of three format definitions, and
 * walks their chunks for dimensions, audio parameters and text. Detect reads the form type at
 * offset 8. Carve calls GetSizeHelper with skipHeader set, so only the container length is read.
 * Extract runs the full chunk walk to fill the MetadataSink, then rewinds and hands the stream to
 * IlbmDecoder. Chunk bodies are read into the inherited SharedBuffer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FormatHandlers
{
  public class IffFormatHandler : Carver
  {
    /// <summary>
    /// Chunk types the walk in GetSizeHelper continues past; the first chunk whose type is not
    /// listed ends the walk, and every type that GetSizeHelper parses is listed here.
    /// </summary>
    List<string> ignoreTypes = new List<string>{StringTable.CachedText505(), StringTable.CachedText1218(), StringTable.CachedText1219(), StringTable.CachedText1220()
      , StringTable.CachedText507(), StringTable.CachedText1221(), StringTable.CachedText1222(), StringTable.CachedText509(), StringTable.CachedText510()
      , StringTable.CachedText1223(), StringTable.CachedText1224(), StringTable.CachedText1225(), StringTable.CachedText1226(), StringTable.CachedText1227()
      , StringTable.CachedText1228(), StringTable.CachedText1229(), StringTable.CachedText1230(), StringTable.CachedText1231(), StringTable.CachedText1232()
      , StringTable.CachedText1233(), StringTable.CachedText1234(), StringTable.CachedText1235(), StringTable.CachedText1236(), StringTable.CachedText511()
      , StringTable.CachedText1237(), StringTable.CachedText1238(), StringTable.CachedText1239(), StringTable.CachedText512(), StringTable.CachedText1240()
      , StringTable.CachedText1241(), StringTable.CachedText508()};
    public IffFormatHandler()
    {
      Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText1070(), StringTable.CachedText1218()));
      Formats().Add(new FormatDefinition(this, FormatType.AudioVideo, true, StringTable.CachedText1070(), StringTable.CachedText1220()));
      Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1040(), StringTable.CachedText507()));
    }

    // determine the type of file
    public override FormatDefinition Detect(byte[] bytes, DiskStream dataSource, long position)
    {
      FormatDefinition matchedSignature = null;
      // Bytes 0-3 are the IFF FORM tag; two form types map to entry 0, as indexes follow the
      // constructor's Add order.
      if (bytes[0] == 0x46 && bytes[1] == 0x4F && bytes[2] == 0x52 && bytes[3] == 0x4D)
      {
        string type = Encoding.ASCII.GetString(bytes, 8, 4);
        if (type == StringTable.CachedText1218() || type == StringTable.CachedText1219())
          matchedSignature = Formats()[0];
        else if (type == StringTable.CachedText1220())
          matchedSignature = Formats()[1];
        else if (type == StringTable.CachedText507() || type == StringTable.CachedText508())
          matchedSignature = Formats()[2];
      }
      return matchedSignature;
    }

    public override void Extract(Stream figaro, ref Image img, ref string strPreview, ref ExtractStatus group, MetadataSink info, bool includeDetails)
    {
      group = ExtractStatus.None;
      long size = 0;
      int width = 0;
      int height = 0;
      // The size is discarded; the call is made for the metadata it adds to info, and the rewind
      // lets the decoder start at the FORM header.
      GetSizeHelper(figaro, ref size, false, ref width, ref height, info);
      figaro.Seek(0, SeekOrigin.Begin);

      img = IlbmDecoder.LoadBitmap(figaro);
    }

    // get the size of the file
    public override void Carve(DiskStream dataSource, RecordSnapshot fileInfo)
    {
      using (SliceStream stream = new SliceStream(dataSource, fileInfo.Id))
      {
        // fileInfo.Index and fileInfo.Length fill the width and height slots, but skipHeader
        // returns before any chunk sets them.
        GetSizeHelper(stream, ref fileInfo.FileSize, true, ref fileInfo.Index, ref fileInfo.Length, new MetadataSink());
      }
    }

    // convert an 80-bit extended float to a double
    private double ReadExtended(byte[] buffer, int offset)
    {
      // Reads an 80-bit extended value: sign bit, 15-bit exponent biased by 16383, and a 64-bit
      // mantissa with an explicit integer bit.
      ulong bits = 0;
      if ((buffer[offset] & 0x80) != 0)
        bits = 0x8000000000000000;
      ulong exponent = (ulong)((buffer[offset] & 0x7F) << 8 | buffer[offset + 1]);
      exponent -= 16383;
      exponent += 1023;
      ulong mantissa = Utilities.ToBigEndian64(BitConverter.ToUInt64(buffer, offset + 2));
      // Shifting left drops the explicit integer bit and shifting right keeps the top 52 fraction
      // bits; e.g. 44100 stored as 400E AC44 0000 0000 0000 gives exponent 15 + 1023 = 1038 and
      // decodes back to 44100.0.
      mantissa <<= 1;
      mantissa >>= 12;
      bits |= exponent << 52;
      bits |= mantissa;
      return BitConverter.ToDouble(BitConverter.GetBytes(bits), 0);
    }

    private void GetSizeHelper(Stream stream, ref long size, bool skipHeader, ref int width, ref int height, MetadataSink info)
    {
      // An exhausted stream leaves size unchanged.
      if (stream.Position >= stream.Length)
        return;

      // get the header chunk and size
      stream.Read(SharedBuffer, 0, 12);
      int pos = 4;
      // The FORM length excludes its own 8-byte tag and length fields, so they are added, and odd
      // totals round up to even; e.g. 1001 becomes 1010.
      size = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, pos)) + 8u;
      pos += 4;

      if (size % 2 == 1)
        size++;

      if (skipHeader)
        return;

      string type = StringTable.CachedText15();
      uint subChunkLength = 0;

      // loop through the known chunks
      do
      {
        if (stream.Position >= stream.Length)
          return;

        stream.Read(SharedBuffer, 0, 8);
        type = Encoding.ASCII.GetString(SharedBuffer, 0, 4);
        subChunkLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 4));
        if (subChunkLength % 2 == 1)
          subChunkLength++;
        // Chunks shorter than SharedBuffer are read into it for parsing; longer ones are seeked
        // past and only their type decides whether to continue.
        if ((long)subChunkLength < SharedBuffer.Length)
        {
          if (stream.Position >= stream.Length)
            return;
          stream.Read(SharedBuffer, 0, (int)subChunkLength);
        }
        else
        {
          if (stream.Position >= stream.Length)
            return;
          stream.Seek(subChunkLength, SeekOrigin.Current);
        }

        if ((long)subChunkLength >= SharedBuffer.Length)
        {
          // chunk was skipped, nothing of it is in the buffer
        }
        else if (type == StringTable.CachedText1222() || type == StringTable.CachedText1229() || type == StringTable.CachedText1228() || type == StringTable.CachedText1234())
        {
          // Text chunks are decoded as code page 1252 with NULs turned into spaces.
          string chunkText = Encoding.GetEncoding(1252).GetString(SharedBuffer, 0, (int)subChunkLength);
          chunkText = chunkText.Replace('\0', ' ');
          info.Add3(StringTable.CachedText1291(), chunkText);
        }
        else if (type == StringTable.CachedText510())
        {
          // The first two big-endian 16-bit words give width and height; bytes 8, 9 and 10 are
          // reported as raw values.
          width = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
          height = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 2));
          info.Add3(Localizer.Translate(StringTable.CachedText1042()), width.ToString());
          info.Add3(Localizer.Translate(StringTable.CachedText1043()), height.ToString());
          info.Add3(StringTable.CachedText1242(), SharedBuffer[8].ToString());
          info.Add3(StringTable.CachedText1243(), SharedBuffer[9].ToString());
          info.Add3(StringTable.CachedText1244(), SharedBuffer[10].ToString());
        }
        else if (type == StringTable.CachedText1224())
        {
          ushort channels = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
          // A 32-bit sample-frame count sits at offset 2 and an extended-float rate at offset 8; a
          // failed conversion leaves the rate at 0, and the duration is frames divided by rate.
          uint sampleFrames = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 2));
          double sampleRate = 0;
          try
          {
            sampleRate = ReadExtended(SharedBuffer, 8);
          }
          catch
          {
          }
          info.Add3(Localizer.Translate(StringTable.CachedText990()), channels.ToString());
          info.Add3(Localizer.Translate(StringTable.CachedText991()), sampleRate.ToString());
          try
          {
            info.Add3(Localizer.Translate(StringTable.CachedText1062()), (sampleFrames / sampleRate).ToString(StringTable.CachedText1245()));
          }
          catch
          {
          }
        }

      } while (ignoreTypes.Contains(type));
    }
  }
}
