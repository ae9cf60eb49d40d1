using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using App;
using App.Forms;
using App.Resources;
using Archive;
using Core;

namespace Adapters {
    public class ExFatVolume : ZipEntryBase {
        private FileSystemBase.CompletedHandler completedHandlers;
        private FileSystemBase.ProgressHandler progressHandlers;

        public void AddCompletedHandler(FileSystemBase.CompletedHandler handler)
        {
            FileSystemBase.CompletedHandler a, a2;
            a2 = this.completedHandlers;
            do
            {
                a = a2;
                // Lock-free add: if another thread replaced the delegate between the read and the
                // exchange, retry with the newer value so neither subscription is lost.
                a2 = Interlocked.CompareExchange(ref this.completedHandlers, (FileSystemBase.CompletedHandler)Delegate.Combine(a, handler), a);
            }
            while ((object)a2 != (object)a);
        }

        public void RemoveCompletedHandler(FileSystemBase.CompletedHandler handler)
        {
            FileSystemBase.CompletedHandler a, a2;
            a2 = this.completedHandlers;
            do
            {
                a = a2;
                a2 = Interlocked.CompareExchange(ref this.completedHandlers, (FileSystemBase.CompletedHandler)Delegate.Remove(a, handler), a);
            }
            while ((object)a2 != (object)a);
        }

        public void AddProgressHandler(FileSystemBase.ProgressHandler handler)
        {
            FileSystemBase.ProgressHandler a, a2;
            a2 = this.progressHandlers;
            do
            {
                a = a2;
                a2 = Interlocked.CompareExchange(ref this.progressHandlers, (FileSystemBase.ProgressHandler)Delegate.Combine(a, handler), a);
            }
            while ((object)a2 != (object)a);
        }

        public void RemoveProgressHandler(FileSystemBase.ProgressHandler handler)
        {
            FileSystemBase.ProgressHandler a, a2;
            a2 = this.progressHandlers;
            do
            {
                a = a2;
                a2 = Interlocked.CompareExchange(ref this.progressHandlers, (FileSystemBase.ProgressHandler)Delegate.Remove(a, handler), a);
            }
            while ((object)a2 != (object)a);
        }

        public override event FileSystemBase.CompletedHandler FileFound
        {
            add { AddCompletedHandler(value); }
            remove { RemoveCompletedHandler(value); }
        }

        public override event FileSystemBase.ProgressHandler Progress
        {
            add { AddProgressHandler(value); }
            remove { RemoveProgressHandler(value); }
        }

        //////////////////////////////////////////
        ///VBR structure
        //////////////////////////////////////////

        private string fileSystemName;      /// Chars 3-11, file system name, "EXFAT   "
        private long partitionOffset;       /// Chars 64-72, partition offset in sectors
        private long volumeLength;          /// Chars 72-80, volume length in sectors
        private long fatFirstSector;        /// Chars 80-84, Sector where the FAT begins
        private long fatLength;             /// Chars 84-88, Sector count of the FAT
        private long clusterHeapOffset;     /// Chars 88-92, Sector where clusters start
        private long clusterCount;          /// Chars 92-96, Cluster count = number of entries
        private long rootCluster;           /// Chars 96-100, Cluster where root directory starts
        private long serialNumber;          /// Chars 100-104, Volume serial number
        private int revision;               /// Chars 104-106. File system revision
        private int volumeFlagsLow;         /// Char 106. Volume flags
        private int volumeFlagsHigh;        /// Char 107. Volume flags
        private int fatCount;               /// Char 110. Number of FATs

        private byte bytesPerSectorShift;   /// Char 108. Bytes per sector power
        private byte sectorsPerClusterShift; /// Char 109. Sectors Per Cluster power (number of sectors per cluster)
        private int percentInUse;           /// Char 112. How full the clusters are
        ///

        ///Below are calculated off retrieved values
        /// 

        private int bytesPerSector;       // Number of bytes per sector
        private int sectorsPerCluster;    //Number of sectors in a cluster

        // Important truespace locations
        private long fatStart;          //Start of the FAT
        private long clusterHeapStart;  //Start of the cluster heap
        private long cachedFatSector;   //Current FAT cache location

        //////////////////////////////
        //Globals
        //////////////////////////////

        private byte[] fatCache; // FAT cache
        private EntryRecord rootEntry;

        public ExFatVolume(DiskStream disk, long baseOffset)
            : base(disk, baseOffset) {
            this.PartitionKind(ObriRa.PartitionType.exFAT);
            this.IsActive(true);
            byte[] vbr = new byte[512];
            int offset = 0;

            //Extract VBR data
            lock (disk) {
                disk.Seek(baseOffset);
                // The disk is shared, so Seek and Read must not interleave with other readers.
                disk.Read(vbr, 0, vbr.Length);
            } //end lock

            //Get header
            offset += 3;
            this.fileSystemName = Encoding.ASCII.GetString(vbr, offset, 8).Trim();
            offset += 8;
            offset += 1;
            // 3 jump bytes, 8 name bytes, 1 byte and 52 reserved bytes bring offset to 64, where
            // partitionOffset starts.
            offset += 52; //Skip the reserved region of the VBR

            //Get useful stuff
            this.partitionOffset = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(vbr, offset));
            offset += 8;
            this.volumeLength = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(vbr, offset));
            offset += 8;
            this.fatFirstSector = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.fatLength = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.clusterHeapOffset = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.clusterCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.rootCluster = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.serialNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(vbr, offset));
            offset += 4;
            this.revision = Utilities.ToLittleEndian16((ushort)BitConverter.ToUInt16(vbr, offset));
            offset += 2;
            this.volumeFlagsLow = vbr[offset++]; //Volume flags
            this.volumeFlagsHigh = vbr[offset++]; //Volume flags
            this.bytesPerSectorShift = vbr[offset++]; //Bytes per sector power
            this.sectorsPerClusterShift = vbr[offset++]; //Sec per clust power
            this.fatCount = vbr[offset++]; //Number of FATs
            offset += 1;
            // Byte 111 is skipped, and percentInUse is at byte 112.
            this.percentInUse = vbr[offset++]; //Percent in use

            //bail out if cluster count is bad
            if ((clusterCount) < 0) {
                throw new Exception(StringTable.xm());
            }

            //Figure stuff out
            this.bytesPerSector = 1 << this.bytesPerSectorShift;
            // bytesPerSector is 2 to the power of the shift; shift 9 gives 512. A mismatch with
            // the real start is only logged, and addressing keeps using Offset().
            if (this.partitionOffset != (this.Offset()) / this.bytesPerSector) {
                Utilities.WriteLog(StringTable.YA() + partitionOffset + StringTable.Ya() + ((this.Offset()) / this.bytesPerSector) + StringTable.iP());
            }
            if (this.bytesPerSector != disk.SectorSize()) {
                Utilities.WriteLog(StringTable.YB() + this.bytesPerSector + StringTable.Vg() + disk.SectorSize());
            }
            if (this.bytesPerSector == 0) {
                Utilities.WriteLog(StringTable.Yb() + disk.SectorSize());
                this.bytesPerSector = (ushort)disk.SectorSize();
            }
            this.sectorsPerCluster = 1 << this.sectorsPerClusterShift;

            /////
            ////Set up all useful pointers
            /////
                        
            this.fatStart = this.Offset() + fatFirstSector * this.bytesPerSector;
            this.clusterHeapStart = this.Offset() + clusterHeapOffset * this.bytesPerSector;
            // The chunk size is one cluster in bytes; 8 sectors of 512 bytes gives 4096. Extract,
            // GetSize and GetItem depend on it.
            this.Index(this.sectorsPerCluster * this.bytesPerSector);    //Set chunk size
            // Two sectors, to match the read length in GetOffset.
            this.fatCache = new byte[this.bytesPerSector * 2];                        //Set our persistent FAT read temp
            
            /////
            ////Create our root node
            /////
            
            rootEntry = new EntryRecord(this);
            this.rootEntry.Attributes = EntryKind.Directory;
            this.rootEntry.Name = StringTable.CachedText15();
            // For the root, Size is its starting cluster, as for every entry.
            this.rootEntry.Size = (long)rootCluster;
            // With isRoot true the scan stops at the volume label entry, so root children listed
            // after the label are only filled in by a later call with isRoot false.
            this.ReadDirectory(rootEntry, true);
        }


        public override long GetSize()
        {
            // 1000 clusters of 4096 bytes give 4,096,000.
            return (clusterCount * Index());
        }

        public override void WriteProperties(MetadataSink sink)
        {
            base.WriteProperties(sink);
            sink.Add3(StringTable.Vh(), (string)this.fileSystemName);
            sink.Add4(StringTable.VI(), (long)this.bytesPerSector, true);
            sink.Add4(StringTable.Vi(), (long)this.sectorsPerCluster, true);
            sink.Add4(StringTable.xp(), (long)this.clusterCount, true);
            sink.Add4(StringTable.YC(), (long)this.partitionOffset, true);
            sink.Add4(StringTable.ur(), (long)this.volumeLength, true);
            sink.Add4(StringTable.Yc(), (long)this.fatFirstSector, true);
            sink.Add4(StringTable.YD(), (long)this.fatLength, true);
            sink.Add4(StringTable.Yd(), (long)this.clusterHeapOffset, true);
            sink.Add4(StringTable.YE(), (long)this.rootCluster, true);
            sink.Add4(StringTable.Ye(), (long)this.serialNumber, true);
            sink.Add4(StringTable.LA(), (long)this.revision, true);
            sink.Add4(StringTable.YF(), (long)this.volumeFlagsLow, true);
            sink.Add4(StringTable.Yf(), (long)this.volumeFlagsHigh, true);
            sink.Add4(StringTable.YG(), (long)this.bytesPerSectorShift, true);
            sink.Add4(StringTable.Yg(), (long)this.sectorsPerClusterShift, true);
            sink.Add4(StringTable.xQ(), (long)this.fatCount, true);
            sink.Add4(StringTable.YH(), (long)this.percentInUse, true);

        }

        public override void WriteFileProperties(Record node, MetadataSink sink)
        {
            EntryRecord c = (EntryRecord)node;
            sink.Add4(StringTable.xW(), c.Size, true);
            // Ordinal holds the attribute word from the file entry.
            sink.Add4(StringTable.fE(), (long)(c.Ordinal), true);
            sink.Add3(StringTable.ff(), c.Created.ToString());
            sink.Add3(StringTable.fG(), c.Modified.ToString());
            sink.Add3(StringTable.uF(), c.Accessed.ToString());

        }
        
        public override List<Record> ListFiles()
        {
            this.ReadDirectory(rootEntry, false);
            return rootEntry.Children;
        }

        public override void OnFileFound(Record n)
        {
            this.ReadDirectory((EntryRecord)n, false);
        }

        /// Iterates the directory streams to seek files, and dir/filenames
        public void ReadDirectory(EntryRecord leaf, bool isRoot)
        {
            if (leaf.Children == null) {
                leaf.Children = new List<Record>();
            } else {
                leaf.Children.Clear();
            }

            //Bail out if we assume somehow we got a directory length of 50MB
            //          exFAT path length should be 0xFF limited
            if (leaf.FileSize > 50000000) {
                // An oversized directory is left with an empty child list rather than being read
                // into memory.
                return;
            }

            //Get our entry stream in memory
            using (MemoryStream dirStream = new MemoryStream()) {
                this.Extract((Record)leaf, (Stream)dirStream, (ulong)leaf.FileSize);
                // Directory entries are 32 bytes each. A trailing partial entry is dropped.
                int cycles = (int)(dirStream.Length / 32);

                //Start going through our entries
                dirStream.Seek(0, SeekOrigin.Begin);
                byte entryType;
                EntryRecord currFile = null;      //For decomposing "stream" entry off of "file" entry
                int nameSecLeft = 0;    //Secondary entries left
                byte[] name512 = new byte[512 + 2];
                int nameOffset = 0;
                byte[] entryData = new byte[32];

                for (int i = 0; i < cycles; i++) {
                    dirStream.Read(entryData, 0, 32);
                    entryType = entryData[0];

                    //volume label
                    if ((entryType & 0x7F) == 0x03) {
                        // The label occupies bytes 2..31 of the entry. A charCount above 15 makes
                        // GetString run past the 32-byte buffer and throw; the catch then leaves
                        // Label unchanged.
                        byte charCount = entryData[1];      //Good to know what you're REALLY supposed to get off of it

                        try {
                            Label = Encoding.Unicode.GetString(entryData, 2, 2 * charCount).Replace(StringTable.CachedText22(), StringTable.CachedText15());
                        } catch { }
                        if (!isRoot) {
                            continue;
                        }
                        // In a root scan, entries after the label are never added to Children.
                        return; //Otherwise we just need to grab the label and get out
                    }

                    //file
                    else if ((entryType & 0x7F) == 0x05) {
                        
                        //if we have an existing filename
                        if (currFile != null && nameOffset > 0) {
                            // A new file entry closes off the previous one, so its collected name
                            // is assigned first.
                            currFile.Name = Encoding.Unicode.GetString(name512, 0, nameOffset).Replace(StringTable.CachedText22(), StringTable.CachedText15());
                        }

                        //Set up new container
                        nameOffset = 0;
                        currFile = new EntryRecord(this);
                        leaf.Children.Add(currFile);

                        //Check the inverse active bit
                        if ((entryType & 0x80) == 0) {
                            // Visible is set only when the high bit of the type byte is clear.
                            currFile.Visible = true;
                        }

                        int scroll = 1;
                        // Byte 1 is the number of secondary entries that follow. Stream and name
                        // entries beyond this count are ignored.
                        nameSecLeft = entryData[scroll++];
                        scroll += 2;  //Set checksum
                        // Bytes 4-5 are the attribute word, kept in Ordinal. Bit 0x10 marks a
                        // directory.
                        currFile.Ordinal = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;

                        //pull out the directory attribute
                        if ((currFile.Ordinal & 0x10) != 0) {
                            currFile.Attributes = EntryKind.Directory;
                        } else {
                            currFile.Attributes = EntryKind.Normal;
                        }

                        scroll += 2;    //Reserved
                        // The timestamp words sit at bytes 8 to 19, as time-then-date pairs for
                        // created, modified and accessed. Bytes 20 and 21 hold the offsets for the
                        // first two.
                        ushort creaTime = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //creation time
                        ushort creaDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //creation date
                        ushort modsTime = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //modify time
                        ushort modsDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //modify date
                        ushort laccTime = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //Last accessed time
                        ushort laccDate = Utilities.ToLittleEndian16(BitConverter.ToUInt16(entryData, scroll));
                        scroll += 2;   //Last accessed date
                        byte cret = entryData[scroll++];   //Creation offset
                        byte mret = entryData[scroll++];   //Modify offset

                        currFile.Created = ZipEntryBase.DosToDateTime(creaDate, creaTime, cret);
                        currFile.Modified = ZipEntryBase.DosToDateTime(modsDate, modsTime, mret);
                        // Accessed is always converted with an offset of 0.
                        currFile.Accessed = ZipEntryBase.DosToDateTime(laccDate, laccTime, (byte)0);

                    }
                    //Filename
                    else if ((entryType & 0x7F) == 0x41) {
                        if (currFile != null && nameSecLeft > 0) {
                            nameSecLeft--;
                            // Each name entry carries 15 UTF-16 characters, which is 30 bytes
                            // starting at byte 2. The assembled name is therefore a multiple of 15
                            // characters until the Replace runs.
                            int dataSizeMax = 30;  //Max size of exFAT filename stream

                            // The 514-byte buffer takes 17 name entries (510 bytes). Later chunks
                            // are not copied, but nameOffset still advances past them.
                            if (name512.Length - nameOffset > dataSizeMax) {
                                Array.Copy(entryData, 2, name512, nameOffset, dataSizeMax);
                            }
                            nameOffset += dataSizeMax;
                        }
                    }
                    //Stream extension
                    else if ((entryType & 0x7F) == 0x40) {
                        if (currFile != null && nameSecLeft > 0) {
                            nameSecLeft--;

                            int scroll = 1;
                            //Check for contiguous allocation
                            if ((entryData[scroll++] & 0x3) == 0x3) {
                                currFile.IsDeleted = true;
                            }
                            scroll += 1;    //Reserved
                            scroll += 1;    //Character count. We're going to use cluster counts
                            scroll += 2;    //Filename hash
                            scroll += 2;    //Reserved
                            scroll += 8;    //Valid length
                            scroll += 4;    //Reserved

                            // Bytes 20-23 hold the first cluster and bytes 24-31 the data length.
                            // The valid length at 8-15 is skipped.
                            currFile.Size = (long)(Utilities.ToLittleEndian32(BitConverter.ToUInt32(entryData, scroll)));
                            scroll += 4;
                            currFile.FileSize = (long)(Utilities.ToLittleEndian64(BitConverter.ToUInt64(entryData, scroll)));
                            scroll += 8;
                        }
                    }

                    //if entry isn't correct
                    else if ((entryType & 0x7F) != 0x02 && (entryType & 0x7F) != 0x01) {
                        // Masked types 0x01 and 0x02 are stepped over. Any other type, including a
                        // zero end marker, ends the scan.
                        break;
                    }

                }

                //When we exit, don't forget to assign final name.
                if (currFile != null && nameOffset > 0) {
                    // The last file in the stream has no following file entry to close it off, so
                    // its name is assigned here.
                    currFile.Name = Encoding.Unicode.GetString(name512, 0, nameOffset).Replace(StringTable.CachedText22(), StringTable.CachedText15());
                }
            } //end using
        }

        public override void Extract(Record node, Stream outputStream, ulong filesize) {
           EntryRecord file = (EntryRecord)node;

            //get file data length
            long length = file.FileSize;
            // A zero FileSize, as on the root entry, means read until the FAT chain ends, capped
            // at 0xffffffff bytes. A non-zero filesize argument lowers the cap.
            if (length == 0) {
                length = 0xffffffff;
            }
            if ((ulong)filesize > 0) {
                if (length > (long)filesize) {
                    length = (long)filesize;
                }
            }

            byte[] data = new byte[this.Index()];
            // GetOffset takes this same lock while it is already held here; C# locks are
            // re-entrant, so this cannot deadlock on one thread.
            lock (this.Disk()) {
                // Size holds the first cluster number of the entry, not a byte count; FileSize is
                // the byte length.
                long currentSec = file.Size;     //Current cluster
                bool frag = false;      //Is file contiguous past the FAT
                while (true) {

                    int copyCount;
                    if (length > this.Index()) {
                        copyCount = this.Index();
                    } else {
                        copyCount = (int)length;
                    }
                    // Cluster numbers start at 2, so cluster 2 is the first cluster in the heap.
                    // For example, with the heap at byte 1,048,576, 4096-byte clusters and cluster
                    // 5, the read starts at 1,048,576 + 3 * 4096 = 1,060,864.
                    long shifter = (long)(this.clusterHeapStart + ((currentSec - 2) * this.sectorsPerCluster * this.bytesPerSector));
                    Disk().Seek((long)shifter);
                    Disk().Read(data, 0, copyCount);
                    length -= copyCount;
                    outputStream.Write(data, 0, copyCount);

                    //Get us out of here if all requisite data is extracted
                    if (length <= 0) break;

                    //if no fat chain needed
                    if (file.IsDeleted || frag) {
                        currentSec++;
                    } //Fat chain needed
                    else {
                        long temp = this.GetOffset((long)currentSec);
                        // Link values of 0xFFFFFFF7 and above stop the read, including the
                        // 0xFFFFFFFF that GetOffset returns for an out-of-range cluster. A link
                        // below 2 switches to sequential clusters, and stays sequential for the
                        // rest of this file.
                        if (temp >= 0xFFFFFFF7) {
                            break;
                        } else if (temp < 2) {

                            //Apparently some last bit to full clusters causes this. FAT said otherwise
                            //  Adding this for robustness
                            frag = true;
                            currentSec++;
                        } else {
                            currentSec = temp;
                        }
                    }
                } //end while
                outputStream.Flush();
            }
        }

        public override long GetOffset(long seek) {
            // Clusters at or beyond clusterCount return an end marker, which stops Extract.
            if (seek >= clusterCount) {
                return 0xFFFFFFFF;
            }
            // Each FAT entry is 4 bytes. With 512-byte sectors, cluster 300 is at byte 1200, which
            // is sector 2 of the FAT at byte 176.
            long byteSeek = (seek * 4);
            long fatOffset = byteSeek / this.bytesPerSector;
            byteSeek = byteSeek % this.bytesPerSector;

            //get fat sector in it's entirety if we don't have it cached already
            long fatSector = (this.fatStart / this.bytesPerSector) + fatOffset;
            // The sector number is computed from a byte offset, so this relies on Offset() and the
            // FAT start being whole multiples of bytesPerSector.
            if (fatSector != this.cachedFatSector) {
                this.cachedFatSector = fatSector;
                lock (this.Disk()) {
                    Disk().Seek((long)(fatSector * this.bytesPerSector));
                    Disk().Read(fatCache, 0, 2 * this.bytesPerSector);
                }
            }
            return Utilities.ToLittleEndian32(BitConverter.ToUInt32(this.fatCache, (int)byteSeek));
        }
        
        public override int GetCount() {
            return (int)this.clusterCount;
        }

        public override string Describe(Record file)
        {
            return file.Label;
        }
        public override long GetFileOffset(Record file)
        {
            EntryRecord entry = (EntryRecord)file;
            // This is the same address formula as Extract, giving the byte position of the first
            // cluster.
            return ((long)(this.clusterHeapStart + (entry.Size - 2) * this.sectorsPerCluster * this.bytesPerSector));
        }

        public override bool Accepts(Record file)
        {
            return (((EntryRecord)file).Attributes == EntryKind.Directory);
        }
        public override int IndexOf(Record file)
        {
            return (int)(((EntryRecord)file).Size);
        }

        public override bool IsDirectory(Record file)
        {
            return ((EntryRecord)file).Visible;
        }

        public override bool CanExpand(Record file)
        {
            return false;
        }

        /// Will go through an entire root directory
        public override void Reset()
        {
            this.progressHandlers(StringTable.CachedText15(), 0, ProgressStage.Started);

            // Walk the directory tree from the root
            try {
                ClearFiles();
                rootEntry.Label = StringTable.CachedText15();
                this.TraverseTree(rootEntry, 0);
                
            } catch (Exception e) {
                // A failed walk is logged, and the completion and finish events are still raised
                // with whatever was collected.
                Utilities.WriteLog(StringTable.Yh() + e.Message);
                Utilities.WriteLog(e.StackTrace);
            }
            this.completedHandlers(this.Files());
            this.progressHandlers(StringTable.CachedText15(), 100, ProgressStage.Finished);
        }

        private void TraverseTree(EntryRecord dir, int depth)
        {
            //max beyond 64
            if (depth > 64)
            {
                // Depths 0 to 64 are read; deeper directories are skipped silently.
                return;
            }

            //ensure stuff is done
            if (dir.Attributes == EntryKind.Directory) {
                this.ReadDirectory(dir, false);
            }
            //directories exist
            if (dir.Children == null) {
                return;
            }

            for (int su = 0; su < dir.Children.Count; su++) {
                EntryRecord entry = (EntryRecord)dir.Children[su];
                // Each entry's Label is its parent path: the parent's label, the parent's name,
                // then a separator.
                entry.Label = dir.Label + dir.Name + Utilities.PathSeparator;
                
                if (entry.Label.ToLower().Contains(StringTable.CachedText42())) {
                    entry.Deleted = true;
                }
                if (entry.Attributes == 0) {
                    this.AddMatchingFile(entry);
                }
                if (entry.Attributes == EntryKind.Directory) {
                    // For example, child 3 of 12 reports 25. A false return ends only this
                    // directory's loop; the parent's loop carries on with its next entry.
                    if (!this.progressHandlers(StringTable.uh() + entry.Name, su * 100d / dir.Children.Count, ProgressStage.Running)) {
                        return;
                    }
                    // A failure in one subdirectory is logged so its siblings are still walked.
                    try {
                        this.TraverseTree(entry, depth + 1);
                    } catch (Exception e) {
                        Utilities.WriteLog(StringTable.YI() + e.Message);
                        Utilities.WriteLog(e.StackTrace);
                    }
                }
            } //end for
        }

        //Makes us a sort of root node with the contents of the disk as a single file. Used to recover exFAT partition itself
        public override Record GetItem(long seek)
        {
            EntryRecord n = new EntryRecord(this);
            n.Created = DateTime.Now;
            n.Modified = n.Created;
            n.Accessed = n.Created;
            n.Size = (long)seek;
            n.Name = StringTable.xz();
            n.Attributes = EntryKind.Normal;
            using (MemoryStream s = new MemoryStream()) {
                //A cap on our memory usage: maximum allowed file length is 256MB
                this.Extract(n, s, 268435456);
                // Only the number of bytes actually read is kept; the data itself is discarded.
                n.FileSize = s.Length;
            }
            return n;
        }
    }
}
