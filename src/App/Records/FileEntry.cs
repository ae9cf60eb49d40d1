/*
 * Volume entry whose file record is the inode it holds. When it writes size metadata for a
 * symbolic link, it also adds the link text read through the owning Ext4Volume.
 */
namespace App.Records
{
    public class FileEntry : Recovery.Volumes.VolumeEntry
    {
        /// <summary>
        /// LoadRecord returns this field as it is, so the result is null if the field was never
        /// assigned.
        /// </summary>
        public App.Forms.InodeRecord Inode;

        public FileEntry(Core.FileSystemBase fileSystem)
            :base(fileSystem)
        {

        }

        public override Archive.FileRecord LoadRecord()
        {
            return Inode;
        }

        public override void WriteSize(Core.MetadataSink writer)
        {
            base.WriteSize(writer);
            if (App.Forms.UnixFileBase.IsSymbolicLink(Inode))
            {
                // The cast throws InvalidCastException if Sink is some other non-null type.
                writer.Add3(App.Resources.StringTable.ClusterListTag(), ((Adapters.Ext4Volume)Sink).ReadEntryText(this));
            }
        }
    }
}
