namespace Archive
{
    /// <summary>
    /// Type code of an MFT attribute, the first 32-bit field of its header (FileRecord2.recordKind).
    /// A code of -1 (0xFFFFFFFF) ends the attribute list.
    /// </summary>
    public enum AttributeType
    {
        StandardInformation = 0x10,
        AttributeList = 0x20,
        FileName = 0x30,
        VolumeName = 0x60,
        Data = 0x80,
        IndexRoot = 0x90,
        IndexAllocation = 0xA0,
        ReparsePoint = 0xC0
    }
}
