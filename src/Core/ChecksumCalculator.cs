using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Resources;

namespace Core
{
    /// <summary>
    /// Writes blocks onto a device for a restore. The device path is opened for writing through
    /// the Win32 calls on Windows and through libc elsewhere, the same way DiskStream opens it for
    /// reading; Dispose closes it and releases the volumes readied by Prepare.
    /// </summary>
    public class ChecksumCalculator : IDisposable
    {
        private const uint GenericReadWrite = NativeMethods2.GenericRead | NativeMethods2.GenericWrite;
        private const uint FileShareReadWrite = NativeMethods2.ShareRead | NativeMethods2.ShareWrite;
        private const uint OpenExisting = 3;

        private const int OpenWriteOnly = 1;
        private const int SeekSet = 0;

        private IntPtr handle;

        private readonly List<IntPtr> volumeHandles = new List<IntPtr>();

        private NativeMethods2.OverlappedBuffer overlapped;
        private IntPtr overlappedPointer = IntPtr.Zero;

        public ChecksumCalculator(string devicePath)
        {
            if (Utilities.IsWindows)
            {
                handle = NativeMethods2.CreateFile(devicePath, GenericReadWrite, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

                if (handle == NativeMethods2.InvalidHandle)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The write offset travels in an overlapped block, as in DiskStream's reads; on a
                // handle opened without the overlapped flag the write still completes before
                // WriteFile returns.
                overlappedPointer = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));
            }
            else
            {
                handle = (IntPtr)NativeMethods2.Open(devicePath, OpenWriteOnly);

                if (handle == NativeMethods2.InvalidHandle)
                    throw new ApplicationException(StringTable.CachedText6() + devicePath + StringTable.CachedText28() + NativeMethods2.DescribeStatus(Marshal.GetLastWin32Error()) + StringTable.CachedText8() + Marshal.GetLastWin32Error().ToString() + StringTable.CachedText9());
            }

            Utilities.WriteLog(StringTable.CachedText114() + devicePath + StringTable.CachedText115());
        }

        /// <summary>
        /// Locks and dismounts each listed volume (drive names without the trailing separator, as
        /// DriveScanner groups them) so that the device can be written underneath it. The volume
        /// handles stay open, and so locked, until Dispose. Volume names are only known on Windows.
        /// </summary>
        public void Prepare(List<string> volumes)
        {
            if (!Utilities.IsWindows)
                return;

            foreach (string volume in volumes)
            {
                IntPtr volumeHandle = NativeMethods2.CreateFile(StringTable.CachedText4() + volume, GenericReadWrite, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

                if (volumeHandle == NativeMethods2.InvalidHandle)
                    continue;

                volumeHandles.Add(volumeHandle);

                int returned = 0;
                NativeMethods2.DeviceIoControl(volumeHandle, NativeMethods2.IoControlCode.FileSystem0018, IntPtr.Zero, 0, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
                NativeMethods2.DeviceIoControl(volumeHandle, NativeMethods2.IoControlCode.FileSystem0020, IntPtr.Zero, 0, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Writes the first count bytes of buffer at the given byte offset of the device and
        /// returns the number of bytes written. A failed seek or write throws.
        /// </summary>
        public int Process(byte[] buffer, int count, long offset)
        {
            int written;

            if (Utilities.IsWindows)
            {
                overlapped.Offset = offset;
                Marshal.StructureToPtr(overlapped, overlappedPointer, false);

                if (NativeMethods2.WriteFile(handle, buffer, (uint)count, out written, overlappedPointer) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                if (NativeMethods2.Lseek64((int)handle, offset, SeekSet) != offset)
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new Win32Exception(error, NativeMethods2.DescribeStatus(error));
                }

                written = (int)NativeMethods2.Write((int)handle, buffer, (uint)count);

                if (written < 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new Win32Exception(error, NativeMethods2.DescribeStatus(error));
                }
            }

            return written;
        }

        public void Dispose()
        {
            if (handle != NativeMethods2.InvalidHandle)
            {
                if (Utilities.IsWindows)
                    NativeMethods2.CloseHandle(handle);
                else
                    NativeMethods2.Close((int)handle);

                handle = NativeMethods2.InvalidHandle;
            }

            foreach (IntPtr volumeHandle in volumeHandles)
                NativeMethods2.CloseHandle(volumeHandle);
            volumeHandles.Clear();

            if (overlappedPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(overlappedPointer);
                overlappedPointer = IntPtr.Zero;
            }
        }
    }
}
