/*
 * Reads an NTFS volume straight from a DiskStream. The constructor parses the boot sector at the
 * partition offset, sets the cluster and record sizes, and finds the master file table's cluster
 * runs. GetRecord maps a record number through those runs to a disk position, parses the record's
 * attributes and keeps the result in an LRU cache. ParseIndexEntries builds directory listings
 * from index data, and Reset scans every record from 16 upward, filling the name and parent caches
 * that BuildPath reads, so Describe gives full paths only after Reset has run. ReadNamedContent
 * copies file contents and decompresses WOF-tagged streams and cluster-unit compressed data.
 */
using Adapters;
using App.Resources;
using Archive;
using Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Forms
{
    /// <summary>
    /// File system over one NTFS partition. Every disk position is built from Offset() plus a
    /// cluster number times the cluster size, and every read goes through the shared Disk() stream,
    /// which callers lock around each seek-and-read pair.
    /// </summary>
    public class WofCompressedVolume : FileSystemBase
    {
        /// <summary>
        /// The fields from oemId through serialNumber are filled in order from the partition's
        /// first 4096 bytes in the constructor. bytesPerSector and sectorsPerCluster set the
        /// cluster size used by all offset arithmetic.
        /// </summary>
        private string oemId;
        private int bytesPerSector;
        private int sectorsPerCluster;
        private int reservedSectors;
        private int fatCount;
        private int rootEntries;
        private int smallSectorCount;
        private byte mediaDescriptor;
        private int sectorsPerFat;
        private int sectorsPerTrack;
        private int headCount;
        private long hiddenSectors;
        private long largeSectorCount;
        private byte driveNumber;
        private long serialNumber;
        private long totalSectors;
        private long mftCluster;
        private long mftMirrorCluster;
        /// <summary>
        /// Size in bytes of one file record. It is the length of every record read and the divisor
        /// that turns run bytes into record counts.
        /// </summary>
        private int recordSize;
        /// <summary>
        /// Size in bytes of an index block. ParseIndexEntries compares it with the cluster size to
        /// choose the unit a sub-node VCN counts in.
        /// </summary>
        private int indexBlockSize;
        /// <summary>
        /// Cluster runs of the master file table, in order. The list stays empty until the
        /// constructor finds the MFT record; until then CreateRecord places records one after
        /// another from mftCluster.
        /// </summary>
        private List<ClusterRun> mftRuns;
        /// <summary>
        /// Number of records the MFT runs can hold. Reset scans up to this count, and it stays 0 if
        /// no MFT record was found.
        /// </summary>
        private long mftRecordCount;
        /// <summary>
        /// Record names keyed by the low 32 bits of the record number. Reset fills it only for
        /// records that Accepts approves, and BuildPath reads it.
        /// </summary>
        private Dictionary<long, string> nameCache;
        /// <summary>
        /// Parent references under the same keys as nameCache. The stored values are full
        /// references, and BuildPath masks them to 32 bits on each step.
        /// </summary>
        private Dictionary<long, long> parentCache;

        private const string WofStreamName = "WofCompressedData";
        private const uint ReparseTagMountPoint = 0xA0000003;
        private const uint ReparseTagSymlink = 0xA000000C;
        /// <summary>
        /// Compared with the tag of a reparse-point attribute; on a match, ParseAttribute reads the
        /// compression format that ReadNamedContent passes to the decompressor.
        /// </summary>
        private const uint ReparseTagWof = 0x80000017;

        /// <summary>
        /// Both events are raised only from Reset. FileFound fires once with the whole file list.
        /// Progress fires at start, roughly every 250 ms during the scan, and at finish, and a
        /// false return from it stops the scan early.
        /// </summary>
        public override event FileSystemBase.CompletedHandler FileFound;
        public override event FileSystemBase.ProgressHandler Progress;

        /// <summary>
        /// Returns the MFT record count, not a run length; Reset and WriteProperties use it as the
        /// number of records.
        /// </summary>
        public long GetMftRunLength()
        {
            return mftRecordCount;
        }

        private void SetMftRunLength(long count)
        {
            mftRecordCount = count;
        }

        /// <summary>
        /// Holds up to 1024 parsed entries keyed by record number. GetRecord returns a cached entry
        /// only when children are not requested, and each fresh parse replaces the stored entry.
        /// </summary>
        private LruCache<long, DiskEntry> recordCache = new LruCache<long, DiskEntry>(1024);

        /// <summary>
        /// Reads the boot sector, derives the sizes, then reads records 0 to 15 to locate the MFT.
        /// The steps must run in this order because each size is needed by the next step.
        /// </summary>
        public WofCompressedVolume(DiskStream disk, long offset) : base(disk, offset)
        {
            PartitionKind(ObriRa.PartitionType.NTFS);
            IsActive(true);

            // The count stays 0 unless the MFT record is found below, so Reset scans nothing on a
            // volume whose MFT could not be located.
            SetMftRunLength(0);

            // Every boot field comes from this one 4096-byte read at the partition start; i walks
            // through the buffer field by field.
            byte[] buffer = new byte[4096];
            int i = 0;

            disk.Seek(offset);
            disk.Read(buffer, 0, buffer.Length);

            // The first three bytes are skipped so that i lands on the 8-byte OEM id.
            i += 3;

            oemId = Encoding.ASCII.GetString(buffer, i, 8).Trim();
            i += 8;
            bytesPerSector = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            sectorsPerCluster = (int)buffer[i++];
            reservedSectors = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            fatCount = (int)buffer[i++];
            rootEntries = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            smallSectorCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            mediaDescriptor = (byte)buffer[i++];
            sectorsPerFat = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            sectorsPerTrack = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            headCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(buffer, i));
            i += 2;
            hiddenSectors = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, i));
            i += 4;
            largeSectorCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(buffer, i));
            i += 4;

            // A mismatch is only logged and the boot value is kept. The disk's sector size
            // replaces it only when the boot value is zero.
            if (bytesPerSector != disk.SectorSize())
            {
                Utilities.WriteLog(StringTable.SectorSizeMismatch() + bytesPerSector.ToString() + StringTable.DiskSectorSize() + disk.SectorSize().ToString());
            }
            if (bytesPerSector == 0)
            {
                bytesPerSector = (ushort)disk.SectorSize();
            }

            // Index receives the cluster size in bytes, for example 8 × 512 = 4096. This runs
            // after the zero fallback, so the size is never built from a zero sector size, and
            // before the ClustersToBytes calls below that depend on it.
            Index(sectorsPerCluster * bytesPerSector);

            // The drive number is followed by three skipped bytes, which puts i on the 64-bit
            // total sector count.
            driveNumber = (byte)buffer[i++];
            i += 3;

            totalSectors = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, i));
            i += 8;
            mftCluster = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, i));
            i += 8;
            mftMirrorCluster = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, i));
            i += 8;

            // A negative byte gives a size of 2 to the power of its negation, so -10 gives 1 << 10
            // = 1024 bytes. A positive byte counts clusters, so 1 with 4096-byte clusters gives
            // 4096 bytes.
            sbyte bytesPerFileRecordSegment = (sbyte)buffer[i++];
            if (bytesPerFileRecordSegment < 0)
            {
                recordSize = ((int)1 << -bytesPerFileRecordSegment);
            }
            else
            {
                recordSize = (int)ClustersToBytes(bytesPerFileRecordSegment);
            }

            i += 3;
            // Decoded the same way as the record size: -12 gives 4096 bytes, and 1 gives one
            // cluster.
            sbyte clustersPerIndexBlock = (sbyte)buffer[i++];
            if (clustersPerIndexBlock < 0)
            {
                indexBlockSize = ((int)1 << -clustersPerIndexBlock);
            }
            else
            {
                indexBlockSize = (int)ClustersToBytes(clustersPerIndexBlock);
            }
            i += 3;

            serialNumber = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(buffer, i));
            i += 8;

            // Records 0 to 15 are read while mftRuns is still empty, so CreateRecord lays them out
            // back to back from mftCluster. These entries also enter recordCache with those
            // positions.
            mftRuns = new List<ClusterRun>();
            for (long t_rec = 0; t_rec < 16; t_rec++)
            {
                DiskEntry t = GetRecord(t_rec, 0, false);   // master file table file record segment
                // The loop does not stop at a match: every record whose name matches and that has
                // runs resets the list and the count, so the last match wins.
                if (t.isValid && t.Name == StringTable.MftFileName() && t.Visible.Count > 0)
                {
                    // found the MFT - add its segments
                    mftRuns = new List<ClusterRun>();
                    List<ClusterRun> segments = t.Visible;
                    SetMftRunLength(0);
                    foreach (ClusterRun segment in segments)
                    {
                        // Each run adds its byte length divided by recordSize. For example, 64
                        // clusters of 4096 bytes with 1024-byte records add 256 records.
                        SetMftRunLength(GetMftRunLength() + ClustersToBytes(segment.Length) / recordSize);
                    }

                    mftRuns.AddRange(segments);
                }
            }

            // The caches start empty here and are filled only by Reset.
            nameCache = new Dictionary<long, string>();

            parentCache = new Dictionary<long, long>();
        }

        /// <summary>
        /// Total sectors times sector size; for example, 1,000,000 × 512 gives 512,000,000 bytes.
        /// </summary>
        public override long GetSize()
        {
            return totalSectors * bytesPerSector;
        }

        /// <summary>
        /// Writes the base properties first, then the boot values and the derived record count,
        /// record size and index block size.
        /// </summary>
        public override void WriteProperties(MetadataSink sink)
        {
            base.WriteProperties(sink);
            sink.Add3(StringTable.OemIdLabel(), oemId);
            sink.Add4(StringTable.BytesPerSectorLabel(), bytesPerSector, true);
            sink.Add4(StringTable.SectorsPerClusterLabel(), sectorsPerCluster, true);
            sink.Add4(StringTable.ReservedSectorsLabel(), reservedSectors, true);
            sink.Add4(StringTable.TotalSectorsLabel(), totalSectors, true);
            sink.Add4(StringTable.MftClusterLabel(), mftCluster, true);
            sink.Add4(StringTable.MftMirrorClusterLabel(), mftMirrorCluster, true);
            sink.Add4(StringTable.MftRecordCountLabel(), GetMftRunLength(), true);
            sink.Add4(StringTable.RecordSizeLabel(), recordSize, true);
            sink.Add4(StringTable.IndexBlockSizeLabel(), indexBlockSize, true);
            sink.Add4(StringTable.SerialNumberLabel(), serialNumber, true);
        }

        /// <summary>
        /// Writes record flags, attributes, the low 32 bits of the parent reference and the
        /// timestamps. It then writes each stream's size and the start and length of each of its
        /// runs, or the single run kept when ParseRecord collapsed the streams.
        /// </summary>
        public override void WriteFileProperties(Record record, MetadataSink sink)
        {
            DiskEntry entry = (DiskEntry)record;
            sink.Add4(StringTable.FlagsLabel(), (long)entry.flags, true);
            sink.Add4(StringTable.AttributesLabel(), (long)entry.fileAttributes, true);
            sink.Add4(StringTable.ParentReferenceLabel(), entry.parentReference & 0xFFFFFFFF, true);
            sink.Add3(StringTable.CreatedLabel(), entry.Created.ToString());
            sink.Add3(StringTable.ModifiedLabel(), entry.Modified.ToString());
            sink.Add3(StringTable.AccessedLabel(), entry.Accessed.ToString());
            sink.Add3(StringTable.RecordModifiedLabel(), Utilities.FromFileTimeToLocal(entry.recordModifiedTime).ToString());
            // attributesByName is null either when no stream was parsed or when ParseRecord
            // collapsed a single one-run stream into singleAttribute.
            if (entry.attributesByName != null)
            {
                foreach (string key in entry.attributesByName.Keys)
                {
                    DataStream stream = entry.attributesByName[key];
                    sink.Add4((key.Length > 0 ? StringTable.StreamNamePrefix() + key + StringTable.StreamNameSuffix() : StringTable.DefaultStreamLabel()) + StringTable.StreamSizeLabel(), stream.Size, true);
                    for (int i = 0; i < stream.Runs.Count; i++)
                    {
                        sink.Add4((key.Length > 0 ? StringTable.StreamNamePrefix() + key + StringTable.StreamNameSuffix() : StringTable.CachedText15()) + StringTable.RunStartLabel(), stream.Runs[i].Start, true);
                        sink.Add4((key.Length > 0 ? StringTable.StreamNamePrefix() + key + StringTable.StreamNameSuffix() : StringTable.CachedText15()) + StringTable.RunLengthLabel(), stream.Runs[i].Length, true);
                    }
                }
            }
            else if (entry.singleAttribute.HasValue)
            {
                sink.Add4(StringTable.RunStartLabel(), entry.singleAttribute.Value.Start, true);
                sink.Add4(StringTable.RunLengthLabel(), entry.singleAttribute.Value.Length, true);
            }
        }

        /// <summary>
        /// Turns a record number into a disk position by stepping through the MFT runs. For
        /// example, with 1024-byte records, 4096-byte clusters and runs of 2 and 3 clusters, record
        /// 10 passes run 0, which holds 8 records, and lands at byte 2 × 1024 = 2048 of run 1.
        /// </summary>
        private DiskEntry CreateRecord(long recordNumber)
        {
            int runIndex = -1;
            long remaining = recordNumber;
            long position;
            for (int i = 0; i < mftRuns.Count; i++)
            {
                // The test compares bytes, not record counts: the record fits when its byte offset
                // into this run is below the run's byte length.
                if (remaining * recordSize < ClustersToBytes(mftRuns[i].Length))
                {
                    runIndex = i;
                    break;
                }
                remaining -= ClustersToBytes(mftRuns[i].Length) / recordSize;
            }

            // When no run holds the record, or no runs are known yet, the position counts from
            // mftCluster using whatever remains after subtracting every run.
            position = ClusterToOffset((runIndex == -1) ? mftCluster : mftRuns[runIndex].Start);
            position += remaining * recordSize;

            return new DiskEntry(this, position, recordNumber);
        }

        /// <summary>
        /// Returns a parsed entry for a record number. A cached entry is returned only when
        /// children are not requested; a children request always builds and parses a fresh entry,
        /// so directory contents are read again each time.
        /// </summary>
        public DiskEntry GetRecord(long recordNumber, int depth = 0, bool loadChildren = false)
        {
            // check if file record exists in cache
            DiskEntry entry = recordCache.Get(recordNumber);
            if (entry != null && !loadChildren)
            {
                return entry;
            }

            entry = CreateRecord(recordNumber);
            // Giving the entry an empty list is what lets the ParseRecord call below see Count ==
            // 0 and parse the index.
            if (loadChildren && entry.Children == null)
            {
                entry.Children = new List<Record>();
            }

            // Children are parsed only when requested and the list is still empty. depth is passed
            // on so that attribute-list recursion stays bounded.
            ParseRecord(Disk(), entry, loadChildren && entry.Children != null && entry.Children.Count == 0, depth);
            recordCache.Put(recordNumber, entry);

            return entry;
        }

        /// <summary>
        /// Reads one record, checks its signature, applies the update-sequence fix-ups and walks
        /// the attributes from the first-attribute offset up to the used size. It then settles
        /// FileSize and collapses a single one-run stream into singleAttribute.
        /// </summary>
        private void ParseRecord(DiskStream disk, DiskEntry entry, bool loadChildren, int depth)
        {
            byte[] record = new byte[recordSize];
            int offset = 0;
            // Seek and Read share the stream position, so they run as one locked pair. Every
            // caller passes Disk(), the same object the other readers lock.
            lock (disk)
            {
                disk.Seek(entry.offset);
                disk.Read(record, offset, recordSize);
            }

            // A record whose first four bytes do not equal the expected signature constant is
            // marked invalid and left unparsed.
            if (Utilities.ToLittleEndian32(BitConverter.ToUInt32(record, offset)) != 0x454C4946)
            {
                entry.isValid = false;  // invalid record
                return;
            }

            // Only the update-sequence offset and count, the first-attribute offset, the flags and
            // the used size are kept; the other header fields are read and dropped to advance
            // offset.
            offset += 4;
            ushort updateSequenceOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;  // offset to update sequence
            int updateSequenceCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;  // count of update sequence array
            Utilities.ToLittleEndian64(BitConverter.ToUInt64(record, offset));
            offset += 8;  // log file sequence number
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;
            int firstAttributeOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;  // offset to first attribute
            entry.flags = Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;  // flags

            long usedSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(record, offset));
            offset += 4;
            Utilities.ToLittleEndian32(BitConverter.ToUInt32(record, offset));
            offset += 4;
            Utilities.ToLittleEndian64(BitConverter.ToUInt64(record, offset));
            offset += 8;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;
            Utilities.ToLittleEndian32(BitConverter.ToUInt32(record, offset));
            offset += 4;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(record, offset));
            offset += 2;

            ((Core.RecordBase)entry).Visible = (entry.flags & 1) == 0;
            // This flag is set on every record that passes the signature check. ReadNamedContent
            // uses it to tell whether the entry has already been parsed.
            entry.isCompressed = true;

            byte[] indexData, allocationData;

            // apply update sequence array fix-ups
            int sequenceStart = updateSequenceOffset + 2;	// skip first 2 bytes in update sequence
            // Each 512-byte sector's last two bytes are restored from the array, which begins two
            // bytes after updateSequenceOffset. For example, a 1024-byte record with a count of 3
            // restores bytes 510–511 and 1022–1023. The bounds keep both the sector end and the
            // source inside the record.
            for (int i = 0; i < updateSequenceCount - 1	// -1 because update sequence includes actual value, which is skipped
                && 512 * (i + 1) <= record.Length && sequenceStart + 1 < record.Length; i++)
            {
                record[512 * (i + 1) - 2] = record[sequenceStart++];	// update sequence array value 1
                record[512 * (i + 1) - 1] = record[sequenceStart++];	// update sequence array value 2
            }

            // Both buffers start null each parse. ParseAttribute fills them through ref only when
            // children are requested.
            indexData = null;
            allocationData = null;
            offset = firstAttributeOffset;
            // The loop ends at usedSize, or earlier when ParseAttribute returns a value below 1.
            while (offset < usedSize)
            {
                int count = ParseAttribute(entry, record, offset, loadChildren, depth, ref indexData, ref allocationData);
                if (count < 1)
                {
                    break;	// could not parse attribute - exit loop
                }

                offset += count;
            }

            // Children are built only when an index root was seen; allocationData may still be
            // null, in which case sub-nodes are skipped.
            if (loadChildren && indexData != null)
            {
                ParseIndexEntries(entry, indexData, 0, allocationData);
            }

            // When no size was found, the size is taken as the total run length of the stream
            // keyed by CachedText15, or else of the first stream.
            if (entry.FileSize == 0 && entry.attributesByName != null)
            {
                // use the unnamed stream if it exists, otherwise the first one
                List<ClusterRun> runs = null;
                if (entry.attributesByName.ContainsKey(StringTable.CachedText15()))
                {
                    runs = entry.attributesByName[StringTable.CachedText15()].Runs;
                }
                else
                {
                    foreach (DataStream streamItem in entry.attributesByName.Values)
                    {
                        runs = streamItem.Runs;
                        break;
                    }
                }
                if (runs != null)
                {
                    entry.FileSize = GetRunsLength(runs);
                }
            }
            else if (entry.FileSize > 0 && entry.attributesByName == null)
            {
                // A record that claims a size but has no data streams is marked invalid.
                entry.isValid = false;
            }

            // An entry with exactly one stream made of exactly one run keeps that run in
            // singleAttribute and drops the dictionary. Later code that checks attributesByName
            // therefore treats such an entry as having no named streams.
            if (entry.attributesByName != null && entry.attributesByName.Count == 1)
            {
                // file has only a single stream
                List<ClusterRun> runs = null;
                foreach (DataStream streamItem in entry.attributesByName.Values)
                {
                    runs = streamItem.Runs;
                    break;
                }
                if (runs != null && runs.Count == 1)
                {
                    entry.singleAttribute = new ClusterRun?(runs[0]);
                    entry.attributesByName = null;
                }
            }
        }

        /// <summary>
        /// Handles one attribute at offset and returns the value ParseRecord adds to its offset; -1
        /// stops the loop. Each attribute type writes its own fields of entry, and index data
        /// reaches ParseRecord through the two ref arrays.
        /// </summary>
        private int ParseAttribute(DiskEntry entry, byte[] record, int offset, bool loadChildren, int depth, ref byte[] indexData, ref byte[] allocationData)
        {
            FileRecord2 header = null;
            try
            {
                // Any exception from the header constructor leaves header null, which turns into
                // the -1 result.
                header = new FileRecord2(record, offset);
            }
            catch
            {
            }

            if (header == null || !header.isValid)
            {
                return -1;  // return impossibly small length causing quit of loop
            }

            if (header.recordKind == AttributeType.FileName)
            {
                // Nonresident attribute data is read up to 0x1000000 bytes; resident data is
                // returned whole.
                byte[] data = ReadAttributeData(header, 0x1000000);

                ParseFileName(entry, data, 0);
            }
            else if (header.recordKind == AttributeType.StandardInformation)
            {
                // The layout read here is four 64-bit file times at bytes 0, 8, 16 and 24, then
                // 32-bit attributes at byte 32. The third time is stored raw, and the others are
                // converted to local time.
                byte[] data = ReadAttributeData(header, 0x1000000);

                int t = 0;
                long created = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                t += 8;
                long modified = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                t += 8;
                entry.recordModifiedTime = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                t += 8;
                long accessed = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                t += 8;
                entry.Created = Utilities.FromFileTimeToLocal(created);
                entry.Modified = Utilities.FromFileTimeToLocal(modified);
                entry.Accessed = Utilities.FromFileTimeToLocal(accessed);
                entry.fileAttributes = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;
            }
            else if (header.recordKind == AttributeType.Data)
            {
                // Data attributes are merged by name, so fragments of the same stream found in one
                // record append their runs to one DataStream. Size is taken from the first
                // fragment seen.
                DataStream stream;
                if (header.dataRuns != null)
                {
                    if (entry.attributesByName == null)
                    {
                        entry.attributesByName = new Dictionary<string, DataStream>();
                    }
                    if (!entry.attributesByName.ContainsKey(header.name))
                    {
                        stream = new DataStream();
                        stream.Runs = new List<ClusterRun>();
                        stream.Size = header.dataLength;
                        entry.attributesByName.Add(header.name, stream);
                    }
                    entry.attributesByName[header.name].Runs.AddRange(header.dataRuns);
                }
                if (header.residentData != null)
                {
                    if (entry.attributesByName == null)
                    {
                        entry.attributesByName = new Dictionary<string, DataStream>();
                    }
                    if (!entry.attributesByName.ContainsKey(header.name))
                    {
                        stream = new DataStream();
                        stream.Runs = new List<ClusterRun>();
                        stream.Size = header.dataLength;
                        entry.attributesByName.Add(header.name, stream);
                    }
                    // A resident stream becomes a run marked IsResident whose Length counts bytes
                    // and whose Start is an absolute disk position. CopyRuns seeks straight to
                    // that position.
                    ClusterRun run = new ClusterRun();
                    run.IsResident = true;
                    run.Length = header.residentData.Length;
                    run.Start = header.dataOffset + entry.offset;
                    entry.attributesByName[header.name].Runs.Add(run);
                }
                // The unnamed stream's clusterSize, truncated to a byte, becomes maxDepth.
                // ReadNamedContent uses it as the cluster count of a compression unit.
                if (header.name != null && header.name.Length == 0)
                {
                    entry.maxDepth = (byte)header.clusterSize;
                }
                // Only the unnamed stream sets FileSize, and a later fragment with a nonzero
                // length overwrites it.
                if (header.dataLength > 0 && header.name.Length == 0)
                {
                    entry.FileSize = header.dataLength;
                }
            }
            else if (header.recordKind == AttributeType.VolumeName)
            {
                byte[] data = ReadAttributeData(header, 0x1000000);
                // The volume name is UTF-16 text; it sets the volume's own Label and is cut at the
                // first null character.
                Label = Encoding.Unicode.GetString(data);
                int end = Label.IndexOf('\0');
                if (end >= 0)
                {
                    Label = Label.Substring(0, end);
                }
            }
            else if (loadChildren && header.recordKind == AttributeType.IndexRoot)
            {
                // The first 16 bytes of the root header are skipped. indexData starts at the index
                // header, so offsets inside it are relative to the index header, as
                // ParseIndexEntries expects.
                byte[] data = ReadAttributeData(header, 0x1000000);

                int t = 0;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // attribute type
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // collation rule
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // index block size
                t += 1;  // clusters per index block
                t += 3;

                int headerStart = t;
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // offset to first index entry
                Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // bytes used by index entries
                uint allocatedSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // bytes allocated for index entries
                t += 1;  // flags
                t += 3;

                // The copy is clamped to the bytes actually present: with 200 bytes of data and
                // headerStart 16, an allocatedSize of 500 becomes 184.
                if (allocatedSize > (uint)(data.Length - headerStart))
                {
                    allocatedSize = (uint)(data.Length - headerStart);
                }

                indexData = new byte[(int)allocatedSize];
                Array.Copy(data, (long)headerStart, indexData, 0L, (long)allocatedSize);
            }
            else if (loadChildren && header.recordKind == AttributeType.IndexAllocation)
            {
                // The allocation runs are recorded as a stream under the attribute's name, and all
                // their bytes, up to 0x10000000, are read into allocationData for sub-node
                // lookups.
                if (entry.attributesByName == null)
                {
                    entry.attributesByName = new Dictionary<string, DataStream>();
                }
                if (!entry.attributesByName.ContainsKey(header.name))
                {
                    DataStream stream = new DataStream();
                    stream.Runs = new List<ClusterRun>();
                    stream.Size = header.dataLength;
                    entry.attributesByName.Add(header.name, stream);
                }
                entry.attributesByName[header.name].Runs.AddRange(header.dataRuns);
                using (MemoryStream u = new MemoryStream())
                {
                    ReadRuns(header.dataRuns, 0x10000000, u);
                    allocationData = u.ToArray();
                }
            }
            else if (header.recordKind == AttributeType.ReparsePoint)
            {
                // Reparse data is read up to 0x100000 bytes. Only the tag is kept from the 8-byte
                // header.
                byte[] data = ReadAttributeData(header, 0x100000);

                int t = 0;
                uint reparseTag = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                t += 4;  // reparse tag
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, t));
                t += 2;  // data length
                t += 2;

                // For the WOF tag, with at least 16 payload bytes, the fourth 32-bit payload
                // value, truncated to a byte, becomes the compression format.
                if (reparseTag != ReparseTagSymlink && reparseTag == ReparseTagWof && data.Length >= t + 16)
                {
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                    t += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                    t += 4;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                    t += 4;
                    entry.compressionFormat = (byte)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                    t += 4;  // compression algorithm
                }
            }
            else if (header.recordKind == AttributeType.AttributeList)
            {
                // Walks attribute-list entries and pulls in attributes stored in other records.
                // Data streams are merged into this entry, and index data is taken from the other
                // record when children are requested.
                byte[] data = ReadAttributeData(header, 0x1000000);

                int t = 0;
                while (t < data.Length)
                {
                    int start = t;

                    // Each entry holds a 32-bit type, a 16-bit length, a name length, a name
                    // offset byte, a 64-bit starting VCN, a 64-bit reference and a 16-bit id,
                    // followed by the name.
                    AttributeType type = (AttributeType)(int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, t));
                    t += 4;  // attribute type
                    int entryLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, t));
                    t += 2;  // entry length

                    // A zero length would never advance t, so it ends the walk.
                    if (entryLength < 1)
                    {
                        break;
                    }

                    int nameLength = data[t++];  // name length
                    t += 1;  // name offset

                    Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                    t += 8;  // starting virtual cluster number
                    long reference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, t));
                    t += 8;  // file reference
                    // Only the low 48 bits are kept as the record number; the upper bits of the
                    // reference are dropped.
                    reference &= 0xFFFFFFFFFFFF;
                    Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, t));
                    t += 2;  // attribute id

                    string name = StringTable.CachedText15();
                    // The walk ends when the name would run past the data.
                    if (t + nameLength * 2 > data.Length)
                    {
                        // not enough bytes remaining to read
                        break;
                    }
                    if (nameLength > 0)
                    {
                        // 2 bytes per unicode character
                        name = Encoding.Unicode.GetString(data, t, nameLength * 2);
                        t += nameLength * 2;
                    }

                    // The next entry is found from the stated entry length, not from the bytes
                    // consumed, so padding and the name-offset byte are never used.
                    t = start + entryLength;

                    // Entries that point back at this record are skipped, and depth below 8 limits
                    // how far chains of other records are followed.
                    if (reference != entry.recordNumber && depth < 8)
                    {
                        if (type == AttributeType.Data)
                        {
                            DiskEntry child = GetRecord(reference, depth + 1, false);
                            // The other record's size is used only when this entry has none yet.
                            if (entry.FileSize == 0 && child.FileSize > 0)
                            {
                                entry.FileSize = child.FileSize;
                            }
                            // The other record's stream is taken when its name matches. When
                            // ParseRecord collapsed that record to one run, the run is appended
                            // under this name instead.
                            if (child.attributesByName != null && child.attributesByName.ContainsKey(name))
                            {
                                if (entry.attributesByName == null)
                                {
                                    entry.attributesByName = new Dictionary<string, DataStream>();
                                }

                                if (!entry.attributesByName.ContainsKey(name))
                                {
                                    entry.attributesByName.Add(name, child.attributesByName[name]);
                                }
                                else
                                {
                                    entry.attributesByName[name].Runs.AddRange(child.attributesByName[name].Runs);
                                }
                            }
                            else if (child.singleAttribute.HasValue)
                            {
                                if (entry.attributesByName == null)
                                {
                                    entry.attributesByName = new Dictionary<string, DataStream>();
                                }

                                if (!entry.attributesByName.ContainsKey(name))
                                {
                                    DataStream newItem = new DataStream();
                                    newItem.Runs = new List<ClusterRun>();
                                    newItem.Size = child.FileSize;
                                    entry.attributesByName.Add(name, newItem);
                                }

                                entry.attributesByName[name].Runs.Add(child.singleAttribute.Value);
                            }
                        }
                        else if (type == AttributeType.IndexRoot & loadChildren)
                        {
                            // The other record is parsed with children, and its child list
                            // replaces this entry's list.
                            DiskEntry child = GetRecord(reference, depth + 1, true);
                            if (child.Children != null)
                            {
                                entry.Children = child.Children;
                            }
                        }
                        else if (type == AttributeType.IndexAllocation & loadChildren)
                        {
                            using (MemoryStream u = new MemoryStream())
                            {
                                // The other record's stream with this name is read into
                                // allocationData, which ParseRecord then uses for sub-nodes.
                                DiskEntry child = GetRecord(reference, depth + 1, true);

                                if (child.attributesByName != null && child.attributesByName.ContainsKey(name))
                                {
                                    ReadRuns(child.attributesByName[name].Runs, 0x10000000, u);
                                    allocationData = u.ToArray();
                                }
                            }
                        }
                    }
                }
            }
            // ParseRecord adds this value to its offset to reach the next attribute.
            return (int)header.recordNumber;
        }

        /// <summary>
        /// Reads a file-name attribute body: the parent reference, four file times, the sizes, the
        /// flags and the UTF-16 name. Size and attributes are filled only when still unset, and the
        /// name is replaced only under the namespace rule below.
        /// </summary>
        private void ParseFileName(DiskEntry entry, byte[] data, int offset)
        {
            int U = offset;
            entry.parentReference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;  // file reference to parent
            long ctime = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;  // creation time
            long mtime = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;  // modification time
            entry.recordModifiedTime = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;  // record modification time
            long atime = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;  // last access time
            entry.Created = Utilities.FromFileTimeToLocal(ctime);
            entry.Modified = Utilities.FromFileTimeToLocal(mtime);
            entry.Accessed = Utilities.FromFileTimeToLocal(atime);

            Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            U += 8;   // allocated size

            // A size set earlier, from a data attribute or another name attribute, is not
            // overwritten.
            if (entry.FileSize == 0)
            {
                entry.FileSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, U));
            }

            U += 8;    // real size

            // Attributes already read from standard information are kept; this value fills them
            // only when zero.
            if (entry.fileAttributes == 0)
            {
                entry.fileAttributes = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, U));
            }

            U += 4;    // flags

            Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, U));
            U += 4;
            // The name length counts UTF-16 characters, so 2 × nameLength bytes are decoded.
            byte nameLength = data[U++];    // length of filename
            byte nameSpace = data[U++];     // filename namespace
            string fileName = Encoding.Unicode.GetString(data, U, 2 * nameLength);

            int ap = fileName.IndexOf('\0');
            if (ap >= 0)
            {
                // string may contain null terminator
                fileName = fileName.Substring(0, ap);
            }

            // A name is taken when none is set, when the stored namespace is 2, or when this
            // name's namespace is 1. A namespace-1 name therefore always replaces the current one,
            // and a namespace-2 name is replaced by any later name.
            if (entry.Name == null || entry.Name.Length == 0 || entry.version == 2 || nameSpace == 1/* win32 namespace */)
            {
                entry.version = nameSpace;
                entry.Name = fileName;
            }
        }

        /// <summary>
        /// Copies at most maxLength bytes of the runs to output, where 0 means no limit. The copy
        /// runs under the disk lock so that no other reader moves the stream position in between.
        /// </summary>
        private void ReadRuns(List<ClusterRun> runs, ulong maxLength, Stream output)
        {
            long length = GetRunsLength(runs);

            if (maxLength > 0 && length > (long)maxLength)
            {
                length = (long)maxLength;
            }
            lock (Disk())
            {
                CopyRuns(runs, output, length);
            }

            output.Flush();
        }

        /// <summary>
        /// Returns resident bytes as they are. Otherwise it copies the runs, capped at maxLength,
        /// into memory under the disk lock.
        /// </summary>
        private byte[] ReadAttributeData(FileRecord2 header, long maxLength)
        {
            if (header.residentData != null)
            {
                // the data is stored with the mft record
                return header.residentData;
            }

            long length = GetRunsLength(header.dataRuns);
            if (maxLength > 0 && length > maxLength)
            {
                length = maxLength;
            }

            using (MemoryStream j3 = new MemoryStream())
            {
                lock (Disk())
                {
                    CopyRuns(header.dataRuns, j3, length);
                }
                j3.Flush();

                return j3.ToArray();
            }
        }

        /// <summary>
        /// Walks the index entries that start at data[index], where index points at an index
        /// header. Each entry with a file-name key above record 16 becomes a child of entry, and
        /// each sub-node pointer recurses into the matching index block in allocationData.
        /// </summary>
        private void ParseIndexEntries(DiskEntry entry, byte[] data, int index, byte[] allocationData)
        {
            int V = index;
            long firstEntryOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, V));
            V += 4;
            Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, V));
            V += 4;
            Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, V));
            V += 4;
            V += 1;

            // The first-entry offset is relative to the index header, so V jumps from index, not
            // from the fields just read.
            V = index + (int)firstEntryOffset;

            int ct = 0;
            // At most 1,000,000 entries are visited per node, so a last-entry flag that never
            // appears cannot loop forever.
            while (ct++ < 1000000)
            {
                long reference = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, V));
                V += 8;  // MFT file reference
                reference &= 0xFFFFFFFFFFFF;
                Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, V));
                V += 2;  // entry length
                int keyLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, V));
                V += 2;  // key length
                // Bit 0 marks a sub-node pointer at the end of the entry, and bit 1 marks the
                // node's closing entry, which carries no key here.
                byte entryFlags = data[V++];
                V += 3;
                bool hasSubNode = (entryFlags & 1) != 0;
                bool isLast = (entryFlags & 2) != 0;

                if (!isLast)
                {
                    // Keys of 64 bytes or less, and records 0 to 16, are skipped but still stepped
                    // over.
                    if (keyLength > 64 && reference > 16)
                    {
                        DiskEntry child = CreateRecord(reference);
                        // The child is built from the key's file-name data alone; its record is
                        // not read from disk here.
                        ParseFileName(child, data, V);
                        if (entry.Children == null)
                        {
                            entry.Children = new List<Record>();
                        }

                        // A record listed twice keeps the copy whose namespace is 1. Any other
                        // copy is replaced by the newer entry.
                        Record existing = entry.Children.Find(delegate (Record item)
                        {
                            return ((DiskEntry)item).recordNumber == child.recordNumber;
                        });
                        if (existing == null)
                        {
                            // file not in list, add it
                            entry.Children.Add(child);
                        }
                        else if (((DiskEntry)existing).version != 1)
                        {
                            // replace entry with win32 (long) namespace
                            entry.Children.Remove(existing);
                            entry.Children.Add(child);
                        }
                    }

                    // The key is padded to 8 bytes: a 70-byte key moves V by 70 + 2 = 72.
                    V += keyLength;
                    if (keyLength % 8 > 0)
                    {
                        // align to an 8-byte boundary
                        V += 8 - (keyLength % 8);
                    }
                }

                if (hasSubNode)
                {
                    long vcn = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, V));
                    V += 8;  // VCN of the sub-node

                    // VCNs count clusters, or 512-byte units when an index block is smaller than a
                    // cluster.
                    int blockStart = (int)((indexBlockSize < Index() ? 512 : Index()) * vcn);
                    int position = blockStart;
                    // With 4096-byte index blocks and clusters, VCN 2 gives offset 8192. The block
                    // is used only when its offset lies inside allocationData and it starts with
                    // the index block signature.
                    if (allocationData != null && position >= 0 && position <= allocationData.Length - 4)
                    {
                        string signature = Encoding.ASCII.GetString(allocationData, position, 4);
                        position += 4;
                        if (signature.Equals(StringTable.IndexBlockSignature()))
                        {
                            // The block header holds the fix-up offset and count, two 64-bit
                            // values that are skipped, and then the index header at byte 24, where
                            // position ends up.
                            int fixupOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(allocationData, position));
                            position += 2;
                            int fixupCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(allocationData, position));
                            position += 2;
                            Utilities.ToLittleEndian64(BitConverter.ToUInt64(allocationData, position));
                            position += 8;
                            Utilities.ToLittleEndian64(BitConverter.ToUInt64(allocationData, position));
                            position += 8;

                            // The same per-512-byte fix-up as in ParseRecord, applied in place to
                            // allocationData and measured from the block start. The bounds keep
                            // both sides inside the array.
                            int source = blockStart + fixupOffset + 2;
                            for (int fc = 0; fc < fixupCount - 1
                                && blockStart + 512 * (fc + 1) <= allocationData.Length
                                && source >= 0 && source + 1 < allocationData.Length; fc++)
                            {	// -1 because update sequence includes actual value, which is skipped
                                allocationData[blockStart + 512 * (fc + 1) - 2] = allocationData[source++];    // update sequence array value 1
                                allocationData[blockStart + 512 * (fc + 1) - 1] = allocationData[source++];    // update sequence array value 2
                            }

                            // The recursion starts at the block's index header, so nested blocks
                            // are walked the same way.
                            ParseIndexEntries(entry, allocationData, position, allocationData);
                        }
                    }
                }

                // The closing entry is handled for its sub-node before the loop ends.
                if (isLast)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Partition offset plus cluster times cluster size; for example, 1,048,576 + 10 × 8 × 512
        /// = 1,089,536.
        /// </summary>
        private long ClusterToOffset(long cluster)
        {
            return Offset() + cluster * sectorsPerCluster * bytesPerSector;
        }

        /// <summary>
        /// Multiplies by Index(), which the constructor set from the sector and cluster values.
        /// </summary>
        private long ClustersToBytes(long clusters)
        {
            return clusters * Index();
        }

        /// <summary>
        /// Writes a record's content to output. It picks the WOF stream, the named stream, the
        /// first stream or the single collapsed run, clamps the length to the file size and
        /// maxLength, and then decompresses, unpacks compression units or copies the runs directly.
        /// </summary>
        public void ReadNamedContent(Record record, Stream output, ulong maxLength, string streamName)
        {
            DiskEntry entry = (DiskEntry)record;

            // need entire directory structure parsed in order to copy file
            if (!entry.isCompressed)
            {
                // Entries not yet parsed are read in full, children included, so that the stream
                // dictionary and the size are available.
                ParseRecord(Disk(), entry, true, 0);
            }

            List<ClusterRun> runs = null;
            bool isWofCompressed = false;
            long length = 0;
            if (entry.attributesByName != null)
            {
                // The compressed stream is chosen only when the record has more than one stream,
                // includes CompressedStreamName and has a format from 0 to 3. Its stored size
                // becomes the copy length.
                if (entry.attributesByName.Count > 1 && entry.attributesByName.ContainsKey(StringTable.CompressedStreamName())
                    && entry.compressionFormat >= 0 && entry.compressionFormat <= 3)
                {
                    // file is stored compressed
                    runs = entry.attributesByName[StringTable.CompressedStreamName()].Runs;
                    length = entry.attributesByName[StringTable.CompressedStreamName()].Size;
                    isWofCompressed = true;
                }
                else if (entry.attributesByName.ContainsKey(streamName))
                {
                    runs = entry.attributesByName[streamName].Runs;
                }
                else
                {
                    // take the first one in the dictionary
                    foreach (DataStream streamItem in entry.attributesByName.Values)
                    {
                        runs = streamItem.Runs;
                        break;
                    }
                }
            }
            else
            {
                // An entry whose streams were collapsed or never found falls back to its Visible
                // run list.
                runs = entry.Visible;
            }

            if (runs == null)
            {
                return;
            }

            // Without a stored size, the length is the total of the runs.
            if (length == 0)
            {
                length = GetRunsLength(runs);
            }

            if (length > entry.FileSize)
            {
                length = entry.FileSize;
            }
            if (maxLength > 0 && length > (long)maxLength)
            {
                length = (long)maxLength;
            }

            lock (Disk())
            {
                // The compressed bytes are copied to memory first, then decompressed to output
                // with the file size and the window chosen by compressionFormat. Any exception is
                // logged, and output keeps whatever was already written.
                if (isWofCompressed)
                {
                    try
                    {
                        using (MemoryStream compressed = new MemoryStream())
                        {
                            CopyRuns(runs, compressed, length);
                            compressed.Seek(0, SeekOrigin.Begin);
                            using (CabDecompressor decompressor = new CabDecompressor(compressed, entry.FileSize, (CabDecompressor.WindowSize)entry.compressionFormat))
                            {
                                decompressor.CopyTo(output, (long)maxLength);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.LogException(ex);
                    }
                }
                else if ((entry.fileAttributes & 0x800) != 0 && entry.maxDepth > 0)
                {
                    // file is compressed in units of maxDepth clusters
                    byte[] unitBuffer = new byte[ClustersToBytes(entry.maxDepth + 1)];
                    // unitBuffer, allocated just above at maxDepth + 1 clusters, collects one
                    // unit's clusters; unpacked receives expanded bytes and serves as a zero
                    // buffer. A unit filled entirely from allocated clusters is written raw. A
                    // unit cut short by a sparse run is treated as compressed and unpacked.
                    byte[] unpacked = new byte[unitBuffer.Length];
                    int clusters = 0;

                    for (int e = 0; e < runs.Count; e++)
                    {
                        if (runs[e].Start == -1)
                        {
                            // sparse segment
                            int written = 0;

                            // The pending clusters form one compressed unit; the unpacker reports
                            // through written how many bytes it produced.
                            if (clusters > 0)
                            {
                                // finish the pending compression unit
                                LzssUnpacker.Unpack(unitBuffer, (int)ClustersToBytes(clusters), unpacked, ref written);

                                if (written > length)
                                {
                                    written = (int)length;
                                }
                                output.Write(unpacked, 0, written);
                                length -= written;

                                if (length <= 0)
                                {
                                    break;
                                }
                            }

                            // The sparse clusters that pad the pending unit up to maxDepth are not
                            // output. For example, with maxDepth 16 and 5 pending clusters, a
                            // 27-cluster sparse run yields 27 − 11 = 16 zero clusters. With
                            // nothing pending, (16 − 0) % 16 = 0, so every sparse cluster is
                            // zero-filled.
                            int zeroClusters = (int)runs[e].Length - (entry.maxDepth - clusters) % entry.maxDepth;
                            clusters = 0;
                            if (zeroClusters <= 0)
                            {
                                continue;
                            }

                            // Clearing is needed because unpacked may still hold the last unit's
                            // bytes; each zero cluster is written from it, clamped to the
                            // remaining length.
                            Array.Clear(unpacked, 0, unpacked.Length);
                            written = (int)ClustersToBytes(1);
                            for (int z = 0; z < zeroClusters; z++)
                            {
                                if (written > length)
                                {
                                    written = (int)length;
                                }

                                output.Write(unpacked, 0, written);
                                length -= written;

                                if (length <= 0)
                                {
                                    break;
                                }
                            }

                            if (length > 0)
                            {
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // Allocated clusters are read one at a time after a single seek, so each
                        // read continues where the last one ended.
                        int count = (int)runs[e].Length;
                        long clusterBytes = ClustersToBytes(1);

                        long position = ClusterToOffset(runs[e].Start);

                        Disk().Seek(position);

                        for (int c = 0; c < count; c++)
                        {
                            Disk().Read(unitBuffer, (int)ClustersToBytes(clusters), (int)clusterBytes);
                            clusters++;
                            // Once maxDepth clusters are collected, the unit is written as it is
                            // and clusters restarts at 0.
                            if (clusters >= entry.maxDepth)
                            {
                                int amount = (int)ClustersToBytes(clusters);
                                if (amount > length)
                                {
                                    amount = (int)length;
                                }
                                output.Write(unitBuffer, 0, amount);
                                clusters = 0;
                                length -= amount;
                                if (length <= 0)
                                {
                                    break;
                                }
                            }
                        }
                        if (length <= 0)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Data that is neither WOF-compressed nor unit-compressed is copied run by
                    // run.
                    CopyRuns(runs, output, length);
                }
            }
            output.Flush();
        }

        /// <summary>
        /// Resident runs count bytes and all other runs count clusters. For example, one resident
        /// run of 200 bytes plus 3 clusters of 4096 bytes gives 12,488.
        /// </summary>
        private long GetRunsLength(List<ClusterRun> runs)
        {
            long K = 0;
            foreach (ClusterRun run in runs)
            {
                K += (run.IsResident ? run.Length : ClustersToBytes(run.Length));
            }
            return K;
        }

        /// <summary>
        /// Copies runs in order until length bytes are written. Sparse runs, those with Start -1,
        /// write zeros, and resident runs copy Length bytes from their absolute position. For
        /// example, runs of 3 and 2 clusters of 4096 bytes with a length of 10,000 write 10,000
        /// bytes from the first run and stop.
        /// </summary>
        private void CopyRuns(List<ClusterRun> runs, Stream output, long length)
        {
            long count;
            long remaining = length;

            for (int i = 0; i < runs.Count; i++)
            {
                if (!runs[i].IsResident)
                {
                    // A nonresident run is cut to the remaining length; resident runs below copy
                    // their full Length.
                    count = ClustersToBytes(runs[i].Length);
                    if (count > remaining)
                    {
                        count = remaining;
                    }

                    // sparse segment
                    if (runs[i].Start == -1)
                    {
                        // Zeros are written in cluster-sized chunks, and the last chunk is
                        // shortened to fit count.
                        byte[] zeros = new byte[ClustersToBytes(1)];
                        for (long j = 0; j < count; j += zeros.Length)
                        {
                            output.Write(zeros, 0, (int)Math.Min(zeros.Length, count - j));
                        }
                    }
                    else
                    {
                        long position = ClusterToOffset(runs[i].Start);

                        // seek to the start of the data
                        Disk().Seek(position);

                        // copy the data
                        Disk().CopyTo(output, count);
                    }
                }
                else
                {
                    count = runs[i].Length;

                    // seek to the start of the data
                    Disk().Seek(runs[i].Start);

                    // copy the data
                    Disk().CopyTo(output, count);
                }

                // The loop stops once remaining reaches 0 or below.
                remaining -= count;
                if (remaining <= 0)
                {
                    break;
                }
            }
        }

        public override void Extract(Record record, Stream output, ulong maxLength)
        {
            // Extraction always asks for the stream named by CachedText15, so the other branches
            // in ReadNamedContent apply only when that name is missing.
            ReadNamedContent(record, output, maxLength, StringTable.CachedText15());
        }

        public override string Describe(Record record)
        {
            DiskEntry entry = (DiskEntry)record;
            // The built path is stored in the entry's Label, so later calls return it without
            // walking the caches again.
            if (entry.Label.Length == 0)
            {
                entry.Label = BuildPath(entry);
            }
            return entry.Label;
        }

        /// <summary>
        /// Determines the directory path of the file record.
        /// </summary>
        private string BuildPath(DiskEntry entry)
        {
            // Prepends cached names while walking parent references, masked to 32 bits, for at
            // most 24 levels. The walk stops on reaching record 5, on a parent missing from
            // nameCache, or on a record that is its own parent.
            string path = StringTable.CachedText15();
            long parent = entry.parentReference;
            long next;
            bool reachedRoot = false;
            for (int x = 0; x < 24; x++)
            {
                parent &= 0xFFFFFFFF;
                if (parent == 5)
                {
                    reachedRoot = true;
                    break;
                }

                if (!nameCache.ContainsKey(parent))
                {
                    break;
                }
                path = nameCache[parent] + Utilities.PathSeparator.ToString() + path;
                // parentCache always holds a key whenever nameCache does, since Reset adds both
                // together.
                next = parentCache[parent];
                if (next == parent)
                {
                    break;
                }
                parent = next;
            }

            // A path that never reached record 5 is placed under OrphanFolderName. The result
            // always begins with a separator.
            if (!reachedRoot)
            {
                path = StringTable.OrphanFolderName() + Utilities.PathSeparator.ToString() + path;
            }

            return Utilities.PathSeparator.ToString() + path;
        }

        public override long GetFileOffset(Record record)
        {
            DiskEntry entry = (DiskEntry)record;

            // The start of the compressed stream takes precedence. Otherwise the first run's disk
            // position is used, taken directly for a resident run, and the record's own position
            // is the fallback.
            if (entry.attributesByName != null && entry.attributesByName.ContainsKey(StringTable.CompressedStreamName())
                && entry.attributesByName[StringTable.CompressedStreamName()].Runs.Count > 0)
            {
                return ClusterToOffset(entry.attributesByName[StringTable.CompressedStreamName()].Runs[0].Start);
            }

            if (entry.Visible.Count > 0)
            {
                if (!entry.Visible[0].IsResident)
                {
                    return ClusterToOffset(entry.Visible[0].Start);
                }
                return entry.Visible[0].Start;
            }
            return entry.offset;
        }

        /// <summary>
        /// True when the Visible list holds more than one run.
        /// </summary>
        public override bool SupportsFile(Record record)
        {
            // more than one data run
            return ((DiskEntry)record).Visible.Count > 1;
        }

        public override bool Accepts(Record record)
        {
            // Records with flag bit 0x2 or attribute bit 0x10000000 set return true. Reset sends
            // these to the path caches rather than the file list.
            return (((DiskEntry)record).flags & 0x2) != 0 || (((DiskEntry)record).fileAttributes & 0x10000000) != 0;
        }

        public override void OnFileFound(Record record)
        {
            // Reparses the record and loads children only when none are loaded yet.
            ParseRecord(Disk(), (DiskEntry)record, (record.Children == null || record.Children.Count == 0), 0);
        }

        public override List<Record> ListFiles()
        {
            // The listing is the children of record 5, read fresh with its index each time.
            return GetRecord(5, 0, true).Children;
        }

        /// <summary>
        /// Parses the entire MFT looking for file record segments.
        /// </summary>
        public override void Reset()
        {
            // Clears the caches and the file list, then parses records from 16 up to the MFT
            // count. Records that Accepts approves go to the path caches, and named others go to
            // the file list. Finally, files with the two configured prefixes are paired so that a
            // stored path can be assigned. A false return from Progress during the scan returns
            // early without raising FileFound or Finished.
            Progress(StringTable.CachedText15(), 0.0, ProgressStage.Started);

            try
            {
                nameCache.Clear();
                parentCache.Clear();
                ClearFiles();

                List<DiskEntry> prefixedFiles = new List<DiskEntry>();
                List<DiskEntry> orphanFiles = new List<DiskEntry>();

                long lastUpdate = Environment.TickCount;

                for (long recordNumber = 16; recordNumber < GetMftRunLength(); recordNumber++)
                {
                    DiskEntry t = null;
                    try
                    {
                        // Each record's failure is logged, and the record is skipped rather than
                        // ending the scan.
                        t = GetRecord(recordNumber, 0, false);
                    }
                    catch (Exception ex)
                    {
                        Utilities.LogException(ex);
                    }

                    if (t == null || !t.isValid)
                    {
                        continue;
                    }

                    if (Accepts(t))
                    {
                        // Only the first name seen for a key is kept, and names equal to
                        // CachedText169 are left out.
                        if (t.Name.Length > 0 && t.Name != StringTable.CachedText169() && !nameCache.ContainsKey(recordNumber & 0xFFFFFFFF))
                        {
                            nameCache.Add(recordNumber & 0xFFFFFFFF, t.Name);

                            // store the parent directory too (used in BuildPath)
                            parentCache.Add(recordNumber & 0xFFFFFFFF, t.parentReference);
                        }
                    }
                    else if (t.Name != StringTable.CachedText15())
                    {
                        AddMatchingFile(t);
                    }

                    // Entries with either prefix are hidden and collected. Names containing
                    // ExcludedNamePart are left as they are.
                    if (t.Name.StartsWith(StringTable.TempFilePrefix()) && !t.Name.Contains(StringTable.ExcludedNamePart()))
                    {
                        t.Hidden = true;
                        prefixedFiles.Add(t);
                    }
                    else if (t.Name.StartsWith(StringTable.OwnerFilePrefix()) && !t.Name.Contains(StringTable.ExcludedNamePart()))
                    {
                        t.Hidden = true;
                        orphanFiles.Add(t);
                    }

                    if (Environment.TickCount - lastUpdate > 250)
                    {       // every .25 seconds
                        lastUpdate = Environment.TickCount;
                        // The percentage is recordNumber × 100 / count; for example, record 500 of
                        // 2000 reports 25.0.
                        if (!Progress(string.Format(Localizer.Translate(StringTable.ScanProgressFormat()),
                            recordNumber.ToString(), GetMftRunLength().ToString()),
                            recordNumber * 100.0 / GetMftRunLength(), ProgressStage.Running))
                            return;
                    }
                }

                foreach (DiskEntry q in orphanFiles)
                {
                    // The suffix of an orphan entry, its name from the third character on, is
                    // matched against the end of each prefixed name. Only the first match is
                    // tried, whether or not it yields a path, and any exception from reading it
                    // also ends the search.
                    if (q.Name.Length >= 8)
                    {
                        string suffix = q.Name.Substring(2);
                        foreach (DiskEntry r in prefixedFiles)
                        {
                            if (r.Name.EndsWith(suffix))
                            {
                                try
                                {
                                    string storedPath = ReadStoredPath(r);
                                    if (storedPath.Length > 0)
                                    {
                                        ((Core.RecordBase)q).Visible = true;
                                        q.Name = System.IO.Path.GetFileName(storedPath);
                                        // A leading drive prefix of two characters ending in a
                                        // colon is removed, so a Label such as C:\Data becomes
                                        // \Data.
                                        q.Label = System.IO.Path.GetDirectoryName(storedPath);
                                        if (q.Label.Length > 2 && q.Label[1] == ':')
                                        {
                                            q.Label = q.Label.Substring(2);
                                        }
                                    }
                                    break;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-record handling are logged, and FileFound and Finished
                // are still raised with the files found so far.
                Utilities.WriteLog(StringTable.ScanErrorPrefix() + ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }
            FileFound(Files());

            Progress(StringTable.CachedText15(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Reads the path that is stored in the contents of the given file.
        /// </summary>
        private string ReadStoredPath(DiskEntry entry)
        {
            // Reads the whole file and interprets its first 24 bytes as three 64-bit values, the
            // first of which selects the layout of the path that follows. Any other value leaves
            // the result as CachedText15.
            string path = StringTable.CachedText15();

            // Files smaller than 28 bytes or larger than 0xFFFF bytes are not read.
            if (entry.FileSize < 28 || entry.FileSize > 0xFFFF)
            {
                return path;
            }

            byte[] data;
            int offset;
            long kind;
            using (MemoryStream V = new MemoryStream())
            {
                Extract(entry, V, (ulong)entry.FileSize);
                data = V.ToArray();
            }

            offset = 0;
            kind = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, offset));
            offset += 8;
            Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, offset));
            offset += 8;
            Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, offset));
            offset += 8;

            // With value 1, every byte after the first 24 is decoded as UTF-16 and cut at the
            // first null.
            if (kind == 1)
            {
                int length = data.Length - offset;
                if (length > 1)
                {
                    path = Utilities.TruncateAtNull(Encoding.Unicode.GetString(data, offset, length));
                }
            }
            else if (kind == 2)
            {
                // With value 2, a 32-bit character count at byte 24 comes first and must be from 2
                // to 255. For example, 20 decodes 40 bytes starting at byte 28.
                int length = (int)Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
                offset += 4;
                if (length > 1 && length < 256)
                {
                    path = Utilities.TruncateAtNull(Encoding.Unicode.GetString(data, offset, length * 2));
                }
            }

            return path;
        }
    }
}
