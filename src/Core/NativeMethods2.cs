/*
 * Gathers native interop for raw device access: Windows kernel32 imports and libc imports that
 * open, seek, read, write and send ioctl requests. Constants, enums and sequentially laid-out
 * structs supply the values and buffers these calls take. Three kinds of managed helper sit on
 * top. ReadVolumeLabel opens a drive's device path, sends a storage property query through
 * DeviceIoControl and pulls a NUL-terminated ASCII string out of the reply. DescribeCode and
 * DescribeStatus turn integer codes into string-table texts, and ReadTemplate loads and tidies a
 * text file named after the last segment of a path. The only state besides constants is the
 * InvalidHandle field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using App.Resources;

namespace Core
{
	public static class NativeMethods2
	{
		/// <summary>
		/// Small bit values meant to be OR-ed together; ReadWriteAccess combines the first two, 1 |
		/// 2 = 3.
		/// </summary>
		public const uint ReadAccess = 1;
		public const uint WriteAccess = 2;
		public const uint ExecuteAccess = 4;
		public const uint ReadWriteAccess = ReadAccess | WriteAccess;
		/// <summary>
		/// GenericRead and ShareRead | ShareWrite are the access and share masks ReadVolumeLabel
		/// passes to CreateFile; that share mask works out to 1 | 2 = 3.
		/// </summary>
		public const uint GenericRead = 0x80000000;
		public const uint GenericWrite = 0x40000000;
		public const uint ShareRead = 1;
		public const uint ShareWrite = 2;
		public const uint ShareAll = 0x80000000;
		public const uint ShareDelete = 0x40000000;
		public const uint GenericExecute = 0x20000000;
		public const uint AttributeHidden = 0x10000000;

		public const uint InvalidValue = 0;
		public const uint SectorSize997 = 997;
		public const uint CreateNew = 0;
		public const uint OpenExisting = 0x00000080;
		public const uint WaitTimeout = 0x00000102;
		public const uint WaitObject0 = 0;
		public const uint MoveBegin = 0x07;
		public const uint MoveCurrent = 8;
		public const uint IoctlQueryVolume = 0x1260;
		public const uint IoctlDiskGeometry = 0x80081272;
		public const uint IoctlReadCapacity = 0x40046418;
		public const uint IoctlGetLength = 0x40086419;
		public const uint IoctlExtendedLength = 0x40086481;
		public const uint BlockSize781 = 0x30D;

		/// <summary>
		/// Origin values for the libc Lseek and Lseek64 imports and for SeekFunction: as in POSIX,
		/// 0 seeks from the start, 1 from the current position and 2 from the end.
		/// </summary>
		public const int SeekSet = 0;
		public const int SeekCurrent = 1;
		public const int SeekEnd = 2;

		public const int ResultOk = 0;
		public const int ResultPending = 1;
		public const int ResultError = 2;

		/// <summary>
		/// ReadVolumeLabel compares CreateFile's result against this value; -1 as a native-sized
		/// handle is what that Windows call returns on failure.
		/// </summary>
		public static nint InvalidHandle = new IntPtr(-1);

		/// <summary>
		/// Pack = 8 keeps natural alignment here: the four bytes take offsets 0 to 3 and Total
		/// takes offset 4, 8 bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct PackedRecord
		{
			public byte Tag;
			public byte Revision;
			public byte Class;
			public byte Subclass;
			public uint Total;
		}

		/// <summary>
		/// Signature sits at 0, Version at 2, Kind at 3 and Status at 4. Three padding bytes
		/// follow, so the embedded PackedRecord, aligned to 4 by its uint, starts at offset 8 and
		/// the struct is 16 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct PackedHeader
		{
			public short Signature;
			public byte Version;
			public byte Kind;
			public byte Status;
			private PackedRecord reserved;
		}

		/// <summary>
		/// Wraps one long so it can be marshaled as an 8-byte structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct PackedLong
		{
			public long Value;
		}

		/// <summary>
		/// Size = 512 together with a ByValArray of SizeConst 512 makes the marshaled form exactly
		/// 512 inline bytes, the buffer IoctlBuffer hands to ioctl by reference.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 512)]
		public struct SectorBuffer
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] Data;
		}

		/// <summary>
		/// Fields marshal in declared order, with two native-sized private fields first. In a
		/// 64-bit process Offset is at 16 and Pointer at 24, 32 bytes in all; in a 32-bit process
		/// they are at 8 and 16, 24 bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct OverlappedBuffer
		{
			private nint internalLow;
			private nint internalHigh;
			public long Offset;
			public nint Pointer;
		}

		/// <summary>
		/// A flags enum, so values combine with OR; ReadWrite is Write | Read = 3 and None is the
		/// empty set.
		/// </summary>
		[Flags]
		public enum AccessFlags : uint
		{
			None = 0x0000,
			Read = 0x0001,
			Write = 0x0002,
			ReadWrite = Write | Read
		}

		public enum SeekMode : uint
		{
			Mode0 = 0,
			Mode1 = 1,
			Mode2 = 2,
			Mode3 = 3,
			Mode4 = 4,
			Mode5 = 5,
		}

		/// <summary>
		/// Feature3 is Feature1 + Feature2 = 3; from Feature4 on, the members are simply
		/// consecutive integers up to 57.
		/// </summary>
		[Flags]
		public enum DeviceFeatures : uint
		{
			Feature1 = 1,
			Feature2 = 2,
			Feature3 = Feature1 + Feature2,
			Feature4 = 4,
			Feature5 = 5,
			Feature6 = 6,
			Feature7 = 7,
			Feature8 = 8,
			Feature9 = 9,
			Feature10 = 10,
			Feature11 = 11,
			Feature12 = 12,
			Feature13 = 13,
			Feature14 = 14,
			Feature15 = 15,
			Feature16 = 16,
			Feature17 = 17,
			Feature18 = 18,
			Feature19 = 19,
			Feature20 = 20,
			Feature21 = 21,
			Feature22 = 22,
			Feature23 = 23,
			Feature24 = 24,
			Feature25 = 25,
			Feature26 = 26,
			Feature27 = 27,
			Feature28 = 28,
			Feature29 = 29,
			Feature30 = 30,
			Feature31 = 31,
			Feature32 = 32,
			Feature33 = 33,
			Feature34 = 34,
			Feature35 = 35,
			Feature36 = 36,
			Feature37 = 37,
			Feature38 = 38,
			Feature39 = 39,
			Feature40 = 40,
			Feature41 = 41,
			Feature42 = 42,
			Feature43 = 43,
			Feature44 = 44,
			Feature45 = 45,
			Feature46 = 46,
			Feature47 = 47,
			Feature48 = 48,
			Feature49 = 49,
			Feature50 = 50,
			Feature51 = 51,
			Feature52 = 52,
			Feature53 = 53,
			Feature54 = 54,
			Feature55 = 55,
			Feature56 = 56,
			Feature57 = 57
		}

		/// <summary>
		/// Each group's members carry its base value shifted 16 bits up: StorageBase 0x2D becomes
		/// 0x2D0000, so StorageQueryProperty is 0x2D0000 + 0x1400. DeviceIoControl takes this type
		/// directly as its control code.
		/// </summary>
		[Flags]
		public enum IoControlCode : uint
		{
			StorageBase = 0x2D,

			Storage4800 = 0x2D4800,
			Storage0800 = 0x2D0800,
			Storage4804 = 0x2D4804,
			Storage4808 = 0x2D4808,
			Storage480C = 0x2D480C,
			Storage080C = 0x2D080C,
			Storage4810 = 0x2D4810,
			Storage4814 = 0x2D4814,
			Storage4818 = 0x2D4818,
			Storage0940 = 0x2D0940,
			Storage0944 = 0x2D0944,
			Storage0C00 = 0x2D0C00,
			Storage0C04 = 0x2D0C04,
			Storage5000 = 0x2D5000,
			Storage5004 = 0x2D5004,
			Storage1080 = 0x2D1080,
			Storage1100 = 0x2D1100,
			StorageD000 = 0x2DD000,
			StorageD004 = 0x2DD004,
			StorageQueryProperty = 0x2D1400,

			CdRomBase = 0x02,
			CdRom4054 = 0x024054,

			DiskBase = 0x07,
			Disk00A0 = 0x0700A0,
			Disk0000 = 0x070000,
			Disk4004 = 0x074004,
			DiskC008 = 0x07C008,
			Disk400C = 0x07400C,
			DiskC010 = 0x07C010,
			Disk0014 = 0x070014,
			DiskC018 = 0x07C018,
			DiskC01C = 0x07C01C,
			Disk0020 = 0x070020,
			Disk0024 = 0x070024,
			Disk0028 = 0x070028,
			DiskC02C = 0x07C02C,
			Disk0030 = 0x070030,
			Disk0034 = 0x070034,
			Disk0038 = 0x070038,
			Disk003C = 0x07003C,
			Disk0040 = 0x070040,
			Disk0044 = 0x070044,
			Disk4080 = 0x074080,
			DiskC084 = 0x07C084,
			DiskC088 = 0x07C088,
			DiskC0C8 = 0x07C0C8,
			DiskC0D0 = 0x07C0D0,
			Disk40D4 = 0x0740D4,
			DiskC0D8 = 0x07C0D8,
			DiskC100 = 0x07C100,
			DiskC3CC = 0x07C3CC,
			Disk03E0 = 0x0703E0,
			Disk4800 = 0x074800,
			Disk4804 = 0x074804,
			Disk4808 = 0x074808,
			Disk480C = 0x07480C,
			Disk4810 = 0x074810,
			Disk4814 = 0x074814,
			Disk4818 = 0x074818,
			Disk0C00 = 0x070C00,

			ChangerBase = 0x30,
			Changer4000 = 0x304000,
			Changer4004 = 0x304004,
			Changer4008 = 0x304008,
			ChangerC010 = 0x30C010,
			ChangerC014 = 0x30C014,
			Changer4018 = 0x304018,
			Changer401C = 0x30401C,
			Changer4020 = 0x304020,
			Changer4024 = 0x304024,
			Changer4028 = 0x304028,
			ChangerC02C = 0x30C02C,

			FileSystem0000 = 0x090000,
			FileSystem0004 = 0x090004,
			FileSystem0008 = 0x090008,
			FileSystem000C = 0x09000C,
			FileSystem0010 = 0x090010,
			FileSystem0014 = 0x090014,
			FileSystem0018 = 0x090018,
			FileSystem001C = 0x09001C,
			FileSystem0020 = 0x090020,
			FileSystem0028 = 0x090028,
			FileSystem002C = 0x09002C,
			FileSystem0030 = 0x090030,
			FileSystem003B = 0x09003B,
			FileSystem003C = 0x09003C,
			FileSystemC040 = 0x09C040,
			FileSystem004F = 0x09004F,
			FileSystem0050 = 0x090050,
			FileSystem0054 = 0x090054,
			FileSystem0058 = 0x090058,
			FileSystem005C = 0x09005C,
			FileSystem0060 = 0x090060,
			FileSystem0064 = 0x090064,
			FileSystem0068 = 0x090068,
			FileSystem006F = 0x09006F,
			FileSystem0073 = 0x090073,
			FileSystem0074 = 0x090074,
			FileSystem0078 = 0x090078,
			FileSystem007C = 0x09007C,
			FileSystem0083 = 0x090083,
			FileSystem0087 = 0x090087,
			FileSystem008B = 0x09008B,
			FileSystem008F = 0x09008F,
			FileSystem0097 = 0x090097,
			FileSystem0098 = 0x090098,
			FileSystem009C = 0x09009C,
			FileSystem00A0 = 0x0900A0,
			FileSystem00A4 = 0x0900A4,
			FileSystem00A8 = 0x0900A8,
			FileSystem00AC = 0x0900AC,
			FileSystem00B3 = 0x0900B3,
			FileSystem40B7 = 0x0940B7,
			FileSystem00BB = 0x0900BB,
			FileSystem00BC = 0x0900BC,
			FileSystem00C0 = 0x0900C0,
			FileSystem00C4 = 0x0900C4,
			FileSystem80C8 = 0x0980C8,
			FileSystem40CF = 0x0940CF,
			FileSystem80D0 = 0x0980D0,
			FileSystem00D7 = 0x0900D7,
			FileSystem00DB = 0x0900DB,
			FileSystem00DF = 0x0900DF,
			FileSystem00E3 = 0x0900E3,
			FileSystem00E7 = 0x0900E7,
			FileSystem00EB = 0x0900EB,
			FileSystem00EF = 0x0900EF,
			FileSystem00F0 = 0x0900F0,
			FileSystem00F4 = 0x0900F4,
			FileSystem00F8 = 0x0900F8,
			FileSystem00FC = 0x0900FC,
			FileSystem0100 = 0x090100,
			FileSystemC104 = 0x09C104,
			FileSystemC108 = 0x09C108,
			FileSystem810C = 0x09810C,
			FileSystemC113 = 0x09C113,
			FileSystem0117 = 0x090117,
			FileSystem4118 = 0x094118,

			Device23_0494 = 0x230494,
			Device23_0498 = 0x230498,
			Device23_049C = 0x23049C,
		}

		/// <summary>
		/// VolumeInfo, QueryRequest and ExtendedInfo carry no StructLayout attribute; C# structs
		/// default to sequential layout, so their fields marshal in declared order with natural
		/// alignment.
		/// </summary>
		public struct VolumeInfo
		{
			public long Length;
			public uint Flags;
			public int Reserved;
			public int Alignment;
			public int Offset;
		}

		/// <summary>
		/// Marshal.SizeOf gives 12 bytes: the uints at 0 and 4, the byte at 8, then three bytes of
		/// padding for 4-byte alignment. ReadVolumeLabel passes that 12 as the input length.
		/// </summary>
		public struct QueryRequest
		{
			public uint RequestedOffset;
			public uint RequestedLength;
			public byte RequestFlags;
		}

		/// <summary>
		/// Sequential layout puts Size at 0, Flags at 8, Mode, Channel and Index at 12, 16 and 20,
		/// and Capacity at 24, 32 bytes in all.
		/// </summary>
		public struct ExtendedInfo
		{
			public long Size;
			public uint Flags;
			public int Mode;
			public int Channel;
			public int Index;
			public long Capacity;
		}

		/// <summary>
		/// Four bytes with no padding, so the marshaled size is 4.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct PackedQuad
		{
			public byte First;
			public byte Second;
			public byte Third;
			public byte Fourth;
		}

		/// <summary>
		/// Returns the default text unless the query succeeds and the reply holds a non-empty
		/// string at the offset it names; a failed open throws instead of returning.
		/// </summary>
		public static string ReadVolumeLabel(DriveInfo drive)
		{
			string label = StringTable.CachedText15();

			// The device path is the CachedText4 prefix plus the drive name with CachedText99
			// replaced by CachedText15. The handle is opened for reading while sharing reads and
			// writes, with disposition 3, flags 0 and no security or template.
			nint handle = CreateFile(StringTable.CachedText4() + drive.Name.Replace(StringTable.CachedText99(), StringTable.CachedText15()), GenericRead, ShareRead | ShareWrite, IntPtr.Zero, 3, 0, IntPtr.Zero);
			// SetLastError on the CreateFile import lets GetLastWin32Error report the cause; this
			// throw happens before any unmanaged memory is allocated.
			if (handle == InvalidHandle)
			{
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}

			Utilities.WriteLog(StringTable.CachedText114() + drive.Name + StringTable.CachedText115());

			// The unmanaged input buffer is 256 bytes, larger than the 12-byte request written
			// into it. The 4096-byte output buffer has a managed twin of the same size that
			// receives the copy.
			nint input = Marshal.AllocHGlobal((new byte[256]).Length);
			byte[] output = new byte[4096];
			nint outputPtr = Marshal.AllocHGlobal(output.Length);
			int bytesReturned = 0;

			// An all-zero request; StructureToPtr copies its 12 bytes to the start of the input
			// buffer, and the false argument skips freeing any earlier contents.
			QueryRequest query;
			query.RequestedOffset = 0;
			query.RequestedLength = 0;
			query.RequestFlags = 0;
			Marshal.StructureToPtr(query, input, false);

			try
			{
				// Only a successful call is parsed; on failure the label keeps its default and no
				// error is raised.
				if (DeviceIoControl(handle, IoControlCode.StorageQueryProperty, input, Marshal.SizeOf(query), outputPtr, output.Length, ref bytesReturned, IntPtr.Zero))
				{
					// Copies just the bytes the driver returned; the rest of output stays zero
					// from its allocation, which the scan below relies on.
					Marshal.Copy(outputPtr, output, 0, bytesReturned);

					int index = 24;
					// The uint at byte 24 of the reply is read as the offset of a NUL-terminated
					// ASCII string inside the same reply, and zero means there is none.
					int serialOffset = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(output, index));

					if (serialOffset > 0)
					{
						int end = serialOffset;
						// Walks to the terminating zero and leaves end one past it. Bytes past
						// bytesReturned are zero, so the walk stops by then. An offset of 4096 or
						// more throws IndexOutOfRangeException, and the catch turns that into the
						// default label.
						while (output[end++] != 0)
						{
						}

						// Offset 100 followed by 'A', 'B', ' ' and then 0 leaves end at 104, so
						// the length is 104 - 100 - 1 = 3 and Trim gives "AB". A 0 at the offset
						// itself leaves end at 101, and the label keeps its default.
						if (end > serialOffset + 1)
						{
							label = System.Text.Encoding.ASCII.GetString(output, serialOffset, end - serialOffset - 1).Trim();
						}
					}
				}
			}
			catch { }

			// Both buffers are freed and the handle closed after the catch that swallows
			// exceptions, so a failed query or parse still releases them.
			Marshal.FreeHGlobal(input);
			Marshal.FreeHGlobal(outputPtr);

			CloseHandle(handle);

			return label;
		}

		/// <summary>
		/// A chain of comparisons maps codes 1 to 19 to their own table texts; 0, negatives and
		/// anything above 19 all fall through to one fallback text.
		/// </summary>
		public static string DescribeCode(int code)
		{
			if (code == 1)
				return StringTable.CachedText199();
			else if (code == 2)
				return StringTable.CachedText200();
			else if (code == 3)
				return StringTable.CachedText201();
			else if (code == 4)
				return StringTable.CachedText202();
			else if (code == 5)
				return StringTable.CachedText203();
			else if (code == 6)
				return StringTable.CachedText204();
			else if (code == 7)
				return StringTable.CachedText205();
			else if (code == 8)
				return StringTable.CachedText206();
			else if (code == 9)
				return StringTable.CachedText207();
			else if (code == 10)
				return StringTable.CachedText208();
			else if (code == 11)
				return StringTable.CachedText209();
			else if (code == 12)
				return StringTable.CachedText210();
			else if (code == 13)
				return StringTable.CachedText211();
			else if (code == 14)
				return StringTable.CachedText212();
			else if (code == 15)
				return StringTable.CachedText213();
			else if (code == 16)
				return StringTable.CachedText214();
			else if (code == 17)
				return StringTable.CachedText215();
			else if (code == 18)
				return StringTable.CachedText216();
			else if (code == 19)
				return StringTable.CachedText217();

			return StringTable.CachedText218();
		}

		/// <summary>
		/// Maps 0 to 131 to table texts in order, and the default text covers every other value,
		/// including 41 and 58, which have no case. The text numbers shift after each gap: 40 uses
		/// CachedText259 and 42 uses CachedText260.
		/// </summary>
		public static string DescribeStatus(int status)
		{
			switch (status)
			{
				case 0:  return StringTable.CachedText219();
				case 1:  return StringTable.CachedText220();
				case 2:  return StringTable.CachedText221();
				case 3:  return StringTable.CachedText222();
				case 4:  return StringTable.CachedText223();
				case 5:  return StringTable.CachedText224();
				case 6:  return StringTable.CachedText225();
				case 7:  return StringTable.CachedText226();
				case 8:  return StringTable.CachedText227();
				case 9:  return StringTable.CachedText228();
				case 10: return StringTable.CachedText229();
				case 11: return StringTable.CachedText230();
				case 12: return StringTable.CachedText231();
				case 13: return StringTable.CachedText232();
				case 14: return StringTable.CachedText233();
				case 15: return StringTable.CachedText234();
				case 16: return StringTable.CachedText235();
				case 17: return StringTable.CachedText236();
				case 18: return StringTable.CachedText237();
				case 19: return StringTable.CachedText238();
				case 20: return StringTable.CachedText239();
				case 21: return StringTable.CachedText240();
				case 22: return StringTable.CachedText241();
				case 23: return StringTable.CachedText242();
				case 24: return StringTable.CachedText243();
				case 25: return StringTable.CachedText244();
				case 26: return StringTable.CachedText245();
				case 27: return StringTable.CachedText246();
				case 28: return StringTable.CachedText247();
				case 29: return StringTable.CachedText248();
				case 30: return StringTable.CachedText249();
				case 31: return StringTable.CachedText250();
				case 32: return StringTable.CachedText251();
				case 33: return StringTable.CachedText252();
				case 34: return StringTable.CachedText253();
				case 35: return StringTable.CachedText254();
				case 36: return StringTable.CachedText255();
				case 37: return StringTable.CachedText256();
				case 38: return StringTable.CachedText257();
				case 39: return StringTable.CachedText258();
				case 40: return StringTable.CachedText259();
				case 42: return StringTable.CachedText260();
				case 43: return StringTable.CachedText261();
				case 44: return StringTable.CachedText262();
				case 45: return StringTable.CachedText263();
				case 46: return StringTable.CachedText264();
				case 47: return StringTable.CachedText265();
				case 48: return StringTable.CachedText266();
				case 49: return StringTable.CachedText267();
				case 50: return StringTable.CachedText268();
				case 51: return StringTable.CachedText269();
				case 52: return StringTable.CachedText270();
				case 53: return StringTable.CachedText271();
				case 54: return StringTable.CachedText272();
				case 55: return StringTable.CachedText273();
				case 56: return StringTable.CachedText274();
				case 57: return StringTable.CachedText275();
				case 59: return StringTable.CachedText276();
				case 60: return StringTable.CachedText277();
				case 61: return StringTable.CachedText278();
				case 62: return StringTable.CachedText279();
				case 63: return StringTable.CachedText280();
				case 64: return StringTable.CachedText281();
				case 65: return StringTable.CachedText282();
				case 66: return StringTable.CachedText283();
				case 67: return StringTable.CachedText284();
				case 68: return StringTable.CachedText285();
				case 69: return StringTable.CachedText286();
				case 70: return StringTable.CachedText287();
				case 71: return StringTable.CachedText288();
				case 72: return StringTable.CachedText289();
				case 73: return StringTable.CachedText290();
				case 74: return StringTable.CachedText291();
				case 75: return StringTable.CachedText292();
				case 76: return StringTable.CachedText293();
				case 77: return StringTable.CachedText294();
				case 78: return StringTable.CachedText295();
				case 79: return StringTable.CachedText296();
				case 80: return StringTable.CachedText297();
				case 81: return StringTable.CachedText298();
				case 82: return StringTable.CachedText299();
				case 83: return StringTable.CachedText300();
				case 84: return StringTable.CachedText301();
				case 85: return StringTable.CachedText302();
				case 86: return StringTable.CachedText303();
				case 87: return StringTable.CachedText304();
				case 88: return StringTable.CachedText305();
				case 89: return StringTable.CachedText306();
				case 90: return StringTable.CachedText307();
				case 91: return StringTable.CachedText308();
				case 92: return StringTable.CachedText309();
				case 93: return StringTable.CachedText310();
				case 94: return StringTable.CachedText311();
				case 95: return StringTable.CachedText312();
				case 96: return StringTable.CachedText313();
				case 97: return StringTable.CachedText314();
				case 98: return StringTable.CachedText315();
				case 99: return StringTable.CachedText316();
				case 100: return StringTable.CachedText317();
				case 101: return StringTable.CachedText318();
				case 102: return StringTable.CachedText319();
				case 103: return StringTable.CachedText320();
				case 104: return StringTable.CachedText321();
				case 105: return StringTable.CachedText322();
				case 106: return StringTable.CachedText323();
				case 107: return StringTable.CachedText324();
				case 108: return StringTable.CachedText325();
				case 109: return StringTable.CachedText326();
				case 110: return StringTable.CachedText327();
				case 111: return StringTable.CachedText328();
				case 112: return StringTable.CachedText329();
				case 113: return StringTable.CachedText330();
				case 114: return StringTable.CachedText331();
				case 115: return StringTable.CachedText332();
				case 116: return StringTable.CachedText333();
				case 117: return StringTable.CachedText334();
				case 118: return StringTable.CachedText335();
				case 119: return StringTable.CachedText336();
				case 120: return StringTable.CachedText337();
				case 121: return StringTable.CachedText338();
				case 122: return StringTable.CachedText339();
				case 123: return StringTable.CachedText340();
				case 124: return StringTable.CachedText341();
				case 125: return StringTable.CachedText342();
				case 126: return StringTable.CachedText343();
				case 127: return StringTable.CachedText344();
				case 128: return StringTable.CachedText345();
				case 129: return StringTable.CachedText346();
				case 130: return StringTable.CachedText347();
				case 131: return StringTable.CachedText348();
				default: return StringTable.CachedText349();
			}
		}

		/// <summary>
		/// Reads a text file named after the last '/'-separated segment of path and returns its
		/// tidied content, or the tidied default text if the file is absent. Any exception, such as
		/// from a null path, returns whatever result held at that moment.
		/// </summary>
		internal static string ReadTemplate(string path, string suffix)
		{
			string result = StringTable.CachedText15();

			try
			{
				// A path with no '/' yields one part, the whole string, and a trailing '/' makes
				// the last part empty.
				string[] parts = path.Split('/');
				string name = parts[parts.Length - 1];
				// The file name is CachedText350, the segment, CachedText43 and then suffix;
				// File.Exists resolves it against the current directory unless the prefix makes it
				// absolute.
				string fileName = StringTable.CachedText350() + name + StringTable.CachedText43() + suffix;

				if (System.IO.File.Exists(fileName))
				{
					using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
					{
						// Reads the whole file as text; leaving the using block disposes the
						// FileStream and closes the file.
						result = (new System.IO.StreamReader(fs)).ReadToEnd();
					}
				}

				// The tidying also runs on the default text when no file was found: CachedText351
				// and CachedText352 are replaced by CachedText15 and CachedText90 by CachedText89,
				// and the result is trimmed.
				result = result.Replace(StringTable.CachedText351(), StringTable.CachedText15()).Replace(StringTable.CachedText352(), StringTable.CachedText15()).Replace(StringTable.CachedText90(), StringTable.CachedText89()).Trim();
			}
			catch { }

			return result;
		}

		/// <summary>
		/// The control code is marshaled as the enum's uint value. Both buffers are raw unmanaged
		/// pointers whose sizes the caller passes, and the returned byte count comes back through
		/// the ref int.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool DeviceIoControl(
			nint hDevice,
			IoControlCode dwIoControlCode,
			nint lpInBuffer,
			int nInBufferSize,
			nint lpOutBuffer,
			int nOutBufferSize,
			ref int lpBytesReturned,
			nint lpOverlapped);

		/// <summary>
		/// With no CharSet, the filename marshals as ANSI and the runtime also looks for the
		/// CreateFileA export. On failure the result equals InvalidHandle and GetLastWin32Error
		/// holds the cause.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
		public static extern nint CreateFile(string filename, uint access, uint share, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);
		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		public static extern bool CloseHandle(nint hdl);
		/// <summary>
		/// The new position's low 32 bits are the return value and its high 32 bits come back in
		/// hi.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "SetFilePointer", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern uint SetFilePointer(nint hdl, uint lo, out uint hi, int origin);
		/// <summary>
		/// This and the next import bind the same ReadFile entry and differ only in the last
		/// argument. This one passes an OverlappedBuffer by reference; the other takes a raw
		/// pointer, which suits an overlapped block that must stay in place until
		/// GetOverlappedResult reports completion.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		public static extern bool ReadFile(nint file, byte[] buffer, uint numBytesToRead, nint numBytesRead, ref OverlappedBuffer lpOverlapped);
		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		public static extern bool ReadFileAsync(nint file, byte[] buffer, uint numBytesToRead, nint numBytesRead, nint lpOverlapped);
		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		public static extern uint WriteFile(nint file, byte[] buffer, uint numBytesToWrite, out int numBytesWritten, nint lpOverlapped);
		/// <summary>
		/// With bWait true the call blocks until the transfer ends; with false it returns at once
		/// with the current state.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
		public static extern bool GetOverlappedResult(nint hExistingFile, nint overlapped, out int lpNumberOfBytesTransferred, bool bWait);
		[DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
		public static extern bool GetFileSizeEx(nint hdl, out long size);

		/// <summary>
		/// CreateEvent, ResetEvent and CancelIo lack SetLastError, so GetLastWin32Error after them
		/// does not reflect their own failure.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
		public static extern nint CreateEvent(nint lpEventAttributes, bool bManualReset, bool bInitialState, nint lpName);

		[DllImport("kernel32.dll", EntryPoint = "ResetEvent")]
		public static extern bool ResetEvent(nint hEvent);

		/// <summary>
		/// The timeout is in milliseconds and the wait result comes back as an int.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, ExactSpelling = true)]
		public static extern int WaitForSingleObject(nint handle, int milliseconds);

		[DllImport("kernel32.dll", EntryPoint = "CancelIo")]
		public static extern bool CancelIo(nint hFile);

		//From UNIX systems
		[DllImport("libc", EntryPoint = "open", SetLastError = true)]
		public static extern int Open(string path, int oflag);

		/// <summary>
		/// The libc imports work on integer file descriptors from Open rather than Windows handles,
		/// and are resolved from the library named libc when first called.
		/// </summary>
		[DllImport("libc", EntryPoint = "close", SetLastError = true)]
		public static extern int Close(int fd);

		/// <summary>
		/// Lseek64 and Lseek both fit the SeekFunction signature, so either can be held in that
		/// delegate; origin takes SeekSet, SeekCurrent or SeekEnd.
		/// </summary>
		[DllImport("libc", EntryPoint = "lseek64", SetLastError = true)]
		public static extern long Lseek64(int hdl, long offset, int origin);

		[DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
		public static extern long Lseek(int hdl, long offset, int origin);

		/// <summary>
		/// count should not exceed buf.Length, since the native call reads or writes up to count
		/// bytes in the pinned array.
		/// </summary>
		[DllImport("libc", EntryPoint = "read", SetLastError = true)]
		public static extern uint Read(int hdl, byte[] buf, uint count);

		[DllImport("libc", EntryPoint = "write", SetLastError = true)]
		public static extern uint Write(int hdl, byte[] buf, uint count);

		/// <summary>
		/// These three ioctl bindings differ only in what the third argument points to: a long, an
		/// int or a 512-byte SectorBuffer, each passed by reference so the call can fill it.
		/// </summary>
		[DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
		public static extern int Ioctl(int hdl, uint request, ref long arg);

		[DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
		public static extern int IoctlInt(int hdl, uint request, ref int arg);

		[DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
		public static extern int IoctlBuffer(int hdl, uint request, ref SectorBuffer arg);

		/// <summary>
		/// Matches Lseek and Lseek64 exactly, letting a caller pick one seek import and call it
		/// through a single delegate.
		/// </summary>
		public delegate long SeekFunction(int handle, long offset, int origin);

	}
}
