/*
 * Reads a disk image whose data sits in fixed-size clusters found through a two-level table. The
 * constructor checks a 4-byte signature and reads the cluster size, virtual length and first-level
 * table from a big-endian header, loading that table whole. FillCache refills the base-class cache
 * sector by sector through ReadSector, which keeps one decoded cluster in clusterBuffer. LoadBlock
 * maps a cluster number to a second-level entry through LoadMap, which keeps the most recently
 * read second-level table in l2Table. Both loadedMap and loadedCluster start at -1, so the first
 * read always loads from the file.
 */
using Core;
using App.Resources;
using System;
using System.IO;

namespace App.Forms
{
	public class ChunkedReader : FileStreamSource

{
		private readonly byte[] buffer;
		private readonly long clusterSize;
		private readonly long sectorsPerCluster;
		private readonly long clusterCount;
		/// <summary>
		/// Each entry holds the file offset of one second-level table, and l2Size consecutive
		/// clusters share one entry.
		/// </summary>
		private readonly ulong[] l1Table;
		private readonly int l2Size;
		/// <summary>
		/// Holds the second-level table named by loadedMap; each entry gives the file offset and
		/// flag bits of one cluster.
		/// </summary>
		private readonly ulong[] l2Table;
		private readonly byte[] clusterBuffer;
		private long loadedMap = -1;
		private long loadedCluster = -1;

		public ChunkedReader(string fileName, int readOnly) : base(fileName, readOnly)
		{
			this.buffer = new byte[65536];

			fileStream.Read(this.buffer, 0, 512);
			if(buffer[0] != 0x51 || buffer[1] != 0x46 || buffer[2] != 0x49 || buffer[3] != 0xFB)
				throw new ApplicationException(StringTable.FD());

			int sp = 4;
			// Fields read here without keeping the value still move sp forward, so the fields that
			// are kept are taken at their header offsets.
			Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp)); sp += 4;
			Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, sp)); sp += 8;
			Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp)); sp += 4;
			int sizeExp = (int)(Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp))); sp += 4;
			// The cluster must be no smaller than a sector (16 gives 65536 bytes), and 31 or more
			// is refused so 1 << sizeExp stays a positive int.
			if (sizeExp < 0 || sizeExp > 30 || (1L << sizeExp) < this.SectorSize())
				throw new ApplicationException(StringTable.FD());
			this.clusterSize = 1 << sizeExp; 
			this.SetLength((long)Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, sp))); sp += 8;
			Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp)); sp += 4;
			int dvatableSize = (int)(Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp))); sp += 4;
			long dvAddress = (long)Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, sp)); sp += 8;
			Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, sp)); sp += 8;
			Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp)); sp += 4;
			Utilities.ToBigEndian32(BitConverter.ToUInt32(this.buffer, sp)); sp += 4;
			Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, sp)); sp += 8;
		   
			if (this.Length() < 0) throw new ApplicationException(StringTable.FD());
			// The first-level table, at 8 bytes per entry, must lie wholly inside the file: 4
			// entries at offset 196608 need 32 bytes before the file end.
			if (dvatableSize < 0 || dvAddress < 0 || dvAddress > this.fileStream.Length
				|| (long)dvatableSize * 8 > this.fileStream.Length - dvAddress)
				throw new ApplicationException(StringTable.FD());

			this.SetSectorCount(this.Length() / this.SectorSize()); 
			// Rounds up so a partial last cluster still counts: a length of 100000 with 65536-byte
			// clusters gives 2 clusters.
			this.clusterCount = (this.Length() + this.clusterSize - 1) / this.clusterSize;
			this.sectorsPerCluster = this.clusterSize / this.SectorSize();
			this.clusterBuffer = new byte[this.clusterSize];
			this.l1Table = new ulong[dvatableSize];
			this.ReadTable(dvAddress, this.l1Table, dvatableSize);
			// A second-level table fills one cluster with 8-byte entries, so 65536-byte clusters
			// give 8192 entries.
			this.l2Size = (int)(this.clusterSize / 8);
			this.l2Table = new ulong[this.l2Size];
			this.SetLabel(StringTable.Wz());
			this.SetModel(StringTable.wA());
		}

		protected override void FillCache(int count)

		{
			/* reader bytes are in inner buffer? No? Reload inner buffer */
			if(this.position < this.cacheStart || this.position + count >= this.cacheStart + this.cacheSize)
			{
				// The window is centred on the read position, aligned down to a sector and clamped
				// to [0, Length - cacheSize]. For example, position 100000 with a 65536-byte cache
				// and 512-byte sectors gives 67232, which aligns down to 67072.
				this.cacheStart = this.position - this.cacheSize / 2;
				/* since we calculating beginning, ensure to align it ... */
				this.cacheStart /= SectorSize(); this.cacheStart *= SectorSize();
				if (this.cacheStart < 0) this.cacheStart = 0;
				else if (this.cacheStart + this.cacheSize > this.Length()) this.cacheStart = this.Length() - this.cacheSize;

				/* read buffer - a sectors if needed */
				long sector = this.cacheStart / SectorSize();
				int num = this.cacheSize; int pi = 0;
				while (num > 0)
				{
					int pins = SectorSize(); if (pins > num) pins = num;
					this.ReadSector(sector, this.cache, pi, pins);
					sector++; pi += pins; num -= pins;
				}
			}
		}

		private void ReadSector(long sector, byte[] buffer, int offset, int count)
		{
			// With 128 sectors per cluster, sector 300 falls in cluster 2, at byte (300 % 128) *
			// 512 = 22528 of that cluster.
			int block = (int)(sector / this.sectorsPerCluster);
			if (block >= this.clusterCount) throw new ApplicationException(StringTable.wa());

			// A repeat read of the same cluster reuses clusterBuffer without touching the file.
			if (this.loadedCluster != block)
			{
				this.loadedCluster = block;

				this.LoadBlock(block);
			}

			int blockPosition = (int)(sector % this.sectorsPerCluster) * SectorSize();
			Array.Copy(this.clusterBuffer, blockPosition, buffer, offset, count);
		}

		private void LoadBlock(long pBlock)

		{
			// With 8192 entries per table, cluster 10000 uses first-level entry 1 and second-level
			// entry 1808.
			long l2Index = pBlock % this.l2Size;
			long section = pBlock / this.l2Size;
			if (section < 0 || section >= this.l1Table.Length) throw new ApplicationException(StringTable.wa());
			// The mask drops the top four bits and the low nine bits, leaving a 512-byte-aligned
			// file offset.
			long positionOfMap = (long)this.l1Table[section] & 0x0FFFFFFFFFFFFE00L;

			/* read map */
			this.LoadMap(positionOfMap);

			long positionOfBlock = (long)this.l2Table[l2Index] & 0x0FFFFFFFFFFFFE00L;
			
			/* an unallocated cluster (no offset) reads as zeros, as a zero cluster does */
			bool empty = positionOfBlock == 0 || (this.l2Table[l2Index] & 0x0000000000000001) != 0;
			// An entry with bit 62 set is refused with an exception before the empty case is
			// considered.
			bool zeros = (this.l2Table[l2Index] & 0x4000000000000000) != 0;

			if (zeros) throw new ApplicationException(StringTable.wB());
			if (empty) Array.Clear(this.clusterBuffer, 0, this.clusterBuffer.Length);
			else
			{
				this.fileStream.Seek(positionOfBlock, SeekOrigin.Begin);
				this.fileStream.Read(this.clusterBuffer, 0, this.clusterBuffer.Length);
			}
		}

		private void LoadMap(long pMap)
		
		{
			// Keyed on the table's file offset, so clusters that share a second-level table read
			// it only once in a row.
			if (pMap == this.loadedMap) return;
			this.loadedMap = pMap;
			/* an unallocated L2 table (offset 0) holds only unallocated clusters */
			if (pMap == 0) Array.Clear(this.l2Table, 0, this.l2Size);
			else this.ReadTable(this.loadedMap, this.l2Table, this.l2Size);
		}

		private void ReadTable(long dwMap, ulong[] map, int pMap)

		{
			/* read map in buffer and process it to 64 bit integers */
			this.fileStream.Seek(dwMap, SeekOrigin.Begin);

			// Entries are read in 512-byte chunks of 64 entries each. The chunk is refilled
			// whenever c reaches its end, and each entry is converted from big-endian.
			int s = 512; //512 is fixed size of bufer for map data
			int c = s;
			for (int i = 0; i < pMap; i++)
			{
				if (c >= s)
				{
					this.fileStream.Read(this.buffer, 0, s);
					c = 0;
				}
				map[i] = Utilities.ToBigEndian64(BitConverter.ToUInt64(this.buffer, c));
				c += 8;
			}
		}
	}
}
