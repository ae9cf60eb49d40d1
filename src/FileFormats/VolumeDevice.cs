/*
 * Opens a path and partition as a DiskStream with no DriveInfo, then sets a fixed label and model.
 */
using System.IO;
using App.Resources;

namespace FileFormats
{
	public class VolumeDevice : Core.DiskStream
	{
		public VolumeDevice(string path, int partition) : base((DriveInfo)null, path, partition)
		{
			this.SetLabel(StringTable.CachedText804());
			SetModel(StringTable.CachedText805());
		}
	}
}
