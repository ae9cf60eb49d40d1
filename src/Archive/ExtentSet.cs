/*
 * Holds exactly three consecutive extents, 12 bytes in all; GetTotalBlocks sums their counts, so
 * 3, 2 and 0 give 5, and a total of 0 marks an empty fork.
 */
namespace Archive {
  public class ExtentSet {
    public const int EntrySize = 12;
    private const int ExtentCount = 3;
    public Extent[] Extents = new Extent[3];

    public ExtentSet(byte[] buffer, int start) {
      int offset = start;
      for (int i = 0; i < 3; i++) {
        Extents[i] = new Extent(buffer, offset);
        offset = offset + 4;
      }
    }

    public long GetTotalBlocks() {
      long total = 0L;
      for (int i = 0; i < 3; i++) {
        total += Extents[i].BlockCount;
      }
      return total;
    }
  }
}
