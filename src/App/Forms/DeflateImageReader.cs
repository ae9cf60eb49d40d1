using System;
using System.IO;
using System.IO.Compression;
using Core;
using App.Resources;

namespace App.Forms
{
  // Reader for images whose blocks are listed in page tables and may be compressed.
  public class DeflateImageReader : FileStreamSource
  {
    #region Fields
    long
      blockCount,           // Number of blocks in the image.
      sectorsPerBlock;      // Number of sectors in a block.

    int
      sectorSize,           // Sector size.
      entriesPerPage;       // Number of block entries in a page.

    bool
      compressed;           // Whether the blocks are compressed.

    byte[]
      headerBuffer,         // Temporary buffer.
      blockBuffer;          // Buffer with the data of the current block.

    uint[]
      pageDirectory,        // Offsets of the pages.
      pageEntries;          // Block offsets of the current page.

    /// <summary>
    /// -1 matches no page or block, so the first access always loads.
    /// </summary>
    long
      loadedPage = -1;      // Last page read.

    int
      loadedBlock = -1;     // Last block read.
    #endregion

    #region Constructors
    // Specifies the name of the image file being viewed and the internal sector size.
    public DeflateImageReader(string fileName, int readerSectorSize) : base(fileName, readerSectorSize)
    {
      // The image sector size is fixed at 512, and the directory, page and block offsets in the
      // file are in these units.
      sectorSize = 512;
      headerBuffer = new byte[65536];

      // Read the header.
      fileStream.Read(headerBuffer, 0, sectorSize);

      // Position in the header.
      int
        position = 0;

      // Get the signature.
      string
        signature = System.Text.Encoding.ASCII.GetString(headerBuffer, position, 4);
      position += 4;

      // Read the version.
      uint
        version = Utilities.ToLittleEndian32(BitConverter.ToUInt32(headerBuffer, position));
      position += 4;

      // Version cannot be zero, and must not exceed 3.
      if (!signature.Equals(StringTable.CachedText2369()) || version == 0 || version > 3)
      {
        throw new ApplicationException(StringTable.CachedText526());
      }

      // Get the flags.
      uint
        flags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(headerBuffer, position));
      position += 4;

      // Number of sectors.
      long
        sectors = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(headerBuffer, position));
      position += 8;
      // Keeps SectorCount() * sectorSize within long range.
      if (sectors < 0 || sectors > long.MaxValue / sectorSize)
      {
        throw new ApplicationException(StringTable.CachedText526());
      }
      SetSectorCount(sectors);

      // Image length in bytes.
      SetLength(SectorCount() * sectorSize);

      // Store the number of sectors in a block.
      sectorsPerBlock = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(headerBuffer, position));
      position += 8;
      // Keeps blockSize within int range so blockBuffer can be allocated.
      if (sectorsPerBlock <= 0 || sectorsPerBlock > int.MaxValue / sectorSize)
      {
        throw new ApplicationException(StringTable.CachedText526());
      }

      // Calculate block size.
      long
        blockSize = sectorsPerBlock * sectorSize;

      // Initialize buffer for the block data.
      blockBuffer = new byte[blockSize];

      // Compute number of blocks.
      blockCount = (Length() + blockSize - 1) / blockSize;

      // Skip unused fields.
      position += 8;
      position += 8;

      // Number of entries in a page.
      entriesPerPage = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(headerBuffer, position));
      position += 4;
      // Keeps the page size in bytes, entriesPerPage * 4, within int range.
      if (entriesPerPage <= 0 || entriesPerPage > int.MaxValue / 4)
      {
        throw new ApplicationException(StringTable.CachedText526());
      }

      // Initialize the page in memory.
      pageEntries = new uint[entriesPerPage];

      // Offsets of the two page directories.
      long
        firstDirectory = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(headerBuffer, position));
      position += 8;
      long
        secondDirectory = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(headerBuffer, position));
      position += 8;

      // Skip unused fields.
      position += 8;

      // Skip a one-byte flag.
      position++;
      // Skips 4 more bytes, so the compression field follows at byte 77.
      position += 4;

      // Is the compression flag on?
      int
        compression = Utilities.ToLittleEndian16(BitConverter.ToUInt16(headerBuffer, position));
      position += 2;
      // Any nonzero value turns on decompression of every stored block.
      compressed = compression != 0;
      // Flag bit 1 selects the first directory, otherwise the second one is used.
      long
        directoryOffset = (flags & 2) != 0 ? firstDirectory : secondDirectory;

      // Calculate the number of pages.
      long
        pageCount = Length() / (entriesPerPage * blockSize);
      // Rounded up: a 1 GiB image with 128-sector blocks and 4096 entries per page covers 256 MiB
      // per page, giving 4 pages.
      if (Length() % (entriesPerPage * blockSize) > 0)
      {
        pageCount++;
      }

      // The page directory is read from the file, so it must fit in it.
      if (pageCount > fileStream.Length / 4)
      {
        // A directory of 4-byte entries longer than the file cannot be read from it. This also
        // bounds the allocation below.
        throw new ApplicationException(StringTable.CachedText526());
      }
      pageDirectory = new uint[pageCount];

      // The directory consists of 4 byte entries.
      byte[]
        directory = new byte[pageDirectory.Length * 4];

      // Read the page directory.
      fileStream.Seek(directoryOffset * sectorSize, SeekOrigin.Begin);
      // The directory offset is in 512-byte sectors.
      fileStream.Read(directory, 0, directory.Length);

      // Convert the data into 4 byte entries.
      Buffer.BlockCopy(directory, 0, pageDirectory, 0, directory.Length);

      SetLabel(StringTable.CachedText2370());

      SetModel(StringTable.CachedText2371() + (compressed ? StringTable.CachedText2373() : StringTable.CachedText2372()) + StringTable.CachedText2374());
    }
    #endregion

    #region Protected methods
    // Fills the cache around the current position.
    protected override void FillCache(int count)
    {
      if (position < cacheStart || position + count >= cacheStart + cacheSize)
      {
        // Center the cache on the position and align it to a sector.
        cacheStart = position - cacheSize / 2;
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
      int
        block = (int)(sector / sectorsPerBlock);
      if (block >= blockCount)
      {
        throw new ApplicationException(StringTable.CachedText2375());
      }
      if (loadedBlock != block)
      {
        // The block is not the one that was read last.
        loadedBlock = block;
        // Read the block.
        LoadBlock(block);
      }

      int
        start = (int)(sector % sectorsPerBlock) * sectorSize;

      Array.Copy(blockBuffer, start, buffer, offset, count);
    }

    // Reads a block, decompressing it if needed.
    private void LoadBlock(long block)
    {
      // With 4096 entries per page, block 5000 is entry 904 of page 1.
      long
        page = block / entriesPerPage;

      // Is the page we're looking for the one that is loaded in memory?
      if (page != loadedPage)
      {
        // Record the page that we've read.
        loadedPage = page;

        // Buffer for the page data.
        byte[]
          data = new byte[pageEntries.Length * 4];

        // Offset of the page.
        long
          pageOffset = pageDirectory[page];

        // A zero directory entry marks an absent page, and all its blocks then read as zeros.
        if (pageOffset == 0)
        {
          // Nothing to read.
          Array.Clear(pageEntries, 0, pageEntries.Length);
        }
        else
        {
          // Page offsets are in sectors.
          fileStream.Seek(pageOffset * sectorSize, SeekOrigin.Begin);
          fileStream.Read(data, 0, data.Length);

          // Convert the page into 4 byte entries.
          Buffer.BlockCopy(data, 0, pageEntries, 0, data.Length);
        }
      }

      // Offset of the block.
      long
        blockOffset = pageEntries[block % entriesPerPage];

      // Blocks without an offset read as zeros.
      if (blockOffset == 0)
      {
        Array.Clear(blockBuffer, 0, blockBuffer.Length);
        return;
      }

      // Jump to the corresponding block.
      fileStream.Seek(blockOffset * sectorSize, SeekOrigin.Begin);

      // Is the compression flag on?
      if (compressed)
      {
        // Skip the block header.
        fileStream.Read(headerBuffer, 0, 14);

        // leaveOpen is true so disposing the deflate stream keeps fileStream open. The deflate
        // stream may read past the block, but every load seeks before reading.
        using (DeflateStream
          deflate = new DeflateStream(fileStream, CompressionMode.Decompress, true))
        {
          // Read the decompressed data, up to the size of a block.
          int
            total = 0,
            read;
          // Read can return fewer bytes than asked, so it is repeated until the block is full or
          // the stream ends.
          while (total < blockBuffer.Length && (read = deflate.Read(blockBuffer, total, blockBuffer.Length - total)) > 0)
          {
            total += read;
          }
        }
      }
      // No compression.
      else
      {
        fileStream.Read(blockBuffer, 0, blockBuffer.Length);
      }
    }
    #endregion
  }
}
