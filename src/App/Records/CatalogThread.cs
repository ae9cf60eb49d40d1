/*
 * Thread record: after skipping the type and two more bytes, takes a 4-byte id into Hash and the
 * name string that follows into Text.
 */
using System;
using App.Forms;
using Core;


namespace App.Records
{
	public class CatalogThread : DirectoryBase.NameRecord
	{
		public CatalogThread(FileSystemBase fileSystem, byte[] data, int offset)
		{
			int num = offset;
			Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			num += 2;
			this.Hash = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.Text = BTreeRecord.ReadUnicodeString(data, num);
		}
	}
}
