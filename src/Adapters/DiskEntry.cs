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
        public uint sequenceNumber;
        public Dictionary<string, H> attributesByName;
        public g? singleAttribute;
        public byte typeCode;
        public long dataLength;
        public long compressedSize;
        public long uncompressedSize;
        public long offset;
        public bool isValid = true;
        public byte maxDepth = 16;

        public DiskEntry(FileSystemBase fileSystem, long entryOffset, long length) : base(fileSystem)
        {
            offset = entryOffset;
            dataLength = length;
        }

        public new List<g> get_Visible()
        {
            var runs = new List<g>();
            if (singleAttribute.HasValue)
            {
                runs.Add(singleAttribute.Value);
            }
            else if (attributesByName != null)
            {
                if (attributesByName.ContainsKey(StringTable.h()))
                {
                    runs = attributesByName[StringTable.h()].bmm;
                }
                else
                {
                    foreach (var attribute in attributesByName.Values)
                    {
                        runs = attribute.bmm;
                        break;
                    }
                }
            }
            return runs;
        }
    }
}
