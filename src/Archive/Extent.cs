/*
 * Decodes a 4-byte extent as a 16-bit start block and a 16-bit block count, each widened to long.
 */
using System;
using Core;

namespace Archive {
  public class Extent {
    public const int RecordSize = 4;

    public long StartBlock;

    public long BlockCount;

    public Extent(byte[] buffer, int start) {
      StartBlock = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, start));
      BlockCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, start + 2));
    }
  }
}
