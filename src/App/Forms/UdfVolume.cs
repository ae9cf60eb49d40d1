/*
 * Reads a UDF volume from a DiskStream and exposes its files as Record objects. The constructor
 * reads the anchor at sector AnchorLocation, scans the volume descriptor sequence it points to,
 * and then reads the file set descriptor and the root FileEntry from partition 0, in that order.
 * The nested classes each parse one fixed on-disk structure from a byte array at a given offset by
 * advancing a local pointer. Reset walks the directory tree recursively, builds each record's path
 * label, and passes non-directory entries to AddMatchingFile. Extract copies a file's bytes from
 * inline data or from its extents. Every seek-and-read pair on Disk() happens inside lock(Disk()),
 * and every block number is mapped through partitions[0].
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core;
using App;
using App.Resources;

namespace App.Forms
{
    /// <summary>
    /// This filesystem driver reads the UDF file system format.
    /// </summary>
    public class UdfVolume : FileSystemBase
    {
        /// <summary>
        /// ReadSector multiplies this by Index(). With an Index() of 2048, for example, the anchor
        /// is read 524,288 bytes past Offset().
        /// </summary>
        public const int AnchorLocation = 256; // the block number where we search for the anchor volume structure. Relative to the start of the partition.

        /// <summary>
        /// Raised once at the end of Reset with the Files() collection, even when the scan threw
        /// part way through.
        /// </summary>
        public override event CompletedHandler FileFound;
        /// <summary>
        /// Handlers return a bool. When a handler returns false, ScanDirectory leaves its current
        /// loop. Reset raises this event at 0 at the start and at 100 at the end.
        /// </summary>
        public override event ProgressHandler Progress;
        private PrimaryVolumeDescriptor primaryVolume;   // primary volume descriptor
        /// <summary>
        /// Filled in the order the type-5 descriptors appear in the sequence. The constructor
        /// throws if this list is still empty, and block-to-sector mapping and GetSize read only
        /// index 0.
        /// </summary>
        private List<PartitionDescriptor> partitions = new List<PartitionDescriptor>();   // partition descriptors
        private LogicalVolumeDescriptor logicalVolume;   // logical volume descriptor
        private FileSetDescriptor fileSet;   // root file set descriptor
        /// <summary>
        /// Built by the constructor. ReadDirectory fills its Children, and ListFiles and Reset both
        /// start from it.
        /// </summary>
        private FileEntry root;   // root file placeholder object

        // structures ///////////////////////////////////////////////////////

        public class DescriptorTag
        {
            public const int Size = 16;
            public int TagIdentifier;
            public int DescriptorVersion;
            public int TagChecksum;
            public int TagSerialNumber;
            public int DescriptorCrc;
            public int DescriptorCrcLength;
            public long TagLocation;

            public DescriptorTag(byte[] bytes, int offset)
            {
                int ptr = offset;
                TagIdentifier = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                DescriptorVersion = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                // The checksum is a single byte. Advancing by 2 skips the byte after it, so the
                // serial number is read from offset 6.
                TagChecksum = bytes[ptr];
                ptr += 2;

                TagSerialNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                DescriptorCrc = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                DescriptorCrcLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                // TagLocation sits at offset 12, so ptr ends at offset + 16, which matches Size.
                TagLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;
            }
        }

        /// <summary>
        /// An 8-byte pair. The constructor reads Length first and then Location, even though the
        /// fields are declared in the other order.
        /// </summary>
        public class Extent
        {
            public const int Size = 8;
            public long Location;
            public long Length;

            public Extent(byte[] bytes, int offset)
            {
                int ptr = offset;
                Length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Location = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;
            }
        }

        /// <summary>
        /// Shared base for the three descriptor forms. Fields that a subclass does not read stay 0;
        /// ShortAllocation, for example, leaves RecordedLength, InformationLength and
        /// PartitionReference at 0. Position is a block number that Extract and GetFileOffset pass
        /// through PartitionBlockToSector.
        /// </summary>
        public class AllocationDescriptor
        {
            public long Length;   // extent length in bytes
            public long RecordedLength;
            public long InformationLength;
            public long Position;   // block # of the extent
            public int PartitionReference;

        }

        /// <summary>
        /// Eight bytes: the extent length, then the block position.
        /// </summary>
        public class ShortAllocation : AllocationDescriptor
        {
            public const int Size = 8;
            public ShortAllocation(byte[] bytes, int offset)
            {
                int ptr = offset;
                base.Length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Position = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;
            }
        }

        /// <summary>
        /// Only the first 10 of the 16 bytes are decoded. Callers skip the remaining 6 by advancing
        /// by Size, and the file set, file identifier and file entry parsers use this form as their
        /// ICB pointer.
        /// </summary>
        public class LongAllocation : AllocationDescriptor
        {
            public const int Size = 16;
            public LongAllocation(byte[] bytes, int offset)
            {
                int ptr = offset;
                base.Length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Position = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                PartitionReference = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;
            }
        }

        /// <summary>
        /// Decodes 18 of the 20 bytes. The trailing 2 bytes are passed over because callers advance
        /// by Size.
        /// </summary>
        public class ExtendedAllocation : AllocationDescriptor
        {
            public const int Size = 20;
            public ExtendedAllocation(byte[] bytes, int offset)
            {
                int ptr = offset;
                base.Length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                RecordedLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                InformationLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Position = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                PartitionReference = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;
            }
        }

        /// <summary>
        /// Only the first byte is kept, as Flags. Callers step over the full 32 bytes by using Size
        /// or the literal 32.
        /// </summary>
        public class EntityId
        {
            public const int Size = 32;
            public int Flags;

            public EntityId(byte[] bytes, int offset)
            {
                int ptr = offset;
                Flags = bytes[ptr];
                ptr += 1;
            }
        }

        /// <summary>
        /// Accepts tests FileType against 4. FileEntry uses the low two bits of IcbFlags to choose
        /// how its allocation area is decoded.
        /// </summary>
        public class IcbTag
        {
            public const int Size = 20;
            public uint PriorDirectEntryCount;
            public int StrategyType;
            public int StrategyParameter;
            public int MaximumEntryCount;
            public int FileType;
            public int IcbFlags;
            public uint ParentIcbLocation;
            public int ParentIcbPartition;

            public IcbTag(byte[] bytes, int offset)
            {
                int ptr = offset;
                PriorDirectEntryCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                StrategyType = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                StrategyParameter = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                MaximumEntryCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                // The reserved byte comes before the file type, so FileType is read from offset
                // 11.
                ptr += 1;  //reserved
                FileType = bytes[ptr];  // file type
                ptr += 1;

                // The parent location (4 bytes) and its partition (2 bytes) fill offsets 12 to 17,
                // which leaves IcbFlags at 18 and the total at 20.
                ParentIcbLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                ParentIcbPartition = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                IcbFlags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;
            }
        }

        /// <summary>
        /// Parsed from sector AnchorLocation. MainSequenceExtent.Location is the sector at which
        /// the UdfVolume constructor starts scanning for descriptors.
        /// </summary>
        public class AnchorDescriptor
        {
            public DescriptorTag Tag;
            public Extent MainSequenceExtent;
            public Extent ReserveSequenceExtent;

            public AnchorDescriptor(UdfVolume driver, byte[] bytes, int offset)
            {
                int ptr = offset;
                Tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;
                // Because the constructor does not catch this exception, a volume without a type-2
                // tag at the anchor fails to construct.
                if (Tag.TagIdentifier != 2)
                    throw new ApplicationException(StringTable.InvalidAnchorDescriptor());

                MainSequenceExtent = new Extent(bytes, ptr);
                ptr += Extent.Size;

                ReserveSequenceExtent = new Extent(bytes, ptr);
                ptr += Extent.Size;
            }
        }

        /// <summary>
        /// Partition header descriptor
        /// </summary>
        public class PartitionDescriptor
        {
            public DescriptorTag Tag;
            public uint VolumeDescriptorSequenceNumber;
            public int PartitionFlags;
            public int PartitionNumber;
            public EntityId PartitionContents;
            public long AccessType;
            public long StartingLocation;     // start of data (block #) relative to the start of the volume
            public long Length;     // length of data (blocks #)
            public EntityId ImplementationIdentifier;

            /// <summary>
            /// Requires tag 5. The byte offsets are: sequence number at 16, flags at 20, number at
            /// 22, contents at 24, access type at 184, start at 188, length at 192, implementation
            /// id at 196.
            /// </summary>
            public PartitionDescriptor(UdfVolume driver, byte[] bytes, int offset)
            {
                int ptr = offset;
                Tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;
                if (Tag.TagIdentifier != 5)
                    throw new ApplicationException(StringTable.InvalidPartitionDescriptor());

                VolumeDescriptorSequenceNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                PartitionFlags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                PartitionNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;



                PartitionContents = new EntityId(bytes, ptr);  //type: Partition_Content
                ptr += EntityId.Size;


                // Skips the partition contents-use area so that AccessType lands at offset 184.
                ptr += 128; //reserved



                AccessType = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                // PartitionBlockToSector adds this value to every partition-relative block number.
                StartingLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Length = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;


                ImplementationIdentifier = new EntityId(bytes, ptr);
                ptr += EntityId.Size;

            }
        }

        /// <summary>
        /// Logical volume descriptor
        /// </summary>
        public class LogicalVolumeDescriptor
        {
            public DescriptorTag Tag;
            public uint VolumeDescriptorSequenceNumber;  // Descriptor Sequence Number
            public string DescriptorCharacterSet; // Descriptor Char Set
            public string LogicalVolumeIdentifier; // Logical Volume Identifier
            public long LogicalBlockSize; // Logical Block Size
            public EntityId DomainIdentifier; // Domain Identifier
            public LongAllocation LogicalVolumeContentsUse; // Logical Volume Contents Use
            public long MapTableLength; // Map Table Length
            public long NumberOfPartitionMaps; // Number of Partition Maps
            public EntityId ImplementationUse;
            public Extent IntegritySequenceExtent; // Integrity Sequence Extent

            /// <summary>
            /// Requires tag 6. The dstrings occupy offsets 20 to 211, LogicalBlockSize is read from
            /// 212, the contents-use LongAllocation from 248, and IntegritySequenceExtent from 432.
            /// </summary>
            public LogicalVolumeDescriptor(UdfVolume driver, byte[] bytes, int offset)
            {
                int ptr = offset;
                Tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;

                if (Tag.TagIdentifier != 6)
                    throw new ApplicationException(StringTable.InvalidLogicalVolumeDescriptor());

                VolumeDescriptorSequenceNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                DescriptorCharacterSet = UdfVolume.ReadDString(bytes, ptr, 64); // dstring
                ptr += 64; // d string

                LogicalVolumeIdentifier = UdfVolume.ReadDString(bytes, ptr, 128); // dstring
                ptr += 128; // 128 byte d string is logical volume identifier

                LogicalBlockSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));  // Logical block size
                ptr += 4;

                DomainIdentifier = new EntityId(bytes, ptr); // Domain id
                ptr += 32;

                // Position here is the block in partition 0 that the UdfVolume constructor reads
                // the file set descriptor from.
                LogicalVolumeContentsUse = new LongAllocation(bytes, ptr); // Long ad
                ptr += 16;

                MapTableLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                NumberOfPartitionMaps = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                ImplementationUse = new EntityId(bytes, ptr);
                ptr += 32;

                // Steps over the implementation-use area without decoding it.
                ptr += 128; // 128 byte d string Implementation use

                IntegritySequenceExtent = new Extent(bytes, ptr); // Extend ad
                ptr += 8;

            }

            /// <summary>
            /// Strings go through Add3 and numbers through Add4. WriteProperties calls this only
            /// when a type-6 descriptor was found.
            /// </summary>
            public void WriteMetadata(MetadataSink fileInfo)
            {

                fileInfo.Add3(StringTable.LogicalVolumeIdentifierLabel(), this.LogicalVolumeIdentifier);
                fileInfo.Add4(StringTable.LogicalVolumeSequenceNumberLabel(), (long)VolumeDescriptorSequenceNumber, true);
                fileInfo.Add4(StringTable.LogicalBlockSizeLabel(), LogicalBlockSize, true);
                fileInfo.Add4(StringTable.MapTableLengthLabel(), MapTableLength, true);
                fileInfo.Add4(StringTable.PartitionMapCountLabel(), NumberOfPartitionMaps, true);
            }
        }

        /// <summary>
        /// Primary volume descriptor
        /// </summary>
        public class PrimaryVolumeDescriptor
        {
            public DescriptorTag Tag;
            public uint VolumeDescriptorSequenceNumber;
            public uint PrimaryVolumeDescriptorNumber;
            public string VolumeIdentifier;
            public int VolumeSequenceNumber;
            public int MaximumVolumeSequenceNumber;
            public int InterchangeLevel;
            public int MaximumInterchangeLevel;
            public long CharacterSetList;
            public long MaximumCharacterSetList;
            public string VolumeSetIdentifier;
            public string VolumeDescriptorCharacterSet;
            public string ExplanatoryCharacterSet;
            public Extent VolumeAbstract;
            public Extent VolumeCopyrightNotice;
            public EntityId ApplicationIdentifier;
            public DateTime RecordingTime;
            public EntityId ImplementationIdentifier;
            public long PredecessorVolumeLocation;
            public uint Flags;

            /// <summary>
            /// Unlike the other descriptor constructors, this one performs no tag check; the
            /// UdfVolume constructor calls it only after seeing tag value 1.
            /// </summary>
            public PrimaryVolumeDescriptor(UdfVolume driver, byte[] bytes, int offset)
            {
                int ptr = offset;
                Tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;

                VolumeDescriptorSequenceNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                PrimaryVolumeDescriptorNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                VolumeIdentifier = UdfVolume.ReadDString(bytes, ptr, 32);
                ptr += 32;


                VolumeSequenceNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                MaximumVolumeSequenceNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                InterchangeLevel = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                MaximumInterchangeLevel = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                CharacterSetList = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                MaximumCharacterSetList = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                VolumeSetIdentifier = UdfVolume.ReadDString(bytes, ptr, 128);
                ptr += 128;

                VolumeDescriptorCharacterSet = UdfVolume.ReadDString(bytes, ptr, 64);
                ptr += 64;

                ExplanatoryCharacterSet = UdfVolume.ReadDString(bytes, ptr, 64);
                ptr += 64;

                VolumeAbstract = new Extent(bytes, ptr);
                ptr += 8;

                VolumeCopyrightNotice = new Extent(bytes, ptr);
                ptr += 8;

                ApplicationIdentifier = new EntityId(bytes, ptr);
                ptr += 32;

                // Reads 12 bytes. ReadTimestamp substitutes its fallback value when the fields are
                // out of range, so this line never fails on bad values.
                RecordingTime = UdfVolume.ReadTimestamp(bytes, ptr);
                ptr += 12;

                ImplementationIdentifier = new EntityId(bytes, ptr);
                ptr += 32;
                // Skips the 64-byte implementation-use area, which places
                // PredecessorVolumeLocation at offset 484 and Flags at 488.
                ptr += 64;

                PredecessorVolumeLocation = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                Flags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;
            }

            /// <summary>
            /// RecordingTime is converted with DateTime.ToString(), so the displayed text follows
            /// the current culture.
            /// </summary>
            public void WriteMetadata(MetadataSink fileInfo)
            {

                fileInfo.Add3(StringTable.VolumeIdentifierLabel(), this.VolumeIdentifier);
                fileInfo.Add4(StringTable.VolumeSequenceNumberLabel(), VolumeSequenceNumber, true);
                fileInfo.Add4(StringTable.MaximumVolumeSequenceNumberLabel(), MaximumVolumeSequenceNumber, true);
                fileInfo.Add4(StringTable.InterchangeLevelLabel(), (long)this.InterchangeLevel, true);
                fileInfo.Add4(StringTable.MaximumInterchangeLevelLabel(), MaximumInterchangeLevel, true);
                fileInfo.Add4(StringTable.CharacterSetListLabel(), CharacterSetList, true);
                fileInfo.Add4(StringTable.MaximumCharacterSetListLabel(), MaximumCharacterSetList, true);
                fileInfo.Add3(StringTable.VolumeSetIdentifierLabel(), VolumeSetIdentifier);
                fileInfo.Add3(StringTable.DescriptorCharacterSetLabel(), VolumeDescriptorCharacterSet);
                fileInfo.Add3(StringTable.ExplanatoryCharacterSetLabel(), ExplanatoryCharacterSet);
                fileInfo.Add3(StringTable.VolumeRecordingTimeLabel(), RecordingTime.ToString());
                fileInfo.Add4(StringTable.VolumeFlagsLabel(), Flags, true);
            }
        }

        /// <summary>
        /// File set descriptor.
        /// </summary>
        public class FileSetDescriptor
        {
            public DescriptorTag Tag;
            public DateTime RecordingTime;
            public int InterchangeLevel;
            public int MaximumInterchangeLevel;
            public long CharacterSetList;
            public long MaximumCharacterSetList;
            public long FileSetNumber;
            public long FileSetDescriptorNumber;
            public string LogicalVolumeIdentifier;
            public string FileSetIdentifier;
            public string CopyrightFileIdentifier;
            public string AbstractFileIdentifier;
            public string DomainIdentifier;
            public string EntityIdentifier;
            public LongAllocation RootDirectoryIcb;
            public EntityId ReservedId;
            public LongAllocation NextExtent;

            /// <summary>
            /// Requires tag 0x0100. The identifiers are read as dstrings of fixed widths, and
            /// RootDirectoryIcb starts at offset 400.
            /// </summary>
            public FileSetDescriptor(UdfVolume driver, byte[] bytes, int offset)
            {
                int ptr = offset;

                Tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;

                if (Tag.TagIdentifier != 0x0100)
                    throw new ApplicationException(StringTable.InvalidFileSetDescriptor());

                RecordingTime = UdfVolume.ReadTimestamp(bytes, ptr);
                ptr += 12;

                InterchangeLevel = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                MaximumInterchangeLevel = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                CharacterSetList = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                MaximumCharacterSetList = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                FileSetNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                FileSetDescriptorNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                LogicalVolumeIdentifier = UdfVolume.ReadDString(bytes, ptr, 64);
                ptr += 64;

                FileSetIdentifier = UdfVolume.ReadDString(bytes, ptr, 128);
                ptr += 128;

                CopyrightFileIdentifier = UdfVolume.ReadDString(bytes, ptr, 64);
                ptr += 64;

                AbstractFileIdentifier = UdfVolume.ReadDString(bytes, ptr, 32);
                ptr += 32;

                // The domain and entity identifiers are decoded as dstrings here, not parsed as
                // EntityId objects.
                DomainIdentifier = UdfVolume.ReadDString(bytes, ptr, 32);
                ptr += 32;

                EntityIdentifier = UdfVolume.ReadDString(bytes, ptr, 32);
                ptr += 32;

                // Its Position is the partition-0 block that the UdfVolume constructor reads to
                // build the root FileEntry.
                RootDirectoryIcb = new LongAllocation(bytes, ptr);
                ptr += LongAllocation.Size;

                ReservedId = new EntityId(bytes, ptr);
                ptr += 32;

                NextExtent = new LongAllocation(bytes, ptr);
                ptr += LongAllocation.Size;
            }

            public void WriteMetadata(MetadataSink fileInfo)
            {
                fileInfo.Add3(StringTable.FileSetIdentifierLabel(), FileSetIdentifier);
                fileInfo.Add4(StringTable.FileSetInterchangeLevelLabel(), (long)InterchangeLevel, true);
                fileInfo.Add4(StringTable.FileSetMaximumInterchangeLevelLabel(), (long)MaximumInterchangeLevel, true);
                fileInfo.Add4(StringTable.FileSetCharacterSetListLabel(), CharacterSetList, true);
                fileInfo.Add4(StringTable.FileSetMaximumCharacterSetListLabel(), MaximumCharacterSetList, true);
                fileInfo.Add3(StringTable.FileSetVolumeIdentifierLabel(), LogicalVolumeIdentifier);
                fileInfo.Add3(StringTable.CopyrightFileIdentifierLabel(), CopyrightFileIdentifier);
                fileInfo.Add3(StringTable.AbstractFileIdentifierLabel(), AbstractFileIdentifier);
                fileInfo.Add3(StringTable.DomainIdentifierLabel(), DomainIdentifier);
                fileInfo.Add3(StringTable.EntityIdentifierLabel(), EntityIdentifier);
                fileInfo.Add3(StringTable.FileSetRecordingTimeLabel(), RecordingTime.ToString());
            }


        }

        public class FileIdentifier
        {
            public int TotalLength;
            public int FileVersionNumber;
            public int FileCharacteristics;
            public LongAllocation FileIcb;
            public string FileName;

            /// <summary>
            /// Parses one variable-length directory record. The fixed header is 38 bytes (tag 16,
            /// version 2, characteristics 1, name length 1, ICB 16, implementation-use length 2),
            /// followed by the implementation-use bytes, the name and the padding.
            /// </summary>
            public FileIdentifier(byte[] bytes, int offset)
            {
                int ptr = offset;
                DescriptorTag tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;

                if (tag.TagIdentifier != 0x0101)
                    throw new ApplicationException(StringTable.InvalidFileIdentifier());

                FileVersionNumber = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                FileCharacteristics = bytes[ptr];  // file characteristics
                ptr++;

                int nameLength = bytes[ptr];  // l_fi, length file id
                ptr++;

                FileIcb = new LongAllocation(bytes, ptr);  // icb
                ptr += LongAllocation.Size;

                int implementationUseLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));   // length imp use
                ptr += 2;

                // The implementation-use bytes come before the name, so they are skipped before
                // the name is decoded.
                ptr += implementationUseLength;

                // A name length of 0 to 2 bytes is replaced by a fixed StringTable text. Longer
                // names are decoded without a trailing length byte, so nameLength - 1 bytes are
                // read after the first byte.
                if (nameLength > 2)
                {
                    FileName = UdfVolume.ReadDString(bytes, ptr, nameLength, false);
                }
                else
                {
                    FileName = StringTable.CachedText15();
                }
                ptr += nameLength;   // filename

                // Rounds the record up to a multiple of 4. With nameLength 9 and no
                // implementation-use bytes, 47 bytes round to 48 and 1 padding byte is added; with
                // nameLength 10, 48 bytes need no padding.
                ptr += (4 * ((nameLength + implementationUseLength + 38 + 3) / 4)) - (nameLength + implementationUseLength + 38);   //padding to 4 byte boundary

                // ReadDirectory advances by this value. It is never below 38, so the directory
                // loop always moves forward.
                TotalLength = ptr - offset;
            }
        }

        /// <summary>
        /// Built from a single block read at an ICB position. The timestamps and FileSize are
        /// stored in the inherited Record fields.
        /// </summary>
        public class FileEntry : Record
        {
            public bool IsExtended;
            public IcbTag IcbTag;   // tag
            public uint Uid;
            public uint Gid;
            public uint Permissions;
            public int FileLinkCount;
            public int RecordFormat;
            public int RecordDisplayAttributes;
            public long RecordLength;

            public long InformationLength;
            public long ObjectSize;
            public long LogicalBlocksRecorded;
            public uint Checkpoint;
            public LongAllocation ExtendedAttributeIcb;   // Extended Attributes
            public LongAllocation StreamDirectoryIcb;  // Stream Directory

            public EntityId ImplementationId;
            public long UniqueId; // unique id

            public byte[] InlineData; // data from ICB

            public List<AllocationDescriptor> Allocations = new List<AllocationDescriptor>(); // extents

            public FileEntry(UdfVolume volume, byte[] bytes, int offset) : base(volume)
            {
                int ptr = offset;
                DescriptorTag tag = new DescriptorTag(bytes, ptr);
                ptr += DescriptorTag.Size;

                // 0x010A selects the extended layout and 0x0105 the basic layout; any other tag
                // throws.
                if (tag.TagIdentifier == 0x010A)
                    this.IsExtended = true;
                else
                if (tag.TagIdentifier != 0x0105)
                    throw new ApplicationException(StringTable.InvalidFileEntry());

                IcbTag = new IcbTag(bytes, ptr);
                ptr += IcbTag.Size;

                Uid = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                this.Gid = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                this.Permissions = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                FileLinkCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                RecordFormat = bytes[ptr];
                ptr += 1;

                RecordDisplayAttributes = bytes[ptr];
                ptr += 1;

                RecordLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                InformationLength = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bytes, ptr));
                ptr += 8;  // infoLength

                // The extended layout inserts extra fields at several points. Each IsExtended
                // branch below keeps ptr aligned, so that the basic form ends its fixed part at
                // 176 bytes and the extended form at 216.
                if (this.IsExtended)
                {
                    ObjectSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bytes, ptr));
                    ptr += 8;
                }

                LogicalBlocksRecorded = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bytes, ptr));
                ptr += 8;  // logicalBlockRecorded

                // The three timestamps are assigned in the order Accessed, Modified, Created.
                Accessed = UdfVolume.ReadTimestamp(bytes, ptr);
                ptr += 12;

                Modified = UdfVolume.ReadTimestamp(bytes, ptr);
                ptr += 12;

                Created = UdfVolume.ReadTimestamp(bytes, ptr);
                ptr += 12;

                if (this.IsExtended)
                {
                    // The fourth timestamp of an extended entry is read only to advance ptr; its
                    // value is discarded.
                    UdfVolume.ReadTimestamp(bytes, ptr);
                    ptr += 12;
                }

                Checkpoint = Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                // Skips 4 reserved bytes that appear only in the extended form.
                if (this.IsExtended)
                    ptr += 4;

                ExtendedAttributeIcb = new LongAllocation(bytes, ptr);
                ptr += LongAllocation.Size;

                if (this.IsExtended)
                {
                    StreamDirectoryIcb = new LongAllocation(bytes, ptr);
                    ptr += LongAllocation.Size;
                }

                ImplementationId = new EntityId(bytes, ptr);
                ptr += 32;

                UniqueId = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(bytes, ptr));
                ptr += 8;

                // These two lengths are at offsets 168 and 172 in the basic form, or 208 and 212
                // in the extended form.
                int len_ea = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                int len_alloc = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(bytes, ptr));
                ptr += 4;

                // A uint above int.MaxValue casts to a negative int, which is rejected here. Both
                // areas must also fit in the rest of the buffer: with a 2048-byte block and ptr at
                // 176, a len_ea of 100 allows a len_alloc of at most 1772.
                if (len_ea < 0 || len_alloc < 0 || len_ea > bytes.Length - ptr || len_alloc > bytes.Length - ptr - len_ea)
                    throw new ApplicationException(StringTable.InvalidFileEntry());

                ptr += len_ea; // extended attributes

                // FileSize is accumulated from zero in the branches below.
                FileSize = 0;  // file size

                // Values 0, 1 and 2 select short, long and extended descriptors; 3 means the file
                // data is stored in this block.
                int adType = (IcbTag.IcbFlags & 0x3);
                if (adType == 0)      // short allocation descriptor
                {
                    // Integer division ignores any remainder. A len_alloc of 20 yields 2 short
                    // descriptors, and the last 4 bytes are not read.
                    int nFile = len_alloc / ShortAllocation.Size;
                    for (int i = 0; i < nFile; i++)
                    {
                        ShortAllocation ad = new ShortAllocation(bytes, ptr);
                        ptr += ShortAllocation.Size;
                        Allocations.Add(ad);
                        // FileSize is the sum of the raw Length values, which Extract later sums
                        // again in the same way.
                        FileSize = FileSize + ad.Length;
                    }
                }
                else
                if (adType == 1)    // long alloc desc
                {
                    int nFile = len_alloc / LongAllocation.Size;
                    for (int i = 0; i < nFile; i++)
                    {
                        LongAllocation ad = new LongAllocation(bytes, ptr);
                        ptr += LongAllocation.Size;

                        Allocations.Add(ad);
                        FileSize = FileSize + ad.Length;
                    }
                }
                else
                if (adType == 2)   // extended alloc desc
                {
                    int nFile = len_alloc / ExtendedAllocation.Size;
                    for (int i = 0; i < nFile; i++)
                    {
                        ExtendedAllocation ad = new ExtendedAllocation(bytes, ptr);
                        ptr += ExtendedAllocation.Size;
                        Allocations.Add(ad);
                        FileSize = FileSize + ad.Length;
                    }
                }
                else
                if (adType == 3)   // embedded data
                {
                    // Allocations stays empty in this case, so GetFileOffset returns 0 and Extract
                    // writes from InlineData.
                    InlineData = new byte[len_alloc];
                    Array.Copy(bytes, ptr, InlineData, 0, InlineData.Length);
                    ptr += InlineData.Length;
                    FileSize = InlineData.Length;
                }
                else
                    throw new ApplicationException(StringTable.UnknownAllocationType());

            }
        }

        // constructors /////////////////////////////////////////////////////
        public UdfVolume(DiskStream disk, long offset) : base(disk, offset)
        {
            // Construction order matters: each later step depends on fields set by the earlier
            // ones.
            PartitionKind(ObriRa.PartitionType.UDF);

            // Every buffer size and every sector or block multiplication in this class uses this
            // Index() value.
            Index(disk.SectorSize());

            // This single buffer is reused for each sector that is read during construction.
            byte[] bytes = new byte[Index()];
            ReadSector(AnchorLocation, bytes, Index());
            AnchorDescriptor avdp = new AnchorDescriptor(this, bytes, 0);

            // At most 64 consecutive sectors are examined; the extent's Length is not consulted.
            for (long i = avdp.MainSequenceExtent.Location; i < avdp.MainSequenceExtent.Location + 64; i++)
            {
                ReadSector(i, bytes, Index());
                // Reads the same first 16 bits that DescriptorTag reads as TagIdentifier, to
                // decide which parser to call.
                int type = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, 0));
                if (type == 0x0001)
                {
                    // If the sequence holds more than one type-1 or type-6 descriptor, the later
                    // one overwrites the earlier.
                    primaryVolume = new PrimaryVolumeDescriptor(this, bytes, 0);
                }
                else
                if (type == 0x0005)
                {
                    // Each type-5 descriptor is appended, so partitions[0] is the first one found.
                    partitions.Add(new PartitionDescriptor(this, bytes, 0));
                    continue;
                }
                else
                if (type == 0x0006)
                {
                    logicalVolume = new LogicalVolumeDescriptor(this, bytes, 0);
                }
                else
                    if (type == 0x0007)
                {
                    // Type 7 is skipped without parsing; every unlisted type also falls through to
                    // the next sector.
                    continue;
                }
                else
                if (type == 0x0008)
                {
                    // Type 8 ends the scan early.
                    break;
                }
            }

            if (partitions.Count == 0) throw new ApplicationException(StringTable.NoPartitionsFound());

            // This step depends on a type-6 descriptor having been found, because it reads the
            // file set descriptor from the block named in its contents-use field.
            ReadPartitionBlock(0, this.logicalVolume.LogicalVolumeContentsUse.Position, bytes, 0, Index());
            this.fileSet = new FileSetDescriptor(this, bytes, 0);

            ReadPartitionBlock(0, this.fileSet.RootDirectoryIcb.Position, bytes, 0, Index());
            this.root = new FileEntry(this, bytes, 0);
            // The root gets the same fixed StringTable text that FileIdentifier uses for short
            // names.
            this.root.Name = StringTable.CachedText15();
            // Fills root.Children only if the root entry's file type is 4; otherwise ReadDirectory
            // returns without creating a list.
            ReadDirectory(this.root);

            // The volume Label is the logical volume identifier after ReadDString has trimmed it.
            if (this.logicalVolume != null)
                Label = this.logicalVolume.LogicalVolumeIdentifier;

        }

        // these are our methods ////////////////////////////////////////////

        public void ReadSector(long sector, byte[] buffer, int length)
        {
            // Holding the lock keeps the seek and the read together, so no other code locking the
            // same Disk() object can move the stream position in between.
            lock (Disk())
            {
                // The position is an absolute byte position: Offset() plus sector × Index().
                // Sector 256 with Index() 2048, for example, is 524,288 bytes past Offset().
                Disk().Seek(this.Offset() + sector * this.Index());
                Disk().Read(buffer, 0, length);
            }
        }

        /// <summary>
        /// Fills count bytes of buffer, starting at offset, from a partition-relative block. The
        /// partition start is applied inside PartitionBlockToSector.
        /// </summary>
        public void ReadPartitionBlock(int partition, long block, byte[] buffer, int offset, int count)
        {
            lock (Disk())
            {
                // No Offset() is added here, because PartitionBlockToSector already includes
                // Offset() / Index().
                Disk().Seek(this.PartitionBlockToSector(block) * this.Index());
                Disk().Read(buffer, offset, count);
            }
        }

        private long PartitionBlockToSector(long block, int partition = 0)
        {
            // Converts to an absolute sector number. With Offset() 1,048,576, Index() 2048,
            // StartingLocation 257 and block 3, this gives 512 + 257 + 3 = 772, which callers
            // multiply back to byte 1,581,056.
            return (Offset() / Index()) + partitions[partition].StartingLocation + block;
        }





        /// <summary>
        /// Reads the entry's children. ReadDirectory returns at once for entries whose file type is
        /// not 4.
        /// </summary>
        public override void OnFileFound(Record entry)
        {
            this.ReadDirectory((FileEntry)entry);
        }

        public override List<Record> ListFiles()
        {

            // Re-reads the root on every call, replacing its previous Children list.
            ReadDirectory(this.root);
            return this.root.Children;
        }

        public void ReadDirectory(FileEntry directory)
        {
            // Entries whose file type is not 4 are left with their Children unchanged.
            if (!Accepts(directory)) return;

            // The list is reset before the size check, so a directory over the limit ends up with
            // an empty child list.
            directory.Children = new List<Record>();

            // The limit is 268,435,456 bytes.
            if (directory.FileSize > 256 * 1024 * 1024)
                return;

            // Extract copies at most FileSize bytes into this fixed-size array through a
            // non-expandable MemoryStream.
            byte[] data = new byte[directory.FileSize];
            using (MemoryStream ms = new MemoryStream(data))
                    Extract(directory, ms, (ulong)directory.FileSize);

            int i = 0;
            // The records are parsed back to back. An exception from a malformed record propagates
            // to the caller, which is ScanDirectory's per-child catch during a scan.
            while (i < data.Length)
            {
                FileIdentifier file = new FileIdentifier(data, i);
                i += file.TotalLength;

                // A fresh one-block buffer is used for each entry, so each child's FileEntry must
                // fit entirely within that block.
                byte[] bytes = new byte[Index()];
                this.ReadPartitionBlock(0, file.FileIcb.Position, bytes, 0, bytes.Length);

                FileEntry child = new FileEntry(this, bytes, 0);
                child.Name = file.FileName;

                // Records whose decoded name is empty are parsed but not added.
                if (child.Name.Length > 0)
                    directory.Children.Add(child);
            }






            return;
        }



        public override long GetSize()
        {
            // Multiplies the first partition's block count by Index(); 1000 blocks of 2048 bytes,
            // for example, give 2,048,000.
            return partitions[0].Length * Index();
        }

        public override void WriteProperties(MetadataSink sink)
        {
            // Base properties are written first, then each descriptor that was found during
            // construction.
            base.WriteProperties(sink);

            if (this.primaryVolume != null)
                this.primaryVolume.WriteMetadata(sink);

            if (this.logicalVolume != null)
                this.logicalVolume.WriteMetadata(sink);

            if (this.fileSet != null)
                this.fileSet.WriteMetadata(sink);
        }

        public override void WriteFileProperties(Record record, MetadataSink fileInfo)
        {
            // Assumes the Record is a FileEntry; any other type would fail at this cast.
            FileEntry pa = (FileEntry)record;
            fileInfo.Add4(StringTable.UidLabel(), pa.Uid, true);
            fileInfo.Add4(StringTable.GidLabel(), pa.Gid, true);
            fileInfo.Add4(StringTable.PermissionsLabel(), pa.Permissions, true);
            fileInfo.Add4(StringTable.IcbFlagsLabel(), pa.IcbTag.IcbFlags, true);
            fileInfo.Add3(StringTable.CreatedLabel(), pa.Created.ToString());
            fileInfo.Add3(StringTable.ModifiedLabel(), record.Modified.ToString());
            fileInfo.Add3(StringTable.AccessedLabel(), record.Accessed.ToString());

            // Adds two rows per extent, a position and a length, keyed by the extent's index j.
            for (int j = 0; j < pa.Allocations.Count; j++)
            {
                fileInfo.Add4(StringTable.ExtentPrefix() + j.ToString() + StringTable.ExtentPositionSuffix(), pa.Allocations[j].Position, true);
                fileInfo.Add4(StringTable.ExtentPrefix() + j.ToString() + StringTable.ExtentLengthSuffix(), pa.Allocations[j].Length, true);
            }
        }

        /// <summary>
        /// Puts the data of a file in the byte stream, up to a maximum of length bytes.
        /// </summary>
        public override void Extract(Record file, Stream output, ulong length)
        {
            // The byte count to copy is computed first, then the bytes are written from InlineData
            // or from each extent in order.
            FileEntry fileEntry = (FileEntry)file;

            // get the length
            long remaining = 0;

            // Inline data takes precedence. Otherwise the total is the sum of the extent lengths.
            if (fileEntry.InlineData != null) // embedded in inode
                remaining = fileEntry.InlineData.Length;
            else
                for (int i = 0; i < fileEntry.Allocations.Count; i++)
                    remaining = remaining + fileEntry.Allocations[i].Length;

            // A length of 0 means no limit. With extents of 4096 and 1000 bytes and a length of
            // 4500, 4500 bytes are copied: 4096 from the first extent, then 404 from the second.
            if (length > 0 && remaining > (long)length)
                remaining = (long)length;

            if (fileEntry.InlineData != null)
            {
                // The cast is safe because InlineData's length came from an int.
                output.Write(fileEntry.InlineData, 0, (int)remaining);
            }
            else
            {
                // The lock is held across all extents, so no other locked reader moves the stream
                // during the copy.
                lock (Disk())
                {
                    for (int i = 0; i < fileEntry.Allocations.Count; i++)
                    {
                        long chunk = fileEntry.Allocations[i].Length;
                        if (chunk > remaining) chunk = remaining;

                        // Each extent is located independently, so the extents need not be
                        // contiguous on disk.
                        Disk().Seek(this.PartitionBlockToSector(fileEntry.Allocations[i].Position) * this.Index());
                        Disk().CopyTo(output, chunk);

                        remaining = remaining - chunk;
                        // Stops once the requested byte count has been written, even if extents
                        // remain.
                        if (remaining <= 0) break;
                    }
                }
            }

            // Flushed in both the inline and the extent case.
            output.Flush();
        }

        public override string Describe(Record file)
        {
            // Returns the Label, which ScanDirectory sets to the parent path, not to the file
            // name.
            return ((FileEntry)file).Label;
        }

        public override long GetFileOffset(Record file)
        {
            FileEntry fileEntry = (FileEntry)file;

            // Files with inline data or with no extents report 0.
            if (fileEntry.Allocations.Count <= 0) return 0;

            // This is the byte position of the first extent only; later extents may lie elsewhere.
            return this.PartitionBlockToSector(fileEntry.Allocations[0].Position) * this.Index();
        }

        public override bool Accepts(Record file)
        {
            // ReadDirectory and ScanDirectory use this test to decide what to descend into.
            return ((FileEntry)file).IcbTag.FileType == 4;
        }

        public override void Reset()
        {
            // Raised without a null check, so Reset requires a Progress handler to be attached.
            Progress.Invoke(StringTable.CachedText15(), 0, ProgressStage.Started);

            try
            {
                // Clears previously collected files before the new scan adds its matches.
                ClearFiles();
                this.root.Label = StringTable.CachedText15();
                // The scan starts at depth 0 from the root loaded by the constructor.
                this.ScanDirectory(this.root, 0);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so FileFound still receives whatever was
                // collected before the failure.
                Utilities.WriteLog(StringTable.ScanErrorPrefix() + ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }

            // Like Progress above, this is invoked without a null check.
            FileFound.Invoke(Files());
         
            Progress.Invoke(StringTable.CachedText15(), 100, ProgressStage.Finished);
        }

        private void ScanDirectory(FileEntry directory, int depth)
        {
            // Entries never passed through ReadDirectory have no Children list and are skipped.
            if (directory.Children == null) return;
            // Depths 0 to 64 are processed, so at most 65 levels are walked below and including
            // the root.
            if (depth > 64) return;

            for (int i = 0; i < directory.Children.Count; i++)
            {
                FileEntry child = (FileEntry)directory.Children[i];
                // Each child's label is its parent's label, the parent's name and
                // Utilities.PathSeparator joined together, so the full path builds up one level
                // per recursion.
                child.Label = directory.Label + directory.Name + Utilities.PathSeparator;
                if (Accepts(child))
                {
                    // The percentage is i × 100 / Children.Count: child 3 of 12 reports 25.
                    // Returning false ends only this call; the levels above continue their loops.
                    if (Progress != null)
                        if (!Progress.Invoke(StringTable.ScanningDirectoryPrefix() + child.Name, i * 100.0 / directory.Children.Count, ProgressStage.Running))
                            return; // user wants to stop scan

                    // The try is per child, so one unreadable subdirectory does not stop its
                    // siblings.
                    try
                    {
                        // Re-reads the child's directory data even if an earlier call already did,
                        // replacing its Children.
                        ReadDirectory(child); // read all fragments. Only the allocated fragments will be read
                        ScanDirectory(child, depth + 1);  // recurse
                    }
                    catch (Exception ex)
                    {
                        Utilities.WriteLog(StringTable.DirectoryErrorPrefix() + ex.Message);
                        Utilities.WriteLog(ex.StackTrace);
                    }
                }
                else
                    AddMatchingFile(child);
            }
        }

        // decode, convert
        public static DateTime ReadTimestamp(byte[] bytes, int offset)
        {
            // Reads only bytes 2 to 9 of the 12-byte timestamp: the year at 2, then month, day,
            // hour, minute and second. The first two bytes and the last two are not read.
            int year = Utilities.ToLittleEndian16(BitConverter.ToUInt16(bytes, offset + 2));
            int month = bytes[offset + 4];
            int day = bytes[offset + 5];
            int hours = bytes[offset + 6];
            int minutes = bytes[offset + 7];
            int seconds = bytes[offset + 8];

            try
            {
                // Out-of-range fields go straight to the fallback; day 30 with month 2, for
                // example, fails the DaysInMonth check below.
                if (month >= 1 && month <= 12 && day >= 1 && hours <= 23 && minutes <= 59 && seconds <= 59)
                {
                    // DaysInMonth throws for a year outside 1 to 9999; the empty catch turns that
                    // into the fallback.
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    if (day <= daysInMonth)    // this month must have this many days
                    {
                        // Byte 9 is multiplied by 10 to give milliseconds. A byte above 99 gives
                        // 1000 or more, which the DateTime constructor rejects, so the fallback is
                        // used.
                        return new DateTime(year, month, day, hours, minutes, seconds, bytes[offset + 9] * 10);
                    }
                }
            }
            catch
            {
            }

            // The fallback is a fixed UTC value. Successfully decoded timestamps have
            // DateTimeKind.Unspecified.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Decodes a fixed-width field whose first byte selects the encoding. With hasLengthByte
        /// set, the last byte is also excluded, so a 128-byte field decodes 126 bytes.
        /// </summary>
        private static string ReadDString(byte[] bytes, int offset, int length, bool hasLengthByte = true)
        {
            string result;
            // A first byte of 16 selects big-endian UTF-16; 0 and every other value are read as
            // ASCII.
            if (bytes[offset] == 16)
                result = System.Text.Encoding.BigEndianUnicode.GetString(bytes, offset + 1, hasLengthByte ? length - 2 : length - 1);
            else
                if (bytes[offset] == 0)
                result = System.Text.Encoding.ASCII.GetString(bytes, offset + 1, hasLengthByte ? length - 2 : length - 1);
            else
                result = System.Text.Encoding.ASCII.GetString(bytes, offset + 1, hasLengthByte ? length - 2 : length - 1);

            // Replaces each occurrence of one StringTable text with another, then trims
            // surrounding whitespace.
            return result.Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
        }
    }
}
