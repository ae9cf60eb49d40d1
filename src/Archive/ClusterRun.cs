namespace Archive
{
    /// <summary>
    /// One run of an attribute's data: Start is the first cluster (-1 for a sparse run) and Length
    /// the number of clusters. For resident data (IsResident) Start is the byte position of the
    /// data and Length its size in bytes.
    /// </summary>
    public struct ClusterRun
    {
        public bool IsResident;

        public long Length;

        public long Start;
    }
}
