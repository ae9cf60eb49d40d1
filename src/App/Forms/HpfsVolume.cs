using App;
using App.Resources;
using Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Forms
{
    public class HpfsVolume : FileSystemBase
    {
        private CompletedHandler itemsHandler;

        private ProgressHandler progressHandler;
        private long totalSize;

        public void AddItemsHandler(CompletedHandler value)
        {
            CompletedHandler previous;
            var current = itemsHandler;
            do
            {
                previous = current;
                var combined = (CompletedHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemsHandler, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveItemsHandler(CompletedHandler value)
        {
            CompletedHandler previous;
            var current = itemsHandler;
            do
            {
                previous = current;
                var remaining = (CompletedHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemsHandler, remaining, previous);
            }
            while (current != previous);
        }

        public void AddProgressHandler(ProgressHandler value)
        {
            ProgressHandler previous;
            var current = progressHandler;
            do
            {
                previous = current;
                var combined = (ProgressHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveProgressHandler(ProgressHandler value)
        {
            ProgressHandler previous;
            var current = progressHandler;
            do
            {
                previous = current;
                var remaining = (ProgressHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref progressHandler, remaining, previous);
            }
            while (current != previous);
        }

        public override event CompletedHandler FileFound
        {
            add { AddItemsHandler(value); }
            remove { RemoveItemsHandler(value); }
        }

        public override event ProgressHandler Progress
        {
            add { AddProgressHandler(value); }
            remove { RemoveProgressHandler(value); }
        }

        public HpfsVolume(DiskStream portableDevice, long offset) : base(portableDevice, offset)
        {
            PartitionKind(ObriRa.PartitionType.HPFS);

            var array = new byte[portableDevice.SectorSize()];
            lock (portableDevice)
            {
                portableDevice.Seek(offset);
                portableDevice.Read(array, 0, portableDevice.SectorSize());
            }

            totalSize = 0L;
        }
        public override long GetSize()
        {
            return 0L;
        }
        public override List<Record> ListFiles()
        {
            return new List<Record>();
        }
        public override void WriteProperties(MetadataSink writer)
        {
        }
        public override void WriteFileProperties(Record item, MetadataSink writer)
        {
        }
        public override void Extract(Record item, Stream outStream, ulong offset)
        {
        }
        public override string Describe(Record item)
        {
            return StringTable.h();
        }
        public override long GetFileOffset(Record item)
        {
            return totalSize;
        }
        public override void Reset()
        {
            progressHandler(StringTable.h(), 0.0, ProgressStage.Started);
            try
            {
                itemsHandler(new List<Record>
                {
                    new Record(
                       this
                       )
                });
            }
            catch (Exception ex)
            {
                Utilities.WriteLog(StringTable.VC() + ex.Message);
                Utilities.WriteLog(ex.StackTrace);
            }
            progressHandler(StringTable.h(), 100.0, ProgressStage.Finished);
        }
    }
}
