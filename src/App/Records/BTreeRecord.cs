/*
 * Decodes one B-tree record: a key of parent id and name, then either a child node number for
 * index nodes or a catalog file, folder or thread record for leaves. Each read is bounds-checked
 * first, and a record that fails a check keeps only the fields set so far.
 */
using System;
using System.Text;
using App.Forms;
using App.Resources;
using Core;

namespace App.Records
{	
	public class BTreeRecord : DirectoryBase.EntryHeader
	{
		public BTreeRecord(FileSystemBase fileSystem, int nodeIndex, byte[] data, int offset, bool isIndexNode)
		{
			int num = offset;
			if (num < 0 || num + 2 > data.Length)
			{
				return;
			}
			ushort keyLength = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			
			num += 2;
			// keyLength counts the 4-byte parent id plus the name, so the cursor moves keyLength -
			// 4 past the name start; the extra 2 keeps room for the record type that follows.
			if (keyLength < 6 || keyLength > 516 || num + keyLength + 2 > data.Length)
			{
				return;
			}
			base.Id = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			base.Label = ReadUnicodeString(data, num);
			num += (int)(keyLength - 4);
			if (isIndexNode)
			{
				if (num + 4 > data.Length)
				{
					return;
				}
				base.Code = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
				num += 4;
				return;
			}
			ushort recordType = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			// Minimum sizes match what each constructor reads: 88 bytes of shared fields for a
			// folder, plus two 80-byte forks for a file (248).
			if (recordType == 2)
			{
				if (num + 248 > data.Length)
				{
					return;
				}
				CatalogFile file = new CatalogFile(fileSystem, data, num);
				base.Primary = file;
				base.Primary.Name = base.Label;
				base.Primary.FileSize = (long)file.dataFork.logicalSize;
				base.Primary.Status = nodeIndex;
				return;
			}
			if (recordType == 1)
			{
				if (num + 88 > data.Length)
				{
					return;
				}
				base.Secondary = new CatalogFolder(fileSystem, data, num);
				base.Secondary.Name = base.Label;
				base.Secondary.Status = nodeIndex;
				return;
			}
			if (recordType == 3 || recordType == 4)
			{
				if (num + 10 > data.Length)
				{
					return;
				}
				base.NameRef = new CatalogThread(fileSystem, data, num);
				return;
			}
		}

		/// <summary>
		/// Reads a big-endian UTF-16 string prefixed by its length in code units, clamped to the
		/// buffer: a length of 50 with 20 bytes left reads 10 units.
		/// </summary>
		public static string ReadUnicodeString(byte[] data, int offset)
		{
			string text = StringTable.CachedText15();
			int num = offset;
			if (num < 0 || num + 2 > data.Length)
			{
				return text;
			}
			int length = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			
			num += 2;
			if (length > (data.Length - num) / 2)
			{
				length = (data.Length - num) / 2;
			}
			if (length > 0)
			{
				text = Encoding.BigEndianUnicode.GetString(data, num, length * 2);
			}
			return text.Replace(StringTable.CachedText22(), StringTable.CachedText15());
		}
	}
}
