namespace Adapters
{
    // What an exFAT directory entry (EntryRecord.Attributes) holds. Normal is 0: ExFatVolume
    // registers the entries whose Attributes are 0 as found files.
    public enum EntryKind
    {
        Normal = 0,
        Directory = 1
    }

    // What a FAT directory slot (RecoveredFile.ExtendedInfo) holds. File is 0: FatVolume registers
    // the entries left at default(EntryType) as found files. A new RecoveredFile starts as Invalid,
    // so an empty slot that ParseEntry leaves untouched is skipped when the directory is listed.
    public enum EntryType
    {
        File = 0,
        Directory,
        VolumeLabel,
        LongName,
        Invalid
    }
}
