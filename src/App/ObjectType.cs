namespace App
{
    /// <summary>
    /// Object type of an on-disk object, the low 16 bits of the type field of the 32-byte header
    /// that Adapters.RecordBase reads (KindA) and of each checkpoint mapping (PackageEntry.Kind).
    /// Values with no named member still display as their number.
    /// </summary>
    public enum ObjectType
    {
        /// <summary>Container superblock (ArchiveHeader).</summary>
        NxSuperblock = 0x1,

        /// <summary>B-tree node (NodeHeader).</summary>
        btnode = 0x3,

        /// <summary>Object map (ChunkHeader).</summary>
        PrBtnode = 0xb,

        /// <summary>Checkpoint map: a counted table of 40-byte mappings (PackageHeader).</summary>
        PrBtnodeIndex = 0xc,

        /// <summary>Volume superblock (DirectoryHeader).</summary>
        ApfsSuperblock = 0xd
    }
}
