/*
 * Reads a binary archive whose header is checked against a marker string and holds a version, the
 * position of the first record and a data length. It then walks the chain of length-prefixed
 * records and keeps each record's start position. GetImage and GetMetadata later seek back to
 * those stored positions on the same stream. They reuse one shared byte buffer, so overlapping
 * calls would interfere. Both the header layout and the record layout depend on the version read
 * from the header.
 */
using System;

namespace Archive
{
	public class ArchiveReader : global::System.IDisposable
	{
		private const int Version20 = 20;
		private const int Version21 = 21;

		private const int Version26 = 26;

		private const int Version28 = 28;

		private const int Version30 = 30;
		private const int Version31 = 31;

		private const int HeaderSize = 32;

		private global::System.IO.Stream stream;

		/// <summary>
		/// True only when the reader opened the file itself; Dispose closes the stream only then,
		/// so a stream passed in stays open for its caller.
		/// </summary>
		private bool ownsStream;

		private uint version;

		/// <summary>
		/// Start position of each record found by the header scan; the indexes given to GetImage
		/// and GetMetadata refer to this array.
		/// </summary>
		private global::System.UInt32[] offsets;

		/// <summary>
		/// Starts as the header's data length and is raised to the end of the farthest record the
		/// scan passes.
		/// </summary>
		private long scannedLength;
		public int Count
		{
			get
			{
				return this.offsets.Length;
			}
		}
		public long ScannedLength
		{
			get
			{
				return scannedLength;
			}
			private set
			{
				scannedLength = value;
			}
		}
		/// <summary>
		/// Scratch buffer shared by every read; GetImage swaps in a larger one when an image does
		/// not fit, and the larger one is kept for later calls.
		/// </summary>
		private byte[] buffer = new byte[65536];

		public ArchiveReader(string path)
		{
			stream = new global::System.IO.FileStream(path, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.ReadWrite);
			ownsStream = true;
			ReadHeader(stream);
		}

		/// <summary>
		/// The header is read from the stream's current position, but records are then found by
		/// absolute seeks, so the stream must be seekable and normally positioned at its start.
		/// </summary>
		public ArchiveReader(global::System.IO.Stream input)
		{
			stream = input;
			ReadHeader(input);
		}

		public void Dispose()
		{
			// Errors from Close are swallowed, and the stream is set to null so that a second
			// Dispose does nothing.
			if (ownsStream && stream != null)
			{
				try
				{
					stream.Close();
				}
				catch
				{
				}
				stream = null;
			}
		}

		private void ReadHeader(global::System.IO.Stream input)
		{
			input.Read(buffer, 0, HeaderSize);
			if (!new global::System.Text.ASCIIEncoding().GetString(buffer, 0, 4).Equals(global::App.Resources.StringTable.FL()))
			{
				throw new global::System.ApplicationException(global::App.Resources.StringTable.Fl());
			}
			version = global::System.BitConverter.ToUInt32(buffer, 4);
			global::System.UInt32 firstRecord = 0;
			global::System.UInt32 dataLength = 0;
			// From version 28 on, the first-record position and the data length sit four bytes
			// later in the header.
			if (version < 28)
			{
				firstRecord = global::System.BitConverter.ToUInt32(buffer, 12);
				dataLength = global::System.BitConverter.ToUInt32(buffer, 16);
			}
			else
			{
				firstRecord = global::System.BitConverter.ToUInt32(buffer, 16);
				dataLength = global::System.BitConverter.ToUInt32(buffer, 20);
			}
			ScannedLength = dataLength;
			input.Seek(firstRecord, global::System.IO.SeekOrigin.Begin);

			global::System.Collections.Generic.List<global::System.UInt32> found = new global::System.Collections.Generic.List<global::System.UInt32>();
			try
			{
				// Each record begins with a fixed four-byte marker and its total length, including
				// these eight bytes, so skipping length minus 8 lands on the next record; a record
				// at 100 with length 500 leads to 600. The position is stored before the marker
				// check, so the point where the scan stops on a mismatched marker is also kept.
				// Any exception from a read or seek ends the scan and keeps what was found.
				while (input.Position < input.Length)
				{
					found.Add((global::System.UInt32)input.Position);
					input.Read(buffer, 0, 8);
					if (buffer[0] != (global::System.Byte)67 || buffer[1] != (global::System.Byte)77 || buffer[2] != (global::System.Byte)77 || buffer[3] != (global::System.Byte)77)
					{
						break;
					}
					global::System.UInt32 recordLength = global::System.BitConverter.ToUInt32(buffer, 4);
					input.Seek(recordLength - 8, global::System.IO.SeekOrigin.Current);
					if (input.Position > ScannedLength)
					{
						ScannedLength = input.Position;
					}
				}
			}
			catch
			{
			}
			offsets = found.ToArray();
		}

		public global::System.Drawing.Image GetImage(int index)
		{
			global::System.Drawing.Image image = null;

			if (offsets.Length == 0)
			{
				return image;
			}

			if (index < 0 || index >= offsets.Length)
			{
				return image;
			}

			stream.Seek(offsets[index], global::System.IO.SeekOrigin.Begin);
			stream.Read(buffer, 0, 64);
			if (!new global::System.Text.ASCIIEncoding().GetString(buffer, 0, 4).Equals(global::App.Resources.StringTable.FL()))
			{
				return image;
			}
			global::System.UInt32 recordLength = global::System.BitConverter.ToUInt32(buffer, 4);
			// The image length is read at byte 32 for version 20 and at byte 24 otherwise, the
			// same slot GetMetadata reports as its third 32-bit field.
			global::System.UInt32 imageLength = version == Version20 ? System.BitConverter.ToUInt32(buffer, HeaderSize) : System.BitConverter.ToUInt32(buffer, 24);

			if (imageLength == 0)
			{
				return image;
			}
			// The image bytes fill the tail of the record: an offset of 1000, a record length of
			// 5000 and an image length of 3000 give an end of 6000 and a read starting at 3000.
			// Lengths larger than the record, above Int32.MaxValue or past the stream end yield
			// null.
			long recordEnd = (long)offsets[index] + recordLength;
			if (imageLength > recordLength || imageLength > (global::System.UInt32)global::System.Int32.MaxValue || recordEnd > stream.Length)
			{
				return image;
			}
			stream.Seek(recordEnd - imageLength, global::System.IO.SeekOrigin.Begin);

			if ((global::System.UInt32)buffer.Length < imageLength)
			{
				buffer = new global::System.Byte[imageLength];
			}
			stream.Read(buffer, 0, (global::System.Int32)imageLength);

			// The bytes are copied into an array of exact size, so the bitmap's stream holds only
			// the image and stays unaffected when the shared buffer is reused.
			global::System.Byte[] imageBytes = new global::System.Byte[imageLength];
			global::System.Array.Copy(buffer, imageBytes, (global::System.Int32)imageLength);
			image = new global::System.Drawing.Bitmap(new global::System.IO.MemoryStream(imageBytes));
			return image;
		}

		public global::System.Collections.Generic.Dictionary<global::System.String, global::System.String> GetMetadata(int index)
		{
			global::System.Collections.Generic.Dictionary<global::System.String, global::System.String> result = new global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>();

			if (offsets.Length == 0) return result;
			if (index < 0 || index >= offsets.Length) return result;

			stream.Seek(offsets[index], global::System.IO.SeekOrigin.Begin);
			stream.Read(buffer, 0, 64);

			// pos walks the record fields in order, so adding or skipping a field shifts every
			// later offset; for version 26 the two last stamps land at 40 and 48 and end at 56,
			// inside the 64 bytes read.
			global::System.Int32 pos = 0;
			global::System.String magic = new global::System.Text.ASCIIEncoding().GetString(buffer, pos, 4);
			pos += 4;
			if (!magic.Equals(global::App.Resources.StringTable.FL()))
			{
				return result;
			}
			result.Add(global::App.Resources.StringTable.FM(), offsets[index].ToString());

			global::System.UInt32 recordLength = global::System.BitConverter.ToUInt32(buffer, pos);
			pos += 4;
			result.Add(global::App.Resources.StringTable.Fm(), recordLength.ToString());

			global::System.UInt64 firstStamp = global::System.BitConverter.ToUInt64(buffer, pos);
			pos += 8;
			result.Add(global::App.Resources.StringTable.FN(), firstStamp.ToString(global::App.Resources.StringTable.Fn()));

			// Version 20 records carry eight extra bytes after the first stamp.
			if (version == Version20 /* 0x14 */)
			{
				pos += 8;
			}

			global::System.UInt32 field1 = global::System.BitConverter.ToUInt32(buffer, pos);
			pos += 4;
			result.Add(global::App.Resources.StringTable.FO(), field1.ToString());

			global::System.UInt32 field2 = global::System.BitConverter.ToUInt32(buffer, pos);
			pos += 4;
			result.Add(global::App.Resources.StringTable.Fo(), field2.ToString());

			global::System.UInt32 field3 = global::System.BitConverter.ToUInt32(buffer, pos);
			pos += 4;
			result.Add(global::App.Resources.StringTable.FP(), field3.ToString());

			if (version >= Version26)
			{
				global::System.UInt32 field4 = global::System.BitConverter.ToUInt32(buffer, pos);
				pos += 4;
				result.Add(global::App.Resources.StringTable.Fp(), field4.ToString());

				global::System.UInt32 field5 = global::System.BitConverter.ToUInt32(buffer, pos);
				pos += 4;
				result.Add(global::App.Resources.StringTable.FQ(), field5.ToString());
			}

			// The four bytes before the second stamp are skipped and not reported.
			pos += 4;
			global::System.UInt64 secondStamp = global::System.BitConverter.ToUInt64(buffer, pos);
			pos += 8;
			result.Add(global::App.Resources.StringTable.Fq(), secondStamp.ToString(global::App.Resources.StringTable.Fn()));

			global::System.UInt64 thirdStamp = global::System.BitConverter.ToUInt64(buffer, pos);
			pos += 8;
			result.Add(global::App.Resources.StringTable.FR(), thirdStamp.ToString(global::App.Resources.StringTable.Fn()));

			// A record whose marker does not match yields an empty dictionary, since the method
			// returns before any key is added.
			return result;
		}
	}
}
