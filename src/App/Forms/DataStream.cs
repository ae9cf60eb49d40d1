using System.Collections.Generic;

namespace Archive
{
    /// <summary>
    /// One named data stream of an MFT record (the key in DiskEntry.attributesByName; the unnamed
    /// stream has an empty name): Size is the stream's data length in bytes and Runs the cluster
    /// runs that hold it, in order, gathered from all its data attributes.
    /// </summary>
    public class DataStream
    {
        public List<ClusterRun> Runs;

        public long Size;
    }
}
