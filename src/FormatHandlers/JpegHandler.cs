/*
 * Recognizes JPEG streams in three variants (plain, multi-picture with near-equal picture sizes,
 * and with a 70-byte prefix), builds a preview bitmap, collects segment metadata and measures file
 * length. All three entry points share ParseMarkers, which walks marker segments through the
 * inherited SharedBuffer. Detect runs it with stopAtScan set, only to learn isSequential. Extract
 * runs it with stopAtScan and collectMetadata set, to gather tags and an embedded thumbnail before
 * decoding. Carve runs it without stopAtScan, so the walk reaches end-of-image and yields the byte
 * length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Forms;
using App.Resources;
using Core;

namespace FormatHandlers
{
	public class JpegHandler : Carver
	{
		/// <summary>
		/// A marker search aborts once totalImageSize passes this count.
		/// </summary>
		private const long MaxScanBytes = 100000000;
		/// <summary>
		/// At most 65537 bytes are read in one search for a 0xFF, or past 0xFF fill bytes, before
		/// the walk is abandoned.
		/// </summary>
		private const int MaxFillBytes = 65536;

		public JpegHandler()
		{
			// Order matters. Detect returns index 0 for a plain JPEG, 1 for a multi-picture file
			// whose pictures look sequential, and 2 for the prefixed variant.
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.JpegExtension(), StringTable.JpegDescription()));
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.JpegExtension(), StringTable.MultiPictureJpegDescription()));
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Pictures, true, StringTable.JpegExtension(), StringTable.PrefixedJpegDescription()));
		}

		public override FormatDefinition Detect(byte[] headerBuffer, DiskStream f, long imageSize)
		{
			FormatDefinition f2 = null;
			// A start-of-image marker must be followed by another marker in the 0xC0 to 0xFE
			// range.
			if ((headerBuffer[0] == 0xFF) && (headerBuffer[1] == 0xD8) && (headerBuffer[2] == 0xFF) && (headerBuffer[3] >= 0xC0 && headerBuffer[3] <= 0xFE))
			{
				// jpeg
				f2 = Formats()[0];
				// Without a disk stream only the header is checked, and the plain definition
				// stands.
				if (f != null)
				{
					using (SliceStream s = new SliceStream(f, imageSize))
					{
						try
						{
							int totalImageSize = 0;
							bool isSequential = false;
							bool reachedEof = false;
							int headerOffset = 0;
							Image image = null;
							List<int> scanSections = new List<int>();
							// stopAtScan ends the walk at the first scan, so only header segments
							// such as MPF are read. The throwaway sink discards their metadata.
							ParseMarkers(s, ref image, false, ref totalImageSize, ref scanSections, true, new MetadataSink(), ref isSequential, ref reachedEof, ref headerOffset);
							if (isSequential)
							{
								f2 = Formats()[1];
							}
						}
						catch (Exception ex)
						{
							// A parse failure is logged and the plain definition is kept.
							Utilities.WriteLog(String.Format(StringTable.FormatErrorDetectingAt(), Formats()[0].Name(), imageSize.ToString(), ex.Message));
						}
					}
				}
			}
			else if ((headerBuffer[0] == 0x07) && (headerBuffer[1] == 0x20) && (headerBuffer[2] == 0x4D) && (headerBuffer[70] == 0xFF) && (headerBuffer[71] == 0xD8) && (headerBuffer[72] == 0xFF) && (headerBuffer[73] >= 0xC0 && headerBuffer[73] <= 0xFE))
			{
				// The stream has three prefix bytes and a JPEG start 70 bytes in. ParseMarkers
				// skips exactly these 70 bytes and reports them as headerOffset.
				f2 = Formats()[2];
			}
			return f2;
		}

		public override void Extract(Stream bwOut, ref Image bitmapImage, ref string strExtensionRealDot, ref ExtractStatus result, MetadataSink metaData, bool previewMode)
		{
			bitmapImage = null;
			result = ExtractStatus.None;
			List<int> scanSections = new List<int>();
			int totalImageSize = 0;
			bool isSequential = false;
			bool reachedEof = false;
			int headerOffset = 0;
			// stopAtScan stops before scan data, so an EXIF thumbnail can already be in
			// bitmapImage without the compressed picture being touched.
			List<TiffImageFormat.TagValue> tiffTags = ParseMarkers(bwOut, ref bitmapImage, true, ref totalImageSize, ref scanSections, true, metaData, ref isSequential, ref reachedEof, ref headerOffset);
			if (tiffTags != null)
			{
				foreach (TiffImageFormat.TagValue tag in tiffTags)
				{
					metaData.Add3(TiffImageFormat.GetTagName(tag.Tag, tag.IfdIndex, tag.Source), tag.Value);
				}
			}
			// In preview mode with indexing enabled, a thumbnail found above is returned instead
			// of decoding the full picture.
			if (previewMode && bitmapImage != null && GlobalSettings.IndexEnabled)
			{
				return;
			}
			try
			{
				// scanSections holds one offset per MPF entry after the first, so its count is the
				// image count minus one. An even count, including none, decodes one picture, and
				// an odd count builds the composite below. For example, two MPF images give one
				// offset and a composite, while three give two offsets and a single decode.
				if (scanSections.Count % 2 == 0)
				{
					if (headerOffset == 0)
					{
						bwOut.Seek(0, SeekOrigin.Begin);
						// The Bitmap is copied so the result no longer depends on the stream,
						// which GDI+ needs kept open for any bitmap loaded from it.
						using (Bitmap source = new Bitmap(bwOut))
						{
							bitmapImage = new Bitmap(source);
						}
					}
					else
					{
						using (MemoryStream m = new MemoryStream())
						{
							// The prefix is skipped so the decoder begins at the start-of-image
							// marker.
							bwOut.Seek(headerOffset, SeekOrigin.Begin);
							byte[] data = new byte[bwOut.Length];
							bwOut.Read(data, 0, (int)bwOut.Length - headerOffset);
							m.Write(data, 0, data.Length);
							m.Seek(0, SeekOrigin.Begin);
							using (Bitmap source = new Bitmap(m))
							{
								bitmapImage = new Bitmap(source);
							}
						}
					}
				}
				else
				{
					// side-by-side composite of the first two pictures
					bwOut.Seek(0, SeekOrigin.Begin);
					byte[] data = new byte[bwOut.Length];
					bwOut.Read(data, 0, (int)bwOut.Length);
					// The first picture spans from byte 0 up to the first recorded offset. The
					// second starts at scanSections[1] when there are three or more offsets,
					// otherwise at scanSections[0], and runs to the end of the data.
					MemoryStream firstStream = new MemoryStream(data, 0, scanSections[0]);
					MemoryStream secondStream = null;
					if (scanSections.Count > 2)
					{
						secondStream = new MemoryStream(data, scanSections[1], data.Length - scanSections[1]);
					}
					else
					{
						secondStream = new MemoryStream(data, scanSections[0], data.Length - scanSections[0]);
					}
					Image firstImage = new Bitmap(firstStream);
					Image secondImage = new Bitmap(secondStream);
					// The canvas is the first picture's width by half its height, with the second
					// picture scaled into the left half and the first into the right. For example,
					// a 4000 by 3000 first picture gives a 4000 by 1500 canvas, with each picture
					// drawn at 2000 by 1500.
					bitmapImage = new Bitmap(firstImage.Width, firstImage.Height / 2);
					Graphics g = Graphics.FromImage(bitmapImage);
					g.DrawImage(secondImage, 0, 0, bitmapImage.Width / 2, bitmapImage.Height);
					g.DrawImage(firstImage, bitmapImage.Width / 2, 0, bitmapImage.Width / 2, bitmapImage.Height);
					firstImage.Dispose();
					secondImage.Dispose();
					firstStream.Dispose();
					secondStream.Dispose();
				}
				metaData.Add3(Localizer.Translate(StringTable.WidthLabel()), bitmapImage.Width.ToString());
				metaData.Add3(Localizer.Translate(StringTable.HeightLabel()), bitmapImage.Height.ToString());
			}
			catch (Exception ex)
			{
				Utilities.WriteLog(StringTable.JpegErrorDecoding() + ex.Message);
			}
		}

		public override void Carve(DiskStream f, RecordSnapshot metaData)
		{
			List<TiffImageFormat.TagValue> tiffTags = new List<TiffImageFormat.TagValue>();
			int totalImageSize = 0;
			using (SliceStream s = new SliceStream(f, metaData.Id))
			{
				bool isSequential = false;
				bool reachedEof = false;
				int headerOffset = 0;
				Image image = null;
				List<int> scanSections = new List<int>();
				// Walking without stopAtScan continues through scan data to the end-of-image
				// marker, so totalImageSize covers the whole file.
				tiffTags = ParseMarkers(s, ref image, false, ref totalImageSize, ref scanSections, false, new MetadataSink(), ref isSequential, ref reachedEof, ref headerOffset);
				if (reachedEof)
				{
					metaData.Hidden = true;
				}
			}
			// This is either the count of bytes walked or, when MPF entries were found, the last
			// picture's start plus its size.
			metaData.FileSize = totalImageSize;
			TiffImageFormat.ApplyMetadata(metaData, tiffTags);
		}

		public override string GetFileName(DiskStream f, RecordBase t)
		{
			return BuildFileName(f, t, StringTable.JpegFileNameTag());
		}

		/**
         * walks the jpeg markers of the stream
         * totalImageSize: number of bytes that belong to the picture
         * scanSections: offsets of further pictures listed in an MPF section
         * stopAtScan: stop as soon as scan data is reached
         * returns: tags found in EXIF and MPF sections
         */
		private List<TiffImageFormat.TagValue> ParseMarkers(Stream outputStream, ref Image bitmapImage, bool collectMetadata, ref int totalImageSize, ref List<int> scanSections, bool stopAtScan, MetadataSink metaData, ref bool isSequential, ref bool finishedEntireFile, ref int headerOffset)
		{
			// Every ref output except headerOffset is reset here. headerOffset changes only when
			// the prefix is found.
			finishedEntireFile = false;
			isSequential = false;
			totalImageSize = 0;
			byte markerType;
			UInt16 markerLength;
			List<TiffImageFormat.TagValue> tiffTags = new List<TiffImageFormat.TagValue>();
			int thumbnailOffset = 0;
			try
			{
				outputStream.Read(SharedBuffer, 0, 2);
				totalImageSize = totalImageSize + 2;
				// For the prefixed variant, 2 + 68 bytes are consumed and the next 2 are read as
				// the start-of-image marker. Afterward totalImageSize is 72 and headerOffset is
				// 70.
				if (SharedBuffer[0] == 0x07 && SharedBuffer[1] == 0x20)
				{
					headerOffset = 70;
					outputStream.Read(SharedBuffer, 0, 68);
					totalImageSize = totalImageSize + 68;
					outputStream.Read(SharedBuffer, 0, 2);
					totalImageSize = totalImageSize + 2;
				}
				byte markerByte = SharedBuffer[0];
				markerType = SharedBuffer[1];
				if ((markerByte != 0xFF) && (markerType != 0xD8))
				{
					return tiffTags;
				}
				int curPos;
				bool isMarkerByteValid = false;
				// Each pass finds one 0xFF, resolves the marker byte after it and handles that
				// marker's segment. The loop ends at end-of-image or on an error return.
				while (true)
				{
					curPos = 0;
					bool found = false;
					do
					{
						// ReadByte returns -1 at end of stream, and the cast turns it into 0xFF.
						markerByte = (byte)outputStream.ReadByte();
						totalImageSize++;
						curPos++;
						if (markerByte == 0xFF)
						{
							found = true;
							break;
						}
						if (totalImageSize > MaxScanBytes)
						{
							Utilities.WriteLog(StringTable.JpegNoMarkerFound());
							return tiffTags;
						}
					}
					while (curPos <= MaxFillBytes);
					if (!found)
					{
						Utilities.WriteLog(StringTable.JpegErrorScanning());
						return tiffTags;
					}
					curPos = 0;
					// Before the first scan, repeated 0xFF fill bytes are skipped to reach the
					// marker type.
					if (!isMarkerByteValid)
					{
						found = false;
						do
						{
							markerType = (byte)outputStream.ReadByte();
							totalImageSize++;
							curPos++;
							if (markerType != 0xFF)
							{
								found = true;
								break;
							}
							if (totalImageSize > MaxScanBytes)
							{
								Utilities.WriteLog(StringTable.JpegNoMarkerFound());
								return tiffTags;
							}
						}
						while (curPos <= MaxFillBytes);
						if (!found)
						{
							Utilities.WriteLog(StringTable.JpegErrorScanning());
							return tiffTags;
						}
					}
					else
					{
						// Inside scan data, the first 0xFF after the scan header ends a stopAtScan
						// walk.
						if (stopAtScan)
						{
							return tiffTags;
						}
						/* check the next byte */
						markerType = (byte)outputStream.ReadByte();
						totalImageSize++;
						/* if it's a 0x00, then we're all good */
						if (markerType == 0x00)
						{
							continue;
						}
						// Any other byte must be a marker of 0xC0 or above, such as a restart or
						// end-of-image marker, for the walk to go on.
						if (markerType < 0xC0 || markerType == 0xFF)
						{
							Utilities.WriteLog(StringTable.JpegUnexpectedScanByte());
							return tiffTags;
						}
					}
					// 0xD9 is end-of-image, and this is the only place finishedEntireFile is set.
					if (markerType == 0xD9)
					{
						finishedEntireFile = true;
						break;
					}
					if (markerType < 0xC0)
					{
						Utilities.WriteLog(StringTable.JpegNotExpectingMarker());
						return tiffTags;
					}
					/* MCU start section */
					if (markerType == 0xDA)
					{
						// 0xDA starts the scan. Its header segment is still read below, and later
						// passes switch to scan-data mode.
						isMarkerByteValid = true;
					}
					/* restart markers carry no length */
					if (markerType == 0x01 || (markerType >= 0xD0 && markerType <= 0xD7))
					{
						continue;
					}
					/* read block length */
					outputStream.Read(SharedBuffer, 0, 2);
					// The stored length is big-endian and counts its own two bytes; for example,
					// FF E0 00 10 gives 16, leaving 14 payload bytes. A stored value below 2 wraps
					// the unsigned subtraction (1 becomes 65535), and the check below rejects it.
					markerLength = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
					totalImageSize += 2;
					markerLength -= 2;
					if (markerLength == 0)
					{
						continue;
					}
					if (markerLength > 65533)
					{
						Utilities.WriteLog(StringTable.JpegInvalidBlockLength());
						return tiffTags;
					}
					// The whole payload lands in SharedBuffer, so the segment handlers below index
					// from its byte 0.
					outputStream.Read(SharedBuffer, 0, markerLength);
					totalImageSize += markerLength;
					// APP0
					if (markerType == 0xE0)
					{
						// JFIF header 
						if ((SharedBuffer[0] == 0x4A) && (SharedBuffer[1] == 0x46) && (SharedBuffer[2] == 0x49) && (SharedBuffer[3] == 0x46))
						{
							try
							{
								// JFIF fields: the version is in bytes 5 and 6, and the density
								// unit is in byte 7 (0 none, 1 per inch, otherwise per
								// centimetre). The densities are in bytes 8 to 11, and the
								// thumbnail width and height in 12 and 13.
								metaData.Add3(StringTable.JpegVersion(), SharedBuffer[5].ToString() + StringTable.CachedText171() + SharedBuffer[6].ToString());
								int pixelX = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 8));
								int pixelY = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 10));
								metaData.Add3(StringTable.JpegXResolution(), pixelX.ToString() + StringTable.CachedText89() + (SharedBuffer[7] == 0 ? StringTable.CachedText15() : (SharedBuffer[7] == 1 ? StringTable.DotsPerInch() : StringTable.DotsPerCentimeter())));
								metaData.Add3(StringTable.JpegYResolution(), pixelY.ToString() + StringTable.CachedText89() + (SharedBuffer[7] == 0 ? StringTable.CachedText15() : (SharedBuffer[7] == 1 ? StringTable.DotsPerInch() : StringTable.DotsPerCentimeter())));
								if (SharedBuffer[12] > 0)
								{
									metaData.Add3(StringTable.JpegThumbnail(), SharedBuffer[12].ToString() + StringTable.JpegThumbnailSeparator() + SharedBuffer[13].ToString());
								}
							}
							catch (Exception ex)
							{
								Utilities.WriteLog(StringTable.ErrorParsingJfif() + ex.Message);
							}
						}
					}
					/* check for APP1 sections */
					else if (markerType == 0xE1 && SharedBuffer[0] == 0x45 && SharedBuffer[1] == 0x78 && SharedBuffer[2] == 0x69 && SharedBuffer[3] == 0x66)
					{
						// The TIFF header follows a 6-byte EXIF identifier, so its byte-order mark
						// is at bytes 6 and 7. Tags read from it get index 0.
						if (((SharedBuffer[6] == 0x4D) && (SharedBuffer[7] == 0x4D)) || ((SharedBuffer[6] == 0x49) && (SharedBuffer[7] == 0x49)))
						{
							using (MemoryStream m = new MemoryStream())
							{
								m.Write(SharedBuffer, 6, markerLength - 6);
								m.Seek(0, SeekOrigin.Begin);
								TiffImageFormat tif = new TiffImageFormat();
								long offset = 0;
								try
								{
									tif.ReadTiffEntries(m, 0, ref tiffTags, ref offset);
								}
								catch (Exception)
								{
									Utilities.WriteLog(StringTable.JpegErrorReadingExif());
								}
							}
							// use the thumbnail from the EXIF, if available
							if (!collectMetadata)
							{
								// Detect and Carve pass collectMetadata as false, so they skip the
								// thumbnail.
								continue;
							}
							try
							{
								// Tags 513 and 514 give the thumbnail's offset and length relative
								// to the TIFF header. That is why 6 is added when indexing
								// SharedBuffer, and why the bound is markerLength - 6.
								TiffImageFormat.TagValue thumbnailOffsetTag = tiffTags.Find(t => t.Tag == 513);
								TiffImageFormat.TagValue thumbnailLengthTag = tiffTags.Find(t => t.Tag == 514);
								if ((thumbnailOffsetTag != null) && (thumbnailLengthTag != null))
								{
									int offset = Convert.ToInt32(thumbnailOffsetTag.Value);
									int length = Convert.ToInt32(thumbnailLengthTag.Value);
									if (offset + length <= (markerLength - 6))
									{
										using (MemoryStream thumbnailStream = new MemoryStream())
										{
											thumbnailStream.Write(SharedBuffer, 6 + offset, length);
											thumbnailStream.Seek(0, SeekOrigin.Begin);
											using (Bitmap source = new Bitmap(thumbnailStream))
											{
												bitmapImage = new Bitmap(source);
											}
										}
									}
								}
							}
							catch (Exception)
							{
								Utilities.WriteLog(StringTable.ErrorParsingExifThumbnail());
							}
						}
					}
					/* check for APP2 MPF sections */
					else if (markerType == 0xE2 && SharedBuffer[0] == 0x4D && SharedBuffer[1] == 0x50 && SharedBuffer[2] == 0x46 && SharedBuffer[3] == 0x00)
					{
						// MPF data is a TIFF structure starting at byte 4. Reading it with index
						// 0x1234 keeps its tags apart from EXIF tags in the same list, and the
						// Find calls below rely on that.
						if (((SharedBuffer[4] == 0x4D) && (SharedBuffer[5] == 0x4D)) || ((SharedBuffer[4] == 0x49) && (SharedBuffer[5] == 0x49)))
						{
							using (MemoryStream m = new MemoryStream())
							{
								m.Write(SharedBuffer, 4, markerLength - 4);
								m.Seek(0, SeekOrigin.Begin);
								TiffImageFormat tif = new TiffImageFormat();
								long offset = 0;
								try
								{
									tif.ReadTiffEntries(m, 0x1234, ref tiffTags, ref offset);
								}
								catch (Exception)
								{
									Utilities.WriteLog(StringTable.JpegErrorReadingMpf());
								}
							}
							int imageCount = 0;
							bool bigEndian = SharedBuffer[4] == 0x4D;
							TiffImageFormat.TagValue mpfTag = tiffTags.Find(t => t.Tag == 0xB001 && t.IfdIndex == 0x1234);
							if (mpfTag != null)
							{
								try
								{
									imageCount = Convert.ToInt32(mpfTag.Value);
								}
								catch (Exception)
								{
									Utilities.WriteLog(StringTable.JpegErrorReadingMpfCount());
								}
							}
							mpfTag = tiffTags.Find(t => t.Tag == 0xB002 && t.IfdIndex == 0x1234);
							// Each MP entry is 16 bytes, with the image size at +4 and its offset
							// at +8. The table must hold imageCount entries, or the section is
							// skipped.
							if (mpfTag == null || mpfTag.RawBytes == null || mpfTag.RawBytes.Length < imageCount * 16)
							{
								continue;
							}
							List<int> imageSizes = new List<int>();
							// Offsets are recorded from entry 1 onward. MPF offsets count from the
							// TIFF header, which starts 4 bytes into the payload. The stream is
							// now at the payload's end, so Position - markerLength + 4 is that
							// header's position. For example, a payload at 1000 and an offset of
							// 50000 give 51004.
							for (int x = 1; x < imageCount; x++)
							{
								int size = (int)(bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 4)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 4)));
								int imageOffset = (int)(bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 8)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 8)));
								scanSections.Add((int)(outputStream.Position - markerLength + 4 + imageOffset));
								// The last entry's size is kept so the total length can become the
								// last picture's start plus its size.
								if (x == imageCount - 1)
								{
									thumbnailOffset = size;
								}
							}
							for (int x = 0; x < imageCount; x++)
							{
								int size = (int)(bigEndian ? Utilities.ToBigEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 4)) : Utilities.ToLittleEndian32(BitConverter.ToUInt32(mpfTag.RawBytes, x * 16 + 4)));
								imageSizes.Add(size);
							}
							// Two pictures of similar size, or the first and third of four, mark
							// the file as sequential; see WithinPercent.
							if (imageSizes.Count == 2)
							{
								if (WithinPercent(imageSizes[0], imageSizes[1], 0.75))
								{
									isSequential = true;
								}
							}
							else if (imageSizes.Count == 4)
							{
								if (WithinPercent(imageSizes[0], imageSizes[2], 0.75))
								{
									isSequential = true;
								}
							}
						}
					}
					/* APP12 "Ducky" section */
					else if (markerType == 0xEC && SharedBuffer[0] == 0x44 && SharedBuffer[1] == 0x75 && SharedBuffer[2] == 0x63 && SharedBuffer[3] == 0x6B)
					{
						int p = 5; //skip magic number
						try
						{
							// Each Ducky entry is a 2-byte type, a 2-byte length and its data.
							// Entries of 4096 bytes or more are not recorded, but p still skips
							// past them.
							while (p < markerLength)
							{
								int type = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, p));
								p += 2;
								int len = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, p));
								p += 2;
								if (len < 4096)
								{
									if (type == 1)
									{
										// Type 1 is read as a 4-byte big-endian value, and types 2
										// and 3 as UTF-8 text of the given length.
										metaData.Add3(StringTable.JpegQuality(), Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, p)).ToString());
									}
									else if (type == 2)
									{
										metaData.Add3(StringTable.JpegCommentUnicode(), Encoding.UTF8.GetString(SharedBuffer, p, len));
									}
									else if (type == 3)
									{
										metaData.Add3(StringTable.JpegCommentAscii(), Encoding.UTF8.GetString(SharedBuffer, p, len));
									}
								}
								// update pointers
								p += len;
							}
						}
						catch (Exception ex)
						{
							Utilities.WriteLog(StringTable.JpegErrorParsingQuality() + ex.Message);
						}
					}
					else if (markerType == 0xED && SharedBuffer[0] == 0x50 && SharedBuffer[1] == 0x68 && SharedBuffer[2] == 0x6F && SharedBuffer[3] == 0x74)
					{
						// check for IPTC data in Photoshop 3.0
						int p = 14;
						try
						{
							// p starts at 14 to skip the section identifier. Each resource block
							// has a 4-byte type, a 2-byte id, a name whose length byte and text
							// together are padded to an even count, a 4-byte data length, and data
							// padded to even. For example, an empty name takes 2 bytes: the length
							// byte plus one pad.
							while (p < markerLength)
							{
								string type = Encoding.ASCII.GetString(SharedBuffer, p, 4);
								p += 4;
								// we only know 8BIM type sections
								if (type != StringTable.TagBim() && type != StringTable.TagBimUpper() && type != StringTable.TagPhotoshopFill())
								{
									break;
								}
								int sectionType = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, p));
								p += 2;
								int sectionLength = SharedBuffer[p++];
								p += sectionLength;
								// align to even
								p += (sectionLength + 1) % 2;
								// A length with the top bit set becomes negative through the int
								// cast and ends the walk.
								int dataLength = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, p));
								p += 4;
								if (dataLength < 0)
								{
									break;
								}
								// Only the resource id is recorded, labelled by its 4-byte type.
								// The data itself is skipped.
								metaData.Add3(type + StringTable.JpegSectionType(), sectionType.ToString());
								p += dataLength;
								// align to even
								p += dataLength % 2;
							}
						}
						catch (Exception ex)
						{
							Utilities.WriteLog(StringTable.JpegErrorParsingPhotoshop() + ex.Message);
						}
					}
					/* COM header */
					else if (markerType == 0xFE && markerLength > 0 && markerLength < 1000)
					{
						try
						{
							// Comments shorter than 1000 bytes are decoded as Windows-1252 text.
							metaData.Add3(StringTable.CommentLabel(), Encoding.GetEncoding(1252).GetString(SharedBuffer, 0, markerLength));
						}
						catch (Exception ex)
						{
							Utilities.WriteLog(StringTable.JpegErrorReadingComment() + ex.Message);
						}
					}
				}
				// When MPF entries were found, the length becomes the last picture's offset plus
				// its size instead of the bytes walked.
				if (scanSections.Count > 0)
				{
					totalImageSize = scanSections[scanSections.Count - 1] + thumbnailOffset;
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged and the tags collected so far are returned. The ref
				// outputs keep whatever they held at that point.
				Utilities.WriteLog(String.Format(StringTable.ErrorConvertingFile(), Formats()[0].Name(), ex.Message));
			}
			return tiffTags;
		}

		private static bool WithinPercent(int x1, int x2, double pct)
		{
			// x1 must lie strictly between pct·x2 and x2/pct. With 0.75 and x2 = 900,000 that
			// range is 675,000 to 1,200,000, so x1 = 1,000,000 passes.
			return (x1 > (x2 * pct) && x1 < (x2 / pct));
		}
	}
}
