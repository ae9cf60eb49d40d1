using System;
using System.Collections.Generic;
using App;
using Core;

namespace App.Forms
{
    /// <summary>
    /// A carved file whose data lies in separate clusters: each fragment names one cluster of
    /// ClusterSize bytes, and the file is those clusters read in list order (see
    /// Carver.WriteFragments and the entry preview in EntryViewer).
    /// </summary>
    public class FragmentedFile : RecordSnapshot
    {
        public List<Fragment> Fragments = new List<Fragment>();
        public int ClusterSize;

        public FragmentedFile(FormatDefinition parent, Int64 startOffset)
            : base(parent, startOffset)
        {
        }
    }
}

namespace Core
{
    /// <summary>
    /// One fragment of a FragmentedFile: the index of its cluster, so the byte position is
    /// Cluster times the file's ClusterSize.
    /// </summary>
    public struct Fragment
    {
        public Int64 Cluster;
    }
}
