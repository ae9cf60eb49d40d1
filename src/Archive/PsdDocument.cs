using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Core;

namespace Archive
{
    /// <summary>
    /// Reads a Photoshop document (version 1): the merged image stored after the layer section,
    /// and the thumbnail kept among the image resources, which stands in when the merged image
    /// is in a form this reader does not decode.
    /// </summary>
    public class PsdDocument
    {
        private const int ModeBitmap = 0;
        private const int ModeGrayscale = 1;
        private const int ModeIndexed = 2;
        private const int ModeRgb = 3;
        private const int ModeCmyk = 4;
        private const int ModeMultichannel = 7;
        private const int ModeDuotone = 8;
        private const int ModeLab = 9;

        private const int ResourceThumbnailBgr = 1033;
        private const int ResourceThumbnail = 1036;

        private Bitmap compositeImage;
        private Bitmap fallbackImage;

        private int channels;
        private int width;
        private int height;
        private int depth;
        private int colorMode;
        private byte[] colorModeData;

        public PsdDocument()
        {
        }

        /// <summary>
        /// The merged image, or null when none was decoded.
        /// </summary>
        public Bitmap CompositeImage()
        {
            return this.compositeImage;
        }

        /// <summary>
        /// The thumbnail from the image resources, or null when the document has none.
        /// </summary>
        public Bitmap FallbackImage()
        {
            return this.fallbackImage;
        }

        public void Load(Stream stream)
        {
            byte[] header = ReadFully(stream, 26);
            if (header.Length < 26 || header[0] != '8' || header[1] != 'B' || header[2] != 'P' || header[3] != 'S')
            {
                return;
            }

            this.channels = Utilities.ToBigEndian16(BitConverter.ToUInt16(header, 12));
            this.height = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(header, 14));
            this.width = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(header, 18));
            this.depth = Utilities.ToBigEndian16(BitConverter.ToUInt16(header, 22));
            this.colorMode = Utilities.ToBigEndian16(BitConverter.ToUInt16(header, 24));

            // color mode data: the palette of an indexed image
            this.colorModeData = ReadFully(stream, (int)ReadUInt32(stream));

            // image resources
            byte[] resources = ReadFully(stream, (int)ReadUInt32(stream));
            this.ReadResources(resources);

            // layer and mask information, not needed for the merged image
            uint layerLength = ReadUInt32(stream);
            stream.Seek(layerLength, SeekOrigin.Current);

            this.compositeImage = this.ReadImageData(stream);
        }

        private void ReadResources(byte[] data)
        {
            int pos = 0;
            while (pos + 12 <= data.Length)
            {
                if (data[pos] != '8' || data[pos + 1] != 'B' || data[pos + 2] != 'I' || data[pos + 3] != 'M')
                {
                    break;
                }
                pos += 4;

                int id = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, pos));
                pos += 2;

                // Pascal name, padded to an even length including its length byte
                int nameLength = data[pos] + 1;
                pos += nameLength + (nameLength % 2);
                if (pos + 4 > data.Length)
                {
                    break;
                }

                int size = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                if (size < 0 || pos + size > data.Length)
                {
                    break;
                }

                if ((id == ResourceThumbnail || id == ResourceThumbnailBgr) && size > 28)
                {
                    // format 1 is a JFIF stream after a 28-byte header
                    int format = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, pos));
                    if (format == 1)
                    {
                        using (var ms = new MemoryStream(data, pos + 28, size - 28))
                        {
                            var thumbnail = new Bitmap(ms);
                            // the older resource keeps its colours in blue, green, red order
                            this.fallbackImage = id == ResourceThumbnailBgr ? SwapRedBlue(thumbnail) : new Bitmap(thumbnail);
                            thumbnail.Dispose();
                        }
                    }
                }

                pos += size + (size % 2);
            }
        }

        private Bitmap ReadImageData(Stream stream)
        {
            byte[] head = ReadFully(stream, 2);
            if (head.Length < 2)
            {
                return null;
            }
            int compression = Utilities.ToBigEndian16(BitConverter.ToUInt16(head, 0));

            if (this.width <= 0 || this.height <= 0 || this.channels <= 0)
            {
                return null;
            }
            if (this.depth != 1 && this.depth != 8 && this.depth != 16)
            {
                return null;
            }

            int rowBytes = (this.width * this.depth + 7) / 8;
            byte[][] planes = new byte[this.channels][];

            if (compression == 0)
            {
                for (int c = 0; c < this.channels; c++)
                {
                    planes[c] = ReadFully(stream, rowBytes * this.height);
                }
            }
            else if (compression == 1)
            {
                // PackBits: the byte counts of every row of every channel come first
                int rows = this.channels * this.height;
                byte[] counts = ReadFully(stream, rows * 2);
                if (counts.Length < rows * 2)
                {
                    return null;
                }
                for (int c = 0; c < this.channels; c++)
                {
                    planes[c] = new byte[rowBytes * this.height];
                    for (int y = 0; y < this.height; y++)
                    {
                        int count = Utilities.ToBigEndian16(BitConverter.ToUInt16(counts, (c * this.height + y) * 2));
                        byte[] packed = ReadFully(stream, count);
                        UnpackBits(packed, planes[c], y * rowBytes, rowBytes);
                    }
                }
            }
            else
            {
                return null;
            }

            byte[][] samples = new byte[this.channels][];
            for (int c = 0; c < this.channels; c++)
            {
                samples[c] = this.ToSamples(planes[c]);
            }

            return this.Compose(samples);
        }

        /// <summary>
        /// One byte per pixel: 16-bit samples keep their high byte, 1-bit samples become 0 or 255.
        /// </summary>
        private byte[] ToSamples(byte[] plane)
        {
            int count = this.width * this.height;
            if (this.depth == 8)
            {
                if (plane.Length >= count)
                {
                    return plane;
                }
                byte[] padded = new byte[count];
                Array.Copy(plane, padded, plane.Length);
                return padded;
            }

            byte[] result = new byte[count];
            int rowBytes = (this.width * this.depth + 7) / 8;
            for (int y = 0; y < this.height; y++)
            {
                for (int x = 0; x < this.width; x++)
                {
                    int index;
                    if (this.depth == 16)
                    {
                        index = y * rowBytes + x * 2;
                        if (index < plane.Length)
                        {
                            result[y * this.width + x] = plane[index];
                        }
                    }
                    else
                    {
                        index = y * rowBytes + x / 8;
                        if (index < plane.Length)
                        {
                            result[y * this.width + x] = (byte)(((plane[index] >> (7 - (x % 8))) & 1) != 0 ? 255 : 0);
                        }
                    }
                }
            }
            return result;
        }

        private Bitmap Compose(byte[][] samples)
        {
            int count = this.width * this.height;
            byte[] pixels = new byte[count * 4];

            for (int i = 0; i < count; i++)
            {
                byte r, g, b;
                switch (this.colorMode)
                {
                    case ModeBitmap:
                        // a set bit is black
                        r = g = b = (byte)(255 - samples[0][i]);
                        break;
                    case ModeGrayscale:
                    case ModeDuotone:
                    case ModeMultichannel:
                        r = g = b = samples[0][i];
                        break;
                    case ModeIndexed:
                        int entry = samples[0][i];
                        if (this.colorModeData.Length >= 768)
                        {
                            r = this.colorModeData[entry];
                            g = this.colorModeData[256 + entry];
                            b = this.colorModeData[512 + entry];
                        }
                        else
                        {
                            r = g = b = (byte)entry;
                        }
                        break;
                    case ModeRgb:
                        if (this.channels < 3)
                        {
                            return null;
                        }
                        r = samples[0][i];
                        g = samples[1][i];
                        b = samples[2][i];
                        break;
                    case ModeCmyk:
                        if (this.channels < 4)
                        {
                            return null;
                        }
                        // the inks are stored inverted: 255 is no ink
                        r = (byte)(samples[0][i] * samples[3][i] / 255);
                        g = (byte)(samples[1][i] * samples[3][i] / 255);
                        b = (byte)(samples[2][i] * samples[3][i] / 255);
                        break;
                    case ModeLab:
                        if (this.channels < 3)
                        {
                            return null;
                        }
                        LabToRgb(samples[0][i], samples[1][i], samples[2][i], out r, out g, out b);
                        break;
                    default:
                        return null;
                }
                pixels[i * 4] = b;
                pixels[i * 4 + 1] = g;
                pixels[i * 4 + 2] = r;
                pixels[i * 4 + 3] = 255;
            }

            Bitmap bitmap = new Bitmap(this.width, this.height, PixelFormat.Format32bppRgb);
            BitmapData bmData = bitmap.LockBits(new Rectangle(0, 0, this.width, this.height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            for (int y = 0; y < this.height; y++)
            {
                Marshal.Copy(pixels, y * this.width * 4, bmData.Scan0 + y * bmData.Stride, this.width * 4);
            }
            bitmap.UnlockBits(bmData);
            return bitmap;
        }

        /// <summary>
        /// L from 0..255 scaled to 0..100, a and b offset by 128; D65 white.
        /// </summary>
        private static void LabToRgb(byte lValue, byte aValue, byte bValue, out byte r, out byte g, out byte b)
        {
            double l = lValue * 100.0 / 255.0;
            double a = aValue - 128.0;
            double bb = bValue - 128.0;

            double fy = (l + 16.0) / 116.0;
            double fx = fy + a / 500.0;
            double fz = fy - bb / 200.0;

            double x = 0.95047 * LabInverse(fx);
            double y = 1.00000 * LabInverse(fy);
            double z = 1.08883 * LabInverse(fz);

            double rl = 3.2406 * x - 1.5372 * y - 0.4986 * z;
            double gl = -0.9689 * x + 1.8758 * y + 0.0415 * z;
            double bl = 0.0557 * x - 0.2040 * y + 1.0570 * z;

            r = ToGammaByte(rl);
            g = ToGammaByte(gl);
            b = ToGammaByte(bl);
        }

        private static double LabInverse(double t)
        {
            return t > 6.0 / 29.0 ? t * t * t : 3.0 * (6.0 / 29.0) * (6.0 / 29.0) * (t - 4.0 / 29.0);
        }

        private static byte ToGammaByte(double linear)
        {
            double v = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055;
            if (v < 0)
            {
                v = 0;
            }
            if (v > 1)
            {
                v = 1;
            }
            return (byte)Math.Round(v * 255.0);
        }

        /// <summary>
        /// Decodes one PackBits row into output at offset, writing at most length bytes.
        /// </summary>
        private static void UnpackBits(byte[] packed, byte[] output, int offset, int length)
        {
            int i = 0;
            int o = 0;
            while (i < packed.Length && o < length)
            {
                int n = (sbyte)packed[i++];
                if (n >= 0)
                {
                    for (int k = 0; k <= n && i < packed.Length && o < length; k++)
                    {
                        output[offset + o++] = packed[i++];
                    }
                }
                else if (n != -128)
                {
                    if (i >= packed.Length)
                    {
                        break;
                    }
                    byte value = packed[i++];
                    for (int k = 0; k < 1 - n && o < length; k++)
                    {
                        output[offset + o++] = value;
                    }
                }
            }
        }

        private static Bitmap SwapRedBlue(Bitmap source)
        {
            Bitmap bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            BitmapData bmData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
            byte[] pixels = new byte[bmData.Stride * bitmap.Height];
            Marshal.Copy(bmData.Scan0, pixels, 0, pixels.Length);
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int p = y * bmData.Stride + x * 4;
                    byte t = pixels[p];
                    pixels[p] = pixels[p + 2];
                    pixels[p + 2] = t;
                }
            }
            Marshal.Copy(pixels, 0, bmData.Scan0, pixels.Length);
            bitmap.UnlockBits(bmData);
            return bitmap;
        }

        private static uint ReadUInt32(Stream stream)
        {
            byte[] bytes = ReadFully(stream, 4);
            if (bytes.Length < 4)
            {
                return 0;
            }
            return Utilities.ToBigEndian32(BitConverter.ToUInt32(bytes, 0));
        }

        /// <summary>
        /// Reads up to count bytes; the result is shorter when the stream ends first.
        /// </summary>
        private static byte[] ReadFully(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            if (total < count)
            {
                Array.Resize(ref buffer, total);
            }
            return buffer;
        }
    }
}
