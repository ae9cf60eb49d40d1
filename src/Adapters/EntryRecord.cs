/*
 * Holds one directory entry's ordinal, size, deleted flag and attributes; each entry is 32 bytes.
 */
using App;
using Archive;
using Core;

namespace Adapters
{
	public class EntryRecord : Record
	{
		public int Ordinal;

		public const int EntryByteSize = 32;

		public long Size;

		public bool IsDeleted;

		public EntryKind Attributes = EntryKind.Normal;

		public EntryRecord(FileSystemBase e) : base(e)
		{
		}
	}
}
