using System;

namespace Core
{
    // What Carver.Extract found to show: EntryViewer picks its panel from it.
    public enum ExtractStatus
    {
        None,
        Text,
        Other,
        RichText
    }

    // Where a list entry's thumbnail stands in ThumbnailCache; the order is compared.
    public enum ThumbnailState
    {
        None,
        Requested,
        Loaded,
        Failed
    }

    // The state bits of RecordBase, one per property.
    [Flags]
    public enum RecordFlags
    {
        Visible = 1,
        Enabled = 2,
        Pinned = 4,
        Archived = 8,
        Hidden = 16,
        Deleted = 32
    }

    // The stage a FileSystemBase.ProgressHandler call reports.
    public enum ProgressStage
    {
        Started,
        Running,
        Finished
    }

    // Whether a Record was listed from a volume or rebuilt from a carved snapshot.
    public enum EntryState
    {
        Live,
        Recovered,
        // A volume entry not marked deleted (Visible false), set by SearchIndex.QueueEntries.
        Existing
    }
}
