using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using App;
using App.Forms;
using App.Records;
using App.Resources;
using Archive;
using Core;

namespace Adapters {
    public class Ext4Volume : UnixFileBase {

        public VolumeSuperblock superBlock;     //Contains superblock
        public ObjectHeader[] groupDescriptors;   //Contains block group descriptors. Useful when we want to skip to the next group
        private FileSystemBase.CompletedHandler completedHandlers;
        private FileSystemBase.ProgressHandler progressHandlers;
        public App.Records.FileEntry rootEntry;       //Root dir
        private byte[] inodeBuffer;   //Holds a single raw inode
        // Length of an inode is in superBlock

        private List<InodeRecord> inodeCache;      //inode cache
        private const int MaxInodeCache = 0xFFFF; //Max size of inode cache

        public void AddCompletedHandler(FileSystemBase.CompletedHandler handler)
        {
            FileSystemBase.CompletedHandler a, a2;
            a2 = this.completedHandlers;
            do
            {
                a = a2;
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


        public Ext4Volume(DiskStream disk, long baseOff) : base(disk, baseOff) {
            this.PartitionKind(ObriRa.PartitionType.ext4);


            lock (disk) {
                this.superBlock = this.ReadSuperblock(0);

                this.Label = this.superBlock.GetVolumeName();
                this.Index((int)superBlock.BlockSize);


                //Load our cache
                this.inodeBuffer = new byte[superBlock.InodeSize];
                this.inodeCache = new List<InodeRecord>();

                //Load block group descriptors
                long bgcount = this.superBlock.GetGroupCount();
                this.groupDescriptors = new ObjectHeader[bgcount];
                byte[] minicacheTemp = new byte[(this.superBlock.DescriptorSize > 32 ? this.superBlock.DescriptorSize : 32)]; //We should never get one smaller than 32 bytes. Ext4 standard says so
                //Either way, we need the space
                if (superBlock.BlockSize > 2048) {
                    disk.Seek((long)(this.Offset() + this.superBlock.BlockSize));
                } else {
                    disk.Seek((long)(this.Offset() + 2048));
                }
                for (int i = 0; i < bgcount; i++) {
                    disk.Read(minicacheTemp, 0, minicacheTemp.Length);
                    this.groupDescriptors[i] = new ObjectHeader(minicacheTemp, 0);
                }

            }

            //Make our root node
            rootEntry = FromUnixTime(2);
            this.rootEntry.Name = StringTable.CachedText101();
            
        }
        
        public override System.Collections.Generic.List<Record> ListFiles()
        {
            //Load the root directory
            this.ReadDirectoryEntries(rootEntry);

            //ensure our node cache isn't bad
            if (this.rootEntry.Children == null) {
                this.rootEntry.Children = new List<Record>();
            }
            return rootEntry.Children;
        }

        public override void OnFileFound(Record n)
        {
            this.ReadDirectoryEntries((App.Records.FileEntry)n);
        }

        public override long GetSize()
        {
            return (long)(superBlock.BlockCount * superBlock.BlockSize);
        }

        public override Record GetNode(long inode)
        {
            return FromUnixTime((uint)inode);
        }

        public App.Records.FileEntry FromUnixTime(uint inode)
        {
            App.Records.FileEntry newN = new App.Records.FileEntry(this);
            newN.Inode = LoadBlock((long)inode);
            this.ReadDirectoryEntries(newN);
            return newN;
        }

        public void ReadDirectoryEntries(App.Records.FileEntry node)
        {
            //Make sure file exists and has extents
            if (node.Inode.Extents == null || node.Inode.Extents.Count == 0 || !this.Accepts((Record)node)) {
                return;
            }
            node.Children = new List<Record>();

            //Memory register our records
            long totalLen = 0;
            foreach (Extent2 l in node.Inode.Extents) {
                totalLen += l.Length * this.superBlock.BlockSize;
            }

            //Clamp to the directory's size
            if (totalLen > node.Inode.CompressedSize) {
                totalLen = node.Inode.CompressedSize;
            }
            if (totalLen <= 0 || totalLen > int.MaxValue) {
                return;
            }

            byte[] contents = new byte[totalLen];
            int indexer;
            lock (this.Disk()) {
                indexer = 0;
                foreach (Extent2 s in node.Inode.Extents) {
                    long extentBytes = (long)(s.Length * superBlock.BlockSize);
                    int count = (int)Math.Min(extentBytes, totalLen - indexer);
                    if (count <= 0) {
                        break;
                    }
                    this.Disk().Seek((long)(GetBlockOffset((long)s.StartBlock)));
                    this.Disk().Read(contents, indexer, count);
                    indexer += count;
                } //end foreach
            }

            ///Begin formulating file tree as we go down the rabbit hole
            indexer = 0;
            while (indexer + 8 <= totalLen) {

                /////Inode is read first because it's a known chunk
                uint inode = Utilities.ToLittleEndian32(BitConverter.ToUInt32(contents, indexer));       //4 bytes
                indexer += 4;
                if (inode > superBlock.InodeCount) {
                    break;  //If this happens, something is really broken with the file system OR it's corrupt
                }

                //Holds the overall length of the chunk, including header
                ushort nodeLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(contents, indexer));    //Two bytes
                indexer += 2;
                if (nodeLength < 8) {       //This means something's wrong, because (4 + 2 + 1 + 1 + 0) is the absolute minimum size of a chunk
                    break;
                }

                //Check for our version to see if name length is 8-bits or 16-bits. If it's not set, it's 16-bits.
                ushort nameLen;
                if (superBlock.IsSealed()) {
                    nameLen = (ushort)contents[indexer++];

                    //File type is stored 
                    indexer++;
                } else {
                    nameLen = Utilities.ToLittleEndian16(BitConverter.ToUInt16(contents, indexer));      //2 bytes
                    indexer += 2;
                }

                ////Sanity check
                if (nameLen > 255) {
                    break;
                }

                App.Records.FileEntry f = new App.Records.FileEntry(this);
                f.Inode = LoadBlock((long)inode);           //Attach the inode to the nodes name


                //Fix name length
                if (nodeLength - 8 < nameLen) {
                    nameLen = (ushort)(nodeLength - 8);
                }
                if (nameLen > totalLen - indexer) {
                    nameLen = (ushort)(totalLen - indexer);
                }
                if (nameLen > 0) {
                    f.Name = Encoding.UTF8.GetString(contents, indexer, nameLen).Replace(StringTable.CachedText22(), StringTable.CachedText15());
                }

                indexer += (int)(nodeLength - 8);       //Force indexer to the next chunk. Compensate for cruft

                /////
                //Done. Add in our node. Ignore the two reserved names
                ////
                if (inode > 0 && !f.Name.Equals(StringTable.CachedText171()) && !f.Name.Equals(StringTable.Vb())) {
                    node.Children.Add(f);
                }


            }

            //Fill in sizes and timestamps
            foreach (App.Records.FileEntry r in node.Children) {
                r.FileSize = (long)r.Inode.CompressedSize;
                r.Accessed = r.Inode.Accessed;
                r.Created = r.Inode.Modified;
                r.Modified = r.Inode.Changed;
            }
        }

        //Reads a superblock copy
        private VolumeSuperblock ReadSuperblock(int index){
            byte[] bin;
            VolumeSuperblock bN;
            lock (this.Disk()) {
                bin = new byte[1024];

                //For the superblock, it's the ONLY way
                if (index == 0) {
                    this.Disk().Seek((long)(this.Offset() + 1024));
                    this.Disk().Read(bin, 0, 1024);
                    return new VolumeSuperblock(bin, 0);
                }
                //for everything else.....

                long seek = (long)(superBlock.BlocksPerGroup * superBlock.BlockSize * index);

                this.Disk().Seek((long)(this.Offset() + seek));
                this.Disk().Read(bin, 0, 1024);

                bN = new VolumeSuperblock(bin, 0);
            } //end lock
            return bN;
        }

        public override int CountItems()
        {
            return (int)superBlock.InodeCount;   //inode count
        }

        public override FileRecord GetRecord(long inode)
        {
            return LoadBlock(inode);
        }

        public InodeRecord LoadBlock(long inode) {

            EntryFinder finder = new EntryFinder();
            finder.Inode = (long)inode;
            //Cache related code
            InodeRecord md = this.inodeCache.Find(new Predicate<InodeRecord>(finder.MatchesInode));
            if (md != null) {
                //Require that the requested inode is at the END of the cache, so we can filter out stale entries. FIFO
                inodeCache.Remove(md);
                inodeCache.Add(md);
                return md;
            }
            //get pos if not cached

            long pos = GetBlockAddress((long)finder.Inode);
            if (pos == 0) {
                Utilities.WriteLog(StringTable.Yi() + finder.Inode.ToString(StringTable.CachedText38()));
                return null;
            }
            lock (this.Disk()) {
                this.Disk().Seek((long)pos);
                this.Disk().Read(inodeBuffer, 0, (int)superBlock.InodeSize);
            }
            md = new InodeRecord((long)finder.Inode, inodeBuffer, 0, this);

            //Evict the oldest cached inode
            if (inodeCache.Count > MaxInodeCache) {
                inodeCache.RemoveAt(0);
            }

            inodeCache.Add(md);
            return md;
        }

        public long GetBlockAddress(long inode) {
            int pos = (int)((inode - 1) / superBlock.InodesPerGroup);
            if (pos >= groupDescriptors.Length) {
                return 0;   //Impossible
            }
            long sp = ((inode - 1) % superBlock.InodesPerGroup) * superBlock.InodeSize;

            return GetBlockOffset(groupDescriptors[pos].ObjectCount) + sp;     //We'll assume that the pos check we did earlier worked
        }

        public int GetGroupIndex(long inode) {
            return (int)((inode - 1) / superBlock.InodesPerGroup);
        }

        public long GetBlockOffset(long block) {
            return this.Offset() + block * superBlock.BlockSize;
        }

        public void ReadBlockInto(long block, byte[] d, int dOff) {
            lock (this.Disk()) {
                this.Disk().Seek((long)(this.GetBlockOffset(block)));
                this.Disk().Read(d, dOff, (int)superBlock.BlockSize);
            } //end lock
        }

        public string ReadEntryText(App.Records.FileEntry node)
        {
            if (!UnixFileBase.IsSymbolicLink(node.Inode)) {
                return StringTable.CachedText15();
            }
            if (node.Inode.InlineData == null) {
                if (node.Inode.Extents == null || node.Inode.Extents.Count == 0) {
                    return StringTable.CachedText15();
                }
                byte[] linkBlock = new byte[superBlock.BlockSize];
                this.ReadBlockInto(node.Inode.Extents[0].StartBlock, linkBlock, 0);

                int len = (int)Math.Min(Math.Max(node.FileSize, 0L), (long)linkBlock.Length);
                return Encoding.UTF8.GetString(linkBlock, 0, len).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
            } //end if symlink
            return Encoding.UTF8.GetString(node.Inode.InlineData, 0, node.Inode.InlineData.Length).Replace(StringTable.CachedText22(), StringTable.CachedText15()).Trim();
        }

        public override void Reset()
        {
            this.progressHandlers(StringTable.CachedText15(), 0, ProgressStage.Started);
            try {
                ClearFiles();
                rootEntry.Label = StringTable.CachedText15();
                this.TraverseDirectory(rootEntry, 0);
                
            } catch (Exception e) {
                Utilities.WriteLog(StringTable.YJ() + e.Message);
            }
            this.completedHandlers(this.Files());

            this.progressHandlers(StringTable.CachedText15(), 100, ProgressStage.Finished);
        }

        private void TraverseDirectory(App.Records.FileEntry directory, int depth) {
            if (directory.Children == null) {
                return;
            }
            //Never traverse beyond 64 folders deep
            //  This doesn't happen normally unless the file system HAS to be bulk removed
            if(depth > 64){
                return;
            }

            for (int i = 0; i < directory.Children.Count; i++) {
                App.Records.FileEntry child = (App.Records.FileEntry)directory.Children[i];
                child.Label = directory.Label + directory.Name + Utilities.PathSeparator;

                //Descend into directories, register everything else
                if (this.Accepts((Record)child))
                {
                    if(progressHandlers != null)
                    {
                        if (!this.progressHandlers(StringTable.uh() + child.Name, i * 100d / directory.Children.Count, ProgressStage.Running))
                        {
                            return;
                        }
                    }
                    
                    this.ReadDirectoryEntries(child);
                    this.TraverseDirectory(child, depth + 1);
                }else{
                    this.AddMatchingFile(child);
                }
            }
        }

        /// Shoves us file contents from an inode directly into an output stream
        public override void Extract(Record node, Stream outputStream, ulong maxSize) {
            App.Records.FileEntry i = (App.Records.FileEntry)node;

            //Inline string was processed
            if (i.Inode.InlineData != null) {
                outputStream.Write(i.Inode.InlineData, 0, i.Inode.InlineData.Length);
                return;
            }

            //Do some sanity checking 
            if (i.Inode.Extents == null || i.Inode.Extents.Count == 0) {
                return;
            }

            long remain = 0;
            for (int m = 0; m < i.Inode.Extents.Count; m++) {
                if (i.Inode.Extents[m].Length > 0) {
                    remain += (long)(i.Inode.Extents[m].Length * this.superBlock.BlockSize);
                }
            }
            //Compensate for extra sectors in there
            if (remain > i.FileSize) {
                remain = (long)i.FileSize;
            }

            //Cap the output at the requested maximum size
            if (maxSize > 0 && remain > (long)maxSize) {
                remain = (long)maxSize;
            }

            lock (this.Disk()) {
                for (int n = 0; n < i.Inode.Extents.Count; n++) {

                    long seekPos = (long)this.GetBlockOffset(i.Inode.Extents[n].StartBlock);
                    this.Disk().Seek(seekPos);
                    long nr = (long)(i.Inode.Extents[n].Length * this.superBlock.BlockSize);
                    

                    //If our reads would go past the "end" of the file, force it to be properly cut off
                    if(nr > remain) {
                        nr = remain;
                    }
                    this.Disk().CopyTo(outputStream, nr);

                    /////
                    //Test to see if we're done. Ignore null sectors at the tail end of a cluster.
                    ////
                    remain -= nr;

                    if (remain <= 0) {
                        break;
                    }
                } //end for
            } //end lock
            outputStream.Flush();
        }

        //Uses our extents tree on a per-file basis
        public override long GetFileOffset(Record node)
        {
            App.Records.FileEntry b = (App.Records.FileEntry)node;
            if (b.Inode.Extents != null && b.Inode.Extents.Count > 0) {
                return ((long)(this.GetBlockOffset(b.Inode.Extents[0].StartBlock)));
            }
            return this.GetBlockAddress((long)b.Inode.Size);
        }
        /// Fragmented if it spans more than one extent
        public override bool SupportsFile(Record node)
        {
            App.Records.FileEntry b = (App.Records.FileEntry)node;
            return b.Inode.Extents != null && b.Inode.Extents.Count > 1;
        }

        public override string Describe(Record node)
        {
            return node.Label;
        }


        public override void WriteProperties(MetadataSink sink)
        {
            base.WriteProperties(sink);
            superBlock.WriteTo(sink);
        }

        public override void WriteFileProperties(Record node, MetadataSink sink)
        {
            App.Records.FileEntry e = (App.Records.FileEntry)node;
            if (e != null) {
                e.WriteSize(sink);
            }
            if (e.Inode != null) {
                InodeRecord.Serialize(e.Inode, sink);

                //Block group that holds the inode
                sink.Add4(StringTable.Yj(), (long)this.GetGroupIndex(e.Inode.Size), true);
            }
        }

        private sealed class EntryFinder
        {
            public long Inode;

            public EntryFinder() { }

            internal bool MatchesInode(InodeRecord c)
            {
                return c.Size == Inode;
            }
        }
    }
}
