/*
 * Shared helpers for Unix-style file systems. Accepts and IsSymbolicLink test file-type bits of a
 * FileRecord's Mode, FromUnixTime turns epoch seconds into a UTC DateTime, and FormatPermissions
 * renders a mode as text.
 */
namespace App.Forms {
    using Archive;
    using App;
    using Core;
    using Recovery.Volumes;
    using ObriRa;
    using System;
    using App.Resources;

    public abstract class UnixFileBase : FileSystemBase {
        public abstract int CountItems();
        public abstract Record GetNode(long number);
        public abstract FileRecord GetRecord(long number);
        public UnixFileBase(DiskStream disk, long offset) : base(disk, offset) {
        }

        public override bool Accepts(Record node) {
            // The node must be a VolumeEntry or the cast throws; masking with 0xF000 keeps the
            // file-type field, and 0x4000 there marks a directory.
            return (((VolumeEntry) node).LoadRecord().Mode & 61440) == 16384;
        }

        public static bool IsSymbolicLink(FileRecord record) {
            return (record.Mode & 40960) == 40960;
        }

        public static DateTime FromUnixTime(uint seconds) {
            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Any AddSeconds failure is swallowed, leaving the epoch itself as the result.
            try {
                result = result.AddSeconds(seconds);
            }
            catch {
            }
            return result;
        }

        public static string FormatPermissions(int mode) {
            string result = (mode & 16384) != 0 ? StringTable.CachedText2132() : StringTable.CachedText1590();
            // Walks bits 8 down to 0 of the permission field. bit % 3 chooses among three table
            // texts: 2 for bits 8, 5 and 2, 1 for bits 7, 4 and 1, and 0 for bits 6, 3 and 0. A
            // clear bit adds the same text used as the leading mark for a non-directory.
            for (int bit = 8; bit >= 0; bit--) {
                if ((mode & (1 << bit)) != 0)
                    result += bit % 3 == 0 ? StringTable.CachedText2135() : bit % 3 == 1 ? StringTable.CachedText2134() : StringTable.CachedText2133();
                else
                    result += StringTable.CachedText1590();
            }
            return result;
        }

    }

}
