using System;
using System.IO;
using System.Runtime.InteropServices;
using App.Resources;
using Core;

namespace Archive
{
    public class CabDecompressor : IDisposable
    {
        private Stream source;
        private long imageLength;
        private long[] chunkOffsets;
        private long dataStart;
        private int chunkCount;
        private int chunkSize;
        private nint decompressorHandle = IntPtr.Zero;
        private nint inputBuffer = IntPtr.Zero;
        private nint outputBuffer = IntPtr.Zero;

        private byte[] buffer;

        public CabDecompressor(Stream stream, long imageSize, WindowSize windowSize)
        {
            source = stream;
            imageLength = imageSize;
            var windowBits = GetWindowBits(windowSize);
            chunkSize = 1 << windowBits;
            chunkCount = (int)((imageSize + chunkSize - 1L) >> windowBits);
            var entryBits = imageSize <= 4294967295L ? 2 : 3;
            chunkOffsets = new long[chunkCount];
            chunkOffsets[0] = 0L;
            dataStart = (chunkCount - 1) * (1 << entryBits);
            var table = new byte[dataStart];
            stream.Read(table, 0, table.Length);
            var position = 0;
            for (var i = 1; i < chunkCount; i++)
            {
                if (entryBits == 3)
                {
                    chunkOffsets[i] = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(table, position));
                }
                else
                {
                    chunkOffsets[i] = Utilities.ToLittleEndian32(BitConverter.ToUInt32(table, position));
                }

                position += 1 << entryBits;
            }

            buffer = new byte[chunkSize];

            if (!CreateDecompressor((windowSize != WindowSize.Window32K ? CompressAlgorithm.AlternateHuffman : CompressAlgorithm.ExtendedAlternate) | CompressAlgorithm.Flag, IntPtr.Zero, ref decompressorHandle))
            {
                throw new ApplicationException(StringTable.fc());
            }

            inputBuffer = Marshal.AllocHGlobal(chunkSize);
            outputBuffer = Marshal.AllocHGlobal(chunkSize);
        }

        [DllImport("cabinet.dll", EntryPoint = "CreateDecompressor", SetLastError = true)]
        internal static extern bool CreateDecompressor(CompressAlgorithm compressionType, nint allocationRoutines, ref nint decompressorHandle);

        [DllImport("cabinet.dll", EntryPoint = "CloseDecompressor", SetLastError = true)]
        internal static extern bool CloseDecompressor(nint decompressorHandle);

        [DllImport("cabinet.dll", EntryPoint = "Decompress", SetLastError = true)]
        internal static extern bool Decompress(nint decompressor, nint decompDataPtr, uint compDataLen, nint buf, uint bufSize,
           ref uint size);

        public void CopyTo(Stream outStream, long maxWriteSize)
        {
            var totalWritten = 0L;
            var chunkIndex = 0L;
            source.Seek(dataStart, SeekOrigin.Begin);

            while (totalWritten < imageLength)
            {
                var compressedLength = (uint)(chunkIndex < chunkCount - 1 ? (chunkOffsets[chunkIndex + 1L] - chunkOffsets[chunkIndex]) : source.Length - dataStart - chunkOffsets[chunkIndex]);
                if (compressedLength > chunkSize || compressedLength < 1U)
                {
                    break;
                }
                source.Read(buffer, 0, (int)compressedLength);
                Marshal.Copy(buffer, 0, inputBuffer, (int)compressedLength);
                uint decompressedLength = 0U;
                var expectedLength = Math.Min((long)chunkSize, imageLength - totalWritten);

                if (compressedLength == expectedLength)
                {
                    Marshal.Copy(buffer, 0, outputBuffer, (int)compressedLength);
                    decompressedLength = compressedLength;
                }
                else if (!Decompress(decompressorHandle, inputBuffer, compressedLength, outputBuffer, (uint)chunkSize, ref decompressedLength))
                {
                    if (chunkIndex != chunkCount - 1)
                    {
                        var lastWin32Error = Marshal.GetLastWin32Error();
                        throw new ApplicationException(StringTable.fD() + lastWin32Error.ToString());
                    }
                    decompressedLength = (uint)chunkSize;
                }

                if (totalWritten + decompressedLength > imageLength)
                {
                    decompressedLength = (uint)(imageLength - totalWritten);
                    if (decompressedLength > chunkSize)
                    {
                        decompressedLength = (uint)chunkSize;
                    }
                }
                Marshal.Copy(outputBuffer, buffer, 0, (int)decompressedLength);
                outStream.Write(buffer, 0, (int)decompressedLength);
                totalWritten += decompressedLength;
                if (maxWriteSize > 0L && totalWritten >= maxWriteSize)
                {
                    break;
                }
                chunkIndex += 1L;
                if (chunkIndex >= chunkCount)
                {
                    break;
                }
            }
        }

        public void Dispose()
        {
            if (decompressorHandle != IntPtr.Zero)
            {
                CloseDecompressor(decompressorHandle);
                decompressorHandle = IntPtr.Zero;
            }
            if (inputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputBuffer);
                inputBuffer = IntPtr.Zero;
            }
            if (outputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outputBuffer);
                outputBuffer = IntPtr.Zero;
            }
        }

        public static int GetWindowBits(WindowSize aWindowSize)
        {
            var result = 0;
            switch (aWindowSize)
            {
                case WindowSize.Window4K:
                    result = 12;
                    break;
                case WindowSize.Window8K:
                    result = 13;
                    break;
                case WindowSize.Window16K:
                    result = 14;
                    break;
                case WindowSize.Window32K:
                    result = 15;
                    break;
            }
            return result;
        }
        public enum CompressAlgorithm : uint
        {
            Standard = 2U,
            Alternate,
            AlternateHuffman,
            ExtendedAlternate,
            Flag = 536870912U
        }
        public enum WindowSize
        {
            Window4K,
            Window32K,
            Window8K,
            Window16K
        }
        public struct DecompressorBuffers
        {
            public nint handle;
            public nint input;
            public nint output;
        }
    }
}
