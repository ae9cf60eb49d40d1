/*
 * Reads FITS-style data as a run of header/data units: 80-byte text records grouped in 2880-byte
 * blocks, each header followed by a binary data unit. ReadFitsImage copies every name=value record
 * into the metadata sink and uses some of the keys to learn the sample format, the axis count, the
 * axis lengths and the per-channel scaling. It then skips the data unit. Before skipping the first
 * unit whose shape qualifies, it can hand the stream to GetFitsChunk, which reads samples through
 * SampleReader, scales them to 0..255 and builds a 32bpp bitmap. pos grows by every record,
 * padding and data unit passed, so callers use it as a total length.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using App.Resources;

namespace Core
{
	public static class FitsReader
	{
		public const int BlockSize = 2880;
		public const int RecordSize = 80;

		/// <summary>
		/// Returns the first decoded bitmap, or null if createThumb is false or no unit qualifies.
		/// w and h are written only when a bitmap is built.
		/// </summary>
		public static System.Drawing.Bitmap ReadFitsImage(Stream stream, ref long pos, MetadataSink settingsX, ref int w, ref int h, bool createThumb)
		{
			byte[] buffer = new byte[RecordSize];
			Bitmap img = null;
			// A header with no end record is cut off after 1000 records and then handled as though
			// it had ended.
			int maxHeaders = 1000;
			string val;
			// These are declared outside the unit loop, so a later header that omits a key keeps
			// the earlier unit's value.
			int naxis = 0;
			int naxis1 = 0;
			int[] naxis2 = new int[16];
			float[] scale = new float[8];
			float[] offset = new float[8];
			float datamax = 0;
			// At most 100 units are walked. The loop ends sooner only when a read comes up short
			// or a unit's first record fails its check.
			for (int h1 = 0; h1 < 100; h1++)
			{
				for (int l = 0; l < maxHeaders; l++)
				{
					if (stream.Read(buffer, 0, RecordSize) < RecordSize) return img;
					pos += RecordSize;
					val = System.Text.Encoding.ASCII.GetString(buffer, 0, RecordSize);
					// Text after '/' is dropped, unless '/' is the first character, because
					// IndexOf must be above 0.
					if (val.IndexOf('/') > 0) val = val.Substring(0, val.IndexOf('/'));
					val = val.Trim();
					if (val == StringTable.EB()) break;
					if (l == 0)
					{
						// The first unit and each later unit must open with their own fixed key,
						// otherwise parsing stops and returns what it has so far.
						if (h1 == 0 && !val.StartsWith(StringTable.Eb())) return img;

						if (h1 > 0 && !val.StartsWith(StringTable.EC())) return img;
					}
					if (val.Contains(StringTable.Ec()))
					{
						// The split happens at every '=', so a value that contains '=' is cut at
						// that sign.
						string[] name_value = val.Split('=');
						if (name_value.Length >= 2)
						{
							name_value[0] = name_value[0].Trim();
							name_value[1] = name_value[1].Trim();

							settingsX.Add3(name_value[0], name_value[1]);
							try
							{
								// Int32.TryParse writes 0 on failure, so a malformed value resets
								// the field. Keys that broadcast into scale or offset fill all
								// eight channels, which overwrites any per-channel value read
								// before them.
								if (name_value[0] == StringTable.ED()) Int32.TryParse(name_value[1], out naxis);
								else if (name_value[0] == StringTable.Ed()) Int32.TryParse(name_value[1], out naxis1);
								else if (name_value[0] == StringTable.EE()) Int32.TryParse(name_value[1], out naxis2[0]);
								else if (name_value[0] == StringTable.Ee()) Int32.TryParse(name_value[1], out naxis2[1]);
								else if (name_value[0] == StringTable.EF()) Int32.TryParse(name_value[1], out naxis2[2]);
								else if (name_value[0] == StringTable.Ef()) Int32.TryParse(name_value[1], out naxis2[3]);
								else if (name_value[0] == StringTable.EG()) Int32.TryParse(name_value[1], out naxis2[4]);
								else if (name_value[0] == StringTable.Eg()) { Utilities.TryParseInvariantFloat(name_value[1], out scale[0]); for (int i = 1; i < scale.Length; i++) scale[i] = scale[0]; }
								else if (name_value[0] == StringTable.EH()) { Utilities.TryParseInvariantFloat(name_value[1], out offset[0]); for (int i = 1; i < offset.Length; i++) offset[i] = offset[0]; }
								else if (name_value[0] == StringTable.Eh()) { Utilities.TryParseInvariantFloat(name_value[1], out scale[0]); for (int i = 1; i < scale.Length; i++) scale[i] = scale[0]; }
								else if (name_value[0] == StringTable.EI()) { Utilities.TryParseInvariantFloat(name_value[1], out offset[0]); for (int i = 1; i < offset.Length; i++) offset[i] = offset[0]; }
								else if (name_value[0] == StringTable.Ei()) Utilities.TryParseInvariantFloat(name_value[1], out datamax);
								else if (name_value[0] == StringTable.EJ()) Utilities.TryParseInvariantFloat(name_value[1], out scale[0]);
								else if (name_value[0] == StringTable.Ej()) Utilities.TryParseInvariantFloat(name_value[1], out offset[0]);
								else if (name_value[0] == StringTable.EK()) Utilities.TryParseInvariantFloat(name_value[1], out scale[1]);
								else if (name_value[0] == StringTable.Ek()) Utilities.TryParseInvariantFloat(name_value[1], out offset[1]);
								else if (name_value[0] == StringTable.EL()) Utilities.TryParseInvariantFloat(name_value[1], out scale[2]);
								else if (name_value[0] == StringTable.El()) Utilities.TryParseInvariantFloat(name_value[1], out offset[2]);
							}
							catch { }
						}
					}

				}
				// There should be a multiple of 36 header cards each 80 bytes long
				// using a standard block size of 2880 bytes (36 * 80 = 2880)
				if (pos % 2880 > 0)
				{
					// A header of 10 records leaves pos at 800, so 2080 bytes are skipped and pos
					// becomes 2880.
					stream.Seek(2880 - pos % 2880, SeekOrigin.Current);
					pos += 2880 - pos % 2880;
				}

				// With the default scale of 0, turning an offset of 0 into 1 keeps the divisor in
				// GetFitsChunk at 1. If datamax is set and an offset is above it, the offset
				// becomes its square root, but only while that root is still above datamax. With
				// datamax 100, an offset of 40000 gives 200, and an offset of 5000 (root 70.7)
				// stays 5000.
				for (int i = 0; i < offset.Length; i++)
				{
					if (offset[i] == 0) offset[i] = 1;
					if (datamax > 0 && offset[i] > datamax)
					{
						float newOffset = (float) Math.Sqrt(offset[i]);
						if (newOffset > datamax) offset[i] = newOffset;
					}
				}
				// The absolute value is taken, so -32 and 32 both give 4 bytes. With naxis 16 and
				// axes 100 and 50, imgSize is 2*100*50 = 10000. An naxis1 of 0 leaves imgSize at
				// 0.
				int size = Math.Abs(naxis) / 8;
				long imgSize = 0;
				if (naxis1 > 0)
				{
					imgSize = size;
					for (int i = 0; i < naxis1 && i < naxis2.Length; i++)
						imgSize = imgSize * naxis2[i];
				}
				// the actual data starts here
				// data ends on next 36 card boundary
				// after the data, there may be some bytes of 0 padding
				// Read image data from stream
				long oldPos = stream.Position;
				// A unit is decoded only while img is still null, so only the first qualifying
				// unit becomes the thumbnail.
				if (createThumb && img == null && naxis1 >= 2 && naxis1 <= 3)
				{
					if (naxis1 != 2 || (naxis2[0] >= 16 && naxis2[0] <= 5000 && naxis2[1] >=  16 && naxis2[1] <= 5000))
					{
						if (naxis1 != 3 || (naxis2[0] >= 16 && naxis2[0] <= 5000 && naxis2[1] >=  16 && naxis2[1] <= 5000 && (naxis2[2] == 3 || naxis2[2] == 4))) //for now only 3 or 4 levels
						{
							img = GetFitsChunk(stream, naxis, naxis1, naxis2[0], naxis2[1], naxis2[2], scale, offset);
							w = img.Width;
							h = img.Height;
						}
					}
				}
				pos += imgSize;
				// The seek is made from oldPos and not from the decoder's position, so exactly
				// imgSize bytes are skipped whether GetFitsChunk read every plane, one plane or
				// nothing.
				stream.Seek(oldPos + imgSize, SeekOrigin.Begin);
				// Skip any bytes used to pad out until next 2880 bytes boundary.

				if (pos % 2880 > 0)
				{
					stream.Seek(2880 - pos % 2880, SeekOrigin.Current);
					pos += 2880 - pos % 2880;
				}
			}

			return img;
		}

		/// <summary>
		/// Each sample is mapped as (v - scale) / (offset - scale), multiplied by 255 and capped at
		/// 255. With scale 0, offset 1000 and sample 250, the result is 63.75, stored as 63. Blue,
		/// green and red go to bytes 0, 1 and 2, and byte 3 stays 0. Other dimension counts return
		/// null.
		/// </summary>
		private static Bitmap GetFitsChunk(Stream fitsStream, int fitsDataFormat, int fitsDataDimensions, int fitsDataWidth, int fitsDataHeight, int bmpBands, float[] scaleFactor, float[] scaleOffset)
		{
			// First, read the data from the file
			byte[] data = null;
			float val;
			SampleReader dataReader = new SampleReader(fitsStream, fitsDataFormat);

			try
			{
				if (fitsDataDimensions == 2)
				{
					data = new byte[4 * fitsDataWidth * fitsDataHeight];
					for (int y = 0; y < fitsDataHeight; y++)
					{
						for (int x = 0; x < fitsDataWidth; x++)
						{
							val = dataReader.ReadSample();
							val = (val - scaleFactor[0]) / (scaleOffset[0] - scaleFactor[0]);
							val = (float)Math.Min(val *= 255, 255);
							data[4 * (y * fitsDataWidth + x)] = (byte)val;
							data[4 * (y * fitsDataWidth + x) + 1] = (byte)val;
							data[4 * (y * fitsDataWidth + x) + 2] = (byte)val;
						}
					}
				}
				else if (fitsDataDimensions == 3)
				{
					// Only 3 or 4 dimensions for now
					data = new byte[4 * fitsDataWidth * fitsDataHeight];
					// The planes lie one after another. The first plane, scaled by channel 0,
					// becomes red (byte 2), the second becomes green and the third becomes blue
					// (byte 0).
					if (bmpBands == 3) // RGB
					{
						for (int y = 0; y < fitsDataHeight; y++)
						{
							for (int x = 0; x < fitsDataWidth; x++)
							{
								val = dataReader.ReadSample();
								val = (val - scaleFactor[0]) / (scaleOffset[0] - scaleFactor[0]);
								val = (float)Math.Min(val *= 255, 255);
								data[4 * (y * fitsDataWidth + x) + 2] = (byte)val;
							}
						}
						for (int y = 0; y < fitsDataHeight; y++)
						{
							for (int x = 0; x < fitsDataWidth; x++)
							{
								val = dataReader.ReadSample();
								val = (val - scaleFactor[1]) / (scaleOffset[1] - scaleFactor[1]);
								val = (float)Math.Min(val *= 255, 255);
								data[4 * (y * fitsDataWidth + x) + 1] = (byte)val;
							}
						}
						for (int y = 0; y < fitsDataHeight; y++)
						{
							for (int x = 0; x < fitsDataWidth; x++)
							{
								val = dataReader.ReadSample();
								val = (val - scaleFactor[2]) / (scaleOffset[2] - scaleFactor[2]);
								val = (float)Math.Min(val *= 255, 255);
								data[4 * (y * fitsDataWidth + x)] = (byte)val;
							}
						}
					}
					else // Use the first band in fits file just as greyscale
					{
						// Only one plane is read here. The seek in ReadFitsImage passes over the
						// rest.
						for (int y = 0; y < fitsDataHeight; y++)
						{
							for (int x = 0; x < fitsDataWidth; x++)
							{
								val = dataReader.ReadSample();
								val = (val - scaleFactor[0]) / (scaleOffset[0] - scaleFactor[0]);
								val = (float)Math.Min(val *= 255, 255);
								data[4 * (y * fitsDataWidth + x)] = (byte)val;
								data[4 * (y * fitsDataWidth + x) + 1] = (byte)val;
								data[4 * (y * fitsDataWidth + x) + 2] = (byte)val;
							}
						}
					}
				}
				else
					return null;
			}
			catch (Exception ex)
			{
				// After a failure is logged, the partly filled buffer still becomes a bitmap, and
				// pixels that were never filled stay black.
				Utilities.WriteLog(StringTable.EM() + ex.Message);
			}
			if (data == null) return null;
			// We should now have the image in 32bpp BGRA
			// Create a Bitmap to hold the stuff and copy it out
			Bitmap result = new Bitmap(fitsDataWidth, fitsDataHeight, PixelFormat.Format32bppRgb);
			System.Drawing.Imaging.BitmapData bmpData = result.LockBits(new System.Drawing.Rectangle(0, 0, result.Width, result.Height),
				System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

			// At 32bpp each row is exactly 4 * width bytes, so the flat buffer can be copied in
			// one block.
			System.Runtime.InteropServices.Marshal.Copy(data, 0, bmpData.Scan0, data.Length);

			result.UnlockBits(bmpData);

			return result;
		}

		/// <summary>
		/// Each call reads one big-endian sample of the given format code. Any other code returns 0
		/// without reading. The 16-byte buffer is reused for every sample.
		/// </summary>
		class SampleReader
		{
			private Stream fitsStream;
			private int fitsDataFormat;
			private byte[] floatDataBytes;

			public SampleReader(System.IO.Stream fitsStream, int fitsDataFormat)
			{
				this.fitsStream = fitsStream;
				this.fitsDataFormat = fitsDataFormat;
				this.floatDataBytes = new byte[16];
			}

			public float ReadSample()
			{
				if (fitsDataFormat == -64) //64-bit floating point
				{
					// The bytes are reversed so that BitConverter, reading in little-endian host
					// order, sees the big-endian value.
					fitsStream.Read(floatDataBytes, 0, 8);
					byte temp = floatDataBytes[0];
					floatDataBytes[0] = floatDataBytes[7];
					floatDataBytes[7] = temp;
					temp = floatDataBytes[1];
					floatDataBytes[1] = floatDataBytes[6];
					floatDataBytes[6] = temp;
					temp = floatDataBytes[2];
					floatDataBytes[2] = floatDataBytes[5];
					floatDataBytes[5] = temp;
					temp = floatDataBytes[3];
					floatDataBytes[3] = floatDataBytes[4];
					floatDataBytes[4] = temp;
					return (float)BitConverter.ToDouble(floatDataBytes, 0);
				}
				else if (fitsDataFormat == -32) //32-bit floating point
				{
					fitsStream.Read(floatDataBytes, 0, 4);
					byte temp = floatDataBytes[0];
					floatDataBytes[0] = floatDataBytes[3];
					floatDataBytes[3] = temp;
					temp = floatDataBytes[1];
					floatDataBytes[1] = floatDataBytes[2];
					floatDataBytes[2] = temp;
					return BitConverter.ToSingle(floatDataBytes, 0);
				}
				else if (fitsDataFormat == 32) //32-bit long integer
				{
					fitsStream.Read(floatDataBytes, 0, 4);
					return (Int32)Utilities.ToBigEndian32(BitConverter.ToUInt32(floatDataBytes, 0));
				}
				else if (fitsDataFormat == 16) //16 bit integer
				{
					fitsStream.Read(floatDataBytes, 0, 2);
					return (Int16)Utilities.ToBigEndian16(BitConverter.ToUInt16(floatDataBytes, 0));
				}
				else if (fitsDataFormat == 8) //8 bit integer
				{
					fitsStream.Read(floatDataBytes, 0, 1);
					return floatDataBytes[0];
				}
				else
					return 0.0F;
			}
		}
	}
}
