/*
 * Exposes an already parsed PageIndex through the VolumeEntry interface, so volume code can load
 * it as a FileRecord.
 */
using System;
using System.Windows.Forms;

using Core;
using Recovery.Volumes;
using Archive;
using App.Forms;

namespace Adapters
{
  public class IndexAdapter : VolumeEntry
  {
    public PageIndex Index;

    public IndexAdapter (FileSystemBase fileSystem) : base (fileSystem)
    {
    }

    /// <summary>
    /// Returns whatever was assigned to Index.
    /// </summary>
    public override FileRecord LoadRecord ()
    {
      return Index;
    }

    public override void WriteSize (MetadataSink sink)
    {
      base.WriteSize (sink);
    }
  }
}
