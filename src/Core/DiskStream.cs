/*
 * Presents a disk device or volume, or through subclasses an image, as a read-only byte stream
 * with a movable position and an in-memory read cache. The public constructor opens the device
 * once and works out sector size, length, sector count, media type, label and serial number. On
 * Windows it uses DeviceIoControl queries, elsewhere POSIX open and ioctl calls; each size source
 * is tried only while the length is still zero. It then closes the handle again, so Open must be
 * called to reopen the device and allocate the cache. Read, CopyTo and ReadByte copy from the
 * cache, and FillCache refills it, calling any registered retry handlers when a device read fails.
 * Create returns the first of several image readers whose constructor succeeds, and otherwise a
 * device reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using App.Forms;
using App.Resources;
using FileFormats;

namespace Core
{
    public class DiskStream
    {
        /// <summary>
        /// Sector size passed by IsSameDrive when it builds its temporary stream; because it is a
        /// mutable static, changing it affects every later IsSameDrive call.
        /// </summary>
        public static int DefaultSectorSize = 512;
        public static int FallbackSectorSize = 512;
        /// <summary>
        /// When true, the Windows constructor runs the binary-search size probe on every physical
        /// drive path, not only when the reported length is under 65536 bytes.
        /// </summary>
        public static bool AlwaysProbe = false;

        private const string MediaHardDisk = "media_harddisk";
        private const string MediaExternalDrive = "media_externaldrive";
        private const string MediaRemovable = "media_removable";
        private const string MediaCdRom = "media_cdrom";
        private const string MediaFloppy = "media_floppy";
        private const string MediaDiskImage = "media_diskimage";

        /// <summary>
        /// Access, share and creation values passed to CreateFile: the device is only opened for
        /// reading, while other handles may still read and write it.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint FileShareReadWrite = 3;
        private const uint OpenExisting = 3;
        private const uint FileFlagOverlapped = 0x40000000;

        /// <summary>
        /// Win32 error codes: the first marks an overlapped read that is still in progress, the
        /// second a data error, which the size probe treats as a readable sector.
        /// </summary>
        private const int ErrorIoPending = 997;
        private const int ErrorCrc = 23;

        /// <summary>
        /// Property ids and query type for the storage property queries in the Windows constructor,
        /// one query each for device description, seek penalty and trim.
        /// </summary>
        private const uint StorageDeviceProperty = 0;
        private const uint StorageDeviceSeekPenaltyProperty = 7;
        private const uint StorageDeviceTrimProperty = 8;
        private const uint PropertyStandardQuery = 0;

        /// <summary>
        /// Request codes for the ioctl calls in the non-Windows constructor; the size requests are
        /// tried in the order declared until one yields a non-zero length, and the last code reads
        /// inquiry data for the label.
        /// </summary>
        private const uint BlockGetSize64 = 0x80081272;
        private const uint BlockGetSize = 0x1260;
        private const uint GetMediaSize = 0x40086481;
        private const uint GetBlockCount = 0x40086419;
        private const uint GetBlockSize = 0x40046418;
        private const uint InquiryRequest = 781;

        /// <summary>
        /// Whence values for the seek delegate: absolute position and end of file.
        /// </summary>
        private const int SeekSet = 0;
        private const int SeekEnd = 2;

        private string label;
        private string mediaType;
        private string serialNumber;
        private long sectorCount;
        private int sectorSize;
        private long length;
        private string model;
        public List<FileSystemBase> Observers = new List<FileSystemBase>();
        private string devicePath;

        private IntPtr handle;

        /// <summary>
        /// Milliseconds FillCache waits for an overlapped read before it cancels the read and
        /// treats it as failed.
        /// </summary>
        private const int ReadTimeout = 7000;

        /// <summary>
        /// Managed copy of the overlapped record. FillCache sets its offset and TryOpenHandle its
        /// event, and the whole record is copied into overlappedPointer before each read.
        /// </summary>
        private NativeMethods2.OverlappedBuffer overlapped;
        /// <summary>
        /// Unmanaged block handed to the overlapped read, so it stays at a fixed address while the
        /// read is pending. Only the public constructor allocates it, and the finalizer frees it.
        /// </summary>
        private readonly IntPtr overlappedPointer;

        protected long position;
        private const int ChunkSize = 4096;
        /// <summary>
        /// Seek routine for the non-Windows path; the constructor swaps in the 32-bit variant when
        /// the 64-bit one throws.
        /// </summary>
        private readonly NativeMethods2.SeekFunction seek = new NativeMethods2.SeekFunction(NativeMethods2.Lseek64);
        /// <summary>
        /// The sentinel is far beyond any device length, so the FillCache hit test (position &gt;=
        /// cacheStart) fails and the next read refills the cache.
        /// </summary>
        protected long cacheStart = 0x0FFFFFFFFFFFFFFF; // cache start
        /// <summary>
        /// Open replaces this according to Length; the initial value only matters to CacheSize
        /// before the first Open.
        /// </summary>
        protected int cacheSize = 1048576; // cache size

        protected byte[] cache = null;

        /// <summary>
        /// Scratch buffer for ReadByte; only its first byte is used.
        /// </summary>
        private readonly byte[] singleByte = new byte[16];

        /// <summary>
        /// Set only by the Windows storage property queries; both flags stay false when those
        /// queries fail and on other platforms.
        /// </summary>
        private bool incursSeekPenalty;
        private bool supportsTrim;

        /// <summary>
        /// Describes either a drive (drive given) or a raw path (drive null). The first size source
        /// that succeeds wins, because each later source runs only while Length is still zero.
        /// Throws when the device cannot be opened or when the final Length is smaller than one
        /// sector.
        /// </summary>
        public DiskStream(DriveInfo drive, string path, int defaultSectorSize)
        {
            handle = NativeMethods2.InvalidHandle;
            this.SetSectorSize(defaultSectorSize);
            this.SetSectorCount(0);
            this.SetLength(0);
            this.SetLabel(StringTable.CachedText15());
            this.SetMediaType(StringTable.CachedText15());
            this.SetDevicePath(StringTable.CachedText15());
            this.SetSerialNumber(StringTable.CachedText15());

            // Allocated early, before any device call can throw, so the finalizer has a block to
            // free for this instance.
            overlappedPointer = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));

            if (Utilities.IsWindows)
            {
                if (drive != null)
                {
                    // Initial media type from the drive type. The geometry queries below may
                    // overwrite it, and the CD check at the end of the constructor restores the
                    // CD-ROM value.
                    if (drive.DriveType == DriveType.Removable)
                        this.SetMediaType(StringTable.CachedText110());
                    else if (drive.DriveType == DriveType.CDRom)
                        this.SetMediaType(StringTable.CachedText111());
                    else
                        this.SetMediaType(StringTable.CachedText112());

                    // The device path is a fixed prefix plus the drive name with a separator
                    // string removed; IsSameDrive builds its paths the same way.
                    this.SetDevicePath(StringTable.CachedText4() + drive.Name.Replace(StringTable.CachedText101(), StringTable.CachedText15()));

                    // Reading the volume label can throw, for example when no medium is present;
                    // the label then keeps its initial value.
                    try {
                        this.SetLabel(drive.VolumeLabel);
                    } catch {
                    }
                }
                else
                {
                    this.SetMediaType(StringTable.CachedText113());
                    this.SetDevicePath(path);
                }

                // Opened without the overlapped flag, so the DeviceIoControl calls below complete
                // synchronously.
                handle = NativeMethods2.CreateFile(this.DevicePath(), GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

                if (handle == NativeMethods2.InvalidHandle)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                Utilities.WriteLog(StringTable.CachedText114() + this.DevicePath() + StringTable.CachedText115());

                // request is the output buffer for the geometry queries and the input buffer for
                // the property queries. response and responsePointer hold each property result,
                // 4096 bytes, in managed and unmanaged memory.
                IntPtr request = Marshal.AllocHGlobal(256);
                byte[] response = new byte[ChunkSize];
                IntPtr responsePointer = Marshal.AllocHGlobal(response.Length);
                NativeMethods2.VolumeInfo geometry = new NativeMethods2.VolumeInfo();
                NativeMethods2.ExtendedInfo geometryEx = new NativeMethods2.ExtendedInfo();
                int returned = 0;


                // First size source: the extended geometry query, whose result gives media flags,
                // sector size and byte capacity.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText116());
                    if (NativeMethods2.DeviceIoControl(handle, NativeMethods2.IoControlCode.Disk00A0, IntPtr.Zero, 0, request, Marshal.SizeOf(geometryEx), ref returned, IntPtr.Zero) == true)
                    {
                        geometryEx = (NativeMethods2.ExtendedInfo)Marshal.PtrToStructure(request, geometryEx.GetType());

                        // Flag values 0 and 12 select the same media type, 11 a second one, and
                        // any other value a third.
                        if (geometryEx.Flags == 0)
                            this.SetMediaType(StringTable.CachedText112());
                        else if (geometryEx.Flags == 11)
                            this.SetMediaType(StringTable.CachedText110());
                        else if (geometryEx.Flags == 12)
                            this.SetMediaType(StringTable.CachedText112());
                        else
                            this.SetMediaType(StringTable.CachedText117());

                        // A zero sector size is replaced with the caller's default before it is
                        // used as a divisor.
                        this.SetSectorSize(geometryEx.Index);
                        if (this.SectorSize() == 0)
                        {
                            Utilities.WriteLog(StringTable.CachedText118() + defaultSectorSize.ToString() + StringTable.CachedText115());
                            this.SetSectorSize(defaultSectorSize);
                        }

                        this.SetLength(geometryEx.Capacity);
                        // Length is later recomputed from whole sectors, so a capacity that is not
                        // a multiple of the sector size is rounded down. For example,
                        // 500,107,862,016 bytes at 512 per sector gives 976,773,168 sectors and
                        // the same length.
                        this.SetSectorCount(this.Length() / this.SectorSize());

                        if (this.SectorCount() == 0)
                            this.SetSectorCount((long)geometry.Length * (long)geometry.Reserved * (long)geometry.Alignment);
                        // With no usable count, 10,000,000 sectors are assumed; at 512 bytes per
                        // sector that is 5,120,000,000 bytes.
                        if (this.SectorCount() == 0)
                        {
                            Utilities.WriteLog(StringTable.CachedText119());
                            this.SetSectorCount(10000000);
                        }

                        this.SetLength(this.SectorCount() * (long)this.SectorSize());
                    }
                }
                // Second size source, used only when the first query failed: the plain geometry
                // query, whose sector count is the product of three fields.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText120());
                    if (NativeMethods2.DeviceIoControl(handle, NativeMethods2.IoControlCode.Disk0000, IntPtr.Zero, 0, request, Marshal.SizeOf(geometry), ref returned, IntPtr.Zero) == true)
                    {
                        geometry = (NativeMethods2.VolumeInfo)Marshal.PtrToStructure(request, geometry.GetType());

                        if (geometry.Flags == 0)
                            this.SetMediaType(StringTable.CachedText112());
                        else if (geometry.Flags == 11)
                            this.SetMediaType(StringTable.CachedText110());
                        else if (geometry.Flags == 12)
                            this.SetMediaType(StringTable.CachedText112());
                        else
                            this.SetMediaType(StringTable.CachedText117());

                        this.SetSectorSize(geometry.Offset);

                        if (this.SectorSize() == 0)
                        {
                            Utilities.WriteLog(StringTable.CachedText118() + defaultSectorSize.ToString() + StringTable.CachedText115());
                            this.SetSectorSize(defaultSectorSize);
                        }

                        // A zero in any of the three fields gives a zero product, which triggers
                        // the 10,000,000-sector fallback below.
                        this.SetSectorCount(geometry.Length * geometry.Reserved * geometry.Alignment);

                        if (this.SectorCount() == 0)
                        {
                            Utilities.WriteLog(StringTable.CachedText119());
                            this.SetSectorCount(10000000);
                        }

                        this.SetLength(this.SectorCount() * (long)this.SectorSize());
                    }
                }
                // Last Windows size source: the file size of the open handle. If this call fails,
                // construction ends with the Win32 error.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText121());
                    long fileSize;
                    if (!NativeMethods2.GetFileSizeEx(handle, out fileSize))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    this.SetLength(fileSize);
                    // Integer division drops a trailing partial sector from the count but not from
                    // Length.
                    this.SetSectorCount(this.Length() / this.SectorSize());
                }

                // The size is probed only for physical drive paths, and only when forced or when
                // the reported length is under 64 KiB.
                if (AlwaysProbe || Length() < 65536)
                {
                    if (this.IsPhysicalDrive() == true)
                    {
                        // Open closes the synchronous handle, reopens the device for overlapped
                        // reads and allocates the cache that ReadByte goes through. The cache size
                        // comes from the length reported so far.
                        this.Open();
                        // find the maximum readable lba address since Windows continues to lie
                        long low = 0;
                        long high = 64 * 1024 * 1024;
                        high *= 1024; // 64G sectors, 32T capacity
                        long reported = this.SectorCount();
                        long middle;
                        // Length is raised to the search ceiling first, so Seek's clamping and
                        // Read's bounds check accept every probe offset.
                        this.SetSectorCount(high);
                        this.SetLength(this.SectorCount() * (long)this.SectorSize());
                        while (true)
                        {
                            // Binary search on the sector index: a readable sector moves low up,
                            // an unreadable one moves high down. The loop ends once high - low is
                            // at most one, at which point middle equals low. A data error still
                            // proves the sector exists, so it counts as readable.
                            middle = low + (high - low) / 2;
                            if (middle == high || middle == low)
                                break;

                            try
                            {
                                this.Seek(middle * this.SectorSize());
                                this.ReadByte();
                                low = middle;
                            }
                            catch (Exception e)
                            {
                                if (e is Win32Exception && ((Win32Exception)e).NativeErrorCode == ErrorCrc)
                                    low = middle;
                                else
                                    high = middle;
                            }
                        }
                        // The probe never shrinks the drive below the reported size: the larger of
                        // the two counts is kept, and Length is rebuilt from it.
                        this.SetSectorCount(middle > reported ? middle : reported);

                        this.SetLength(this.SectorCount() * (long)this.SectorSize());
                    }
                }

                // Device description query: the property id selects the data, and the standard
                // query type asks for the data itself.
                NativeMethods2.QueryRequest query = new NativeMethods2.QueryRequest();
                query.RequestedOffset = StorageDeviceProperty;
                query.RequestedLength = PropertyStandardQuery;
                query.RequestFlags = 0;

                // The copy is what gets marshalled into request, which serves as the input buffer
                // for all three property queries.
                NativeMethods2.QueryRequest queryCopy = query;
                Marshal.StructureToPtr(queryCopy, request, false);
                // Any exception while parsing, such as an offset past the end of the buffer, is
                // swallowed; label, serial and media type then keep their current values.
                try
                {
                    if (NativeMethods2.DeviceIoControl(handle, NativeMethods2.IoControlCode.StorageQueryProperty, request, Marshal.SizeOf(queryCopy), responsePointer, response.Length, ref returned, IntPtr.Zero))
                    {
                        // Only the returned byte count is copied into the managed buffer.
                        Marshal.Copy(responsePointer, response, 0, returned);

                        int offset = 0;

                        // Fields sit at fixed byte positions. The 32-bit values at 0 and 4 are
                        // read only to step past them, and the single bytes at 8 to 11 are
                        // skipped. The vendor, product and serial string offsets are at 12, 16 and
                        // 24, with the value at 20 skipped, and the bus type is at 28.
                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        offset++;
                        offset++;
                        offset++;
                        offset++;

                        int vendorOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        int productOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        int serialOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        int busType = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        string vendor = StringTable.CachedText15();
                        string product = StringTable.CachedText15();

                        // An offset of zero means the string is absent. The scan stops one past
                        // the terminating zero byte: for "AB" at offset 40, end becomes 43 and the
                        // length taken is 43 - 40 - 1 = 2. If end equals offset + 1, the string is
                        // empty and is ignored.
                        if (vendorOffset > 0)
                        {
                            int end = vendorOffset;
                            while (response[end++] != 0) ;
                            if (end > vendorOffset + 1)
                                vendor = Encoding.ASCII.GetString(response, vendorOffset, end - vendorOffset - 1).Trim();
                        }
                        if (productOffset > 0)
                        {
                            int end = productOffset;
                            while (response[end++] != 0) ;
                            if (end > productOffset + 1)
                                product = Encoding.ASCII.GetString(response, productOffset, end - productOffset - 1).Trim();
                        }
                        if (serialOffset > 0)
                        {
                            int end = serialOffset;
                            while (response[end++] != 0) ;
                            if (end > serialOffset + 1)
                                this.SetSerialNumber(Encoding.ASCII.GetString(response, serialOffset, end - serialOffset - 1).Trim());
                        }

                        // With a drive, vendor, product and bus description are appended to the
                        // volume label inside a pair of fixed strings; without one, they form the
                        // whole label. A separator follows vendor or product only when that part
                        // is non-empty.
                        if (drive != null)
                            this.SetLabel(this.Label() + StringTable.CachedText8() + vendor + (vendor.Length > 0 ? StringTable.CachedText89() : StringTable.CachedText15()) + product + (product.Length > 0 ? StringTable.CachedText89() : StringTable.CachedText15()) + NativeMethods2.DescribeCode(busType) + StringTable.CachedText9());
                        else
                            this.SetLabel(vendor + (vendor.Length > 0 ? StringTable.CachedText89() : StringTable.CachedText15()) + product + (product.Length > 0 ? StringTable.CachedText89() : StringTable.CachedText15()) + NativeMethods2.DescribeCode(busType));

                        // A lowercased product name containing a fixed substring turns the default
                        // media type into a more specific one.
                        if (product.ToLower().Contains(StringTable.CachedText108()) && this.MediaType().Equals(StringTable.CachedText112()))
                            this.SetMediaType(StringTable.CachedText122());
                    }
                } catch { }

                // Seek penalty query: the response has the same two leading 32-bit fields, and the
                // flag is the 32-bit value at offset 8; any non-zero value counts as true.
                query.RequestedOffset = StorageDeviceSeekPenaltyProperty;
                query.RequestedLength = PropertyStandardQuery;
                query.RequestFlags = 0;

                queryCopy = query;
                Marshal.StructureToPtr(queryCopy, request, false);
                try
                {
                    if (NativeMethods2.DeviceIoControl(handle, NativeMethods2.IoControlCode.StorageQueryProperty, request, Marshal.SizeOf(queryCopy), responsePointer, response.Length, ref returned, IntPtr.Zero))
                    {
                        Marshal.Copy(responsePointer, response, 0, returned);

                        int offset = 0;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        uint seekPenalty = Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;
                        this.SetIncursSeekPenalty(seekPenalty != 0);
                    }
                } catch { }

                // Trim query, parsed exactly like the seek penalty query.
                query.RequestedOffset = StorageDeviceTrimProperty;
                query.RequestedLength = PropertyStandardQuery;
                query.RequestFlags = 0;
                queryCopy = query;
                Marshal.StructureToPtr(queryCopy, request, false);
                try
                {
                    if (NativeMethods2.DeviceIoControl(handle, NativeMethods2.IoControlCode.StorageQueryProperty, request, Marshal.SizeOf(queryCopy), responsePointer, response.Length, ref returned, IntPtr.Zero))
                    {
                        Marshal.Copy(responsePointer, response, 0, returned);

                        int offset = 0;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;

                        uint trim = Utilities.ToLittleEndian32(BitConverter.ToUInt32(response, offset));
                        offset += 4;
                        this.SetSupportsTrim(trim != 0);
                    }
                } catch { }

                // Every unmanaged buffer and the handle are released here, so the new object is
                // closed and Open must be called before reading.
                Marshal.FreeHGlobal(request);
                Marshal.FreeHGlobal(responsePointer);

                NativeMethods2.CloseHandle(handle);
                handle = NativeMethods2.InvalidHandle;
            }
            else
            {
                // Non-Windows path: media type starts at the same default, and the path is used as
                // given.
                this.SetMediaType(StringTable.CachedText112());
                this.SetDevicePath(path);

                // Opened with flags 0, which on POSIX means read-only.
                handle = (IntPtr)NativeMethods2.Open(this.DevicePath(), 0);

                if (handle == NativeMethods2.InvalidHandle)
                    throw new ApplicationException(StringTable.CachedText6() + this.DevicePath() + StringTable.CachedText28() + NativeMethods2.DescribeStatus(Marshal.GetLastWin32Error()) + StringTable.CachedText8() + Marshal.GetLastWin32Error().ToString() + StringTable.CachedText9());

                Utilities.WriteLog(StringTable.CachedText114() + this.DevicePath() + StringTable.CachedText115());

                // First size source: a 64-bit byte-size ioctl. A negative return logs the last
                // error and leaves Length at zero for the next source.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText123());
                    long sizeInBytes = 0;
                    if (NativeMethods2.Ioctl((int)handle, BlockGetSize64, ref sizeInBytes) >= 0)
                    {
                        if (sizeInBytes > 0)
                        {
                            this.SetLength(sizeInBytes);
                            Utilities.WriteLog(StringTable.CachedText124() + this.Length().ToString());
                        }
                    }
                    else
                    {
                        Utilities.WriteLog(StringTable.CachedText125() + Marshal.GetLastWin32Error().ToString());
                    }
                }

                // Second source: a sector count, multiplied by the current SectorSize, which at
                // this point is still the caller's default.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText126());
                    int sectors = 0;
                    if (NativeMethods2.IoctlInt((int)handle, BlockGetSize, ref sectors) >= 0)
                    {
                        if (sectors > 0)
                        {
                            this.SetLength((long)sectors * (long)this.SectorSize());
                            Utilities.WriteLog(StringTable.CachedText127() + this.Length().ToString());
                        }
                    }
                    else
                    {
                        Utilities.WriteLog(StringTable.CachedText128() + Marshal.GetLastWin32Error().ToString());
                    }
                }
                // Third source: a media size request that returns bytes directly.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText129());
                    long mediaSize = 0;
                    if (NativeMethods2.Ioctl((int)handle, GetMediaSize, ref mediaSize) >= 0)
                    {
                        if (mediaSize > 0)
                        {
                            this.SetLength(mediaSize);
                            Utilities.WriteLog(StringTable.CachedText130() + this.Length().ToString());
                        }
                    }
                    else
                    {
                        Utilities.WriteLog(StringTable.CachedText131() + Marshal.GetLastWin32Error().ToString());
                    }
                }
                // Fourth source: block count and block size, where both calls must succeed. A zero
                // block size keeps the current sector size. This is the only non-Windows source
                // that changes SectorSize.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText132());
                    long blockCount = 0;
                    int blockSize = 0;
                    if (NativeMethods2.Ioctl((int)handle, GetBlockCount, ref blockCount) >= 0 && NativeMethods2.IoctlInt((int)handle, GetBlockSize, ref blockSize) >= 0)
                    {
                        if (blockCount > 0)
                        {
                            if (blockSize == 0)
                            {
                                Utilities.WriteLog(StringTable.CachedText133());
                                blockSize = this.SectorSize();
                            }
                            this.SetSectorSize(blockSize);
                            this.SetLength(blockCount * (long)this.SectorSize());
                            Utilities.WriteLog(StringTable.CachedText134() + this.Length().ToString());
                        }
                    }
                    else
                    {
                        Utilities.WriteLog(StringTable.CachedText135() + Marshal.GetLastWin32Error().ToString());
                    }
                }
                // The 64-bit seek is tried once, by seeking to the end. If the call throws, the
                // 32-bit seek is used for the rest of this object's life, including in FillCache.
                seek = new NativeMethods2.SeekFunction(NativeMethods2.Lseek64);
                try
                {
                    seek((int)handle, 0, SeekEnd);
                }
                catch
                {
                    Utilities.WriteLog(StringTable.CachedText5());
                    seek = new NativeMethods2.SeekFunction(NativeMethods2.Lseek);
                }

                // Final size source: the end offset returned by the seek.
                if (this.Length() == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText136());
                    long endOffset = seek((int)handle, 0, SeekEnd);
                    if (endOffset > 0)
                    {
                        this.SetLength(endOffset);
                        Utilities.WriteLog(StringTable.CachedText137() + this.Length().ToString());
                    }
                }
                // Integer division: 1,000,000 bytes at 512 bytes per sector gives 1953 sectors.
                this.SetSectorCount(this.Length() / this.SectorSize());

                // Devices under 24,000,000,000 bytes get a different media type, which the value
                // read next can still override.
                if (this.Length() < 24000000000L)
                    this.SetMediaType(StringTable.CachedText110());

                // A per-device value from ReadTemplate that matches either of two fixed strings
                // decides the media type, taking precedence over the size rule.
                string removable = NativeMethods2.ReadTemplate(this.DevicePath(), StringTable.CachedText104());
                if (removable == StringTable.CachedText138())
                    this.SetMediaType(StringTable.CachedText112());
                else if (removable == StringTable.CachedText139())
                    this.SetMediaType(StringTable.CachedText110());

                // When there is no label yet, two per-device values are read and joined, with a
                // separator only when the first is non-empty.
                if (this.Label().Length == 0)
                {
                    Utilities.WriteLog(StringTable.CachedText140());
                    this.SetLabel(NativeMethods2.ReadTemplate(this.DevicePath(), StringTable.CachedText141()));
                    if (this.Label().Length > 0)
                        this.SetLabel(this.Label() + StringTable.CachedText89());
                    this.SetLabel(this.Label() + NativeMethods2.ReadTemplate(this.DevicePath(), StringTable.CachedText142()));
                }

                // Last label source: the inquiry request. Any exception is swallowed, and the
                // label stays empty.
                if (this.Label().Length == 0)
                {
                    try
                    {
                        Utilities.WriteLog(StringTable.CachedText143());
                        NativeMethods2.SectorBuffer inquiry = new NativeMethods2.SectorBuffer();
                        if (NativeMethods2.IoctlBuffer((int)handle, InquiryRequest, ref inquiry) >= 0)
                        {
                            this.SetMediaType(StringTable.CachedText112());
                            string shortName = StringTable.CachedText15();
                            string longName = StringTable.CachedText15();

                            // Bytes are copied as characters until the first control byte (below
                            // 32) or the end of the field: up to 20 bytes from offset 20 and up to
                            // 38 bytes from offset 54.
                            for (int i = 20; i < 40; i++)
                            {
                                if (inquiry.Data[i] < 32)
                                    break;
                                shortName += ((char)inquiry.Data[i]).ToString();
                            }
                            for (int i = 54; i < 92; i++)
                            {
                                if (inquiry.Data[i] < 32)
                                    break;
                                longName += ((char)inquiry.Data[i]).ToString();
                            }
                            // The second field comes first, then a fixed separator, then the first
                            // field, each trimmed.
                            this.SetLabel(longName.Trim() + StringTable.CachedText144() + shortName.Trim());
                        }
                    }
                    catch { }
                }

                // The handle is closed here too, so on both platforms the constructor leaves the
                // stream closed.
                NativeMethods2.Close((int)handle);
                handle = NativeMethods2.InvalidHandle;
            }

            // Final check for both platforms: a length below one sector, or a sector size below 1,
            // rejects the device.
            if (this.Length() < this.SectorSize() || this.SectorSize() < 1)
                throw new ApplicationException(StringTable.CachedText145());

            // The CD-ROM media type is applied last, so it overrides anything detected above.
            // Without a drive, it applies to a path containing the marker string that
            // IsPhysicalDrive also tests.
            if (drive != null)
            {
                if (drive.DriveType == DriveType.CDRom)
                    this.SetMediaType(StringTable.CachedText111());
            }
            else if (path.Contains(StringTable.CachedText146()))
                this.SetMediaType(StringTable.CachedText111());

            Utilities.WriteLog(StringTable.CachedText147() + this.DevicePath() + StringTable.CachedText28() + this.Length().ToString());
        }

        /// <summary>
        /// Constructor for subclasses that supply their own data. It only records the sector size
        /// and path and sets the raw-path media type; it opens nothing and allocates no overlapped
        /// block, so overlappedPointer stays zero.
        /// </summary>
        protected DiskStream(string path, int size)
        {
            handle = NativeMethods2.InvalidHandle;
            this.SetSectorSize(size);
            this.SetSectorCount(0);
            this.SetLength(0);
            this.SetLabel(StringTable.CachedText15());
            this.SetMediaType(StringTable.CachedText15());
            this.SetDevicePath(StringTable.CachedText15());
            this.SetSerialNumber(StringTable.CachedText15());
            overlappedPointer = IntPtr.Zero;
            this.SetMediaType(StringTable.CachedText113());
            this.SetDevicePath(path);
        }

        /// <summary>
        /// Closes the handle and event, and frees the overlapped block when this instance allocated
        /// one.
        /// </summary>
        ~DiskStream()
        {
            this.Close();
            if (overlappedPointer != IntPtr.Zero)
                Marshal.FreeHGlobal(overlappedPointer);
        }

        /// <summary>
        /// Closes any current handle first. On Windows it then creates an auto-reset, initially
        /// unsignalled event for overlapped completion and opens the device for overlapped reads;
        /// elsewhere it opens the path with flags 0. On failure it returns false with the handle
        /// invalid and leaves the last error for the caller. FillCache calls this between read
        /// retries.
        /// </summary>
        protected virtual bool TryOpenHandle()
        {
            //ALWAYS CALL! Close() before Open()
            this.Close();

            if (Utilities.IsWindows)
                overlapped.Pointer = NativeMethods2.CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);

            IntPtr newHandle = Utilities.IsWindows ? NativeMethods2.CreateFile(this.DevicePath(), GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero) : (IntPtr)NativeMethods2.Open(this.DevicePath(), 0);

            if (newHandle == NativeMethods2.InvalidHandle)
                return false;

            handle = newHandle;

            return true;
        }

        /// <summary>
        /// Opens the device and resets the cache. On failure it throws a Win32Exception on Windows,
        /// or elsewhere an ApplicationException holding the path, error code and description.
        /// </summary>
        public virtual void Open()
        {
            this.Close();
            Utilities.WriteLog(StringTable.CachedText3());
            if (!this.TryOpenHandle())
            {
                Exception e;
                if (!Utilities.IsWindows)
                    e = new ApplicationException(StringTable.CachedText6() + this.DevicePath() + StringTable.CachedText7() + Marshal.GetLastWin32Error().ToString() + StringTable.CachedText8() + NativeMethods2.DescribeStatus(Marshal.GetLastWin32Error()) + StringTable.CachedText9());
                else
                    e = new Win32Exception(Marshal.GetLastWin32Error());
                throw e;
            }

            // The cache is 1 MiB when Length exceeds 16 MiB; otherwise it is 1/256 of the length
            // with a 64 KiB minimum. For example, 8 MiB gives 32,768, which is raised to 65,536.
            if (this.Length() > 16777216)
                cacheSize = 1048576;
            else
            {
                cacheSize = (int)this.Length() / 256;
                if (cacheSize < 65536)
                    cacheSize = 65536;
            }

            // The cache is reallocated on every Open. Any data it held is discarded, so nothing is
            // marked as cached, and reading starts again at the beginning.
            cache = new byte[cacheSize];
            cacheStart = 0x0FFFFFFFFFFFFFFF;
            position = 0;
            Utilities.WriteLog(StringTable.CachedText10());
        }

        /// <summary>
        /// Does nothing when the stream is not open. Otherwise it closes the device handle and, on
        /// Windows, the completion event, ignores errors from the close calls and then marks the
        /// handle invalid.
        /// </summary>
        public virtual void Close()
        {
            if (this.IsOpen())
            {
                try
                {
                    if (Utilities.IsWindows)
                    {
                        NativeMethods2.CloseHandle(handle);
                        if (overlapped.Pointer != IntPtr.Zero)
                        {
                            NativeMethods2.CloseHandle(overlapped.Pointer);
                            overlapped.Pointer = IntPtr.Zero;
                        }
                    }
                    else
                    {
                        NativeMethods2.Close((int)handle);
                    }
                }
                catch { }
                handle = NativeMethods2.InvalidHandle;
            }
        }

        /// <summary>
        /// Whether the stream is open is tracked only through the handle value: any value other
        /// than the invalid marker counts as open.
        /// </summary>
        public virtual bool IsOpen()
        {
            return (handle != NativeMethods2.InvalidHandle);
        }

        /// <summary>
        /// Moves the logical position only; no device call happens until the next read fills the
        /// cache. Offsets are clamped to the range 0 to Length.
        /// </summary>
        public void Seek(long offset)
        {
            position = offset;
            this.ClampPosition();
        }

        private void ClampPosition()
        {
            if (position < 0)
                position = 0;
            else if (position > this.Length())
                position = this.Length();
        }

        /// <summary>
        /// Called when a device read fails, with the error code or wait result. Returning true
        /// reopens the handle and retries; returning false stops retrying and leaves the cache
        /// zeroed. With several handlers registered, the last one's return value decides.
        /// </summary>
        public delegate bool RetryHandler(DiskStream stream, int errorCode);
        private RetryHandler retryHandlers;

        /// <summary>
        /// Lock-free add: the combined delegate is stored only if the field still holds the value
        /// it was built from. Otherwise the loop rebuilds from the newer value, so concurrent adds
        /// and removes are not lost.
        /// </summary>
        public void AddRetryHandler(RetryHandler handler)
        {
            RetryHandler current = retryHandlers;
            RetryHandler expected;
            do
            {
                expected = current;
                RetryHandler combined = (RetryHandler)System.Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref retryHandlers, combined, expected);
            } while (!ReferenceEquals(current, expected));
        }

        /// <summary>
        /// Same compare-and-swap loop as AddRetryHandler, removing the handler's last occurrence.
        /// Removing the only handler leaves null, and failed reads then throw again.
        /// </summary>
        public void RemoveRetryHandler(RetryHandler handler)
        {
            RetryHandler current = retryHandlers;
            RetryHandler expected;
            do
            {
                expected = current;
                RetryHandler remaining = (RetryHandler)System.Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref retryHandlers, remaining, expected);
            } while (!ReferenceEquals(current, expected));
        }


        /// <summary>
        /// Makes the cache cover position to position + count. On a miss it centres a new window on
        /// position, aligns it down to 4096 bytes, clamps it to the device and reads the whole
        /// window. Example with a 1 MiB cache and position 5,000,000: 5,000,000 - 524,288 =
        /// 4,475,712, aligned down to 4,472,832, giving a window that ends at 5,521,408.
        /// </summary>
        protected virtual void FillCache(int count)
        {
            // A hit needs the whole requested range strictly inside the window; the sentinel start
            // makes this false until the first fill.
            if (position >= cacheStart && position + count < cacheStart + cacheSize)
                return;

            // The refill runs under a lock on the instance, so concurrent refills do not
            // interleave reads into the one cache.
            lock (this)
            {
                // read new cached block of data, retry several times if necessary
                cacheStart = position - cacheSize / 2;
                cacheStart /= ChunkSize;
                cacheStart *= ChunkSize;

                // Clamping keeps the window inside the device, so a position near the end gets a
                // full window that ends at Length.
                if (cacheStart < 0)
                    cacheStart = 0;
                else if (cacheStart + cacheSize > this.Length())
                    cacheStart = this.Length() - cacheSize;

                // Each pass makes one read attempt. The loop ends on success, or when a retry
                // handler returns false, which leaves the cache zeroed. When no handler is
                // registered it marks the cache empty, as Open does, and throws instead.
                while (true)
                {
                    if (Utilities.IsWindows)
                    {
                        // Offset and current event are copied into the unmanaged block on every
                        // attempt, because a retry may have replaced the event through
                        // TryOpenHandle.
                        overlapped.Offset = cacheStart;
                        Marshal.StructureToPtr(overlapped, overlappedPointer, false);

                        // True means the read finished synchronously and filled the cache.
                        if (NativeMethods2.ReadFileAsync(handle, cache, (uint)cacheSize, IntPtr.Zero, overlappedPointer))
                            break;

                        int error = Marshal.GetLastWin32Error();

                        // For a pending read, the code waits up to ReadTimeout on the event. A
                        // non-zero wait result (timeout or failure) cancels the read and is passed
                        // to the handlers as the error code.
                        if (error == ErrorIoPending)
                        {
                            int waitResult = NativeMethods2.WaitForSingleObject(overlapped.Pointer, ReadTimeout);

                            if (waitResult != 0)
                            {
                                NativeMethods2.CancelIo(handle);
                                Array.Clear(cache, 0, cache.Length);
                                if (retryHandlers != null)
                                {
                                    if (!retryHandlers(this, waitResult))
                                        break;
                                    this.TryOpenHandle();
                                }
                                else
                                {
                                    cacheStart = 0x0FFFFFFFFFFFFFFF;
                                    throw new Win32Exception(error);
                                }
                            }
                            else
                            {
                                int bytesRead;
                                // The result is fetched without waiting, since the event has
                                // already signalled; anything short of a full window falls
                                // through.
                                if (NativeMethods2.GetOverlappedResult(handle, overlappedPointer, out bytesRead, false) && bytesRead == cacheSize)
                                    break;

                                error = Marshal.GetLastWin32Error();
                                // A short read that reported no error keeps the bytes read and
                                // zeroes the rest. For example, 4,096 of 1,048,576 bytes leaves
                                // 1,044,480 zero bytes after them.
                                if (error == 0 && bytesRead > 0)
                                {
                                    // unlikely that read returns incomplete data but return whatever was read anyway
                                    Array.Clear(cache, bytesRead, cache.Length - bytesRead);
                                    return;
                                }
                                else
                                {
                                    // A failed completion zeroes the cache before the handlers are
                                    // consulted, as the timeout branch does.
                                    Array.Clear(cache, 0, cache.Length);
                                    if (retryHandlers != null)
                                    {
                                        if (!retryHandlers(this, error))
                                            break;
                                        this.TryOpenHandle();
                                    }
                                    else
                                    {
                                        cacheStart = 0x0FFFFFFFFFFFFFFF;
                                        throw new Win32Exception(error);
                                    }
                                }
                            }
                        }
                        else if (error == 0)
                            break;
                        else
                        {
                            // Any other immediate error cancels outstanding I/O and goes through
                            // the same handler-or-throw choice.
                            NativeMethods2.CancelIo(handle);
                            if (retryHandlers != null)
                            {
                                Array.Clear(cache, 0, cache.Length);
                                if (!retryHandlers(this, error))
                                    break;
                                this.TryOpenHandle();
                            }
                            else
                            {
                                cacheStart = 0x0FFFFFFFFFFFFFFF;
                                throw new Win32Exception(error);
                            }
                        }
                    }
                    else
                    {
                        // Non-Windows: seek to the window start, then read the full window. A
                        // failed seek asks the handlers when any are registered; without handlers,
                        // a single read is attempted and the loop ends whatever the result. The
                        // handle is not reopened between retries here.
                        if (seek((int)handle, cacheStart, SeekSet) != cacheStart && retryHandlers != null)
                        {
                            if (!retryHandlers(this, Marshal.GetLastWin32Error()))
                                break;
                        }
                        else if (NativeMethods2.Read((int)handle, cache, (uint)cacheSize) == cacheSize || retryHandlers == null || !retryHandlers(this, Marshal.GetLastWin32Error()))
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies count bytes from position into buffer in pieces of at most 4096 bytes, refilling
        /// the cache for each piece so it lies in the window. The range must end at or before
        /// Length, or the method throws before copying anything.
        /// </summary>
        public void Read(byte[] buffer, int offset, int count)
        {
            if (position + count > this.Length())
                throw new ApplicationException(StringTable.CachedText148());
            while (count > 0)
            {
                int chunk = ChunkSize;
                if (chunk > count)
                    chunk = count;

                this.FillCache(chunk);
                // position - cacheStart is the offset of position inside the current window.
                Array.Copy(cache, position - cacheStart, buffer, offset, chunk);
                offset += chunk;
                count -= chunk;
                // Position moves only after each piece is copied, so an exception from FillCache
                // leaves it at the start of the failing piece.
                position += chunk;
            }
        }

        /// <summary>
        /// Same as Read, but each piece is written straight from the cache into target, and count
        /// is a long.
        /// </summary>
        public void CopyTo(Stream target, long count)
        {
            if (position + count > this.Length())
                throw new ApplicationException(StringTable.CachedText148());
            while (count > 0)
            {
                int chunk = ChunkSize;

                if (chunk > count)
                    chunk = (int)count;

                this.FillCache(chunk);
                target.Write(cache, (int)(position - cacheStart), chunk);
                count -= chunk;
                position += chunk;
            }
        }

        /// <summary>
        /// Moves position by count (backward when count is negative), clamped to the range 0 to
        /// Length.
        /// </summary>
        public void Advance(long count)
        {
            position += count;
            this.ClampPosition();
        }

        /// <summary>
        /// Moves position back, clamped at 0.
        /// </summary>
        public void Rewind(int count)
        {
            position -= count;
            this.ClampPosition();
        }

        /// <summary>
        /// Reads one byte through the scratch buffer. It goes through FillCache, so it can trigger
        /// a full window read, and it throws at or beyond Length.
        /// </summary>
        public byte ReadByte()
        {
            this.Read(singleByte, 0, 1);
            return singleByte[0];
        }

        /// <summary>
        /// A device path counts as physical when it contains a fixed marker string; this gates the
        /// size probe in the constructor.
        /// </summary>
        public bool IsPhysicalDrive()
        {
            return (this.DevicePath().Contains(StringTable.CachedText146()));
        }

        /// <summary>
        /// Builds a temporary stream on the root of path, with the same prefix and separator
        /// handling as the constructor, and compares labels. Any failure is logged and reported as
        /// not the same drive.
        /// </summary>
        public static bool IsSameDrive(DiskStream stream, string path)
        {
            bool same = false;

            try
            {
                string root = StringTable.CachedText4() + Path.GetPathRoot(path).Replace(StringTable.CachedText101(), StringTable.CachedText15());
                DiskStream other = new DiskStream(null, root, DefaultSectorSize);
                same = stream.Label() == other.Label();
                other.Close();
            }
            catch (Exception e)
            {
                Utilities.WriteLog(StringTable.CachedText149() + path + StringTable.CachedText144() + e.Message);
            }

            return same;
        }

        /// <summary>
        /// Tries each reader in a fixed order and returns the first whose constructor does not
        /// throw, discarding their exceptions. The device reader is tried last, and only when
        /// allowDevice is true; its exception reaches the caller. If allowDevice is false and every
        /// reader fails, the result is null.
        /// </summary>
        public static DiskStream Create(string path, int sectorSize, bool allowDevice = true)
        {
            DiskStream stream = null;

            try
            {
                stream = new MultiVolumeReader(path, sectorSize);
            }
            catch { }

            if (stream == null)
            {
                try
                {
                    stream = new BlockImageReader(path, sectorSize);
                }
                catch { }
            }
            if (stream == null)
            {
                try
                {
                    stream = new ImageFile(path, sectorSize);
                }
                catch { }
            }
            if (stream == null)
            {
                try
                {
                    stream = new DeflateImageReader(path, sectorSize);
                }
                catch { }
            }
            if (stream == null)
            {
                try
                {
                    stream = new ChunkedReader(path, sectorSize);
                }
                catch { }
            }
            if (stream == null & allowDevice)
            {
                stream = new VolumeDevice(path, sectorSize);
            }

            return stream;
        }

        /// <summary>
        /// The device path doubles as the display text.
        /// </summary>
        public override string ToString()
        {
            return this.DevicePath();
        }

        public string Label()
        {
            return label;
        }

        protected void SetLabel(string value)
        {
            label = value;
        }

        public string MediaType()
        {
            return mediaType;
        }

        private void SetMediaType(string value)
        {
            mediaType = value;
        }

        public string SerialNumber()
        {
            return serialNumber;
        }

        private void SetSerialNumber(string value)
        {
            serialNumber = value;
        }

        public long SectorCount()
        {
            return sectorCount;
        }

        protected void SetSectorCount(long value)
        {
            sectorCount = value;
        }

        /// <summary>
        /// Bytes per sector; the public constructor rejects values below 1.
        /// </summary>
        public int SectorSize()
        {
            return sectorSize;
        }

        protected void SetSectorSize(int value)
        {
            sectorSize = value;
        }

        /// <summary>
        /// Byte length; Read, CopyTo and the position clamps all check against it.
        /// </summary>
        public long Length()
        {
            return length;
        }

        protected void SetLength(long value)
        {
            length = value;
        }

        public string Model()
        {
            return model;
        }

        protected void SetModel(string value)
        {
            model = value;
        }

        public string DevicePath()
        {
            return devicePath;
        }

        private void SetDevicePath(string value)
        {
            devicePath = value;
        }

        /// <summary>
        /// Size chosen by the most recent Open.
        /// </summary>
        public int CacheSize()
        {
            return cacheSize;
        }

        /// <summary>
        /// False unless the Windows seek penalty query returned a non-zero flag.
        /// </summary>
        public bool IncursSeekPenalty()
        {
            return incursSeekPenalty;
        }

        private void SetIncursSeekPenalty(bool value)
        {
            incursSeekPenalty = value;
        }

        public bool SupportsTrim()
        {
            return supportsTrim;
        }

        private void SetSupportsTrim(bool value)
        {
            supportsTrim = value;
        }
    }
}
