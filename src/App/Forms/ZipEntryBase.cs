/*
 * Abstract base for ZIP entry listings. Indexing and directory tests are left to subclasses, and
 * DosToDateTime turns MS-DOS packed date and time fields into a DateTime.
 */
namespace App.Forms {
    using Archive;
    using Core;
    using App;
    using Recovery.Volumes;
    using ObriRa;
    using System;
    using App.Resources;

    public abstract class ZipEntryBase : FileSystemBase {
        public abstract int GetCount();
        public abstract long GetOffset(long index);
        public abstract Record GetItem(long index);
        public abstract int IndexOf(Record node);
        public abstract bool IsDirectory(Record node);
        public abstract bool CanExpand(Record node);

        public ZipEntryBase(DiskStream disk, long offset) : base(disk, offset) {
        }

        /// <summary>
        /// Date bits hold a 7-bit year offset from 1980, a 4-bit month and a 5-bit day. Time bits
        /// hold a 5-bit hour, a 6-bit minute and 5 bits of seconds/2; time 0x6A4F gives 13:18:30.
        /// centiseconds adds whole seconds (/100) and milliseconds (% 100 * 10), so 150 adds 1 s
        /// and 500 ms. A zero date or any out-of-range field returns the 1980 base value.
        /// </summary>
        protected static DateTime DosToDateTime(ushort date, ushort time, byte centiseconds) {
            DateTime result = new DateTime(1980, 1, 1);
            int year = 1980 + ((date & 65024) >> 9);
            int month = (date & 480) >> 5;
            int day = date & 31;
            int hour = (time & 63488) >> 11;
            int minute = (time & 2016) >> 5;
            int second = ((time & 31) * 2) + (centiseconds / 100);
            if ((date == 0) || (month < 1) || (month > 12) || (day < 1) || (hour > 23) || (minute > 59) || (second > 59))
                return result;
            try {
                int daysInMonth = DateTime.DaysInMonth(year, month);
                if (day <= daysInMonth)
                    result = new DateTime(year, month, day, hour, minute, second, (centiseconds % 100) * 10);
            }
            catch {
            }
            return result;
        }

    }

}
