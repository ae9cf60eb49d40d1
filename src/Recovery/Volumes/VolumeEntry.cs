/*
 * Base for volume entries that produce a FileRecord on demand through LoadRecord, keep a
 * separately stored record exposed through get_Visible, and write the loaded record's size to a
 * sink.
 */
namespace Recovery.Volumes {
    using Archive;
    using App;
    using System.Runtime.CompilerServices;

    using Core;
    using App.Resources;

    public abstract class VolumeEntry : Record {
        private FileRecord record;
        public abstract FileRecord LoadRecord();
        [SpecialName]
        public virtual FileRecord get_Visible() {
            return this.record;
        }
        [SpecialName]
        private void set_Visible(FileRecord value) {
            this.record = value;
        }

        public VolumeEntry(FileSystemBase fileSystem) : base(fileSystem) {
        }

        public virtual void WriteSize(MetadataSink sink) {
            // Calls LoadRecord on every use instead of reading the stored record.
            sink.Add4(StringTable.CachedText2397(), this.LoadRecord().Size, true);
        }
    }

}
