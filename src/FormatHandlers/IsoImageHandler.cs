/*
 * Recognizes a disc-image volume descriptor and reads its fields into metadata and a byte size,
 * following the ISO 9660 volume descriptor layout. Detect only compares the first six header
 * bytes. Extract and Carve both hand a stream to ReadVolumeDescriptor, which seeks forward, reads
 * 1024 bytes into the inherited SharedBuffer and walks them with a running offset. Extract keeps
 * the metadata and drops the size, while Carve keeps the size and sends the metadata to a
 * throwaway sink.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Resources;
using Core;

namespace FormatHandlers
{
	public class IsoImageHandler : Carver
	{
		public IsoImageHandler()
		{
			Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true, StringTable.IsoExtension(), StringTable.IsoDescription(), 32768));
		}

		public override FormatDefinition Detect(byte[] headerBuffer, DiskStream f, long imageSize)
		{
			FormatDefinition f2 = null;
			// These six bytes line up with the buffer that ReadVolumeDescriptor reads: it skips
			// byte 0 and compares bytes 1 to 5 with StringTable.IsoSignature().
			if (headerBuffer[0] == 0x01 && headerBuffer[1] == 0x43 && headerBuffer[2] == 0x44 && headerBuffer[3] == 0x30 && headerBuffer[4] == 0x30 && headerBuffer[5] == 0x31)
			{
				f2 = Formats()[0];
			}
			return f2;
		}

		public override void Extract(Stream bwOut, ref Image bitmapImage, ref string strExtensionRealDot, ref ExtractStatus result, MetadataSink metaData, bool previewMode)
		{
			bitmapImage = null;
			result = ExtractStatus.None;
			long totalSize = 0;
			ReadVolumeDescriptor(bwOut, ref totalSize, metaData);
		}

		public override void Carve(DiskStream f, RecordSnapshot metaData)
		{
			// metaData.FileSize is passed by ref, so the computed size lands directly in the
			// record. It stays 0 when the signature does not match.
			using (SliceStream fconvert = new SliceStream(f, metaData.Id))
			{
				ReadVolumeDescriptor(fconvert, ref metaData.FileSize, new MetadataSink());
			}
		}

		public void ReadVolumeDescriptor(Stream outputStream, ref long totalSize, MetadataSink metaData)
		{
			// The size is reset first, so an early return on a bad signature reports 0 and adds no
			// metadata.
			totalSize = 0;
			// The seek is relative, so the descriptor must sit 32768 bytes after wherever the
			// caller left the stream.
			outputStream.Seek(32768, SeekOrigin.Current);
			// header
			outputStream.Read(SharedBuffer, 0, 1024);
			int curPos = 1;
			// string "CD001" in ASCII
			string signature = Encoding.ASCII.GetString(SharedBuffer, curPos, 5);
			curPos = curPos + 5;
			if (signature != StringTable.IsoSignature())
			{
				return;
			}
			// version
			curPos++;
			// unused
			curPos++;
			string systemId = Encoding.ASCII.GetString(SharedBuffer, curPos, 32).Trim();
			curPos = curPos + 32;
			string volumeName = Encoding.ASCII.GetString(SharedBuffer, curPos, 32).Trim();
			curPos = curPos + 32;
			// skip over 8 unused bytes
			curPos += 8;
			// The volume space size is stored twice, little-endian at offset 80 and big-endian at
			// 84. Each copy goes through its matching Utilities helper so the two can be compared.
			uint numLogicalBlocksInt = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, curPos));
			curPos = curPos + 4;
			uint numLogicalBlocksIntBE = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, curPos));
			curPos = curPos + 4;
			// skip 32 unused bytes
			curPos = curPos + 32;
			// volume set size
			curPos += 4;
			// volume sequence number
			curPos += 4;
			uint logicalBlockSizeInt = Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, curPos));
			curPos = curPos + 2;
			// the big endian 2 bytes
			uint logicalBlockSizeIntBE = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, curPos));
			curPos = curPos + 2;
			// The size is set only when both copies of the block count and of the block size
			// agree. For example, 1000 blocks of 2048 bytes give 2,048,000. Any mismatch leaves
			// totalSize at 0.
			if (numLogicalBlocksInt == numLogicalBlocksIntBE && logicalBlockSizeInt == logicalBlockSizeIntBE)
			{
				totalSize = (long)numLogicalBlocksInt * (long)logicalBlockSizeInt;
			}
			// path table size
			curPos += 8;
			// path table locations
			curPos += 4;
			curPos += 4;
			curPos += 4;
			curPos += 4;
			// root directory record
			curPos += 34;
			// The offset is now 190, the start of the 128-byte volume set field.
			string volumeSet = Encoding.ASCII.GetString(SharedBuffer, curPos, 128).Trim();
			curPos = curPos + 128;
			string publisher = Encoding.ASCII.GetString(SharedBuffer, curPos, 128).Trim();
			curPos = curPos + 128;
			string dataPreparer = Encoding.ASCII.GetString(SharedBuffer, curPos, 128).Trim();
			curPos = curPos + 128;
			string application = Encoding.ASCII.GetString(SharedBuffer, curPos, 128).Trim();
			curPos = curPos + 128;
			// The three file-identifier fields take 37 bytes each. Only the first 36 are read, but
			// curPos still advances by 37.
			string copyright = Encoding.ASCII.GetString(SharedBuffer, curPos, 36).Trim();
			curPos = curPos + 37;
			string summary = Encoding.ASCII.GetString(SharedBuffer, curPos, 36).Trim();
			curPos = curPos + 37;
			string bibliography = Encoding.ASCII.GetString(SharedBuffer, curPos, 36).Trim();
			curPos = curPos + 37;
			// Each date field is 17 bytes: 16 ASCII digits read here and a trailing time-zone byte
			// that is skipped.
			string creationDate = Encoding.ASCII.GetString(SharedBuffer, curPos, 16).Trim();
			curPos = curPos + 17;
			string modifyDate = Encoding.ASCII.GetString(SharedBuffer, curPos, 16).Trim();
			curPos = curPos + 17;
			string expirationDate = Encoding.ASCII.GetString(SharedBuffer, curPos, 16).Trim();
			curPos = curPos + 17;
			string effectiveDate = Encoding.ASCII.GetString(SharedBuffer, curPos, 16).Trim();
			curPos = curPos + 17;
			if (systemId != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoSystemId(), systemId);
			}
			if (volumeName != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoVolumeName(), volumeName);
			}
			if (volumeSet != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoVolumeSet(), volumeSet);
			}
			if (publisher != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoPublisher(), publisher);
			}
			if (dataPreparer != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoDataPreparer(), dataPreparer);
			}
			if (application != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoApplication(), application);
			}
			if (copyright != StringTable.CachedText15())
			{
				metaData.Add3(Localizer.Translate(StringTable.CopyrightLabel()), copyright);
			}
			if (summary != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoAbstractFile(), summary);
			}
			if (bibliography != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoBibliographicFile(), bibliography);
			}
			if (creationDate != StringTable.CachedText15())
			{
				metaData.Add3(Localizer.Translate(StringTable.CreatedLabel()), creationDate);
			}
			if (modifyDate != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoModifiedDate(), modifyDate);
			}
			if (expirationDate != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoExpirationDate(), expirationDate);
			}
			if (effectiveDate != StringTable.CachedText15())
			{
				metaData.Add3(StringTable.IsoEffectiveDate(), effectiveDate);
			}
		}
	}
}
