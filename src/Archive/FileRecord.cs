/*
 * Holds the metadata of one archived or Unix-style file and writes each field to a MetadataSink,
 * with the mode shown both as permission text and in octal.
 */
namespace Archive {
    using System;

    using Core;
    using App.Forms;
    using App.Resources;

    public class FileRecord {
        public long Size;
        public ushort Mode;
        protected uint Uid;
        protected uint Gid;
        public long CompressedSize;
        public DateTime Accessed;
        public DateTime Changed;
        public DateTime Modified;
        public static void WriteFields(FileRecord record, MetadataSink sink) {
            sink.Add4(StringTable.CachedText355(), record.CompressedSize, true);
            // The mode appears as the permission text, then its low 9 bits in octal between two
            // table texts. For example, Mode 0x81A4 masks to 0x1A4 = 420, which prints as 644.
            sink.Add2(StringTable.CachedText555(), UnixFileBase.FormatPermissions(record.Mode) + StringTable.CachedText8() + Convert.ToString(record.Mode & 511, 8) + StringTable.CachedText9(), record.Mode, true);
            sink.Add3(StringTable.CachedText556(), record.Modified.ToString());
            sink.Add3(StringTable.CachedText557(), record.Accessed.ToString());
            sink.Add3(StringTable.CachedText558(), record.Changed.ToString());
            sink.Add4(StringTable.CachedText559(), record.Uid, true);
            sink.Add4(StringTable.CachedText560(), record.Gid, true);
        }
    }

}
