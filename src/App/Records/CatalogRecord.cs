/*
 * Parses one catalog B-tree record from a node buffer into the EntryHeader fields that
 * CollectChildren reads. Id and Label come from the key; then index records store a child node
 * number in Code, while leaf records build a file, folder or thread record. Each read is
 * bounds-checked with Fits first, and any failed check returns early with the remaining fields
 * left at their defaults.
 */
using System;
using System.Text;
using App.Forms;
using App.Resources;
using Core;

namespace App.Records {

  public class CatalogRecord : DirectoryBase.EntryHeader {
    public CatalogRecord(FileSystemBase fileSystem, int nodeIndex, byte[] buffer, int start, bool isIndex) {
      int offset = start;
      if (!Fits(buffer, offset, 2)) {
        return;
      }
      // Key layout: a length byte, one skipped byte, a 4-byte parent id and a length-prefixed
      // name; the length counts every key byte after itself.
      int keyLength = buffer[offset++];
      offset++;
      if (keyLength < 6 || !Fits(buffer, start + 1, keyLength)) {
        return;
      }
      Id = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
      offset += 4;
      if (keyLength > 5) {
        Label = ReadPascalString(buffer, offset);
      } else {
        Label = StringTable.CachedText15();
      }
      // Moves to the first byte after the key: with keyLength 10 the offset goes from start + 6 to
      // start + 11, that is, start + 1 + keyLength.
      offset += keyLength - 5;
      if (isIndex) {
        if (!Fits(buffer, offset, 4)) {
          return;
        }
        Code = Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
        offset += 4;
        return;
      }
      // Leaf data starts on an even buffer offset, so offset 11 becomes 12 while offset 12 stays
      // put.
      offset += offset % 2;
      if (!Fits(buffer, offset, 2)) {
        return;
      }
      int recordType = buffer[offset++];
      offset++;
      // The minimum sizes match what each constructor reads: 96 bytes for FileEntry2, 68 for
      // FolderEntry, and 13 for ThreadEntry (8 skipped, a 4-byte id and 1 length byte).
      if (recordType == 2) {
        if (!Fits(buffer, offset, 96)) {
          return;
        }
        Primary = new FileEntry2(fileSystem, buffer, offset);
        Primary.Name = Label;
        Primary.Status = nodeIndex;
      } else if (recordType == 1) {
        if (!Fits(buffer, offset, 68)) {
          return;
        }
        Secondary = new FolderEntry(fileSystem, buffer, offset);
        Secondary.Name = Label;
        Secondary.Status = nodeIndex;
      } else if (recordType == 3) {
        if (!Fits(buffer, offset, 13)) {
          return;
        }
        NameRef = new ThreadEntry(fileSystem, buffer, offset);
      } else if (recordType == 4) {
        if (!Fits(buffer, offset, 13)) {
          return;
        }
        NameRef = new ThreadEntry(fileSystem, buffer, offset);
      }
    }

    /// <summary>
    /// True when count bytes starting at offset lie inside the buffer: for a 512-byte buffer,
    /// offset 508 with count 4 fits, while 509 does not.
    /// </summary>
    private static bool Fits(byte[] buffer, int offset, int count) {
      return offset >= 0 && offset <= buffer.Length - count;
    }

    /// <summary>
    /// Reads a length byte and that many following bytes, clamping the length to the bytes left so
    /// that a bad length cannot run past the buffer; a start outside the buffer yields length 0.
    /// </summary>
    public static string ReadPascalString(byte[] buffer, int start) {
      string text = StringTable.CachedText15();
      int offset = start;
      ushort length = 0;
      if (offset >= 0 && offset < buffer.Length) {
        length = buffer[offset++];
      }
      if (length > buffer.Length - offset) {
        length = (ushort)(buffer.Length - offset);
      }
      if (length > 0) {
        text = Encoding.GetEncoding(StringTable.EncodingNameText()).GetString(buffer, offset, length);
      }
      return text.Replace(StringTable.CachedText22(), StringTable.CachedText15());
    }
  }
}
