/*
 * Decodes the volume header that HfsPartition reads 1024 bytes into the partition. It exposes the
 * geometry the rest of the reader depends on: block size, block count, the byte offset of
 * allocation block 0 and the catalog file's extents. The constructor reads sequentially from
 * start, converting each multi-byte value through ToBigEndian16 or ToBigEndian32 and each
 * timestamp through FromMacEpochSeconds, and consumes 162 bytes. FillProperties later lists most
 * of the decoded values.
 */
using System;
using System.Text;
using App.Resources;
using Core;

namespace Archive {
  public class VolumeHeader {
    private uint[] finderInfo = new uint[8];
    private string signature;
    public string VolumeName;
    private uint attributes;
    private DateTime createdDate;
    private DateTime modifiedDate;
    private DateTime backupDate;
    private long fileCount;
    private long folderCount;
    public long allocationBlockSize;
    public long allocationBlockCount;
    private long freeBlocks;
    public long nextCatalogNodeId;
    public long freeBlockCount;
    public long clumpSize;
    private long nextFileId;
    private long writeCount;
    private int embeddedSignature;
    private Extent embeddedExtent;
    public long allocationBlocksOffset;
    private long extentsFileSize;
    private ExtentSet extentsFileExtents;
    public long catalogFileSize;
    public ExtentSet catalogFileExtents;

    public VolumeHeader(byte[] buffer, int start, int sectorSize) {
      int offset = start;
      signature = Encoding.ASCII.GetString(buffer, offset, 2).Replace(StringTable.CachedText22(), StringTable.CachedText15());
      offset = offset + 2;
      createdDate = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset)));
      offset = offset + 4;
      modifiedDate = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset)));
      offset = offset + 4;
      attributes = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      offset = offset + 2;
      Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      offset = offset + 2;
      // The 16-bit block count sits 18 bytes into the header, and the 32-bit block size follows at
      // 20.
      allocationBlockCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      allocationBlockSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      // The 32-bit value at 24 goes into nextCatalogNodeId, and the first-block sector number
      // follows at 28.
      nextCatalogNodeId = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      ushort firstBlockSector = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      // The first-block field counts sectors of sectorSize bytes; HfsPartition passes 512, so a
      // value of 3 puts allocation block 0 at byte 1536 of the partition.
      allocationBlocksOffset = firstBlockSector * sectorSize;
      nextFileId = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      freeBlocks = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      // The name is a length byte followed by a fixed 27-byte field; shorter names are cut to
      // their length, while a length of 28 or more keeps all 27 bytes.
      int nameLength = buffer[offset++];
      VolumeName = Encoding.ASCII.GetString(buffer, offset, 27);
      offset = offset + 27;
      if (nameLength < 28) {
        VolumeName = VolumeName.Substring(0, nameLength);
      }
      backupDate = Utilities.FromMacEpochSeconds(Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset)));
      offset = offset + 4;
      offset = offset + 2;
      writeCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      freeBlockCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      clumpSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      offset = offset + 2;
      fileCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      folderCount = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      for (int i = 0; i < 8; i++) {
        finderInfo[i] = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
        offset = offset + 4;
      }
      // The embedded signature sits at 124 and the embedded extent at 126; HasValidSignature and
      // GetExtentsOverflowOffset read them for HfsPartition.GetVolumeOffset.
      embeddedSignature = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
      offset = offset + 2;
      embeddedExtent = new Extent(buffer, offset);
      offset = offset + 4;
      extentsFileSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      extentsFileExtents = new ExtentSet(buffer, offset);
      offset = offset + 12;
      // The catalog file's size at 146 and its three extents at 150 end the decoded range;
      // CatalogTree locates the catalog through catalogFileExtents.
      catalogFileSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset = offset + 4;
      catalogFileExtents = new ExtentSet(buffer, offset);
      offset = offset + 12;
    }

    /// <summary>
    /// Compares the 16-bit embedded signature with two fixed values; any other value, including 0,
    /// returns false.
    /// </summary>
    public bool HasValidSignature() {
      return embeddedSignature == 18475 || embeddedSignature == 18520;
    }

    /// <summary>
    /// Byte offset of the embedded extent's start block, measured from allocation block 0; for
    /// example, start block 10 with 4096-byte blocks gives 40960.
    /// </summary>
    public long GetExtentsOverflowOffset() {
      return embeddedExtent.StartBlock * allocationBlockSize;
    }

    /// <summary>
    /// Dates are formatted with DateTime.ToString, which follows the current culture.
    /// </summary>
    public void FillProperties(MetadataSink sink) {
      sink.Add4(StringTable.AttributesText(), (long)attributes, true);
      sink.Add3(StringTable.CreatedText(), createdDate.ToString());
      sink.Add3(StringTable.ModifiedText(), modifiedDate.ToString());
      sink.Add3(StringTable.BackupDateText(), backupDate.ToString());
      sink.Add4(StringTable.FileCountText(), fileCount, true);
      sink.Add4(StringTable.FolderCountText(), folderCount, true);
      sink.Add4(StringTable.AllocationBlockSizeText(), allocationBlockSize, true);
      sink.Add4(StringTable.AllocationBlockCountText(), allocationBlockCount, true);
      sink.Add4(StringTable.FreeBlocksText(), freeBlocks, true);
      sink.Add4(StringTable.NextCatalogNodeIdText(), nextCatalogNodeId, true);
      sink.Add4(StringTable.FreeBlockCountText(), freeBlockCount, true);
      sink.Add4(StringTable.ClumpSizeText(), clumpSize, true);
      sink.Add4(StringTable.NextFileIdText(), nextFileId, true);
      sink.Add4(StringTable.WriteCountText(), writeCount, true);
    }
  }
}
