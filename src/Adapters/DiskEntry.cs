using App;
using App.Resources;
using Archive;
using Core;
using System.Collections.Generic;

namespace Adapters
{
    public class DiskEntry : Record
    {
        public bool isCompressed;
        public ushort flags;
        public byte version;
        public uint fileAttributes;
        public Dictionary<string, DataStream> attributesByName;
        public ClusterRun? singleAttribute;
        public byte compressionFormat;
        public long recordNumber;
        public long parentReference;
        public long recordModifiedTime;
        public long offset;
        public bool isValid = true;
        public byte maxDepth = 16;

        public DiskEntry(FileSystemBase fileSystem, long entryOffset, long length) : base(fileSystem)
        {
            offset = entryOffset;
            recordNumber = length;
        }

        public new List<ClusterRun> Visible
        {
            get
            {
            var runs = new List<ClusterRun>();
            if (singleAttribute.HasValue)
            {
                runs.Add(singleAttribute.Value);
            }
            else if (attributesByName != null)
            {
                if (attributesByName.ContainsKey(StringTable.h()))
                {
                    runs = attributesByName[StringTable.h()].Runs;
                }
                else
                {
                    foreach (var attribute in attributesByName.Values)
                    {
                        runs = attribute.Runs;
                        break;
                    }
                }
            }
            return runs;
            }
        }
    }
}
