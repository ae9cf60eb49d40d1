using App;
using App.Resources;
using Archive;
using Core;

namespace Adapters {
  /// <summary>
  /// A record that carries the recovery state of a file: its first cluster, content buffer, deleted
  /// flag and status bytes.
  /// </summary>
  public class RecoveredFile : Record {
    public byte recoveryFlags;
    public const int DefaultSize = 32;
    public string DisplayName = StringTable.CachedText15();
    public EntryType ExtendedInfo = EntryType.Invalid;
    public long firstCluster;
    public byte[] contentBuffer;
    public bool isDeleted;
    public byte kind;
    public byte status;

    public RecoveredFile(FileSystemBase fileSystem) : base(fileSystem) {
    }
  }
}
