namespace ObriRa
{
    // The volume kinds that FileSystemBase.PartitionKind reports.
    public enum PartitionType
    {
        FAT12,
        FAT16,
        FAT32,
        exFAT,
        NTFS,
        ext4,
        HFS,
        HFSPlus,
        APFS,
        HPFS,
        ISO9660,
        Joliet,
        UDF,
        Xenix,
        RedSea,
        CommodoreD64,
        ReFS
    }
}

namespace ObriRa.Formats
{
    // The group a FormatDefinition belongs to.
    public enum FormatType
    {
        Pictures,
        Documents,
        AudioVideo,
        Other
    }
}
