namespace Archive
{
  /// <summary>
  /// Where a RecordVolume was found: inside the sector that also carries its signature
  /// (Embedded), or at a start read from the partition table (Partitioned).
  /// </summary>
  public enum VolumeLayout
  {
    Embedded,
    Partitioned
  }
}
