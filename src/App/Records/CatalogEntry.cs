/*
 * Common catalog entry for files and folders, adding the two Finder display records that
 * FolderEntry fills.
 */
using App.Forms;
using Archive;
using Core;

namespace App.Records {
  public class CatalogEntry : DirectoryBase.FileEntry {
    public FolderInfo2 folderInfo;
    public FileInfo2 fileInfo;

    public CatalogEntry(FileSystemBase fileSystem)
        : base(fileSystem) {
    }
  }
}
