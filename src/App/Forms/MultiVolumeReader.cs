/*
 * Presents a disk image split over one or more volume files as one sector-addressable source. Each
 * VolumePart scans its file's atoms, recording where block data lives and copying each block's
 * 32-bit offset into one offsetTable shared by ref across all parts. The first part allocates that
 * table once it reads the geometry atom. The constructor opens the given file and, if geometry was
 * found, opens numbered sibling files in order, each starting at the running block count.
 * FillCache fills the base cache through ReadSector, which keeps one decoded block in blockBuffer
 * and asks the part covering that block to fill it.
 */
using Core;
using App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace App.Forms
{
	public class MultiVolumeReader : FileStreamSource
	{
		private int blockTotal;

		private int sectorsPerBlock;
		private byte[] blockBuffer;
		/// <summary>
		/// Indexed by global block number across all parts; the top bit marks a deflate-compressed
		/// block and the low 31 bits give its offset.
		/// </summary>
		private uint[] offsetTable;

		/// <summary>
		/// Starts at -1 so the first ReadSector always loads a block.
		/// </summary>
		private int loadedBlock = -1;

		private List<VolumePart> volumes = new List<VolumePart>();

		public MultiVolumeReader(string fileName, int readOnly)
			: base(fileName, readOnly)
		{

			string baseName = Path.GetFileNameWithoutExtension(fileName);
			string baseDir = Path.GetDirectoryName(fileName);

			// Passing offsetTable by ref lets this part create the array when it reads the
			// geometry atom; later parts then fill their range of the same array.
			VolumePart firstPart = new VolumePart(fileName, 0, ref this.offsetTable);
			blockTotal = firstPart.TotalBlocks();
			this.sectorsPerBlock = firstPart.SectorsPerBlock();
			this.SetSectorSize(firstPart.SectorSize());
			if (blockTotal <= 0 || this.sectorsPerBlock <= 0 || this.SectorSize() <= 0) throw new ApplicationException(StringTable.FD());
			// The block buffer is one int-indexed array, so a block may not exceed int.MaxValue
			// bytes.
			if ((long)this.sectorsPerBlock * this.SectorSize() > int.MaxValue) throw new ApplicationException(StringTable.FD());

			this.volumes.Add(firstPart);

			this.SetSectorCount((long)blockTotal * this.sectorsPerBlock); 
			this.SetLength(this.SectorCount() * this.SectorSize());
			this.blockBuffer = new byte[this.sectorsPerBlock * this.SectorSize()];
            if (firstPart.HeaderRead())
            {
                // Block numbers for the next file start where the earlier files' table entries
                // end, so a first file holding 1000 blocks makes the second start at block 1000.
                int firstOffset = firstPart.BlockCount();

                // Sibling numbering starts at 2 because i is incremented before use. The loop
                // stops once the blocks found cover blockTotal or the next numbered file is
                // missing.
                int i = 1; 
                while (firstOffset < blockTotal) 

                { 
                    i++;
                    string vmFile = Path.Combine(baseDir, baseName) + StringTable.WX() + i.ToString(StringTable.CachedText166());

                    if (!File.Exists(vmFile)) break; /*we can work with only one file, too */

                    VolumePart part = new VolumePart(vmFile, firstOffset, ref this.offsetTable);
                    firstOffset += part.BlockCount();
                    this.volumes.Add(part);
                }

                this.SetLabel(StringTable.Wx());
                this.SetModel(StringTable.WY() + this.volumes.Count.ToString() + StringTable.Wy());
            }
        }

		protected override void FillCache(int count)
		{
			/* reader bytes are in inner buffer? No? Reload inner buffer */
			if (this.position < this.cacheStart || this.position + count >= this.cacheStart + this.cacheSize)
			{
				// Centres the window on the position, aligns it down to a sector and clamps it
				// into the image, then reads cacheSize bytes one sector at a time.
				this.cacheStart = this.position - this.cacheSize / 2;
				/* since we calculating beginning, ensure to align it ... */
				this.cacheStart /= this.SectorSize(); this.cacheStart *= this.SectorSize();
				if (this.cacheStart < 0) this.cacheStart = 0;
				else if (this.cacheStart + this.cacheSize > this.Length()) this.cacheStart = this.Length() - this.cacheSize;

				/* read buffer - a sectors if needed */
				long sector = this.cacheStart / this.SectorSize(); 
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
			// With 128 sectors per block and 512-byte sectors, sector 300 is block 2 and is copied
			// from byte 22528 of blockBuffer.
			int vm = (int)(sector / this.sectorsPerBlock);
			if (vm >= blockTotal) throw new ApplicationException(StringTable.WZ());

			if (this.loadedBlock != vm)
			{
				this.loadedBlock = vm;
				// Clearing first means a block that no part or segment covers reads as zeros.
				Array.Clear(this.blockBuffer, 0, this.blockBuffer.Length);
                foreach (VolumePart i in this.volumes)
                {
                    // StartBlock and EndBlock are inclusive; a part with no blocks has EndBlock =
                    // StartBlock - 1 and matches nothing.
                    if (vm >= i.StartBlock() && vm <= i.EndBlock())
                    {
                        i.ReadSegment(this.blockBuffer, vm, this.offsetTable);
                        break;
                    }
                }


            }

            int vmpos = (int)(sector % this.sectorsPerBlock) * SectorSize();
			Array.Copy(this.blockBuffer, /*from position*/ vmpos, buffer, offset, count);
		}


		private class VolumePart
		{
			private Stream stream;
			private byte[] atomBuffer;
			/// <summary>
			/// Set when this part's first block offset is below 512; offsets then count from the
			/// segment's data atom instead of from the start of the file.
			/// </summary>
			private bool relativeOffsets;

			private bool headerRead;
			[System.Runtime.CompilerServices.SpecialName]
			public bool HeaderRead()
			{
				return this.headerRead;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetHeaderRead(bool value)
			{
				this.headerRead = value;
			}

			private int totalBlocks;
			[System.Runtime.CompilerServices.SpecialName]
			public int TotalBlocks()
			{
				return this.totalBlocks;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetTotalBlocks(int value)
			{
				this.totalBlocks = value;
			}

			private int sectorsPerBlock;
			[System.Runtime.CompilerServices.SpecialName]
			public int SectorsPerBlock()
			{
				return this.sectorsPerBlock;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetSectorsPerBlock(int value)
			{
				this.sectorsPerBlock = value;
			}

			private int sectorSize;
			[System.Runtime.CompilerServices.SpecialName]
			public int SectorSize()
			{
				return this.sectorSize;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetSectorSize(int value)
			{
				this.sectorSize = value;
			}

			private int startBlock; 
			[System.Runtime.CompilerServices.SpecialName]
			public int StartBlock()
			{
				return this.startBlock;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetStartBlock(int value)
			{
				this.startBlock= value;
			}

			private int endBlock;
			[System.Runtime.CompilerServices.SpecialName]
			public int EndBlock()
			{
				return this.endBlock;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetEndBlock(int value)
			{
				this.endBlock = value;
			}

			private int blockCount;
			[System.Runtime.CompilerServices.SpecialName]
			public int BlockCount()
			{
				return this.blockCount;
			}
			[System.Runtime.CompilerServices.SpecialName]
			private void SetBlockCount(int value)
			{
				this.blockCount = value;
			}
			

			private List<VolumeSegment> segments = new List<VolumeSegment>();

			/// <summary>
			/// Describes one data atom. DataOffset is the file position of its header, and
			/// startBlock..endBlock (inclusive, global numbering) are the blocks whose offsets came
			/// from the table atom that follows it.
			/// </summary>
			private class VolumeSegment
			{
				public long DataOffset;
				public int startBlock;
				public int endBlock;
			}

			public VolumePart(string fileName, int firstVmpOffset, ref uint[] offsetTable)
			{
				this.SetStartBlock(firstVmpOffset);

				this.stream = new System.IO.FileStream(fileName,
					System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

				this.atomBuffer = new byte[65536];

				// The 13-byte file header must have 1 at byte 8, a nonzero little-endian 16-bit
				// value at byte 9 and zero at byte 11.
				this.stream.Read(this.atomBuffer, 0, 13);
				if (this.atomBuffer[8] != 1 || Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.atomBuffer, 9)) == 0 || Utilities.ToLittleEndian16(BitConverter.ToUInt16(this.atomBuffer, 11)) != 0)
					throw new ApplicationException(StringTable.FD());

				VolumeSegment segment = null;
				// Each atom starts with a 76-byte header: a 16-byte null-terminated ASCII type, 8
				// skipped bytes, the 8-byte total atom size including this header, 40 skipped
				// bytes and 4 ignored bytes.
				uint headerSize = 76u; this.SetBlockCount(0);
				while (this.stream.Position < this.stream.Length)
				{
					this.stream.Read(this.atomBuffer, 0, (int)headerSize);
					int pi = 0;
					string atomType = Utilities.TruncateAtNull(Encoding.ASCII.GetString(this.atomBuffer, pi, 16));
					pi += 16;
					Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.atomBuffer, pi));
					pi += 8;
					UInt64 atomToRead = Utilities.ToLittleEndian64(BitConverter.ToUInt64(this.atomBuffer, pi));
					pi += 8;
					pi += 40; Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi));
					pi += 4;

					// An atom of the end type or of zero size ends the scan; vmp is the payload
					// size left after the header.
					if (atomType.Equals(StringTable.Lk()) || atomToRead == 0) break;

					long vmp = (long)atomToRead - headerSize;
					if (vmp < 0) throw new ApplicationException(StringTable.FD());

					/* Atom types */
					if (atomType.Equals(StringTable.LL()))
					{
						// The table payload starts with 24 bytes whose first 32-bit value is the
						// number of block offsets that follow.
						this.stream.Read(this.atomBuffer, 0, 24);
						int atomNums = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, 0));

						// Going past the declared total is only logged; the bounds check below
						// still refuses writes past the end of offsetTable.
						if (this.BlockCount() + atomNums > this.TotalBlocks()) Utilities.WriteLog(StringTable.Yo());
						// Offsets are stored only after a data atom has been seen, and they are
						// tied to the most recent one.
						if (segment != null)
						{
							if (offsetTable == null || atomNums < 0 || firstVmpOffset >= offsetTable.Length
								|| (long)firstVmpOffset + this.BlockCount() + atomNums > offsetTable.Length)
								throw new ApplicationException(StringTable.FD());

							// A part starting at block 1000 that already holds 200 blocks and
							// reads 50 entries gets segment blocks 1200..1249.
							segment.startBlock = firstVmpOffset + this.BlockCount();
							segment.endBlock = segment.startBlock + atomNums - 1;

							for (int i = 0; i < atomNums; i++)
							{
								this.stream.Read(this.atomBuffer, 0, 4);

								offsetTable[firstVmpOffset + this.BlockCount()] = Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, 0));
								int pai = this.BlockCount();
								this.SetBlockCount(pai + 1);

							}
							// Tests the first entry of this part with the compressed bit masked
							// off.
							if ((offsetTable[firstVmpOffset] & 0x7FFFFFFFu) < 512) this.relativeOffsets = true;
						}

						/* trailing 4 bytes of the atom */
						this.stream.Read(this.atomBuffer, 0, 4);
					}

					else if (vmp < this.atomBuffer.Length)
					{
						// Payloads under 64 KiB are read whole into atomBuffer for the type checks
						// below.
						this.stream.Read(this.atomBuffer, 0, (int)vmp);
						/* Atom Types with data less than < 64kb, processed to the memory */
						if (atomType.Equals(StringTable.Lm()) || atomType.Equals(StringTable.LN()))
						{
							try
							{
								MemoryStream buffer = new MemoryStream(this.atomBuffer, 2, (int)vmp - 2);
								MemoryStream bufferPack = new MemoryStream();
								using (var decompressor = new System.IO.Compression.DeflateStream(buffer, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true))
								{
									decompressor.CopyTo(bufferPack);
								}

								bufferPack.Seek(0, SeekOrigin.Begin);
								byte[] inflated2 = new byte[bufferPack.Length];
								bufferPack.Read(inflated2, 0, inflated2.Length);
								if (!atomType.Equals(StringTable.Lm())) Encoding.Unicode.GetString(inflated2);
								else Encoding.ASCII.GetString(inflated2);
							}
							catch
							{
								/* CRC or rubbish data */
							}
						}

						else if (atomType.Equals(StringTable.Ln()) || atomType.Equals(StringTable.YP()))
						{
							// Geometry is read as little-endian 32-bit values from payload offset
							// 4: total blocks, sectors per block and sector size. The first part
							// to reach this point allocates the shared offsetTable.
							pi = 4; this.SetTotalBlocks((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
							pi += 4; this.SetSectorsPerBlock((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
							pi += 4; this.SetSectorSize((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
							pi += 4; this.SetHeaderRead(true);
							if (this.TotalBlocks() < 0) throw new ApplicationException(StringTable.FD());
							if (offsetTable == null) offsetTable = new uint[this.TotalBlocks()];

						}
						else if (atomType.Equals(StringTable.jL()) && this.HeaderRead() == false)
						{
							// Uses the same geometry layout, but only while no geometry atom has
							// been read. It does not set HeaderRead, so the outer constructor will
							// not look for sibling files on this atom alone.
							pi = 4;
							if (this.HeaderRead() == false)
							{
								this.SetTotalBlocks((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
								pi += 4; this.SetSectorsPerBlock((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
								pi += 4; this.SetSectorSize((int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.atomBuffer, pi)));
								pi += 4;
								if (this.TotalBlocks() < 0) throw new ApplicationException(StringTable.FD());
								if (offsetTable == null) offsetTable = new uint[this.TotalBlocks()];
							};
						}

					}

					/* large vmps will be processed into the vmp pool */
					else if (atomType.Equals(StringTable.Lp()))
					{
						// Large data atoms are not read here; only their header position is
						// recorded and the payload is skipped.
						segment = new VolumeSegment(); this.segments.Add(segment);
						segment.DataOffset = this.stream.Position - headerSize;
						this.stream.Seek(vmp, SeekOrigin.Current);
					}
					else
					{
						this.stream.Seek(vmp, SeekOrigin.Current);
					}
				}

				// Inclusive last block, which equals StartBlock - 1 when the part holds no blocks.
				this.SetEndBlock(firstVmpOffset + this.BlockCount() - 1);
			}


			/// <summary>
			/// Closes the part's file when the part is collected.
			/// </summary>
			~VolumePart()
			{
				Utilities.DisposeQuietly(this.stream);
			}

			/// <summary>
			/// The sector argument is the global block number from ReadSector. If no segment of
			/// this part covers it, the buffer stays as the caller cleared it.
			/// </summary>
			public void ReadSegment(byte[] buffer, int sector, uint[] offsetTable)
			{
				/* find segment */
				VolumeSegment segment = null;
				foreach (VolumeSegment candidate in this.segments)
					if (sector >= candidate.startBlock && sector <= candidate.endBlock)
					{ segment = candidate; break; }

				/* no segment loaded for this block */
				if (segment == null) return;
				if (sector < 0 || sector >= offsetTable.Length) return;
				uint offset = offsetTable[sector];
				// The top bit marks a deflate-compressed block and the low 31 bits are its offset.
				// For example, 0x80000010 is compressed at offset 16; with relative offsets and
				// DataOffset 1000, it seeks to 1018, where the + 2 skips two bytes before the
				// deflate data.
				bool compressed = (offset & 0x80000000) != 0;
				offset &= 0x7FFFFFFF;

				if (compressed)
				{
					if (this.relativeOffsets) this.stream.Seek(segment.DataOffset + offset + 2, SeekOrigin.Begin);
					else this.stream.Seek(offset + 2, SeekOrigin.Begin);

					using (var decompressor = new System.IO.Compression.DeflateStream(this.stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true))
					{
						int total = 0;
						// Inflates until the block buffer is full or the stream ends; a short
						// block leaves the rest of the buffer zero.
						while (total < buffer.Length)
						{
							int got = decompressor.Read(buffer, total, buffer.Length - total);
							if (got <= 0) break;
							total += got;
						}
					}
				}
				else
				{
					if (this.relativeOffsets) this.stream.Seek(segment.DataOffset + offset, SeekOrigin.Begin);
					else this.stream.Seek(offset, SeekOrigin.Begin);

					// Uncompressed blocks are copied as buffer.Length raw bytes from the offset.
					this.stream.Read(buffer, 0, buffer.Length);
				}
			}
		}
	}
}
