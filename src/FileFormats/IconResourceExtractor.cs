/*
 * Recognises Windows executables and DLLs by a DOS MZ header followed by a PE signature, estimates
 * their length and pulls out icons and key/value strings from the resource section. Detect works
 * on an in-memory buffer. ReadPeIcons reads the same headers from a stream through SharedBuffer,
 * walks the section table to work out the length and locate the resource section, then loads that
 * section whole. CollectResourceData walks the section's directory tree for type 3 and type 16
 * entries. Icons become the thumbnail on Windows, and GetFilesFromManifest parses the type 16
 * blobs into metadata and a file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ObriRa.Formats;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
	public class IconResourceExtractor : Carver
	{
		/// <summary>
		/// Index 0 is the executable format and index 1 the DLL format. Detect picks them by these
		/// positions.
		/// </summary>
		public IconResourceExtractor()
		{
			Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.LF(), StringTable.Lq()));
			Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.LF(), StringTable.LR()));
		}

		public override FormatDefinition Detect(byte[] buffer, DiskStream diskReader, long cluster)
		{
			FormatDefinition rtn = null;

			if (buffer[0] == 'M' && buffer[1] == 'Z')
			{
				//get the offset of the PE header
				int ofs = 0x2;
				// The DOS header fields are read in order from offset 2. After the reserved runs,
				// ofs reaches 60, where the 32-bit offset of the PE header is stored.
				UInt16 cblp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 cp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 crlc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 cparhdr = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 minalloc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 maxalloc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 ss = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 sp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 csum = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 ip = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 cs = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 lfarlc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 ovno = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				ofs += 8; //reserved
				UInt16 oemid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 oeminfo = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				ofs += 20; //reserved
				int peOfs = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, ofs)); ofs += 4;

				// cblp counts bytes in the last 512-byte page, so a value above 512 rejects the
				// buffer, as do zero pages and minalloc above maxalloc.
				if (cblp > 512 || cp == 0 || minalloc > maxalloc) return null; //is DOS MZ EXE?
				// The 24 bytes of PE signature and file header must fit in the buffer. A negative
				// peOfs passes this test and is caught by the next check.
				if (buffer.Length < peOfs + 0x18) return null;
				ofs = peOfs;
				if (ofs < 0) return null;
				UInt32 peHdr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, ofs)); ofs += 4;
				UInt16 machine = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 sections = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt32 timestamp = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, ofs)); ofs += 4;
				UInt32 coffSymbolTable = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, ofs)); ofs += 4;
				UInt32 symbols = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, ofs)); ofs += 4;
				UInt16 sizeOpHeader = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;
				UInt16 characteristics = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, ofs)); ofs += 2;

				if (peHdr != 0x4550) return null; //is PE EXE?
				else
				{
					// The DLL bit is tested first, so a file with both bits set counts as a DLL. A
					// file with neither bit yields null.
					if ((characteristics & 0x2000) != 0) //is DLL
						rtn = Formats()[1];
					else if ((characteristics & 0x2) != 0) //is EXE
						rtn = Formats()[0];
				}
			}


			return rtn;
		}

		/// <summary>
		/// These user32 calls are reached only when Utilities.IsWindows is true.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern IntPtr CreateIconFromResourceEx(byte[] presbits, uint dwResSize, bool fIcon, uint dwVer, int cxDesired, int cyDesired, uint Flags);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DeleteObject(IntPtr hObject);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DestroyIcon(IntPtr hIcon);

		public override void Extract(Stream stream, ref System.Drawing.Image thumbnail, ref string name, ref ExtractStatus info, MetadataSink settings, bool abort)
		{
			thumbnail = null;
			info = ExtractStatus.None;
			long cluster = stream.Length;
			string descr = StringTable.CachedText15();
			ReadPeIcons(stream, ref cluster, ref thumbnail, true, true, settings, ref descr);
		}

		/// <summary>
		/// Carving stores the computed length in FileSize and the name taken from the manifest in
		/// Name; no thumbnail is built.
		/// </summary>
		public override void Carve(DiskStream reader, RecordSnapshot recoveredFile)
		{
			Image thumb = null;
			using (SliceStream data = new SliceStream(reader, recoveredFile.Id))
			{
				// execute is true, so the resource section is parsed and Name can be set from it.
				ReadPeIcons(data, ref recoveredFile.FileSize, ref thumb, false, true, new MetadataSink(), ref recoveredFile.Name);
			}
		}

		/// <summary>
		/// fileLength ends as the largest end offset found among section data, relocation fields
		/// and the COFF symbol table, or 0 when the headers are rejected. After computing the
		/// length, the method stops unless execute is true.
		/// </summary>
		public void ReadPeIcons(Stream fsExe, ref long fileLength, ref System.Drawing.Image thumb, bool createThumb, bool execute /* if true, also reads the resources and extracts the file name */, MetadataSink settingsX, ref string name)
		{
			
			fileLength = 0;

			// The stream is assumed to start at the DOS header. After parsing, ofs is 64, the same
			// as the stream position.
			fsExe.Read(SharedBuffer, 0, 64);

			int ofs = 0x2;
			UInt16 cblp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 cp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 crlc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 cparhdr = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 minalloc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 maxalloc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 ss = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 sp = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 csum = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 ip = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 cs = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 lfarlc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 ovno = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			ofs += 8; //reserved
			UInt16 oemid = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 oeminfo = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			ofs += 20; //reserved
			UInt32 peOfs = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;

			if (cblp > 512 || cp == 0 || minalloc > maxalloc) return; //is DOS MZ EXE?
			// This moves from position 64 to peOfs. For example, a peOfs of 0x80 seeks 64 bytes
			// forward.
			fsExe.Seek(peOfs - ofs, SeekOrigin.Current);
			fsExe.Read(SharedBuffer, 0, 24);
			ofs = 0;

			UInt32 peHdr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
			UInt16 machine = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 sections = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt32 timestamp = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
			UInt32 coffSymbolTable = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
			UInt32 symbols = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
			UInt16 sizeOpHeader = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			UInt16 characteristics = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
			fsExe.Seek(sizeOpHeader, SeekOrigin.Current);

			fileLength = 0;

			UInt32 rva = 0;
			UInt32 resOffset = 0;
			UInt32 resLength = 0;

			if (sections > 256) return; //sanity check?
			for (int i = 0; i < sections; i++)
			{
				fsExe.Read(SharedBuffer, 0, 40);
				if (fsExe.Position >= fsExe.Length) return; //end of stream?

				ofs = 0;

				string sectionName = System.Text.Encoding.ASCII.GetString(SharedBuffer, ofs, 8); ofs += 8;
				int indexOfNull = sectionName.IndexOf('\0');
				if (indexOfNull >= 0)
					sectionName = sectionName.Substring(0, indexOfNull);

				UInt32 virtSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt32 virtAddress = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt32 dataSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt32 dataOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt32 relocOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt32 lineNumOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;
				UInt16 relocCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
				UInt16 lineNumCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, ofs)); ofs += 2;
				UInt32 sectionFlags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, ofs)); ofs += 4;

				// This section's virtual address later turns resource RVAs into indexes in the
				// loaded bytes. A later matching section overwrites an earlier one.
				if (sectionName == StringTable.Lr())
				{
					rva = virtAddress;
					resOffset = dataOffset;
					resLength = dataSize;
				}

				
				// Each end offset can only raise fileLength. A section at 0x400 holding 0x1000
				// bytes raises it to 0x1400. Data sizes that are not multiples of 32 are left out.
				if (dataSize > 0 && dataSize % 32 == 0 && dataOffset + dataSize > fileLength)
				{
					fileLength = dataOffset + dataSize;
				}
				if (relocCount > 0 && relocOffset + relocCount > fileLength) 
				{
					fileLength = relocOffset + relocCount;
				}
				
			}

			// COFF symbol records are 18 bytes each. A count of 65536 or more is ignored.
			if (symbols > 0 && symbols < 65536 && coffSymbolTable + 18 * symbols > fileLength)
			{
				fileLength = coffSymbolTable + 18 * symbols;
			}
			

			if (!execute) return;

			//extract resource data
			
			if (resOffset == 0 || resLength == 0 || resOffset + resLength > (UInt32) fileLength || resLength > 0x1000000) //must be a corrupt entry or we're ignoring a giant resource
				return;

			// Indexes into buf are offsets from the section start. Sections over 16 MiB, or ending
			// past fileLength, were turned away just above.
			byte[] buf = new byte[resLength];
			fsExe.Seek(resOffset, SeekOrigin.Begin);
			fsExe.Read(buf, 0, (int)resLength);
			List<byte[]> icons = new List<byte[]>();
			List<byte[]> manifests = new List<byte[]>();
			
			try
			{
				// If either walk throws, the error is logged and whatever was already gathered is
				// still used.
				CollectResourceData(buf, rva, 0, 0, 3, icons);
				CollectResourceData(buf, rva, 0, 0, 16, manifests);
			}
			catch (Exception ex)
			{
				Utilities.LogException(ex);
			}
			if (Utilities.IsWindows)
			{
				if (createThumb)
				{
					if (icons.Count > 0)
					{
						System.Drawing.Image img = null;
						ushort bestBitDepth = 0;
						for (int i = 0; i < icons.Count; i++)
						{
							try
							{
								// Each icon image starts with a bitmap info header holding the
								// width at byte 4, the height at byte 8 and the bit count at byte
								// 14. The stored height covers the image and its mask, so 32 wide
								// by 64 high is taken as 32x32.
								int width = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(icons[i], 4));
								int height = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(icons[i], 8));
								ushort bitCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(icons[i], 14));
								if (width == height / 2) height /= 2;
								// A zero handle means the bytes did not form a usable icon.
								IntPtr hIcon = CreateIconFromResourceEx(icons[i], (uint)icons[i].Length, true, 0x00030000, width, height, 0);
								if (hIcon == IntPtr.Zero) continue; //ignore broken images
								img = Icon.FromHandle(hIcon).ToBitmap();
								// ToBitmap has already copied the pixels, so the handle can be
								// released.
								DestroyIcon(hIcon);
								// A higher bit count wins first, then a greater width at an equal
								// or higher count. Given 32x32 at 8 bits, then 16x16 at 32 bits,
								// then 48x48 at 32 bits, each one replaces the last, while a
								// following 24-bit image would not.
								if (thumb == null)
								{
									thumb = img;
									bestBitDepth = bitCount;
								}
								else if (bitCount > bestBitDepth)
								{
									thumb = img;
									bestBitDepth = bitCount;
								}
								else if (img.Width > thumb.Width && bitCount >= bestBitDepth)
								{
									thumb = img;
									bestBitDepth = bitCount;
								}
							}
							catch
							{
							}
						}
					}
				}
			}

			//get manifest for filenames and embedded file detection
			try
			{
				// Every pair goes into settingsX. A matching key sets name from the path, without
				// its extension. If that name is empty it becomes null, and the remaining blobs
				// are skipped.
				foreach (byte[] manifest in manifests)
				{
					List<ResourceEntry> files = new List<ResourceEntry>();
					GetFilesFromManifest(manifest, 0, files);
					bool found = false;
					foreach (ResourceEntry file in files)
					{
						if (file.Name == StringTable.LS())
						{
							name = Path.GetFileNameWithoutExtension(file.Path);
							if (name != null && name.Length == 0)
							{
								name = null;
								found = true;
							}
						}
						settingsX.Add3(file.Name, file.Path);
					}
					if (found) break;
				}
			}
			catch
			{
			}
		}

		class ResourceEntry
		{
			public string Name;
			public string Path;
		}

		/// <summary>
		/// Finds the fixed marker, steps 30 bytes past its start and aligns, then reads one block
		/// of records. Each record has a three-ushort header (size, value length, type), a UTF-16
		/// key ending in 00 00, and, if bytes remain, a UTF-16 value, each padded to 4 bytes. Each
		/// key/value pair is appended to files.
		/// </summary>
		private void GetFilesFromManifest(byte[] data, int offset, List<ResourceEntry> files)
		{
			int firstOffset = offset;
			offset = Utilities.IndexOfAscii(data, StringTable.Ls(), offset, data.Length);
			if (offset < 0) return;
			offset += 30; // skip this stuff to get to the section header
			// (offset + 3) & ~3 rounds up to a multiple of 4, so 37 becomes 40 and 40 stays 40.
			offset = (offset + 3) & ~3; //advance to next 4-byte boundary
			ushort sizeBlockHdr = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;
			ushort typeHdr = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;
			ushort sizeHdr = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;

			int firstXmlScan = offset;
			for (; offset < data.Length - 1; offset += 2)
			{
				if (data[offset] == 0 && data[offset + 1] == 0) break;
			}
			if (offset - firstXmlScan - 2 < 0) return;
			string what1 = System.Text.Encoding.Unicode.GetString(data, firstXmlScan, offset - firstXmlScan - 2);  //stuff we don't care about, doesn't need to be aligned
			offset += 2; //skip 00 00
			offset = (offset + 3) & ~3; //advance to next 4-byte boundary

			// The bytes left are counted from firstOffset using the block size read above.
			int sizeBlockLeft = sizeBlockHdr - (offset - firstOffset);
			while (sizeBlockLeft > 0)
			{
				int sectionStart = offset;
				ushort sizeSection = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;
				UInt16 dataOffSet = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;
				UInt16 zero1 = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset)); offset += 2;

				// A zero size would never advance the offset, so it ends the walk.
				if (sizeSection == 0) 
					break;

				// A record with type 0 is skipped whole. Its 6 header bytes have already been
				// consumed.
				if (zero1 == 0) //advance past this section
				{
					sizeBlockLeft -= sizeSection;
					offset += sizeSection - 6;
					continue;
				}

				if (sizeSection > 6)
				{
					//go past the xml tag data for now
					firstXmlScan = offset;
					while (firstXmlScan < data.Length - 1 && !(data[firstXmlScan] == 0 && data[firstXmlScan + 1] == 0))
						firstXmlScan += 2;
					string tag = System.Text.Encoding.Unicode.GetString(data, offset, firstXmlScan - offset);

					offset = firstXmlScan + 2; // skip 00 00
					offset = (offset + 3) & ~3; //advance to next 4-byte boundary

					//read the file name
					if (sizeSection > offset - sectionStart)
					{
						firstXmlScan = offset;
						for (; firstXmlScan < data.Length - 1; firstXmlScan += 2)
						{
							if (data[firstXmlScan] == 0 && data[firstXmlScan + 1] == 0)
								break;
						}
						// The value runs up to the next 00 00 pair. The key and the value form one
						// entry.
						string file = System.Text.Encoding.Unicode.GetString(data, offset, firstXmlScan - offset);

						ResourceEntry mf = new ResourceEntry();
						mf.Name = tag;
						mf.Path = file;
						files.Add(mf);

						offset = firstXmlScan + 2; // skip 00 00
						offset = (offset + 3) & ~3; //advance to next 4-byte boundary
					}
				}
				// Subtracting the bytes consumed keeps the loop within the block size.
				sizeBlockLeft -= (offset - sectionStart);
			}
		}

		/// <summary>
		/// Reads a 16-byte directory header at offset, followed by its 8-byte entries, all relative
		/// to the start of data. At level 0 only entries whose id equals WANT are kept, and at
		/// levels 1 and 2 all entries are. Entries with the high bit set are subdirectories, walked
		/// before this directory's data entries. Each data entry's bytes, found at the RVA minus
		/// addrOffset, are copied into list.
		/// </summary>
		public void CollectResourceData(byte[] data, UInt32 addrOffset, UInt32 offset, int level, int WANT, List<byte[]> list)
		{
			// The walk goes no deeper than level 2, so looping offsets cannot recurse without end.
			if (level > 2) return; //max recursion check
			if (offset + 16 >= data.Length) return; //end of data

			int ofs = (int)offset;
			UInt32 characteristics = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;
			UInt32 timestamp = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;
			UInt16 verMajor = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, ofs)); ofs += 2;
			UInt16 verMinor = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, ofs)); ofs += 2;
			UInt16 numNamed = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, ofs)); ofs += 2;
			UInt16 numIds = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, ofs)); ofs += 2;

			int totalItems = numNamed + numIds;
			if (totalItems > 256) totalItems = 256;
			List<UInt32> levelDirOffsets = new List<UInt32>();
			List<UInt32> levelDataOffsets = new List<UInt32>();

			for (int i = 0; i < totalItems; i++)
			{
				if (ofs >= data.Length) break; //end of buffer?

				UInt32 name = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;
				UInt32 directPtr = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;

				// A pointer over 0x10000000 ends this directory's scan, and entries already read
				// are kept.
				if ((directPtr & 0x7FFFFFFF) > 0x10000000) break; //directptr way too big, abort

				name &= 0x7FFFFFFF;

				if (level == 0)
				{
					if (name == WANT)
					{
						if ((directPtr & 0x80000000) != 0) levelDirOffsets.Add(directPtr & 0x7FFFFFFF);
						else levelDataOffsets.Add(directPtr);
					}
				}
				else
				{
					if ((directPtr & 0x80000000) != 0) levelDirOffsets.Add(directPtr & 0x7FFFFFFF);
					else levelDataOffsets.Add(directPtr);
				}
			}

			foreach (UInt32 src in levelDirOffsets)
				CollectResourceData(data, addrOffset, src, level + 1, WANT, list);

			foreach (UInt32 src in levelDataOffsets)
			{
				// The list can reach at most 65 items. An out-of-range or oversized entry ends
				// this directory's remaining data entries, not only itself.
				if (list.Count > 64) return;
				if (src >= data.Length) return;
				ofs = (int)src;

				UInt32 dataRVA = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;
				UInt32 dataSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, ofs)); ofs += 4;

				if (dataSize > 60000) return;
				// For example, with the section at RVA 0x3000, an entry at RVA 0x3200 maps to
				// index 0x200.
				if (dataRVA - addrOffset + dataSize >= (uint) data.Length) return;

				byte[] icon = new byte[dataSize];
				Array.Copy(data, dataRVA - addrOffset, icon, 0, dataSize);
				list.Add(icon);
			}
		}

	}
}
