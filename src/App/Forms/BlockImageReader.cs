using System;
using System.IO;
using Core;
using App.Resources;

namespace App.Forms
{
  // Reader for images whose data is stored in blocks listed in a block table.
  public class BlockImageReader : FileStreamSource
  {
    #region Fields
    long
      blockCount,           // Number of blocks in the image.
      sectorsPerBlock;      // Number of sectors in a block.

    /// <summary>
    /// Gives chunkRatio as ChunkRatioFactor * sectorSize / blockSize. With 512-byte sectors and 32
    /// MiB blocks that is 4294967296 / 33554432 = 128 block entries per extra entry.
    /// </summary>
    const long
      ChunkRatioFactor = 8388608L;

    int
      sectorSize,           // Sector size.
      chunkRatio,           // Number of table entries between two extra entries.
      loadedBlock;          // Block that was read last. Used to avoid unnecessary I/O.

    byte[]
      headerBuffer,         // Temporary buffer for initialization.
      blockBuffer,          // Buffer with the data of the current block.
      blockTableGuid,       // Region holding the block table.
      metadataGuid,         // Region holding the metadata.
      blockSizeGuid,        // Metadata item with the block size.
      diskSizeGuid,         // Metadata item with the disk size.
      sectorSizeGuid,       // Metadata item with the sector size.
      reservedGuid;

    ulong[]
      blockTable;           // Block table.
    #endregion

    #region Enumerated
    enum BlockKind
    {
      Unmapped = 0,
      Mapped = 1,
      Reserved = 2,
      Tagged = 3,
      Stored = 6,
      StoredTagged = 7
    }
    #endregion

    #region Constructors
    // Specifies the name of the image file that is to be read, and the sector size
    // for the reader being opened.
    public BlockImageReader(string fileName, int readerSectorSize) : base(fileName, readerSectorSize)
    {
      // -1 matches no block, so the first ReadSector always loads one.
      loadedBlock = -1;
      blockTableGuid = new Guid(StringTable.CachedText2352()).ToByteArray();
      metadataGuid = new Guid(StringTable.CachedText2353()).ToByteArray();
      blockSizeGuid = new Guid(StringTable.CachedText2354()).ToByteArray();
      diskSizeGuid = new Guid(StringTable.CachedText2355()).ToByteArray();
      sectorSizeGuid = new Guid(StringTable.CachedText2356()).ToByteArray();
      reservedGuid = new Guid(StringTable.CachedText2357()).ToByteArray();

      // Holds metadata item values of up to 8 bytes.
      headerBuffer = new byte[65536];
      // Used when the metadata has no sector size item.
      sectorSize = 512;

      byte[]
        buffer = new byte[65536];   // Header buffer.

      // The first 65536 bytes of the file hold the identifier.
      fileStream.Read(buffer, 0, 65536);
      int
        position = 0;

      // Check for the signature.
      string
        signature = System.Text.Encoding.ASCII.GetString(buffer, position, 8);
      position += 8;

      // The file must start with the expected signature.
      if (!signature.Equals(StringTable.CachedText2358()))
      {
        throw new ApplicationException(StringTable.CachedText526());
      }
      // The creator is 512 bytes of UTF-16 (at most 256 characters) right after the signature, cut
      // at the first null.
      string
        creator = Utilities.TruncateAtNull(System.Text.Encoding.Unicode.GetString(buffer, position, 512));
      position += 512;

      // Skip the next two 65536 byte areas.
      fileStream.Read(buffer, 0, 65536);
      fileStream.Read(buffer, 0, 65536);

      // Offsets of the metadata region and of the block table.
      long
        metadataOffset = 0, tableOffset = 0;

      // Length of the block table.
      int
        tableLength = 0;

      // Read the region table header.
      fileStream.Read(buffer, 0, 65536);
      // This is the fourth 65536-byte area of the file, at offset 196608.
      position = 0;
      signature = System.Text.Encoding.ASCII.GetString(buffer, position, 4);
      position += 4;

      // The region table signature is 4 bytes long.
      if (!signature.Equals(StringTable.CachedText2359()))
      {
        throw new ApplicationException(StringTable.CachedText2360());
      }
      // Skips 4 bytes after the signature that are not used here.
      position += 4;

      // Read the number of table entries.
      uint
        entryCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position));
      position += 4;
      // Skips 4 more bytes, so the entries start at offset 16.
      position += 4;

      // Start checking table entries.
      for (int k = 0; k < entryCount && position + 32 <= buffer.Length; k++)
      {
        // Each entry is 32 bytes: a 16-byte identifier, an 8-byte offset at +16 and a 4-byte
        // length at +24. The loop stops at the end of the 65536-byte buffer whatever the count
        // says. A repeated identifier overwrites the earlier match.
        long
          offset = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, position + 16));
        int
          length = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position + 24));

        // Block table.
        if (Utilities.BytesMatchAt(buffer, position, blockTableGuid, 0, 16))
        {
          tableOffset = offset;
          tableLength = length;
        }
        // Metadata.
        else if (Utilities.BytesMatchAt(buffer, position, metadataGuid, 0, 16))
        {
          metadataOffset = offset;
        }

        position += 32;
      }

      fileStream.Read(buffer, 0, 65536);

      // Both regions are required.
      if (tableOffset == 0 || metadataOffset == 0)
      {
        // A zero offset means the region was not found.
        throw new ApplicationException(StringTable.CachedText2361());
      }

      // The block table must lie within the file.
      if (tableOffset < 0 || tableLength < 0 || tableLength > fileStream.Length - tableOffset)
      {
        // The test is written as tableLength > Length - tableOffset so the sum cannot overflow for
        // large offsets.
        throw new ApplicationException(StringTable.CachedText2361());
      }

      // Disk size and block size.
      long
        diskSize = 0,
        blockSize = 0;

      // Read the metadata header.
      fileStream.Position = metadataOffset;
      fileStream.Read(buffer, 0, 65536);
      position = 0;
      signature = System.Text.Encoding.ASCII.GetString(buffer, position, 8);
      position += 8;

      // The metadata signature is 8 bytes long.
      if (!signature.Equals(StringTable.CachedText2362()))
      {
        throw new ApplicationException(StringTable.CachedText2363());
      }
      // Skips 2 bytes before the entry count.
      position += 2;

      // Read the number of metadata entries.
      entryCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, position));
      position += 2;
      // Skips 20 more bytes, so the entries begin at offset 32 of the region.
      position += 20;

      // Start checking metadata entries.
      for (int k = 0; k < entryCount && position + 32 <= buffer.Length; k++)
      {
        // Each metadata entry is 32 bytes: a 16-byte identifier, then at +16 the item offset from
        // the start of the metadata region. Unmatched items are ignored, and a repeated identifier
        // overwrites the earlier value.
        int
          itemOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, position + 16));

        // Block size.
        if (Utilities.BytesMatchAt(buffer, position, blockSizeGuid, 0, 16))
        {
          fileStream.Position = metadataOffset + itemOffset;
          fileStream.Read(headerBuffer, 0, 8);
          // Only the low 4 of the 8 bytes read are used as the block size.
          blockSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(headerBuffer, 0));
        }
        // Disk size.
        else if (Utilities.BytesMatchAt(buffer, position, diskSizeGuid, 0, 16))
        {
          fileStream.Position = metadataOffset + itemOffset;
          fileStream.Read(headerBuffer, 0, 8);
          diskSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(headerBuffer, 0));
        }
        // Sector size.
        else if (Utilities.BytesMatchAt(buffer, position, sectorSizeGuid, 0, 16))
        {
          fileStream.Position = metadataOffset + itemOffset;
          fileStream.Read(headerBuffer, 0, 4);
          sectorSize = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(headerBuffer, 0));

          // Any other value is rejected, so sectorSize is always 512 or 4096.
          if (sectorSize != 512 && sectorSize != 4096)
          {
            throw new ApplicationException(StringTable.CachedText2364());
          }
        }

        position += 32;
      }

      // Check the values.
      if (blockSize < sectorSize || blockSize > int.MaxValue || diskSize <= 0)
      {
        throw new ApplicationException(StringTable.CachedText2365());
      }
      // From here blockSize lies between sectorSize and int.MaxValue, so blockBuffer fits an
      // array. A missing block size or disk size has already been rejected, because both stay 0.
      SetLength(diskSize);
      SetSectorCount(diskSize / sectorSize);
      // Rounded up: a 100 MiB disk with 32 MiB blocks has 4 blocks, the last one partly used.
      blockCount = (diskSize + blockSize - 1) / blockSize;
      // Truncates if blockSize is not a multiple of sectorSize, and blockBuffer then holds only
      // whole sectors.
      sectorsPerBlock = blockSize / sectorSize;
      blockBuffer = new byte[sectorsPerBlock * sectorSize];
      // Since blockSize is at most int.MaxValue, this is at least 2 for 512-byte sectors and 16
      // for 4096-byte ones, so LoadBlock never divides by zero.
      chunkRatio = (int)(ChunkRatioFactor * sectorSize / blockSize);

      // Jump to the block table.
      fileStream.Position = tableOffset;
      byte[]
        table = new byte[tableLength];

      // Initialize the block table.
      blockTable = new ulong[tableLength / 8];

      // Read the block table.
      fileStream.Read(table, 0, tableLength);
      for (int k = 0; k < tableLength / 8; k++)
      {
        blockTable[k] = Utilities.ToLittleEndian64(BitConverter.ToUInt64(table, k * 8));
      }
      SetLabel(StringTable.CachedText2366());

      SetModel(StringTable.CachedText2367());

      // Add the creator.
      if (creator.Length > 0)
      {
        // The creator is appended to the model only when it is not empty.
        SetModel(Model() + StringTable.CachedText2368() + creator + StringTable.CachedText9());
      }
    }
    #endregion

    #region Protected methods
    // Fills the cache around the current position.
    protected override void FillCache(int count)
    {
      // The cache is refilled only when the requested range starts before it or reaches its end.
      if (position < cacheStart || position + count >= cacheStart + cacheSize)
      {
        // Center the cache on the position and align it to a sector.
        cacheStart = position - cacheSize / 2;
        // Rounds down to a sector boundary: position 10000 with a 4096-byte cache gives 7952, then
        // 7680.
        cacheStart /= sectorSize;
        cacheStart *= sectorSize;

        // Check for bounds.
        if (cacheStart < 0)
        {
          cacheStart = 0;
        }
        else if (cacheStart + cacheSize > Length())
        {
          cacheStart = Length() - cacheSize;
        }

        // Read the cache sector by sector.
        long
          sector = cacheStart / sectorSize;
        int
          remaining = cacheSize,
          offset = 0;
        // Reads whole sectors. Only the last chunk can be shorter, when cacheSize is not a
        // multiple of sectorSize.
        while (remaining > 0)
        {
          int
            chunk = sectorSize;
          if (chunk > remaining)
          {
            chunk = remaining;
          }
          ReadSector(sector, cache, offset, chunk);
          sector++;
          offset += chunk;
          remaining -= chunk;
        }
      }
    }
    #endregion

    #region Private methods
    // Reads data of a sector from the current block.
    private void ReadSector(long sector, byte[] buffer, int offset, int count)
    {
      // Block index of the sector. A sector past the last block is rejected below.
      int
        block = (int)(sector / sectorsPerBlock);
      if (block >= blockCount)
      {
        throw new ApplicationException(StringTable.CachedText2347());
      }
      if (loadedBlock != block)
      {
        // The block is not the one that was read last.
        loadedBlock = block;
        // Read the block.
        LoadBlock(block);
      }

      // Byte offset of the sector inside the loaded block.
      int
        start = (int)(sector % sectorsPerBlock) * sectorSize;
      Array.Copy(blockBuffer, start, buffer, offset, count);
    }

    // Reads a block using the block table.
    private void LoadBlock(long block)
    {
      long
        index = block;
      // Account for the extra entry after every chunk of entries.
      index += index / chunkRatio;
      // With chunkRatio 128, block 127 uses entry 127 and block 128 uses entry 129, because entry
      // 128 is the extra one.
      if (index < 0 || index >= blockTable.Length)
      {
        throw new ApplicationException(StringTable.CachedText2347());
      }
      // Bits 20 to 63 hold the file offset in 1 MiB units, and bits 0 to 2 hold the block kind. An
      // entry of 0x300006 is a stored block at 3 MiB.
      long
        offset = (long)((blockTable[index] & 0xFFFFFFFFFFF00000UL) >> 20);
      BlockKind
        kind = (BlockKind)(int)(blockTable[index] & 7UL);
      offset *= 1048576L;

      // Only stored blocks hold data in the file.
      if (kind == BlockKind.Stored || kind == BlockKind.StoredTagged)
      {
        fileStream.Seek(offset, SeekOrigin.Begin);
        fileStream.Read(blockBuffer, 0, blockBuffer.Length);
      }
      // Other blocks read as zeros.
      else
      {
        Array.Clear(blockBuffer, 0, blockBuffer.Length);
      }
    }
    #endregion
  }
}
