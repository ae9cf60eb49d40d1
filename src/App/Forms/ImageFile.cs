/*
 * Exposes a block-mapped disk image file as a source addressed by sector. The constructor checks a
 * header taken from the first 512 bytes and sets the length and sector count. It then loads a
 * table that maps each block of the image to a slot in the file's data area. Reads flow from the
 * base class's FillCache into ReadSector, which finds the block holding a sector and copies that
 * sector's bytes out of the one shared block buffer. LoadBlock fills that buffer first unless the
 * block is already loaded.
 */
using System;
using App.Resources;

namespace App.Forms
{
	public class ImageFile : global::App.FileStreamSource
	{
		/// <summary>
		/// loadedBlock starts at -1 so the first ReadSector always loads a block; blockBuffer holds
		/// only the block named by loadedBlock.
		/// </summary>
		long blockCount; long blockSize; long sectorsPerBlock; long dataOffset; int sectorSize; byte[] header; int[] blockMap; int loadedBlock = -1;
		byte[] blockBuffer;

		public ImageFile(string path, int partition) : base(path, partition)
		{
			header = new byte[0x00010000];
			// Only 512 bytes are read into the 64 KiB buffer; every field parsed below lies before
			// offset 392.
			fileStream.Read(header, 0, 512);
			int index = 0;

			string signature = global::Core.Utilities.TruncateAtNull(System.Text.Encoding.ASCII.GetString(header, index, 64)); index += 64;
			if (!signature.StartsWith(StringTable.CachedText2343()) || !signature.Contains(StringTable.CachedText2344()))
				throw new ApplicationException(StringTable.CachedText526());

			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			// The fields after the 64-byte signature are read only to step past them; parsing
			// jumps to fixed offset 340, where the block map offset and data offset sit.
			index = 340;
			int blockMapOffset = (int)global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			dataOffset = (int)global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			sectorSize = (int)global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			if (sectorSize <= 0)
				throw new ApplicationException(StringTable.CachedText526());
			index += 4; SetLength((long)global::Core.Utilities.ToLittleEndian64(BitConverter.ToUInt64(header, index))); index += 8;
			SetSectorCount(Length() / sectorSize);
			blockSize = global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			// Keeps sectorsPerBlock at 1 or more and the block small enough for one array; 1 MiB
			// blocks with 512-byte sectors give 2048 sectors per block.
			if (blockSize < sectorSize || blockSize > int.MaxValue)
				throw new ApplicationException(StringTable.CachedText526());
			sectorsPerBlock = blockSize / sectorSize;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			blockCount = global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(header, index)); index += 4;
			// The map needs 4 bytes per block between its offset and the end of the file, so 1000
			// blocks need 4000 bytes.
			if (blockMapOffset < 0 || blockCount * 4 > fileStream.Length - blockMapOffset)
				throw new ApplicationException(StringTable.CachedText526());
			blockBuffer = new byte[blockSize];
			blockMap = new int[blockCount];
			byte[] mapBytes = new byte[blockCount * 4];
			fileStream.Seek(blockMapOffset, System.IO.SeekOrigin.Begin);
			fileStream.Read(mapBytes, 0, mapBytes.Length);
			for (int i = 0; i < blockCount; i++)
				blockMap[i] = (int)global::Core.Utilities.ToLittleEndian32(BitConverter.ToUInt32(mapBytes, i * 4));

			SetLabel(StringTable.CachedText2345()); SetModel(StringTable.CachedText2346());
		}

		protected override void FillCache(int count)
		{
			if (position < cacheStart || position + count >= cacheStart + cacheSize)
			{
				// Centres the window on position and rounds down to a sector boundary: a cacheSize
				// of 65536 with 512-byte sectors at position 100000 gives 67232, then 67072.
				cacheStart = position - (cacheSize / 2);
				cacheStart /= sectorSize;
				cacheStart *= sectorSize;
				if (cacheStart < 0)
					cacheStart = 0;
				else if (cacheStart + cacheSize > Length())
					cacheStart = Length() - cacheSize;
				long sector = cacheStart / sectorSize;
				int remaining = cacheSize; int offset = 0;
				// Fills the cache one sector at a time, and the last chunk is cut short when
				// cacheSize is not a multiple of sectorSize.
				while (remaining > 0)
				{
					int chunk = sectorSize;
					if (chunk > remaining)
						chunk = remaining;
					ReadSector(sector, cache, offset, chunk);
					sector++;
					offset += chunk;
					remaining -= chunk;
				}
			}
		}

		void ReadSector(long sector, byte[] buffer, int offset, int count)
		{
			// Sector 5000 with 2048 sectors per block is block 2, at byte (5000 % 2048) * 512 =
			// 462848 inside it.
			int block = (int)(sector / sectorsPerBlock);
			if (block >= blockCount)
				throw new ApplicationException(StringTable.CachedText2347());
			if (loadedBlock != block)
			{
				loadedBlock = block;
				LoadBlock(block);
			}
			int start = (int)(sector % sectorsPerBlock) * sectorSize;
			Array.Copy(blockBuffer, start, buffer, offset, count);
		}

		void LoadBlock(long block)
		{
			int entry = blockMap[block];
			// An entry of -1 or -2 marks a block with no stored data, which reads back as zeros.
			if (entry == -1 || entry == -2)
			{
				Array.Clear(blockBuffer, 0, blockBuffer.Length);
				return;
			}
			// Entries count whole blocks from dataOffset: with dataOffset 4096, entry 3 and 1 MiB
			// blocks, the read starts at 4096 + 3 * 1048576 = 3149824.
			long blockPosition = dataOffset + entry * blockSize;
			fileStream.Seek(blockPosition, System.IO.SeekOrigin.Begin);
			fileStream.Read(blockBuffer, 0, blockBuffer.Length);
		}
	}
}
