/*
 * Opens a path as a read-only stream for the DiskStream base, letting other handles keep reading
 * and writing it; TryOpenHandle drops any earlier stream first, and Close, also run by the
 * finalizer, disposes it quietly.
 */
using System.IO;
using Core;
namespace App {
 public class FileStreamSource:DiskStream {
  private readonly string path;
  protected Stream fileStream;
  public FileStreamSource(string path,int sectorSize): base(path,sectorSize) {
   this.path=path;
   Open();
  }
  ~FileStreamSource() {
   this.Close();
  }
  public override void Close() {
   Utilities.DisposeQuietly(fileStream);
   fileStream=null;
  }
  protected override bool TryOpenHandle() {
   this.Close();
   fileStream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
   return true;
  }
  public override bool IsOpen() {
   return true;
  }
 }
}
